using System;

namespace BelneDor
{
    /// <summary>
    /// One reply of the device library, copied out of LibControl.Result for the UI thread.
    /// </summary>
    public class ResultInfo
    {
        public StatusCode statusCode;
        public MessageID msgID;
        public double data1;
        public double data2;
        public String data3;
    }
}

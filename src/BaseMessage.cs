/*
 * Plain record pairing a message ID and status code with text content.
 */
using System;

namespace BelneDor
{
    public class BaseMessage
    {
        public MessageID MsgID;
        public StatusCode StatusCode;
        public String MsgContent;
    }
}

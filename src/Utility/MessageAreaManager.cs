using System;

namespace BelneDor.Utility
{
    /// <summary>
    /// Writes the program's messages into the main window's message area, one line each. Call it
    /// on the UI thread.
    /// </summary>
    public class MessageAreaManager
    {
        public static readonly MessageAreaManager Inst = new MessageAreaManager();

        /// <summary>
        /// type is the caller's message kind; every message is shown the same way.
        /// </summary>
        public void SendMessage(int type, string message)
        {
            MainWindow.Current.MessageArea.AppendText(message + Environment.NewLine);
            MainWindow.Current.MessageArea.ScrollToEnd();
        }
    }
}

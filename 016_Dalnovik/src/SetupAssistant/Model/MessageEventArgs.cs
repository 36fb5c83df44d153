/*
 * Event data that carries one text message, set once when the arguments are created.
 */
using System;

namespace Dalnovik.SetupAssistant.Model
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

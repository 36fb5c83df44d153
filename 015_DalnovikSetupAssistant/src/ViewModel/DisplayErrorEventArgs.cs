using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// An error to show: an exception or a message, with the title of its dialog.
    /// </summary>
    public class DisplayErrorEventArgs : EventArgs
    {
        public DisplayErrorEventArgs(Exception exception, string title)
        {
            Exception = exception;
            Title = title;
        }

        public DisplayErrorEventArgs(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public Exception Exception { get; private set; }

        public string Message { get; private set; }

        public string Title { get; private set; }
    }
}

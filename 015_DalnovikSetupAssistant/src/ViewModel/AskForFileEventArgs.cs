using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// A request for a file, with the file dialog's filter ("Text files (*.txt)|*.txt"); the handler
    /// sets FilePath to the file chosen and leaves it null when the user cancels.
    /// </summary>
    public class AskForFileEventArgs : EventArgs
    {
        public AskForFileEventArgs(string filterExpression)
        {
            FilterExpression = filterExpression;
        }

        public string FilterExpression { get; private set; }

        public string FilePath { get; set; }
    }
}

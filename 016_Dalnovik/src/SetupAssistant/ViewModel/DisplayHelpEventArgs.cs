using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class DisplayHelpEventArgs : EventArgs
    {
        public DisplayHelpEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// The absolute path of the help file.
        /// </summary>
        public string FilePath { get; private set; }
    }
}

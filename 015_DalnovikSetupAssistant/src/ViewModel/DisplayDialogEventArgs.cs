using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// A dialog to show for the given data; the handler sets Applied when the user confirmed it.
    /// </summary>
    public class DisplayDialogEventArgs : EventArgs
    {
        public DisplayDialogEventArgs(DialogData dataContext, string title)
        {
            DataContext = dataContext;
            Title = title;
        }

        public DialogData DataContext { get; private set; }

        public string Title { get; private set; }

        public bool Applied { get; set; }
    }
}

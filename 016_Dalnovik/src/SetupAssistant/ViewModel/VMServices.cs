using System;
using System.IO;
using System.Windows.Threading;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// The model's way to the user: input, errors, messages, file and folder prompts and directory
    /// pickers go to the IUserIOManager the program sets (a GUI or an answer file); help requests
    /// go to the OnDisplayHelp handlers.
    /// </summary>
    public static class VMServices
    {
        public static IUserIOManager UserIOManager { get; set; }

        /// <summary>
        /// The dispatcher of the program's main window, for work that must run on its thread.
        /// </summary>
        public static Dispatcher UIDispatcher { get; set; }

        public static event EventHandler<DisplayHelpEventArgs> OnDisplayHelp;

        /// <summary>
        /// Whether a user sees the assistant; false without an IO manager.
        /// </summary>
        public static bool IsVisible
        {
            get { return UserIOManager != null && UserIOManager.IsVisible; }
        }

        /// <summary>
        /// Asks for the step's input; true when it was given.
        /// </summary>
        public static bool GetUserInput(StepBase stepCommand)
        {
            return UserIOManager.GetUserInput(stepCommand);
        }

        public static void DisplayError(Exception exception, string title)
        {
            UserIOManager.DisplayError(exception, title);
        }

        public static void DisplayError(string message, string title)
        {
            UserIOManager.DisplayError(message, title);
        }

        public static void DisplayMessage(string text, string caption)
        {
            UserIOManager.DisplayMessage(text, caption);
        }

        public static string AskForFileName(string filterExpression)
        {
            return UserIOManager.AskForFileName(filterExpression);
        }

        public static string AskForFolder(string description, bool showNewFolderButton)
        {
            return UserIOManager.AskForFolder(description, showNewFolderButton);
        }

        public static ADObject SelectADComputerObject()
        {
            return UserIOManager.SelectADComputerObject();
        }

        public static ADObject SelectADUserObject()
        {
            return UserIOManager.SelectADUserObject();
        }

        /// <summary>
        /// Asks the help handlers to show a file; a relative path is taken from the program's
        /// folder.
        /// </summary>
        public static void DisplayHelp(string filePath)
        {
            var handler = OnDisplayHelp;
            if (handler != null)
            {
                handler(null, new DisplayHelpEventArgs(Path.Combine(Model.Settings.ApplicationRootFolder, filePath)));
            }
        }
    }
}

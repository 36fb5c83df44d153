/*
 * Puts the user-facing interactions behind one interface: asking for a file name or a folder,
 * collecting input for a step, picking an ADObject for a computer or a user, and showing errors or
 * messages. GetUserInput takes the step itself and returns a bool.
 */
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    public interface IUserIOManager
    {
        bool IsVisible { get; }
        string AskForFileName(string filterExpression);
        void DisplayError(System.Exception exception, string title);
        void DisplayError(string message, string title);
        bool GetUserInput(StepBase stepCommand);
        void DisplayMessage(string text, string caption);
        string AskForFolder(string description, bool showNewFolderButton);
        ADObject SelectADComputerObject();
        ADObject SelectADUserObject();
    }
}

using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Keeps the last progress message of the program's start (such as "Parsing product file …"),
    /// for the splash screen to bind to.
    /// </summary>
    public sealed class MessageListener : NotifyObjectBase
    {
        private static readonly MessageListener _instance = new MessageListener();

        private MessageListener()
        {
        }

        public static MessageListener Instance
        {
            get { return _instance; }
        }

        public string Message { get; private set; }

        public void ReceiveMessage(string message)
        {
            SetupTracer.Log(message);
            Message = message;
            OnPropertyChanged("Message");
        }
    }
}

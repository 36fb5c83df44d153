using System.ComponentModel;
using System.Windows;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// The window shown while Program parses the products. Parsing runs on the window's own thread,
    /// so each progress message is drawn at once by letting the dispatcher do its pending work.
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
            MessageListener.Instance.PropertyChanged += MessageListenerPropertyChanged;
            Closed += (sender, e) => MessageListener.Instance.PropertyChanged -= MessageListenerPropertyChanged;
        }

        private void MessageListenerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsVisible)
                DispatcherHelper.DoEvents();
        }
    }
}

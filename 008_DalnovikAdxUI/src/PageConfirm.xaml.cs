namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Interaction logic for PageConfirm.xaml: before a command runs on several computers, shows
    /// them, their number and the command line; Next runs it.
    /// </summary>
    public partial class PageConfirm : WizardPage
    {
        public PageConfirm()
        {
            InitializeComponent();
        }

        public override string NextButtonText
        {
            get { return "_Execute"; }
        }
    }
}

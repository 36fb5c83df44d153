using System.Windows.Controls;

namespace Dalnovik.SetupAssistant.View
{
    /// <summary>
    /// Interaction logic for SelectLdapPathView.xaml
    /// </summary>
    public partial class SelectLdapPathView : UserControl
    {
        /// <summary>
        /// Code-behind holds no logic; the tree is declared in the XAML.
        /// </summary>
        public SelectLdapPathView()
        {
            // Must run first so ManagementLevelTreeView exists before any access.
            InitializeComponent();
        }
    }

}

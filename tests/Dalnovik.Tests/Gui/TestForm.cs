using System;
using System.Windows.Forms;
using Dalnovik.Gui;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    /// <summary>
    /// The form a Gui test shows its controls on, with the user's clicks. GuiPersistance keeps one
    /// registry root for the whole AppDomain, so the Gui tests share the collection "Gui" and each
    /// form sets the root of its test class.
    /// </summary>
    internal class TestForm : Form
    {
        public TestForm(string name, params Control[] controls)
        {
            GuiPersistance.InitializeGuiPersistance(@"Software\Dalnovik Tests\Gui\" + name);
            Name = name;
            Text = name;
            Controls.AddRange(controls);
        }

        public TestForm Showing()
        {
            Show();
            Application.DoEvents();
            return this;
        }

        public void ClickOn(Control control)
        {
            InvokeOnClick(control, EventArgs.Empty);
            Application.DoEvents();
        }
    }

    /// <summary>
    /// The collection of the Gui tests starts with none of the state an earlier run left in the
    /// user's registry.
    /// </summary>
    [CollectionDefinition("Gui")]
    public class GuiCollection : ICollectionFixture<GuiCollection.EmptyRoot>
    {
        public sealed class EmptyRoot
        {
            public EmptyRoot()
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dalnovik Tests\Gui", false);
            }
        }
    }
}

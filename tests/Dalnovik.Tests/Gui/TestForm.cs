using System;
using System.Windows.Forms;
using Dalnovik.Gui;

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
}

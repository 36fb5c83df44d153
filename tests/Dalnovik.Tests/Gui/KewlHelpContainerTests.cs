/*
 * Checks the help pane of KewlHelpContainer on a shown form. The real mouse cursor is moved over
 * child controls and the message loop pumped, then the help label's text is read. Help comes from
 * a control's string Tag, from a KewlGrid's DisplayingCellHelp event, or from the nearest parent
 * with a string Tag; a non-string Tag must neither show text nor raise an exception. The last test
 * checks that the pane's open or closed state is saved per form and control name and restored for
 * the next container.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    [Collection("Gui")]
    public class KewlHelpContainerTests
    {
        private static Control Find(Control parent, string name)
        {
            // Searches all descendants and takes the first match; a missing name throws
            // IndexOutOfRangeException, which fails the test.
            return parent.Controls.Find(name, true)[0];
        }

        private static string HelpUnderMouse(KewlHelpContainer help, Control control, Point point)
        {
            // The control's client point is turned into screen coordinates, since Cursor.Position
            // is in screen terms.
            Cursor.Position = control.PointToScreen(point);
            // Twenty passes through DoEvents give the mouse-move messages time to reach the
            // container before the label is read.
            for (var i = 0; i < 20; i++)
                Application.DoEvents();
            return Find(help, "lblHelp").Text;
        }

        [Fact]
        public void ShowsTheHelpOfTheControlUnderTheMouse()
        {
            var button = new Button { Text = "Scan", Tag = "Scans the computers.", Location = new Point(0, 0) };
            var grid = new KewlGrid { Location = new Point(0, 40), Size = new Size(200, 100) };
            grid.Columns.Add("Computer", "Computer");
            grid.Rows.Add("PC1");
            // The handler builds the help text from the column and row it is given, so the text
            // shows which cell is under the mouse.
            grid.DisplayingCellHelp += delegate(int column, int row, out string text) { text = "Cell " + column + "," + row; };
            var label = new Label { Text = "untagged", Location = new Point(5, 5) };
            var box = new Panel { Tag = "The box around it.", Location = new Point(0, 150), Size = new Size(100, 40) };
            box.Controls.Add(label);
            var help = new KewlHelpContainer { Name = "help", Size = new Size(400, 300) };
            help.ClientPanel.Controls.AddRange(new Control[] { button, grid, box });
            using (new TestForm("KewlHelpContainerMouse", help) { ClientSize = new Size(400, 300) }.Showing())
            {
                Assert.Equal("Scans the computers.", HelpUnderMouse(help, button, new Point(5, 5)));
                // The point is 5 pixels below the column headers, inside the first row and first
                // column, so the help is "Cell 0,0".
                Assert.Equal("Cell 0,0", HelpUnderMouse(help, grid, new Point(20, grid.ColumnHeadersHeight + 5)));
                // The label has no Tag, so the help comes from the panel around it.
                Assert.Equal("The box around it.", HelpUnderMouse(help, label, new Point(2, 2)));
            }
        }

        [Fact]
        public void ALeafWithNoHelpUnderAPanelTaggedWithAnObjectClearsTheHelp()
        {
            var button = new Button { Text = "Scan", Tag = "Scans the computers.", Location = new Point(0, 0) };
            var label = new Label { Text = "untagged", Location = new Point(5, 5) };
            var box = new Panel { Tag = new Point(1, 2), Location = new Point(0, 150), Size = new Size(100, 40) };
            box.Controls.Add(label);
            var help = new KewlHelpContainer { Name = "help", Size = new Size(400, 300) };
            help.ClientPanel.Controls.AddRange(new Control[] { button, box });
            var errors = new List<Exception>();
            // Exceptions raised while the message loop dispatches events go to
            // Application.ThreadException instead of the test, so they are collected here and
            // checked at the end.
            ThreadExceptionEventHandler record = (sender, e) => errors.Add(e.Exception);
            Application.ThreadException += record;
            try
            {
                using (new TestForm("KewlHelpContainerObjectTag", help) { ClientSize = new Size(400, 300) }.Showing())
                {
                    Assert.Equal("Scans the computers.", HelpUnderMouse(help, button, new Point(5, 5)));
                    // A Point Tag on the panel is expected to clear the help rather than show the
                    // Point's text.
                    Assert.Equal("", HelpUnderMouse(help, label, new Point(2, 2)));
                }
            }
            finally
            {
                Application.ThreadException -= record;
            }

            Assert.Empty(errors);
        }

        [Fact]
        public void KeepsTheOpenStateOfTheHelpPane()
        {
            var help = new KewlHelpContainer { Name = "help" };
            using (var form = new TestForm("KewlHelpContainerState", help).Showing())
            {
                Assert.True(Find(help, "picHelpClose").Visible);
                form.ClickOn(Find(help, "picHelpClose"));
                // Closing the pane stores 0 under the HelpPanels section, keyed by form name and
                // control name.
                Assert.Equal(0, GuiPersistance.LoadValue("HelpPanels", "KewlHelpContainerState/help", null));
            }

            // A new container on a form of the same name picks up the stored closed state: it is
            // collapsed, with the open picture showing.
            help = new KewlHelpContainer { Name = "help" };
            using (var form = new TestForm("KewlHelpContainerState", help).Showing())
            {
                Assert.True(((SplitContainer)Find(help, "splitContainer")).Panel2Collapsed);
                Assert.True(Find(help, "picHelpOpen").Visible);
                form.ClickOn(Find(help, "picHelpOpen"));
                Assert.False(((SplitContainer)Find(help, "splitContainer")).Panel2Collapsed);
                Assert.Equal(1, GuiPersistance.LoadValue("HelpPanels", "KewlHelpContainerState/help", null));
            }
        }
    }
}

/*
 * Saves a shown form's bounds with GuiPersistance and loads them into a second form of the same
 * name that starts elsewhere. It checks that the bounds return as saved and that bounds off the
 * primary screen are moved back onto it.
 */
using System.Drawing;
using System.Windows.Forms;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    /// <summary>
    /// Tests in the Gui collection run one at a time, never in parallel with each other.
    /// </summary>
    [Collection("Gui")]
    public class GuiPersistanceTests
    {
        private static Rectangle SaveAndLoad(Rectangle bounds)
        {
            using (var form = new TestForm("GuiPersistance") { StartPosition = FormStartPosition.Manual, Bounds = bounds }.Showing())
            {
                // The bounds are set again after showing, in case showing moved the form, so the
                // saved bounds are the ones asked for.
                form.Bounds = bounds;
                GuiPersistance.SaveFormState(form);
            }
            // This form starts at a different place and size, so only LoadFormState can give it
            // the saved bounds.
            using (var form = new TestForm("GuiPersistance") { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 100, 100) }.Showing())
            {
                GuiPersistance.LoadFormState(form);
                return form.Bounds;
            }
        }

        [Fact]
        public void SavesAndLoadsTheBoundsOfAForm()
        {
            Assert.Equal(new Rectangle(40, 50, 300, 200), SaveAndLoad(new Rectangle(40, 50, 300, 200)));
        }

        [Fact]
        public void MovesABoundsOffTheScreenBackOnIt()
        {
            var screen = Screen.PrimaryScreen.WorkingArea;
            // The expected result keeps the size and puts the right and bottom edges on the
            // working area's: with a 1920 by 1040 area at the origin, 2020,1140 becomes 1620,840.
            var loaded = SaveAndLoad(new Rectangle(screen.Right + 100, screen.Bottom + 100, 300, 200));
            Assert.Equal(new Rectangle(screen.Right - 300, screen.Bottom - 200, 300, 200), loaded);
        }
    }
}

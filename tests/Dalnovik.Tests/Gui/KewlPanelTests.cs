/*
 * Checks a KewlPanel on a shown form. A header click collapses it to about its header's height and
 * a second click restores its height, with CollapsStateChanged raised for each change. A panel
 * with Collapsable set to false ignores the click.
 */
using System.Collections.Generic;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    [Collection("Gui")]
    public class KewlPanelTests
    {
        [Fact]
        public void ClickingTheHeaderCollapsesAndExpandsItWithTheEvent()
        {
            var panel = new KewlPanel { Text = "Schedule", Height = 150 };
            using (var form = new TestForm("KewlPanel", panel).Showing())
            {
                var events = new List<string>();
                // Each entry records the changed property name and the value of Collapsed read
                // inside the handler, so it shows the state after the change.
                panel.CollapsStateChanged += (sender, e) => events.Add(e.PropertyName + "=" + panel.Collapsed);

                form.ClickOn(panel.HeaderPanel);
                Assert.True(panel.Collapsed);
                // Up to 5 pixels above the header's height are allowed.
                Assert.InRange(panel.Height, panel.HeaderPanel.Height, panel.HeaderPanel.Height + 5);

                form.ClickOn(panel.HeaderPanel);
                Assert.False(panel.Collapsed);
                // The expanded height is the 150 set before showing, so the panel must keep its
                // height across the collapse.
                Assert.Equal(150, panel.Height);
                Assert.Equal(new[] { "Collapsed=True", "Collapsed=False" }, events);
            }
        }

        [Fact]
        public void AHeaderClickDoesNotCollapseAPanelThatIsNotCollapsable()
        {
            var panel = new KewlPanel { Collapsable = false };
            using (var form = new TestForm("KewlPanel", panel).Showing())
            {
                form.ClickOn(panel.HeaderPanel);
                Assert.False(panel.Collapsed);
            }
        }
    }
}

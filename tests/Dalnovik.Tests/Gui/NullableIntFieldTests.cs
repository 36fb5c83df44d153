using System;
using System.Linq;
using System.Windows.Forms;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    [Collection("Gui")]
    public class NullableIntFieldTests
    {
        [Fact]
        public void HoldsANumberOrNullAndReportsEachChange()
        {
            var field = new NullableIntField { Text = "Retries", Maximum = 10 };
            using (var form = new TestForm("NullableIntField", field).Showing())
            {
                var changes = 0;
                field.ValueChanged += (sender, e) => changes++;

                field.Value = 5;
                Assert.Equal(5, field.Value);
                Assert.Equal(1, changes);

                field.Value = null;
                Assert.Null(field.Value);
                Assert.Equal(2, changes);

                // The user ticks the box again: the number set before comes back.
                form.ClickOn(field.Controls.OfType<CheckBox>().Single());
                Assert.Equal(5, field.Value);
                Assert.Equal(3, changes);

                // A number below Minimum is refused, and the user's next change is still reported.
                Assert.ThrowsAny<ArgumentException>(() => field.Value = 0);
                form.ClickOn(field.Controls.OfType<CheckBox>().Single());
                Assert.Null(field.Value);
                Assert.Equal(4, changes);
            }
        }
    }
}

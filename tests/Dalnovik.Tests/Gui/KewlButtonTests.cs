/*
 * Checks that a focused KewlButton raises Click for Enter and Space and not for other keys, by
 * feeding key messages straight to its window procedure.
 */
using System;
using System.Windows.Forms;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    [Collection("Gui")]
    public class KewlButtonTests
    {
        /// <summary>Takes key messages the way the focused button gets them from the message loop.</summary>
        private class KeyedButton : KewlButton
        {
            public void Press(Keys key)
            {
                // Sends key-down then key-up (WM_KEYDOWN, WM_KEYUP), with the key code as wParam,
                // as the message loop would deliver them.
                foreach (var message in new[] { 0x100, 0x101 })
                {
                    var m = Message.Create(Handle, message, (IntPtr)(int)key, IntPtr.Zero);
                    WndProc(ref m);
                }
            }
        }

        [Theory]
        [InlineData(Keys.Return, 1)]
        [InlineData(Keys.Space, 1)]
        [InlineData(Keys.A, 0)]
        public void ClicksWhenEnterOrSpaceIsPressed(Keys key, int clicks)
        {
            var button = new KeyedButton { Text = "OK" };
            using (var form = new TestForm("KewlButton", button).Showing())
            {
                var clicked = 0;
                button.Click += (sender, e) => clicked++;
                // The button is focused on the shown form, as a key press goes to the focused
                // control.
                button.Focus();
                button.Press(key);
                Assert.Equal(clicks, clicked);
            }
        }
    }
}

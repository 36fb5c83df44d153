/*
 * Checks that ThemeManager steps through its theme list in both directions, wrapping at each end,
 * that setting CurrentTheme saves the theme's name through GuiPersistance, and that Initialize
 * brings back a saved name. The theme list and event are static and the registry root is shared,
 * so the test runs in the Gui collection and takes its additions back out in finally.
 */
using System.Collections.Generic;
using System.Drawing;
using Dalnovik.Gui;
using Xunit;

namespace Dalnovik.Tests.Gui
{
    [Collection("Gui")]
    public class ThemeManagerTests
    {
        [Fact]
        public void StepsThroughTheThemesAndKeepsTheChoice()
        {
            GuiPersistance.InitializeGuiPersistance(@"Software\Dalnovik Tests\Gui\ThemeManager");
            var first = ThemeManager.DefaultTheme;
            var second = new Theme("Second", Color.Blue, Color.Gray, Color.Silver, Color.White, Color.Black);
            var third = new Theme("Third", Color.Red, Color.Gray, Color.Silver, Color.White, Color.Black);
            ThemeManager.Themes.AddRange(new[] { second, third });
            var changed = new List<Theme>();
            ThemeManager.ThemeChanged += changed.Add;
            try
            {
                Assert.Same(first, ThemeManager.CurrentTheme);
                // With the default current and two themes added after it, the previous theme wraps
                // round to the last one, third, and the theme after third wraps back to the first.
                Assert.Same(third, ThemeManager.GetPreviousTheme());
                Assert.Same(first, ThemeManager.GetNextTheme(third));

                ThemeManager.CurrentTheme = ThemeManager.GetNextTheme();
                Assert.Same(second, ThemeManager.CurrentTheme);
                Assert.Equal("Second", GuiPersistance.LoadValue("ThemeName"));

                // The next start of the program finds the name it saved.
                GuiPersistance.SaveValue("ThemeName", "Third");
                ThemeManager.Initialize();
                Assert.Same(third, ThemeManager.CurrentTheme);
                // ThemeChanged fired once for each switch: once when second was chosen and once
                // when Initialize loaded third.
                Assert.Equal(new[] { second, third }, changed);
            }
            finally
            {
                ThemeManager.ThemeChanged -= changed.Add;
                ThemeManager.Themes.RemoveRange(1, 2);
            }
        }
    }
}

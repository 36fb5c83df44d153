/*
 * Keeps the list of available themes, with one built in, and the current theme shared by the GUI.
 * The current theme is loaded on first read from the name saved through GuiPersistance, falling
 * back to the first theme; assigning it raises ThemeChanged and then saves the new name. Next and
 * previous lookups cycle through the list by position.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Dalnovik.Gui
{
    public class ThemeManager
    {
        private static Theme _currentTheme;

        static ThemeManager()
        {
            // DefaultTheme reads index 0, so this list must not be empty.
            Themes = new List<Theme>
                         {
                             new Theme("Green on black", Color.FromArgb(204, 238, 0), Color.FromArgb(128, 128, 128),
                                       Color.FromArgb(223, 223, 223), Color.FromArgb(240, 240, 240),
                                       Color.FromArgb(37, 37, 37)) 
                         };
        }

        public static Theme DefaultTheme
        {
            get { return Themes[0]; }
        }


        public static Theme CurrentTheme
        {
            get
            {
                // Loading on first read means the getter works even if Initialize was never
                // called.
                if (_currentTheme == null)
                    LoadThemeFromRegistry();
                return _currentTheme;
            }
            set
            {
                _currentTheme = value;
                if (ThemeChanged != null)
                    ThemeChanged(value);
                GuiPersistance.SaveValue("ThemeName", value.Name);
            }
        }

        public static List<Theme> Themes { get; private set; }

        public static event ThemeChangedDelegate ThemeChanged;

        private static void LoadThemeFromRegistry()
        {
            string s = (string)GuiPersistance.LoadValue("ThemeName", "");
            // An empty string means no name was saved; a saved name that matches no theme also
            // leaves the default below in place.
            if (s != "")
                _currentTheme = GetThemeByName(s);
            if (_currentTheme == null)
                _currentTheme = DefaultTheme;
        }

        public static void Initialize()
        {
            // Reloads the saved theme even if one is already current, then raises ThemeChanged so
            // listeners apply it at startup.
            LoadThemeFromRegistry();
            if (ThemeChanged != null)
                ThemeChanged(CurrentTheme);
        }

        public static Theme GetThemeByName(string name)
        {
            foreach (Theme p in Themes)
            {
                if (p.Name == name)
                    return p;
            }
            return null;
        }

        public static Theme GetNextTheme()
        {
            return GetNextTheme(CurrentTheme);
        }

        public static Theme GetPreviousTheme()
        {
            return GetPreviousTheme(CurrentTheme);
        }

        /// <summary>
        /// Finds the theme's position by reference and returns the one after it, wrapping at the
        /// end: with three themes, index 2 gives index 0. A theme not in the list counts as index
        /// 0, so the theme at index 1 is returned.
        /// </summary>
        public static Theme GetNextTheme(Theme theCurrentTheme)
        {
            int nextTheme = 0;
            foreach (Theme p in Themes)
            {
                if (theCurrentTheme == p)
                    break;
                nextTheme++;
            }
            if (nextTheme >= Themes.Count)
                nextTheme = 0;
            nextTheme = (nextTheme + 1) % Themes.Count;

            return Themes[nextTheme];
        }

        /// <summary>
        /// Index 0, or a theme not in the list, wraps to the last theme; any other position returns
        /// the theme just before it.
        /// </summary>
        public static Theme GetPreviousTheme(Theme theCurrentTheme)
        {
            int nextTheme = 0;
            foreach (Theme p in Themes)
            {
                if (theCurrentTheme == p)
                    break;
                nextTheme++;
            }
            if (nextTheme >= Themes.Count)
                nextTheme = 0;
            if (nextTheme == 0)
                nextTheme = Themes.Count - 1;
            else
                nextTheme--;

            return Themes[nextTheme];
        }
    }
}

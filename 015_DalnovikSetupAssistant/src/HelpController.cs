/*
 * Routes help requests raised through VMServices to one shared help window. For each request
 * naming an existing file, the handler opens the window if none is open, shows the file and
 * focuses it. A missing file becomes an error message instead. The window's Closed event clears
 * the stored reference, so the next request builds a fresh window.
 */
using System;
using System.Windows;

using Dalnovik.SetupAssistant.View;
using Dalnovik.SetupAssistant.ViewModel;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// This is an invocation controller for the ShowHelp VMService
    /// </summary>
    static class HelpController
    {
        private static HelpWindow _helpWindow;

        public static void Initialize()
        {
            // Call once at startup; each extra call adds another subscription, so every help
            // request would run the handler again.
            VMServices.OnDisplayHelp += VMServices_OnDisplayHelp;
        }

        private static void VMServices_OnDisplayHelp(object sender, DisplayHelpEventArgs e)
        {
            if (System.IO.File.Exists(e.FilePath))
            {
                if (_helpWindow == null)
                {
                    _helpWindow = new HelpWindow();
                    _helpWindow.Closed += helpDialog_Closed;
                    _helpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    _helpWindow.Width = 600;
                    _helpWindow.Height = 720;
                    _helpWindow.Show();
                }

                _helpWindow.Display(new Uri(e.FilePath));
                _helpWindow.Focus();
            }
            else
            {
                VMServices.DisplayError(String.Format(System.Globalization.CultureInfo.CurrentUICulture, "Could not find the file '{0}'", e.FilePath), "Help File Missing");
            }
        }

        static void helpDialog_Closed(object sender, EventArgs e)
        {
            _helpWindow = null;
        }

        public static void Close()
        {
            if( _helpWindow != null)
            {
                _helpWindow.Close();
            }
        }
    }
}

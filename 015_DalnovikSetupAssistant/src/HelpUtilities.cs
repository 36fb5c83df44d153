/*
 * Keeps a single modeless help dialog in a static field, reuses it for later requests and forgets
 * it when it closes.
 */
using System;

namespace Dalnovik.SetupAssistant
{
   using System.Windows.Forms;

   class HelpUtilities
   {
      #region Private members
      private static HelpDialog helpDialog;
      #endregion

      #region Constructors

      private HelpUtilities() { }
      #endregion

      #region Public methods

      public static void ShowHelpFile(string fileName)
      {
         if (helpDialog != null)
         {
            helpDialog.SetHelpUrl(fileName);
            helpDialog.BringToFront();
            return;
         }
         helpDialog = new HelpDialog();
         // Subscribing before Show lets the Closed handler null the field, so a later call builds
         // a new dialog instead of retargeting a closed one.
         helpDialog.Closed += helpDialog_Closed;
         helpDialog.SetHelpUrl(fileName);
         helpDialog.Show();
      }

      #endregion
      #region Event handling

      static void helpDialog_Closed(object sender, EventArgs e)
      {
         helpDialog = null;
      }

      #endregion
   }
}

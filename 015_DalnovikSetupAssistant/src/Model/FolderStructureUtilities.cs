/*
 * Builds install paths under a Products folder beside the running executable, with each package
 * folder combined onto that root through Path.Combine.
 */
#region Using Directives

using System.IO;
using System.Windows.Forms;

#endregion

namespace Dalnovik.SetupAssistant.Model
{
   public static class FolderStructureUtilities
   {
      #region Public properties
      public static string ProductsRootFolder()
      {
         return Path.Combine(Application.StartupPath, "Products");
      }
      #endregion

      #region Public methods

      public static string PackageRootFolder(string msiRootFolder)
      {
         return Path.Combine(ProductsRootFolder(), msiRootFolder);
      }

      #endregion
   }
}

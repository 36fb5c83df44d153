/*
 * Abstract contract for installers that install, uninstall or roll back a given assembly using a
 * saved-state dictionary; only Install also receives an InstallContext.
 */
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace Dalnovik.Installer
{
    internal abstract class InstallerBase
    {
        #region Public Methods

        public abstract void Install(Assembly assembly, IDictionary savedState, InstallContext installContext);
        public abstract void Uninstall(Assembly assembly, IDictionary savedState);
        public abstract void Rollback(Assembly assembly, IDictionary savedState);

        #endregion
    }
}

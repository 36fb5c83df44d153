/*
 * Common contract for installers that act on an assembly: Install takes the saved state and an
 * install context, while Uninstall and Rollback take the saved state.
 */
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace Dalnovik.Installer
{
    abstract class InstallerBase
    {
        public abstract void Install(Assembly assembly, IDictionary savedState, InstallContext installContext);
        public abstract void Uninstall(Assembly assembly, IDictionary savedState);
        public abstract void Rollback(Assembly assembly, IDictionary savedState);
    }
}

using System;
using Microsoft.Win32;

namespace Dalnovik.IO
{
    /// <summary>
    /// Registry access in the 64-bit or 32-bit view that a <see cref="RegistryRedirectionMode"/>
    /// asks for, whatever the bitness of this process. On a 32-bit Windows both are the one view.
    /// </summary>
    internal class RegistryWrapperRedirectionBypass : RegistryWrapperDefault
    {
        private readonly RegistryRedirectionMode _redirectionMode;

        public RegistryWrapperRedirectionBypass(RegistryRedirectionMode redirectionMode)
        {
            _redirectionMode = redirectionMode;
        }

        protected override RegistryView View
        {
            get
            {
                switch (_redirectionMode)
                {
                    case RegistryRedirectionMode.Windows64To64:
                        return RegistryView.Registry64;
                    case RegistryRedirectionMode.Windows64To32:
                        return RegistryView.Registry32;
                    default:
                        return RegistryView.Default;
                }
            }
        }

        /// <summary>
        /// Opens the key in this view for RegNotifyChangeKeyValue and returns its handle; the key
        /// stays open for as long as it is watched.
        /// </summary>
        public UIntPtr GetKeyHandleForNotification(RegistryHive hive, string keyPath)
        {
            var key = OpenKey(hive, keyPath, false);
            return new UIntPtr((ulong)key.Handle.DangerousGetHandle().ToInt64());
        }
    }
}

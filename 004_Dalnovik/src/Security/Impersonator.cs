using System;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalnovik.Security
{
    /// <summary>
    /// Class that handles impersonification of users
    /// </summary>
    public class Impersonator : IDisposable
    {
        #region members
        
        /// <summary>
        /// Predefined root key handle passed to RegOpenKeyEx.
        /// </summary>
        private static readonly uint HKEY_CURRENT_USER = 0x80000001;
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegOpenKeyEx(uint hKey, string lpSubKey, int ulOptions, int samDesired, ref uint phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegCloseKey(uint hKey);

        private Dalnovik.UserProfiles.Profile userProfile = null;
        WindowsImpersonationContext impersonatedUserContex = null;

        #endregion

        /// <summary>
        /// Perform impersonification of a user
        /// </summary>
        /// <param name="user">The user to impersonate</param>
        public Impersonator(WindowsIdentity user)
        {
            Tracer.LogEntrance(user);
            ImpersonateUser(user);
            Tracer.LogExit();
        }        
        
        /// <summary>
        /// Perform impersonification of a user
        /// </summary>
        /// <param name="user">The user to impersonate</param>
        private void ImpersonateUser(WindowsIdentity user)
        {
             Tracer.LogEntrance(user);
            // For the System account no profile is loaded and no context is kept, so disposing
            // only logs and repeats the registry open and close.
            if (user.IsSystem == false)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Username before impersonification is '{0}'.", WindowsIdentity.GetCurrent().Name);
                    Tracer.Log("User name is '{0}' and authentication type is '{1}'.", user.Name, user.AuthenticationType);
                    Tracer.Log("Value of user token is {0}", user.Token);
                }

                // The profile is loaded before switching identity, while the thread still runs as
                // the original account.
                this.userProfile = new Dalnovik.UserProfiles.Profile(user);
                this.userProfile.Load();

                if (Tracer.Enabled)
                    Tracer.Log("User profile loaded");
                
                impersonatedUserContex = user.Impersonate();

                if (Tracer.Enabled)
                    Tracer.Log("Username after impersonation is '{0}'.", WindowsIdentity.GetCurrent().Name);

                //Call registry functionality to load registry hives for that user
                uint HKCUHandle = 0;
                // Only the open matters here; the handle is closed right away, and a failed open
                // is ignored.
                int success = RegOpenKeyEx(HKEY_CURRENT_USER, "", 0, 0xF003F, ref HKCUHandle); //0xF003F = KEY_ALL_ACCESS

                if (success == 0) //ERROR_SUCCESS
                {
                    RegCloseKey(HKCUHandle);
                }
            }
            else
            {
                if (Tracer.Enabled)
                    Tracer.Log("User is System, no impersonification is performed.");
            }
            Tracer.LogExit();
        }
        
        /// <summary>
        /// Revoke the impersonification made. Is called from class Dispose.
        /// </summary>
        private void RevokeImpersonation()
        {
            // The original identity is restored before the profile is unloaded.
            Tracer.LogEntrance(impersonatedUserContex);
            if (impersonatedUserContex != null)
                impersonatedUserContex.Undo();
            else
                if (Tracer.Enabled)
                    Tracer.Log("No impersonation has been done. Nothing to revoke.");
            if (this.userProfile != null)
                this.userProfile.Unload();
            
            //Call registry functionality to unload registry hives for that user
            uint HKCUHandle = 0;
            // Runs after the revert, so HKEY_CURRENT_USER is opened as the original account.
            int success = RegOpenKeyEx(HKEY_CURRENT_USER, "", 0, 0xF003F, ref HKCUHandle); //0xF003F = KEY_ALL_ACCESS

            if (success == 0) //ERROR_SUCCESS
            {
                RegCloseKey(HKCUHandle);
            }
            Tracer.LogExit();
        }
        
        #region IDisposable Members

        /// <summary>
        /// Calls the RevokeImpersonation method for undoing the impersonification
        /// </summary>
        public void Dispose()
        {
            // Wrap the instance in a using block so the original identity is restored even when
            // the body throws.
            this.RevokeImpersonation();
        }

        #endregion
    }
}

/*
 * Wraps a Group Policy COM object so GPOs can be opened or created by LDAP path, renamed, saved
 * with an extension added or removed, deleted, and queried for their directory and file-system
 * paths. The COM object is created lazily on first use and held in one field. Open and New first
 * clear that field, so each starts on a fresh object, and later calls act on the GPO it opened or
 * created. Creation throws unless the calling thread is in a single-threaded apartment. The string
 * getters pass a 260-character buffer and its capacity to the COM method and return what it wrote.
 */
using System;
using System.Text;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.GroupPolicy
{
    public class GroupPolicyComWrapper
    {
        /// <summary>
        /// Buffer size in characters for the string getters; the COM call is given this same
        /// capacity as its limit.
        /// </summary>
        private const int MaxBufferLength = 260;
        private const int RegistryFlagOption = 1;

        private IComGroupPolicyObject _innerComObject;

        private IComGroupPolicyObject ComObject
        {
            get
            {
                // Creates the COM object only on first access; a call made before Open or New acts
                // on a new object that this wrapper has not opened.
                return _innerComObject ?? (_innerComObject = GetIComGroupPolicyObjectInterface());
            }
        }

        private static bool IsVistaOrNewer
        {
            get
            {
                Tracer.LogEntrance();
                // A major version above 5 counts as Vista or newer.
                return Tracer.LogExit(Environment.OSVersion.Version.Major > 5);
            }
        }

        public void Open(string ldapPath)
        {
            // Clearing the field makes the getter create a new COM object before the open.
            _innerComObject = null;
            ComObject.OpenDSGPO(ldapPath, RegistryFlagOption);
        }

        public void Save(bool isMachine, Guid guidExtension, Guid guidSnapIn)
        {
            // Save and RemoveExtension make the same COM call and differ only in the second
            // argument, true here and false in RemoveExtension, for the user or machine part
            // chosen by isMachine.
            ComObject.Save(isMachine, true, guidExtension.ToByteArray(), guidSnapIn.ToByteArray());
        }

        public void RemoveExtension(bool isMachine, Guid guidExtension, Guid guidSnapIn)
        {
            ComObject.Save(isMachine, false, guidExtension.ToByteArray(), guidSnapIn.ToByteArray());
        }

        public void Delete()
        {
            ComObject.Delete();
        }

        public string GetName()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetName(builder, builder.Capacity);

            return builder.ToString();
        }

        public string GetDisplayName()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetDisplayName(builder, builder.Capacity);

            return builder.ToString();
        }

        public void SetDisplayName(string displayName)
        {
            ComObject.SetDisplayName(displayName);
        }

        /// <summary>
        /// Unlike the other getters, the caller supplies the buffer and its limit.
        /// </summary>
        public void GetPath(StringBuilder pszPath, int cchMaxPath)
        {
            ComObject.GetPath(pszPath, cchMaxPath);
        }

        public string GetLdapRootPath()
        {
            Tracer.LogEntrance(LogLevels.Verbose);
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetDSPath(GpoSection.GpoSectionRoot, builder, builder.Capacity);
            return Tracer.LogExit(LogLevels.Verbose, builder.ToString());
        }

        public string GetLdapUserPath()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetDSPath(GpoSection.GpoSectionUser, builder, builder.Capacity);

            return builder.ToString();
        }

        public string GetLdapComputerPath()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetDSPath(GpoSection.GpoSectionMachine, builder, builder.Capacity);

            return builder.ToString();
        }

        public string GetFileRootPath()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetFileSysPath(GpoSection.GpoSectionRoot, builder, builder.Capacity);

            return builder.ToString();
        }

        public string GetFileUserPath()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetFileSysPath(GpoSection.GpoSectionUser, builder, builder.Capacity);

            return builder.ToString();
        }

        public string GetFileComputerPath()
        {
            var builder = new StringBuilder(MaxBufferLength);
            ComObject.GetFileSysPath(GpoSection.GpoSectionMachine, builder, builder.Capacity);

            return builder.ToString();
        }

        public void New(string domainLdapName, string displayName)
        {
            _innerComObject = null;
            ComObject.New(domainLdapName, displayName, RegistryFlagOption);
        }

        private static IComGroupPolicyObject GetIComGroupPolicyObjectInterface()
        {
            Tracer.LogEntrance();

            // The apartment is checked before the COM object is created, so an MTA caller gets a
            // ThreadStateException and nothing is created.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new ThreadStateException("Invalid ApartmentState. Must be called from an STA thread.");
            }

            var comObject = new ComGroupPolicyObject();
            // On major version 6 or higher the object is cast to IComGroupPolicyObject2 first and
            // then to the base interface; older systems cast directly.
            var result = IsVistaOrNewer ? (IComGroupPolicyObject)(IComGroupPolicyObject2)comObject : (IComGroupPolicyObject)comObject;

            return Tracer.LogExit(result);
        }
    }
}

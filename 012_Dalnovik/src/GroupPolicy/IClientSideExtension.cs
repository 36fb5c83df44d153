using System;
using System.Collections.Generic;
using Dalnovik.Identity;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Represents a group policy client-side extension.
    /// </summary>
    public interface IClientSideExtension
    {
        /// <summary>
        /// Gets the GUID of the application, which should be registered in Group Policy.
        /// </summary>
        /// <value>The application GUID.</value>
        Guid GpExtensionGuid { get; }

        /// <summary>
        /// Gets the name of the event log source.
        /// </summary>
        /// <value>The name of the event log source.</value>
        string EventLogSource { get; }

        /// <summary>
        /// Gets the filename where client logs should be stored.
        /// </summary>
        /// <value>The name of the file.</value>
        string TraceLogFile { get; }

        /// <summary>
        /// Processes the specified group policy objects.
        /// </summary>
        /// <param name="deletedGpos">The deleted group policy objects.</param>
        /// <param name="changedGpos">The changed group policy objects.</param>
        /// <param name="environment">The environment variables in which application should operate.</param>
        /// <param name="displayMessageCallback">The callback used to display messages.</param>
        void ProcessGpos(IEnumerable<GroupPolicyObject> deletedGpos, IEnumerable<GroupPolicyObject> changedGpos, GpProcessingEnvironment environment, Action<string> displayMessageCallback);
    }
}

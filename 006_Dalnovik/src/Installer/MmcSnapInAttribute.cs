using System;
using System.Collections.Generic;

namespace Dalnovik.Installer
{
    /// <summary>
    /// Represents an MMC snap-in
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class MmcSnapInAttribute : Attribute
    {
        /// <summary>
        /// Creates a new MmcSnapInAttribute object.
        /// </summary>
        /// <param name="guid">The guid to the snap-in.</param>
        /// <param name="name">The name of the snap-in, as it appears in the 'Add Remove Snap-in' dialog.</param>
        /// <param name="provider">The company providing the snap-in.</param>
        /// <param name="type">The type of snap-in, ie. stand-alone or extension</param>
        public MmcSnapInAttribute(string guid, string name, string provider, MmcSnapInType type)
        {
            // Any parse failure, including null, becomes one exception naming the bad input. The
            // inner exception is dropped.
            try
            {
                // The "B" format gives braces and lowercase hex, so "7FD52380-..." becomes
                // "{7fd52380-...}".
                string key = new Guid(guid).ToString("B");
                this.Id = "FX:" + key;
            }
            catch
            {
                throw new Exception(String.Format("The guid parameter '{0}' passed to the MmcSnapInAttribute was of an invalid format.", guid));
            }
            this.Name = name;
            this.Provider = provider;
            this.Type = type;
        }

        /// <summary>
        /// Gets the nodes if this is an snap-in extension.
        /// </summary>
        public IEnumerable<string> ExtendedNodeList
        {
            get
            {
                // Null here means "no extended nodes", and callers treat null as skipping
                // NodeTypes registration. Split does not trim, so "A, B" keeps the leading space
                // on " B".
                if (!String.IsNullOrEmpty(this.ExtendedNodes))
                {
                    return this.ExtendedNodes.Split(',');
                }
                return null;
            }
        }

        /// <summary>
        /// Uniqu identifier of the snap-in.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The name of the snap-in, as it appears in the 'Add Remove Snap-in' dialog.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The company providing the snap-in.
        /// </summary>
        public string Provider { get; private set; }

        /// <summary>
        /// The type of snap-in, ie. stand-alone or extension.
        /// </summary>
        public MmcSnapInType Type { get; private set; }

        /// <summary>
        /// If the snap-in is an extension, the nodes to extend, ie. {7FD52380-4E07-101B-AE2D-08002B2EC713}.
        /// </summary>
        public string ExtendedNodes { get; set; }
    }
}

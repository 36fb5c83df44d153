namespace Dalnovik.Net.ActiveDirectory
{
    using System.DirectoryServices;
    using System.Globalization;
    using Dalnovik.Diagnostics;

    /// <summary>
    /// Finds and creates product containers below "CN=Program Data" of the current domain, and
    /// containers below them. It works on <see cref="ProgramData"/>, so products land in the same
    /// company container. Every entry returned belongs to the caller, who disposes it.
    /// </summary>
    public static class AdProgramDataManager
    {
        private const string ContainerClassName = "Container";

        /// <summary>
        /// Gets the container of a product.
        /// </summary>
        /// <param name="productName">The product name.</param>
        /// <returns>The container, or null when it does not exist.</returns>
        public static DirectoryEntry GetProductContainer(string productName)
        {
            return new ProgramData(productName).GetProductDataContainer();
        }

        /// <summary>
        /// Gets the container of a product of another company, for example one an older release
        /// stored under another company name.
        /// </summary>
        /// <param name="companyName">The name of the company container.</param>
        /// <param name="productName">The product name.</param>
        /// <returns>The container, or null when it does not exist.</returns>
        public static DirectoryEntry GetProductContainer(string companyName, string productName)
        {
            Tracer.LogEntrance(companyName, productName);
            using (var rootEntry = new DirectoryEntry("LDAP://RootDSE"))
            using (var companyContainer = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://CN={0},CN=Program Data,{1}", companyName, rootEntry.Properties["defaultNamingContext"].Value)))
            {
                return Tracer.LogExit(GetChildContainer(companyContainer, productName, ContainerClassName));
            }
        }

        /// <summary>
        /// Gets the container of a product, creating it (and the company container) when it does not exist.
        /// </summary>
        /// <param name="productName">The product name.</param>
        /// <param name="description">The description of a new container.</param>
        /// <returns>The container.</returns>
        public static DirectoryEntry GetOrCreateProductContainer(string productName, string description)
        {
            var programData = new ProgramData(productName);
            programData.CreateProductContainer(description);
            return programData.GetProductDataContainer();
        }

        /// <summary>
        /// Gets a child container.
        /// </summary>
        /// <param name="parent">The container to look in.</param>
        /// <param name="name">The common name of the child.</param>
        /// <param name="className">The directory class of the child.</param>
        /// <returns>The child, or null when it does not exist.</returns>
        public static DirectoryEntry GetChildContainer(DirectoryEntry parent, string name, string className)
        {
            Tracer.LogEntrance(parent, name, className);
            DirectoryEntry container = null;
            try
            {
                container = parent.Children.Find("CN=" + name, className);
            }
            catch (DirectoryServicesCOMException ex)
            {
                // Find reports a missing child (or parent) as an exception.
                Tracer.Log(ex.Message);
            }
            return Tracer.LogExit(container);
        }

        /// <summary>
        /// Gets a child container, creating it with a description when it does not exist.
        /// </summary>
        /// <param name="parent">The container to create it in.</param>
        /// <param name="name">The common name of the child.</param>
        /// <param name="className">The directory class of the child.</param>
        /// <param name="description">The description of a new child.</param>
        /// <returns>The child.</returns>
        public static DirectoryEntry CreateChildContainer(DirectoryEntry parent, string name, string className, string description)
        {
            Tracer.LogEntrance(parent, name, className, description);
            var container = GetChildContainer(parent, name, className);
            if (container == null)
            {
                container = parent.Children.Add("CN=" + name, className);
                // The object must exist before its description is written, as ProgramData does it.
                container.CommitChanges();
                container.Properties["description"].Add(description);
                container.CommitChanges();
            }
            return Tracer.LogExit(container);
        }
    }
}

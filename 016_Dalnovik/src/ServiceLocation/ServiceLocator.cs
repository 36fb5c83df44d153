namespace Dalnovik.ServiceLocation
{
    /// <summary>
    /// Provides a static class to retrieve <see cref="IServiceLocator"/> instances.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Null until SetLocatorProvider is called.
        /// </summary>
        private static ServiceLocatorProvider _currentProvider;

        /// <summary>
        /// Gets the current <see cref="IServiceLocator"/> instance.
        /// </summary>
        public static IServiceLocator Current
        {
            get
            {
                return _currentProvider();
            }
        }

        /// <summary>
        /// Sets the provider to get the <see cref="IServiceLocator"/> from. This method
        /// would typically be called during the startup of the application.
        /// </summary>
        /// <param name="newProvider">The new provider.</param>
        public static void SetLocatorProvider(ServiceLocatorProvider newProvider)
        {
            _currentProvider = newProvider;
        }
    }
}

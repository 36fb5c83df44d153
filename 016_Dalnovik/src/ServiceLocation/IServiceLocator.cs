/*
 * Resolves services by type, optionally with a string key, either singly or as all instances, in
 * both Type-based and generic forms. As an IServiceProvider it also answers GetService.
 * ServiceLocatorProvider is a delegate that returns a locator.
 */
namespace Dalnovik.ServiceLocation
{
    using System;
    using System.Collections.Generic;

    public interface IServiceLocator : IServiceProvider
    {
        object GetInstance(Type serviceType);

        object GetInstance(Type serviceType, string key);

        IEnumerable<object> GetAllInstances(Type serviceType);

        TService GetInstance<TService>();

        TService GetInstance<TService>(string key);

        IEnumerable<TService> GetAllInstances<TService>();
    }

    public delegate IServiceLocator ServiceLocatorProvider();
}

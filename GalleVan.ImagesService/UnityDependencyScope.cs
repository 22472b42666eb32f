/*
 * Adapts a Unity container to Web API dependency resolution: the resolver wraps the root
 * container, and each BeginScope wraps a new child container that is disposed when that scope
 * ends.
 */
namespace GalleVan.ImagesService
{
    using System;
    using System.Collections.Generic;
    using System.Web.Http.Controllers;
    using System.Web.Http.Dependencies;

    using Unity;

    public class UnityDependencyScope : IDependencyScope
    {
        public UnityDependencyScope(IUnityContainer container)
        {
            Container = container;
        }

        protected IUnityContainer Container { get; private set; }

        public object GetService(Type serviceType)
        {
            // Controller types are resolved without a catch, so construction errors propagate; any
            // other type that fails to resolve returns null, so Web API uses its default.
            if (typeof(IHttpController).IsAssignableFrom(serviceType))
            {
                return Container.Resolve(serviceType);
            }

            try
            {
                return Container.Resolve(serviceType);
            }
            catch
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Unity's ResolveAll returns only named registrations, not the default unnamed one.
            return Container.ResolveAll(serviceType);
        }

        public void Dispose()
        {
            // For the resolver this disposes the root container itself.
            Container.Dispose();
        }
    }

    public class UnityDependencyResolver : UnityDependencyScope, IDependencyResolver
    {
        public UnityDependencyResolver(IUnityContainer container)
            : base(container)
        {
        }

        public IDependencyScope BeginScope()
        {
            var child = Container.CreateChildContainer();

            return new UnityDependencyScope(child);
        }
    }
}

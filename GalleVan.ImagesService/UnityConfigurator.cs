/*
 * Builds the Unity container from the ImagesServiceContainer configuration section, adds a shared
 * log4net logger and the info provider, and installs a resolver over that container on both the
 * given configuration and the global one.
 */
namespace GalleVan.ImagesService
{
    using System.Web.Http;

    using log4net;
    using log4net.Config;

    using Unity;
    using Unity.Lifetime;
    using Microsoft.Practices.Unity.Configuration;

    using GalleVan.ImagesService.Services;

    public static class UnityConfigurator
    {
        public static void RegisterComponents(HttpConfiguration config)
        {
            var container = new UnityContainer();

            container.LoadConfiguration("ImagesServiceContainer");

            XmlConfigurator.Configure();

            var logger = LogManager.GetLogger("ImagesService");

            // ContainerControlledLifetimeManager makes every ILog resolution return this same
            // logger.
            container.RegisterInstance(typeof(ILog), logger, new ContainerControlledLifetimeManager());

            container.RegisterType<IImagesServiceInfoProvider, ImagesServiceInfoProvider>();

            config.DependencyResolver = new UnityDependencyResolver(container);
            GlobalConfiguration.Configuration.DependencyResolver = new UnityDependencyResolver(container);
        }

    }
}

using System.Net.Http.Formatting;
using System.Web.Http;

namespace GalleVan.ImagesService
{
    /// <summary>
    /// Configurator for Images Service
    /// </summary>
    public class ImagesServiceConfigurator
    {
        /// <summary>
        /// Registers the configurations.
        /// </summary>
        /// <param name="config">The config.</param>
        public static void Register(HttpConfiguration config)
        {
            // Unity must be set up first so controllers constructed after this can resolve their
            // services.
            UnityConfigurator.RegisterComponents(config);

            // Attribute routing.
            config.MapHttpAttributeRoutes();

            // root
            config.Routes.MapHttpRoute(
                name: "RootApi",
                routeTemplate: "api/",
                defaults: new { controller = "root" }
                );
        }
    }
}

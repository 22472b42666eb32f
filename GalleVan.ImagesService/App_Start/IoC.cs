/*
 * Looks up services in the Web API global dependency resolver, which must be the
 * UnityDependencyResolver: Get returns one instance of T and GetAll returns every registered one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Unity;

namespace GalleVan.ImagesService.App_Start
{
    public class IoC
    {
        public static T Get<T>()
        {
            // If the global resolver is another type, the cast yields null and the next line
            // throws.
            var resolver = GlobalConfiguration.Configuration.DependencyResolver as UnityDependencyResolver;
            return (T)resolver.GetService(typeof(T));
        }

        public static IEnumerable<T> GetAll<T>()
        {
            var resolver = GlobalConfiguration.Configuration.DependencyResolver as UnityDependencyResolver;
            return resolver.GetServices(typeof(T)).Cast<T>();
        }
    }
}

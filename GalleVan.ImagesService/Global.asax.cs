using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Http;

namespace GalleVan.ImagesService
{
    public class ImagesService : HttpApplication
    {
        /// <summary>
        /// The folder of the downloaded and cached images, from the LocalCacheFolder setting taken
        /// relative to the application's base directory; it is created when missing.
        /// </summary>
        public static readonly string LocalCacheFolder = Directory.CreateDirectory(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LocalCacheFolder"])).FullName;

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(ImagesServiceConfigurator.Register);
        }
    }
}

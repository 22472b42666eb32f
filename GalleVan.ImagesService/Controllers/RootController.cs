/*
 * Answers a GET on the root API route with the description that the injected provider builds,
 * returned as is for Web API to serialize.
 */
namespace GalleVan.ImagesService.Controllers
{
    using System.Web.Http;

    using GalleVan.ImagesService.Models;
    using GalleVan.ImagesService.Services;

    /// <summary>
    /// The controller of the RootApi route "api/".
    /// </summary>
    public class RootController : ApiController
    {
        private readonly IImagesServiceInfoProvider infoProvider;

        /// <summary>
        /// The provider is supplied by the dependency container and is stored without a null check.
        /// </summary>
        public RootController(IImagesServiceInfoProvider infoProvider)
        {
            this.infoProvider = infoProvider;
        }

        public ImagesServiceInfo Get()
        {
            return infoProvider.GenerateInfo();
        }
    }
}

/*
 * Serves POST endpoints under api that forward the raw request body to a named IImagesService and
 * wrap its answer in a response: image bytes with a detected media type, metadata as a JSON
 * dictionary, or a property as plain text. A GET cache endpoint clears a service's cache, and a
 * GET ping endpoint returns fixed text without using any service. Each controller instance gathers
 * the services once from the global Unity resolver into a dictionary keyed by lowercased
 * ServiceName. Every request picks its service through GetServiceByName, which rejects unknown
 * names with BadRequestException.
 */
namespace GalleVan.ImagesService.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web.Http;

    using log4net;

    using GalleVan.ImagesService.Exceptions;
    using GalleVan.ImagesService.Services;

    [ImagesExceptionFilter]
    [RoutePrefix("api")]
    public class ImagesController : ApiController
    {
        private readonly ILog logger = null;
        private readonly Dictionary<string, IImagesService> services = null;

        public ImagesController(ILog logger)
        {
            var resolver = GlobalConfiguration.Configuration.DependencyResolver as UnityDependencyResolver;
            if (resolver != null)
            {
                // ToDictionary throws if two services share a ServiceName that differs only in
                // case; when the resolver is not Unity, services stays null.
                services = resolver.GetServices(typeof(IImagesService)).Cast<IImagesService>().ToDictionary(s => s.ServiceName.ToLowerInvariant());
            }

            this.logger = logger;
        }

        [Route("image")]
        [HttpPost]
        public async Task<HttpResponseMessage> GetImageAsync([FromUri] string serviceName)
        {
            logger.Debug($"Get called with {serviceName}");

            var imagesService = this.GetServiceByName(serviceName);
            var input = await this.Request.Content.ReadAsStringAsync();

            var stream = await imagesService.GetImage(input);

            // The response takes over the stream, so disposing the response also disposes the
            // stream.
            var result = new HttpResponseMessage { Content = new StreamContent(stream) };

            try
            {
                // ImageServiceUtilities finds the media type from the stream's contents; on any
                // failure the error is logged and the client gets a bad request.
                result.Content.Headers.ContentType = new MediaTypeHeaderValue(ImageServiceUtilities.GetImageMediaType(stream));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // The response is not returned on this path, so it is disposed here to release the
                // image stream before throwing.
                result.Dispose();
                throw new BadRequestException("Error parsing image stream returned");
            }

            return result;
        }

        [Route("metadata")]
        [HttpPost]
        public async Task<HttpResponseMessage> GetMetadataAsync([FromUri] string serviceName)
        {
            logger.Debug($"Get called with {serviceName}");

            var imagesService = this.GetServiceByName(serviceName);
            var input = await this.Request.Content.ReadAsStringAsync();

            var result = await imagesService.GetMetadata(input);
            // The service's raw metadata string is turned into a dictionary so the configured JSON
            // formatter can serialize it.
            var dictionary = ImageServiceUtilities.ParseImageMetaData(result);

            var message = new HttpResponseMessage();
            message.Content = new ObjectContent<Dictionary<string, object>>(dictionary, this.Configuration.Formatters.JsonFormatter);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return message;
        }

        [Route("property")]
        [HttpPost]
        public async Task<HttpResponseMessage> GetPropertyAsync([FromUri] string serviceName)
        {
            logger.Debug($"Get called with {serviceName}");
            var imagesService = this.GetServiceByName(serviceName);
            var input = await this.Request.Content.ReadAsStringAsync();

            var result = await imagesService.GetProperty(input);

            var message = new HttpResponseMessage();
            // The property value is sent back unchanged as UTF-8 plain text.
            message.Content = new StringContent(result, Encoding.UTF8, "text/plain");

            return message;
        }

        [Route("ping")]
        [HttpGet]
        public HttpResponseMessage Ping()
        {
            // The fixed body lets a caller check that the service answers without touching any
            // image service.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Bomb") };
        }

        /// <summary>
        /// Unlike the other service endpoints this one is a GET and reads no body; the text from
        /// ClearCache is returned as plain text.
        /// </summary>
        [Route("cache")]
        [HttpGet]
        public async Task<HttpResponseMessage> Clear([FromUri] string serviceName)
        {
            logger.Debug($"Get called with {serviceName}");

            var imagesService = this.GetServiceByName(serviceName);

            var result = await imagesService.ClearCache();

            var message = new HttpResponseMessage();
            message.Content = new StringContent(result, Encoding.UTF8, "text/plain");

            return message;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Each service resolved for this controller is disposed with it, whatever the value of
            // disposing.
            foreach (var service in services)
            {
                service.Value.Dispose();
            }
        }

        private IImagesService GetServiceByName(string serviceName)
        {
            IImagesService result;
            // The name is lowercased to match the dictionary keys, so "Abc" finds a service named
            // "ABC".
            if (!services.TryGetValue(serviceName.ToLowerInvariant(), out result))
            {
                var error = $"The service {serviceName} not registered";
                throw new BadRequestException(error);
            }
            
            return result;
        }
    }
}

/*
 * Exposes a POST api/auth endpoint that passes the raw request body to one IAuthenticate service,
 * chosen by the serviceName query value, and then either issues or validates a token. The
 * constructor collects every IAuthenticate the global Unity resolver returns into a dictionary
 * keyed by lowercased ServiceName, so service lookups ignore case. An unknown service name or
 * action raises BadRequestException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using log4net;

using GalleVan.ImagesService.Exceptions;
using GalleVan.ImagesService.Services;

namespace GalleVan.ImagesService.Controllers
{
    [ImagesExceptionFilter]
    [RoutePrefix("api")]
    public class AuthenticationController : ApiController
    {
        private readonly ILog logger = null;
        private readonly Dictionary<string, IAuthenticate> services = null;

        public AuthenticationController(ILog logger)
        {
            var resolver = GlobalConfiguration.Configuration.DependencyResolver as UnityDependencyResolver;
            if (resolver != null)
            {
                // ToDictionary throws if two services have the same ServiceName apart from case;
                // when the resolver is not Unity, services stays null.
                services = resolver.GetServices(typeof(IAuthenticate)).Cast<IAuthenticate>().ToDictionary(s => s.ServiceName.ToLowerInvariant());
            }

            this.logger = logger;
        }

        [Route("auth"), HttpPost]
        public async Task<HttpResponseMessage> AuthenticateAsync([FromUri] string serviceName, [FromUri] string action)
        {
            logger.Debug($"Get called with {serviceName}, action {action}");

            var authenticationService = this.GetServiceByName(serviceName);
            var input = await this.Request.Content.ReadAsStringAsync();

            HttpResponseMessage result = null;

            // Lowercasing lets "GetToken" and "gettoken" both match the cases below.
            action = action.ToLowerInvariant();

            switch (action)
            {
                case "gettoken":
                    result = await authenticationService.GetToken(input);
                    break;
                case "validatetoken":
                    result = await authenticationService.ValidateToken(input);
                    break;
                default:
                    throw new BadRequestException($"unsupported action: {action}");
            }

            return result;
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

        private IAuthenticate GetServiceByName(string serviceName)
        {
            IAuthenticate result;
            // Example: serviceName "Abc" is lowercased to "abc" and matches a service whose
            // ServiceName is "ABC".
            if (!services.TryGetValue(serviceName.ToLowerInvariant(), out result))
            {
                var error = $"The service {serviceName} not registered";
                throw new BadRequestException(error);
            }
            
            return result;
        }
    }
}

using System;
using System.Net;

namespace GalleVan.ImagesService.Exceptions
{
    /// <summary>
    /// A request that the service cannot serve as it was sent: it is answered with 400.
    /// </summary>
    public class BadRequestException : Exception, IExceptionWithStatusCode
    {
        public BadRequestException(string message)
            : base(message)
        {
        }

        public HttpStatusCode StatusCode
        {
            get { return HttpStatusCode.BadRequest; }
        }
    }
}

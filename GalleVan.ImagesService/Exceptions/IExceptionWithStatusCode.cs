using GalleVan.ImagesService.Properties;
using System;
using System.Net;
using System.Web;

namespace GalleVan.ImagesService.Exceptions
{
    /// <summary>
    /// Exception that includes more information about HTTP status code than the standard 500 Internal Server Error.
    /// </summary>
    public interface IExceptionWithStatusCode
    {
        /// <summary>
        /// Status code to send back in place of the default 500 Internal Server Error.
        /// </summary>
        HttpStatusCode StatusCode { get; }
    }
}

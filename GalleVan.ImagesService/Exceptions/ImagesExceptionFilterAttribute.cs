using System.Net.Http;
using System.Web.Http.Filters;

namespace GalleVan.ImagesService.Exceptions
{
    /// <summary>
    /// Turns an exception with a status code into a response with that status and its message;
    /// any other exception is left to Web API.
    /// </summary>
    public class ImagesExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            var exception = context.Exception as IExceptionWithStatusCode;
            if (exception != null)
            {
                context.Response = context.Request.CreateErrorResponse(exception.StatusCode, context.Exception.Message);
            }
        }
    }
}

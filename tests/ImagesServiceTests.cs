/*
 * Checks the service's fixed answers through the in-memory client: the ping text, the JSON name
 * and version at the root, and the error for an unregistered service name.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalleVan.ImagesService.Tests
{
    public class ImagesServiceTests
    {
        [Fact]
        public void PingAnswersBomb()
        {
            Assert.Equal("Bomb", Service.Get("api/ping").Text());
        }

        [Fact]
        public void RootAnswersTheServiceInfo()
        {
            var info = JObject.Parse(Service.Get("api/").Text());
            Assert.Equal("GalleVan Images Service", (string)info["Name"]);
            Assert.Equal("1.0", (string)info["Version"]);
        }

        [Fact]
        public void UnknownServiceIsBadRequest()
        {
            var response = Service.Post("api/image?serviceName=nope", "{}");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The message names the unknown service exactly as it was given in the query string.
            Assert.Contains("The service nope not registered", response.Text());
        }
    }
}

/*
 * Posts GetToken and ValidateToken requests to the auth endpoint through the in-memory client and
 * checks the Authorized header, the answer text and the status code. It covers a matching
 * password, a wrong one, incomplete bodies and an unknown action.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace GalleVan.ImagesService.Tests
{
    public class AuthenticationTests
    {
        /// <summary>
        /// Service.Body with an empty file name gives a NextLevelUrl ending in a slash, and the
        /// user name and password are appended as extra JSON fields; the password goes in
        /// unescaped, so it must not contain quotes.
        /// </summary>
        private static string TokenBody(string password)
        {
            return Service.Body("", $",\"UserName\":\"admin\",\"Password\":\"{password}\"");
        }

        [Fact]
        public void GetTokenAnswersTheTokenWhenThePasswordMatches()
        {
            var response = Service.Post("api/auth?serviceName=Columbus&action=GetToken", TokenBody(Service.Password));
            Assert.Equal("True", response.Headers.GetValues("Authorized").Single());
            // A successful answer is expected to carry only the token, as exactly 32 lowercase
            // hexadecimal characters.
            Assert.Matches("^[0-9a-f]{32}$", response.Text());

            var refused = Service.Post("api/auth?serviceName=Columbus&action=GetToken", TokenBody("wrong"));
            Assert.Equal("False", refused.Headers.GetValues("Authorized").Single());
            Assert.Equal("Invalid user name or password", refused.Text());
        }

        [Fact]
        public void ValidateTokenAnswersValid()
        {
            // NextLevelBody is itself a JSON string holding Token, hence the doubled escaping; the
            // test expects Valid for the literal token abc, which no GetToken call issued.
            var response = Service.Post("api/auth?serviceName=Columbus&action=ValidateToken", "{\"NextLevelUrl\":\"\",\"NextLevelBody\":\"{\\\"Token\\\":\\\"abc\\\"}\"}");
            Assert.Equal("Valid", response.Text());
        }

        [Fact]
        public void MissingFieldsOrUnknownActionAreBadRequest()
        {
            // Each case leaves out something the action needs: GetToken without UserName and
            // Password, ValidateToken with a body lacking Token, and an action name the endpoint
            // does not know.
            Assert.Equal(HttpStatusCode.BadRequest, Service.Post("api/auth?serviceName=Columbus&action=GetToken", Service.Body("")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Service.Post("api/auth?serviceName=Columbus&action=ValidateToken", "{\"NextLevelUrl\":\"\",\"NextLevelBody\":\"{}\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Service.Post("api/auth?serviceName=Columbus&action=nope", TokenBody(Service.Password)).StatusCode);
        }
    }
}

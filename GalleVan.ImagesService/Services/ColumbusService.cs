/*
 * Adapts the Columbus platform to the image and authentication interfaces. Image requests go
 * unchanged to GeneralService from the IoC container. GetToken posts the user's credentials to the
 * Columbus token endpoint and returns either the token or the server's error text. ValidateToken
 * only checks that a Token field exists inside NextLevelBody. Both token methods turn the body
 * into a case-insensitive dictionary and call Validate before reading any field.
 */
using Newtonsoft.Json;
using GalleVan.ImagesService.App_Start;
using GalleVan.ImagesService.Exceptions;
using GalleVan.ImagesService.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace GalleVan.ImagesService.Services
{
    /// <summary>
    /// Images and authentication service for the Columbus platform.
    /// Image requests are handled by the general service, tokens are requested from the Columbus server.
    /// </summary>
    public class ColumbusService : IImagesService, IAuthenticate
    {
        /// <summary>
        /// This is an absolute path, so combining it with NextLevelUrl in
        /// RequestAuthTokenFromColumbus replaces that URL's path and keeps only its scheme, host
        /// and port.
        /// </summary>
        private const string AuthPath = "/api/1.1/authentication/token";
        /// <summary>
        /// Get image from Columbus
        /// The format of Body:
        /// {
        /// "NextLevelUrl":"http://images-test.example/0994f87c-27a7-426c-9235-a84177ceebfe/6f2f92e4-04bd-4a89-9d4a-2e9e73fb93b3/D008/opera.png?result=8499f0af-4c2a-4890-996c-cf2062f587b8",
        /// "NextLevelBody":"",
        /// "ImageWidth":"512",
        /// "ImageHeight":"512",
        /// "UserName":"admin",
        /// "Password":"&lt;password&gt;"
        /// }
        /// </summary>
        public async Task<Stream> GetImage(string body)
        {
            // Resolves GeneralService from the container on each call and passes the body through
            // unchanged.
            return await IoC.Get<GeneralService>().GetImage(body);
        }

        /// <summary>
        /// Metadata, property lookup and cache clearing are not offered for Columbus; these three
        /// members throw NotSupportedException.
        /// </summary>
        public Task<string> GetMetadata(string body)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetProperty(string body)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Generate the token.
        /// The format of Body:
        /// {
        /// "NextLevelUrl":"http://columbus.lab.example/api/1.1/authentication/token",
        /// "NextLevelBody":"",
        /// "UserName":"admin",
        /// "Password":"&lt;password&gt;"
        /// }
        /// </summary>
        public async Task<HttpResponseMessage> GetToken(string body)
        {
            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
            // A null parse result, as for an empty body, is rejected as a bad request.
            if (dict == null)
            {
                throw new BadRequestException("You must post a valid json format body");
            }
            // Copies into a case-insensitive dictionary so callers may send "nextLevelUrl",
            // "username" and so on in any casing.
            dict = new Dictionary<string, object>(dict, StringComparer.CurrentCultureIgnoreCase);
            // NextLevelUrl and NextLevelBody must both be present, even though NextLevelBody is
            // not read here.
            Validate(dict);
            string nextLevelUrl = dict["NextLevelUrl"] as string;
            if (!dict.ContainsKey("UserName") || !dict.ContainsKey("Password"))
            {
                throw new BadRequestException("UserName & Password are mandatory Columbus!");
            }
            string uid = dict["UserName"] as string;
            string pwd = dict["Password"] as string;

            // The credentials go out in a new JSON body built by CreateColumbusAuthRequestBody,
            // not in the client's NextLevelBody.
            HttpResponseMessage response = await RequestAuthTokenFromColumbus(nextLevelUrl, CreateColumbusAuthRequestBody(uid, pwd));
            // Reads the whole response as text; on success it is parsed for the token, otherwise
            // it is passed back verbatim as the error.
            string responseText = response.Content.ReadAsStringAsync().Result;
            string returnToken;
            if (response.IsSuccessStatusCode)
            {
                Dictionary<string, object> converted = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                // The token comes from the "token" key of the Columbus response, matched with
                // exact casing because this dictionary is not wrapped.
                returnToken = converted["token"] as string;
            }
            else
            {
                returnToken = responseText;
            }
            HttpResponseMessage result = new HttpResponseMessage();
            result.Content = new StringContent(returnToken, Encoding.UTF8, "text/plain");
            // Callers tell a token from error text by this header, which holds "True" or "False";
            // the returned message itself keeps the default 200 OK status either way.
            result.Headers.Add("Authorized", response.IsSuccessStatusCode.ToString());
            return result;
        }
        /// <summary>
        /// Validate if the token is available. Columbus has NO ability to validate token, just make sure the token is not void.
        /// The format of Body:
        /// {
        /// "NextLevelUrl":"",
        /// "NextLevelBody":"{\"Token\":\"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx\"}",
        /// }
        /// </summary>
        public async Task<HttpResponseMessage> ValidateToken(string body)
        {
            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
            if (dict == null)
            {
                throw new BadRequestException("You must post a valid json format body");
            }
            dict = new Dictionary<string, object>(dict, StringComparer.CurrentCultureIgnoreCase);
            Validate(dict);
            // NextLevelBody carries its own JSON as a string, such as "{\"Token\":\"abc\"}", so it
            // is parsed a second time; ToString on that value gives the inner text back.
            Dictionary<string, object> bodyDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(dict["NextLevelBody"].ToString());
            // A null parse result becomes an empty dictionary, so the missing Token check below
            // reports it, and the copy lets "token" match in any casing.
            bodyDict = new Dictionary<string, object>(bodyDict ?? new Dictionary<string, object>(), StringComparer.CurrentCultureIgnoreCase);
            if (!bodyDict.ContainsKey("Token"))
            {
                throw new BadRequestException("Token are mandatory for Columbus to validate!");
            }
            // No API to check token existing, so it's valid all time.
            string result = await Task.Run(() => { return "Valid"; });
            // Any body carrying a Token key gets "Valid" as plain text; the token's value is never
            // inspected.
            HttpResponseMessage response = new HttpResponseMessage();
            response.Content = new StringContent(result, Encoding.UTF8, "text/plain");
            return response;
        }

        public string ServiceName
        {
            get
            {
                return "Columbus";
            }
        }

        public void Dispose()
        {
        }

        public Task<string> ClearCache()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get image from Columbus
        /// The format of Body:
        /// {
        /// "NextLevelUrl":"http://images-test.example/0994f87c-27a7-426c-9235-a84177ceebfe/6f2f92e4-04bd-4a89-9d4a-2e9e73fb93b3/D008/opera.png?result=8499f0af-4c2a-4890-996c-cf2062f587b8",
        /// "NextLevelBody":"",
        /// "ImageWidth":"512",
        /// "ImageHeight":"512",
        /// "UserName":"admin",
        /// "Password":"&lt;password&gt;"
        /// }
        /// </summary>
        public async Task<string> GetImageInternal(string body)
        {
            return await IoC.Get<GeneralService>().GetImageInternal(body);
        }

        private async Task<HttpResponseMessage> RequestAuthTokenFromColumbus(string uri, string body)
        {
            var baseUri = new Uri(uri);
            var path = new Uri(baseUri, AuthPath);
            // A new client is made for each request and disposed when the method returns; the
            // 30-second timeout bounds the whole POST.
            using (var authClient = new HttpClient())
            {
                //Set 30 seconds TimeOut
                authClient.Timeout = TimeSpan.FromSeconds(30);
                {
                    var content = new StringContent(body);
                    // The content type is set to JSON explicitly, replacing StringContent's
                    // default text/plain.
                    content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    var response = await authClient.PostAsync(path, content);
                    return response;
                }
            }
        }

        private string CreateColumbusAuthRequestBody(string uid, string pwd)
        {
            // Serializes with the member names as written, giving
            // {"userName":...,"password":...,"applicationName":...,"roles":[...]}, where the roles
            // list the images and import job API paths.
            var columbusBody = new
            {
                userName = uid,
                password = pwd,
                applicationName = "Images for Spotfire",
                roles = new string[] { "/api/1.1/images/*", "/api/1.1/import/job/*" }
            };

            return JsonConvert.SerializeObject(columbusBody);
        }

        /// <summary>
        /// Checks only that the keys exist; null or empty values are accepted here.
        /// </summary>
        private void Validate(Dictionary<string, object> dict)
        {
            if (!dict.ContainsKey("NextLevelUrl") || !dict.ContainsKey("NextLevelBody"))
            {
                throw new BadRequestException("NextLevelUrl & NextLevelBody are mandatory!");
            }
        }
    }
}

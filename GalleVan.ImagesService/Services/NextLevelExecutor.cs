/*
 * Parses and checks the JSON body, then keys the cache on the raw body text. Only on a cache miss
 * does it run the outbound request controller and download the image. The downloaded file is
 * temporary and is deleted after the callback, whether or not the callback throws. The answer is
 * always read back from the store, so the cached path and the cached content come out the same way
 * on a hit and on a miss.
 */
using Newtonsoft.Json;
using GalleVan.ImagesService.Exceptions;
using GalleVan.ImagesService.Services.Cache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GalleVan.ImagesService.Services
{
    /// <summary>
    /// Serves a request from its cache store, or else fetches the image at NextLevelUrl into the
    /// local cache folder, hands it to the callback and caches what the callback gives.
    /// </summary>
    public class NextLevelExecutor
    {
        private readonly ICacheStore store;

        public NextLevelExecutor(ICacheStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// body is the raw request JSON. callback receives the case-insensitive dictionary and the
        /// downloaded file path, and returns what should be cached. returnPath chooses between the
        /// store's cached path and its cached content.
        /// </summary>
        public async Task<object> Execute(string body, Func<Dictionary<string, object>, string, object> callback, bool returnPath)
        {
            Dictionary<string, object> dict = null;
            // A parse failure is swallowed, so malformed JSON and a literal null body end up as
            // the same 400 answer below.
            try
            {
                dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
            }
            catch (JsonException)
            {
            }
            if (dict == null)
            {
                throw new BadRequestException("You must post a valid json format body");
            }
            // Re-wrapping the dictionary makes keys such as "nextlevelurl" match. Two keys that
            // differ only in case make this copy constructor throw.
            dict = new Dictionary<string, object>(dict, StringComparer.CurrentCultureIgnoreCase);
            if (!dict.ContainsKey("NextLevelUrl") || !dict.ContainsKey("NextLevelBody"))
            {
                throw new BadRequestException("NextLevelUrl & NextLevelBody are mandatory!");
            }

            // The key is derived from the unparsed body text, not from the dictionary.
            var key = store.GenerateKey(body);
            var cached = FromCache(key, returnPath);
            if (cached != null)
            {
                return cached;
            }

            string inputImagePath;
            // The download runs inside the using block. If Check, Request or the download throws,
            // the callback is not called and nothing is cached.
            using (var controller = new OutboundRequestsController(dict))
            {
                controller.Check();
                controller.Request();
                inputImagePath = await Download(dict).ConfigureAwait(false);
            }

            try
            {
                // A null result is not stored, so the final read returns whatever the store gives
                // for a key it does not hold.
                var result = callback(dict, inputImagePath);
                if (result != null)
                {
                    store.SetCache(key, result);
                }
            }
            finally
            {
                if (File.Exists(inputImagePath))
                {
                    File.Delete(inputImagePath);
                }
            }

            return FromCache(key, returnPath);
        }

        private object FromCache(string key, bool returnPath)
        {
            return returnPath ? store.GetPathFromCache(key) : store.GetFromCache(key);
        }

        /// <summary>
        /// GET of NextLevelUrl when NextLevelBody is empty, else a POST of NextLevelBody as JSON; the
        /// answer goes to a new file with the extension of the URL's path.
        /// </summary>
        private static async Task<string> Download(Dictionary<string, object> dict)
        {
            // A null NextLevelUrl becomes an empty string, which the Uri constructor rejects.
            var url = new Uri((dict["NextLevelUrl"] ?? string.Empty).ToString());
            var nextLevelBody = (dict["NextLevelBody"] ?? string.Empty).ToString();
            var path = Path.Combine(ImagesService.LocalCacheFolder, Guid.NewGuid() + Path.GetExtension(url.AbsolutePath));

            using (var client = new HttpClient())
            using (var response = nextLevelBody == string.Empty
                ? await client.GetAsync(url).ConfigureAwait(false)
                : await client.PostAsync(url, new StringContent(nextLevelBody, Encoding.UTF8, "application/json")).ConfigureAwait(false))
            {
                // A non-success status throws here, before any file is created.
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(path))
                {
                    await response.Content.CopyToAsync(file).ConfigureAwait(false);
                }
            }

            return path;
        }
    }
}

/*
 * Sets up once per test run, through static initializers, a temporary folder, a free loopback
 * port, an HTTP listener serving that folder with fixed credentials, and an in-memory HttpClient
 * over the configured Web API pipeline. Tests save images with Save and build bodies whose
 * NextLevelUrl points at the listener, so each request goes from the client through the service to
 * the listener and back. Test parallelization is off for the whole assembly, so tests use these
 * statics one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalleVan.ImagesService.Tests
{
    /// <summary>
    /// The service as ImagesServiceConfigurator.Register joins it, in memory, with the Columbus
    /// stand-in on 127.0.0.1 serving the images that the tests make.
    /// </summary>
    public static class Service
    {
        public const string Password = "secret";
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        public static readonly int Port = FreePort();
        /// <summary>
        /// Static fields initialize in textual order, and this one reads Port and Folder; moved
        /// above them, it would start with port 0 and a null folder.
        /// </summary>
        private static readonly HttpListener Columbus = ColumbusServer.Program.Start(Port, "admin", Password, Folder);
        private static readonly HttpClient Client = CreateClient();

        public static string Body(string file, string more = "")
        {
            // The doubled braces are literal braces. The extra text is spliced in after
            // NextLevelBody, so it must begin with a comma, as every caller's does.
            return $"{{\"NextLevelUrl\":\"http://127.0.0.1:{Port}/{file}\",\"NextLevelBody\":\"\"{more}}}";
        }

        public static HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        public static HttpResponseMessage Post(string path, string body)
        {
            return Client.PostAsync(path, new StringContent(body)).Result;
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static Bitmap Image(this HttpResponseMessage response)
        {
            // Asserting OK first turns an error response into a plain status failure instead of an
            // exception from reading a non-image body.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return new Bitmap(response.Content.ReadAsStreamAsync().Result);
        }

        /// <summary>
        /// Saves an image of one colour in the served folder.
        /// </summary>
        public static string Save(string name, int width, int height, Color color, ImageFormat format)
        {
            var path = Path.Combine(Folder, name);
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }
                bitmap.Save(path, format);
            }
            return path;
        }

        private static HttpClient CreateClient()
        {
            var config = new HttpConfiguration();
            ImagesServiceConfigurator.Register(config);
            // HttpServer runs the configured pipeline in memory, so the service itself opens no
            // port, and the localhost base address only completes the relative request paths.
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose an unused loopback port, which is read back and
            // then released so the listener can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

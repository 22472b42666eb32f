/*
 * Exercises the Arcadia endpoints end to end over HTTP. Each test writes or copies a source image
 * into the service's folder, posts a JSON body that names it, and checks the status, the media
 * type, or the pixels and text that come back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalleVan.ImagesService.Tests
{
    public class ArcadiaServiceTests
    {
        /// <summary>
        /// Red, green and blue all differ, so an assertion can tell which plane reached which
        /// output component.
        /// </summary>
        private static readonly Color Source = Color.FromArgb(200, 100, 50);

        private static Color Render(string name, string parameters)
        {
            // BMP is lossless and the image is uniform, so the pixel read at (1,1) shows the
            // rendering without compression noise.
            Service.Save(name, 4, 2, Source, ImageFormat.Bmp);
            var response = Service.Post("api/image?serviceName=Arcadia", Service.Body(name, ",\"Format\":\"bmp\"" + parameters));
            Assert.Equal("image/bmp", response.Content.Headers.ContentType.MediaType);
            using (var image = response.Image())
            {
                return image.GetPixel(1, 1);
            }
        }

        [Fact]
        public void RedPlaneComesBackInTheGivenColourAndTheOthersStayDark()
        {
            // channelcolors is a JSON string inside the JSON body, hence the escaped quotes. Only
            // channel 0 is listed, so green and blue stay off. Scaling by 200/255 turns 10, 200
            // and 90 into 7.8, 156.9 and 70.6, which round to 8, 157 and 71.
            var pixel = Render("colour.bmp", ",\"channels\":\"0\",\"channelcolors\":\"[{\\\"A\\\":255,\\\"R\\\":10,\\\"G\\\":200,\\\"B\\\":90,\\\"ChannelIndex\\\":0}]\"");
            // 200 of 255 times the colour.
            Assert.Equal(Color.FromArgb(8, 157, 71), Color.FromArgb(pixel.R, pixel.G, pixel.B));
        }

        [Fact]
        public void ChannelSettingsChangeThePixels()
        {
            // (200 - 100) / (300 - 100) = 0.5, raised to 1 / 2 and halved by the brightness.
            var pixel = Render("settings.bmp", ",\"channels\":\"0\",\"channelsettings\":\"[{\\\"ChannelIndex\\\":0,\\\"Brightness\\\":0.5,\\\"IsContrastPercentage\\\":false,\\\"Black\\\":100,\\\"White\\\":300,\\\"Gamma\\\":2}]\"");
            // sqrt(0.5) is 0.707, and halving it gives 0.354. Times the default red channel colour
            // of 255, that is 90.2, which rounds to 90. Green and blue stay 0 because only channel
            // 0 is on.
            Assert.Equal(Color.FromArgb(90, 0, 0), Color.FromArgb(pixel.R, pixel.G, pixel.B));
        }

        [Fact]
        public void ChannelListThatIsNotAllIntegersIsIgnored()
        {
            // "0,a" does not parse as a list of integers, so it is ignored, every plane stays on,
            // and the source colour comes back.
            var pixel = Render("channels.bmp", ",\"channels\":\"0,a\"");
            Assert.Equal(Source, Color.FromArgb(pixel.R, pixel.G, pixel.B));
        }

        [Fact]
        public void MetadataAndPropertiesDescribeTheImage()
        {
            // The two-page TIFF fixture is copied with overwrite set, so repeated runs do not fail
            // on an existing file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "two-pages.tif"), Path.Combine(Service.Folder, "described.tif"), true);
            var metadata = JObject.Parse(Service.Post("api/metadata?serviceName=Arcadia", Service.Body("described.tif")).Text());
            Assert.Equal("2", (string)metadata["Width"]);
            Assert.Equal("2", (string)metadata["Height"]);

            Func<string, string> property = action => Service.Post("api/property?serviceName=Arcadia", Service.Body("described.tif", action)).Text();
            Assert.Equal("2", property(",\"Action\":\"GetTimePointCount\""));
            // Index 1 is the second page, and its time point is compared as the service formats
            // it.
            Assert.Equal("2020-01-02 03:04:05.000000", property(",\"Action\":\"GetTimePointByIndex\",\"TimePointIndex\":\"1\""));
            // Index 2 equals the page count of 2, so it is out of range and the service answers
            // with a message instead of a time.
            Assert.Equal("Invalide time point index.", property(",\"Action\":\"GetTimePointByIndex\",\"TimePointIndex\":\"2\""));
            // Each colour is repacked as 0xRRGGBB, so channels 0, 1 and 2 are expected to be pure
            // red, green and blue.
            var colors = JArray.Parse(property(",\"Action\":\"GetColors\"")).Select(color => (int)color["R"] << 16 | (int)color["G"] << 8 | (int)color["B"]);
            Assert.Equal(new[] { 0xFF0000, 0x00FF00, 0x0000FF }, colors);
        }

        [Fact]
        public void CacheClearAnswersDoneAndForgetsTheImages()
        {
            var source = Service.Save("cleared.jpg", 4, 4, Source, ImageFormat.Jpeg);
            Assert.Equal(HttpStatusCode.OK, Service.Post("api/image?serviceName=Arcadia", Service.Body("cleared.jpg")).StatusCode);
            // With the source deleted, the next request can only succeed from the cache.
            File.Delete(source);
            Assert.Equal(HttpStatusCode.OK, Service.Post("api/image?serviceName=Arcadia", Service.Body("cleared.jpg")).StatusCode);

            Assert.Equal("done", Service.Get("api/cache?serviceName=Arcadia").Text());
            // The cache is cleared and the source is gone, so any status other than OK passes.
            Assert.NotEqual(HttpStatusCode.OK, Service.Post("api/image?serviceName=Arcadia", Service.Body("cleared.jpg")).StatusCode);
        }

        [Fact]
        public void UnsupportedFormatIsBadRequest()
        {
            Service.Save("format.jpg", 4, 4, Source, ImageFormat.Jpeg);
            // A gif output format is rejected with 400, and the answer carries the service's
            // message.
            var response = Service.Post("api/image?serviceName=Arcadia", Service.Body("format.jpg", ",\"Format\":\"gif\""));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Format gif is NOT supported!", response.Text());
        }
    }
}

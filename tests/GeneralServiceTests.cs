/*
 * Drives the image endpoint for the General and Columbus services end to end against images saved
 * into the served folder, and checks the ImageServiceUtilities helpers, the outbound request
 * controller and cache clearing directly. Several tests rest on state that outlives one request: a
 * cached result must answer after its source file is deleted, and a cache clear must delete a file
 * that GetImageInternal returned. Test parallelization is off for the assembly, so these tests
 * never touch the shared folder, cache or listener at the same time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalleVan.ImagesService.App_Start;
using GalleVan.ImagesService.Services;
using GalleVan.ImagesService.Services.Cache;
using Xunit;

namespace GalleVan.ImagesService.Tests
{
    public class GeneralServiceTests
    {
        [Fact]
        public void GeneralImageIsResizedKeepingRatioAndThenServedFromCache()
        {
            var source = Service.Save("general.jpg", 200, 100, Color.Red, ImageFormat.Jpeg);
            // A 200x100 source fitted into 100x80 with the ratio kept is bounded by width: scale
            // 0.5 gives 100x50, not 100x80.
            var body = Service.Body("general.jpg", ",\"newSize\":\"100,80\",\"KeepRatio\":\"true\"");

            var first = Service.Post("api/image?serviceName=General", body);
            Assert.Equal("image/jpeg", first.Content.Headers.ContentType.MediaType);
            Assert.Equal(new Size(100, 50), first.Image().Size);

            // Without the source, only the cache can answer.
            File.Delete(source);
            Assert.Equal(new Size(100, 50), Service.Post("api/image?serviceName=General", body).Image().Size);
        }

        [Fact]
        public void RequestsWaitingAtTheThresholdAreAllReleased()
        {
            // Each controller gets its own NextLevelUrl on the local listener and an empty
            // NextLevelBody.
            Func<string, OutboundRequestsController> controller = url => new OutboundRequestsController(
                new Dictionary<string, object> { { "NextLevelUrl", $"http://127.0.0.1:{Service.Port}/{url}" }, { "NextLevelBody", "" } });
            var ongoing = Enumerable.Range(0, 10).Select(i => controller("ongoing" + i)).ToList();
            // Ten requests are started and kept undisposed, so the two Check calls made next are
            // expected to wait. The half-second sleep lets both reach that wait before the ongoing
            // requests are disposed, and WaitAll returning true within ten seconds shows both were
            // released.
            ongoing.ForEach(request => request.Request());

            var waiting = Enumerable.Range(0, 2).Select(i => Task.Run(() => controller("waiting" + i).Check())).ToArray();
            Thread.Sleep(500);
            ongoing.ForEach(request => request.Dispose());
            Assert.True(Task.WaitAll(waiting, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ColumbusImageIsTheGeneralImage()
        {
            Service.Save("columbus.png", 120, 240, Color.Green, ImageFormat.Png);
            var response = Service.Post("api/image?serviceName=Columbus", Service.Body("columbus.png", ",\"newSize\":\"60,60\",\"KeepRatio\":\"true\""));
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            // A 120x240 source fitted into 60x60 is bounded by height: scale 0.25 gives 30x60, and
            // the PNG media type is kept.
            Assert.Equal(new Size(30, 60), response.Image().Size);
        }

        [Fact]
        public async Task ImageInternalGivesTheCachedFileThatClearingRemoves()
        {
            Service.Save("internal.bmp", 8, 8, Color.Blue, ImageFormat.Bmp);
            // The Columbus service is resolved from the container and called directly, without
            // HTTP, so the result is a local file path rather than a response.
            var columbus = IoC.GetAll<IImagesService>().Single(service => service.ServiceName == "Columbus");
            var path = await columbus.GetImageInternal(Service.Body("internal.bmp"));
            Assert.True(File.Exists(path));

            // The test expects clearing the General cache to delete the file that the Columbus
            // call produced.
            Assert.Equal("done", Service.Get("api/cache?serviceName=General").Text());
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void BodyWithoutNextLevelUrlOrNotJsonIsBadRequest()
        {
            Assert.Equal(HttpStatusCode.BadRequest, Service.Post("api/image?serviceName=General", "{\"NextLevelBody\":\"\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Service.Post("api/image?serviceName=General", "not json").StatusCode);
        }

        [Fact]
        public void ResizeKeepsTheRatioWithinTheRequestedSize()
        {
            // Fitting 300x150 into 100x100 uses the smaller scale, 1/3 against 2/3, giving 100x50;
            // the tall case mirrors it to 50x100.
            Assert.Equal(new Size(100, 50), ImageServiceUtilities.Resize(new Size(100, 100), new Size(300, 150)));
            Assert.Equal(new Size(50, 100), ImageServiceUtilities.Resize(new Size(100, 100), new Size(150, 300)));
        }

        [Fact]
        public void MediaTypeLeavesTheStreamPositionAndRejectsWhatIsNoImage()
        {
            var stream = new MemoryStream();
            using (var bitmap = new Bitmap(4, 4))
            {
                bitmap.Save(stream, ImageFormat.Png);
            }
            // The position is reset after saving and must still be 0 afterwards, so
            // GetImageMediaType is expected to leave the stream where it found it.
            stream.Position = 0;
            Assert.Equal("image/png", ImageServiceUtilities.GetImageMediaType(stream));
            Assert.Equal(0, stream.Position);

            // Three arbitrary bytes form no image, and any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => ImageServiceUtilities.GetImageMediaType(new MemoryStream(new byte[] { 1, 2, 3 })));
        }
    }
}

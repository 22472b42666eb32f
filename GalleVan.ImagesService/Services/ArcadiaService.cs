/*
 * Serves processed images, metadata and properties for the file types in supportedFormats by
 * handing each request body to a NextLevelExecutor. Each executor is paired with its own named
 * in-memory cache store and a core callback that receives a parameter dictionary and an input
 * image path. Each core callback rejects unsupported input extensions before calling
 * ArcadiaImageSource. For images, the source writes a temporary file under the local cache folder,
 * which is optionally resized with GDI+, returned as a MemoryStream and then deleted. ClearCache
 * empties the three stores that the public operations use.
 */
using log4net;
using Newtonsoft.Json;
using GalleVan.ImagesService.App_Start;
using GalleVan.ImagesService.Exceptions;
using GalleVan.ImagesService.ImageSources;
using GalleVan.ImagesService.Services.Cache;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalleVan.ImagesService.Services
{
    public class ArcadiaService : IImagesService, IDisposable
    {
        /// <summary>
        /// Plain ARGB holder used only to shape the GetColors JSON; inside this class it hides
        /// System.Drawing.Color, which is why the GDI+ type is written out in full.
        /// </summary>
        [Serializable]
        public struct Color
        {
            public byte A { get; set; }
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
        }

        private static readonly ILog Log = IoC.Get<ILog>();
        /// <summary>
        /// Used for both input extensions and the requested output format, compared
        /// case-insensitively, so "JPG" and "Tiff" both pass.
        /// </summary>
        readonly string[] supportedFormats = new string[] { "jpg", "jpeg", "bmp", "tif", "tiff" };

        public string ServiceName
        {
            get { return "Arcadia"; }
        }

        #region Public Methods

        /// <see cref="IImagesService.GetImage"/>.
        [ImagesExceptionFilter]
        public async Task<Stream> GetImage(string body)
        {
            // A fresh stream is returned even when the executor yields null or a non-MemoryStream
            // result, so callers then receive an empty stream rather than null.
            var streamToReturn = new MemoryStream();

            var callback = new Func<Dictionary<string, object>, string, object>(GetImageCore);
            var nextLevel = new NextLevelExecutor(CacheHelper.GetByName<MemoryCacheStore>("ArcadiaImage"));
            var img = await nextLevel.Execute(body, callback, false);

            var memStream = img as MemoryStream;
            if (memStream != null)
            {
                // WriteTo copies the whole buffer whatever its position, which matters because
                // GetImageCore leaves its stream positioned at the end; the Seek then lets the
                // caller read from the start.
                memStream.WriteTo(streamToReturn);
                streamToReturn.Seek(0, SeekOrigin.Begin);
            }

            return streamToReturn;
        }

        [ImagesExceptionFilter]
        public async Task<string> GetMetadata(string body)
        {
            var callback = new Func<Dictionary<string, object>, string, object>(GetMetadataCore);
            var nextLevel = new NextLevelExecutor(CacheHelper.GetByName<MemoryCacheStore>("ArcadiaMetadata"));
            var metadata = await nextLevel.Execute(body, callback, false);
            // The as-cast yields null when the executor result is not a string.
            return metadata as string;
        }

        [ImagesExceptionFilter]
        public async Task<string> GetProperty(string body)
        {
            var callback = new Func<Dictionary<string, object>, string, object>(GetPropertyCore);
            var nextLevel = new NextLevelExecutor(CacheHelper.GetByName<MemoryCacheStore>("ArcadiaProperty"));
            var property = await nextLevel.Execute(body, callback, false);
            return property as string;
        }

        /// <summary>
        /// Not supported: the Arcadia caches are in memory and hold no paths.
        /// </summary>
        public Task<string> GetImageInternal(string body)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            // Do nothing.
        }

        /// <see cref="IImagesService.ClearCache"/>.
        [ImagesExceptionFilter]
        public Task<string> ClearCache()
        {
            // The three stores are cleared one after another on a thread-pool task, and "done" is
            // returned once all three have been cleared.
            return Task.Run(() =>
            {
                CacheHelper.GetByName<MemoryCacheStore>("ArcadiaImage").ClearCache();
                CacheHelper.GetByName<MemoryCacheStore>("ArcadiaMetadata").ClearCache();
                CacheHelper.GetByName<MemoryCacheStore>("ArcadiaProperty").ClearCache();

                Log.Info("Cache cleared");
                return "done";
            });
        }

        #endregion

        #region Private Methods

        #region GetImage

        private string GetOutputFileFormat(Dictionary<string, object> dict)
        {
            object format = null;
            // A missing Format gives "jpg"; a value such as "png" fails the check below and
            // becomes a BadRequestException.
            string outputFormat = (dict.TryGetValue("Format", out format)) ? format.ToString() : "jpg";
            // All with a negated comparison means no supported entry matched.
            if (supportedFormats.All(f => !string.Equals(f, outputFormat, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new BadRequestException("Format " + outputFormat + " is NOT supported!");
            }

            return outputFormat;
        }

        private object GetImageCore(Dictionary<string, object> dict, string inputImagePath)
        {
            VerifyInputImageSupport(inputImagePath);

            NameValueCollection nvc = new NameValueCollection();
            foreach (var pair in dict)
            {
                // Keys are lowercased for the parameter parsers; two keys that differ only in case
                // land under one name, where NameValueCollection joins their values with commas.
                nvc.Add(pair.Key.ToLowerInvariant(), pair.Value.ToString());
            }

            string outputFormat = GetOutputFileFormat(dict);
            // The GUID file name keeps concurrent requests from writing to the same temporary
            // file.
            string outputImagePath = ImagesService.LocalCacheFolder + @"\" + Guid.NewGuid() + "." + outputFormat;

            try
            {
                try
                {
                    int ret = new ArcadiaImageSource().ProcessImage(inputImagePath, nvc, outputImagePath);
                    // Zero means success; -1 adds a file-type message, and any other nonzero code
                    // keeps only the generic text.
                    if (ret != 0)
                    {
                        string errMsg = "Image cannot be processed.";
                        switch (ret)
                        {
                            case -1:
                                errMsg += "Unsupported image file type.";
                                break;
                        }

                        throw new Exception(errMsg);
                    }

                    if (File.Exists(outputImagePath))
                    {
                        bool keepRatio = ImageSources.Parameters.KeepRatio.Parse(nvc);
                        int[] size = ImageSources.Parameters.NewSize.Parse(nvc);
                        int width = (size == null) ? 0 : size[0];
                        // Without a NewSize both values stay 0, so the original dimensions are
                        // used; for example, 200 and 0 on an 800x600 image gives 200x600 before
                        // any ratio adjustment.
                        int height = (size == null) ? 0 : size[1];

                        MemoryStream ms = new MemoryStream();
                        using (var img = Image.FromFile(outputImagePath))
                        {
                            var newSize = new Size((width == 0) ? img.Width : width, (height == 0) ? img.Height : height);
                            if (keepRatio)
                            {
                                newSize = ImageServiceUtilities.Resize(newSize, img.Size);
                            }

                            using (var resized = new Bitmap(newSize.Width, newSize.Height))
                            {
                                using (var graphics = Graphics.FromImage(resized))
                                {
                                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                    graphics.DrawImage(img, new Rectangle(0, 0, newSize.Width, newSize.Height));
                                }

                                // The output keeps the format of the file that Arcadia wrote, and
                                // the stream is left positioned at its end.
                                resized.Save(ms, img.RawFormat);
                            }
                        }
                        return ms;
                    }
                    else
                    {
                        // No output file means nothing to return; GetImage turns this into an
                        // empty stream.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged here and rethrown with its original stack, leaving the
                    // attribute filter to shape the response.
                    Log.Error(ex.Message, ex);
                    throw;
                }
            }
            finally
            {
                // This runs after the using blocks have disposed the Image, which releases the
                // lock Image.FromFile holds, so the delete also happens on every error path.
                if (File.Exists(outputImagePath))
                {
                    File.Delete(outputImagePath);
                }
            }
        }

        private void VerifyInputImageSupport(string inputImagePath)
        {
            // The extension is the text after the last dot, so "scan.TIF" yields "TIF" and passes;
            // a path with no dot compares the whole path and is rejected.
            string extension = inputImagePath.Substring(inputImagePath.LastIndexOf('.') + 1);
            if (supportedFormats.All(f => !string.Equals(f, extension, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new BadRequestException("Format " + extension + " is NOT supported!");
            }
        }

        #endregion //GetImage

        #region GetMetadata
        private object GetMetadataCore(Dictionary<string, object> dict, string inputImagePath)
        {
            VerifyInputImageSupport(inputImagePath);

            return new ArcadiaImageSource().GetImageMetaData(inputImagePath);
        }
        #endregion //GetMetadata

        #region GetProperty

        private object GetPropertyCore(Dictionary<string, object> dict, string inputImagePath)
        {
            VerifyInputImageSupport(inputImagePath);

            string property = null;

            // A missing Action key throws KeyNotFoundException, and an unrecognised action leaves
            // property null.
            string action = (string)dict["Action"];
            switch (action)
            {
                case "GetTimePointCount":
                    property = new ArcadiaImageSource().GetTimePointCount(inputImagePath).ToString();
                    break;
                case "GetTimePointByIndex":
                    // TimePointIndex must be a string holding an integer; the cast or the parse
                    // throws otherwise.
                    DateTime? tp = new ArcadiaImageSource().GetTimePointByIndex(inputImagePath, int.Parse((string)dict["TimePointIndex"]));
                    // The time point is formatted to microseconds; when no time point exists, a
                    // message string is returned in place of a date.
                    property = (tp.HasValue) ? tp.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "Invalide time point index.";
                    break;
                case "GetColors":
                    System.Drawing.Color[] colors = new ArcadiaImageSource().GetColors(inputImagePath);
                    // Mapping to the local struct limits the JSON to the four channel bytes A, R,
                    // G and B for each color.
                    property = JsonConvert.SerializeObject(colors.Select(c => new Color { A = c.A, R = c.R, G = c.G, B = c.B }));
                    break;
            }

            return property;
        }

        #endregion //GetProperty

        #endregion //Private Methods
    }
}

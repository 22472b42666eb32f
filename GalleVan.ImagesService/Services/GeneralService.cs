/*
 * Serves general images through a shared file cache named "GeneralLocalCache". GetImage and
 * GetImageInternal pass the request body and GetImageCore to NextLevelExecutor and return its
 * result as a stream or a path string. GetImageCore takes an image file, optionally resizes it in
 * place, then moves it into the local cache folder under a name built from the source URL and
 * returns that path. ClearCache empties the shared file store on a thread-pool thread.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;
using System.Drawing;
using GalleVan.ImagesService.Services.Cache;

namespace GalleVan.ImagesService.Services
{
    public class GeneralService : IImagesService, IDisposable    {
        #region IImagesService

        public string ServiceName
        {
            get { return "General"; }
        }

        public async Task<Stream> GetImage(String body)
        {
            FileCacheStore fs = CacheHelper.GetByName<FileCacheStore>("GeneralLocalCache");

            var executor = new NextLevelExecutor(fs);
            // The third argument is false here and true in GetImageInternal. The result is cast as
            // Stream here and as string there, so a result of another type yields null.
            var obj = await executor.Execute(body, GetImageCore, false).ConfigureAwait(false);
            return obj as Stream;
        }

        public Task<string> GetMetadata(string body)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetProperty(string body)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }

        public Task<string> ClearCache()
        {
            return Task.Run(() =>
            {
                FileCacheStore fs = CacheHelper.GetByName<FileCacheStore>("GeneralLocalCache");
                fs.ClearCache();
                return "done";
            });
        }

        public async Task<String> GetImageInternal(String body)
        {
            FileCacheStore fs = CacheHelper.GetByName<FileCacheStore>("GeneralLocalCache");

            var executor = new NextLevelExecutor(fs);
            var obj = await executor.Execute(body, this.GetImageCore, true).ConfigureAwait(false);
            return obj as string;
        }

        private object GetImageCore(Dictionary<string,object> dict, String inputImagePath)
        {
            Size newSize = Size.Empty;
            if(dict.ContainsKey("newSize"))
            {
                var res = dict["newSize"].ToString();
                var arr = res.Split(',');
                var width = 0;
                var height = 0;
                // The setting must be "width,height": "200,100" gives a 200 by 100 target, while a
                // single number or non-integers leave Size.Empty, which skips resizing, as does
                // "0,0".
                if (arr.Length == 2 && int.TryParse(arr[0], out width) && int.TryParse(arr[1], out height))
                {
                    newSize = new Size(width, height);
                }
            }

            bool keepRatio = false;
            if(dict.ContainsKey("KeepRatio"))
            {
                // A missing or unparsable value leaves keepRatio false.
                bool.TryParse((dict["KeepRatio"] ?? string.Empty).ToString(), out keepRatio);
            }

            if (newSize != Size.Empty)
            {
                // start resizing current image 
                using (var input = Image.FromFile(inputImagePath))
                {
                    if (keepRatio)
                    {
                        newSize = ImageServiceUtilities.Resize(newSize, input.Size);
                    }

                    using (var newImage = new Bitmap(newSize.Width, newSize.Height))
                    {
                        using (var g = Graphics.FromImage(newImage))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                            g.DrawImage(input, new Rectangle(0, 0, newSize.Width, newSize.Height));
                        }
                        // The resized image goes to a side file with "temp" appended, because
                        // Image.FromFile keeps the source locked until input is disposed. The
                        // rename after the using block then replaces the original.
                        newImage.Save(inputImagePath + "temp", input.RawFormat);
                    }
                }

                ImageServiceUtilities.RenameFile(inputImagePath + "temp", inputImagePath);
                // end resizing current image
            }


            var nextLevelUrl = (dict["NextLevelUrl"] ?? string.Empty).ToString();

            // NextLevelUrl must be an absolute URI; an empty or relative value makes the Uri
            // constructor throw.
            Uri nextLevelUri = new Uri(nextLevelUrl);

            //following code is just to get the name of the remote image.
            string imageName = ImageServiceUtilities.GenerateUniqueFileName(nextLevelUri.ToString());
            // The extension starts at the last '.' of the input path, so the path needs a dot or
            // Substring(-1) throws.
            string extension = inputImagePath.Substring(inputImagePath.LastIndexOf('.'));

            //expecting images to get saved with their names
            string outputImagePath = ImagesService.LocalCacheFolder + "\\"
                                     + ((imageName.Length >= 100) ? imageName.Substring(0, 100)+Guid.NewGuid() : imageName) + extension;

            ImageServiceUtilities.RenameFile(inputImagePath, outputImagePath);

            return outputImagePath;
        }
        #endregion


    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace GalleVan.ImagesService.Services
{
    public static class ImageServiceUtilities
    {
        /// <summary>
        /// Characters that a file name can't hold on any of the service's hosts.
        /// </summary>
        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

        /// <summary>
        /// The MIME type of the image in the stream, whose position is left where it was; it throws
        /// when the stream holds no image.
        /// </summary>
        public static string GetImageMediaType(Stream stream)
        {
            var position = stream.Position;
            try
            {
                using (var image = Image.FromStream(stream))
                {
                    return ImageCodecInfo.GetImageDecoders().First(codec => codec.FormatID == image.RawFormat.Guid).MimeType;
                }
            }
            finally
            {
                stream.Position = position;
            }
        }

        /// <summary>
        /// The Arcadia metadata text holds one "Name=Value" a line.
        /// </summary>
        public static Dictionary<string, object> ParseImageMetaData(string metadata)
        {
            var result = new Dictionary<string, object>();
            foreach (var line in metadata.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = line.IndexOf('=');
                if (separator > 0)
                {
                    result[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// The largest size within requested that keeps the ratio of original.
        /// </summary>
        public static Size Resize(Size requested, Size original)
        {
            var scale = Math.Min((double)requested.Width / original.Width, (double)requested.Height / original.Height);
            return new Size(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)));
        }

        /// <summary>
        /// Moves the file, replacing the target.
        /// </summary>
        public static void RenameFile(string from, string to)
        {
            if (File.Exists(to))
            {
                File.Delete(to);
            }
            File.Move(from, to);
        }

        /// <summary>
        /// A file name made from the URL: the same URL always gives the same name.
        /// </summary>
        public static string GenerateUniqueFileName(string url)
        {
            return new string(url.Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
        }
    }
}

using GalleVan.ImagesService.ImageSources.Parameters;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;

namespace GalleVan.ImagesService.ImageSources
{
	/// <summary>
	/// Renders and describes images through the Arcadia imaging library.
	/// </summary>
	public class ArcadiaImageSource
	{
		private static readonly IParameter[] Parameters = new IParameter[] { new Channels(), new ChannelColors(), new ChannelSettings() };

		/// <summary>
		/// Renders input with the parameters into output: 0 when done, -1 when input is not an
		/// image that Arcadia can open.
		/// </summary>
		public int ProcessImage(string input, NameValueCollection parameters, string output)
		{
			return Open(input, (arcadiaWrapper, image) =>
			{
				if (image == null)
				{
					return -1;
				}
				foreach (IParameter parameter in Parameters)
				{
					parameter.Parse(arcadiaWrapper, image, parameters);
				}
				arcadiaWrapper.SaveImage(image, output);
				return 0;
			});
		}

		public string GetImageMetaData(string path)
		{
			return Open(path, (arcadiaWrapper, image) => arcadiaWrapper.GetImageMetaData(image));
		}

		public int GetTimePointCount(string path)
		{
			return Open(path, (arcadiaWrapper, image) => arcadiaWrapper.GetTimePointCount(image));
		}

		/// <summary>
		/// Null when the index is out of range.
		/// </summary>
		public DateTime? GetTimePointByIndex(string path, int index)
		{
			return Open(path, (arcadiaWrapper, image) =>
				index >= 0 && index < arcadiaWrapper.GetTimePointCount(image) ? arcadiaWrapper.GetTimePoint(image, index) : (DateTime?)null);
		}

		/// <summary>
		/// One colour a channel, unpacked as ChannelColors packs it.
		/// </summary>
		public Color[] GetColors(string path)
		{
			return Open(path, (arcadiaWrapper, image) => Enumerable.Range(0, arcadiaWrapper.GetChannelCount(image)).Select(channel =>
			{
				uint color = arcadiaWrapper.GetChannelColor(image, channel);
				return Color.FromArgb((byte)color, (byte)(color >> 8), (byte)(color >> 16), (byte)(color >> 24));
			}).ToArray());
		}

		private static T Open<T>(string path, Func<ManagedArcadiaWrapper, ManagedImageData, T> read)
		{
			using (ManagedArcadiaWrapper arcadiaWrapper = new ManagedArcadiaWrapper())
			{
				arcadiaWrapper.Prepare();
				return read(arcadiaWrapper, arcadiaWrapper.OpenImage(path));
			}
		}
	}
}

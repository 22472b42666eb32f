/*
 * Turns the JSON array in the "channelcolors" request parameter into per-channel colours, calling
 * SetChannelColor once per entry in array order. Nothing here catches errors, so one bad entry
 * stops the loop after earlier entries are applied.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	public class ChannelColors : IParameter
	{
		public void Parse(ManagedArcadiaWrapper arcadiaWrapper, ManagedImageData image, NameValueCollection parameters)
		{
			string text = parameters["channelcolors"];
			JArray jArray = new JArray();
			if (text != null)
			{
				jArray = JsonConvert.DeserializeObject(text) as JArray;
			}
			int i = 0;
			// A missing parameter leaves the array empty, and JSON that is not an array makes it
			// null, so no colour is set.
			while (jArray != null && i < jArray.Count)
			{
				dynamic color = jArray[i];
				byte alpha = (byte)color.A;
				byte red = (byte)color.R;
				byte green = (byte)color.G;
				byte blue = (byte)color.B;
				uint argb = ARGBToLong(alpha, red, green, blue);
				arcadiaWrapper.SetChannelColor(image, argb, (int)color.ChannelIndex);
				i++;
			}
		}
		private uint ARGBToLong(byte alpha, byte red, byte green, byte blue)
		{
			// Packs blue into the top byte, then green, red and alpha: A=255, R=1, G=2, B=3 gives
			// 0x030201FF.
			return (uint)(green << 16 | red << 8 | alpha | blue << 24);
		}
	}
}

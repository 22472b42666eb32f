/*
 * Applies per-channel display settings from the JSON array in the "channelsettings" request
 * parameter. Each entry goes through three independent steps in order: brightness, then
 * black/white/gamma with the contrast-percentage flag, then auto-contrast. Each step reads its own
 * fields and logs its own failure, so an entry lacking Brightness still gets its other settings
 * applied.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalleVan.ImagesService.ImageSources;
using System;
using System.Collections.Specialized;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	public class ChannelSettings : IParameter
	{
		public void Parse(ManagedArcadiaWrapper arcadiaWrapper, ManagedImageData image, NameValueCollection parameters)
		{
			string text = parameters["channelsettings"];
			JArray jArray = new JArray();
			if (text != null)
			{
				// Malformed JSON throws here, outside any catch; valid JSON that is not an array
				// yields null and skips the loop.
				jArray = JsonConvert.DeserializeObject(text) as JArray;
			}
			if (jArray != null)
			{
				dynamic setting;
				foreach (JToken token in jArray)
				{
					setting = token;
					try
					{
						int channelIndex = (int)setting.ChannelIndex;
						double brightness = (double)setting.Brightness;
						arcadiaWrapper.SetBrightness(image, brightness, channelIndex);
					}
					catch (Exception exception)
					{
						LogManager.GetLogger(typeof(ChannelSettings)).Error("error parsing Brightness", exception);
					}
					// ChannelIndex is read again in every block, so each step succeeds or fails on
					// its own.
					try
					{
						int channelIndex = (int)setting.ChannelIndex;
						bool isContrastPercentage = (bool)setting.IsContrastPercentage;
						float black = (float)setting.Black;
						float white = (float)setting.White;
						float gamma = (float)setting.Gamma;
						arcadiaWrapper.SetImageSetting(image, new ManagedImageSetting(black, white, gamma, channelIndex, isContrastPercentage));
					}
					catch (Exception exception)
					{
						LogManager.GetLogger(typeof(ChannelSettings)).Error("error parsing B/W", exception);
					}
					try
					{
						int channelIndex = (int)setting.ChannelIndex;
						bool autoContrast = (bool)setting.AutoContrast;
						arcadiaWrapper.SetAutoContrast(image, channelIndex, autoContrast);
					}
					catch (Exception exception)
					{
						LogManager.GetLogger(typeof(ChannelSettings)).Error("error parsing autoContrast", exception);
					}
				}
			}
		}
	}
}

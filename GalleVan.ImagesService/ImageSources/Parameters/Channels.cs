/*
 * Passes the comma-separated channel indexes from the "channels" request parameter to
 * UpdateAllChannelStatus; an absent value or "all" in any letter case leaves channel status
 * untouched.
 */
using log4net;
using System;
using System.Collections.Specialized;
using System.Linq;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	public class Channels : IParameter
	{
		public void Parse(ManagedArcadiaWrapper arcadiaWrapper, ManagedImageData image, NameValueCollection parameters)
		{
			string text = parameters["channels"];
			int[] channelIndexes = new int[0];
			if (text != null && text.ToLowerInvariant() != "all")
			{
				try
				{
					// "0,2" gives [0, 2]; a non-integer part throws before the update, so nothing
					// is changed and only the log records it.
					channelIndexes = text.Split(',').Select(int.Parse).ToArray();
					arcadiaWrapper.UpdateAllChannelStatus(image, channelIndexes);
				}
				catch (Exception exception)
				{
					LogManager.GetLogger(typeof(Channels)).Error("error parsing channels", exception);
				}
			}
		}
	}
}

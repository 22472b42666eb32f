using log4net;
using System;
using System.Collections.Specialized;
using System.Linq;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	/// <summary>
	/// A missing key or "all" in any case leaves channel status untouched.
	/// </summary>
	public class Channels : IParameter
	{
		public void Parse(ManagedArcadiaWrapper arcadiaWrapper, ManagedImageData image, NameValueCollection parameters)
		{
			string a = parameters["channels"];
			int[] array = new int[0];
			if (a != null && a.ToLowerInvariant() != "all")
			{
				// Any non-integer entry, such as "1,,2" or "1,a", fails the whole list, which is
				// logged and not applied.
				try
				{
					array = a.Split(new char[] { ',' }).Select(int.Parse).ToArray<int>();
					arcadiaWrapper.UpdateAllChannelStatus(image, array);
				}
				catch (Exception exception)
				{
					LogManager.GetLogger(typeof(Channels)).Error("error parsing channels", exception);
				}
			}
		}
	}
}

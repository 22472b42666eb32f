using System.Collections.Specialized;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	/// <summary>
	/// "keepratio": false when missing or not a boolean.
	/// </summary>
	public static class KeepRatio
	{
		public static bool Parse(NameValueCollection parameters)
		{
			bool keepRatio;
			bool.TryParse(parameters["keepratio"], out keepRatio);
			return keepRatio;
		}
	}
}

using System.Collections.Specialized;
namespace GalleVan.ImagesService.ImageSources.Parameters
{
	/// <summary>
	/// "newsize" as "width,height": null when missing or not two integers.
	/// </summary>
	public static class NewSize
	{
		public static int[] Parse(NameValueCollection parameters)
		{
			string[] values = (parameters["newsize"] ?? string.Empty).Split(',');
			int width;
			int height;
			if (values.Length == 2 && int.TryParse(values[0], out width) && int.TryParse(values[1], out height))
			{
				return new int[] { width, height };
			}
			return null;
		}
	}
}

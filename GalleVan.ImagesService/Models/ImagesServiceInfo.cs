namespace GalleVan.ImagesService.Models
{
    /// <summary>
    /// What the service tells of itself at api/; it is read from the api_info resource.
    /// </summary>
    public class ImagesServiceInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }
    }
}

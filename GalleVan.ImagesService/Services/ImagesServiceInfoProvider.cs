/*
 * Builds ImagesServiceInfo by XML-deserializing the api_info text resource; each call parses it
 * again and returns a new object.
 */
using GalleVan.ImagesService.Models;
using GalleVan.ImagesService.Properties;
using System.IO;
using System.Xml.Serialization;

namespace GalleVan.ImagesService.Services
{
    public class ImagesServiceInfoProvider : IImagesServiceInfoProvider
    {
        public ImagesServiceInfo GenerateInfo()
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(ImagesServiceInfo));
            using (TextReader tr = new StringReader(Resources.api_info))
               return deserializer.Deserialize(tr) as ImagesServiceInfo;
        }
    }
}

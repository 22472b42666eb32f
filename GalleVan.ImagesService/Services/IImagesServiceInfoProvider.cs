/*
 * Contract for producing the ImagesServiceInfo description of the service.
 */
using GalleVan.ImagesService.Models;
namespace GalleVan.ImagesService.Services
{
    public interface IImagesServiceInfoProvider
    {
        ImagesServiceInfo GenerateInfo();
    }
}

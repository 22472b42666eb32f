/*
 * Declares a single Parse step that takes a wrapper, an image and a name-value collection of
 * request parameters.
 */
using System.Collections.Specialized;

namespace GalleVan.ImagesService.ImageSources.Parameters
{
    internal interface IParameter
    {
        void Parse(ManagedArcadiaWrapper arcadiaWrapper, ManagedImageData image, NameValueCollection parameters);
    }
}

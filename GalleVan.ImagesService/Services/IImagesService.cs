using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalleVan.ImagesService.Services
{
    /// <summary>
    /// The main API service of this project. Any implemented classes of this interface can be the loaded by dependent injection mechanism provided by 
    /// Microsoft.Practices.Unity  to be called by outside application to execute its functionalities. 
    /// 
    /// A class which is an implementation of this interface so far includes:
    /// 
    /// 1. GeneralService : for the live and test API. It can be called by outside applications, like web application, Spotfire, PCC. It has the real image loading function.
    ///    The metadata is also implemented in this service, which includes FOV, Objective, bit depth and pixel size info. 
    ///    You can configure it to be loaded by web.config  on Microsoft.Practices.Unity as below
    ///         
    ///       <register type="GalleVan.ImagesService.Services.IImagesService" mapTo="GalleVan.ImagesService.Services.GeneralService">
    ///         <lifetime type="transient"/>
    ///       </register>
    ///  
    /// 2. OperaService : the image service for Harmony project. It will redirect an Fda or Zip request to Operaservice to load the real image. By default, it won't 
    /// be loaded by default web server as a service. As a result, metadata functionality isn't available in this service.
    /// If the service needs to be loaded on Microsoft.Practices.Unity,it can be added by add the following in web.config:
    ///         <register type="GalleVan.ImagesService.Services.IImagesService" mapTo="GalleVan.ImagesService.Services.OperaService">
    ///            <lifetime type="transient"/>
    ///         </register>
    /// 
    /// 3. MultipleService : Harmony project has multiple IIS servers, this service is used by the first server which will redirect green color image request to the second server,
    /// the red color might go to the third server. By default, this service isn't  loaded as default. It will be loaded if:
    /// 
    /// (1) if the following <add key="HarmonyTSIMultiHost" value="True" /> is included in the web.config, 
    ///              and the MultipleService is enabled  on Microsoft.Practices.Unity  in web.config:
    ///                 <register type="GalleVan.ImagesService.Services.IImagesService" mapTo="GalleVan.ImagesService.Services.MultipleService">
    ///                     <lifetime type="transient"/>
    ///                 </register>
    /// Normally, MultipleService will send green image request to the second server which should have <add key="HarmonyTSIMultiHost" value="False" /> in its web.config,
    /// that will make sure the first service is GeneralService,
    /// the second service can be  the OperaService because the Opera service is always enabled.
    /// 
    /// 3. NotSupportedService : it's a warning service, generally it won't be available. It will be the first service to be loaded if any error in loading other services
    /// happen.
    /// 
    /// 4. ProxyService : this service is the proxy of the general service with some special enhancement. The ProxyService is configured by default to be loaded by 
    /// Microsoft.Practices.Unity. It will add token authentication fucntionality  on the general service.
    /// </summary>
    public interface IImagesService : IDisposable
    {
        /// <summary>
        /// The service name of the Images service
        /// </summary>
        string ServiceName { get; }

        /// <summary>
        /// Get the stream object of the image. For web request. If the URL of resource includes a result-id, the service should return as the same control.
        /// </summary>
        /// <param name="body">Parameter inluding url of req esource, pixel range limitation, vertices of measument, rotation, resize parameters</param>
        /// <returns>The image data stream</returns>
        Task<Stream> GetImage(string body);

        /// <summary>
        /// To get the metadata info of the target image. If the URL of resource includes a result-id, the service should return as the same control.
        /// </summary>
        /// <param name="body">contains the image source from which the properties will be extracted information. Initially, the supported image sources for this field will be external Columbus images and remote files (PE and PKS).</param>
        /// <returns>Image properties.</returns>
        Task<string> GetMetadata(string body);

        /// <summary>
        /// Like GetMetadata, this takes the request body as a string and returns a string rather
        /// than a stream, so callers have nothing to dispose. Which implementation answers depends
        /// on the Unity registration in web.config described above, not on the caller.
        /// </summary>
        Task<string> GetProperty(string body);

        /// <summary>
        /// clear cached data in the service.
        /// </summary>
        /// <returns>HTTP status</returns>
        Task<string> ClearCache();

        /// <summary>
        /// Internal use only, it is used to call OperaService to get Fda and zip image.
        /// </summary>
        Task<string> GetImageInternal(string body);
    }
}

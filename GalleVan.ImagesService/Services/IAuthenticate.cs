using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using GalleVan.ImagesService.Exceptions;
using GalleVan.ImagesService.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalleVan.ImagesService.Services
{
    /// <summary>
    /// The authentification API which be availabled by outside application to request the Token and validate the token
    /// Only platform cloud provider enable the service (for example, PCC), should implement this interface.
    /// 
    /// Generate a token, scheme is :
    /// 1. Client applicaiton --> Image Service : get token
    ///        a. {"NextLevelUrl":"http://columbus.lab.example/api/1.1/authentication/token","NextLevelBody":"","UserName":"admin","Password":"&lt;password&gt;"}
    /// 2. Image Service --> Cloud Platform : get token
    ///        a. {"NextLevelUrl":"","NextLevelBody":"{\"UserName\":\"admin\",\"Password\":\"&lt;password&gt;\"}"}
    ///                  
    /// Validate a token, scheme is:
    /// 1. Client application --> Image Service : validate token
    ///        a. {"NextLevelUrl":"","NextLevelBody":"{\"Token\":\"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx\"}"}
    /// 2. Image Service --> Cloud Platform : validate token
    ///        a. {"NextLevelUrl":"","NextLevelBody":"{\"Token\":\"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx\"}"}
    /// 
    /// </summary>
    public interface IAuthenticate : IDisposable
    {
        /// <summary>
        /// The service name of the Authenticate service
        /// </summary>
        string ServiceName { get; }

        /// <summary>
        /// Obtain a new token from the platform server
        /// </summary>
        /// <param name="body">the JSON body that user currently login</param>
        /// <returns>The token in HttpResponse</returns>
        Task<HttpResponseMessage> GetToken(string body);

        /// <summary>
        /// Validate the token and return the user's info in Json in HttpResponse, including:
        /// {{
        /// "UserName":"admin", // user name
        /// "Role":0, // user role, 0-Admin, 1-Observer 2-SoftwareEngineer, 3-FieldEngineer, 4-Operator 
        /// "Permission":0 // user Permission, implemented later
        /// }}
        /// </summary>
        /// <param name="body">the JSON body which includes the token from client application</param>
        /// <returns>The user info of the token in Json format included in HttpResponse</returns>
        Task<HttpResponseMessage> ValidateToken(string body);
    }
}

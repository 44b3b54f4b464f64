/*
 * Declares two WCF web contracts for the service host. IDGuardServices is a video-integration API
 * over JSON: it logs in, lists servers and their cameras, checks for a token, exports recordings
 * as a stream, and reports file names and the last error text. IContentStatic answers any other
 * GET path with a raw stream. A client usually logs in first, then reads servers, then posts a
 * server guid to get its cameras.
 */
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using System;
using BrileDex.iDSecure;
using BrileDex.iDAccess;
using BrileDex.Core.Hardware;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure
{
    [ServiceContract]
    public interface IDGuardServices
    {
        // json
        [OperationContract]
        [WebInvoke(UriTemplate = "dguardVersion", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        void GetVersion();

        [OperationContract]
        [WebInvoke(UriTemplate = "dguardLogin", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool Login(DGuardLoginInfo userInfo);

        [OperationContract]
        [WebInvoke(UriTemplate = "getLoginInfo", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        DGuardLoginInfo GetDefaultLoginInfo();

        [OperationContract]
        [WebInvoke(UriTemplate = "dguardServers", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        DGuardServer[] GetServers();

        /// <summary>
        /// The server guid comes in the JSON POST body rather than in the URI, and each result
        /// pairs a camera with its server.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "dguardCameras", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        DGuardServerAndCamera[] GetCameras(DGuardServerGuid server);

        [OperationContract]
        [WebInvoke(UriTemplate = "dguardToken", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool HasToken();

        /// <summary>
        /// No formats are set here, so the request body uses WCF's default web message format. The
        /// Stream result is written to the client as the raw response body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "dguardExport", Method = "POST")]
        Stream CreateExport(DGuardVideoParameters parameters);

        /// <summary>
        /// The body style is the default, Bare, so the whole request body is the JSON number for
        /// logId.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "dguardFileName", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        String GetFileName (long logId);

        [OperationContract]
        [WebInvoke(UriTemplate = "dguardErrorMessage", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        String GetErrorMessage( );
    }

    [ServiceContract]
    public interface IContentStatic
    {
        /// <summary>
        /// The {*content} wildcard puts the rest of the path, slashes included, into content. For
        /// example, GET /css/app.css gives "css/app.css".
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/{*content}", Method = "GET", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream StaticContent(string content);
    }

}

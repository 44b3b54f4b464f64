/*
 * Declares the REST help endpoints: the certificate authority download, hardware id, version, and
 * reading, replacing or restoring the HTTPS certificate, plus the body type those certificate
 * calls exchange.
 */
using BrileDex.iDSecure.Tools;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure
{
    [ServiceContract]
    public interface IHelpServices
    {
        /// <summary>
        /// No ResponseFormat is set and the result is a Stream, so the body is sent as raw bytes
        /// rather than JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getCertificationAuthority", Method = "GET")]
        Stream GetCertificationAuthority();

        [OperationContract]
        [WebInvoke(UriTemplate = "getHardwareId", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string GetHardwareId();

        [OperationContract]
        [WebInvoke(UriTemplate = "getVersion", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string GetVersion();

        [OperationContract]
        [WebInvoke(UriTemplate = "getCustomCertificate", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        CustomCertificateInfo GetCustomCertificate();

        /// <summary>
        /// The only POST here; the JSON body is bound to CustomCertificateInfo.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "updateCustomCertificate", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest UpdateCustomCertificate(CustomCertificateInfo request);

        [OperationContract]
        [WebInvoke(UriTemplate = "restoreDefaultCertificate", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest RestoreDefaultCertificate();
    }

    /// <summary>
    /// Certificado próprio (arquivo .pfx e senha) usado no HTTPS
    /// </summary>
    public class CustomCertificateInfo
    {
        /// <summary>
        /// Plain public fields, serialized as JSON members under these exact names.
        /// </summary>
        public string certificatePath;
        public string certificatePassword;
    }
}

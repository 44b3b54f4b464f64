/*
 * WCF service contract for user QR codes, exposed as REST operations with JSON responses.
 * Parameterless reads and the path-bound getQRCode use GET. Operations that take an id, an email
 * or print data use POST with a JSON request body.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDAccess;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Each method pairs OperationContract with WebInvoke, so the web binding routes the
    /// UriTemplate to the method.
    /// </summary>
    [ServiceContract]
    public interface IQRCodeServices
    {
        /// <summary>
        /// Takes no input, so GET with the bare template is enough.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getUserId", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string GetUserId();

        [OperationContract]
        [WebInvoke(UriTemplate = "createUserQRCode", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateUserQRCode(long id);

        /// <summary>
        /// The {data} segment of the URL is bound by name to the data parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getQRCode/{data}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string GetQRCode(string data);

        /// <summary>
        /// The QrCodePrintableData argument is deserialized from the JSON body, and the outcome
        /// comes back as a StatusResult.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "printQRCode", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult PrintQRCode(QrCodePrintableData dt);

        [OperationContract]
        [WebInvoke(UriTemplate = "getStatus", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool GetStatus(long id);

        [OperationContract]
        [WebInvoke(UriTemplate = "sendMail", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult SendMail(string email);

        [OperationContract]
        [WebInvoke(UriTemplate = "isSMTP", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        bool isSMTP();

        /// <summary>
        /// Maps a user id sent in the body to a numeric QR code value.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getQRCodeNumber", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long GetQRCodeNumber(long idUser);
    }
}

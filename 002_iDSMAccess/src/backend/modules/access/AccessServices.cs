using BrileDex.Core.Action;
using BrileDex.iDSecure.Tools;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace BrileDex.iDSecure.Access
{
    public enum EmailTypes
    {
        NOTIFICAÇÂO,
        QRCODE
    }

    [ServiceContract]
    public interface IAccessServices
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "monitor",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ListResult<MonitorItens> Monitor();

        [OperationContract]
        [WebInvoke(UriTemplate = "setCreditTypeUser", Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        StatusTest SetCreditTypeUser(SetCreditTypeUserData data);
    }
}

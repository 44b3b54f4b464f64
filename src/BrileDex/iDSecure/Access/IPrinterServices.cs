/*
 * Declares a WCF REST contract for printing user cards and fetching a user id. The two POST
 * operations return a status result, and the GET returns one id as a bare JSON number.
 */
using Newtonsoft.Json;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;


namespace BrileDex.iDSecure.Access {
    [ServiceContract]
    public interface IPrinterServices {
        [OperationContract]
        [WebInvoke(UriTemplate = "usercard", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        iDAccess.StatusResult PrintUserCard();
        
        /// <summary>
        /// userIds is not named in the template, so it is read as the whole JSON request body, for
        /// example [3, 7, 12].
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "usercards", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        iDAccess.StatusResult PrintUserCards(long[] userIds);

        [OperationContract]
        [WebInvoke(UriTemplate = "getuserid", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long GetUserId();
    }
}

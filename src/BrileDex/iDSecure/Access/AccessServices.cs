/*
 * Exposes two JSON web operations over WCF: one returns recent access log rows for monitoring, the
 * other assigns a credit type to selected people, visitors and group users. Both first validate
 * the request headers and check the caller's token against a module and a permission before
 * touching data. Both turn any exception into an HTTP 500 response rather than letting it escape.
 */
using BrileDex.Core.Action;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Data;
using System.Linq;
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

    public class AccessServices : IAccessServices
    {
        /// <summary>
        /// Últimos acessos (logs) para o monitoramento: newestid (só os mais novos), devices (ids) e limit na query string
        /// </summary>
        public ListResult<MonitorItens> Monitor()
        {
            try
            {
                UtilWebAPI.ValidateHeaders();
                ServerJWT.Check(ModulesAccess.MONITOR.ToString(), Permission.Query);

                // The query string drives the query. devices is a comma list of ids and limit is
                // passed as the row cap. newestid is bound to @value1 as the exclusive lower
                // bound, so a caller that polls with its last seen id gets only newer rows.
                var query = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                string where = " WHERE l.id > @value1";
                if (!string.IsNullOrEmpty(query["devices"]))
                    where += " AND l.idDevice IN (" + string.Join(",", query["devices"].Split(',').Select(x => Convert.ToUInt64(x))) + ")";

                // A missing limit or newestid falls back to 0 through the Util helpers, and ORDER
                // BY l.id DESC returns the rows newest first.
                DataTable dt = DAL.Select(Util.GetInt(query["limit"], 0), 0, MonitorItens.Select + where + " ORDER BY l.id DESC", Util.GetLong(query["newestid"], 0));
                return new ListResult<MonitorItens> { data = dt.Rows.Cast<DataRow>().Select(MonitorItens.FromRow).ToArray() };
            }
            catch (Exception ex)
            {
                // On failure the status is 500, the exception message goes into the status
                // description, and the body is null.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Dá o tipo de crédito (saldo novo ou acrescido) às pessoas e visitantes escolhidos e aos usuários dos grupos escolhidos
        /// </summary>
        public StatusTest SetCreditTypeUser(SetCreditTypeUserData data)
        {
            try
            {
                UtilWebAPI.ValidateHeaders();
                // The check returns the operator id, which is handed to each of the three saves
                // below.
                long idOperator = ServerJWT.Check(typeof(CreditTypeUsers).Name, Permission.Edit);

                // People and visitors go through the same save, one list at a time, before the
                // group-based assignment. Any exception stops the remaining steps and yields
                // success=false with the message.
                CreditTypeUsers.SaveCtuForUser(data.selectedPeoples, data, idOperator);
                CreditTypeUsers.SaveCtuForUser(data.selectedVisitors, data, idOperator);
                CreditTypeUsers.SetCreditTypeUser2(data, idOperator);
                return new StatusTest { success = true };
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                return new StatusTest { success = false, error = ex.Message };
            }
        }
    }
}

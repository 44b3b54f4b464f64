/*
 * Turns an exception into an HTTP status on the current WCF web response plus a StatusResult body,
 * and adds CORS headers. Both methods need WebOperationContext.Current, so they only work while a
 * web request is being handled.
 */
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Net;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.db {
    public class UtilWebAPI {
        /// <summary>
        /// Checks run in order, so a DALException gives 400 with its message even if that text
        /// mentions a token. An inner exception whose upper-cased message equals "ACESSO NEGADO!"
        /// sets HTTP 403, while the body code stays 500. Only the last two branches log the stack
        /// trace.
        /// </summary>
        public StatusResult ServerError(Exception ex) {
            if (ex is DALException) {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return new StatusResult(400, ex.Message, 0, string.Empty);
            } else if (ex.Message.Contains("Authorization") || ex.Message.Contains("Token")) {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                return new StatusResult(401, ex.Message, 0, string.Empty);
            } else if (ex.InnerException != null && ex.InnerException.Message.ToUpper() == "ACESSO NEGADO!") {
                Logger.AddLog("ACESSO NEGADO: Tentativa de execução de ação indisponível.");
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                return new StatusResult(500, Localization.Translate("NoPermission"), 0, string.Empty);
            } else if (ex.Message.Contains("[ERR101]")) {
                Logger.AddLog("ERRO: " + ex.Message + "\r\n" + ex.StackTrace);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                return new StatusResult(401, Localization.Translate("DoLoginExpirTok"), 0, string.Empty);
            } else {
                Logger.AddLog("ERRO: " + ex.Message + "\r\n" + ex.StackTrace);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                return new StatusResult(500, string.Format(Localization.Translate("InternalError"), string.Empty), 0, string.Empty);
            }
        }

        /// <summary>
        /// Allows any origin and the listed methods, and sets a new random ETag on each response,
        /// so no two responses share one.
        /// </summary>
        public static void ValidateHeaders() {
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS, PUT, DELETE");
            WebOperationContext.Current.OutgoingResponse.ETag = "\"" + Guid.NewGuid() + "\"";
        }
    }
}

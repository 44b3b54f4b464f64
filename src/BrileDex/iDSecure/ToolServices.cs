/*
 * Exposes a POST endpoint that sends a test e-mail using SMTP settings from the request body,
 * before they are saved. Authorization is checked first, and any sending error is reported back in
 * the result instead of being thrown.
 */
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Access.Task.Email;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure
{
    [ServiceContract]
    public interface IToolServices
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "testEmail", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest TestEmail(TestEmailSettings settings);
    }

    /// <summary>
    /// Ferramentas da API
    /// </summary>
    public class ToolServices : UtilWebAPI, IToolServices
    {
        /// <summary>
        /// Envia um e-mail de teste com as configurações de SMTP informadas (ainda não salvas)
        /// </summary>
        public StatusTest TestEmail(TestEmailSettings settings)
        {
            // Runs before any sending. A bad header or a token without Edit on CONFIG goes to
            // ServerError, and null is returned.
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.CONFIG.ToString(), Permission.Edit);
            }
            catch (Exception x) { ServerError(x); return null; }

            try
            {
                // Starts from the test rule but swaps in the recipients given in the request.
                var rule = EmailRules.GetRulesForTestEmail();
                rule.emailsToSend = settings.emailsToSend;
                // The sender is built from the unsaved settings, and an empty department list is
                // passed with the message.
                new EmailSender(settings.ToSystemConfig()).Send(new EmailAccess { emailRule = rule, departments = new List<Access.Groups>() });
                return new StatusTest { success = true };
            }
            catch (Exception ex)
            {
                // The SMTP error text returns to the caller with success false, so a bad setting
                // shows up in the response.
                Logger.AddLog("Erro ao enviar e-mail de teste: " + ex.Message);
                return new StatusTest { success = false, error = ex.Message };
            }
        }
    }
}

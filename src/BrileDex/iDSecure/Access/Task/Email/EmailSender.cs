/*
 * Builds HTML messages and sends them over SMTP with the server, port, SSL and credentials from
 * the SystemConfig passed to the constructor. SendAlarms mails a rule's recipients a table of
 * alarm rows framed by the rule's body and signature. Send mails one access event to the rule's
 * addresses and, optionally, to the user's own addresses. Which fields appear in that mail depends
 * on the rule's include flags, and GetEventAccess turns a log into a translated access-type label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Text;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.Core.Resources;
using BrileDex.iDAccess;
using static BrileDex.iDSecure.db.Templates;

namespace BrileDex.iDSecure.Access.Task.Email
{
    public class EmailSender
    {
        private SystemConfig config;
        public EmailSender() { }

        public EmailSender(SystemConfig config)
        {
            this.config = config;
        }

        #region Send Alarms

        public void SendAlarms(EmailRules rule, List<AlarmMonitorItens> alarms)
        {
            MailMessage mailss = new MailMessage();

            mailss.From = new MailAddress(config.smtpFromEmail, config.smtpFromName);
            mailss.Subject = rule.title;
            mailss.IsBodyHtml = true;
            mailss.Body = GetAlarmsMailBody(rule, alarms);

            List<string> emailsTo = new List<string>();
            if (!string.IsNullOrEmpty(rule.emailsToSend))
            {
                // Recipients are a comma-separated list. Empty and whitespace-only parts are
                // dropped here, and each remaining address is trimmed when added.
                emailsTo.AddRange(rule.emailsToSend.Split(',').Where(em => !string.IsNullOrWhiteSpace(em)));
            }

            foreach (string mail in emailsTo)
            {
                mailss.To.Add(mail.Trim());
            }

            // A new SmtpClient is built for each call from the stored config.
            SmtpClient smtp = new SmtpClient()
            {
                Host = config.smtpServer,
                Port = config.smtpPort,
                EnableSsl = config.smtpEnableSsl,
                Credentials = new NetworkCredential(config.smtpUser, config.smtpPassword)
            };

            smtp.Send(mailss);
        }

        private string GetAlarmsMailBody(EmailRules rule, List<AlarmMonitorItens> alarms)
        {
            StringBuilder mailBody = new StringBuilder();
            mailBody.Append("<html><head><style>");
            mailBody.Append(" table thead { background-color: #d0d0d0; } ");
            mailBody.Append(" table td { padding: 0 15px; } ");
            mailBody.Append(" thead tr td { font-weight: bold; align: center; } ");
            mailBody.Append(" tr.even td { background-color: #eeeeee; } ");
            mailBody.Append(" table, th, td { border: 1px solid black; border-collapse: collapse; } ");
            mailBody.Append("</style></head>");
            // The rule's body and signature are inserted as raw HTML, while each alarm cell value
            // below is HtmlEncoded.
            mailBody.Append(rule.body);
            mailBody.Append("<br><br>");

            mailBody.Append ("<table><thead><tr>");
            mailBody.Append ("<td>" + Localization.Translate ("dateandtime") + "</td>");
            mailBody.Append ("<td>" + Localization.Translate ("device_name") + "</td>");
            mailBody.Append ("<td>" + Localization.Translate ("alarmName") + "</td>");
            mailBody.Append ("<td>" + Localization.Translate ("user") + "</td>");
            mailBody.Append("</tr></thead>");
            mailBody.Append("<tbody>");

            // isEvenRow starts true, so the first, third and later odd rows get a plain tr. The
            // second, fourth and so on get class 'even' and the gray background from the style
            // above.
            bool isEvenRow = true;
            foreach (AlarmMonitorItens alarmItem in alarms)
            {
                // The cause cell is colored by idCause: 0 gives gray, 98 gives green, 1 to 6 give
                // orange, and anything else stays red. For example, idCause 7 is red.
                string causeColor = "red";
                if (alarmItem.idCause == 0)
                {
                    causeColor = "gray";
                }
                else if (alarmItem.idCause == 98)
                {
                    causeColor = "green";
                }
                else if (alarmItem.idCause >= 1 && alarmItem.idCause <= 6)
                {
                    causeColor = "orange";
                }

                if (isEvenRow)
                {
                    mailBody.Append("<tr>");
                }
                else
                {
                    mailBody.Append("<tr class='even'>");
                }
                isEvenRow = !isEvenRow;

                mailBody.Append("<td>" + WebUtility.HtmlEncode($"{alarmItem.time}") + "</td>");
                mailBody.Append("<td>" + WebUtility.HtmlEncode($"{alarmItem.device}") + "</td>");
                mailBody.Append("<td style='color: " + causeColor + ";'>" + WebUtility.HtmlEncode($"{alarmItem.cause}") + "</td>");
                mailBody.Append("<td>" + WebUtility.HtmlEncode($"{alarmItem.name}") + "</td></tr>");
            }

            mailBody.Append("</tbody></table>");
            mailBody.Append ("<br><br>");
            mailBody.Append(rule.signature);
            mailBody.Append("</html>");

            return mailBody.ToString();
        }

        #endregion

        #region Send History

        public void Send(EmailAccess emailAccess)
        {
            MailMessage mailss = new MailMessage();

            mailss.From = new MailAddress(config.smtpFromEmail, config.smtpFromName);

            List<string> emailsTo = new List<string>();
            if (!string.IsNullOrEmpty(emailAccess.emailRule.emailsToSend))
            {
                // Rule addresses are split on commas without trimming. Blank entries are filtered
                // out and duplicates are removed by exact string below.
                emailsTo.AddRange(emailAccess.emailRule.emailsToSend.Split(',').ToList());
            }

            // With sendToResponsable set, the user's emailAcesso list is added as well, but only
            // when the record has a user and that field is non-empty.
            if (emailAccess.emailRule.sendToResponsable)
            {
                if (emailAccess != null && emailAccess.user != null && !string.IsNullOrEmpty(emailAccess.user.emailAcesso))
                {
                    List<string> responsableMails = emailAccess.user.emailAcesso.Split(',').ToList();
                    emailsTo.AddRange(responsableMails);
                }
            }
            // Distinct runs on the untrimmed strings and Trim runs only when each address is
            // added. A malformed address makes MailAddress throw, and ProcessEmails then records
            // that as state 3.
            emailsTo = emailsTo.Distinct().Where(em => !string.IsNullOrWhiteSpace(em)).ToList();

            foreach (string mail in emailsTo)
            {
                mailss.To.Add(new MailAddress(mail.Trim()));
            }

            SmtpClient smtp = new SmtpClient();
            smtp.EnableSsl = config.smtpEnableSsl;
            smtp.Port = config.smtpPort;
            smtp.Host = config.smtpServer;
            smtp.Credentials = new NetworkCredential(config.smtpUser, config.smtpPassword);

            mailss.Subject = emailAccess.emailRule.title;
            mailss.IsBodyHtml = true;
            mailss.Body = GetMailBodyMessage(emailAccess);

            try
            {
                smtp.Send(mailss);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region Personalizar mensagem 
        /// <summary>
        /// Builds the message as a series of paragraphs, adding each optional field only when its
        /// include flag is set and the data it needs is present. Fields with no data are skipped
        /// silently.
        /// </summary>
        private string GetMailBodyMessage(EmailAccess emailAccess)
        {
            List<string> departments = new List<string>();
            if (emailAccess.departments.Count > 0)
            {
                departments = emailAccess.departments.Select(g => g.name).ToList();
            }

            string htmlMessage = "<html><head><style> p { color: rgb(0,0,0); } </style></head><body>";

            // The rule body is not encoded. ConvertToHtml only turns its line breaks into
            // paragraph breaks.
            htmlMessage += $"<p>{ConvertToHtml(emailAccess.emailRule.body)}</p><br>";

            if (emailAccess.emailRule.includeName && emailAccess.user != null)
            {
                htmlMessage += $"<p>{Localization.Translate("EmailBodyUserName")}: {WebUtility.HtmlEncode(emailAccess.user.name)}</p>";
            }

            if (emailAccess.emailRule.includeAccessType && emailAccess.log != null)
            {
                htmlMessage += $"<p>{Localization.Translate("EmailBodyEventType")}: {GetEventAccess(emailAccess.log)}</p>";
            }

            if (emailAccess.emailRule.includeArea && emailAccess.area != null)
            {
                string inOutStr = "";
                if (emailAccess.log != null && !string.IsNullOrEmpty(emailAccess.log.info))
                {
                    // Both markers are checked in turn. If info contains both the translated "In"
                    // and "Out", the later check wins and "Out" is shown.
                    if (emailAccess.log.info.Contains(Localization.Translate("In")))
                    {
                        inOutStr = Localization.Translate("In");
                    }

                    if (emailAccess.log.info.Contains(Localization.Translate("Out")))
                    {
                        inOutStr = Localization.Translate("Out");
                    }
                }

                htmlMessage += $"<p>{Localization.Translate("EmailBodyArea")}: {WebUtility.HtmlEncode(emailAccess.area.name + " - " + inOutStr)}</p>";
            }

            if (emailAccess.emailRule.includeDepartment)
            {
                string dpts = string.Empty;
                // With includeDepartment set but no departments, no department line is written at
                // all.
                if (departments.Count > 0)
                {
                    foreach (string dptName in departments)
                    {
                        dpts += dptName + ", ";
                    }

                    // Remover a última vírgula e espaço adicionado
                    dpts = dpts.Substring(0, dpts.Length - 2);

                    htmlMessage += $"<p>{Localization.Translate("EmailBodyDepartment")}: {WebUtility.HtmlEncode(dpts)}</p>";
                }
            }

            if (emailAccess.emailRule.includeDevice && emailAccess.device != null)
            {
                htmlMessage += $"<p>{Localization.Translate("EmailBodyDevice")}: {WebUtility.HtmlEncode(emailAccess.device.name)}</p>";
            }

            if (emailAccess.emailRule.includeTime && emailAccess.log != null)
            {
                // The time is written with a fixed day/month/year 24-hour format, whatever the
                // current culture.
                htmlMessage += $"<p>{Localization.Translate("EmailBodyTime")}: {emailAccess.log.time.ToString("dd/MM/yyyy HH:mm:ss")}</p>";
            }

            htmlMessage += $"<br><p>{ConvertToHtml(emailAccess.emailRule.signature)}</p>";

            htmlMessage += $"<br><p>{Localization.Translate("PromotionBrileDex")}</p>";

            htmlMessage += "</body></html>";

            return htmlMessage;
        }

        /// <summary>
        /// Closes and reopens a paragraph at each newline, then turns any resulting empty paragraph
        /// into a line break. For example, "a\n\nb" becomes
        /// "a&lt;/p&gt;&lt;p&gt;&lt;/p&gt;&lt;p&gt;b", then "a&lt;/p&gt;&lt;br /&gt;&lt;p&gt;b",
        /// inside the caller's surrounding p tags. The text must not be null.
        /// </summary>
        private string ConvertToHtml(string text) =>
            text.Replace("\n", "</p><p>")
                .Replace("<p></p>", "<br />");

        /// <summary>
        /// The checks run in order and the first match decides the label. Causes 6 and 7 win
        /// whatever the event type, cause 8 only with Granted or Denied, and cause 10 only with
        /// Denied. For example, cause 8 with NotIdentify falls through to the not-identified label.
        /// The database is queried for the user only when none of the earlier checks match.
        /// </summary>
        public static string GetEventAccess(Logs log)
        {
            if (log.idCause == 6)
                return Localization.Translate("EmailAccessTypeOpenDoor");

            if (log.idCause == 7)
                return Localization.Translate("EmailAccessTypeBreakIn");

            if (log.idCause == 8
                && log.EventType == EventTypes.Access_Granted)
                return Localization.Translate("EmailAccessTypePanicAllow");

            if (log.idCause == 8 && log.EventType == EventTypes.Access_Denied)
                return Localization.Translate("EmailAccessTypePanicDeny");

            if (log.idCause == 10 && log.EventType == EventTypes.Access_Denied)
                return Localization.Translate("EmailAccessTypeBlackListDeny");

            if (log.EventType == EventTypes.Access_Granted)
                return Localization.Translate("EmailAccessAllow");

            if (log.EventType == EventTypes.NotIdentify)
                return Localization.Translate("EmailAccessNotIdentify");

            Users user = DAL.List<Users>("id = " + log.idUser).SingleOrDefault();
            if (user is object
                && user.blackList
                && log.EventType == EventTypes.Access_Denied)
                return Localization.Translate("EmailAccessTypeBlackListDeny");

            if (log.EventType == EventTypes.Access_Denied)
                return Localization.Translate("EmailAccessTypeDeny");

            return Localization.Translate("EmailAccessTypeNone");
        }
        #endregion 

        #endregion 
    }
}

/*
 * Carries SMTP server, login and sender settings plus a recipient string, and converts the SMTP
 * and sender values into a new SystemConfig.
 */
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure
{
    public class TestEmailSettings
    {
        public string smtpServer { get; set; }
        public int smtpPort { get; set; }
        public string smtpUser { get; set; }
        public string smtpPassword { get; set; }
        public bool smtpEnableSsl { get; set; }

        public string smtpFromEmail { get; set; }
        public string smtpFromName { get; set; }

        /// <summary>
        /// ToSystemConfig does not copy this value, so it stays only on this object.
        /// </summary>
        public string emailsToSend { get; set; }
        /// <summary>
        /// Fills a fresh SystemConfig; any member not assigned here keeps what its constructor
        /// sets.
        /// </summary>
        internal SystemConfig ToSystemConfig()
        {
            var result = new SystemConfig();
            result.smtpEnableSsl = smtpEnableSsl;
            result.smtpPort = smtpPort;
            result.smtpUser = smtpUser;
            result.smtpPassword = smtpPassword;
            result.smtpFromEmail = smtpFromEmail;
            result.smtpServer = smtpServer;
            result.smtpFromName = smtpFromName;

            return result;
        }
    }
}

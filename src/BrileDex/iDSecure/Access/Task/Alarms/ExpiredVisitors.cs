/*
 * Raises or clears the "expired_visitors" notification according to whether the expired-visitors
 * report returns any rows. The static step flag makes the clear call happen only once after an
 * alert was raised.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Tools;
using System;
using System.Diagnostics;

namespace BrileDex.iDSecure.Access.Task.Alarms
{
    public class ExpiredVisitors
    {
        private static int step = 0;
        public static void SendNotifications()
        {
            try
            {
                int totalPages = -1;
                int totalRecord = -1;

                ReportParameters reportParameters = new ReportParameters();
                // Page 0 with size int.MaxValue asks for every row in one page. Only whether any
                // row exists matters here.
                QueryExpiredVisitorsEngine queryExpiredVisitors = new QueryExpiredVisitorsEngine("visitor_current_location", 0, int.MaxValue, "name", "asc", null, null, reportParameters);
                var data = queryExpiredVisitors.GetReport(out totalPages, out totalRecord);

                // A null or empty result counts as "none expired". The removal goes out only when
                // step shows an alert is currently up.
                if (data == null || data.Length == 0) { if (step == 1) { UtilNotify.Set("expired_visitors", "callback_remove", 0, "/#/view_report_for_company_users/expired_visitors"); step = 0; } return; }
                UtilNotify.Set("expired_visitors", Localization.Translate("ExpiredVisitorsDetected"), -1, "/#/view_report_for_company_users/expired_visitors");
                step = 1;
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Warning, false);
            }
        }
    }
}

/*
 * Builds and runs the alarm log report, one page at a time. GetReport runs the SQL from
 * GetAlarmsSelect, which combines the static GetBaseSelect with WHERE and ORDER BY clauses drawn
 * from the report parameters, search text and sort settings. Every matching row is loaded, and the
 * requested page is then cut out in memory. GetBaseSelect is public and static, so it can be used
 * without an engine instance.
 */
namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    using BrileDex.Core.Resources;
    using BrileDex.iDSecure.db;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class QueryAlarmsEngine
    {
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;

        private ReportParameters parameters;

        /// <summary>
        /// Only stores the paging, sorting, search and filter settings; no query runs until
        /// GetReport is called.
        /// </summary>
        public QueryAlarmsEngine(int offset,
                                int limit,
                                string ordercol,
                                string orderdir,
                                string order,
                                string searchValue,
                                ReportParameters parameters)
        {
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;

            this.parameters = parameters;
        }

        /// <summary>
        /// Both counts come back through out parameters: recordedFiltered is the number of rows the
        /// filtered query returned, and recordedTotal is the count DAL reports for AlarmLogs.
        /// </summary>
        public AlarmMonitorItens[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            var alarms = DAL.Select(this.GetAlarmsSelect());

            recordedFiltered = alarms.Rows.Count;
            recordedTotal = DAL.Count<AlarmLogs>(true);

            List<AlarmMonitorItens> items = new List<AlarmMonitorItens>();

            // Paging happens here and not in SQL. For example, offset 20, limit 10 and 25 rows
            // give rows 20 to 24, so five items. An offset at or past the row count gives an empty
            // array.
            for (int i = offset; i < alarms.Rows.Count && i < (offset + limit); i++)
            {
                items.Add(AlarmMonitorItens.FromRow(alarms.Rows[i]));
            }

            // The rows have already been turned into items, so the table can be emptied before
            // returning.
            alarms.Clear();

            return items.ToArray();
        }

        /// <summary>
        /// Each clause adds " AND " only when the filter already has text, so any mix of the
        /// optional filters joins correctly. The " WHERE " keyword is added only when at least one
        /// clause exists.
        /// </summary>
        private string GetAlarmsSelect()
        {
            string select = GetBaseSelect();
            string filter = "";
            
            if (parameters.devices != null && parameters.devices.Length > 0)
            {
                filter += " d.id IN (" + String.Join(",", parameters.devices) + ")";
            }
            if (parameters.causes != null && parameters.causes.Length > 0)
            {
                filter += filter.Length > 0 ? " AND " : "";

                filter += " al.idCause IN (" + String.Join(",", parameters.causes) + ")";
            }
            if (!String.IsNullOrEmpty(searchValue))
            {
                filter += filter.Length > 0 ? " AND " : "";

                // On MySQL, backslashes are doubled first. Then single quotes are doubled on every
                // backend, so O'Brien becomes O''Brien inside the LIKE literal.
                var search = (DAL.IsMySql ? searchValue.Replace("\\", "\\\\") : searchValue).Replace("'", "''");
                filter += " (d.name LIKE '%" + search + "%' OR u.name LIKE '%" + search + "%')";
            }
            if (parameters.start != null)
            {
                filter += filter.Length > 0 ? " AND " : "";

                // The bound is written as a plain number, and the comparison is strict, so a row
                // whose time equals start is left out.
                filter += " time > " + parameters.start.Value.ToString();
            }

            if (parameters.end != null)
            {
                filter += filter.Length > 0 ? " AND " : "";

                filter += " time < " + parameters.end.Value.ToString();
            }
            // A null showDeactivated counts as false. The clause then keeps only idEvent values
            // below 2, which drops the rows that the event CASE labels as deactivated.
            if (!parameters.showDeactivated.GetValueOrDefault())
            {
                filter += filter.Length > 0 ? " AND " : "";

                filter += " idEvent < 2";
            }

            if (!String.IsNullOrEmpty(filter))
                filter = " WHERE " + filter;


            string sort = " ORDER BY ";

            // Any order key not listed here, including null, sorts by al.id.
            switch (order)
            {
                case "time":
                    sort += " al.time2 "; break;
                case "device":
                    sort += " d.name "; break;
                case "idCause":
                    sort += " al.idCause "; break;
                case "name":
                    sort += " u.name "; break;
                default:
                    sort += " al.id "; break;
            }

            // Only the exact string "asc" gives ascending order. Null or any other value gives
            // DESC.
            sort += orderdir == "asc" ? " ASC " : " DESC ";

            return select + filter + sort;
        }
        /// <summary>
        /// The localized labels are placed into the SQL as literals. A cause code not listed in the
        /// CASE has no ELSE, so its cause is NULL, while an unlisted event gives ''. The INNER JOIN
        /// leaves out alarms with no matching device. The LEFT JOIN keeps alarms without a user,
        /// with userName as NULL.
        /// </summary>
        public static string GetBaseSelect()
        {
            return " SELECT al.id idAlarm, al.idCause, al.idEvent, al.time2 time, d.name deviceName, d.model, u.id idUser, u.name userName, " +
                  " CASE al.idCause WHEN 0 THEN '" + Localization.Translate("alarm0") + "' " +
                  "  WHEN 1 THEN '" + Localization.Translate("alarm1") + "' " +
                  "  WHEN 2 THEN '" + Localization.Translate("alarm2") + "' " +
                  "  WHEN 3 THEN '" + Localization.Translate("alarm3") + "' " +
                  "  WHEN 4 THEN '" + Localization.Translate("alarm4") + "' " +
                  "  WHEN 5 THEN '" + Localization.Translate("alarm5") + "' " +
                  "  WHEN 6 THEN '" + Localization.Translate("alarm6") + "' " +
                  "  WHEN 7 THEN '" + Localization.Translate("alarm7") + "' " +
                  "  WHEN 8 THEN '" + Localization.Translate("alarm8") + "' " +
                  "  WHEN 9 THEN '" + Localization.Translate("alarm9") + "' " +
                  "  WHEN 10 THEN '" + Localization.Translate("alarm10") + "' " +
                  "  WHEN 11 THEN '" + Localization.Translate("alarm11") + "' " +
                  "  WHEN 12 THEN '" + Localization.Translate("alarm12") + "' " +
                  "  WHEN 97 THEN '" + Localization.Translate("alarm97") + "' " +
                  "  WHEN 98 THEN '" + Localization.Translate("alarm98") + "' " +
                  "  WHEN 99 THEN '" + Localization.Translate("alarm99") + "' " +
                  "  END AS cause, " +
                  " CASE al.idEvent WHEN 1 THEN '" + Localization.Translate("alarmActivated") + "' " +
                  "  WHEN 2 THEN '" + Localization.Translate("alarmDeactivated") + "' " +
                  "  ELSE ''  END AS event " +
                  " FROM AlarmLogs al " +
                  " INNER JOIN Devices d ON al.idDevice = d.id " +
                  " LEFT JOIN Users u ON al.idUser = u.id ";
        }
    }
}

/*
 * Counts the users of one type in one company who are currently inside an area that is not
 * external, judged by each user's latest logged entry. The constructor reads the ADE settings from
 * Config once and builds a time filter in the dialect of the active database engine.
 * GetCurrentVisitors splices that filter into an engine-specific SQL query and lets each returned
 * row fill its own data. It then keeps the newest row per user and counts the rows whose area is
 * not external.
 */
using System.Collections.Generic;
using System.Linq;
using BrileDex;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryActiveCompanyVisitorsEngine
    {
        private bool resetADECount;
        private int numberOfHoursAllowedForADE;
        /// <summary>
        /// SQL fragment appended directly after the last WHERE condition, so it starts with " AND".
        /// If no engine flag matches, it stays null, and string concatenation then adds nothing to
        /// the query.
        /// </summary>
        private string timeRestriction;

        public QueryActiveCompanyVisitorsEngine()
        {
            resetADECount = Config.ResetAdeCount;

            numberOfHoursAllowedForADE = Config.NumberOfHoursAllowedForAde;

            // With the reset enabled and a positive hour count, only logs inside a sliding window
            // count; for 8 hours on SQLite the fragment becomes " AND l.time > datetime('now',
            // 'localtime', '-8 hour')". In every other case, including a zero or negative count,
            // only logs dated today are kept.
            if (resetADECount && numberOfHoursAllowedForADE > 0)
            {
                if (DAL.IsSQLite)
                {

                    timeRestriction = string.Format(" AND l.time > datetime('now', 'localtime', '-{0} hour')", numberOfHoursAllowedForADE);
                }
                else if (DAL.IsMySql)
                {
                    timeRestriction = string.Format(" AND time > DATE_ADD(NOW(), INTERVAL -{0} HOUR)", numberOfHoursAllowedForADE);
                }
                else if (DAL.IsMsSql)
                {
                    timeRestriction = string.Format(" AND l.time > dateadd(hh,-{0},getdate())", numberOfHoursAllowedForADE);
                }
            }
            else
            {
                if (DAL.IsSQLite)
                {
                    timeRestriction = string.Format(" AND date(l.time) = date('now', 'localtime') ");
                }
                else if (DAL.IsMySql)
                {
                    timeRestriction = " AND date(time) = CURDATE() ";
                }
                else if (DAL.IsMsSql)
                {
                    timeRestriction = " AND CONVERT(VARCHAR(10), time, 120) = CAST(GETDATE() AS DATE) ";
                }
            }
        }

        public int GetCurrentVisitors(long companyId, int userIdType)
        {
            // The inner query takes the latest time per user and area among the matching logs, and
            // the outer query reduces that to one row per user name.
            var query = "SELECT user_name, max(time) as time, area_name, area_externa, user_id, user_type_id" +
                " FROM " +
                "(SELECT u.name AS user_name, max(l.time) AS time, a.name AS area_name, a.externa AS area_externa, u.id AS user_id, u.idType AS user_type_id, ug.idGroup AS company FROM Users u LEFT OUTER JOIN Logs l ON l.idUser = u.id LEFT OUTER JOIN UserGroups ug ON ug.idUser = u.id" +
                " LEFT OUTER JOIN Areas a ON l.idArea = a.id WHERE l.isVehicle = 0 AND u.idType = " + userIdType +
                " AND a.name IS NOT NULL AND l.event = 7 AND ug.idGroup = " + companyId + timeRestriction +
                " GROUP BY user_name, a.id ORDER BY time desc) AS T group by user_name";

            // SQL Server gets a different shape. A derived table finds each user's newest time
            // across all areas and is joined back to the log rows that have exactly that time, so
            // a user can still return one row per area sharing that time.
            if (DAL.IsMsSql)
            {
                query = "SELECT DISTINCT(u.name) AS user_name, l.time AS time, a.name AS area_name, a.externa AS area_externa, u.id AS user_id, u.idType AS user_type_id" +
                " FROM Users u LEFT OUTER JOIN Logs l ON l.idUser = u.id LEFT OUTER JOIN UserGroups ug ON ug.idUser = u.id" +
                " LEFT OUTER JOIN Areas a ON l.idArea = a.id INNER JOIN(SELECT user_name, max(maxtime) AS time FROM ( SELECT u.name as user_name, a.name as area_name, max(l.time) AS maxtime FROM Users u LEFT OUTER JOIN Logs l ON l.idUser = u.id LEFT OUTER JOIN UserGroups ug ON ug.idUser = u.id LEFT OUTER JOIN Areas a ON l.idArea = a.id" +
                " WHERE l.isVehicle = 0 AND u.idType = " + userIdType + " AND a.name IS NOT NULL AND l.event = 7 AND ug.idGroup = " + companyId + timeRestriction +
                "GROUP BY u.name, a.name " +
                ") t GROUP BY user_name) r ON r.user_name = u.name AND r.time = l.time ORDER BY u.name";
            }

            var returnList = DAL.List<ReportUsersLocation>(query);

            for (int i = 0; i < returnList.Count; i++)
            {
                returnList[i].FillData();
            }

            var distintList = new List<ReportUsersLocation>();

            // Rows are regrouped by user id in memory. Ordering by GetTime and taking the last row
            // keeps the newest entry; for equal times, OrderBy is stable, so the row the database
            // listed later wins.
            foreach (var users in returnList.GroupBy(g => g.user_id))
            {
                var sameUserLogEntry = users.OrderBy(g => g.GetTime()).LastOrDefault();

                distintList.Add(sameUserLogEntry);
            }

            // A user whose newest entry is in an external area counts as having left. For example,
            // user A last seen in an internal area and user B last seen in an external one gives
            // 1.
            return distintList.Where(u => u.is_external == false).Count();
        }
    }
}

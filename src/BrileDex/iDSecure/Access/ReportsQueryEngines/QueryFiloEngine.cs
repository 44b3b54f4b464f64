/*
 * Builds and runs a paged report that gives each user a first and a last access time taken from
 * the logs table. BuildMainSql picks one of two SQL shapes. One groups rows by calendar day with
 * MIN and MAX. The other opens a window at each entry row and closes it with the latest row in an
 * area flagged externa = 1. The dialect helpers switch on DAL flags for SQLite, MySQL or a
 * DATEADD-style fallback, and the Build*Where helpers supply period, user and user-type filters.
 * GetReport wraps the main query with the optional search, then runs both counts and the paged
 * fetch on that wrapped text.
 */
using System;
using System.Linq;
using System.Text;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryFiloEngine
    {
        /// <summary>
        /// May be null, since every read goes through ?.; null parameters give the one-month
        /// default window, no user or type filters, and the mode chosen by
        /// Areas.hasExitAreaConfigured.
        /// </summary>
        private readonly ReportParameters parameters;
        private readonly int offset;
        private readonly int limit;
        private readonly string orderdir;
        private readonly string orderColumn;
        private readonly string searchValue;

        public QueryFiloEngine(ReportParameters parameters, int offset, int limit, string orderdir, string orderColumn = null, string searchValue = null)
        {
            this.parameters = parameters;
            this.offset = offset;
            this.limit = limit;
            // Only the literals DESC and ASC can reach the ORDER BY; null or any other text
            // becomes ASC.
            this.orderdir = string.Equals(orderdir, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
            this.orderColumn = orderColumn;
            this.searchValue = searchValue;
        }

        private string AddHours(string field)
        {
            if (DAL.IsSQLite)
                return "datetime(" + field + ", '+24 hours')";
            else if (DAL.IsMySql)
                return "DATE_ADD(" + field + ", INTERVAL 24 HOUR)";
            else
                return "DATEADD(hour, 24, " + field + ")";
        }

        private string DateOnly(string field)
        {
            if (DAL.IsSQLite)
                return "date(" + field + ")";
            else if (DAL.IsMySql)
                return "DATE(" + field + ")";
            else
                return "CAST(" + field + " AS DATE)";
        }

        /// <summary>
        /// Whole hours from earlier to later. On SQLite the julianday day difference is multiplied
        /// by 24 and truncated by the cast, so 1.5 days gives 36.
        /// </summary>
        private string HoursDiff(string earlier, string later)
        {
            if (DAL.IsSQLite)
                return "CAST((julianday(" + later + ") - julianday(" + earlier + ")) * 24 AS INTEGER)";
            else if (DAL.IsMySql)
                return "TIMESTAMPDIFF(HOUR, " + earlier + ", " + later + ")";
            else
                return "DATEDIFF(hour, " + earlier + ", " + later + ")";
        }

        /// <summary>
        /// hours is written after a minus sign, so a positive count moves back in time: 12 on
        /// SQLite yields datetime(x, '-12 hours').
        /// </summary>
        private string SubHours(string field, int hours)
        {
            if (DAL.IsSQLite)
                return $"datetime({field}, '-{hours} hours')";
            else if (DAL.IsMySql)
                return $"DATE_SUB({field}, INTERVAL {hours} HOUR)";
            else
                return $"DATEADD(hour, -{hours}, {field})";
        }

        /// <summary>
        /// start and end are Unix times, converted by FromUnix and written as quoted literals in
        /// DAL's date format. Both present give an inclusive BETWEEN, one alone gives a one-sided
        /// bound, and neither falls back to the last month. A non-empty users array becomes a
        /// comma-joined IN list; an empty one adds nothing.
        /// </summary>
        private string BuildPeriodAndUsersFilter()
        {
            StringBuilder filter = new StringBuilder();
            if (parameters?.start != null && parameters?.end != null)
                filter.Append(" AND l.time BETWEEN '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "' AND '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'");
            else if (parameters?.start != null)
                filter.Append(" AND l.time >= '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "'");
            else if (parameters?.end != null)
                filter.Append(" AND l.time <= '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'");
            else
            {
                // Uses the local clock; AddMonths clamps to the last day of a shorter month.
                DateTime oneMonthAgo = DateTime.Now.AddMonths(-1);
                string dateString = oneMonthAgo.ToString(DAL.ReturnDateTimeFormat());
                filter.Append(" AND l.time >= '" + dateString + "'");
            }
            if (parameters?.users != null && parameters.users.Length > 0)
                filter.Append(" AND l.idUser IN(" + string.Join(",", parameters.users) + ")");
            return filter.ToString();
        }

        /// <summary>
        /// Refers to alias a, so it only fits queries that LEFT JOIN areas as a; a log row with no
        /// area yields NULL and counts the same as externa = 0.
        /// </summary>
        private string BuildInnerWhere()
        {
            var where = new StringBuilder("l.event = 7 AND (a.externa = 0 OR a.externa IS NULL)");
            where.Append(BuildPeriodAndUsersFilter());
            return where.ToString();
        }

        private string BuildSimpleWhere()
        {
            var where = new StringBuilder("l.event = 7");
            where.Append(BuildPeriodAndUsersFilter());
            return where.ToString();
        }

        /// <summary>
        /// Applied to the users join after log rows are reduced, so deleted users and unwanted
        /// types drop out only there.
        /// </summary>
        private string BuildOuterWhere()
        {
            var where = new StringBuilder();
            where.Append("u.deleted = 0");
            if (parameters?.userTypes != null && parameters.userTypes.Length > 0)
                where.Append(" AND u.idType IN(" + string.Join(",", parameters.userTypes) + ")");
            return where.ToString();
        }

        /// <summary>
        /// filoMode "area" or "day", in any case, forces a shape; null or anything else defers to
        /// whether an exit area is configured.
        /// </summary>
        private string BuildMainSql()
        {
            bool useAreas;
            if (string.Equals(parameters?.filoMode, "area", StringComparison.OrdinalIgnoreCase))
                useAreas = true;
            else if (string.Equals(parameters?.filoMode, "day", StringComparison.OrdinalIgnoreCase))
                useAreas = false;
            else
                useAreas = Areas.hasExitAreaConfigured;

            if (!useAreas)
                return BuildMainSqlSimple();
            return BuildMainSqlWithAreas();
        }

        /// <summary>
        /// Groups rows per user and calendar day. last_time is filled only when the group has two
        /// or more rows: punches at 08:00 and 17:30 give first 08:00 and last 17:30, while a lone
        /// 08:00 gives a NULL last. dayExpr is repeated in GROUP BY rather than using the alias
        /// dia.
        /// </summary>
        private string BuildMainSqlSimple()
        {
            string dateTimeField = "l.time";

            string dayExpr = DateOnly(dateTimeField);
            string innerWhere = BuildSimpleWhere();
            string outerWhere = BuildOuterWhere();

            return "SELECT " +
                "u.name AS user_name, u.idType, " +
                "agg.dia AS dia_dt, " +
                "agg.first_time AS first_access_dt, " +
                "agg.last_time AS last_access_dt " +
                "FROM ( " +
                "SELECT l.idUser, " + dayExpr + " AS dia, " +
                "MIN(l.time) AS first_time, " +
                "CASE WHEN COUNT(1) > 1 THEN MAX(l.time) ELSE NULL END AS last_time " +
                "FROM logs l " +
                "WHERE " + innerWhere + " " +
                "GROUP BY l.idUser, " + dayExpr + " " +
                ") AS agg " +
                "INNER JOIN users u ON u.id = agg.idUser " +
                "WHERE " + outerWhere;
        }

        /// <summary>
        /// An entry is a non-externa row with no other non-externa row of that user in the 12 hours
        /// before it, so rows within 12 hours fold into one entry. last_access_dt is the latest
        /// externa = 1 row from the entry up to 24 hours on, cut at the next entry, or NULL.
        /// Example: non-externa 08:00 and 09:00, externa 17:00, non-externa 08:30 next day: only
        /// 08:00 opens an entry, and its last access is 17:00. dia_dt is the entry's day, so an
        /// exit past midnight stays on it.
        /// </summary>
        private string BuildMainSqlWithAreas()
        {
            string dateTimeField = "entrada.first_time";

            string dayExpr = DateOnly(dateTimeField);
            string addHoursExpr = AddHours(dateTimeField);
            // Period and user filters narrow only the entry rows. The 12-hour look-back and the
            // exit subqueries read every log of the user, so an earlier row can suppress an entry
            // near the period start, and an exit may fall after the period end.
            string innerWhere = BuildInnerWhere();
            string outerWhere = BuildOuterWhere();

            return "SELECT " +
                "u.name AS user_name, u.idType, " +
                dayExpr + " AS dia_dt, " +
                "entrada.first_time AS first_access_dt, " +
                "(SELECT MAX(ls.time) FROM logs ls LEFT JOIN areas ars ON ars.id = ls.idArea " +
                "WHERE ls.idUser = u.id AND ars.externa = 1 AND ls.event = 7 AND ls.time >= entrada.first_time AND ls.time < " + addHoursExpr + " " +
                "AND ls.time < (SELECT COALESCE(MIN(nx.time), " + addHoursExpr + ") " +
                "  FROM logs nx LEFT JOIN areas anx ON anx.id = nx.idArea " +
                "  WHERE nx.idUser = u.id AND nx.event = 7 " +
                "  AND (anx.externa = 0 OR anx.externa IS NULL) " +
                "  AND nx.time > entrada.first_time " +
                "  AND NOT EXISTS (SELECT 1 FROM logs pnx LEFT JOIN areas apnx ON apnx.id = pnx.idArea " +
                "    WHERE pnx.idUser = nx.idUser AND pnx.event = 7 " +
                "    AND (apnx.externa = 0 OR apnx.externa IS NULL) " +
                "    AND pnx.time < nx.time AND pnx.time > " + SubHours("nx.time", 12) + ")) " +
                ") AS last_access_dt " +
                "FROM ( " +
                "SELECT l.idUser, l.time AS first_time " +
                "FROM logs l LEFT JOIN areas a ON a.id = l.idArea " +
                "WHERE " + innerWhere + " " +
                "AND NOT EXISTS ( " +
                "  SELECT 1 FROM logs prev " +
                "  LEFT JOIN areas aprev ON aprev.id = prev.idArea " +
                "  WHERE prev.idUser = l.idUser " +
                "  AND prev.event = 7 " +
                "  AND (aprev.externa = 0 OR aprev.externa IS NULL) " +
                "  AND prev.time < l.time " +
                "  AND prev.time > " + SubHours("l.time", 12) + ") " +
                ") AS entrada " +
                "INNER JOIN users u ON u.id = entrada.idUser " +
                "WHERE " + outerWhere;
        }

        /// <summary>
        /// Maps the client's column key to a result alias; unknown or null keys sort by user_name.
        /// dia_dt breaks ties in the same direction, so first_access with DESC gives
        /// "first_access_dt DESC, dia_dt DESC".
        /// </summary>
        private string GetOrder()
        {
            string col;
            switch (orderColumn)
            {
                case "user_name":
                    col = "user_name";
                    break;
                case "type_user":
                    col = "idType";
                    break;
                case "first_access":
                    col = "first_access_dt";
                    break;
                case "last_access":
                    col = "last_access_dt";
                    break;
                default:
                    col = "user_name";
                    break;
            }
            return col + " " + orderdir + ", dia_dt " + orderdir;
        }

        /// <summary>
        /// Filters the finished rows by name. When the raw search text is a substring of the
        /// translated Visitor or Person label, it also matches by type; text matching both labels
        /// adds "idType = 1 OR idType = 0".
        /// </summary>
        private string WrapWithSearch(string mainSql)
        {
            if (string.IsNullOrEmpty(searchValue))
                return mainSql;

            // Single quotes are doubled for the SQL literal; on MySQL backslashes are doubled too,
            // because MySQL reads them as escapes inside strings.
            string search = searchValue.Replace("'", "''");
            if (DAL.IsMySql)
                search = search.Replace("\\", "\\\\");
            StringBuilder wrapper = new StringBuilder();
            wrapper.Append("SELECT * FROM (" + mainSql + ") AS filo_search WHERE (user_name LIKE '%" + search + "%'");
            string typeCondition = string.Empty;
            if (Localization.Translate("Visitor").IndexOf(searchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                typeCondition += " idType = 1 ";
            if (Localization.Translate("Person").IndexOf(searchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                typeCondition += string.IsNullOrEmpty(typeCondition) ? " idType = 0 " : " OR idType = 0 ";
            if (!string.IsNullOrEmpty(typeCondition))
                wrapper.Append(" OR " + typeCondition);
            wrapper.Append(")");
            return wrapper.ToString();
        }

        /// <summary>
        /// recordedTotal counts every log with event 7, ignoring period, users, mode and search.
        /// recordedFiltered counts the rows of the search-wrapped query, and that same wrapped SQL
        /// is then fetched with the ordering, limit and offset.
        /// </summary>
        public ReportLogs[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            string mainSql = BuildMainSql();
            string order = GetOrder();
            recordedTotal = DAL.Count<Logs>("event = 7");
            string searchSql = WrapWithSearch(mainSql);
            recordedFiltered = Util.GetInt(DAL.ExecuteScalar("SELECT COUNT(1) FROM (" + searchSql + ") AS filo_count"), 0);
            return DAL.Array<ReportLogs>(searchSql, order, limit, offset);
        }
    }
}

/*
 * Builds and runs the SQL for a report that keeps each non-deleted user's most recent log row, but
 * only when that row is event 7, in a non-external area and dated today. The constructor stores
 * paging, ordering and filter inputs and builds a map of report column keys. GetReport calls
 * getSQLCommand, which joins logs, users and areas and adds WHERE clauses from the search text and
 * the ReportParameters id lists. It then wraps that query in an outer SELECT filtered by date. DAL
 * returns the filtered count, the count of event 7 logs and one page of rows ordered by GetOrder.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Collections.Generic;
using System.Data;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryStayEngine
    {
        private int offset = 0;
        private int limit = 0;
        private string type;
        private string ordercol;
        private string order;
        private string orderdir;
        private string search;
        private bool check;
        private string searchValue;
        private int? idType;
        private ReportParameters parameters;
        /// <summary>
        /// Maps report column keys, matched without regard to case, to SELECT expressions whose
        /// aliases the outer query reads.
        /// </summary>
        private Dictionary<string, string> columnsDict;
        /// <summary>
        /// Builds the ORDER BY text against the outer query's aliases, where the time column is
        /// exposed as dt. For example, order "time" with orderdir "desc" gives "dt desc", and order
        /// "area" with "asc" gives "area asc".
        /// </summary>
        private string GetOrder()
        {
            var result = order;
            if (order == "time" || string.IsNullOrEmpty(order))
                result = "dt";
            result += " " + orderdir;
            return result;
        }

        /// <summary>
        /// Appends every condition to the search field itself, not to a local. A second call on the
        /// same instance would therefore start from the clauses the first call left.
        /// </summary>
        private string GetSearch()
        {
            if (!string.IsNullOrEmpty(searchValue))
            {
                string userType = string.Empty;
                // A search text found inside the translated word for Visitor or Person also
                // matches rows by user type. If it matches both, the fragment becomes " idType = 1
                // OR idType = 0 ".
                if (Localization.Translate("Visitor").Contains(searchValue))
                {
                    userType += " idType = 1 ";
                }
                if (Localization.Translate("Person").Contains(searchValue))
                {
                    userType += string.IsNullOrEmpty(userType) ? " idType = 0 " : " OR idType = 0 ";
                }

                // Single quotes are doubled for every database, and backslashes are doubled only
                // on MySQL. For example, O'Neil becomes O''Neil.
                var value = (DAL.IsMySql ? searchValue.Replace("\\", "\\\\") : searchValue).Replace("'", "''");
                search += string.IsNullOrEmpty(userType) ? $" (u.name LIKE '%{value}%' OR area LIKE '%{value}%' OR l.time LIKE '%{value}%')" : $" (u.name LIKE '%{value}%' OR area LIKE '%{value}%' OR l.time LIKE '%{value}%' OR " + userType + ")";
            }

            if (!string.IsNullOrEmpty(search))
                search += " AND";
            // These two conditions are added unconditionally. From here on search is never empty,
            // so the method always ends up returning a WHERE clause.
            search += " l.event = 7";
            search += " AND a.externa = 0";
            if (parameters.users != null && parameters.users.Length > 0)
            {
                var usersId = "";

                foreach (long id in parameters.users)
                    usersId += id + ",";

                if (!string.IsNullOrEmpty(search))
                    search += " AND ";

                // The loop leaves a trailing comma, which Substring drops. For example, users {3,
                // 8} build "3,8," and give "u.id IN(3,8)".
                search += "u.id IN(" + usersId.Substring(0, usersId.Length - 1) + ")";
            }
            if (parameters.areas != null && parameters.areas.Length > 0)
            {
                var areas = "";

                foreach (long id in parameters.areas)
                    areas += id + ",";

                if (!string.IsNullOrEmpty(search))
                    search += " AND ";

                search += "l.idarea IN(" + areas.Substring(0, areas.Length - 1) + ")";
            }
            if (parameters.userTypes != null && parameters.userTypes.Length > 0)
            {
                var userTypes = "";

                foreach (long type in parameters.userTypes)
                    userTypes += type + ",";

                if (!string.IsNullOrEmpty(search))
                    search += " AND ";

                search += "u.idtype IN(" + userTypes.Substring(0, userTypes.Length - 1) + ")";
            }

            if (!string.IsNullOrEmpty(search))
                return " WHERE " + search;

            return string.Empty;
        }

        public QueryStayEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string search, string searchValue, int? idType, bool check, ReportParameters parameters )
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.check = check;
            this.search = search;
            this.searchValue = searchValue;
            this.idType = idType;
            this.parameters = parameters;

            columnsDict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            columnsDict.Add("time","l.time dt");	
            columnsDict.Add("user_id","u.id user_id");
            columnsDict.Add("user_name","u.name user_name");
            columnsDict.Add("area","l.area area");
            columnsDict.Add("type_user","u.idType idType");
            columnsDict.Add("idArea","a.id idArea");
        }

        private string GetColumns()
        {
            List<string> columns;
            // With no requested columns, every mapped expression is selected.
            if (parameters.cols == null)
            {
                columns = new System.Collections.Generic.List<string>();
                foreach (var item in columnsDict)
                {
                    columns.Add(item.Value);
                }
            }else
            {
                // Requested names with no entry in the map are dropped. For example, ["USER_ID",
                // "x"] keeps only "u.id user_id", and the loop below then adds the four columns
                // the outer query needs.
                columns = System.Linq.Enumerable.ToList(
                            System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(parameters.cols,x=>columnsDict.ContainsKey(x)),
                            x=>columnsDict[x])); 
            }
            foreach (var key in new[] { "time", "user_name", "area", "type_user" }) // a consulta externa lê dt, user_name, area e idType
                if (!columns.Contains(columnsDict[key]))
                    columns.Add(columnsDict[key]);
            
            return System.String.Join(", ",columns);
        }

        private string GetTables()
        {
            var tables = "logs l \r\nLEFT JOIN users u on l.idUser = u.id"; 
            tables += " LEFT JOIN areas a on l.idArea = a.id";
            // The derived table tm holds each non-deleted user's latest log time over all events.
            // The inner join keeps only log rows at exactly that time, so a user has more than one
            // row only when several logs share the latest time.
            tables += " INNER JOIN (SELECT u.id iduser, max(l.time) maxdate FROM logs l INNER JOIN users u ON l.iduser = u.id WHERE u.deleted = 0 GROUP BY u.id) tm ON tm.iduser = u.id and l.time = tm.maxdate ";
            // Records the paging and order values each time the table list is built.
            Logger.AddLog("REPORT "+offset.ToString()+"/"+limit.ToString()+"/"+order);
            return tables;
        }

        private string SqlSelect()
        {
            var columns = GetColumns();
            var tables = GetTables();
            return $"SELECT {columns} FROM {tables}";
        }

        private string GetGroupBy()
        {
            return "";
        }

        private string GetCurrentDate()
        {
            if (DAL.IsMySql)
                return $"  CURDATE() ";
            else if (DAL.IsSQLite)
                return $" DATE('NOW') ";
            else
                return $" CONVERT(DATE, GETDATE()) ";
        }


        private string GetLogDate()
        {
            if (DAL.IsMySql)
                return $"  DATE(dt) ";
            else if (DAL.IsSQLite)
                return $" SUBSTR(dt, 0, 11) ";
            else
                return $" CONVERT(DATE, GETDATE()) ";
        }


        private void getSQLCommand(out string sqlFiltered, out string sqlSelect)
        {
            var tablesquery = SqlSelect();

            var filtered = GetSearch();

            var groupby = GetGroupBy();

            // The inner query becomes derived table temp. The outer query selects only dt,
            // user_name, area and idType and compares the dialect-specific date expressions from
            // GetCurrentDate and GetLogDate.
            sqlFiltered = "SELECT dt, user_name, area, idType FROM (" + tablesquery + filtered + ") temp" + $" WHERE { GetCurrentDate() } = { GetLogDate() }" ;
            // GetGroupBy returns an empty string, so sqlSelect has the same text as sqlFiltered.
            sqlSelect = sqlFiltered + groupby;
        }

        public ReportLogs[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            string sqlFiltered, sqlSelect;
            getSQLCommand(out sqlFiltered, out sqlSelect);

            // Counts the rows of the complete filtered query by wrapping it as derived table e.
            recordedFiltered = DAL.Count<Logs>($"SELECT COUNT(1) FROM ({sqlFiltered}) e");

            // Unlike the filtered count, this passes only a condition on event, so it ignores the
            // search, id lists and date filter.
            recordedTotal = DAL.Count<Logs>("event = 7");
            // Ordering, limit and offset are passed to DAL separately from the SQL text, so the
            // page is taken from the rows of the filtered query.
            return DAL.Array<ReportLogs>(sqlSelect, GetOrder(), limit, offset);
        }
    }
}

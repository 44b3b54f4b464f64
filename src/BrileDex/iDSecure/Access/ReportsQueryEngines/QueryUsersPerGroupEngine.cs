/*
 * Builds and runs a paged SQL report that pairs groups with their member users, where the report
 * type string decides which kind of group and which kind of user are joined. The constructor
 * stores the paging, ordering and search input and turns the type into two numeric kind ids.
 * GetReport then builds the select and from clauses, adds group-id and text filters, runs two
 * counts and fetches one page through DAL.Array. GetCurrentDate supplies the engine-specific "now"
 * expression for the expiry column. GetReport rewrites the order and searchValue fields, so each
 * instance is meant for a single GetReport call.
 */
using BrileDex.iDSecure.db;
using System;
using System.Linq;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryUsersPerGroupEngine
    {
        string type;
        int offset;
        int limit;
        string ordercol;
        string orderdir;
        string order;
        string searchValue;
        ReportParameters parameters;

        /// <summary>
        /// Both kind ids stay -1 when the type matches none of the five known strings, and -1 then
        /// goes into the WHERE clause as is.
        /// </summary>
        int groupIdType = -1;
        int userIdType = -1;

        public QueryUsersPerGroupEngine(string type, int offset, int limit,
            string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;

            this.parameters = parameters;

            // Maps the report type to (group kind, user kind); for example "visitor_per_company"
            // gives groupIdType 2 and userIdType 1, and "user_per_dept" gives 0 and 0.
            if (this.type == "user_per_dept")
            {
                groupIdType = 0;
                userIdType = 0;
            }
            else if (this.type == "user_per_group")
            {
                groupIdType = 1;
                userIdType = 0;
            }
            else if (this.type == "user_per_company")
            {
                groupIdType = 2;
                userIdType = 0;
            }
            else if (this.type == "visitor_per_company")
            {
                groupIdType = 2;
                userIdType = 1;
            }
            else if (this.type == "user_per_visitors_group")
            {
                groupIdType = 3;
                userIdType = 1;
            }
        }

        /// <summary>
        /// Returns the SQL expression for the current time on the active engine; any engine that is
        /// neither MySQL nor SQLite gets GETDATE().
        /// </summary>
        private string GetCurrentDate()
        {
            if (iDSecure.db.DAL.IsMySql) return " NOW() ";
            else if (iDSecure.db.DAL.IsSQLite) return " DATETIME('NOW') ";
            else return " GETDATE() ";
        }

        public ReportUsersPerGroup[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            // The status and expired columns are computed in SQL, with the translated labels
            // placed inline as string literals, so the result rows already hold display text.
            string sql_select = @"SELECT g.Name AS group_name, u.Name As user_name, " +
                @"CASE WHEN u.inativo = 1 THEN '" + Core.Resources.Localization.Translate("Inactive") + "' ELSE '" + Core.Resources.Localization.Translate("Active") + "' END AS status, " +
                @"CASE WHEN u.datelimit < " + GetCurrentDate() + @" THEN '" + Core.Resources.Localization.Translate("isExpired") + "' ELSE '" + Core.Resources.Localization.Translate("NotExpired") + "' END as expired ";

            // Because the WHERE clause tests u.idType and u.deleted, a group with no matching user
            // yields no row even though the joins are outer joins.
            string sql_from = @" FROM Groups g LEFT OUTER JOIN " +
                @" UserGroups ug ON ug.idGroup = g.id " +
                @" LEFT OUTER JOIN Users u " +
                @" ON u.id = ug.idUser" +
                @" WHERE g.idType=" + groupIdType.ToString() + " AND u.idType=" + userIdType.ToString() + " AND u.deleted = 0";
            
            // Copied before the group and search filters are added, so recordedTotal counts every
            // pair of the chosen kinds regardless of those filters.
            string sql_from_total = sql_from;

            if (parameters.groups != null && parameters.groups.Length > 0)
            {
                sql_from += " AND (";
                for (int i = 0; i < parameters.groups.Length; i++)
                {
                    sql_from += String.Format("g.id = {0} OR ", parameters.groups[i]);
                }
                // Drops the trailing " OR " (4 characters) and closes the parenthesis; groups [3,
                // 7] give " AND (g.id = 3 OR g.id = 7)".
                sql_from = sql_from.Substring(0, sql_from.Length - 4) + ")";
            }

            if (!String.IsNullOrEmpty(this.searchValue))
            {
                // Lower-cases the term and doubles single quotes, and on MySQL also doubles
                // backslashes; "O'Neil" becomes "o''neil", which is matched anywhere in the group
                // or user name.
                searchValue = (DAL.IsMySql ? searchValue.Replace("\\", "\\\\") : searchValue).ToLower().Replace("'", "''");
                sql_from += String.Format(" AND " +
                    "(LOWER(g.Name) LIKE '%{0}%' " +
                    "OR LOWER(u.Name) LIKE '%{0}%')", searchValue);
            }

            // With no order column given, rows sort by group_name ascending and orderdir is
            // ignored; otherwise " desc" is appended only for exactly "desc".
            if (String.IsNullOrEmpty(this.order))
            {
                this.order = "group_name";
            }
            else if (this.orderdir == "desc")
            {
                this.order += " desc";
            }

            // Counts over the unfiltered from clause.
            recordedTotal = DAL.Count<ReportUsersPerGroup>("SELECT Count(1) " + sql_from_total);

            // Counts with the group and search filters applied.
            recordedFiltered = DAL.Count<ReportUsersPerGroup>("SELECT Count(1) " + sql_from);

            // DAL.Array receives the order, limit and offset separately and applies them to the
            // combined query to return one page.
            return DAL.Array<ReportUsersPerGroup>(sql_select + sql_from, this.order, this.limit, this.offset);
        }
    }
}

/*
 * Builds and runs the paged report of email access records as SQL text. Each record is joined to
 * its log, user, area, device, email rule and the user's groups. GetReport appends one
 * parenthesised condition per supplied filter (creation date range, user, group, area, device ids,
 * free text) and sanitises the sort column. It runs two distinct-id counts, the first without
 * filters and the second with them. It then fetches one page through DAL and lets each row fill
 * its own data.
 */
using System;
using System.Text.RegularExpressions;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    /// <summary>
    /// Classe responsável pela montagem da query do relatorio de acessos via email
    /// </summary>
    public class QueryEmailAccess
    {
        private string type;
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;
        private ReportParameters parameters;

        public QueryEmailAccess(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.type = type;

            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;

            this.parameters = parameters;
        }

        public ReportEmailAccess[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            string baseQuery =
              "SELECT distinct(ea.id), ea.dtCreation as creation_date, u.name as user_name, u.id as user_id," +
              " er.name as email_rule_name, a.name as area_name, " +
              " ea.dtIntegration as last_update_date, integrated as status_id, ea.errDescription as error, l.idCause as logCause, l.event as logEvent, d.name as device_name";

            string query =
              " from EmailAccess ea" +
              " LEFT OUTER JOIN Logs l ON l.id = ea.idLog" +
              " LEFT OUTER JOIN Users u ON l.idUser = u.id" +
              " LEFT OUTER JOIN Areas a ON l.idArea = a.id" +
              " LEFT OUTER JOIN Devices d ON l.idDevice = d.id" +
              " LEFT OUTER JOIN EmailRules er ON ea.idEmailRule = er.id" +
              " LEFT OUTER JOIN UserGroups ug ON ug.idUser = u.id" +
              " LEFT OUTER JOIN Groups g ON g.id = ug.idGroup";

            // Copy of the unfiltered FROM clause, taken before any WHERE text is appended; it
            // feeds the total count.
            string baseQuery2 = query;

            string whereQuery = " WHERE ";

            // Counts the conditions added; used only to decide whether a WHERE clause is appended
            // at all.
            int whereParameters = 0;

            if (parameters.start.HasValue && parameters.end.HasValue)
            {
                whereParameters++;

                whereQuery += "(";
                // Dates arrive as Unix timestamps and are formatted in the engine's date format.
                // BETWEEN includes both ends, while a lone start or end gives an open-ended range.
                whereQuery += "ea.dtCreation BETWEEN '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "' AND '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
                whereQuery += ") AND ";
            }
            else if (parameters.start.HasValue)
            {
                whereParameters++;

                whereQuery += "(";
                whereQuery += "ea.dtCreation >='" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
                whereQuery += ") AND ";
            }
            else if (parameters.end.HasValue)
            {
                whereParameters++;

                whereQuery += "(";
                whereQuery += "ea.dtCreation <='" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
                whereQuery += ") AND ";
            }

            if (parameters.users != null && parameters.users.Length > 0)
            {
                whereParameters++;

                whereQuery += "(";
                for (int i = 0; i < parameters.users.Length; i++)
                {
                    // Ids in one list are ORed together, and the trailing " OR " (4 characters) is
                    // cut afterwards. Users 5 and 9 give "(u.id = 5 OR u.id = 9) AND ".
                    whereQuery += string.Format("u.id = {0} OR ", parameters.users[i]);
                }

                whereQuery = whereQuery.Substring(0, whereQuery.Length - 4);
                whereQuery += ") AND ";
            }

            if (parameters.groups != null && parameters.groups.Length > 0)
            {
                whereParameters++;

                whereQuery += "(";
                for (int i = 0; i < parameters.groups.Length; i++)
                {
                    whereQuery += string.Format("g.id = {0} OR ", parameters.groups[i]);
                }

                whereQuery = whereQuery.Substring(0, whereQuery.Length - 4);
                whereQuery += ") AND ";
            }

            if (parameters.areas != null && parameters.areas.Length > 0)
            {
                whereParameters++;

                whereQuery += "(";
                for (int i = 0; i < parameters.areas.Length; i++)
                {
                    whereQuery += string.Format("a.id = {0} OR ", parameters.areas[i]);
                }

                whereQuery = whereQuery.Substring(0, whereQuery.Length - 4);
                whereQuery += ") AND ";
            }

            if (parameters.devices != null && parameters.devices.Length > 0)
            {
                whereParameters++;

                whereQuery += "(";
                for (int i = 0; i < parameters.devices.Length; i++)
                {
                    whereQuery += string.Format("d.id = {0} OR ", parameters.devices[i]);
                }

                whereQuery = whereQuery.Substring(0, whereQuery.Length - 4);
                whereQuery += ") AND ";
            }

            // The lowered search text is matched with LIKE against device, group, user, area and
            // email rule names. Single quotes are doubled, and on MySQL backslashes are doubled
            // too, so the text stays inside the string literal.
            if (!String.IsNullOrEmpty(searchValue))
            {
                whereParameters++;

                searchValue = searchValue.ToLower();
                string escapedSearch = searchValue;
                if (DAL.IsMySql)
                {
                    escapedSearch = escapedSearch.Replace("\\", "\\\\");
                }
                escapedSearch = escapedSearch.Replace("'", "''");
                whereQuery += string.Format("(LOWER(d.name) LIKE '%{0}%' OR LOWER(g.name) LIKE '%{0}%' OR LOWER(u.name) LIKE '%{0}%' OR LOWER(a.name) LIKE '%{0}%' OR LOWER(er.name) LIKE '%{0}%') AND ", escapedSearch);
            }

            if (whereParameters > 0)
            {
                // Cuts the final "AND " (4 characters) and leaves a trailing space, so "WHERE
                // (a.id = 3) AND " becomes "WHERE (a.id = 3) ".
                whereQuery = whereQuery.Substring(0, whereQuery.Length - 4);

                query += whereQuery;
            }


            if (String.IsNullOrEmpty(order))
            {
                order = "creation_date";
            }

            // The sort column must consist only of letters, digits, underscores or dots; anything
            // else falls back to creation_date.
            if (!Regex.IsMatch(order, "^[A-Za-z0-9_.]+$"))
            {
                order = "creation_date";
            }

            // The client column "status" maps to the status_id alias in the select list.
            if (order == "status")
            {
                order = "status_id";
            }
            if (orderdir == "desc")
            {
                order += " desc";
            }

            // Both counts wrap SELECT distinct(ea.id) in a subquery, so an access joined to
            // several groups is counted once.
            recordedTotal = DAL.Count<ReportUsersPerGroup>("SELECT Count(1) FROM (SELECT distinct(ea.id)" + baseQuery2 + ") AS T");
            recordedFiltered = DAL.Count<ReportUsersPerGroup>("SELECT Count(1) FROM (SELECT distinct(ea.id)" + query + ") AS T");

            // The full select list is combined with the filtered FROM/WHERE text; DAL applies the
            // order, limit and offset.
            ReportEmailAccess[] returnList = DAL.Array<ReportEmailAccess>(baseQuery + query, order, limit, offset);

            // Each row derives its remaining display fields after loading.
            for (int i = 0; i < returnList.Length; i++)
            {
                returnList[i].FillData();
            }

            return returnList;
        }
    }
}

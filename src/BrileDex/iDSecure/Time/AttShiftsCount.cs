/*
 * Builds and runs a per-user report counting how many attendance shift rows in a date range have
 * each measure set, reading its filters from the current web request's query string. GetSQLResults
 * assembles the grouped SELECT and, through its ref parameters, hands back a matching count
 * statement. Search runs the SELECT with paging and copies each row into an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using System.Data;
using System.Web;
using System.ServiceModel.Web;

using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time
{
    public class AttShiftsCount : IListResult<AttShiftsCount>
    {
        public string userName;
        /// <summary>
        /// Each counter is the number of the user's shifts in range whose column of the same name
        /// is nonzero, not a sum of the values.
        /// </summary>
        public int workDay;
        public int late;
        public int early;
        public int absent;
        public int overtime;
        public int attTime;

        protected bool user;

        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
        {
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            long idGroup = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"], 0);
            // Missing dates default to the span from one month ago up to now.
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

            // Moving the end forward one day and comparing with < keeps the whole final day: a
            // final date D yields a.date < D+1, so rows on D pass.
            finalDate = finalDate.AddDays(1);
            headers = new string[] { Localization.Translate("name"), 
                        Localization.Translate("workDay"), Localization.Translate("late"), Localization.Translate("early"), Localization.Translate("absent"), Localization.Translate("overtime"), Localization.Translate("attTime") };

            string sqlValue = @"SELECT 
    u.name userName,
    SUM(CASE a.workDay WHEN 0 THEN 0 ELSE 1 END) workDay, 
    SUM(CASE a.late WHEN 0 THEN 0 ELSE 1 END) late, 
    SUM(CASE a.early WHEN 0 THEN 0 ELSE 1 END) early, 
    SUM(CASE a.absent WHEN 0 THEN 0 ELSE 1 END) absent, 
    SUM(CASE a.overtime WHEN 0 THEN 0 ELSE 1 END) overtime, 
    SUM(CASE a.attTime WHEN 0 THEN 0 ELSE 1 END) attTime
FROM AttShifts a
LEFT JOIN Users u ON u.id=a.idUser";

            where = "";
            value = null;

            // A user id wins over a group id; with neither, only the date and timetable filters
            // apply.
            if (idUser > 0)
            {
                where += " a.idUser=" + idUser.ToString() + " AND ";
            }
            else if (idGroup > 0)
            {
                where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup.ToString() + ") AND ";
            }
            else
            {
                where = where ?? "";
            }

            where += string.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", initialDate, finalDate);

            where += " AND a.idTimeTable>0";

            sqlValue += "\r\nWHERE " + where;

            // After this, where is replaced by a count of distinct users over the same filter,
            // which callers receive through the ref parameter.
            sqlValue += "\r\nGROUP BY a.idUser";

            where = "SELECT count(distinct a.idUser)\r\nFROM AttShifts a \r\nLEFT JOIN Users u ON u.id=a.idUser \r\nWHERE " + where;

            // The caller's order text is appended after GROUP BY only when it has no quote or
            // backslash and holds just word characters, spaces, dots and commas, e.g. "userName
            // desc" passes while "late-1" does not.
            if (!String.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                sqlValue += " ORDER BY " + order;
            }

            return sqlValue;
        }

        public AttShiftsCount[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator=1)
        {
            string[] headers;
            string sqlValue = GetSQLResults("html", order, out headers, ref where, ref value);

            // searchTotal gets a count of distinct users with no WHERE clause, while where keeps
            // the filtered count from GetSQLResults.
            searchTotal = "SELECT count(distinct a.idUser) \r\nFROM AttShifts a \r\nLEFT JOIN Users u ON u.id=a.idUser ";

            // value was set to null by GetSQLResults and is passed on as null.
            DataTable tb = DAL.Select(limit, offset, sqlValue, value);
            List<AttShiftsCount> l = new List<AttShiftsCount>();
            for (int i = 0; i < tb.Rows.Count; i++)
            {
                l.Add(new AttShiftsCount()
                {
                    workDay = Util.GetInt(tb.Rows[i]["workDay"], 0),
                    late = Util.GetInt(tb.Rows[i]["late"], 0),
                    early = Util.GetInt(tb.Rows[i]["early"], 0),
                    absent = Util.GetInt(tb.Rows[i]["absent"], 0),
                    overtime = Util.GetInt(tb.Rows[i]["overtime"], 0),
                    attTime = Util.GetInt(tb.Rows[i]["attTime"], 0),
                    userName = Util.GetString(tb.Rows[i]["userName"])
                });
            }

            return l.ToArray();
        }
    }
}

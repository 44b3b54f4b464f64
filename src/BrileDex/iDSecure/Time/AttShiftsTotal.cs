/*
 * Sums each user's attendance shift figures over a date range and turns the result rows into
 * objects. GetSQLResults reads idUser, idGroup, initialDate and finalDate from the current web
 * request's query string. It builds a grouped SELECT over AttShifts joined to Users and hands
 * back, through the where parameter, a matching distinct-user count query. Search calls it, runs
 * the query through DAL.Select with limit and offset, and maps each row with zero defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;
using System.Data;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Time
{
    public class AttShiftsTotal : IListResult<AttShiftsTotal>
    {
        public string userName;
        public double workDay;
        public int late;
        public int early;
        public int absent;
        public int overtime;
        public int attTime;

        public static string GetSQLResults(string format, string order, out String[] headers, ref String where, ref String value)
        {
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            long idGroup = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"], 0);

            // A missing or unreadable initialDate falls back to one month before now, and
            // finalDate falls back to now.
            DateTime inicial = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime final = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
            // The filter below uses a strict "<" on this value, so moving it to the next day keeps
            // rows dated on the chosen final day.
            final = final.AddDays(1);

            // The header order matches the column order of the SELECT below: name, workDay, late,
            // early, absent, overtime, attTime.
            headers = new string[] { Localization.Translate("name"), Localization.Translate("workDay"), 
                                             Localization.Translate("late"), Localization.Translate("early"), 
                                             Localization.Translate("absent"), Localization.Translate("overtime"), Localization.Translate("attTime")};

            string query = @"SELECT 
    u.name userName, 
    SUM(a.workDay) workDay, 
    SUM(a.late) late, 
    SUM(a.early) early, 
    SUM(a.absent) absent, 
    SUM(a.overtime) overtime, 
    SUM(a.attTime) attTime
FROM AttShifts a
LEFT JOIN Users u ON u.id=a.idUser";

            where = "";
            value = null;

            // A user id takes precedence over a group id. With neither set, only the date range
            // filters the rows.
            if (idUser > 0)
            {
                where += " a.idUser=" + idUser + " AND ";
            }
            else if (idGroup > 0)
            {
                where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup + ") AND ";
            }
            else
            {
                where = where ?? "";
            }

            where += String.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", inicial, final);
            query += "\r\nWHERE " + where;

            // Sums are per user, so each result row is one user's total over the range.
            query += "\r\nGROUP BY a.idUser";

            where = @"SELECT count(distinct a.idUser)
FROM AttShifts a 
LEFT JOIN Users u ON u.id=a.idUser 
WHERE " + where;

            // An order string is appended only if it holds word characters, whitespace, dots and
            // commas. For example "workDay desc" is used, while "name;" is dropped and leaves the
            // rows unordered.
            if (!String.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && System.Text.RegularExpressions.Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                query += " ORDER BY " + order;
            }

            return query;
        }

        
        public AttShiftsTotal[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, Int64 idOperator = 1)
        {
            String[] headers;
            // GetSQLResults overwrites where with the count query and sets value to null, so the
            // caller's incoming filter text is not used here.
            String query = GetSQLResults("html", order, out headers, ref where, ref value);
            DataTable table = DAL.Select(limit, offset, query, value);
            searchTotal = @"SELECT count(distinct a.idUser)
FROM AttShifts a 
LEFT JOIN Users u ON u.id=a.idUser ";
            List<AttShiftsTotal> results = new List<AttShiftsTotal>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // workDay is read as a double and the other figures as ints. Each uses 0 as its
                // fallback, and userName uses null.
                results.Add(new AttShiftsTotal() { 
                    workDay=Util.GetDouble(table.Rows[i]["workDay"],0), 
                    late=Util.GetInt(table.Rows[i]["late"],0), 
                    early=Util.GetInt(table.Rows[i]["early"],0),
                    absent=Util.GetInt(table.Rows[i]["absent"],0),
                    overtime=Util.GetInt(table.Rows[i]["overtime"],0),
                    attTime=Util.GetInt(table.Rows[i]["attTime"],0),
                    userName = Util.GetString(table.Rows[i]["userName"],null)
                });
            }


            return results.ToArray();
        }
    }
}

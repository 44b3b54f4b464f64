/*
 * Produces per-user attendance totals over a date range from the AttDays table, both as list
 * objects and as a rendered report. GetSQLResults reads user, group and date filters from the
 * current web request and builds a query that groups AttDays rows by user, with the user's name
 * and group joined in. It also replaces the ref where argument with a matching distinct-user count
 * query. Search runs that query one page at a time and copies each row into an AttDaysTotalList.
 * GetReport takes a DataTable with the same columns and writes a section per department, then one
 * total line per user.
 */
using System;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time {
    public class AttDaysTotalList : IListResult<AttDaysTotalList> {
        #region Properties
        public long idUser;
        public string userName;
        public string groupName;
        /// <summary>
        /// days, workDay and fault are day counts read from the query's Dias, WorkDay and Falta
        /// columns. The *Total fields below hold summed seconds read as int.
        /// </summary>
        public int days;
        public int workDay;
        public int fault;
        public int lateTotal;
        public int earlyTotal;
        public int absentTotal;
        public int overtimeTotal;
        public int attTimeTotal;
        #endregion
        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
        {
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            long idGroup = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"], 0);

            // Without query parameters the range runs from one month before now up to now.
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
            // The SQL bound is exclusive and carries no time of day, so a day is added to keep
            // rows dated on finalDate.
            finalDate = finalDate.AddDays(1);

            headers = new string[] { 
                                    Localization.Translate("id"),
                                    Localization.Translate("DepartmentId"),
                                    Localization.Translate("user"),
                                    Localization.Translate("Department"),
                                    Localization.Translate("TotalOfDays"),
                                    Localization.Translate("WorkDays"),
                                    Localization.Translate("AbsentDays"),
                                    Localization.Translate("late"),
                                    Localization.Translate("early"),
                                    Localization.Translate("absent"),
                                    Localization.Translate("overtime"),
                                    Localization.Translate("attTime")
                                        };

            // Dias counts every AttDays row in range. WorkDay counts days with a nonzero
            // absent-plus-attended sum, and Falta counts days with any absent seconds. A day with
            // 0 attended and 3600 absent seconds therefore counts in all three, while a day with
            // both at 0 counts only in Dias. The user subquery is grouped by idUser, so it yields
            // one row per user and joining it does not multiply the AttDays rows.
            string sql = @"SELECT 
    usr.idUser,
    usr.idGroup,
    usr.userName,
    usr.groupName,
    COUNT(1) Dias,
    SUM(CASE (a.absentSeconds+a.attTimeSeconds) WHEN 0 THEN 0 ELSE 1 END) WorkDay,
    SUM(CASE a.absentSeconds WHEN 0 THEN 0 ELSE 1 END) Falta,
    SUM(a.lateSeconds) lateTotal, 
    SUM(a.earlySeconds) earlyTotal, 
    SUM(a.absentSeconds) absentTotal, 
    SUM(a.overtimeSeconds) overtimeTotal,
    SUM(a.attTimeSeconds) attTimeTotal
FROM AttDays a
LEFT JOIN (
	SELECT u.id idUser, ug.idGroup,u.name userName, g.name groupName
    FROM Users u 
	LEFT JOIN UserGroups ug ON ug.idUser=u.id
	LEFT JOIN Groups g ON ug.idGroup=g.id
	GROUP BY idUser) usr ON usr.idUser=a.idUser ";

            where = "";
            value = null;

            // idUser takes precedence over idGroup. With neither set, all users in the date range
            // are totalled.
            if (idUser > 0)
            {
                where += String.Concat(" a.idUser=", idUser.ToString(), " AND ");
            }
            else if (idGroup > 0)
            {
                where += String.Concat(" a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=", idGroup.ToString(), ") AND ");
            }
            else
            {
                if (where == null) where = "";
            }

            where += String.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", initialDate, finalDate);

            sql += "\r\nWHERE " + where;

            // Grouping by user gives one result row per user. The count query built next counts
            // distinct a.idUser under the same condition, so its total matches the number of
            // result rows.
            sql += "\r\nGROUP BY a.idUser";

            where = "SELECT count(DISTINCT a.idUser)" +
                "\r\nFROM AttDays a " +
                    "\r\nLEFT JOIN Users u ON u.id=a.idUser " +
                    "\r\nWHERE " + where;

            // ORDER BY is added only when every comma-separated term passes IsOrderClause;
            // otherwise the rows are returned unordered.
            if (!string.IsNullOrEmpty(order) && IsOrderClause(order))
            {
                sql += " ORDER BY " + order;
            }
            return sql;
        }
        /// <summary>
        /// Each term must be an optionally backticked column, optionally prefixed by a table alias,
        /// with an optional ASC or DESC. "usr.userName ASC, lateTotal" passes. "SUM(a.lateSeconds)"
        /// fails, and so does an empty term from a trailing comma, because the regex needs at least
        /// one name character.
        /// </summary>
        private static bool IsOrderClause(string order)
        {
            foreach (string term in order.Split(','))
            {
                if (!Regex.IsMatch(term, @"^\s*`?[A-Za-z0-9_]+`?(\.`?[A-Za-z0-9_]+`?)?(\s+(ASC|DESC))?\s*$", RegexOptions.IgnoreCase))
                    return false;
            }
            return true;
        }
        public AttDaysTotalList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string[] headers;
            string sql = GetSQLResults("html", order, out headers, ref where, ref value);
            searchTotal = "SELECT count(DISTINCT a.idUser) " +
                                    "\r\nFROM AttDays a " +
                                    "\r\nLEFT JOIN Users u ON u.id=a.idUser ";
            DataTable tb = DAL.Select(limit, offset, sql, value);

            List<AttDaysTotalList> list = new List<AttDaysTotalList>();
            for (int i = 0; i < tb.Rows.Count; i++)
            {
                // Each column is read by the alias given in the query text, with 0 or null as the
                // fallback value.
                AttDaysTotalList o = new AttDaysTotalList { 
                	idUser = Util.GetLong(tb.Rows[i]["idUser"],0),
				userName = Util.GetString(tb.Rows[i]["userName"],null),
				groupName = Util.GetString(tb.Rows[i]["groupName"],null),
				days = Util.GetInt(tb.Rows[i]["Dias"],0),
				workDay = Util.GetInt(tb.Rows[i]["WorkDay"],0),
				fault = Util.GetInt(tb.Rows[i]["Falta"],0),
				lateTotal = Util.GetInt(tb.Rows[i]["lateTotal"],0),
				earlyTotal = Util.GetInt(tb.Rows[i]["earlyTotal"],0),
				absentTotal = Util.GetInt(tb.Rows[i]["absentTotal"],0),
				overtimeTotal = Util.GetInt(tb.Rows[i]["overtimeTotal"],0),
				attTimeTotal = Util.GetInt(tb.Rows[i]["attTimeTotal"],0)
				};
                
                list.Add(o);
            }

            return list.ToArray();
        }
        /// <summary>
        /// tb must carry the raw query columns, including idGroup, which the list objects do not
        /// keep. The department headers come out right only if rows sharing a group are adjacent.
        /// </summary>
        public static byte[] GetReport(DataTable tb, string cOperator)
        {

            ReportTotalUser report = new ReportTotalUser();
            long gId = 0;

            // Unlike the query, finalDate is not moved a day ahead here, so the title shows the
            // range exactly as requested.
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

            //Caminho da imagem principal
            string logoPath = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);

            string baseFolder = ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr);

            // logoPath stays on the TraducaoCNPJ value only when EmployerDocumentType is 1; any
            // other type switches it to TraducaoCPF.
            if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
            {
                logoPath = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF);
            }

            report.RenderTitle(initialDate, finalDate, ConfigNamesValues.Get<string>(NameValues.EmployerName), logoPath, baseFolder, ConfigNamesValues.Get<string>(NameValues.EmployerAddress));

            foreach (DataRow dr in tb.Rows)
            {
                long rowGroupId = Util.GetLong(dr["idGroup"], 0);
                // A new department header starts whenever idGroup differs from the previous row's.
                // Because gId starts at 0, leading rows without a group get no header.
                if (gId != rowGroupId)
                {
                    gId = rowGroupId;
                    report.NewDepartament(Util.GetString(dr["groupName"], null));
                }

                report.AddUserTotal(Util.GetLong(dr["idUser"], 0),
                    Util.GetString(dr["userName"], null),
                    Util.GetInt(dr["Dias"], 0),
                    Util.GetInt(dr["WorkDay"], 0),
                    Util.GetInt(dr["Falta"], 0),
                    Util.GetInt(dr["lateTotal"], 0),
                    Util.GetInt(dr["earlyTotal"], 0),
                    Util.GetInt(dr["overtimeTotal"], 0),
                    Util.GetInt(dr["absentTotal"], 0),
                    Util.GetInt(dr["attTimeTotal"], 0));
            }
            // The report's End call produces the returned bytes, and it is given the operator name
            // and the row count.
            return report.End(cOperator, tb.Rows.Count, null, "");
        }
    }   
}

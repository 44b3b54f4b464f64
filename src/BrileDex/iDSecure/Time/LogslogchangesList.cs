/*
 * Lists punch records alongside their edits for a user or group over a date range, and renders
 * such data as a per-user daily report. GetSQLResults reads filters from the request query string
 * and builds one UNION ALL of four sources, returning the row SELECT and, through sqlCount, a row
 * count over the same union. Search runs it with paging, maps each row, and hands the count
 * statement back through where and searchTotal. GetReport takes an already loaded table and walks
 * it row by row, starting a new section when the user changes and emitting one line of times per
 * calendar day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.ServiceModel.Web;
using System.ServiceModel;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure.Time
{
    public class LogsLogChangesList : IListResult<LogsLogChangesList>
    {
        public long id;
        /// <summary>
        /// Marks which union branch produced the row, 'tab1' to 'tab4'.
        /// </summary>
        public string tabela;
        public DateTime time;
        public long idUser;
        public string name;
        /// <summary>
        /// For edited punches dtfrom is the original log time and dtto the edit time; in the other
        /// branches both are null.
        /// </summary>
        public DateTime? dtfrom;
        public DateTime? dtto;
        public string reason;
        public string regtype;
        public long? iddevice;
        public long? eventtype;
        public bool? isDeleted;
        public bool? isModify;
        public DateTime? timeChange;
        public string logTypeName;

        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value, ref string sqlCount)
        {
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            long idGroup = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"], 0);
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
            // When false, edit rows flagged isDeleted are left out.
            bool showdeleted = Util.GetBool(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["showdeleted"]);
            headers = new string[] { Localization.Translate("id"), Localization.Translate("RegType"), Localization.Translate("DateTime"), Localization.Translate("UserId"), Localization.Translate("name"), 
                        Localization.Translate("dtFrom"), Localization.Translate("dtTo"), Localization.Translate("Reason"), Localization.Translate("Equipment"), Localization.Translate("EventType"), Localization.Translate("LogTypeName") };

            where = "";
            string where1 = "";
            string where2 = "";

            if (idUser > 0)
            {
                where1 = " and a.idUser = " + idUser.ToString();
                where2 = " and b.idUser = " + idUser.ToString();
            }

            // A group filter is assigned after the user filter and replaces it, so with both set
            // only the group applies.
            if (idGroup > 0)
            {
                where1 = " and a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup.ToString() + ") ";
                where2 = " and b.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup.ToString() + ") ";
            }

            // The end bound is finalDate plus one day compared with <, so the whole final day is
            // included.
            string datahora1 = string.Format(" and a.time >= '{0:yyyy-MM-dd}' AND a.time < '{1:yyyy-MM-dd}' ", initialDate, finalDate.AddDays(1));
            // Same range on b.time, used by the branch that dates rows by the edit instead of the
            // punch.
            string datahora2 = string.Format(" and b.time >= '{0:yyyy-MM-dd}' AND b.time < '{1:yyyy-MM-dd}' ", initialDate, finalDate.AddDays(1));

            string deleted1 = " and b.isDeleted = 0 ";
            if (showdeleted)
            {
                deleted1 = "";
            }

           // Branches: tab1 takes punches in logs with no edit; tab2 takes punches that have an
           // edit, timed by the edit; tab3 takes edits with idlog = 0 for one user; tab4 takes
           // edits tied to a group and repeats them for each member. Branches tab3 and tab4 alias
           // logchanges as a, so the deleted filter is rewritten from b. to a., and tab4 applies
           // the user or group filter through where2 on the usergroups join.
           string from =
@"
from (

select a.id, 'tab1' tabela, a.time, a.iduser, u.name, null dtfrom, null dtto, null reason, a.iddevice, a.event eventtype 
, a.idLogTypeAtDevice, (select lt.name from LogTypes lt inner join DeviceLogTypes dlt on dlt.idLogType = lt.id and lt.idAtDevice = a.idLogTypeAtDevice and dlt.idDevice = a.idDevice) as logTypeName
, 0 as isDeleted, 0 as isModify
from logs a 
inner join users u on u.id = a.iduser
where a.id not in (select b.idlog from logchanges b) " + where1 + datahora1 + @"

union all

select a.id, 'tab2' tabela, b.time, a.iduser, u.name, a.time dtfrom, b.time dtto, b.reason, a.iddevice, a.event eventtype 
, a.idLogTypeAtDevice, (select lt.name from LogTypes lt where lt.id = b.idLogType) as logTypeName
, b.isDeleted as isDeleted, b.isModify as isModify
from logs a 
inner join logchanges b on b.idLog = a.id " + deleted1 + @"
inner join users u on u.id = a.iduser
where 1=1 " + where1 + datahora2 + @"

union all

select a.id, 'tab3' tabela, a.time, a.iduser, u.name, null dtfrom, null dtto, reason, null iddevice, null eventtype 
, null idLogTypeAtDevice, (select lt.name from LogTypes lt where lt.id = a.idLogType) as logTypeName
, a.isDeleted as isDeleted, a.isModify as isModify
from logchanges a 
inner join users u on u.id = a.iduser
where a.idlog = 0 " + where1 + datahora1 + deleted1.Replace("b.", "a.") + @"

union all

select a.id, 'tab4' tabela, a.time, b.iduser, u.name, null dtfrom, null dtto, reason, null iddevice, null eventtype 
, null idLogTypeAtDevice, (select lt.name from LogTypes lt where lt.id = a.idLogType) as logTypeName
, a.isDeleted as isDeleted, a.isModify as isModify
from logchanges a 
inner join usergroups b on b.idgroup = a.idgroup " + where2 + @" 
inner join users u on u.id = b.iduser
where 1 = 1 " + datahora1 + deleted1.Replace("b.", "a.") + @"
) e
";

            string sqlValue = "SELECT id, tabela, time, iduser, name, dtfrom, dtto, reason, iddevice, eventtype, idLogTypeAtDevice, logTypeName, isDeleted, isModify " + from;
            // sqlCount shares the FROM text, so it counts the same rows the SELECT returns.
            sqlCount = "SELECT count(1) " + from;

            // Order text passes the same character check; an order naming time is qualified, so
            // "time desc" becomes "e.time desc", and a bare " desc" becomes " e.time desc".
            // Anything rejected falls back to newest first, then by name.
            if (!String.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                if (order.Contains("time"))
                {
                    order = order.Replace("time", "e.time");
                }
                else if (order == " desc")
                {
                    order = " e.time desc";
                }
                sqlValue += " ORDER BY " + order;
            }
            else
            {
                sqlValue += " ORDER BY e.time desc, e.name";
            }

            return sqlValue;
        }

        public LogsLogChangesList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator=1)
        {
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

            finalDate = finalDate.AddDays(1);

            string[] headers;
            string count = "";
            string sqlValue = GetSQLResults("html", order, out headers, ref where, ref value, ref count);

            DataTable tb = DAL.Select(limit, offset, sqlValue, value);
            List<LogsLogChangesList> l = new List<LogsLogChangesList>();
            for (int i = 0; i < tb.Rows.Count; i++)
            {
                // dtfrom and dtto are null in most branches; DBNull or empty text leaves the field
                // null, and anything else must read exactly as yyyy-MM-dd HH:mm:ss or ParseExact
                // throws.
                object test = tb.Rows[i]["dtfrom"];
                DateTime? dtFrom = null;
                if (test != null && test != "" && test.ToString() != "")
                {
                    dtFrom = DateTime.ParseExact(test.ToString(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                object test2 = tb.Rows[i]["dtto"];
                DateTime? dtTo = null;
                if (test2 != null && test2 != "" && test2.ToString() != "")
                {
                    dtTo = DateTime.ParseExact(test2.ToString(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }

                // time is cast directly, so the column must arrive as a DateTime; nullable columns
                // are checked with IsNull before conversion.
                l.Add(new LogsLogChangesList()
                {
                    id = Util.GetLong(tb.Rows[i]["id"], 0),
                    tabela = Util.GetString(tb.Rows[i]["tabela"]),
                    time = (DateTime)tb.Rows[i]["time"],
                    idUser = Util.GetLong(tb.Rows[i]["idUser"], 0),
                    name = Util.GetString(tb.Rows[i]["name"]),
                    dtfrom = dtFrom,
                    dtto = dtTo,
                    reason = tb.Rows[i].IsNull("reason") ? null : Util.GetString(tb.Rows[i]["reason"]),
                    iddevice = tb.Rows[i].IsNull("iddevice") ? (long?)null : (long?)tb.Rows[i]["iddevice"],
                    eventtype = tb.Rows[i].IsNull("eventtype") ? (long?)null : (long?)tb.Rows[i]["eventtype"],
                    logTypeName = tb.Rows[i].IsNull("logTypeName") ? null : Util.GetString(tb.Rows[i]["logTypeName"]),
                    isDeleted = tb.Rows[i].IsNull("isDeleted") ? (bool?)null : Util.GetBool(tb.Rows[i]["isDeleted"]),
                    isModify = tb.Rows[i].IsNull("isModify") ? (bool?)null : Util.GetBool(tb.Rows[i]["isModify"])
                });
            }

            where = count;
            // where and searchTotal both carry the union count statement back to the caller.
            searchTotal = count;

            return l.ToArray();
        }

        #region Report

        /// <summary>
        /// Expects rows grouped by idUser with each user's rows in time order; a user that
        /// reappears later starts another section, and a day split by other dates is emitted as
        /// separate lines. An empty table adds no user data and calls End with a count of 0.
        /// </summary>
        public static byte[] GetReport(DataTable tb, string cOperator)
        {
            ReportDaily r = new ReportDaily();

            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

            // The document label is the TraducaoCNPJ text unless EmployerDocumentType is not 1, in
            // which case TraducaoCPF is used.
            string logo = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
            if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1) logo = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF);
            r.RenderTitle(initialDate, finalDate, ConfigNamesValues.Get<string>(NameValues.EmployerName), logo, ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr), ConfigNamesValues.Get<string>(NameValues.EmployerAddress));


            // idUser, time and lastDate carry state across rows: the current user, that day's
            // formatted times, and the date being gathered; MinValue means nothing is pending.
            long idUser = 0;
            List<string> time = new List<string>();
            DateTime lastDate = DateTime.MinValue;


            for (int i = 0; i < tb.Rows.Count; i++)
            {
                DataRow r1 = tb.Rows[i];

                DateTime time2 = (DateTime)r1["time"];

                if (idUser != (long)r1["idUser"])
                {
                    // Flushes the previous user's last day before starting the new section.
                    if (lastDate != DateTime.MinValue)
                    {
                        r.AddUserData(lastDate, time.ToArray());
                    }

                    idUser = (long)r1["idUser"];

                    // The view sorts the user's rows newest first, so viev[0] gives that user's
                    // latest time, passed with the current row's time as the section's span.
                    DataView viev = new DataView(tb);
                    viev.RowFilter = "idUser=" + idUser;
                    viev.Sort = "time DESC";
                    string logoA = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
                    if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1) logoA = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF);
                    r.NewUserReport(idUser,
                        Util.GetString(r1["name"]), "", "",
                        (DateTime)r1["time"],
                        (DateTime)viev[0]["time"], ConfigNamesValues.Get<string>(NameValues.EmployerName), logoA, ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr), ConfigNamesValues.Get<string>(NameValues.EmployerAddress));

                    // Resetting lastDate to this row's time makes the check below add it as the
                    // first time of the day.
                    time.Clear();
                    lastDate = time2;
                }

                if (lastDate.Date == time2.Date)
                {
                    // Each time is kept as hours and minutes with a trailing space, e.g. "08:05 "
                    // for 8:05:30.
                    time.Add(time2.ToString("HH:mm "));
                }
                else
                {
                    // A new date closes the previous day and starts a new list with this row.
                    r.AddUserData(lastDate, time.ToArray());

                    time.Clear();
                    time.Add(time2.ToString("HH:mm "));

                    lastDate = time2;
                }
            }

            // The last day of the last user is still pending after the loop.
            if (lastDate != DateTime.MinValue)
            {
                r.AddUserData(lastDate, time.ToArray());
            }

            return r.End(cOperator, tb.Rows.Count);
        }

        #endregion
    }
}

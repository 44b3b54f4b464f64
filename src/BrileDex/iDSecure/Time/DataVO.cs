/*
 * Builds the SQL for three attendance listings (per-day summaries, detailed punch logs and per-day
 * punch times), runs them for paged web searches and turns the result tables into report bytes,
 * plus a fourth search over punch logs with their change records. Each GetSQLResults reads idUser,
 * idGroup, initialDate and finalDate from the current web request's query string, so it only works
 * inside a WCF web call. Search calls GetSQLResults, passes the SQL to DAL.Select with limit and
 * offset, and maps each row into the class's own fields. The same ref where parameter goes in
 * empty and comes back holding a filtered count query. GetReport takes a DataTable whose rows must
 * already be grouped by user and feeds them to a report object, which renders the bytes in End.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Time
{
   /// <summary>
   /// One row per user and day from AttDays: the up-to-two in/out pairs, the second totals, and the
   /// names of any exceptions attached to that day.
   /// </summary>
   [DataContract]
   public class AttDaysList : IListResult<AttDaysList>
   {
      [DataMember]
      public long idUser;
      [DataMember]
      public string userName;
      [DataMember]
      public string groupName;
      [DataMember]
      public DateTime date;
      [DataMember]
      public DateTime? dt1Begin;
      [DataMember]
      public DateTime? dt1End;
      [DataMember]
      public DateTime? dt2Begin;
      [DataMember]
      public DateTime? dt2End;
      /// <summary>
      /// Integer second counts for the day, read from the AttDays columns of the same names through
      /// Util.GetInt.
      /// </summary>
      [DataMember]
      public int lateSeconds;
      [DataMember]
      public int earlySeconds;
      [DataMember]
      public int absentSeconds;
      [DataMember]
      public int overtimeSeconds;
      [DataMember]
      public int attTimeSeconds;
      [DataMember]
      public string exceptions;
      [DataMember]
      public int exceptionSeconds;

      /// <summary>
      /// A non-empty type argument overrides the request's type parameter; only "attdaysperweek"
      /// changes the date range. The format argument does not affect the result. On return, headers
      /// holds one translated label for each selected column, in the same order; value is null;
      /// where holds a count query that uses the same filter as the main SQL.
      /// </summary>
      public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value, string type)
      {
         // A user id above zero filters by that user and takes precedence over idGroup. A group id
         // is used only when no user id is given.
         long idUser = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idUser"]);
         long idGroup = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"]);

         // Without initialDate the range starts one month before now, and without finalDate it
         // ends now.
         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

         // The end bound is compared with a strict "<", so moving it one day forward keeps every
         // record of the final day. A finalDate of day D becomes D+1.
         dtEnd = dtEnd.AddDays(1);

         string tipo1 = System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["type"];
         if (!string.IsNullOrEmpty(type))
         {
            tipo1 = type;
         }
         // Snaps the start back to that week's Monday and makes the range exactly seven days. A
         // Wednesday (DayOfWeek 3) moves back 3-1=2 days. A Sunday (DayOfWeek 0) moves back 6
         // days, to the Monday before it, because Sunday is treated as the last day of the week.
         // In both cases the exclusive end becomes the following Monday.
         if (tipo1 == "attdaysperweek")
         {
            var dayOfWeek = (int)dtBegin.DayOfWeek;

            if (dayOfWeek == 0)
            {
               dtBegin = dtBegin.AddDays(-6);
            }
            else
            {
               dtBegin = dtBegin.AddDays(-1 * (dayOfWeek - 1));
            }

            dtEnd = dtBegin.AddDays(7);
         }
         var traducaoTotalTempoExcecoes = Localization.Translate("totalExceptiosTime");
         // The sixteen labels line up one-to-one with the sixteen SELECT columns in both SQL
         // variants: id to idUser, TraducaoCPF to userCpf, Department to groupName, and the final
         // label to exceptionSeconds.
         headers = new string[]
         {
                    Localization.Translate("id"),
                    Localization.Translate("name"),
                    Localization.Translate("TraducaoCPF"),
                    Localization.Translate("Department"),
                    Localization.Translate("Data"),
                    Localization.Translate("In1"),
                    Localization.Translate("Out1"),
                    Localization.Translate("In2"),
                    Localization.Translate("Out2"),
                    Localization.Translate("attTime"),
                    Localization.Translate("overtime"),
                    Localization.Translate("late"),
                    Localization.Translate("early"),
                    Localization.Translate("absent"),
                    Localization.Translate("exceptions"),
                    traducaoTotalTempoExcecoes
         };

         string sql = "";
         // The two dialects differ only in how the exception names are gathered. MySQL joins a
         // grouped subquery using GROUP_CONCAT. Here each distinct reason is concatenated with a
         // comma, so the list ends with ','.
         if (DAL.IsMySql)
         {
            sql = @"SELECT 
   a.idUser,
    u.name userName,
    u.cpf userCpf,
    g.name groupName,
    a.Date,
    dt1Begin,
    dt1End,
    dt2Begin,
    dt2End,
    a.attTimeSeconds,
    a.overtimeSeconds,
    a.lateSeconds, 
    a.earlySeconds, 
    a.absentSeconds, 
    ex.exceptions,
    a.exceptionSeconds
FROM AttDays a
LEFT JOIN Users u ON u.id=a.idUser
LEFT JOIN UserGroups ug ON ug.idUser=a.idUser
LEFT JOIN Groups g ON ug.idGroup=g.id
LEFT JOIN 
   (SELECT e.idAttDays,
	GROUP_CONCAT(DISTINCT reason, ',') exceptions, 
	TIME_TO_SEC(TIMEDIFF(endTime,startTime)) totalExceptiosTime
	FROM attdaysexceptions e
	LEFT JOIN exceptions x ON x.id=e.idException
	GROUP BY e.idAttDays) ex ON ex.idAttDays=a.id
";
         }
         else
         {
            // The other dialect uses a correlated subquery. It walks from attdaysexceptions to
            // exceptions to exceptionstype for the current AttDays row and returns the distinct
            // type names.
            sql = @"
SELECT
   a.idUser,
    u.name userName,
    u.cpf userCpf,
    g.name groupName,
    a.Date,
    dt1Begin,
    dt1End,
    dt2Begin,
    dt2End,
    a.attTimeSeconds,
    a.overtimeSeconds,
    a.lateSeconds, 
    a.earlySeconds, 
    a.absentSeconds, 
    (select distinct name from exceptionstype where id in (select distinct idexceptiontype from exceptions where id in (select distinct idexception from attdaysexceptions where idattdays = a.id))) exceptions,
    a.exceptionSeconds
FROM AttDays a
LEFT JOIN Users u ON u.id = a.idUser
LEFT JOIN UserGroups ug ON ug.idUser = a.idUser
LEFT JOIN Groups g ON ug.idGroup = g.id

";
         }

         where = "";
         // Both ref parameters are reset, so whatever the caller passed in is discarded.
         value = null;
         if (idUser > 0)
            where += " a.idUser=" + idUser + " AND ";
         else if (idGroup > 0)
            where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup + ") AND ";
         else
            where = where ?? "";

         where += string.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", dtBegin, dtEnd);

         // The filter is spliced into the text, and the date bounds are formatted as 'yyyy-MM-dd'
         // literals, so any time of day is dropped.
         sql += "\r\nWHERE " + where;

         // A user can join several UserGroups rows. Grouping by user and date returns one row per
         // day instead of one row per group membership.
         sql += " GROUP BY a.idUser, a.date";

         where = "SELECT count(1)\r\n" +
             "FROM AttDays a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser \r\n" +
             "WHERE " + where;


         // Order is appended only when it holds no quote or backslash and consists solely of word
         // characters, dots, commas and whitespace. Otherwise the query has no ORDER BY. For
         // example, "userName desc" is used, while "name; x" is dropped.
         if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\.,\s]+$"))
            sql += " ORDER BY " + order;
         return sql;
      }

      public AttDaysList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
      {
         string[] headers;
         // GetSQLResults fills where with the filtered count query and sets value to null before
         // DAL.Select receives it.
         string sql = GetSQLResults("html", order, out headers, ref where, ref value, "");

         // This total counts AttDays joined to Users with no WHERE, so it ignores the user, group
         // and date filter. The filtered count is the one now in where.
         searchTotal = "SELECT count(1) \r\n" +
             "FROM AttDays a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser ";

         var tb = DAL.Select(limit, offset, sql, value);
         List<AttDaysList> tpVO = new List<AttDaysList>();
         for (int i = 0; i < tb.Rows.Count; i++)
         {
            // The four punch times keep DBNull as null, while date is cast directly and so must
            // never be null. Numbers and strings go through the Util helpers.
            tpVO.Add(new AttDaysList
            {
               idUser = Util.GetLong(tb.Rows[i]["idUser"]),
               userName = Util.GetString(tb.Rows[i]["userName"]),
               groupName = Util.GetString(tb.Rows[i]["groupName"]),
               date = (DateTime)tb.Rows[i]["date"],
               dt1Begin = !tb.Rows[i].IsNull("dt1Begin") ? (DateTime?)tb.Rows[i]["dt1Begin"] : null,
               dt1End = !tb.Rows[i].IsNull("dt1End") ? (DateTime?)tb.Rows[i]["dt1End"] : null,
               dt2Begin = !tb.Rows[i].IsNull("dt2Begin") ? (DateTime?)tb.Rows[i]["dt2Begin"] : null,
               dt2End = !tb.Rows[i].IsNull("dt2End") ? (DateTime?)tb.Rows[i]["dt2End"] : null,
               attTimeSeconds = Util.GetInt(tb.Rows[i]["attTimeSeconds"]),
               overtimeSeconds = Util.GetInt(tb.Rows[i]["overtimeSeconds"]),
               lateSeconds = Util.GetInt(tb.Rows[i]["lateSeconds"]),
               earlySeconds = Util.GetInt(tb.Rows[i]["earlySeconds"]),
               absentSeconds = Util.GetInt(tb.Rows[i]["absentSeconds"]),
               exceptions = Util.GetString(tb.Rows[i]["exceptions"]),
               exceptionSeconds = Util.GetInt(tb.Rows[i]["exceptionSeconds"])
            });
         }
         return tpVO.ToArray();
      }
      /// <summary>
      /// The weekly flag is handed to the ReportMonthlySchedule constructor. The rows must arrive
      /// with each user's rows next to each other, because a change of idUser starts a new user
      /// section.
      /// </summary>
      public static byte[] GetReport(System.Data.DataTable tb, string cOperator, bool weekly = false)
      {
         ReportMonthlySchedule report = new ReportMonthlySchedule(weekly);
         // Starting at 0 means the first row with a nonzero idUser opens a section. The cast below
         // unboxes idUser, so the column must hold an Int64.
         long prevUserCode = 0;

         for (int i = 0; i < tb.Rows.Count; i++)
         {
            System.Data.DataRow r = tb.Rows[i];
            if (prevUserCode != (long)r["idUser"])
            {
               prevUserCode = (long)r["idUser"];
               // The view filters the whole table to this user and sorts it by date descending, so
               // dv[0] is the user's latest date. The current row's date is passed as the first
               // date of the section.
               System.Data.DataView dv = new System.Data.DataView(tb);
               dv.RowFilter = "idUser=" + prevUserCode;
               dv.Sort = "date DESC";
               // The label passed with the employer document is TraducaoCNPJ when
               // EmployerDocumentType equals 1, and TraducaoCPF for any other value.
               string cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
               if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
               {
                  cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF); ;
               }
               report.NewUserReport(prevUserCode,
                   Util.GetString(r["userName"]),
                   Util.GetString(r["userCpf"]),
                   Util.GetString(r["groupName"]),
                   (DateTime)r["date"],
                   (DateTime)dv[0]["date"],
                   ConfigNamesValues.Get<string>(NameValues.EmployerName),
                   cpf,
                   ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr),
                   ConfigNamesValues.Get<string>(NameValues.EmployerAddress));

            }
            // Null punch times become empty strings, and the others are formatted as "HH:mm". The
            // exception list is passed through Extender.RemoveLast with ",".
            report.AddUserData(
                (DateTime)r["date"],
                r.IsNull("dt1Begin") ? "" : ((DateTime)r["dt1Begin"]).ToString("HH:mm"),
                r.IsNull("dt1End") ? "" : ((DateTime)r["dt1End"]).ToString("HH:mm"),
                r.IsNull("dt2Begin") ? "" : ((DateTime)r["dt2Begin"]).ToString("HH:mm"),
                r.IsNull("dt2End") ? "" : ((DateTime)r["dt2End"]).ToString("HH:mm"),
                Util.GetInt(r["attTimeSeconds"]),
                Util.GetInt(r["overtimeSeconds"]),
                Util.GetInt(r["lateSeconds"]),
                Util.GetInt(r["earlySeconds"]),
                Util.GetInt(r["absentSeconds"]),
                Extender.RemoveLast(Util.GetString(r["exceptions"]), ","),
                Util.GetInt(r["exceptionSeconds"]));
         }

         // The row count passed to End is the total number of rows in the table, across all users.
         return report.End(cOperator, tb.Rows.Count);
      }
   }
   /// <summary>
   /// One punch record from attlogs with the user's department, user id and name, time and log type
   /// name.
   /// </summary>
   [DataContract]
   public class AttLogsDetailedList : IListResult<AttLogsDetailedList>
   {
      [DataMember]
      public string department;
      [DataMember]
      public long id;
      [DataMember]
      public long idUser;
      [DataMember]
      public string userName;
      [DataMember]
      public DateTime dateAtt;
      [DataMember]
      public string operation;
      [DataMember]
      public string exception;
      [DataMember]
      public string timetable;
      [DataMember]
      public string logTypeName;


      /// <summary>
      /// This builds the filters the same way as AttDaysList, but the date bounds apply to the
      /// punch timestamp a.time. The order parameter accepts the field names dateAtt and userName
      /// and maps them to SQL columns.
      /// </summary>
      public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
      {
         long idUser = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idUser"]);
         long idGroup = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"]);

         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

         dtEnd = dtEnd.AddDays(1);

         headers = new string[]
         {
                    Localization.Translate("Department"),
                    Localization.Translate("id"),
                    Localization.Translate("UserId"),
                    Localization.Translate("UserName"),
                    Localization.Translate("DateTime"),
                    Localization.Translate("LogTypeName"),
         };

         // The SELECT returns name and time rather than the field names, so Search and GetReport
         // read those column names. The six headers follow the six columns in order.
         string sql = @"
                SELECT d.name department, a.id, b.id as idUser, b.name, a.time, lt.name logTypeName
                from attlogs a 
                inner join users b on b.id = a.idUser 
                left join usergroups c on c.idUser = b.id 
                left join groups d on d.id = c.idGroup 
                left join logtypes lt on lt.id = a.idLogType
";

         where = "";
         value = null;
         if (idUser > 0)
            where += " a.idUser=" + idUser + " AND ";
         else if (idGroup > 0)
            where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup + ") AND ";
         else
            where = where ?? "";

         where += string.Format(" a.time >= '{0:yyyy-MM-dd}' AND a.time < '{1:yyyy-MM-dd}'",
             dtBegin, dtEnd);

         sql += "\r\nWHERE " + where;

         // Grouping by the log id collapses the extra rows produced when a user belongs to several
         // groups, so each punch appears once.
         sql += " GROUP BY a.id, a.idUser ";

         where = "SELECT count(1)\r\n" +
             "FROM AttLogs a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser \r\n" +
             "WHERE " + where;

         if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\.,\s]+$"))
         {
            // Only an exact match is renamed. For example, "dateAtt desc" fails this check and is
            // appended as written.
            if (order == "dateAtt")
            {
               order = "a.time";
            }
            if (order == "userName")
            {
               order = "b.name";
            }
            sql += " ORDER BY " + order;
         }

         return sql;
      }

      public AttLogsDetailedList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
      {
         string[] headers;
         string sql = GetSQLResults("html", order, out headers, ref where, ref value);

         // This total counts all AttLogs joined to Users without the request filter.
         searchTotal = "SELECT count(1) \r\n" +
             "FROM AttLogs a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser ";

         var tb = DAL.Select(limit, offset, sql, value);
         List<AttLogsDetailedList> tpVO = new List<AttLogsDetailedList>();
         for (int i = 0; i < tb.Rows.Count; i++)
         {
            tpVO.Add(new AttLogsDetailedList
            {
               department = Util.GetString(tb.Rows[i]["department"]),
               id = Util.GetLong(tb.Rows[i]["id"]),
               idUser = Util.GetLong(tb.Rows[i]["idUser"]),
               userName = Util.GetString(tb.Rows[i]["name"]),
               dateAtt = Util.GetDate(tb.Rows[i]["time"]),
               logTypeName = Util.GetString(tb.Rows[i]["logTypeName"])
            });
         }
         return tpVO.ToArray();
      }
      /// <summary>
      /// The date range is read again from the request and passed unadjusted to the title, so the
      /// title shows finalDate itself. Rows are added in table order with no grouping by user.
      /// </summary>
      public static byte[] GetReport(System.Data.DataTable tb, string cOperator)
      {
         ReportAttLogsDetailed report = new ReportAttLogsDetailed();
         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
         string cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
         if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
         {
            cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF); ;
         }
         report.RenderTitle
             (dtBegin,
                   dtEnd,
                   ConfigNamesValues.Get<string>(NameValues.EmployerName),
                   cpf,
                   ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr),
                   ConfigNamesValues.Get<string>(NameValues.EmployerAddress));

         for (int i = 0; i < tb.Rows.Count; i++)
         {
            System.Data.DataRow r = tb.Rows[i];
            report.AddUserData(r["department"].ToString(), Util.GetLong(r["idUser"]),
                r["name"].ToString(), (DateTime)r["time"],
                r["logTypeName"].ToString()
                );
         }


         return report.End(cOperator, tb.Rows.Count);
      }
   }


   /// <summary>
   /// One punch per row, with user id, user name and timestamp. GetReport groups these punches into
   /// per-day time lists.
   /// </summary>
   [DataContract]
   public class AttLogDayList : IListResult<AttLogDayList>
   {
      [DataMember]
      public long idUser;
      [DataMember]
      public string userName;
      [DataMember]
      public DateTime time;

      public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
      {
         long idUser = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idUser"]);
         long idGroup = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"]);

         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

         dtEnd = dtEnd.AddDays(1);

         headers = new string[]
         {
            Localization.Translate("idUser"),
            Localization.Translate("UserName"),
            Localization.Translate("DateTime"),
         };

         // The inner join keeps only punches whose user exists in users. There is no GROUP BY,
         // because this query has no group join that could duplicate rows.
         string sql = @"
SELECT a.idUser, u.name userName, a.time
from attlogs a 
inner join users u on u.id = a.idUser 
";

         where = "";
         value = null;
         if (idUser > 0)
            where += " a.idUser=" + idUser + " AND ";
         else if (idGroup > 0)
            where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup + ") AND ";
         else
            where = where ?? "";

         where += string.Format(" a.time >= '{0:yyyy-MM-dd}' AND a.time < '{1:yyyy-MM-dd}'",
             dtBegin, dtEnd);

         sql += "\r\nWHERE " + where;

         where = "SELECT count(1)\r\n" +
             "FROM AttLogs a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser \r\n" +
             "WHERE " + where;

         // Only the exact order "userName" is rewritten, to u.name, because the selected alias
         // cannot be assumed usable here. Other accepted orders are appended as written.
         if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\.,\s]+$"))
         {
            if (order == "userName")
            {
               order = "u.name";
            }
            sql += " ORDER BY " + order;
         }

         return sql;
      }

      public AttLogDayList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
      {
         string[] headers;
         string sql = GetSQLResults("html", order, out headers, ref where, ref value);

         searchTotal = "SELECT count(1) \r\n" +
             "FROM AttLogs a \r\n" +
             "LEFT JOIN Users u ON u.id=a.idUser ";

         var tb = DAL.Select(limit, offset, sql, value);
         List<AttLogDayList> tpVO = new List<AttLogDayList>();
         for (int i = 0; i < tb.Rows.Count; i++)
         {
            tpVO.Add(new AttLogDayList
            {
               idUser = Util.GetLong(tb.Rows[i]["idUser"]),
               userName = Util.GetString(tb.Rows[i]["userName"]),
               time = (DateTime)tb.Rows[i]["time"]
            });
         }
         return tpVO.ToArray();
      }
      /// <summary>
      /// Rows must be grouped by user and, within a user, ordered by time, because punches are
      /// gathered day by day from consecutive rows. For example, a user's rows at 08:00 and 12:00
      /// on one day and 08:05 on the next produce two AddUserData calls, ["08:00 ","12:00 "] and
      /// then ["08:05 "].
      /// </summary>
      public static byte[] GetReport( System.Data.DataTable tb, string cOperator)
      {
         ReportDaily rp = new ReportDaily();
         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
         string cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
         if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
         {
            cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF); ;
         }
         rp.RenderTitle
             (dtBegin,
                   dtEnd,
                   ConfigNamesValues.Get<string>(NameValues.EmployerName),
                   cpf,
                   ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr),
                   ConfigNamesValues.Get<string>(NameValues.EmployerAddress));

         // The state carried across rows is the current user, the current day's date and the times
         // collected for that day.
         long prevUserCode = 0;

         List<string> times = new List<string>();
         DateTime prevDate = DateTime.MinValue;
         for (int i = 0; i < tb.Rows.Count; i++)
         {
            System.Data.DataRow r = tb.Rows[i];
            DateTime d1 = (DateTime)r["time"];
            if (prevUserCode != (long)r["idUser"])
            {
               // When the user changes, the day collected for the previous user is flushed before
               // the new section starts. The MinValue check skips this on the first row, when
               // nothing has been collected yet.
               if (prevDate != DateTime.MinValue)
               {
                  rp.AddUserData(prevDate, times.ToArray());
               }
               prevUserCode = (long)r["idUser"];
               System.Data.DataView dv = new System.Data.DataView(tb);
               dv.RowFilter = "idUser=" + prevUserCode;
               dv.Sort = "time DESC";
               cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
               if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
               {
                  cpf = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF); ;
               }
               // The two strings passed after the user name are empty, and the first and last
               // dates come from this row and from the user's latest time in the filtered view.
               rp.NewUserReport(prevUserCode,
                   Util.GetString(r["userName"]), "", "",
                   (DateTime)r["time"],
                   (DateTime)dv[0]["time"],
                    ConfigNamesValues.Get<string>(NameValues.EmployerName),
                   cpf,
                   ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr),
                   ConfigNamesValues.Get<string>(NameValues.EmployerAddress));
               times.Clear();
               // Setting prevDate to this row's time makes the check below add the row to the
               // fresh list rather than flush an empty one.
               prevDate = d1;
            }
            if (prevDate.Date == d1.Date)
            {
               // Each time carries a trailing space from the "HH:mm " format.
               times.Add(d1.ToString("HH:mm "));
            }
            else
            {
               // A new date closes the previous day: its times are emitted, and a new list starts
               // with this punch.
               rp.AddUserData(prevDate, times.ToArray());
               times.Clear();
               prevDate = d1;
               times.Add(d1.ToString("HH:mm "));
            }
         }
         // The loop only emits a day when the next one begins, so the last day of the last user is
         // flushed here. An empty table emits nothing.
         if (prevDate != DateTime.MinValue)
         {
            rp.AddUserData(prevDate, times.ToArray());
         }
         return rp.End(cOperator, tb.Rows.Count);
      }
   }
   /// <summary>
   /// One punch with its user name and, when a LogChanges row exists, whether it was deleted or
   /// modified and when.
   /// </summary>
   [DataContract]
   public class AttLogsList : IListResult<AttLogsList>
   {
      [DataMember]
      public long id;
      [DataMember]
      public DateTime time;
      [DataMember]
      public long idUser;
      [DataMember]
      public string nameUser;
      [DataMember]
      public bool? isDeleted;
      [DataMember]
      public bool? isModify;
      [DataMember]
      public DateTime? timeChange;


      /// <summary>
      /// Unlike the other searches, this one has no group filter and no header list, and it leaves
      /// value as passed. The extra idLogOriginal and idLogChange columns are selected but not
      /// mapped.
      /// </summary>
      public AttLogsList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
      {
         long idUser = Util.GetLong(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["idUser"],0L);
         
         var dtBegin = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));

         var dtEnd = Util.GetDate(System.ServiceModel.Web.WebOperationContext.Current.
             IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);

         where = "";

         // The text ends in "WHERE ", and the filter built below is appended to it when the query
         // runs. LEFT JOIN keeps logs that have no change record, giving null flags.
         String sql = @"SELECT a.id, a.time, a.idUser, a.idLogOriginal, a.idLogChange, 
u.name nameUser, 
c.isDeleted, c.isModify, c.time timeChange
FROM AttLogs a 
INNER JOIN Users u ON u.id=a.idUser 
LEFT JOIN LogChanges c ON c.idLog=a.id
WHERE ";

         if (idUser > 0) where += " a.idUser=" + idUser + " AND ";

         where += string.Format("a.time >= '{0:yyyy-MM-dd}' AND a.time < '{1:yyyy-MM-dd}'",
             dtBegin, dtEnd.AddDays(1));

         string myOrder = "";
         // Both AttLogs and LogChanges have a time column, so a bare "time" word is qualified as
         // a.time. The word boundaries leave "timeChange" untouched, since it contains no separate
         // word "time". An order of exactly " desc" becomes " a.time desc".
         if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && Regex.IsMatch(order, @"^[\w\.,\s]+$"))
         {
            if (order.Contains("time"))
            {
               order = Regex.Replace(order, @"\btime\b", "a.time");
            }
            else
            {
               if (order == " desc")
               {
                  order = " a.time desc";
               }
            }
            myOrder = " ORDER BY " + order;
         }
         else
         {
            // A missing or rejected order falls back to newest punch first, then user name.
            myOrder = " ORDER BY a.time desc, u.name";
         }


         System.Data.DataTable tb = DAL.Select(limit, offset, sql + where + myOrder, value);
         List<AttLogsList> m_Users = new List<AttLogsList>();
         for (int i = 0; i < tb.Rows.Count; i++)
         {
            m_Users.Add(new AttLogsList
            {
               id = Util.GetLong(tb.Rows[i]["id"]),
               time = (DateTime)tb.Rows[i]["time"],
               idUser = Util.GetLong(tb.Rows[i]["idUser"]),
               nameUser = Util.GetString(tb.Rows[i]["nameUser"]),
               isDeleted = !tb.Rows[i].IsNull("isDeleted") ? new bool?( Util.GetBool(tb.Rows[i]["isDeleted"]) ):null,
               isModify = !tb.Rows[i].IsNull("isModify") ? new bool?( Util.GetBool(tb.Rows[i]["isModify"]) ):null,
               timeChange = !tb.Rows[i].IsNull("timeChange") ? (DateTime?)tb.Rows[i]["timeChange"] : null,
            });
         }

         where = "SELECT Count(1) FROM AttLogs a WHERE " + where;
         searchTotal = "SELECT Count(1) FROM AttLogs";

         return m_Users.ToArray();
      }
   }
}

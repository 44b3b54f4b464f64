/*
 * Holds one user's shift for one day together with the attendance figures worked out for it. The
 * factory methods build a shift from a timetable, from explicit minute offsets, or as a day with
 * no schedule. CalcIn and then CalcOut act on the shift passed to them, not on this instance: they
 * fill in entry and exit punches, late and early minutes, overtime and attended time, and append a
 * running text trail to log. CalcOut reads attLogUserIn, late and overtimeIn as set by CalcIn, so
 * the entry must be processed first or the shift is marked incomplete. GetSQLResults builds a
 * report query from the current web request's query parameters, and Search runs it and maps the
 * rows back into objects.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;
using System.Globalization;
using BrileDex.Core.Resources;
using System.Data;
using BrileDex.iDSecure.Tools;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Rows are deleted or updated along with their user through the cascading foreign key on
    /// idUser.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkAttLogs_Users` FOREIGN KEY (`idUser`) REFERENCES `Users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
    public class AttShifts : DALobject, IListResult<AttShifts>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public DateTime caculate { get; set; }

        [Column]
        public long idOperator { get; set; }

        /// <summary>
        /// Readable trail of the calculation, appended to by CalcIn and CalcOut rather than
        /// replaced.
        /// </summary>
        [Column(ColumnTypes.text, 50)]
        public string log { get; set; }

        [Column]
        public long idUser { get; set; }

        [Column]
        public DateTime date { get; set; }

        [Column]
        public long idTimeTable { get; set; }
        
        /// <summary>
        /// Scheduled start, as the shift date plus the timetable's dutyStart minutes; null for
        /// shifts built by FromDate.
        /// </summary>
        [Column]
        public DateTime? timeIn { get; set; }

        [Column]
        public DateTime? timeOut { get; set; }

        /// <summary>
        /// Actual entry time, or the scheduled start when an entry exception window is set.
        /// </summary>
        [Column]
        public DateTime? attLogUserIn { get; set; }

        [Column]
        public DateTime? attLogUserOut { get; set; }

        /// <summary>
        /// Id of the entry log; 0 means no entry has been recorded yet, which CalcIn checks before
        /// accepting one.
        /// </summary>
        [Column]
        public long idAttLogUserIn { get; set; }

        [Column]
        public long idAttLogUserOut { get; set; }

        [Column]
        public double workDay { get; set; }

        /// <summary>
        /// Minutes late beyond the timetable's tolerance; 0 when the entry falls within it.
        /// </summary>
        [Column]
        public int late { get; set; }

        [Column]
        public int early { get; set; }

        [Column]
        public int absent { get; set; }

        [Column]
        public int overtime { get; set; }

        /// <summary>
        /// Attended minutes: the timetable value minus early and late, never below 0.
        /// </summary>
        [Column]
        public int attTime { get; set; }

        [Column]
        public long idException { get; set; }

        [Column]
        public long idHolidays { get; set; }

        [Column]
        public int exceptionTime { get; set; }

        /// <summary>
        /// Not a column: only their sum is stored, in overtime.
        /// </summary>
        public int overtimeIn = 0;

        public int overtimeOut = 0;

        public Guid? calcGuid = null;

        public long? idExceptionStart = null;

        public long? idExceptionEnd = null;

        /// <summary>
        /// Exception window bounds; a non-null begin or end makes CalcIn and CalcOut take the
        /// scheduled time instead of the punch.
        /// </summary>
        public DateTime? exceptionTimeInBegin = null;

        public DateTime? exceptionTimeInEnd = null;

        public DateTime? exceptionTimeOutBegin = null;

        public DateTime? exceptionTimeOutEnd = null;
		
        /// <summary>
        /// Not columns: Search fills these from the joined user and timetable names.
        /// </summary>
        public string userName = null;

        public string timeTable = null;

        /// <summary>
        /// Set only by FromTimeTable in this class; null means no schedule, so the IsValid methods
        /// return false and tolerance checks are skipped.
        /// </summary>
        public TimeTables TimeTable { get; private set; }

        public Users User { get; private set; }

        public AttLogs AttLogIn { get; internal set; }

        public AttLogs AttLogOut { get; internal set; }

        public Exceptions Exception { get; internal set; }

        public Holidays Holiday { get; internal set; }

        /// <summary>
        /// Nullable ToString yields an empty string when the shift has no id yet.
        /// </summary>
        public override string TAG
        {
            get
            {
                return id.ToString();
            }
        }

        /// <summary>
        /// dutyStart and dutyEnd are minutes from midnight of dt's date, e.g. dutyStart 480 gives
        /// timeIn 08:00; values past 1440 fall on the next day. tt.id must have a value.
        /// </summary>
        public static AttShifts FromTimeTable(TimeTables tt, DateTime dt, long user)
        {
            var attShift = new AttShifts
            {
                TimeTable = tt,
                idTimeTable = tt.id.Value,
                date = dt.Date,
                idUser = user,
                timeIn = dt.Date.AddMinutes(tt.dutyStart),
                timeOut = dt.Date.AddMinutes(tt.dutyEnd),
                caculate = DateTime.Now
            };

            return attShift;
        }

        public static AttShifts FromDateWithTimes(DateTime dt, int dutyStart, int dutyEnd, long user)
        {
            var attShift = new AttShifts
            {
                date = dt.Date,
                idUser = user,
                timeIn = dt.Date.AddMinutes(dutyStart),
                timeOut = dt.Date.AddMinutes(dutyEnd),
                caculate = DateTime.Now
            };

            return attShift;
        }

        /// <summary>
        /// Shift with no schedule: timeIn and timeOut stay null and TimeTable is unset.
        /// </summary>
        public static AttShifts FromDate(DateTime dt, long user)
        {
            var attShift = new AttShifts
            {
                date = dt.Date,
                idUser = user,
                timeIn = null,
                timeOut = null,
                caculate = DateTime.Now
            };

            return attShift;
        }

        public override string ToString() 
        {
            // The short date uses the culture named by Config.Language and is followed directly by
            // the timetable text, or "day off" when there is none.
            return date.ToString("d", new CultureInfo(Config.Language)) + (TimeTable == null ? "day off" : TimeTable.ToString()) + " - " + log;
        }

        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value) 
        {
            // Needs an active WCF web request; filters come from its URI query string.
            var UriTemplateMatch = WebOperationContext.Current.IncomingRequest.UriTemplateMatch;
            var idUser = Util.GetLong(UriTemplateMatch.QueryParameters["idUser"], 0);
            var idGroup = Util.GetLong(UriTemplateMatch.QueryParameters["idGroup"], 0);
            // Defaults cover the last month up to today.
            var initialDate = Util.GetDate(UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            var finalDate = Util.GetDate(UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
            // The upper bound is exclusive, so one day is added to include the whole final day,
            // e.g. a final date of the 10th gives a.date < the 11th.
            finalDate = finalDate.AddDays(1);

            headers = new string[] { 
                Localization.Translate("Data"),
                Localization.Translate("name"),
                Localization.Translate("Timetable"),
                Localization.Translate("timeIn"),
                Localization.Translate("time_out"),
                Localization.Translate("attLogUserIn"),
                Localization.Translate("attLogUserOut"),
                Localization.Translate("workDay"),
                Localization.Translate("late"),
                Localization.Translate("early"),
                Localization.Translate("absent"),
                Localization.Translate("overtime"),
                Localization.Translate("attTime")
            };

            string sql = "SELECT \r\n"+
                "    a.date,\r\n"+
                "    u.name userName, \r\n"+
                "    t.name timeTable,\r\n"+
                "    a.timeIn,\r\n"+
                "    a.timeOut,\r\n"+
                "    a.attLogUserIn,\r\n"+
                "    a.attLogUserOut,\r\n"+
                "    a.workDay,\r\n"+
                "    a.late,\r\n"+
                "    a.early,\r\n"+
                "    a.absent,\r\n"+
                "    a.overtime,\r\n"+
                "    a.attTime ";

            sql += "FROM AttShifts a\r\n" +
                "LEFT JOIN Users u ON u.id=a.idUser\r\n" +
                "LEFT JOIN TimeTables t ON t.id=a.idTimeTable ";

            value = null;
            where = "";
            // A user filter takes precedence over a group filter; both ids are parsed to longs
            // before being put into the SQL.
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
            where += string.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", initialDate, finalDate);

            sql += "\r\nWHERE " + where;
            where = where.Replace("a.", "");

            // ORDER BY is added only when order contains just letters, digits, underscores, dots,
            // commas and spaces; otherwise the results are left unordered.
            if (!string.IsNullOrEmpty(order)
                && !order.Contains("'")
                && !order.Contains("\\")
                && Regex.IsMatch(order, @"^[A-Za-z0-9_., ]+$"))
            {
                sql += " ORDER BY " + order;
            }
            return sql;
        }

        public AttShifts[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string[] headers;
            // where and value are overwritten by GetSQLResults and returned through the ref
            // parameters.
            string sql = GetSQLResults("html", order, out headers, ref where, ref value);
            var data = DAL.Select(limit, offset, sql, value);
            var lst = new List<AttShifts>();
            for (int i = 0; i < data.Rows.Count; i++)
            {
                // DAL.From maps the column properties; the joined names are not columns, so they
                // are copied by hand.
                var n = DAL.From<AttShifts>(data.Rows[i]);
                n.userName = Util.GetString(data.Rows[i]["userName"]);
                n.timeTable = Util.GetString(data.Rows[i]["timeTable"]);
                lst.Add(n);
            }
            return lst.ToArray();
        }

        internal bool IsValid(DateTime time)
        {
            if (TimeTable == null)
            {
                return false;
            }

            // Seconds are dropped, then minutes are counted from the shift date's midnight, e.g.
            // 08:15:42 gives 495; punches on the next day go past 1440.
            var totalMinutes = (int)time.AddSeconds(-time.Second).Subtract(date).TotalMinutes;
            return TimeTable.IsValid(totalMinutes);
        }

        internal bool IsValidIn(DateTime time)
        {
            if (TimeTable == null)
            {
                return false;
            }

            var totalMinutes = (int)time.AddSeconds(-time.Second).Subtract(date).TotalMinutes;
            return TimeTable.IsValidIn(totalMinutes);
        }

        internal bool IsValidOut(DateTime time)
        {
            if (TimeTable == null)
            {
                return false;
            }

            var totalMinutes = (int)time.AddSeconds(-time.Second).Subtract(date).TotalMinutes;
            return TimeTable.IsValidOut(totalMinutes);
        }

        /// <summary>
        /// The first accepted entry wins: a second entry only adds a note to log.
        /// </summary>
        public void CalcIn(AttShifts attShift, AttLogs attLog, long idHolidays = 0)
        {
            if (attShift.idAttLogUserIn != 0)
            {
                attShift.log += " (Entrada já registrada)";
                return;
            }

            attShift.log += " - Entrada";
            attShift.idHolidays = idHolidays;
            attShift.AttLogIn = attLog;
            attShift.idAttLogUserIn = attLog.id.Value;
            if (attShift.exceptionTimeInBegin != null)
            {
                // This branch reads TimeTable.dutyStart, so it needs a timetable.
                attShift.attLogUserIn = attShift.date.AddMinutes(attShift.TimeTable.dutyStart);
                attShift.exceptionTimeInBegin = attShift.attLogUserIn;
            }
            else
            {
                attShift.attLogUserIn = attLog.time;
            }

            // On a holiday the entry is stored, but no lateness or early-arrival overtime is
            // counted.
            if (idHolidays > 0)
            {
                attShift.late = 0;
                attShift.overtimeIn = 0;
                return;
            }

            if (attShift.TimeTable == null)
            {
                attShift.late = 0;
                attShift.overtimeIn = 0;
                return;
            }

            var time = attLog.time.AddSeconds(-attLog.time.Second);
            // Minutes from the scheduled start, with negative meaning early. With timeIn at 08:00
            // and lateLimit 10, a punch at 07:40 gives -20 and overtimeIn 20, 08:05 falls within
            // tolerance, and 08:30 gives late 30.
            int totalMinutes = (int)time.Subtract(attShift.timeIn.Value).TotalMinutes;
            if (attShift.exceptionTimeInBegin != null)
            {
                totalMinutes = 0;
            }

            // Tolerance applies inclusively in both directions, so early arrivals within the limit
            // earn no overtime.
            if (Math.Abs(totalMinutes) <= attShift.TimeTable.lateLimit)
            {
                attShift.log += " na tolerância de " + attShift.TimeTable.lateLimit + " min na entrada";
                attShift.overtimeIn = 0;
                attShift.late = 0;
                return;
            }

            if (totalMinutes < 0)
            {
                attShift.overtimeIn = Math.Abs(totalMinutes);
                attShift.log += " extra de " + attShift.overtimeIn + " min na entrada";
                return;
            }

            attShift.late = Math.Abs(totalMinutes);
            attShift.log += " atrasado em " + attShift.late + " min na entrada";
        }

        /// <summary>
        /// Unlike entries, each new exit replaces the previous one, and early and overtimeOut are
        /// reset before they are recomputed.
        /// </summary>
        public void CalcOut(AttShifts attShift, AttLogs attLog, long idHolidays = 0)
        {
            if (attShift.idAttLogUserOut > 0)
            {
                attShift.log += " (Nova Saída)";
            }
            else
            {
                attShift.log += " - Saída";
            }
            attShift.idHolidays = idHolidays;
            attShift.AttLogOut = attLog;
            attShift.idAttLogUserOut = attLog.id.Value;
            attShift.early = 0;
            attShift.overtimeOut = 0;
            if (attShift.exceptionTimeOutEnd != null)
            {
                attShift.attLogUserOut = attShift.date.AddMinutes(attShift.TimeTable.dutyEnd);
                attShift.exceptionTimeOutEnd = attShift.attLogUserOut;
            }
            else
            {
                attShift.attLogUserOut = attLog.time;
            }

            // Clamps the exception windows so they do not invert: the entry window may not end
            // after the exit window ends, and the exit window may not begin before the entry
            // window's begin or end.
            if (attShift.exceptionTimeInEnd != null && attShift.exceptionTimeOutEnd != null && attShift.exceptionTimeInEnd > attShift.exceptionTimeOutEnd)
            {
                attShift.exceptionTimeInEnd = attShift.exceptionTimeOutEnd;
                attShift.exceptionTimeOutBegin = attShift.exceptionTimeOutEnd;
            }
            if (attShift.exceptionTimeOutBegin != null && attShift.exceptionTimeInBegin != null && attShift.exceptionTimeOutBegin < attShift.exceptionTimeInBegin)
            {
                attShift.exceptionTimeOutBegin = attShift.exceptionTimeInBegin;
            }
            if (attShift.exceptionTimeOutBegin != null && attShift.exceptionTimeInEnd != null && attShift.exceptionTimeOutBegin < attShift.exceptionTimeInEnd)
            {
                attShift.exceptionTimeOutBegin = attShift.exceptionTimeInEnd;
            }

            if (idHolidays > 0)
            {
                attShift.early = 0;
                attShift.overtimeOut = 0;
                if (attShift.attLogUserIn != null)
                {
                    if (attShift.exceptionTimeOutEnd == null)
                    {
                        // On a holiday the whole time from entry to exit counts as overtime, e.g.
                        // 09:00 to 13:30 gives 270.
                        attShift.overtimeOut = (int)attLog.time.AddSeconds(-attLog.time.Second).Subtract(attShift.attLogUserIn.Value).TotalMinutes;
                    }
                    else
                    {
                        // With an exit exception, the scheduled length dutyEnd minus dutyStart is
                        // used instead.
                        attShift.overtimeOut = attShift.TimeTable.dutyEnd - attShift.TimeTable.dutyStart;
                    }
                }
            }
            else if (attShift.TimeTable == null)
            {
                attShift.early = 0;
                // Without a timetable, every minute between entry and exit is overtime, truncated
                // to whole minutes; with no entry it is 0.
                attShift.overtimeOut = attShift.attLogUserIn != null ? (int)attShift.attLogUserOut.Value.Subtract(attShift.attLogUserIn.Value).TotalMinutes : 0;
            }
            else
            {
                var time = attLog.time.AddSeconds(-attLog.time.Second);
                // Minutes from the scheduled end, with negative meaning an early exit; with
                // timeOut at 17:00 and earlyLimit 10, a punch at 16:45 gives early 15.
                int totalMinutes = (int)time.Subtract(attShift.timeOut.Value).TotalMinutes;
                if (attShift.exceptionTimeOutEnd != null)
                {
                    totalMinutes = 0;
                }

                if (Math.Abs(totalMinutes) <= attShift.TimeTable.earlyLimit)
                {
                    attShift.log += " na tolerância de " + attShift.TimeTable.earlyLimit + " min na saída";
                    attShift.early = 0;
                    attShift.overtimeOut = 0;
                }
                else if (attShift.attLogUserIn != null)
                {
                    if (totalMinutes < 0)
                    {
                        attShift.early = Math.Abs(totalMinutes);
                        attShift.log += " saiu antes em " + attShift.early + " min na saída";
                    }
                    else
                    {
                        attShift.overtimeOut = Math.Abs(totalMinutes);
                        attShift.log += " extra de " + attShift.overtimeOut + " min na saída";
                    }
                }
            }

            if (attShift.attLogUserIn != null)
            {
                if (attShift.TimeTable != null)
                {
                    attShift.workDay = attShift.TimeTable.workDay;
                    // E.g. value 480 with late 30 and early 15 gives 435; holidays force 0.
                    attShift.attTime = attShift.TimeTable.value - attShift.early - attShift.late;
                    if (attShift.attTime < 0 || idHolidays > 0)
                    {
                        attShift.attTime = 0;
                    }

                    attShift.log += " = total: " + attShift.attTime;
                }
                // Overtime is summed even without a timetable, but only once an entry exists.
                attShift.overtime = attShift.overtimeIn + attShift.overtimeOut;
            }
            else
            {
                attShift.log += " incompleto";
            }
        }
    }
}

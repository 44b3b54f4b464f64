/*
 * Row types for report queries. ReportLogs holds one access-log report line read through [Column]
 * properties. It exposes read-only string views that format its dates with the translated
 * "DateTimeFormatFull" or "DateTimeFormat" pattern under the invariant culture. Its two
 * ConvertToDataRow overloads copy a few of those views into a new row of a caller's DataTable,
 * either in a fixed order or by column name. UserReport extends Users with text columns for the
 * user report.
 */
using BrileDex.iDSecure.db;
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Globalization;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB
{
    public class ReportLogs
    {
        /// <summary>
        /// [IgnoreDataMember] keeps data-contract serializers that honour it from writing the raw
        /// DateTime; the formatted time string below is written in its place.
        /// </summary>
        [Column]
        [IgnoreDataMember]
        public DateTime dt { get; set; }
        /// <summary>
        /// The setter is empty, so anything assigned is discarded; each read formats dt again, so
        /// this value can't drift from dt.
        /// </summary>
        public string time {
            get
            {
                return dt.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture);
            }
            set { }
        }
       
        [Column]
        public long idAccessRule { get; set; }
        [Column]
        public long user_id { get; set; }
        [Column]
        public string user_name { get; set; }
        [Column]
        public long idUserEscort { get; set; }
        [Column]
        public string nameUserEscort { get; set; }
        [Column]
        public string @event { get; set; }
        [Column]
        public string user_registration { get; set; }
        [Column]
        public string device_name { get; set; }
        [Column]
        public string area { get; set; }
        [Column]
        public long id { get; set; }
        [Column]
        public string visitor_company { get; set; }
        [Column]
        public string creditType { get; set; }
        [Column]
        public string balance { get; set; }
        [Column]
        public string spent { get; set; }
        [Column]
        public string operator_name { get; set; }
        [Column]
        public string rg { get; set; }
        [Column]
        public string cpf { get; set; }
        [Column]
        public string groupsUsersStr { get; set; }
        [Column]
        public string companiesStr { get; set; }
        [Column]
        public string departmentsStr { get; set; }
        [Column]
        public string visitedCompaniesStr { get; set; }
        [Column]
        public long? groupIdType { get; set; }
        [Column]
        public long? isVisitor { get; set; }
        [Column]
        [IgnoreDataMember]
        public DateTime? DtLockedByRandomInspect { get; set; }
        [Column]
        public string visitedUserName { get; set; }
        [Column]
        public string visitedGroupName { get; set; }
        [Column]
        public long? id_log { get; set; }
        [Column]
        public string customFields { get; set; }
        [Column]
        public string username { get; set; }
        [Column]
        public DateTime? attempt_dt { get; set; }
        /// <summary>
        /// A null attempt_dt yields null through ?. rather than a formatted date; message_time,
        /// first_access and last_access behave the same way.
        /// </summary>
        public string attempt_date { get { return attempt_dt?.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture); } set { } }
        [Column]
        public string reason { get; set; }
        [Column]
        public string info { get; set; }
        /// <summary>
        /// Same pattern as time, but returns null when no inspection lock time is set;
        /// DtRandomInspectDoneStr below follows the same rule.
        /// </summary>
        public string DtLockedByRandomInspectStr {
            get
            {
                if (DtLockedByRandomInspect.HasValue)
                {
                    return DtLockedByRandomInspect.Value.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture);
                }
                return null;
            }
            set { }
        }
        [Column]
        [IgnoreDataMember]
        public DateTime? DtRandomInspectDone { get; set; }
        public string DtRandomInspectDoneStr
        {
            get
            {
                if (DtRandomInspectDone.HasValue)
                {
                    return DtRandomInspectDone.Value.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture);
                }
                return null;
            }
            set { }
        }
        [Column]
        public DateTime? message_dt { get; set; }
        public string message_time { get { return message_dt?.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture); } set { } }
        [Column]
        public string message { get; set; }
        [Column]
        public long externa { get; set; }
        [Column]
        public long idType { get; set; }
        [Column]
        public long integration_id { get; set; }
        [Column]
        [IgnoreDataMember]
        public DateTime? first_access_dt { get; set; }
        public string first_access { get { return first_access_dt?.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture); } set { } }
        [Column]
        [IgnoreDataMember]
        public DateTime? last_access_dt { get; set; }
        public string last_access { get { return last_access_dt?.ToString(Core.Resources.Localization.Translate("DateTimeFormatFull"), CultureInfo.InvariantCulture); } set { } }
        [Column]
        [IgnoreDataMember]
        public DateTime? dia_dt { get; set; }
        /// <summary>
        /// Uses the "DateTimeFormat" key rather than "DateTimeFormatFull", unlike the other string
        /// views.
        /// </summary>
        public string dia { get { return dia_dt?.ToString(Core.Resources.Localization.Translate("DateTimeFormat"), CultureInfo.InvariantCulture); } set { } }

        /// <summary>
        /// Elapsed time from dt to the local clock, as whole days plus the hours, minutes and
        /// seconds left over; for a dt 2 days, 3 h 4 min 5 s ago it gives "2d 03:04:05". It is
        /// recomputed on each read, so two reads can differ.
        /// </summary>
        public string time_full
        {
            get
            {
                TimeSpan t_temp = DateTime.Now - dt;
                return String.Format("{0}d {1}", t_temp.Days, t_temp.ToString(@"hh\:mm\:ss"));
            }
            set { }
        }

        /// <summary>
        /// idType 1 maps to the translated "Visitor"; every other value, 0 included, maps to
        /// "Person".
        /// </summary>
        public string type_user
        {
            get
            {
                if (idType == 1)
                {
                    return Core.Resources.Localization.Translate("Visitor");
                }
                return Core.Resources.Localization.Translate("Person");
            }
            set { }
        }

        /// <summary>
        /// Fills cells 0 to 4 by position with name, user type, area, formatted time and elapsed
        /// time, so tb needs at least five columns in that order. NewRow only creates the row; the
        /// caller has to add it to the table.
        /// </summary>
        public DataRow ConvertToDataRow(DataTable tb)
        {
            DataRow newLinha = tb.NewRow();
            newLinha[0] = user_name;
            newLinha[1] = type_user;
            newLinha[2] = area;
            newLinha[3] = time;
            newLinha[4] = time_full;
            return newLinha;
        }


        /// <summary>
        /// Cell i takes the value named by cols[i]. Only the five names below are matched, and any
        /// other name leaves that cell at its default. cols must not be longer than the table's
        /// column count.
        /// </summary>
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            DataRow newLinha = tb.NewRow();
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "user_name")
                {
                    newLinha[i] = user_name;
                }
                else if (cols[i] == "type_user")
                {
                    newLinha[i] = type_user;
                }
                else if (cols[i] == "area")
                {
                    newLinha[i] = area;
                }
                else if (cols[i] == "time")
                {
                    newLinha[i] = time;
                }
                else if (cols[i] == "time_full")
                {
                    newLinha[i] = time_full;
                }
            }
            return newLinha;
        }

    }

    /// <summary>
    /// A Users row plus preformatted text columns and a group type id for the user report.
    /// </summary>
    public class UserReport : Users
    {
        [Column]
        public string adminStr { get; set; }
        [Column]
        public string inativoStr { get; set; }
        [Column]
        public string contingencyStr { get; set; }
        [Column]
        public string blackListStr { get; set; }
        [Column]
        public string visitedCompaniesStr { get; set; }
        [Column]
        public string departmentsStr { get; set; }
        [Column]
        public string cardsStr { get; set; }
        [Column]
        public string companiesStr { get; set; }
        [Column]
        public string groupsUsersStr { get; set; }
        [Column]
        public int groupIdType { get; set; }
    }
}

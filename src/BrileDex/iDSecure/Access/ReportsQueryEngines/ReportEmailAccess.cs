/*
 * Holds one row of an email access report. FillData reads twelve positional columns from the raw
 * DataRow into ids, names, dates, a status code and the log cause and event. The access_type,
 * status and date properties are computed on each read, and their setters discard any value.
 * ConvertToDataRow exports ten of these values, following the caller's column names.
 */
using BrileDex.iDSecure.db;
using System;
using System.Data;
using System.Threading.Tasks;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportEmailAccess : DALobject
    {
        public ReportEmailAccess()
        {
        }

        /// <summary>
        /// Each read builds a fresh Logs object carrying only the stored event and cause, which are
        /// -1 when their columns were null. EmailSender.GetEventAccess turns that object into the
        /// access text.
        /// </summary>
        public string access_type
        {
            get
            {
                BrileDex.iDSecure.db.Logs log = new iDSecure.db.Logs()
                {
                    @event = this.log_id_event,
                };

                log.idCause = this.log_id_cause;

                return Access.Task.Email.EmailSender.GetEventAccess(log);
            }
            set
            {
            }
        }

        public string device_name
        {
            get;
            set;
        }

        public long id
        {
            get;
            set;
        }
        public long status_id
        {
            get;
            set;
        }

        /// <summary>
        /// Left at DateTime.MinValue when FillData fails before reaching it, and the string
        /// property then formats that value.
        /// </summary>
        DateTime creation_date_dt;
        public string creation_date
        {
            get
            {
                return creation_date_dt.ToString();
            }
            set
            {
            }
        }
        DateTime last_update_date_dt;
        public string last_update_date { 
            get
            {
                return last_update_date_dt.ToString();
            }
            set
            {
            }
        }
        public long user_id { get; set; }
        public string user_name { get; set; }
        public string area_name { get; set; }
        public string error { get; set; }
        public string email_rule_name { get; set; }

        int log_id_cause;
        int log_id_event;

        /// <summary>
        /// Status codes 0, 1 and 2 have their own translation keys, and every other code, such as
        /// 5, uses the "EmailAccessIntegrated3" key.
        /// </summary>
        public string status
        {
            get
            {
                if (status_id == 0)
                    return BrileDex.Core.Resources.Localization.Translate("EmailAccessIntegrated0");
                else if (status_id == 1)
                    return BrileDex.Core.Resources.Localization.Translate("EmailAccessIntegrated1");
                else if (status_id == 2)
                    return BrileDex.Core.Resources.Localization.Translate("EmailAccessIntegrated2");
                else
                    return BrileDex.Core.Resources.Localization.Translate("EmailAccessIntegrated3");
            }
            set
            {
            }
        }

        public override string TAG
        {
            get
            {
                return "ReportEmailAccess";
            }
        }

        /// <summary>
        /// Column order: id, creation date, user name, user id, rule name, area, last update,
        /// status, error, log cause, log event, device. Nullable columns become an empty string or
        /// -1. A null in id, either date or status throws, and the catch leaves the remaining
        /// fields unset.
        /// </summary>
        internal void FillData()
        {
            try
            {
                this.id = Convert.ToInt64(DataRow.ItemArray[0]);
                this.creation_date_dt = Convert.ToDateTime(DataRow.ItemArray[1]);
                this.user_name = DataRow.ItemArray[2] != DBNull.Value ? DataRow.ItemArray[2].ToString() : string.Empty;
                this.user_id = DataRow.ItemArray[3] != DBNull.Value ? Convert.ToInt64(DataRow.ItemArray[3]) : -1;
                this.email_rule_name = DataRow.ItemArray[4] != DBNull.Value ? DataRow.ItemArray[4].ToString() : string.Empty;
                this.area_name = DataRow.ItemArray[5] != DBNull.Value ? DataRow.ItemArray[5].ToString() : string.Empty;
                this.last_update_date_dt = Convert.ToDateTime(DataRow.ItemArray[6]);
                this.status_id = Convert.ToInt64(DataRow.ItemArray[7]);
                // No DBNull check is needed here, because DBNull.ToString() returns an empty
                // string.
                this.error = DataRow.ItemArray[8].ToString();
                this.log_id_cause = DataRow.ItemArray[9] != DBNull.Value ? Convert.ToInt32(DataRow.ItemArray[9]) : -1;
                this.log_id_event = DataRow.ItemArray[10] != DBNull.Value ? Convert.ToInt32(DataRow.ItemArray[10]) : -1;
                this.device_name = DataRow.ItemArray[11] != DBNull.Value ? DataRow.ItemArray[11].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
            }

        }

        //to dataset usage
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            // Exports area, dates, rule, error, status, user id, user name, access type and device
            // by position in cols; id and status_id are never written.
            DataRow row = tb.NewRow();

            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "area_name")
                {
                    row[i] = area_name;
                }
                else if (cols[i] == "creation_date")
                {
                    row[i] = creation_date;
                }
                else if (cols[i] == "email_rule_name")
                {
                    row[i] = email_rule_name;
                }
                else if (cols[i] == "error")
                {
                    row[i] = error;
                }
                else if (cols[i] == "last_update_date")
                {
                    row[i] = last_update_date;
                }
                else if (cols[i] == "status")
                {
                    row[i] = status;
                }
                else if (cols[i] == "user_id")
                {
                    row[i] = user_id;
                }
                else if (cols[i] == "user_name")
                {
                    row[i] = user_name;
                }
                else if (cols[i] == "access_type")
                {
                    row[i] = access_type;
                }
                else if (cols[i] == "device_name")
                {
                    row[i] = device_name;
                }
            }

            return row;
        }

    }
}

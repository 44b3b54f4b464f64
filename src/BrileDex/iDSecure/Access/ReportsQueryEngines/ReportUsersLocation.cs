/*
 * Tracks where a user was last seen, for the location report. Entries come from a DALobject
 * DataRow through FillData or from the constructors. The two Overwrite methods move a user outside
 * the building when the last log time is stale, and a null time leaves them without effect.
 * UpdateLocation merges a newer record for the same user, and ConvertToDataRow exports name and
 * area by column name.
 */
using System;
using System.Data;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportUsersLocation: DALobject
    {
        public string user_name { get; set; }
        /// <summary>
        /// Last log time; it is null when no log exists and is read outside the class only through
        /// GetTime.
        /// </summary>
        DateTime? time;
        public bool is_external;
        public string area_name { get; set; }
        public long user_id = -1;
        public long user_type_id = -1;

        /// <summary>
        /// Returns DateTime.MinValue for a missing time, so such an entry compares earlier than any
        /// real log time.
        /// </summary>
        internal DateTime GetTime() {
            if (time.HasValue)
            {
                return Convert.ToDateTime(time);
            }
            return DateTime.MinValue;
        }           

        public ReportUsersLocation() {
            is_external = false;
        }

        /// <summary>
        /// Builds an entry for a user with no log: it is marked external, its area is set to the
        /// translated outside label, and its time is left null.
        /// </summary>
        public ReportUsersLocation(Users user)
        {
            this.user_name = user.name;
            this.user_type_id = user.idType;
            this.user_id = Convert.ToInt64(user.id);
            is_external = true;
            this.area_name = Core.Resources.Localization.Translate("OutsideBulding");                
        }

        public ReportUsersLocation(long userId, string userName, long idType, string areaName, bool isExternal, DateTime timeLastLog)
        {
            this.user_name = userName;
            this.user_type_id = idType;
            this.user_id = userId;
            this.is_external = isExternal;
            this.area_name = areaName;
            this.time = timeLastLog;
        }

        public override string TAG
        {
            get
            {
                return "ReportUsersLocation";
            }
        }

        /// <summary>
        /// Compares calendar dates on the local clock: a log from 23:59 yesterday counts as old,
        /// and one from 00:01 today does not.
        /// </summary>
        internal void OverwriteIfLogIsNotFromToday()
        {
            if (!time.HasValue)
            {
                return;
            }
            DateTime log = Convert.ToDateTime(time);
            if (log.Date < DateTime.Now.Date)
            {
                this.is_external = true;
                this.area_name = Core.Resources.Localization.Translate("OutsideBulding");                
            } 
        }

        internal void OverwriteIfLogIsOld(int numberOfDays)
        {
            if (!time.HasValue)
            {
                return;
            }
            DateTime log = Convert.ToDateTime(time);            
            // Staleness is decided by Online.CheckIfLogIsOldForADE, applied to a Logs object
            // carrying only this time.
            if (Online.CheckIfLogIsOldForADE(new Logs() { time =  log}))
            {
                this.is_external = true;
                this.area_name = Core.Resources.Localization.Translate("OutsideBulding");
            }
        }

        /// <summary>
        /// Expects columns at fixed positions: 0 name, 1 time, 2 area, 3 external flag, 4 user id,
        /// 5 user type id. Column 5 is converted without a null check, so it must hold a value.
        /// </summary>
        internal void FillData()
        {
            user_name = DataRow.ItemArray[0].ToString();
            user_type_id = Convert.ToInt64(DataRow.ItemArray[5]);
            if (DataRow.ItemArray[1] != DBNull.Value)
            {
                this.time = Convert.ToDateTime(DataRow.ItemArray[1]);
            }
            else
            {
                this.time = null;
            }           
            if (DataRow.ItemArray[4] != DBNull.Value)
            {
                // A null id keeps the previous value, which is -1 on a freshly built object.
                this.user_id = Convert.ToInt64(DataRow.ItemArray[4]);
            }         
            if (DataRow.ItemArray[3] != DBNull.Value)
            {
                int isExternal = Convert.ToInt32(DataRow.ItemArray[3]);
                is_external = (isExternal != 0);
            }

            // Checked after the external flag, so a null area overrides column 3 and marks the
            // user external with the translated not-available label.
            if (DataRow.ItemArray[2] != DBNull.Value)
            {
                area_name = DataRow.ItemArray[2].ToString();
            }
            else
            {                
                is_external = true;
                area_name = Core.Resources.Localization.Translate("NotAvailable");
            }
        }

        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            DataRow newLinha = tb.NewRow();
            for(int i=0;i<cols.Length;i++)
            {
                if (cols[i] == "user_name")
                {
                    newLinha[i] = user_name;
                }
                else if(cols[i] == "area_name")
                {
                    newLinha[i] = area_name;
                }
            }            
            return newLinha;
        }

        /// <summary>
        /// Applies only when the user ids match; name and user type stay as they were.
        /// </summary>
        internal void UpdateLocation(ReportUsersLocation updatedUserLocation)
        {
            if (updatedUserLocation.user_id == this.user_id)
            {
                this.time = updatedUserLocation.time;
                this.is_external = updatedUserLocation.is_external;
                this.area_name = updatedUserLocation.area_name;
            }            
        }
    }
}

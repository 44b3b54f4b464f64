/*
 * Holds one row for both parking reports, either a parking event or a vehicle's current location.
 * FillData reads the raw DataRow by position, with a flag that chooses the seven-column detailed
 * layout or the six-column current-status layout. The time, totalmin and status properties are
 * computed for display from time_dt, totalmin_int and status_int, and their setters discard any
 * value. Empty vehicle, user and company values are replaced by translated placeholder text.
 */
using BrileDex.iDSecure.db;
using System;
using System.Data;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportVehiclesAndParkingsStatus : DALobject
    {
        //display parking status
        public System.DateTime time_dt;
        /// <summary>
        /// 1 shows as "InsideParking", 2 as "OutsideParking", and any other value as an empty
        /// string.
        /// </summary>
        public int status_int;

        public long id { get; set; }
        public string parking { get; set; }
        public string vehicle { get; set; }
        public string username { get; set; }
        public string company { get; set; }

        public int totalmin_int { get; set; }
        /// <summary>
        /// Formats minutes as hours:minutes, padded to at least two digits each; 135 gives "02:15"
        /// and 1500 gives "25:00", since hours do not wrap at 24.
        /// </summary>
        public string totalmin { 
            get
            {
                int hours = totalmin_int / 60;
                int min = totalmin_int % 60;
                return string.Format("{0}:{1}", hours.ToString("00"), 
                    min.ToString("00"));
            } 
            // Empty setter: an assigned value is dropped and the getter always derives from
            // totalmin_int.
            set
            {

            } 
        }
        
        public string time
        {
            get
            {
                // Formatted with DateTime.ToString, so the text follows the current culture.
                return time_dt.ToString();
            }
            set
            {
            }
        }

        public string status
        {
            get
            {
                if (status_int == 1)
                    return Core.Resources.Localization.Translate("InsideParking");
                else if (status_int == 2)
                    return Core.Resources.Localization.Translate("OutsideParking");
                else
                    return string.Empty;
            }
            set
            {
            }
        }

        public override string TAG
        {
            get
            {
                return "ReportCurrentParkingsStatus";
            }
        }

        //to dataset usage
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            // Copies the display values, not the raw fields, at each column's position in cols; id
            // is never exported.
            DataRow row = tb.NewRow();

            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "parking")
                {
                    row[i] = parking;
                }
                else if (cols[i] == "vehicle")
                {
                    row[i] = vehicle;
                }
                else if (cols[i] == "username")
                {
                    row[i] = username;
                }
                else if (cols[i] == "company")
                {
                    row[i] = company;
                }
                else if (cols[i] == "time")
                {
                    row[i] = time;
                }
                else if (cols[i] == "status")
                {
                    row[i] = status;
                }
                else if (cols[i] == "totalmin")
                {
                    row[i] = totalmin;
                }

            }

            return row;
        }

        /// <summary>
        /// true reads id, parking, vehicle, username, company, time and status at positions 0 to 6;
        /// false reads parking, vehicle, username, company, time and totalmin at 0 to 5.
        /// </summary>
        internal void FillData(bool isDetailedParking)
        {
            try
            {
                if (isDetailedParking)
                {
                    this.id = Convert.ToInt64(DataRow.ItemArray[0]);
                    this.parking = DataRow.ItemArray[1] != DBNull.Value ? DataRow.ItemArray[1].ToString() : string.Empty;
                    this.vehicle = DataRow.ItemArray[2] != DBNull.Value ? DataRow.ItemArray[2].ToString() : string.Empty;
                    this.username = DataRow.ItemArray[3] != DBNull.Value ? DataRow.ItemArray[3].ToString() : string.Empty;
                    this.company = DataRow.ItemArray[4] != DBNull.Value ? DataRow.ItemArray[4].ToString() : string.Empty;
                    this.time_dt = Convert.ToDateTime(DataRow.ItemArray[5]);
                    this.status_int = Convert.ToInt32(DataRow.ItemArray[6]);
                }
                else
                {
                    this.parking = DataRow.ItemArray[0] != DBNull.Value ? DataRow.ItemArray[0].ToString() : string.Empty;
                    this.vehicle = DataRow.ItemArray[1] != DBNull.Value ? DataRow.ItemArray[1].ToString() : string.Empty;
                    this.username = DataRow.ItemArray[2] != DBNull.Value ? DataRow.ItemArray[2].ToString() : string.Empty;
                    this.company = DataRow.ItemArray[3] != DBNull.Value ? DataRow.ItemArray[3].ToString() : string.Empty;
                    this.time_dt = Convert.ToDateTime(DataRow.ItemArray[4]);
                    this.totalmin_int = Convert.ToInt32(DataRow.ItemArray[5]);

                    // The current-status query has no status column, and every row it returns is a
                    // vehicle now inside a parking.
                    this.status_int = 1;
                }

                // Trimmed first because the concatenated "brand model plate" can be only spaces
                // when its parts are empty, and that should also show "NoVehicleFound".
                this.vehicle = this.vehicle.Trim();
                if (String.IsNullOrEmpty(this.vehicle))
                {
                    this.vehicle = Core.Resources.Localization.Translate("NoVehicleFound");
                }
                if (String.IsNullOrEmpty(this.username))
                {
                    this.username = Core.Resources.Localization.Translate("NoUserFound");
                }
                if (String.IsNullOrEmpty(this.company))
                {
                    this.company = Core.Resources.Localization.Translate("NoCompanyFound");
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}

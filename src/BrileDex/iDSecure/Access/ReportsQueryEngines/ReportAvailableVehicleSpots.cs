/*
 * Holds one row of an available-spots report: a parking or company name with its count of
 * available spots and total spots. FillData reads the row's DataRow by position, and its flag
 * decides whether column 0 fills parking or company. ConvertToDataRow copies the values into a new
 * row of a caller-supplied table, following the caller's column list. Exceptions in FillData are
 * caught and ignored, so a failed conversion leaves that field and all later fields at their prior
 * values.
 */
using BrileDex.iDSecure.db;
using System;
using System.Data;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportAvailableVehicleSpots : DALobject
    {
        #region Report
        public string parking
        {
            get;
            set;
        }

        public string company
        {
            get;
            set;
        }

        public int qty_available_spots
        {
            get;
            set;

        }

        public int qty_total_spots
        {
            get;
            set;
        }
        #endregion

        public override string TAG
        {
            get
            {
                return "ReportAvailableVehicleSpots";
            }
        }

        /// <summary>
        /// Fills row[i] by position i in cols, not by the table's column names; unknown names leave
        /// that cell at its default. NewRow does not add the row to tb, so the caller must add it.
        /// </summary>
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            DataRow row = tb.NewRow();

            for (int i = 0; i < cols.Length; i++)
            {
                if(cols[i] ==  "parking")
                {
                    row[i] = parking;
                }
                else if (cols[i] == "company")
                {
                    row[i] = company;
                }
                else if (cols[i] == "qty_available_spots")
                {
                    row[i] = qty_available_spots;
                }
                else if (cols[i] == "qty_total_spots")
                {
                    row[i] = qty_total_spots;
                }

            }

            return row;
        }

        /// <summary>
        /// Expects columns 0 to 2 as name, available count and total count; isByParking sends the
        /// name to parking, otherwise to company.
        /// </summary>
        internal void FillData(bool isByParking)
        {
            try
            {
                if (isByParking)
                {
                    parking = DataRow.ItemArray[0] != DBNull.Value ? DataRow.ItemArray[0].ToString() : string.Empty;
                }
                else
                {
                    company = DataRow.ItemArray[0] != DBNull.Value ? DataRow.ItemArray[0].ToString() : string.Empty;
                }
                // Convert.ToInt32 throws on a DBNull count; the catch below then leaves the count
                // unchanged, which is 0 on a fresh object.
                qty_available_spots = Convert.ToInt32(DataRow.ItemArray[1]);
                qty_total_spots = Convert.ToInt32(DataRow.ItemArray[2]);

            }
            catch(Exception ex)
            {
                
            }
        }
    }
}

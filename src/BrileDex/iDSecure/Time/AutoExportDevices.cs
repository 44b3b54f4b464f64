/*
 * A table row linking an auto-export entry to a device. Set replaces one entry's device list: it
 * saves a row per given device id, then deletes that entry's rows whose ids were not produced by
 * those saves.
 */
using System;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    [TableAttribute]
    public class AutoExportDevices : DALobject
    {
        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute]
        public long idAutoExport { get; set; }

        [ColumnAttribute]
        public long idDevice { get; set; }

        public static void Set(long? idAutoExport, long idOperator, long[] values)
        {
            // Without an auto-export id nothing is saved or deleted.
            if (!idAutoExport.HasValue)
            {
                return;
            }

            String SQL = "";

            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    AutoExportDevices t = new AutoExportDevices
                    {
                        idAutoExport = idAutoExport.Value,
                        idDevice = values[i],
                    };
                    // Only rows whose save returns a positive result add their id to the
                    // comma-separated keep list.
                    if (DAL.Save<AutoExportDevices>(t, idOperator, true, false) > 0)
                    {
                        SQL = SQL + t.id + ",";
                    }
                }
            }

            if (SQL.Length > 0)
            {
                // Drops the trailing comma, turning "3,4," into "3,4".
                SQL = " AND NOT id IN(" + SQL.Substring(0, SQL.Length - 1) + ")";
            }

            // With null or empty values, or no successful save, SQL stays empty and every row of
            // this auto-export is deleted.
            DAL.ExecuteNonQuery("DELETE FROM AutoExportDevices WHERE idAutoExport=" + idAutoExport + SQL, new object[0]);
        }

        public override string TAG
        {
            get { return id.ToString(); }
        }
    }
}

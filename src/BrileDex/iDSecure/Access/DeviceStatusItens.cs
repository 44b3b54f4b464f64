/*
 * Builds a device status snapshot from a DataRow. lastOnline and lastLog are read as nullable, so
 * a DBNull time becomes null instead of throwing.
 */
using System;
using System.Data;

namespace BrileDex.iDSecure.Access
{
    public class DeviceStatusItens
    {
        public long idDevice;
        public Boolean online;
        public DateTime? lastOnline;
        public DateTime? lastLog;

        /// <summary>
        /// Expects idDevice, online, lastOnline and lastLog columns in the row.
        /// </summary>
        public static DeviceStatusItens FromRow(DataRow row)
        {
            return new DeviceStatusItens
            {
                idDevice = Util.GetLong(row["idDevice"], 0),
                online = Util.GetBool(row["online"]),
                lastOnline = row.Field<DateTime?>("lastOnline"),
                lastLog = row.Field<DateTime?>("lastLog")
            };
        }
    }
}

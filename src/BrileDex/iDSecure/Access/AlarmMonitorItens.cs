/*
 * Turns one DataRow of alarm data into a flat object. Numeric ids and the model are converted
 * through Util helpers, while the time and text columns use typed Field reads.
 */
using System;
using System.Data;

namespace BrileDex.iDSecure.Access
{
    public class AlarmMonitorItens
    {
        public long idAlarm { get; set; }
        public int idCause { get; set; }
        public int idEvent { get; set; }
        public DateTime time { get; set; }
        public string cause { get; set; }
        public string @event { get; set; }
        public long idUser { get; set; }
        public string name { get; set; }
        public int model { get; set; }
        public string device { get; set; }

        /// <summary>
        /// The row must contain every column read below, or the lookup throws. name and device come
        /// from the userName and deviceName columns.
        /// </summary>
        public static AlarmMonitorItens FromRow(DataRow row)
        {
            // A DBNull time makes Field<DateTime> throw, while DBNull text columns become null
            // strings.
            return new AlarmMonitorItens
            {
                idAlarm = Util.GetLong(row["idAlarm"], 0),
                idCause = Util.GetInt(row["idCause"], 0),
                idEvent = Util.GetInt(row["idEvent"], 0),
                time = row.Field<DateTime>("time"),
                cause = row.Field<string>("cause"),
                @event = row.Field<string>("event"),
                idUser = Util.GetLong(row["idUser"], 0),
                name = row.Field<string>("userName"),
                model = Util.GetInt(row["model"], 0),
                device = row.Field<string>("deviceName"),
            };
        }
    }
}

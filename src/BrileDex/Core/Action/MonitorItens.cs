/*
 * Maps one row of the access-monitor query to a flat item. Select joins Logs to Devices with an
 * inner join and to Users with a left join, so only logs whose device still exists appear. FromRow
 * reads columns by the aliases Select gives them, such as eventName, deviceName and userName, so
 * rows passed to it must come from that text, with any filter appended.
 */
using System;
using System.Data;
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.Action
{
    /// <summary>
    /// Item do monitoramento de acessos (IAccessServices.Monitor): um log de acesso com usuário, área e equipamento
    /// </summary>
    public class MonitorItens
    {
        public long idLog { get; set; }
        public int idEvent { get; set; }
        public DateTime time { get; set; }
        public string @event { get; set; }
        public string info { get; set; }
        public long idUser { get; set; }
        public string name { get; set; }
        public long idArea { get; set; }
        public string area { get; set; }
        public long idDevice { get; set; }
        public int model { get; set; }
        public string device { get; set; }

        // Nome do evento como no relatório de acessos
        public static string Select => "SELECT l.id idLog, l.event idEvent, " + QueryAccessEngine.EventName("l.event") + " eventName, l.time, l.info, l.idArea, l.area, l.idDevice, d.model, d.name deviceName, u.id idUser, u.name userName " +
            " FROM Logs l " +
            " INNER JOIN Devices d ON l.idDevice = d.id " +
            " LEFT JOIN Users u ON l.idUser = u.id ";

        public static MonitorItens FromRow(DataRow row)
        {
            // A log with no user keeps the left join's nulls: idUser becomes 0 through
            // Util.GetLong and name stays null through the as-cast. time is read with
            // Field<DateTime>, so that column must hold a value.
            return new MonitorItens
            {
                idLog = Util.GetLong(row["idLog"], 0),
                idEvent = Util.GetInt(row["idEvent"], 0),
                time = row.Field<DateTime>("time"),
                @event = row["eventName"] as string,
                info = row["info"] as string,
                idUser = Util.GetLong(row["idUser"], 0),
                name = row["userName"] as string,
                idArea = Util.GetLong(row["idArea"], 0),
                area = row["area"] as string,
                idDevice = Util.GetLong(row["idDevice"], 0),
                model = Util.GetInt(row["model"], 0),
                device = row["deviceName"] as string,
            };
        }
    }
}

using System;
using System.Linq;
using System.Data;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.Diagnostics;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using System.Web;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure.Time
{
    [Table()]
    public class AttLogs
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public DateTime time { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public long idLogOriginal { get; set; }
        [Column]
        public long idLogChange { get; set; }
        [Column]
        public string reason { get; set; }
        [Column]
        public bool registered { get; set; }
        [Column(IsNull = true)]
        public long? idLogType { get; set; }
        [Column(IsNull = true)]
        public int? behavior { get; set; }

        public LogChanges LogChange { get; set; }

        public Logs LogOriginal { get; private set; }

        /// <summary>
        /// Runs one pass per SyncTask signal and exits when WaitOne returns false.
        /// </summary>
        internal static void Work(object state)
        {
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    LogFile.Info();
                    // Also used below to tell whether the batch came back full.
                    int limit = 5000;

                    // The column order here must match the argument order of AddValues below.
                    StringSQLBuilder sql = new StringSQLBuilder("AttLogs", new string[] { "time", "idUser", "idLogOriginal", "idLogChange", "registered", "idLogType", "behavior" }, 100);


                    // Only Event 7 logs not yet copied are taken, oldest first; the NOT IN check
                    // keeps a rerun from inserting duplicates.
                    DataTable t = DAL.Select(limit, 0, @"
SELECT l.time, l.idUser, l.id, l.idLogTypeAtDevice, l.idDevice
, (select lt.id from LogTypes lt inner join DeviceLogTypes dlt on dlt.idLogType = lt.id and lt.idAtDevice = idLogTypeAtDevice and dlt.idDevice = l.idDevice) as idLogType 
, (select lt.behavior from LogTypes lt inner join DeviceLogTypes dlt on dlt.idLogType = lt.id and lt.idAtDevice = idLogTypeAtDevice and dlt.idDevice = l.idDevice) as behavior 
FROM logs l 
WHERE l.Event=7 
AND NOT l.id IN (SELECT idLogOriginal FROM AttLogs) 
ORDER BY l.time
");

                    foreach (DataRow r in t.Rows)
                    {
                        // The subselects return DBNull when the device log type has no match; that
                        // is written as 0.
                        string idLogType = r[5].ToString();
                        if (r[5].ToString() == "") idLogType = "0";

                        string behavior = r[6].ToString();
                        if (r[6].ToString() == "") behavior = "0";

                        // idLogChange and registered always start at 0 for copied logs.
                        sql.AddValues("'" + ((DateTime)r[0]).ToString(DAL.ReturnDateTimeFormat()) + "'", r[1].ToString(), r[2].ToString(), "0", "0", idLogType, behavior);
                    }

                    // Flushes any rows still held by the builder.
                    sql.End();

                    if (sql.Total > 0)
                    {
                        Logger.AddLog(@"Incluido " + sql.Total.ToString() + @" AttLogs(logs)");

                        // A full batch means more logs may be waiting, so "timelogs" is signalled
                        // again instead of waiting for the next trigger.
                        if (limit == sql.Total)
                        {
                            SyncTask.Set("timelogs");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed pass is logged as a warning and the loop waits for the next signal.
                    Logger.AddLog(ex, EventLogEntryType.Warning, false);
                }
            }
        }

    }
}

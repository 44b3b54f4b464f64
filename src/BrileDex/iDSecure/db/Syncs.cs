/*
 * Keeps a queue of synchronization records in an in-memory SQLite table and pushes each record to
 * a device. InitMemoryTable must run first: every method here locks on and uses the single
 * MemoryConnection, and locking on it while it is still null throws. Each Syncs row names an
 * object by table name and id. GetInstance picks the ISendSync handler for that table, Send hands
 * the row to the handler and records the outcome in Situacao, info and dateSync, and Calculate
 * runs the handler's Alloc step. IntegrationLogWork is a separate per-integration pair of shared
 * queues of logs and user ids.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace BrileDex.iDSecure.db {
    [Table]
    public class Syncs {
        /// <summary>
        /// Null until the row is saved; Calculate only deletes a row that has an id.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idDevice { get; set; }
        [Column]
        public string objTable { get; set; }
        [Column]
        public long idTable { get; set; }
        [Column]
        public long? idAtDevice { get; set; }
        [Column]
        public int Situacao { get; set; }
        /// <summary>
        /// Shares storage with Situacao. Send raises Situacao by 10 or 20, so after a send Status
        /// reads the incremented number.
        /// </summary>
        public SyncStatus Status { get { return (SyncStatus)Situacao; } set { Situacao = (int)value; } }
        [Column]
        public DateTime dateChange { get; set; }
        [Column]
        public DateTime? dateSync { get; set; }
        [Column(500)]
        public string info { get; set; }
        [Column(IsNull = true)]
        public long? pis { get; set; }

        public override string ToString() {
            return objTable + ": " + idTable.ToString() + " " + Status.ToString() + ": " + info;
        }
        /// <summary>
        /// Single connection to a private in-memory database. Every access takes a lock on it,
        /// which serializes all queries against the table.
        /// </summary>
        private static SQLiteConnection MemoryConnection;
        /// <summary>
        /// A sqlwhere starting with "SELECT " replaces the whole query, an order containing a quote
        /// or backslash is dropped, and OFFSET is added only together with a positive limit.
        /// Example: List("idDevice=3", "id", 10, 20) runs "SELECT * FROM Syncs WHERE idDevice=3
        /// ORDER BY id LIMIT 10 OFFSET 20".
        /// </summary>
        internal static List<Syncs> List(string sqlwhere = null, string order = null, int limit = 0, int offset = 0, params object[] values) {
            string sql = "SELECT * FROM Syncs";
            if (!string.IsNullOrEmpty(sqlwhere)) {
                if (sqlwhere.StartsWith("SELECT ", StringComparison.InvariantCulture)) {
                    sql = sqlwhere;
                } else {
                    sql += " WHERE " + sqlwhere;
                }
            }
            if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\")) {
                sql += " ORDER BY " + order;
            }
            if (limit > 0) {
                sql += " LIMIT " + limit;
                if (offset > 0) {
                    sql += " OFFSET " + offset;
                }
            }
            DataTable dt;
            lock (MemoryConnection) {
                dt = DAL.Select(MemoryConnection, sql, values);
            }

            List<Syncs> list = new List<Syncs>();
            for (int i = 0; i < dt.Rows.Count; i++) {
                list.Add(DAL.From<Syncs>(dt.Rows[i]));
            }
            return list;
        }

        /// <summary>
        /// Nothing happens for a table without a handler. A failing Alloc leaves the row with
        /// ErrorAlloc and the exception text in info. If Alloc has set SuccessRemoveAlloc the row
        /// is deleted; in every other case it is stamped and saved back.
        /// </summary>
        internal void Calculate() {
            ISendSync sync = GetInstance();
            if (sync != null) {
                try {
                    sync.Alloc(this);
                } catch (Exception ex) {
                    Logger.AddLog("Alloc " + objTable + ": " + idTable.ToString() + " " + Status.ToString() + " ERRO: " + ex.Message);
                    Status = SyncStatus.ErrorAlloc;
                    info = ex.Message;
                }
                if (Status == SyncStatus.SuccessRemoveAlloc) {
                    if (id != null)
                        lock (MemoryConnection) {
                            DAL.Delete<Syncs>(MemoryConnection, id.Value);
                        }
                } else {
                    dateSync = DateTime.Now;
                    lock (MemoryConnection) {
                        DAL.Save(MemoryConnection, this);
                    }
                }
            }
        }

        public static int ExecuteNonQuery(string cSQL, params object[] prms) {
            lock (MemoryConnection) {
                return DAL.ExecuteNonQuery(MemoryConnection, cSQL, prms);
            }
        }
        public static object Select(string cSQL, params object[] prms) {
            lock (MemoryConnection) {
                return DAL.Select(MemoryConnection, cSQL, prms);
            }
        }
        public static long Save(Syncs syncs) {
            lock (MemoryConnection) {
                return DAL.Save(MemoryConnection, syncs);
            }
        }
        /// <summary>
        /// cWhere is appended as SQL text; a result Util.GetInt cannot read gives 0.
        /// </summary>
        public static int Count(string cWhere) {
            lock (MemoryConnection) {
                return Util.GetInt(DAL.ExecuteScalar(MemoryConnection, "SELECT Count(1) FROM Syncs WHERE " + cWhere), 0);
            }
        }
        public static void DeleteSync(long id) {
            lock (MemoryConnection) {
                DAL.Delete<Syncs>(MemoryConnection, id);
            }
        }
        /// <summary>
        /// Each call opens a new empty database and replaces the shared connection, so earlier rows
        /// are gone. The table is created from the Syncs class through DAL.CreateTable.
        /// </summary>
        internal static void InitMemoryTable() {
            MemoryConnection = new SQLiteConnection("Data Source=:memory:;Version=3;New=True");
            MemoryConnection.Open();
            string sqlCreateTable = DAL.CreateTable<Syncs>(MemoryConnection);
            DAL.ExecuteNonQuery(MemoryConnection, sqlCreateTable);
        }

        public static T[] ToArray<T>(string sql, params object[] prm) {
            return Syncs.ToList<T>(sql, prm).ToArray();
        }
        /// <summary>
        /// One line per row, with fields padded to fixed widths so the columns line up.
        /// </summary>
        public static string SyncsToString() {
            string res = "";
            foreach (var sync in Syncs.List()) {
                res += "idSync : " + sync.id.ToString().PadRight(5, ' ');
                res += ", idDevice: " + sync.idDevice.ToString().PadRight(5, ' ');
                res += ", Table: " + sync.objTable.ToString().PadRight(15, ' ');
                res += ", idTable: " + sync.idTable.ToString().PadRight(10, ' ');
                res += ", Status: " + sync.Status.ToString().PadRight(20, ' ');
                res += ", Info: " + sync.info;
                res += "\n";
            }
            return res;
        }
        /// <summary>
        /// Each row's first column is unboxed straight to T, so T must be the exact boxed type the
        /// provider returns for that column.
        /// </summary>
        public static List<T> ToList<T>(string sql, params object[] prm) {
            DataTable dt;
            lock (MemoryConnection) {
                dt = DAL.Select(MemoryConnection, sql, prm);
            }
            List<T> list = new List<T>();
            for (int i = 0; i < dt.Rows.Count; i++) {
                list.Add((T)dt.Rows[i][0]);
            }
            return list;
        }
        /// <summary>
        /// Matching uses the lower-cased table name, but the reflection branch builds the class
        /// name from objTable as stored, so its casing must match the class in
        /// Config.acessoAssembly. A missing class, or one that is not an ISendSync, yields null.
        /// The device argument is used only for "devices".
        /// </summary>
        private ISendSync GetInstance(ISendSync device = null) {
            switch (objTable.ToLower()) {
                case "users":
                    return Users.New();
                case "devices":
                    return device ?? Devices.New();
                case "groups":
                    return new Groups();

                case "logtypes":
                    return LogTypes.New();
                case "areas":
                case "scheduls":
                case "accessrules":
                    return Tools.Config.acessoAssembly.CreateInstance("BrileDex.iDSecure.Access." + objTable) as ISendSync;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Returns true when the row counts as done: it was already past 10 on entry, the handler
        /// succeeded, or the row was deleted. Success adds 10 to Situacao and failure or an
        /// exception adds 20, so a code of 1 becomes 11 or 21. A "DELETE" in info or in the result
        /// removes the row without logging. Otherwise the result is logged. Above 20 the status is
        /// remapped for another try, from 11 to 19 other rows for the same device and object are
        /// removed, and exactly 20 takes neither branch. The row is then saved, and a failed save
        /// is ignored.
        /// </summary>
        internal bool Send(Devices dev) {
            try {
                bool todos = Situacao > 10;
                ISendSync sync = GetInstance(dev);
                if (sync != null) {
                    string res;
                    try {
                        if (sync.Sync(idTable, idAtDevice, Status, dev.Hardware, pis, out res)) {
                            Situacao += 10;
                            todos = true;
                        } else {
                            Situacao += 20;
                        }
                    } catch (Exception ex) {
                        Situacao += 20;
                        res = ex.Message;
                    }
                    if (info == "DELETE" || res == "DELETE") {
                        ExecuteNonQuery("DELETE FROM Syncs WHERE id=" + id, new object[0]);
                        todos = true;
                    } else {
                        string ss = objTable + " " + idTable.ToString() + " " + Status.ToString() + " - " + res;
                        dev.AddLog(ss, true);
                        if (Situacao > 20) {
                            // These checks read the already incremented Situacao, so ErrorInsert
                            // and ErrorUpdate match only when their numbers equal the previous
                            // code plus 10 or 20. Any other value above 20 becomes Cancel.
                            if (Status == SyncStatus.ErrorInsert) {
                                Status = SyncStatus.PendingUpdate;
                            } else if (Status == SyncStatus.ErrorUpdate) {
                                Status = SyncStatus.PendingForceInsert;
                            } else
                                Status = SyncStatus.Cancel;
                            Logger.AddLogDetail(ss + " => Try " + Status.ToString());
                        } else if (Situacao > 10 && Situacao < 20) {
                            // Significa que fez um sucesso e o original deve ser apagado.
                            ExecuteNonQuery("DELETE FROM Syncs WHERE id<>" + id + " AND idDevice=" + idDevice + " AND objTable='" + (objTable ?? "").Replace("'", "''") + "' AND idTable=" + idTable);
                        }
                        dateSync = DateTime.Now;
                        info = res;
                        try {
                            lock (MemoryConnection) {
                                DAL.Save(MemoryConnection, this);
                            }
                        } catch (Exception) {
                        }
                    }
                }
                return todos;
            } catch (Exception ex) {
                // Any other failure is written to the log file and reported as not done.
                Core.Tools.LogFile.Error(ex, "Send");
                return false;
            }
        }
    }

    /// <summary>
    /// Two FIFO queues, incoming logs and user ids, each guarded by a lock on its own list. Every
    /// add calls SyncTask.Set with "integrationCamera" plus the integration id, so the
    /// constructor's integration must be non-null.
    /// </summary>
    public class IntegrationLogWork {
        List<Logs> logsEntrada;
        List<long> usersFoto;
        public Integration integration;

        public void AddLog(Logs logs) {
            lock (logsEntrada) {
                logsEntrada.Add(logs);
            }
            SyncTask.Set("integrationCamera" + integration.id.ToString());
        }

        public void AddUser(long id) {
            lock (usersFoto) {
                usersFoto.Add(id);
            }
            SyncTask.Set("integrationCamera" + integration.id.ToString());
        }

        public void AddListLog(List<Logs> Listlogs) {
            lock (logsEntrada) {
                logsEntrada.AddRange(Listlogs);
            }
            SyncTask.Set("integrationCamera" + integration.id.ToString());
        }
        public void AddListUser(List<long> listIds) {
            lock (usersFoto) {
                usersFoto.AddRange(listIds);
            }
            SyncTask.Set("integrationCamera" + integration.id.ToString());
        }

        /// <summary>
        /// Copies and empties the queue under one lock, so no item added meanwhile is lost or
        /// returned twice.
        /// </summary>
        public List<Logs> GetAndRemoveAllLogs() {
            List<Logs> newLogs = new List<Logs>();
            lock (logsEntrada) {
                newLogs.AddRange(logsEntrada);
                logsEntrada.Clear();
            }
            return newLogs;
        }

        public List<long> GetAndRemoveAllUsers() {
            List<long> newUsers = new List<long>();
            lock (usersFoto) {
                newUsers.AddRange(usersFoto);
                usersFoto.Clear();
            }
            return newUsers;
        }

        /// <summary>
        /// Removes from the front, giving arrival order, and returns null when the queue is empty.
        /// </summary>
        public Logs GetAndRemoveLog() {
            lock (logsEntrada) {
                if (logsEntrada.Count > 0) {
                    Logs log = logsEntrada[0];
                    logsEntrada.RemoveAt(0);
                    return log;
                } else
                    return null;
            }
        }

        public long? GetAndRemoveUser() {
            lock (usersFoto) {
                if (usersFoto.Count > 0) {
                    long user = usersFoto[0];
                    usersFoto.RemoveAt(0);
                    return user;
                } else
                    return null;
            }
        }
        /// <summary>
        /// Looks only at the log queue; queued user ids are not counted.
        /// </summary>
        public bool isEmpty() {
            lock (logsEntrada)
                return logsEntrada.Count == 0;
        }
        public IntegrationLogWork(Integration integration) {
            this.integration = integration;
            logsEntrada = new List<Logs>();
            usersFoto = new List<long>();
        }
    }
}

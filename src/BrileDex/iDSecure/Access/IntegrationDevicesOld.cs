/*
 * Stores camera and event-server integrations, links them to device readers, and runs background
 * workers that react to new access logs. WorkIntegration wakes on the "integration" signal. For
 * each device that has links, it loads that device's integrations, tags them with the device id
 * and registers a task named "integration" plus the device id that runs RunIntegration. AsyncLogs
 * raises that per-device signal after each saved log, and RunIntegration then calls Work on every
 * integration in its list. Digifort integrations forward the logs stored since idLast as HTTP
 * global events; the other types save a camera snapshot as a JPG named by FileName. LoadComplete
 * fills devInfo with the linked readers, and SaveComplete rewrites the link rows from it.
 */
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BrileDex.iDSecure.Tools;
using System.Net;
using BrileDex.Core.Tools;
using System.Drawing;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Link table with one row per device reader attached to an integration; both foreign keys
    /// cascade on delete, so removing a device or an integration also removes its links.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkIntegrationDevices_Credits` FOREIGN KEY (`idDevice`) REFERENCES `Devices` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION, CONSTRAINT `FK02` FOREIGN KEY(`idIntegration`) REFERENCES Integration (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class IntegrationDevices : IDALCheck
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idDevice { get; set; }
        [Column]
        public long idIntegration { get; set; }
        /// <summary>
        /// Reader number on the device; LoadComplete joins on it together with idDevice against
        /// devicerelays.reader.
        /// </summary>
        [Column]
        public long reader { get; set; }

        public void UpdateTable(string language, int Versao, System.Data.Common.DbConnection db = null)
        {
            
        }

        /// <summary>
        /// Schemas older than version 32 still carry an idLast column in this table, which is
        /// dropped here; the progress marker is the idLast column on Integration.
        /// </summary>
        public void AlterTable(string language, int Versao, System.Data.Common.DbConnection db = null)
        {
            if (Versao < 32)
            {
                DAL.DropColumn<IntegrationDevices>("IntegrationDevices", "idLast", db);
            }
        }

        public void CreateTable(string language, System.Data.Common.DbConnection db = null)
        {
            
        }

        public void CreateIndexes(System.Data.Common.DbConnection db = null)
        {
            
        }

        /// <summary>
        /// Builds unsaved link objects, one per number: idDevice is the number, idIntegration is
        /// the number plus one, and reader is the 1-based position; for example, From(10, 20)
        /// yields (10, 11, 1) and (20, 21, 2).
        /// </summary>
        public static IntegrationDevices[] From(params long[] numbers)
        {
            List<IntegrationDevices> list = new List<IntegrationDevices>();
            for (int i = 0; i < numbers.Length; i++)
            {
                list.Add(new IntegrationDevices { idDevice = numbers[i], idIntegration = numbers[i] + 1, reader = i + 1 });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Saves a single link row, and any exception from the save is discarded, so SaveComplete's
        /// loop goes on with the remaining readers.
        /// </summary>
        internal static void Set(long idOperator, long _idDevice, long _idIntegration, int readers)
        {
            try
            {
                DAL.Save(new IntegrationDevices { idDevice = _idDevice, idIntegration = _idIntegration, reader = readers }, idOperator, false, false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Only properties marked Column are persisted; idDeviceFrom and devInfo are runtime state
    /// filled by WorkIntegration and LoadComplete.
    /// </summary>
    [Table]
    public class Integration : DALobject, IDAL, IListResult<Integration>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public int idType { get; set; }
        /// <summary>
        /// Derived from idType through the enum name, and the setter ignores its value; an idType
        /// outside IntegrationTypes yields its number as text, for example "5".
        /// </summary>
        public String tipo {
            get {
                return ((IntegrationTypes)idType).ToString();
            }
            set { }
        }
        [Column]
        public string servidor { get; set; }
        [Column]
        public string host { get; set; }
        [Column]
        public string user { get; set; }
        [Column]
        public string password { get; set; }
        [Column]
        public Boolean saveImageAlarm { get; set; }
        [Column]
        public Boolean saveImageAllow { get; set; }
        [Column]
        public Boolean saveImageDeny { get; set; }
        [Column]
        public Boolean saveImageNotIdentify { get; set; }
        /// <summary>
        /// The saveEvent flags filter Digifort forwarding: Alarm covers logs with idCause above 0,
        /// Allow covers event 7, Deny covers other events with a user, and NotIdentify covers other
        /// events without a user.
        /// </summary>
        [Column]
        public Boolean saveEventAlarm { get; set; }
        [Column]
        public Boolean saveEventAllow { get; set; }
        [Column]
        public Boolean saveEventDeny { get; set; }
        [Column]
        public Boolean saveEventNotIdentify { get; set; }
        /// <summary>
        /// Id of the last Logs row handled. WorkDigiFort reads logs after it and stores it back
        /// when the loop ends; TakePicture only sets it in memory to the newest log id.
        /// </summary>
        [Column]
        public long idLast { get; set; }

        public override string TAG
        {
            get
            {
                return user;
            }
        }

        /// <summary>
        /// Rejects only a new record (id not yet set) of type Digifort when any Digifort row
        /// already exists; edits and other types pass. The count query runs for every new record
        /// before the type is tested.
        /// </summary>
        public void Validate(System.Data.Common.DbConnection db = null)
        {
            if (!id.HasValue && DAL.Count<Integration>("idType="+idType) > 0 && idType == (int)IntegrationTypes.Digifort)
            {
                throw new DALException("Só é possível adicionar uma única integração do tipo Digifort.");
            }
        }

        /// <summary>
        /// Throws nothing, so deletion is never blocked here; it raises the "integration" signal so
        /// WorkIntegration rebuilds the per-device tasks.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            SyncTask.Set("integration");
        }

        /// <summary>
        /// When devInfo was supplied, all link rows of this integration are deleted and one is
        /// saved per DeviceInfo (its id and reader); a null devInfo leaves the links as they are.
        /// id must already hold the saved key, because .Value is read.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (devInfo != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM IntegrationDevices WHERE idIntegration=" + id);
                foreach (DeviceInfo di in devInfo)
                {
                    IntegrationDevices.Set(idOperator, di.id, this.id.Value, di.reader);
                }
            }
            SyncTask.Set("integration");
        }

        /// <summary>
        /// Fills devInfo with the readers linked to this integration. The inner join with
        /// devicerelays gives one row per relay of each linked reader, and a reader with no relay
        /// row is left out; model codes not listed in the CASE come back as NULL.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            String where1 = "WHERE id.idIntegration=" + this.id;
            String select1 = "SELECT d.id, d.name name, CASE d.model WHEN 0 THEN 'iDAccess' WHEN 1 THEN 'iDFit' WHEN 3 THEN 'iDAccessProx' WHEN 4 THEN 'iDBlock' WHEN 5 THEN 'iDBox' WHEN 6 THEN 'iDFlex' END model, dr.reader reader, d.host ip, dr.relay relay ";
            String from1 = "FROM devicerelays dr INNER JOIN integrationdevices id on (id.idDevice = dr.idDevice AND id.reader = dr.reader) INNER JOIN devices d on dr.idDevice = d.id ";
            devInfo = DAL.Array<DeviceInfo>(select1 + from1 + where1, null, 0, 0);
        }

        /// <summary>
        /// Each wake rebuilds the schedule: every device with links gets its own task carrying the
        /// integrations linked to it, and Config.HasCamera becomes true when any IPCamera,
        /// Intelbras or Hikvision integration exists. An exception is logged and the loop waits for
        /// the next signal.
        /// </summary>
        public static void WorkIntegration(object state)
        {
            Thread.CurrentThread.Name = "INT";
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    LogFile.Info("");
                    SyncTask.Clear("integration");
                    foreach (Int64 d in db.DAL.ToList<long>("SELECT DISTINCT idDevice FROM IntegrationDevices"))
                    {
                        // The list is loaded separately for each device and then stamped with that
                        // device's id, which every later log query and file name uses.
                        List<Integration> l = DAL.List<Integration>("id in (SELECT idIntegration FROM IntegrationDevices WHERE idDevice=" + d + ")", null, 0, 0);
                        foreach (Integration o in l)
                        {
                            o.idDeviceFrom = d;
                        }
                        // The task name "integration" plus the device id matches the signal
                        // AsyncLogs sets after saving a log for that device.
                        SyncTask.AddTask("integration" + d, TimeSpan.Zero, RunIntegration, "integration", l);
                    }
                    Config.HasCamera = DAL.Count<Integration>("idType=1 or idType=3 or idType=4") > 0;
                }
                catch (Exception ex)
                {
                    Logger.AddLog(ex, EventLogEntryType.Warning, false);
                }
            }
        }

        /// <summary>
        /// Runs one device's integrations each time its task is signaled; it exits when et.running
        /// is false or the task data is not a List&lt;Integration&gt;, and then logs "Fim".
        /// </summary>
        public static void RunIntegration(object state)
        {
            Thread.CurrentThread.Name = "INT";
            EventTask et = state as EventTask;
            while (SyncTask.WaitOne(et) && et.running)
            {
                LogFile.Info("");
                List<Integration> l = et.data as List<Integration>;
                if (l == null)
                {
                    break;
                }
                foreach (Integration i in l)
                {
                    i.Work();
                }
            }
            Logger.AddLog("Fim");
        }

        public long idDeviceFrom;
        public DeviceInfo[] devInfo { get; set; }

        /// <summary>
        /// Digifort goes to WorkDigiFort, and every other type goes to TakePicture with its type
        /// number; exceptions are discarded so one failing integration does not stop the
        /// RunIntegration loop.
        /// </summary>
        private void Work()
        {
            try
            {
                if (idType == (int)IntegrationTypes.Digifort)
                {
                    WorkDigiFort();
                }
                else
                {
                    TakePicture(idType);
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// An empty value clears where so no filter is applied. Otherwise an OR clause is appended
        /// for each type whose name contains the value, ignoring case, followed by a host LIKE;
        /// "dig" gives "idType = 2 or host like '%dig%'". Single quotes in the LIKE text are
        /// doubled.
        /// </summary>
        public Integration[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value)
        {

            if (String.IsNullOrEmpty(value))
            {
                where = "";
            }
            else
            {
                if (IntegrationTypes.IPCamera.ToString().ToLower().Contains(value.ToLower()))
                {
                    where += "idType = 1 or ";
                }
                if (IntegrationTypes.Digifort.ToString().ToLower().Contains(value.ToLower()))
                {
                    where += "idType = 2 or ";
                }
                if (IntegrationTypes.Intelbras.ToString().ToLower().Contains(value.ToLower()))
                {
                    where += "idType = 3 or ";
                }
                if (IntegrationTypes.Hikvision.ToString().ToLower().Contains(value.ToLower()))
                {
                    where += "idType = 4 or ";
                }
                where += "host like '%" + value.Replace("'", "''") + "%'";
            }
            return DAL.Array<Integration>(where, order, limit, offset, value);
        }

        /// <summary>
        /// Nothing happens without a servidor. The device's logs newer than idLast are read in
        /// ascending id order, each one is filtered by the saveEvent flags and sent as an HTTP GET
        /// to the TriggerGlobalEvent endpoint, and the highest id reached is written back at the
        /// end.
        /// </summary>
        private void WorkDigiFort()
        {
            if (String.IsNullOrEmpty(servidor))
            {
                return;
            }
            String query = "SELECT l.id, l.time, l.idCause, l.Event, l.idUser, u.name FROM Logs l LEFT JOIN Users u ON l.idUser=u.id WHERE l.idDevice=" + idDeviceFrom + " AND l.id>" + idLast + " ORDER BY l.id";
            System.Data.DataTable dt = DAL.Select(query);
            if (dt.Rows.Count == 0)
            {
                Logger.AddLogDetail("WorkDigiFort " + idDeviceFrom + " NO EVENT");
                return;
            }
            Logger.AddLogDetail("WorkDigiFort " + idDeviceFrom + " START");
            WebClient client1 = new WebClient();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string url = "?";
                try
                {
                    System.Data.DataRow dr = dt.Rows[i];
                    // idLast advances before the filters and before the request, so rows that are
                    // skipped or whose request fails are not picked up again on the next run.
                    idLast = Util.GetLong(dr["id"], 0);
                    int idCause = Util.GetInt(dr["idCause"], 0);
                    int nEvent = Util.GetInt(dr["Event"], 0);
                    long idUser = Util.GetLong(dr["idUser"], 0);

                    // idCause 0 means an ordinary access event, sorted into allowed (event 7),
                    // denied (user present) or unidentified (no user); any other cause is an
                    // alarm.
                    if (idCause == 0)
                    {
                        if (!saveEventAllow && nEvent == 7)
                        {
                            Logger.AddLogDetail("!saveEventAllow && nEvent == 7");
                            continue;
                        }
                        if (!saveEventDeny && nEvent != 7 && idUser > 0)
                        {
                            Logger.AddLogDetail("!saveEventDeny && nUser > 0");
                            continue;
                        }
                        if (!saveEventNotIdentify && nEvent != 7 && idUser <= 0)
                        {
                            Logger.AddLogDetail("!saveEventNotIdentify");
                            continue;
                        }
                    }
                    else
                    {
                        if (!saveEventAlarm)
                        {
                            Logger.AddLogDetail("!saveEventAlarm");
                            continue;
                        }
                    }

                    // The event name follows the same order as the filters: BRILEDEX_PANICO, then
                    // BRILEDEX_AUTORIZADO for event 7, then BRILEDEX_NEGADO when a user is
                    // present, else BRILEDEX_DESCONHECIDO. The message reads "name: log id (time:
                    // dd/MM/yyyy HH:mm)".
                    String result;
                    if (idCause > 0)
                    {
                        FileName(idLast, IntLogTipo.Alarme, idDeviceFrom, idUser);
                        // url is assigned inside the call, so the catch block can log the address
                        // that was being requested.
                        result = client1.DownloadString(url = "http://" + servidor + "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_PANICO" +
                                                            "&Message=" + String.Format("{0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", dr["name"], dr["id"], dr["time"], dr["time"]) +
                                                            "&OverrideShowObjects=1;&AuthUser=" + user + "&AuthPass=" + password);
                    }
                    else if (nEvent == 7)
                    {
                        FileName(idLast, IntLogTipo.Autorizado, idDeviceFrom, idUser);
                        result = client1.DownloadString(url = "http://" + servidor + "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_AUTORIZADO" +
                                                            "&Message=" + String.Format("{0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", dr["name"], dr["id"], dr["time"], dr["time"]) +
                                                            "&OverrideShowObjects=1;&AuthUser=" + user + "&AuthPass=" + password);
                    }
                    else if (idUser > 0)
                    {
                        FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, idUser);
                        result = client1.DownloadString(url = "http://" + servidor + "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_NEGADO" +
                                                            "&Message=" + String.Format("{0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", dr["name"], dr["id"], dr["time"], dr["time"]) +
                                                            "&OverrideShowObjects=1;&AuthUser=" + user + "&AuthPass=" + password);
                    }
                    else
                    {
                        FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, idUser);
                        result = client1.DownloadString(url = "http://" + servidor + "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_DESCONHECIDO" +
                                                            "&Message=" + String.Format("{0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", dr["name"], dr["id"], dr["time"], dr["time"]) +
                                                            "&OverrideShowObjects=1;&AuthUser=" + user + "&AuthPass=" + password);
                    }
                    Logger.AddLog("Digifort Event " + nEvent + ": " + result);
                }
                catch (Exception ex)
                {
                    // When a password is set, it is masked as "***" in the logged URL.
                    Logger.AddLogDetail("ERRO: " + (String.IsNullOrEmpty(password) ? url : url.Replace(password, "***")));
                    Logger.AddLog(ex, EventLogEntryType.Warning, false);
                }
            }
            // idLast is persisted once after the loop, so a process stop mid-loop makes the next
            // run start again from the previously stored value.
            DAL.ExecuteNonQuery("UPDATE Integration SET idLast=" + idLast + " WHERE id=" + id);
            Logger.AddLogDetail("WorkDigiFort " + idDeviceFrom + " END");
        }

        /// <summary>
        /// Only the device's newest log is considered, and only if it is at most 5 seconds old by
        /// the server clock. A snapshot is fetched through the Hikvision, Intelbras or Onvif
        /// helper, chosen by type, and saved under a name built from the log's class.
        /// </summary>
        private void TakePicture(int idType)
        {
            String nameLog = "TakePicture";
            // For types 3 and 4 the label is replaced by " Intelbras" or " Hikvision"; every other
            // type gives "TakePicture Onvif".
            if (idType == 3)
            {
                nameLog = " Intelbras";
            }
            else if (idType == 4)
            {
                nameLog = " Hikvision";
            }
            else
            {
                nameLog += " Onvif";
            }
            
            if (String.IsNullOrEmpty(host))
            {
                return;
            }
            String query = "SELECT id, time, idCause, Event, idUser FROM Logs WHERE idDevice=" + idDeviceFrom + " ORDER BY id DESC";
            // Rows are ordered by descending id, so row 0 is the device's newest log.
            System.Data.DataTable dt = DAL.Select(1, 0, query);
            if (dt.Rows.Count == 0)
            {
                Logger.AddLogDetail(nameLog + " " + idDeviceFrom + " NO EVENT");
                return;
            }
            System.Data.DataRow dr = dt.Rows[0];
            idLast = Util.GetLong(dr["id"], 0);
            // time must be a non-null DateTime for this cast. Example: an event at 10:00:00
            // checked at 10:00:07 gives 7 seconds, which is more than 5, so it is skipped; a
            // timestamp ahead of the server clock gives a negative difference and passes.
            DateTime eventDate = (DateTime)dr["time"];
            DateTime serverDate = DateTime.Now;
            TimeSpan diff = serverDate.Subtract(eventDate);
            if (diff.TotalSeconds > 5)
            {
                Logger.AddLogDetail(nameLog + " " + idDeviceFrom + " OLD");
                return;
            }
            Logger.AddLogDetail(nameLog + " " + idDeviceFrom + " START");
            int idCause = Util.GetInt(dr["idCause"], 0);
            int nEvent = Util.GetInt(dr["Event"], 0);
            long idUser = Util.GetLong(dr["idUser"], 0);
            String serverIP = host;
            Bitmap bitmap = null;
            if (idType == (int)IntegrationTypes.Hikvision)
            {
                bitmap = BrileDex.Core.Hikvision.GetBitmap(serverIP, user, password);
            }
            else if (idType == (int)IntegrationTypes.Intelbras)
            {
                bitmap = BrileDex.Core.Intelbras.GetBitmap(serverIP, user, password);
            }
            else
            {
                if (!serverIP.Contains("://"))
                {
                    serverIP = "http://" + serverIP;
                }
                bitmap = BrileDex.Core.Onvif.onvifPicture(serverIP, user, password);
            }
            
            if (bitmap != null)
            {
                String path;
                if (idCause > 0)
                {
                    path = FileName(idLast, IntLogTipo.Alarme, idDeviceFrom, idUser);
                }
                else if (nEvent == 7)
                {
                    path = FileName(idLast, IntLogTipo.Autorizado, idDeviceFrom, idUser);
                }
                else if (idUser > 0)
                {
                    path = FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, idUser);
                }
                else
                {
                    // An unidentified event always uses user 0 in the file name, whatever idUser
                    // holds.
                    path = FileName(idLast, IntLogTipo.NaoIdentificado, idDeviceFrom, 0);
                }
                Logger.AddLog("IMAGEM CAPTURADA " + path);
                bitmap.Save(path);
            }
            Logger.AddLogDetail(nameLog + " " + idDeviceFrom + " END");
        }

        /// <summary>
        /// Does the same as TakePicture's Onvif path, with "WorkOnvif" in its log messages.
        /// </summary>
        private void WorkOnvif()
        {
            if (String.IsNullOrEmpty(host))
            {
                return;
            }
            String query = "SELECT id, time, idCause, Event, idUser FROM Logs WHERE idDevice=" + idDeviceFrom + " ORDER BY id DESC";
            System.Data.DataTable dt = DAL.Select(1, 0, query);
            if (dt.Rows.Count == 0)
            {
                Logger.AddLogDetail("WorkOnvif " + idDeviceFrom + " NO EVENT");
                return;
            }
            System.Data.DataRow dr = dt.Rows[0];
            idLast = Util.GetLong(dr["id"], 0);
            DateTime eventDate = (DateTime)dr["time"];
            DateTime serverDate = DateTime.Now;
            TimeSpan diff = serverDate.Subtract(eventDate);
            if (diff.TotalSeconds > 5)
            {
                Logger.AddLogDetail("WorkOnvif " + idDeviceFrom + " OLD");
                return;
            }
            Logger.AddLogDetail("WorkOnvif " + idDeviceFrom + " START");
            int idCause = Util.GetInt(dr["idCause"], 0);
            int nEvent = Util.GetInt(dr["Event"], 0);
            long idUser = Util.GetLong(dr["idUser"], 0);
            String serverIP = host;
            if (!serverIP.Contains("://"))
            {
                serverIP = "http://" + serverIP;
            }
            Bitmap bitmap = BrileDex.Core.Onvif.onvifPicture(serverIP, user, password);
            if (bitmap != null)
            {
                String path;
                if (idCause > 0)
                {
                    path = FileName(idLast, IntLogTipo.Alarme, idDeviceFrom, idUser);
                }
                else if (nEvent == 7)
                {
                    path = FileName(idLast, IntLogTipo.Autorizado, idDeviceFrom, idUser);
                }
                else if (idUser > 0)
                {
                    path = FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, idUser);
                }
                else
                {
                    path = FileName(idLast, IntLogTipo.NaoIdentificado, idDeviceFrom, 0);
                }
                Logger.AddLog("IMAGEM CAPTURADA " + path);
                bitmap.Save(path);
            }
            Logger.AddLogDetail("WorkOnvif " + idDeviceFrom + " END");
        }

        /// <summary>
        /// The name is appended straight to Config.IntegrationPath, so that path needs its trailing
        /// separator; log 125, Alarme, device 3, user 7 gives "125-alarme-d3-u7.jpg".
        /// </summary>
        private static String FileName(long logID, IntLogTipo tipo, long deviceID, long userID)
        {
            return String.Format("{0}{1}-{2}-d{3}-u{4}.jpg", Config.IntegrationPath, logID, tipo.ToString().ToLower(), deviceID, userID);
        }
    }

    public enum Modules
    {
        VISITOR = 100,
        MONITOR = 101,
        GROUPS = 105,
        COMPANIES = 106,
        AREAS = 122,
        SCHEDULES = 123,
        ACCESSRULES = 124,
        TOOLS = 140,
        INTEGRATION = 141,
        GROUPSVISITORS = 142,
        EMAILRULES = 143,
        VEHICLES = 144,
        TIPOS_DE_CREDITOS = 145,
        TIPOS_DE_CREDITOS_USUARIOS = 146,
        VEHICLERULES = 147,
        PARKINGS = 148,
        PARKINGSPOTS = 149,

    }
    /// <summary>
    /// The raw numbers 1 to 4 also appear in Search's SQL and in the HasCamera count, so
    /// renumbering requires changing those strings too.
    /// </summary>
    public enum IntegrationTypes
    {
        IPCamera = 1,
        Digifort = 2,
        Intelbras = 3,
        Hikvision = 4
    }

    /// <summary>
    /// The lower-cased name is the category part of snapshot file names, as in "naoautorizado".
    /// </summary>
    public enum IntLogTipo
    {
        NaoIdentificado = 1,
        NaoAutorizado = 2,
        Autorizado = 3,
        Alarme = 4
    }
}

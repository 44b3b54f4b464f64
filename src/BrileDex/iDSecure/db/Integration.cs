/*
 * Stores camera and video-server integrations as database rows and turns access-control log events
 * into camera snapshots or remote event calls. WorkIntegration rebuilds the static
 * listIntegrations from the Integration table and registers one takePhoto task per integration,
 * with an IntegrationLogWork as its data. AddLogToIntegrations and AddUserToIntegrations feed
 * those queues from outside. takePhoto drains them and passes the batches to Work, which either
 * calls WorkDigiFort or captures one picture per batch and saves it under a name built by FileName
 * or UserFileName. The static mutex keeps a rebuild from running at the same time as a drain pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    using BrileDex.Core;

    using System.Data;
    using System.Data.Common;
    using System.Threading;

    using LogFile = BrileDex.Core.Tools.LogFile;

    [Table]
    public class Integration : DALobject, IDAL, IListResult<Integration>
    {
        /// <summary>
        /// One worker per integration that has an id, replaced as a whole each time WorkIntegration
        /// runs; the static Add*ToIntegrations methods find workers here by integration id.
        /// </summary>
        static List<IntegrationLogWork> listIntegrations = new List<IntegrationLogWork>();
        /// <summary>
        /// Held by WorkIntegration during a rebuild and by every takePhoto pass, so a drain pass
        /// never runs while listIntegrations is being cleared and refilled.
        /// </summary>
        public static Mutex mutex = new Mutex();
        /// <summary>
        /// Device whose logs WorkDigiFort and WorkOnvif read; it is a plain field with no Column
        /// attribute, unlike the persisted properties.
        /// </summary>
        public long idDeviceFrom;

        /// <summary>
        /// Device/reader pairs linked to this integration: LoadComplete fills it, and SaveComplete
        /// writes it back when it is not null.
        /// </summary>
        public DeviceInfo[] devInfo { get; set; }
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public int idType { get; set; }
        /// <summary>
        /// Read-only text form of idType. Values assigned to it are discarded, so idType stays the
        /// only stored type.
        /// </summary>
        public string tipo
        {
            get => ((IntegrationTypes)idType).ToString();
            set { }
        }
        [Column]
        public string name { get; set; }
        [Column]
        public string servidor { get; set; }
        [Column]
        public string host { get; set; }
        [Column]
        public string port { get; set; }
        [Column]
        public string user { get; set; }
        [Column]
        public string password { get; set; }
        [Column]
        public bool saveImageAlarm { get; set; }
        [Column]
        public bool saveImageAllow { get; set; }
        [Column]
        public bool saveImageDeny { get; set; }
        [Column]
        public bool saveImageNotIdentify { get; set; }
        [Column]
        public bool saveEventAlarm { get; set; }
        [Column]
        public bool saveEventAllow { get; set; }
        [Column]
        public bool saveEventDeny { get; set; }
        [Column]
        public bool saveEventNotIdentify { get; set; }
        [Column]
        public long idLast { get; set; }
        /// <summary>
        /// Tags this object with its login user name.
        /// </summary>
        public override string TAG
        {
            get => user;
        }

        [Column]
        public string server { get; set; }
        [Column]
        public int camera { get; set; }

        /// <summary>
        /// Applies only to new rows (no id yet). Of all the types, only the one that Work sends to
        /// WorkDigiFort is limited, to a single row, checked by counting existing rows of that
        /// idType.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            if (!id.HasValue)
                if (DAL.Count<Integration>("idType=" + idType) > 0 && idType == (int)IntegrationTypes.Digifort)
                    throw new DALException("Só é possível adicionar uma única integração do tipo Digifort.");
        }

        public void CanDelete(long id, long idOperator)
        {
            // Uses the same "integration" key that WorkIntegration clears and that the camera
            // tasks are registered under.
            SyncTask.Set("integration");
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            // A null devInfo leaves the stored links untouched. An empty array deletes all links
            // and adds none back.
            if (devInfo != null)
            {
                // Replaces the links instead of merging them: old rows for this integration are
                // deleted, then one IntegrationDevices row is written for each DeviceInfo with its
                // reader. A failed insert is logged inside Set and skipped.
                DAL.ExecuteNonQuery("DELETE FROM IntegrationDevices WHERE idIntegration=" + id);

                foreach (var dev in devInfo)
                    IntegrationDevices.Set(idOperator, dev.id, id.Value, dev.reader);
            }

            SyncTask.Set("integration");
        }

        public void LoadComplete(int level = 0)
        {
            // "id" here is the alias given to integrationdevices in the FROM clause, not this
            // object's id column.
            var where = $"WHERE id.idIntegration={id}";

            // Maps each device's numeric model to a name in SQL and returns reader, host (as ip)
            // and relay for each linked device relay.
            var fields = "SELECT d.id, d.name name, "
                                + "CASE d.model "
                                + "WHEN 0 THEN 'iDAccess' "
                                + "WHEN 1 THEN 'iDAccess_Pro' "
                                + "WHEN 3 THEN 'iDAccess_Nano' "
                                + "WHEN 4 THEN 'iDFit' "
                                + "WHEN 5 THEN 'iDAccessProx' "
                                + "WHEN 6 THEN 'iDBlock' "
                                + "WHEN 7 THEN 'iDBlock_Braco' "
                                + "WHEN 8 THEN 'iDBlock_Balcao' "
                                + "WHEN 9 THEN 'iDBlock_Pne' "
                                + "WHEN 10 THEN 'iDBox' "
                                + "WHEN 11 THEN 'iDFlex' "
                                + "WHEN 12 THEN 'iDX' "
                                + "WHEN 13 THEN 'iDClass' "
                                + "WHEN 14 THEN 'iDUHF' "
                                + "WHEN 15 THEN 'iDFace' "
                                + "WHEN 16 THEN 'iDBlock_Facial' "
                                + "WHEN 17 THEN 'iDBlock_Next'"
                                + "END model, dr.reader reader, d.host ip, dr.relay relay ";
            // A relay row is included only when its device and reader both match a link row for
            // this integration.
            var from = "FROM devicerelays dr "
                                + "INNER JOIN integrationdevices id on (id.idDevice = dr.idDevice AND id.reader = dr.reader) "
                                + "INNER JOIN devices d on dr.idDevice = d.id ";

            devInfo = DAL.Array<DeviceInfo>(fields + from + where);
        }

        public static Integration GetIntegration(long id)
        {
            var integration = DAL.Load<Integration>(id);
            return integration;
        }

        /// <summary>
        /// Finds every integration linked to this device and reader through integrationDevices and
        /// puts the log in each matching worker's queue. If an integration has no worker (for
        /// example, one added since the last rebuild), a message is logged and the log is dropped
        /// for it.
        /// </summary>
        public static void AddLogToIntegrations(Logs log, long idDevice, int reader)
        {
            var ids = DAL.ToList<long>($"select distinct idIntegration from integrationDevices intDev inner join deviceRelays dr on intDev.idDevice = dr.idDevice where intDev.idDevice = @value1 and intDev.reader = @value2", idDevice, reader);
            foreach (var idIntegration in ids)
            {
                var integ = listIntegrations.Find(x => x.integration.id == idIntegration);
                if (integ == null) Logger.AddLog($"Não foi encontrada a thread da camera com id = " + idIntegration + ".");
                else integ.AddLog(log);
            }
        }


        /// <summary>
        /// Puts a user id in the queue of one integration's worker; when no worker exists, it logs
        /// a message and returns.
        /// </summary>
        public static void AddUserToIntegrations(long id, long idIntegration)
        {
            var integ = listIntegrations.Find(x => x.integration.id == idIntegration);
            if (integ == null)
            {
                Logger.AddLog($"Não foi encontrada a thread da camera com id = " + idIntegration + ".");
                return;
            }

            integ.AddUser(id);
        }

        /// <summary>
        /// Loops for as long as SyncTask.WaitOne returns true for this task. Each pass rebuilds all
        /// workers and their takePhoto tasks from the current Integration rows.
        /// </summary>
        public static void WorkIntegration(object state)
        {
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    // Wait for any takePhoto pass in progress to finish before replacing the
                    // worker list. The finally block releases the mutex even when the rebuild
                    // throws.
                    mutex.WaitOne();
                    listIntegrations.Clear();
                    LogFile.Info($"Recriar threads de integração");
                    Logger.AddLog("Recriar threads de integração");
                    // Clears the "integration" key before the new tasks are added under the same
                    // key.
                    SyncTask.Clear("integration");

                    var idDevices = DAL.ToList<long>($"SELECT DISTINCT idDevice FROM IntegrationDevices");
                    var idIntegrations = DAL.ToList<long>($"SELECT id FROM Integration");

                    var listTask = new List<BrileDex.Core.Task.SyncThread>();
                    var lists = DAL.List<Integration>();
                    foreach (var integrations in lists)
                    {
                        // Rows without an id cannot be matched by AddLogToIntegrations, so they
                        // get no worker or task and are only logged.
                        if (!integrations.id.HasValue)
                        {
                            Logger.AddLog($"A integracao com ip " + integrations.host + " tem id = null. Ela será desconsiderada");
                            LogFile.Error(new Exception("Integração " + integrations.host + "com id nulo:"), $"A integracao com ip " + integrations.host + " tem id = null. Ela será desconsiderada");
                        }
                        else
                        {
                            var integrationDevices = new IntegrationLogWork(integrations);
                            listIntegrations.Add(integrationDevices);
                            // Task name is "integrationCamera" plus the id (for example
                            // "integrationCamera5"). takePhoto receives the worker through the
                            // EventTask's data.
                            var integrationSync = SyncTask.AddTask("integrationCamera" + integrations.id, TimeSpan.Zero, takePhoto, "integration", integrationDevices);
                            listTask.Add(integrationSync);
                        }
                    }

                    // HasCamera becomes true when at least one integration has one of the five
                    // snapshot-capable types counted here.
                    Config.HasCamera = DAL.Count<Integration>($"idType=" + (int)IntegrationTypes.IPCamera + " or idType=" + (int)IntegrationTypes.Intelbras + " or idType=" + (int)IntegrationTypes.Hikvision + " or idType = " + (int)IntegrationTypes.DGuard + " or idType = " + (int)IntegrationTypes.Pelco) > 0;
                }
                catch (Exception ex)
                {
                    // Errors are logged as warnings and the loop waits for the next signal rather
                    // than ending.
                    Logger.AddLog(ex, EventLogEntryType.Warning);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Task body for one integration. It is woken through SyncTask.WaitOne, empties the
        /// worker's log and user queues, and hands each non-empty batch to the matching Work
        /// overload.
        /// </summary>
        public static void takePhoto(object state)
        {
            var eventTask = state as EventTask;
            var integrationDevices = eventTask.data as IntegrationLogWork;
            while (SyncTask.WaitOne(eventTask))
            {
                try
                {
                    mutex.WaitOne();
                    // Removes the queued logs as it reads them, so logs that fail in Work are not
                    // retried.
                    var listLog = integrationDevices.GetAndRemoveAllLogs();
                    if (listLog.Count > 0)
                    {
                        LogFile.Info($"A integração " + integrationDevices.integration.id.Value + " encontrou " + listLog.Count + " logs na fifo e vai tirar fotos");
                        integrationDevices.integration.Work(listLog, integrationDevices.integration.id.Value);
                    }
                    else
                        LogFile.Info($"A integração " + integrationDevices.integration.id.Value + " não encontrou logs na fifo e não vai tirar fotos");

                    // Queued user ids are handled after the logs, in the same pass and while the
                    // mutex is still held.
                    var listIds = integrationDevices.GetAndRemoveAllUsers();
                    if (listIds.Count > 0)
                    {
                        LogFile.Info($"A integração " + integrationDevices.integration.id.Value + " encontrou " + listIds.Count + " usuários na fifo e vai tirar fotos");
                        integrationDevices.integration.Work(listIds, integrationDevices.integration.id.Value);
                    }
                    else
                        LogFile.Info($"A integração " + integrationDevices.integration.id.Value + " não encontrou usuários na fifo e não vai tirar fotos");


                }
                catch (Exception ex)
                {
                    Logger.AddLog(ex, EventLogEntryType.Warning);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Sends the log batch to WorkDigiFort or TakePicture depending on idType. Exceptions are
        /// logged here, so they never reach takePhoto's loop.
        /// </summary>
        private void Work(List<Logs> listLogs, long idIntegration)
        {
            try
            {
                if (idType == (int)IntegrationTypes.Digifort)
                    WorkDigiFort(listLogs);
                else
                    TakePicture(idType, listLogs, idIntegration);
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Erro ao tirar foto");
            }
        }

        /// <summary>
        /// User-id batches are used only for snapshot types; for the type handled by WorkDigiFort
        /// the batch is ignored.
        /// </summary>
        private void Work(List<long> ids, long idIntegration)
        {
            try
            {
                if (idType != (int)IntegrationTypes.Digifort)
                    TakePicture(idType, ids, idIntegration);
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Erro ao tirar foto");
            }
        }

        #region Digifort

        /// <summary>
        /// Ignores the log batch it is given and reads from the database all logs of idDeviceFrom
        /// newer than idLast, in id order. For each log that passes the save filters it requests a
        /// global event URL on servidor, then saves the last processed id.
        /// </summary>
        void WorkDigiFort(List<Logs> listLogs)
        {
            if (string.IsNullOrEmpty(servidor))
                return;

            // Example: with idLast = 100 and logs 101, 102 and 103 present, all three rows are
            // read. After the loop idLast is 103, and that value is written back so the next call
            // starts after it.
            var tableLogs = DAL.Select($@"SELECT l.id, l.time, l.idCause, l.Event, l.idUser, u.name FROM Logs l LEFT JOIN Users u ON l.idUser=u.id WHERE l.idDevice={idDeviceFrom} AND l.id>{idLast} ORDER BY l.id");
            if (tableLogs.Rows.Count == 0)
            {
                Logger.AddLogDetail($"WorkDigiFort {idDeviceFrom} NO EVENT");
                return;
            }

            Logger.AddLogDetail($"WorkDigiFort {idDeviceFrom} START");

            var cli = new System.Net.WebClient();
            // The filters, the URL and result are local to each row, and each row has its own try
            // block, so one failing request does not stop the remaining rows.
            for (int i = 0; i < tableLogs.Rows.Count; i++)
            {
                var url = "?";
                try
                {
                    var row = tableLogs.Rows[i];
                    // idLast moves forward before the filters run, so rows that are skipped or
                    // fail still count as processed.
                    idLast = Util.GetLong(row["id"], 0);
                    var cause = Util.GetInt(row["idCause"], 0);
                    var nEvent = Util.GetInt(row["Event"], 0);
                    var userId = Util.GetLong(row["idUser"], 0);

                    // With no cause, event 7 counts as allowed, any other event with a user counts
                    // as denied, and any other event without a user counts as not identified. Any
                    // cause above zero counts as an alarm, and saveEventAlarm alone decides
                    // whether it is sent.
                    if (cause == 0)
                    {
                        if (!saveEventAllow && nEvent == 7)
                        {
                            Logger.AddLogDetail("!saveEventAllow && nEvent == 7");
                            continue;
                        }
                        else if (!saveEventDeny && nEvent != 7 && userId > 0)
                        {
                            Logger.AddLogDetail("!saveEventDeny && nUser > 0");
                            continue;
                        }
                        else if (!saveEventNotIdentify && nEvent != 7 && userId <= 0)
                        {
                            Logger.AddLogDetail("!saveEventNotIdentify");
                            continue;
                        }
                    }
                    else if (!saveEventAlarm)
                    {
                        Logger.AddLogDetail("!saveEventAlarm");
                        continue;
                    }

                    string result;
                    // Same order as the filter: alarm first, then event 7, then a known user, and
                    // otherwise unknown. Each case picks its own Event name. The Message reads
                    // name: id (time: time as dd/MM/yyyy HH:mm).
                    if (cause > 0)
                    {
                        FileName(idLast, IntLogTipo.Alarme, idDeviceFrom, userId);
                        url = $"http://" + servidor +
                            "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_PANICO" +
                            string.Format("&Message={0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", row["name"], row["id"], row["time"], row["time"]) +
                            $"&OverrideShowObjects=1;&AuthUser={user}&AuthPass={password}";
                        result = cli.DownloadString(url);
                    }
                    else if (nEvent == 7)
                    {
                        FileName(idLast, IntLogTipo.Autorizado, idDeviceFrom, userId);
                        url = $"http://" + servidor +
                            "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_AUTORIZADO" +
                            string.Format("&Message={0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", row["name"], row["id"], row["time"], row["time"]) +
                            $"&OverrideShowObjects=1;&AuthUser={user}&AuthPass={password}";
                        result = cli.DownloadString(url);
                    }
                    else if (userId > 0)
                    {
                        FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, userId);
                        url = $"http://" + servidor +
                            "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_NEGADO" +
                            string.Format("&Message={0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", row["name"], row["id"], row["time"], row["time"]) +
                            $"&OverrideShowObjects=1;&AuthUser={user}&AuthPass={password}";
                        result = cli.DownloadString(url);
                    }
                    else
                    {
                        FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, userId);
                        url = $"http://" + servidor +
                            "/Interface/GlobalEvents/TriggerGlobalEvent?Event=BRILEDEX_DESCONHECIDO" +
                            string.Format("&Message={0}: {1} ({2}: {3:dd/MM/yyyy HH:mm})", row["name"], row["id"], row["time"], row["time"]) +
                            $"&OverrideShowObjects=1;&AuthUser={user}&AuthPass={password}";
                        result = cli.DownloadString(url);
                    }

                    Logger.AddLog("Digifort Event " + nEvent + ": " + result);
                }
                catch (Exception ex)
                {
                    // The password is masked only when it is non-empty, because String.Replace
                    // throws on an empty search string.
                    Logger.AddLogDetail("ERRO: " + (string.IsNullOrEmpty(password) ? url : url.Replace(password, "***")));
                    Logger.AddLog(ex, EventLogEntryType.Warning);
                }
            }

            // Runs once after the loop, so the advanced idLast is stored even when some rows
            // failed.
            DAL.ExecuteNonQuery($"UPDATE Integration SET idLast={idLast} WHERE id={id}");
            Logger.AddLogDetail($"WorkDigiFort {idDeviceFrom} END");
        }

        #endregion Digifort

        /// <summary>
        /// Grabs a single snapshot from the camera type selected by idType and saves that same
        /// image once per log, under a name that records the log's outcome. When no image comes
        /// back, nothing is saved.
        /// </summary>
        void TakePicture(int idType, List<Logs> listLogs, long idIntegration = 0)
        {
            var direction = "TakePicture";
            if (idType == (int)IntegrationTypes.Intelbras) direction = " Intelbras";
            else if (idType == (int)IntegrationTypes.Hikvision) direction = " Hikvision";
            else if (idType == (int)IntegrationTypes.Vivotek) direction = " Vivotek";
            else if (idType == (int)IntegrationTypes.Axis) direction = " Axis";
            else if (idType == (int)IntegrationTypes.DGuard) direction = " DGuard";
            else if (idType == (int)IntegrationTypes.Pelco) direction = " Pelco";
            else direction += " Onvif";

            // Every type except DGuard needs host; DGuard is reached through host, port, server
            // and camera together.
            if (string.IsNullOrEmpty(host) && idType != (int)IntegrationTypes.DGuard)
                return;

            var hostString = host;
            System.Drawing.Bitmap image = null;

            if (idType == (int)IntegrationTypes.Hikvision)
            {
                image = BrileDex.Core.Hikvision.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Intelbras)
            {
                image = BrileDex.Core.Intelbras.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Vivotek)
            {
                image = BrileDex.Core.Vivotek.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Axis)
            {
                image = BrileDex.Core.Axis.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.DGuard)
            {
                image = BrileDex.Core.db.DGuard.GetBitmap(host, port, server, camera, user, password).Result;
            }
            else if (idType == (int)IntegrationTypes.Pelco)
            {
                image = BrileDex.Core.Pelco.GetBitmap(hostString, user, password);
            }
            else
            {
                if (!hostString.Contains("://"))
                    hostString = $"http://" + hostString;
                image = Onvif.onvifPicture(hostString, user, password);
            }
            if (image != null)
            {
                // Each log gets a copy of the same frame; the picture is not taken again per
                // event.
                foreach (var logEvent in listLogs)
                {
                    Logger.AddLogDetail($"{direction} {idDeviceFrom} START");

                    string fileName;
                    if (!logEvent.id.HasValue)
                    {
                        Logger.AddLog("Erro. Log com id nulo tentando tirar uma foto");
                        LogFile.Error(new Exception("Erro. Log com id nulo tentando tirar uma foto"), "Erro. Log com id nulo tentando tirar uma foto");
                        continue;
                    }
                    var logId = logEvent.id.Value;
                    var cause = logEvent.idCause;
                    var nEvent = logEvent.@event;
                    var userId = logEvent.idUser;
                    var deviceId = logEvent.idDevice;
                    // Classification: a cause above zero means alarm, event 7 means authorized, a
                    // known user means not authorized, and otherwise not identified, which is
                    // saved with user 0 in the name.
                    if (cause > 0)
                    {
                        fileName = FileName(logId, IntLogTipo.Alarme, deviceId, userId, idIntegration);
                    }
                    else if (nEvent == 7)
                    {
                        fileName = FileName(logId, IntLogTipo.Autorizado, deviceId, userId, idIntegration);
                    }
                    else if (userId > 0)
                    {
                        fileName = FileName(logId, IntLogTipo.NaoAutorizado, deviceId, userId, idIntegration);
                    }
                    else
                    {
                        fileName = FileName(logId, IntLogTipo.NaoIdentificado, deviceId, 0, idIntegration);
                    }

                    // DGuard also gets a bookmark per log, in addition to the saved file.
                    if (idType == (int)IntegrationTypes.DGuard)
                        BrileDex.Core.db.DGuard.SetBookmark(host, port, server, camera, logEvent);

                    Logger.AddLog("IMAGEM CAPTURADA " + fileName);
                    image.Save(fileName);


                }
                // The bitmap is disposed only after all files are written, since every iteration
                // saves the same instance.
                image.Dispose();
                Logger.AddLogDetail($"{direction} {hostString} END");
            }
        }

        /// <summary>
        /// Same capture as the log overload, but the single frame is saved as the picture of each
        /// user id, at the path from UserFileName.
        /// </summary>
        void TakePicture(int idType, List<long> ids, long idIntegration = 0)
        {
            var direction = "TakePicture";
            if (idType == (int)IntegrationTypes.Intelbras) direction = " Intelbras";
            else if (idType == (int)IntegrationTypes.Hikvision) direction = " Hikvision";
            else if (idType == (int)IntegrationTypes.Vivotek) direction = " Vivotek";
            else if (idType == (int)IntegrationTypes.Axis) direction = " Axis";
            else if (idType == (int)IntegrationTypes.DGuard) direction = " DGuard";
            else if (idType == (int)IntegrationTypes.Pelco) direction = " Pelco";
            else direction += " Onvif";

            if (string.IsNullOrEmpty(host) && idType != (int)IntegrationTypes.DGuard)
                return;

            var hostString = host;
            System.Drawing.Bitmap image = null;

            if (idType == (int)IntegrationTypes.Hikvision)
            {
                image = BrileDex.Core.Hikvision.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Intelbras)
            {
                image = BrileDex.Core.Intelbras.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Vivotek)
            {
                image = BrileDex.Core.Vivotek.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.Axis)
            {
                image = BrileDex.Core.Axis.GetBitmap(hostString, user, password);
            }
            else if (idType == (int)IntegrationTypes.DGuard)
            {
                image = BrileDex.Core.db.DGuard.GetBitmap(host, port, server, camera, user, password).Result;
            }
            else if (idType == (int)IntegrationTypes.Pelco)
            {
                image = BrileDex.Core.Pelco.GetBitmap(hostString, user, password);
            }
            else
            {
                if (!hostString.Contains("://"))
                    hostString = $"http://" + hostString;
                image = Onvif.onvifPicture(hostString, user, password);
            }
            if (image != null)
            {
                foreach (var userId in ids)
                {
                    Logger.AddLogDetail($"{direction} {idDeviceFrom} START");

                    // A negative id stands for a not-yet-created user; see UserFileName.
                    string fileName = UserFileName(userId);

                    Logger.AddLog("IMAGEM CAPTURADA " + fileName);
                    image.Save(fileName);


                }
                image.Dispose();
                Logger.AddLogDetail($"{direction} {hostString} END");
            }
        }

        /// <summary>
        /// Looks only at the newest log of idDeviceFrom and takes an Onvif snapshot for it when
        /// that log is at most five seconds old.
        /// </summary>
        void WorkOnvif()
        {
            if (string.IsNullOrEmpty(host))
                return;

            // Sorted newest first; only the first row is used below.
            var tableLogs = DAL.Select(1, 0, $"SELECT id, time, idCause, Event, idUser FROM Logs WHERE idDevice={idDeviceFrom} ORDER BY id DESC");
            if (tableLogs.Rows.Count == 0)
            {
                Logger.AddLogDetail($"WorkOnvif {idDeviceFrom} NO EVENT");
                return;
            }

            var row = tableLogs.Rows[0];

            idLast = Util.GetLong(row["id"], 0);
            var time = (DateTime)row["time"];
            var dtNow = DateTime.Now;
            var ts = dtNow.Subtract(time);
            // Example: a log stamped 10:00:00 checked at 10:00:07 is 7 seconds old and skipped,
            // while one checked at 10:00:04 goes on to the capture.
            if (ts.TotalSeconds > 5)
            {
                Logger.AddLogDetail($"WorkOnvif {idDeviceFrom} OLD");
                return;
            }

            Logger.AddLogDetail($"WorkOnvif {idDeviceFrom} START");

            var cause = Util.GetInt(row["idCause"], 0);
            var nEvent = Util.GetInt(row["Event"], 0);
            var userId = Util.GetLong(row["idUser"], 0);

            var image = host;
            if (!image.Contains("://"))
                image = $"http://" + image;
            var bitmap = Onvif.onvifPicture(image, user, password);
            if (bitmap != null)
            {
                string fileName;
                if (cause > 0)
                {
                    fileName = FileName(idLast, IntLogTipo.Alarme, idDeviceFrom, userId);
                }
                else if (nEvent == 7)
                {
                    fileName = FileName(idLast, IntLogTipo.Autorizado, idDeviceFrom, userId);
                }
                else if (userId > 0)
                {
                    fileName = FileName(idLast, IntLogTipo.NaoAutorizado, idDeviceFrom, userId);
                }
                else
                {
                    fileName = FileName(idLast, IntLogTipo.NaoIdentificado, idDeviceFrom, 0);
                }

                Logger.AddLog("IMAGEM CAPTURADA " + fileName);

                bitmap.Save(fileName);
            }

            Logger.AddLogDetail($"WorkOnvif {idDeviceFrom} END");
        }

        /// <summary>
        /// Example: log 42, Alarme, device 3, user 7, integration 2 gives IntegrationPath +
        /// "42-alarme-d3-u7-i2.jpg". IntegrationPath is prepended as is, so it must end with a
        /// separator.
        /// </summary>
        static string FileName(long logID, IntLogTipo tipo, long deviceID, long userID, long idIntegration = 0)
        {
            return Config.IntegrationPath + $"{logID}-{tipo.ToString().ToLower()}-d{deviceID}-u{userID}-i{idIntegration}.jpg";
        }

        /// <summary>
        /// Saved one level above IntegrationPath, in "images". User 9 becomes "userid9.jpg", and -5
        /// (an operator's pending new user) becomes "newUser-operatorID5.jpg".
        /// </summary>
        public static string UserFileName(long userId)
        {
            return System.IO.Path.Combine(Config.IntegrationPath, "..", "images", userId < 0 ? $"newUser-operatorID{-userId}.jpg" : $"userid{userId}.jpg");
        }

        /// <summary>
        /// Builds the filter from the search text. For each of the seven types checked below whose
        /// lowercase name contains the text, it adds an "idType = n or" clause, and it always ends
        /// with a host LIKE match.
        /// </summary>
        public Integration[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            int typeValue = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"], 0);

            // When there is a search value, clauses are appended to the incoming where; when there
            // is none, where is reset to empty.
            if (string.IsNullOrEmpty(value))
                where = "";
            else
            {
                // Example: "vi" matches only "vivotek", so where ends with "idType = <Vivotek
                // value> or host like @value1", and @value1 is "%vi%".
                if (IntegrationTypes.IPCamera.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.IPCamera).ToString() + " or ";
                if (IntegrationTypes.Digifort.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.Digifort).ToString() + " or ";
                if (IntegrationTypes.Intelbras.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.Intelbras).ToString() + " or ";
                if (IntegrationTypes.Hikvision.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.Hikvision).ToString() + " or ";
                if (IntegrationTypes.Vivotek.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.Vivotek).ToString() + " or ";
                if (IntegrationTypes.Axis.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.Axis).ToString() + " or ";
                if (IntegrationTypes.DGuard.ToString().ToLower().Contains(value.ToLower()))
                    where += "idType = " + ((int)IntegrationTypes.DGuard).ToString() + " or ";
                where += "host like @value1";
            }

            // The value is wrapped in % for the LIKE, except when it is empty, in which case it is
            // passed through unchanged.
            var integrations = DAL.Array<Integration>(where, order, limit, offset, string.IsNullOrEmpty(value) ? value : "%" + value + "%");
            foreach (var inte in integrations)
            {
                // For DGuard rows, host in the returned objects is replaced by a display name
                // built from server and camera. The change is not saved.
                if (inte.idType == (int)IntegrationTypes.DGuard)
                {
                    var dg = new BrileDex.Core.db.DGuard();
                    inte.host = dg.GetServerAndCameraName(inte.server, inte.camera);
                }
            }

            return integrations;
        }
    }
}

/*
 * Pulls new access logs and alarm logs from a reachable access-control device and stores them as
 * Logs and AlarmLogs records in the local database. Run sends devices that are not synchronized to
 * a full sync. Synchronized devices go through GetLogs, which tests the connection and, on "OK",
 * calls Receive to do the transfer. Receive maps device user ids to local users and fetches alarm
 * logs newer than the last stored alarm time. It then fetches access logs from the stored
 * contingency id onward and resolves each one to a reader, an area and a direction before saving
 * it and adding it to LogsStorage. Some static state outlives a single call and is shared by all
 * devices: a map of logs awaiting confirmation, which ConfirmLogSpin later completes, and the id
 * of the last panic-card log, kept per device and in lastPanicCardLog.
 */
using BrileDex.Core.Resources;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Access.Task.Email;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Users = BrileDex.iDSecure.db.Users;
using Areas = BrileDex.iDAccess.Areas;
using Cards = BrileDex.iDSecure.db.Cards;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class DeviceMessageGetLogs : DeviceMessage
    {
        public static long lastLog = 0;
        /// <summary>
        /// Written by Receive with the device id of the most recent panic-card alarm it recorded,
        /// whichever device it came from.
        /// </summary>
        public static long lastPanicCardLog = 0;
        /// <summary>
        /// Local device id mapped to the highest panic-card alarm log id already turned into a Logs
        /// row. A cause-10 alarm is recorded only when its id is above this value, and GetOrAdd
        /// starts a device at 0. The map lives only in memory.
        /// </summary>
        private static ConcurrentDictionary<long, long> _lastPanicCardLogByDevice = new ConcurrentDictionary<long, long>();

        /// <summary>
        /// Keyed by (local device id, device log id). Holds the last AccessGranted log of a
        /// NexusFaceII50 batch until ConfirmLogSpin reports the final outcome. A newer entry with
        /// the same key replaces the old one.
        /// </summary>
        private static ConcurrentDictionary<Tuple<long, long>, Logs> _LogsAwaitingConfirmation = new ConcurrentDictionary<Tuple<long, long>, Logs>();

        /// <summary>
        /// Local user id and name, stored in Receive's lookup under the user's device-side id.
        /// </summary>
        public class PairIdName
        {
            public long id { get; set; }
            public string userName { get; set; }

            public PairIdName(long id, string userName)
            {
                this.id = id;
                this.userName = userName;
            }

        }

        public DeviceMessageGetLogs(Devices deviceDB) : base(deviceDB)
        { }

        /// <summary>
        /// Calls SetGetLogs on every device currently registered in Devices.listDeviceSync. The
        /// static overload below does the same for a single id.
        /// </summary>
        public static void getAllDevicesLogs()
        {
            foreach (Devices d in Devices.listDeviceSync.Values)
            {
                d.SetGetLogs();
            }
        }

        /// <summary>
        /// Synchronized devices only get the incremental log import. Any other device runs a full
        /// sync, and that result is returned instead.
        /// </summary>
        public override DeviceMessageResult Run()
        {
            if (DeviceDB.IsSynchronized)
            {
                return GetLogs(DeviceDB);
            }
            else
            {
                DeviceMessageFullSync m = new DeviceMessageFullSync(DeviceDB);
                return m.FullSync();
            }
        }

        /// <summary>
        /// Ids not present in Devices.listDeviceSync are ignored without error.
        /// </summary>
        public static void SetGetLogs(long idDevice)
        {

            if (Devices.listDeviceSync.TryGetValue(idDevice, out Devices d))
            {
                d.SetGetLogs();
            }
        }

        /// <summary>
        /// Stamps lastDate, then tests the connection; only the exact status "OK" leads to Receive.
        /// An exception here replaces status with the exception message and raises a notification.
        /// The device record is saved afterwards in every case, so status, lastDate and any
        /// contingency id advanced by Receive are persisted. The returned result is always OK, even
        /// after a failure.
        /// </summary>
        private DeviceMessageResult GetLogs(Devices DeviceDB)
        {
            try
            {
                try
                {
                    DeviceDB.lastDate = DateTime.Now;
                    DeviceDB.status = DeviceDB.Hardware.TestConnect(0);
                    Logger.AddLogDetail("GetLogs " + DeviceDB.name + " " + DeviceDB.host + " " + DeviceDB.status);
                    if (DeviceDB.status == "OK")
                    {
                        Receive(DeviceDB.Hardware.Instance as iDAccess.Device);
                    }
                }
                catch (Exception ex)
                {
                    DeviceDB.status = ex.Message;
                    // This exact message is the only case that reboots the device. Every other
                    // error just produces a notification carrying the message.
                    if (ex.Message == "Failed to get Default Gateway")
                    {
                        DeviceDB.Hardware.Reboot();
                        UtilNotify.Set(DeviceDB.name, "Reiniciando equipamento por falta de memória '" + DeviceDB.name + "' se o equipamento não reiniciar, faça manualmente", -1);
                    }
                    else
                    {
                        UtilNotify.Set(DeviceDB.name, "Equipamento '" + DeviceDB.name + "' erro: " + ex.Message, -1);
                    }

                }


                // Failures while saving are caught by the outer handler and only logged.
                DAL.Save(DeviceDB);
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Error);
            }
            return new DeviceMessageResult(DeviceMessageStatus.OK, "Get logs OK");
        }


        /// <summary>
        /// Returns null for device id 0 and for any id missing from the dictionary, because the
        /// KeyNotFoundException is caught. For example, device user 42 resolves to whatever local
        /// user was loaded under idDevice 42.
        /// </summary>
        private static PairIdName convertIdUser(Dictionary<long, PairIdName> dic, long idDevice)
        {
            try
            {
                if (idDevice == 0)
                    return null;

                return dic[idDevice];
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Removes the pending entry for this device and log id; if none exists, nothing happens.
        /// GiveUp rewrites the event and info. AccessGranted also sets the direction: portal 1
        /// means "In" with reader 0's idAreaTo, and any other portal means "Out" with idAreaFrom.
        /// Any other event drops the entry without saving, so the stored row keeps its original
        /// values.
        /// </summary>
        public static void ConfirmLogSpin(db.Devices device, long idLog, int @event, int portal)
        {
            if (_LogsAwaitingConfirmation.TryRemove(new Tuple<long, long>(device.id.Value, idLog), out var e))
            {
                if (@event == (int)EventTypes.GiveUp)
                {
                    e.@event = @event;
                    e.info = Localization.Translate("GiveUp", device.language);
                    DAL.Save(e);
                }
                else if (@event == (int)EventTypes.AccessGranted)
                {
                    e.@event = @event;
                    if (portal == 1)
                    {
                        e.info = Localization.Translate("In", device.language);
                        e.idArea = device.readers[0].idAreaTo;
                        // The area name is read from the local areas table; a missing row leaves
                        // area null.
                        e.area = DAL.ExecuteScalar($"SELECT name FROM areas WHERE id = {device.readers[0].idAreaTo}")?.ToString();
                    }
                    else
                    {
                        e.info = Localization.Translate("Out", device.language);
                        e.idArea = device.readers[0].idAreaFrom;
                        e.area = DAL.ExecuteScalar($"SELECT name FROM areas WHERE id = {device.readers[0].idAreaFrom}")?.ToString();
                    }
                    DAL.Save(e);
                }
            }
        }

        /// <summary>
        /// Imports one batch from the device whose Tag is its Devices record. Access logs are saved
        /// before alarm logs are handled, and every failure inside the try is caught and logged as
        /// a warning.
        /// </summary>
        public static void Receive(iDAccess.Device device)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Devices DeviceDB = device.Tag as Devices;
            try
            {
                Access_Logs[] newlogs;


                Dictionary<long, PairIdName> dic = new Dictionary<long, PairIdName>();
                PairIdName u;
                // For each idDevice, picks the local user row with the highest id. Each key
                // therefore appears once, and the newest local user wins when several share a
                // device id.
                string sql = "SELECT id, iddevice, name FROM users WHERE id IN (SELECT max(id) FROM users GROUP BY idDevice)";

                var areas = new List<BrileDex.iDAccess.Areas>();
                // The device's own area list, used only to look up area names by id for the logs
                // built below.
                areas = device.List<BrileDex.iDAccess.Areas>().ToList();

                using (DataTable dt = DAL.Select(sql))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        
                        u = new PairIdName(Util.GetLong(row["id"]), Util.GetString(row["name"]));
                        dic.Add(Util.GetLong(row["idDevice"]), u);
                    }
                }

                // Time of the newest alarm stored for this device. With none stored (0), the lower
                // bound falls back to one hour before now.
                long lastTimeAlarmReceived = Util.GetLong(DAL.ExecuteScalar("SELECT MAX(time) FROM AlarmLogs WHERE idDevice=" + DeviceDB.id));

                if (lastTimeAlarmReceived == 0)
                { 
                    
                    var myalarmdate = DateTime.Now;
                    var mySqlTimestamp = myalarmdate.AddHours(-1);
                    lastTimeAlarmReceived = Util.ConvertToUnixTimestamp(mySqlTimestamp);
                }

                // Alarm logs with a time strictly greater than the bound. These are used both to
                // tag access logs and in the alarm loop further down.
                Alarm_Logs[] items = device.Command<ObjectResult>("load_objects", "{\"object\":\"alarm_logs\",\"where\":{\"alarm_logs\":{\"time\":{\">\":" + lastTimeAlarmReceived + "}}}}").alarm_logs;


                // The device timeout is tripled before the access-log query, which can return many
                // rows.
                device.TimeOut = WebJson.TimeOut * 3;
                // idLastLogContingency holds the highest device log id already imported. The query
                // uses ">=" so that log comes back too, which lets the code detect "nothing new".
                // A stored 0 becomes -1 so that every log is returned, including any with id 0.
                long lastLog = DeviceDB.idLastLogContingency;
                //Primeira sincronização, preciso capturar logos que estavam em contingencia, poderiam não aparecer
                if (lastLog == 0)
                    lastLog = -1;

                newlogs = device.Command<ObjectResult>("load_objects", "{\"object\":\"access_logs\",\"where\":{\"access_logs\":{\"id\":{\">=\":" + lastLog + "}}}}").access_logs;
                if (newlogs.Length == 0)
                {
                    // An empty result means the device holds no log with an id at or above the
                    // stored one. ResetCount is incremented and saved together with a zeroed
                    // contingency id, and the device's whole log list is then loaded. Each Logs
                    // row carries ResetCount, so rows from before and after a reset differ in it
                    // even when idLogDevice values repeat.
                    DeviceDB.ResetCount++;
                    lastLog = -1;
                    DAL.ExecuteNonQuery("UPDATE Devices SET ResetCount=" + DeviceDB.ResetCount + ", idLastLogContingency = 0 WHERE id=" + DeviceDB.id);
                    Logger.AddLogDetail("LastLog " + DeviceDB.name + ": Reset Log!");

                    newlogs = device.List<Access_Logs>();
                }
                else if (newlogs.Length == 1 && newlogs[0].id == lastLog)
                {
                    // Only the already-stored log came back. If there are no new alarms either,
                    // the method returns here and nothing else is processed.
                    Logger.AddLogDetail("LastLog " + DeviceDB.name + ": Sem novos acessos desde id " + lastLog + " já no sistema");
                    if (items.Length == 0)
                        return;
                }

                // Access-rule links for the same id range; after a reset lastLog is -1, so every
                // link is returned.
                Access_Log_Access_Rules[] alarm_logs = device.Command<ObjectResult>("load_objects", "{\"object\":\"access_log_access_rules\",\"where\":{\"access_log_access_rules\":{\"access_log_id\":{\">=\":" + lastLog + "}}}}").access_log_access_rules;

                Logger.AddLogDetail("LastLog " + DeviceDB.name + ": " + lastLog + " newlogs: " + newlogs.Length);


                DeviceDB.LoadComplete();

                // For a child device, the parent's TAG and id are written into the logs instead of
                // the child's own.
                string device_name = DeviceDB.TAG;
                long device_id = DeviceDB.id.Value;

                Devices parentDevice = null;

                if (DeviceDB.parentDeviceId.HasValue)
                {
                    parentDevice = DAL.Load<Devices>(DeviceDB.parentDeviceId.Value);
                    device_name = parentDevice.TAG;
                    device_id = parentDevice.id.Value;
                }

                Logs lastLogObject = null;
                int i = 0;
                if (newlogs.Length > 0)
                {
                    long lastLotContigency = 0;
                    // Skips the first row when it is the already-stored log. Example: stored 120
                    // and device returns 120, 121, 122, so the loop starts at 121.
                    if (newlogs[i].id == lastLog)
                        i++;

                    for (; i < newlogs.Length; i++)
                    {
                        var alarm_log_access_rule = alarm_logs.FirstOrDefault(x => x.access_log_id == newlogs[i].id);

                        long areaTo = 0;
                        string info = "from device portal " + newlogs[i].portal_id;
                        int reader = 0;
                        // Turnstile models: the reader is the portal id on NexusFaceII50 and 1
                        // otherwise. Portal 1 is "In" to idAreaTo and portal 2 is "Out" to
                        // idAreaFrom. Any other portal keeps the default info text and area 0.
                        if (Device.IsCatraca(DeviceDB.Modelo)) //era catraca???
                        {
                            reader = DeviceDB.Modelo == DeviceModels.NexusFaceII50 ? (int)newlogs[i].portal_id : 1;

                            if (newlogs[i].portal_id == 1)
                            {
                                areaTo = DeviceDB.readers[0].idAreaTo;
                                info = Localization.Translate("In", DeviceDB.language);
                            }
                            else if (newlogs[i].portal_id == 2)
                            {
                                areaTo = DeviceDB.readers[0].idAreaFrom;
                                info = Localization.Translate("Out", DeviceDB.language);
                            }
                        }
                        else
                        {
                            // Non-turnstile models: the identifier is split into a type string and
                            // a port. "bio", "gui" and "rfi" give reader 1. "win" on the listed
                            // models gives port+2, so port 0 on a Gecko is reader 2. A
                            // through-peripheral event uses the portal id, any other three-letter
                            // type gives port+1, and a type of another length gives reader 0.
                            string deviceType = Util.DecodeIdentifier((int)newlogs[i].identifier_id, out byte port);
                            var evt = (EventTypes)newlogs[i].EventType;

                            if (deviceType.Length == 3)
                            {
                                if (deviceType == "bio" || deviceType == "gui" || deviceType == "rfi")
                                {
                                    reader = 1;
                                }
                                else if (deviceType == "win" && (DeviceDB.Modelo == DeviceModels.Hamster || DeviceDB.Modelo == DeviceModels.Hamster3 || DeviceDB.Modelo == DeviceModels.Gecko || Device.IsFlex(DeviceDB.Modelo)))
                                {
                                    reader = port + 2;
                                }
                                else if (evt == EventTypes.Throurgh_Peripheral)
                                {
                                    reader = (int)newlogs[i].portal_id;
                                }
                                else
                                {
                                    reader = port + 1;
                                }
                            }
                            else
                            {
                                reader = 0;
                            }
                            // The area comes from the configured relay whose reader number
                            // matches, or 0 when there is none.
                            DeviceRelays readerRelay = DeviceDB.readers.FirstOrDefault(x => x.reader == reader);
                            areaTo = readerRelay == null ? 0 : readerRelay.idAreaTo;
                            // For a child device the parent's relay decides instead. The parent's
                            // entry child is "In" to idAreaTo, and any other child is "Out" to
                            // idAreaFrom.
                            if (parentDevice != null)
                            {
                                DeviceRelays readerParent = DAL.LoadBy<DeviceRelays>("idDevice", parentDevice.id.ToString());

                                if (parentDevice.entryChildDeviceId == DeviceDB.id)
                                {
                                    areaTo = readerParent.idAreaTo;
                                    info = Localization.Translate("In", DeviceDB.language);
                                }
                                else
                                {
                                    areaTo = readerParent.idAreaFrom;
                                    info = Localization.Translate("Out", DeviceDB.language);
                                }
                            }
                        }

                        Users user = null;
                        if (newlogs[i].user_id > 0) //Se o usuário tiver com it 0 significa que é um evento e não um acesso
                        {
                            // A log whose user is missing from the lookup or from the database is
                            // skipped entirely. It is not saved and does not advance
                            // idLastLogContingency, because continue comes before that step.
                            PairIdName pair = convertIdUser(dic, newlogs[i].user_id);
                            if (pair == null)
                            {
                                Logger.AddLogDetail("Importando logs " + DeviceDB.name + ": log " + i + " ignorado (usuário não existe no dicionário)");
                                continue;
                            }
                            user = DAL.Load<Users>(pair.id);
                            if (user == null)
                            {
                                Logger.AddLogDetail("Importando logs " + DeviceDB.name + ": log " + i + " ignorado (usuário não existe no banco)");
                                continue;
                            }

                        }

                        // An Event above 1000 is stored as AccessGranted with the raw value kept
                        // in idAttEvent. For example, 1005 gives @event AccessGranted and
                        // idAttEvent 1005, while 3 gives @event 3 and idAttEvent 0. A log_type_id
                        // of -1 is stored as null.
                        Logs log = new Logs()
                        {
                            deviceName = device_name,
                            functionDetail = 0,
                            timeInicioAutorizacao = DateTime.Now,
                            idLogDevice = newlogs[i].id,
                            ResetCount = DeviceDB.ResetCount,
                            idDevice = device_id,
                            @event = newlogs[i].Event > 1000 ? (int)EventTypes.AccessGranted : newlogs[i].Event,
                            idAttEvent = newlogs[i].Event > 1000 ? newlogs[i].Event : 0,
                            reader = reader,
                            time = newlogs[i].Date,
                            idUser = user?.id ?? 0,
                            userName = user?.name,
                            idAccessRule = alarm_log_access_rule == null ? 0 : alarm_log_access_rule.access_rule_id,
                            idArea = areaTo,
                            area = areaTo == 0 ? null : areas.FirstOrDefault(x => x.id == areaTo).name,
                            info = info,
                            idLogTypeAtDevice = newlogs[i].log_type_id == -1 ? null : newlogs[i].log_type_id,
                            visitedUserName = user?.responsavelNome,
                            visitedIdUser = user?.selectedIdResponsible,
                            visitedGroupName = user?.selectedVisitedCompany?.name,
                            visitedIdGroup = user?.selectedVisitedCompany?.id,
                            receivedCardNumber = Util.GetLong(newlogs[i].card_value),
                            CardNumberConvertedByConfig = Cards.GetNumberByConfig(newlogs[i].card_value)
                        };


                        Logger.AddLogDetail("Importando logs " + DeviceDB.name + ": " + i + "/" + newlogs.Length);

                        // A blacklisted device user id forces idCause 10. Otherwise the cause
                        // comes from an alarm log in this batch whose idLog matches this log.
                        if (Array.IndexOf(Users.arrBlackListIdDevice, newlogs[i].user_id) == -1)
                        {
                            Alarm_Logs alarm = items.FirstOrDefault(x => x.idLog == newlogs[i].id);
                            if (alarm != null)
                            {
                                log.idCause = alarm.cause;
                                Logger.AddLogDetail("PANICO no log: " + log.idLogDevice + " idUser: " + log.idUser);
                            }
                        }
                        else
                        {
                            log.idCause = 10;
                            Logger.AddLogDetail("BLACKLIST no log: " + log.idLogDevice + " idUser: " + log.idUser);

                        }

                        // NexusFaceII through-peripheral logs are neither saved nor added to
                        // LogsStorage. They still advance the contingency id and become
                        // lastLogObject.
                        if (!(DeviceDB.Modelo == DeviceModels.NexusFaceII && log.EventType == EventTypes.Throurgh_Peripheral))
                        {
                            DAL.Save(log, 0, false, false);
                            LogsStorage.Instance.Add(log);
                        }
                        // Tracks the maximum id seen rather than the last one processed. The value
                        // is copied to DeviceDB on each pass but saved only once, after the loop.
                        if (log.idLogDevice > lastLotContigency)
                        {
                            lastLotContigency = log.idLogDevice;
                        }
                        DeviceDB.idLastLogContingency = lastLotContigency;

                        lastLogObject = log;
                    }
                    DAL.Save(DeviceDB, 0, false, false);


                    // Only the last processed log of the batch can await confirmation, and only
                    // for NexusFaceII50 with AccessGranted. Its key uses the highest imported id,
                    // which ConfirmLogSpin must receive to find the entry.
                    if (DeviceDB.Modelo == DeviceModels.NexusFaceII50 && lastLogObject != null && lastLogObject.EventType == BrileDex.iDAccess.EventTypes.AccessGranted) //Log que precisa ter confirmação
                    {
                        _LogsAwaitingConfirmation.AddOrUpdate(new Tuple<long, long>(DeviceDB.id.Value, lastLotContigency), lastLogObject, (key, old) => lastLogObject);
                    }

                    if (dic.Count() > 0)
                        dic.Clear();
                    areas.Clear();
                }



                // Alarm logs with user_id 0 are device alarms. Each one is saved as an AlarmLogs
                // row, and its time moves the next run's lower bound forward.
                if (items.Length > 0)
                {
                    for (int j = 0; j < items.Length; j++)
                    {
                        Alarm_Logs log = items[j];

                        if (log.user_id == 0)
                        { // mensagem de alarme

                            AlarmLogs c = new AlarmLogs();
                            c.idDevice = DeviceDB.id.Value;
                            c.idAtDevice = log.id;
                            c.idEvent = log.Event;
                            c.idCause = log.cause;
                            c.time = log.time;
                            c.time2 = Util.ConvertFromUnix(log.time);
                            c.idUser = log.user_id;

                            DAL.Save(c);

                            string cause = "";

                            // Causes 6 (with Event 1) and 7 (with Event 1) also create a Logs row
                            // with event 0 and that cause. Causes 6 to 9 get fixed descriptions,
                            // and any other value is reported as a zone with its number. Every
                            // device alarm ends in one notification.
                            switch (log.cause)
                            {
                                case 6:
                                    cause = "porta aberta";
                                    if (log.Event == 1)
                                    {
                                        Logs ev = new Logs()
                                        {
                                            deviceName = device_name,
                                            functionDetail = 0,
                                            idLogDevice = log.id,
                                            ResetCount = DeviceDB.ResetCount,
                                            idDevice = device_id,
                                            @event = 0,
                                            idCause = 6,
                                            time = log.Date,
                                            idUser = log.user_id,
                                            info = Localization.Translate("openDoor", DeviceDB.language)
                                        };

                                        DAL.Save(ev);

                                        LogsStorage.Instance.Add(ev);

                                    }
                                    break;
                                case 7:
                                    cause = "arrombamento";
                                    if (log.Event == 1)
                                    {
                                        Logs ev = new Logs()
                                        {
                                            deviceName = device_name,
                                            functionDetail = 0,
                                            idLogDevice = log.id,
                                            ResetCount = DeviceDB.ResetCount,
                                            idDevice = device_id,
                                            @event = 0,
                                            idCause = 7,
                                            time = log.Date,
                                            idUser = log.user_id,
                                            info = Localization.Translate("breakin", DeviceDB.language)
                                        };

                                        DAL.Save(ev);

                                        LogsStorage.Instance.Add(ev);
                                    }
                                    break;
                                case 8:
                                    cause = "dedo de pânico";
                                    break;
                                case 9:
                                    cause = "tamper";
                                    break;
                                default:
                                    cause = "zona de alarme " + log.cause.ToString();
                                    //alarmes zonas 1 e 2 são correspondentes aos inputs 1 e 2 on
                                    break;
                            }

                            UtilNotify.Set("alarm_logs", "Alarme no equipamento " + DeviceDB.name + ": " + cause, 0);

                        }
                        else if (log.cause == 10 && log.id > _lastPanicCardLogByDevice.GetOrAdd(DeviceDB.id.Value, 0)) // Registra logs de Cartões de Pânico
                        {
                            // Cause-10 alarms carrying a user are panic-card uses. They are not
                            // saved as AlarmLogs, so the time bound does not move past them. The
                            // per-device id check is what keeps a repeated item from being
                            // recorded twice while the process runs. The user's name is read from
                            // the device.
                            iDAccess.Users[] access_logs_user = device.Command<ObjectResult>("load_objects", "{\"object\":\"users\",\"where\":{\"users\":{\"id\":{\"=\":" + log.user_id + "}}}}").users;
                            DeviceRelays readerRelay = DeviceDB.readers.FirstOrDefault(x => x.reader == 1); //Forçado no leitor 1, os itens acima podem ajudar a encontrar o verdadeiro
                            long areaTo = readerRelay == null ? 0 : readerRelay.idAreaTo;
                            List<BrileDex.iDAccess.Areas> areas2 = new List<BrileDex.iDAccess.Areas>();
                            areas2 = device.List<BrileDex.iDAccess.Areas>()?.ToList();
                            // Recorded as a panic cause (8) with an AccessGranted event on reader
                            // 1. The time is the current import time, not the alarm's own time.
                            Logs log1 = new Logs
                            {
                                idCause = 8, //Panico
                                deviceName = device_name,
                                functionDetail = 0,
                                timeInicioAutorizacao = DateTime.Now,
                                idLogDevice = log.id,
                                ResetCount = DeviceDB.ResetCount,
                                idDevice = device_id,
                                @event = 7, //AccessGranted
                                idAttEvent = 0,
                                reader = 1,
                                time = DateTime.Now,
                                idUser = log.user_id,
                                userName = access_logs_user.Length > 0 ? access_logs_user[0].name : null,
                                idAccessRule = 0, // Não existe no alarm_logs, estático
                                idArea = areaTo,
                                area = areaTo == 0 ? null : areas2.FirstOrDefault(x => x.id == areaTo).name,
                                info = "Cartão de pânico",
                                idLogTypeAtDevice = null,
                            };
                            log1.id = DAL.Save(log1);
                            // The per-device marker is updated only after the save succeeds, so a
                            // failed save lets the alarm be tried again on the next run.
                            _lastPanicCardLogByDevice[DeviceDB.id.Value] = log.id;
                            lastPanicCardLog = log.id;
                        }
                    }
                }

                Logger.AddLogDetail("Importando logs " + DeviceDB.name + ": Concluido");

            }
            catch (Exception ex)
            {
                // A failure part-way through leaves rows already saved in place. DeviceDB still
                // holds the highest contingency id reached, which GetLogs saves afterwards when it
                // made the call.
                Logger.AddLog(ex, EventLogEntryType.Warning);
            }
            sw.Stop();
            // The elapsed time is logged after a caught failure as well.
            Logger.AddLog("swDeviceReceive[ms]|" + sw.ElapsedMilliseconds);
        }
    }


}

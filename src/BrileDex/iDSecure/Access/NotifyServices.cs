/*
 * Turns push notifications from access-control devices into server-side actions. Each handler
 * first resolves the sender with Devices.LoadByDeviceID. Log and alarm changes trigger a log fetch
 * or a spin confirmation. Template, card and face notifications fill entries that already wait in
 * the shared static collections TemplateList, CardList and FaceTemplateList; when no entry waits,
 * the notification is only logged. Turnstile events finalise the pending access log in the
 * database, which may update the user's date limit and credits. The handlers that return a
 * StatusResult always answer 200 OK, whether or not a request was pending.
 */
using CidIdentification;
using BrileDex.Core;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Access.Task.Email;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using static BrileDex.Core.Innovatrics;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Implements the device notification interface; the instance methods forward to static
    /// counterparts, which hold the logic.
    /// </summary>
    public class NotifyServices : BrileDex.iDAccess.INotification
    {
        /// <summary>
        /// These three event names are compared with item.Event.name in CheckCatraEvent to choose
        /// the area and event written to the pending log.
        /// </summary>
        public const string TurnRight = "TURN RIGHT";
        public const string TurnLeft = "TURN LEFT";
        public const string GiveUp = "GIVE UP";

        /// <summary>
        /// Pending face captures, found by the internal device id with FindIndex; NotifyFace holds
        /// a lock on this list while it searches and updates it.
        /// </summary>
        public static List<BrileDex.iDAccess.NotificationFace> FaceTemplateList = new List<iDAccess.NotificationFace>();

        /// <summary>
        /// Pending template captures keyed by internal device id; a key's presence means a capture
        /// is awaited, and the stored item is filled in place rather than replaced.
        /// </summary>
        public static ConcurrentDictionary<long, NotifyTemplateItem> TemplateList = new ConcurrentDictionary<long, NotifyTemplateItem>();

        /// <summary>
        /// Pending card reads, found by internal device id with FindIndex, so only the first
        /// matching entry is filled.
        /// </summary>
        public static List<BrileDex.iDAccess.NotificationCard> CardList = new List<iDAccess.NotificationCard>();

        /// <summary>
        /// Acts only on the first object change, and only when that change concerns access_logs or
        /// alarm_logs; later entries are ignored. Every exception, including parse failures, is
        /// caught and logged, so callers never see one.
        /// </summary>
        public static void GlobalNotifyDAO(BrileDex.iDAccess.NotificationItem item)
        {
            try
            {
                LogFile.Info("Start GlobalNotifyDAO");
                // The Length check guards the [0] index used in the rest of the method.
                if (item.object_changes.Length > 0 && (item.object_changes[0].@object == "access_logs" || item.object_changes[0].@object == "alarm_logs"))
                {
                    BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);
                    if (device != null && device.id.HasValue)
                    {
                        // An updated access log from an iDBlock with ConfirmSpin enabled is
                        // confirmed at once; every other case queues a full log download for the
                        // device.
                        if (device.Modelo == BrileDex.iDAccess.DeviceModels.iDBlock && Tools.Config.ConfirmSpin && item.object_changes[0].@object == "access_logs" && item.object_changes[0].type == "updated")
                        {
                            NotificationValuesObject obj = item.object_changes[0].values;
                            // The id, event and portal arrive as strings; a non-numeric value
                            // throws FormatException, which the catch below handles.
                            BrileDex.iDSecure.Access.NewSync.DeviceMessageGetLogs.ConfirmLogSpin(device, Int64.Parse(obj.id), Int32.Parse(obj.@event), Int32.Parse(obj.portal_id));
                        }
                        else
                        {
                            BrileDex.iDSecure.Tools.UtilNotify.Set("log", "Recebendo logs de " + device.name, -1);
                            BrileDex.iDSecure.Access.NewSync.DeviceMessageGetLogs.SetGetLogs(device.id.Value);
                        }
                    }
                    else
                    {
                        // The notification came from a device id the database does not know, so it
                        // is dropped after logging.
                        BrileDex.iDSecure.Tools.Logger.AddLogDetail("D" + item.device_id + " NotifyDAO Desconhecido device_id: " + item.device_id);
                        LogFile.Info("NotifyDAO device_id não encontrado" + WhereIsThis.W());
                    }
                }
                else
                {
                    BrileDex.iDSecure.Tools.Logger.AddLogDetail("D" + item.device_id + " NotifyDAO ?");
                }
            }
            catch (Exception ex)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("LOG ERRO: " + ex.Message);
                LogFile.Error(ex, WhereIsThis.W());
            }
        }

        public void NotifyDAO(BrileDex.iDAccess.NotificationItem item)
        {
            GlobalNotifyDAO(item);
        }

        /// <summary>
        /// Only records the reported operation mode; no state is changed. The device lookup serves
        /// only to log its name. Unix timestamps are converted to local time, at second precision
        /// for Logger and millisecond precision for LogFile.
        /// </summary>
        public static void GlobalNotifyOperationMode(BrileDex.iDAccess.NotificationOperationMode item)
        {
            BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.device_id|" + item.device_id);
            LogFile.Info(@"NotifyOperationMode.device_id|" + item.device_id);

            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);
            if (device != null)
                LogFile.Info(@"NotifyOperationMode.device.name|" + device.name);

            // Without an operation_mode object only the device id and name are logged.
            if (item.operation_mode != null)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.OperationMode.Mode|" + item.operation_mode.mode);
                BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.OperationMode.ModeName|" + item.operation_mode.mode_name);
                BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.OperationMode.ExceptionMode|" + item.operation_mode.exception_mode);
                BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.OperationMode.Time|" + Util.ConvertFromUnixLocal(item.operation_mode.time).ToString("dd/MM/yyyy HH:mm:ss"));
                BrileDex.iDSecure.Tools.Logger.AddLog(@"NotifyOperationMode.OperationMode.LastOffline|" + Util.ConvertFromUnixLocal(item.operation_mode.last_offline).ToString("dd/MM/yyyy HH:mm:ss"));

                LogFile.Info(@"NotifyOperationMode.OperationMode.Mode|" + item.operation_mode.mode);
                LogFile.Info(@"NotifyOperationMode.OperationMode.ModeName|" + item.operation_mode.mode_name);
                LogFile.Info(@"NotifyOperationMode.OperationMode.ExceptionMode|" + item.operation_mode.exception_mode);
                LogFile.Info(@"NotifyOperationMode.OperationMode.Time|" + Util.ConvertFromUnixLocal(item.operation_mode.time).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                LogFile.Info(@"NotifyOperationMode.OperationMode.LastOffline|" + Util.ConvertFromUnixLocal(item.operation_mode.last_offline).ToString("dd/MM/yyyy HH:mm:ss.fff"));
            }
        }

        public void NotifyOperationMode(BrileDex.iDAccess.NotificationOperationMode item)
        {
            GlobalNotifyOperationMode(item);
        }

        /// <summary>
        /// Decrements by one the balance for the user and credit-type pair. An idCreditType of zero
        /// or less means the log carried no credit type, so no balance changes.
        /// </summary>
        static void SubtrairCredito(long idUser, long idCreditType)
        {
            LogFile.Info("idUser: " + idUser + "|idCreditType: " + idCreditType);
            if (idCreditType > 0)
            {
                BrileDex.iDSecure.db.DAL.ExecuteNonQuery("update creditTypeUsers set balance = balance - 1 where idUser = " + idUser + " and idCreditType = " + idCreditType);
            }
        }

        /// <summary>
        /// An index of -1 means no capture is pending for that device. Only user_image is copied
        /// into the waiting entry, and only when its string form is non-empty.
        /// </summary>
        public static void UpdateFaceTemplateList(int faceListIndex, BrileDex.iDAccess.NotificationFace item)
        {
            if (faceListIndex == -1)
            {
                return;
            }
            if (!string.IsNullOrEmpty(item.user_image.ToString()))
            {
                FaceTemplateList[faceListIndex].user_image = item.user_image;
            }
        }

        /// <summary>
        /// An index of -1 means no read is pending. When card_value is 0 the string field value is
        /// used instead; otherwise the number is stored as decimal text, so 12345 becomes "12345".
        /// </summary>
        public static void UpdateCardList(int cardListIndex, BrileDex.iDAccess.NotificationCard item)
        {
            if (cardListIndex == -1)
            {
                return;
            }

            if (!string.IsNullOrEmpty(item.card_value.ToString()))
            {
                if (item.card_value == 0)
                {
                    CardList[cardListIndex].value = item.value;
                }
                else
                {
                    CardList[cardListIndex].value = item.card_value.ToString();
                }
            }
        }

        /// <summary>
        /// Static counterpart of NotifyCard. An unknown device still answers OK so the device is
        /// not told to retry.
        /// </summary>
        public static BrileDex.iDAccess.StatusResult CardCreate(BrileDex.iDAccess.NotificationCard item)
        {
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);

            if (device == null)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("CardCreate: Recebendo cartão de equipamento device_id: " + item.device_id);
                return new BrileDex.iDAccess.StatusResult() { Codigo = 200, Status = "OK" };
            }
            else
            {
                // Replaces the device's own id with the internal database id, because CardList
                // entries are matched on the internal id.
                item.device_id = device.id.Value;
                int index = CardList.FindIndex(d => d.device_id == item.device_id);
                if (index != -1)
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo cartão do equipamento: " + item.device_id + " " + device.name + ", aguardando recebimento");
                    UpdateCardList(index, item);
                }
                else
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("Recebido template do equipamento: " + device.name + ", mas não há solicitações pendentes");
                }

                return new StatusResult() { Codigo = 200, Status = "OK" };
            }
        }

        /// <summary>
        /// Fills the pending entry for deviceId; it returns at once if none exists. When the
        /// notification carries a ready template, that template is stored as the device template
        /// and the status becomes "OK". Otherwise three fingerprint images are expected and merged
        /// twice. A background thread produces the device-format template with ACFW, while the
        /// calling thread produces the PC template with cidIdentification and packs the raw images.
        /// </summary>
        public static void UpdateTemplateList(long deviceId, BrileDex.iDAccess.NotificationTemplate item)
        {
            if (!TemplateList.TryGetValue(deviceId, out NotifyTemplateItem templateItem))
            {
                return;
            }

            if (item.template != null)
            {
                templateItem.templateDevice = item.template;
                templateItem.status = "OK";
            }
             else
            {
                // Atualizar template do equipamento
                Thread threadUploadDevice = new Thread(() => {
                    try {
                        // Assumes item.fingerprints has at least three entries; an extraction or
                        // merge failure on this thread is logged as a warning and leaves
                        // templateDevice unchanged.
                        var imgs = new BrileDex.iDAccess.TemplateResult[3];
                        for (int i = 0; i < 3; i++)
                        {
                            imgs[i] = ACFW.Extract(new DigitalImage()
                            {
                                image = item.fingerprints[i].image,
                                width = item.fingerprints[i].width,
                                height = item.fingerprints[i].height
                            });
                        }
                        BrileDex.iDAccess.TemplateResult template = ACFW.MergeTemplate(new DigitalImage() { template1 = imgs[0].template, template2 = imgs[1].template, template3 = imgs[2].template });
                        templateItem.templateDevice = template.template;
                    }
                    catch (Exception ex)
                    {
                        BrileDex.iDSecure.Tools.Logger.AddLog("NotifyServices UpdateTemplateItem: Failed to extract and merge device template");
                        BrileDex.iDSecure.Tools.Logger.AddLog(ex, EventLogEntryType.Warning, false);
                    }
                });
                threadUploadDevice.Start();

                // Atualizar template do pc
                int templateQuality = BrileDex.iDSecure.Tools.Config.Values[Parameters.AccessThreshold, 40];
                int width;
                var fingerCarbon = new byte[3][]
                {
                    cidIdentification.TemplateExtract(Convert.FromBase64String(item.fingerprints[0].image), item.fingerprints[0].width, item.fingerprints[0].height, out width),
                    cidIdentification.TemplateExtract(Convert.FromBase64String(item.fingerprints[1].image), item.fingerprints[1].width, item.fingerprints[1].height, out width),
                    cidIdentification.TemplateExtract(Convert.FromBase64String(item.fingerprints[2].image), item.fingerprints[2].width, item.fingerprints[2].height, out width)
                };
                // A zero merge status is treated as success; any other value leaves templatePC and
                // imageBase64 unset and is only logged.
                byte[] template = cidIdentification.Merge(fingerCarbon[0], fingerCarbon[1], fingerCarbon[2], out CidIdentification.StatusMerge statusMerge, templateQuality);
                if (statusMerge == 0)
                {
                    // ok
                    List<byte> buffer = new List<byte>();
                    // Each image is packed as its height bytes, then its width bytes (from
                    // BitConverter, in machine byte order), then the decoded image bytes. If
                    // height and width are ints, a 1000-byte image adds 1008 bytes.
                    foreach (var item2 in item.fingerprints)
                    {
                        buffer.AddRange(BitConverter.GetBytes(item2.height));
                        buffer.AddRange(BitConverter.GetBytes(item2.width));
                        buffer.AddRange(Convert.FromBase64String(item2.image));
                    }
                    BrileDex.iDSecure.Tools.Logger.AddLogDetail("TemplateCreate: " + buffer.Count + " template: " + template.Length);
                    templateItem.imageBase64 = Convert.ToBase64String(buffer.ToArray());
                    templateItem.templatePC = Convert.ToBase64String(template);
                }
                else
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("TemplateCreate: " + statusMerge.ToString());
                }

                // Finaliza Thread do Equipamento
                threadUploadDevice.Join();
                // The status becomes the merge status name, which differs from the literal "OK"
                // set on the ready-template path.
                templateItem.status = statusMerge.ToString();
            }
        }

        /// <summary>
        /// An unknown device, or a device with no pending entry, is only logged. The lookup key is
        /// the internal id, not the incoming device_id.
        /// </summary>
        public static BrileDex.iDAccess.StatusResult TemplateCreate(BrileDex.iDAccess.NotificationTemplate item)
        {
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);

            if (device == null)
                BrileDex.iDSecure.Tools.Logger.AddLog("TemplateCreate: Recebendo template de equipamento device_id: " + item.device_id);
            else if (TemplateList.ContainsKey(device.id.Value))
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo templates do equipamento: " + device.name + ", aguardando recebimento");
                UpdateTemplateList(device.id.Value, item);
            }
            else
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebido template do equipamento: " + device.name + ", mas não há solicitações pendentes");

            return new StatusResult() { Codigo = 200, Status = "OK" };
        }

        /// <summary>
        /// The request body is the raw template. It is read in full, then Base64-encoded and passed
        /// as a ready template, so UpdateTemplateList takes its direct "OK" path. The device_id
        /// text is converted with Util.GetLong before the lookup.
        /// </summary>
        public static BrileDex.iDAccess.StatusResult TemplateCreatePro(string device_id, Stream stream)
        {
            byte[] buffer = Util.ReadFully(stream);
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(Util.GetLong(device_id));

            if (device == null)
                BrileDex.iDSecure.Tools.Logger.AddLog("TemplateCreate: Recebendo template de equipamento device_id: " + device_id);
            else if (TemplateList.ContainsKey(device.id.Value))
                UpdateTemplateList(device.id.Value, new BrileDex.iDAccess.NotificationTemplate() { device_id = device.id.Value, template = Convert.ToBase64String(buffer) });

            return new StatusResult() { Codigo = 200, Status = "OK" };
        }

        /// <summary>
        /// Interface version of TemplateCreate; the log lines also include the device serial.
        /// </summary>
        public StatusResult NotifyTemplate(BrileDex.iDAccess.NotificationTemplate item)
        {
            LogFile.Info("");
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);

            if (device == null)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo template de equipamento desconhecido device_id: " + item.device_id);
            }
            else if (TemplateList.ContainsKey(device.id.Value))
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo template do equipamento: " + device.name + " serial: " + device.serial + ", aguardando recebimento");
                UpdateTemplateList(device.id.Value, item);
            }
            else
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebido template do equipamento: " + device.name + " serial: " + device.serial + ", mas não há solicitações pendentes");
            }

            return new StatusResult(200, "OK");
        }

        public void NotifyCatra(BrileDex.iDAccess.NotificationCatraEvents item)
        {
            CheckCatraEvent(item);
        }

        /// <summary>
        /// Finalises the access log that the device left pending, according to the turnstile event.
        /// In Online mode the newest pending log from the last 15 seconds is used, and only the log
        /// is updated. Otherwise the ConfirmSpin setting must be on. The pending logs are then
        /// filtered by an hours window or by the current day, iDBlock Acesso pairs are resolved,
        /// and exits to an external area and credits are handled. Every exception is caught and
        /// logged.
        /// </summary>
        public static void CheckCatraEvent(BrileDex.iDAccess.NotificationCatraEvents item)
        { 
            // These defaults are kept when the event name matches none of the three constants; the
            // log is then still updated with area 0, event 0 and empty detail.
            long idArea = 0;
            int logEvent = 0;
            string logDetail = "";

            LogFile.Info("device id|" + item.device_id);

            Stopwatch stopWatchTotal = Stopwatch.StartNew();
            Stopwatch stopWatchLoadLogs = new Stopwatch();
            Stopwatch stopWatchUpdateLogs = new Stopwatch();
            Stopwatch stopWatchControlAccess = new Stopwatch();

            try
            {
                BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);
                if (device != null)
                {
                    LogFile.Info("idDevice|" + device.id);

                    // A null event is only logged; the else-if test below therefore always holds.
                    if (item.Event == null)
                    {
                        BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra device_id: " + item.device_id + " sem evento");
                    }
                    else if (item.Event != null)
                    {
                        if (Config.Mode == BrileDex.iDAccess.Device.OnlineMode.Online)
                        {
                            stopWatchLoadLogs.Start();
                            // Takes the newest pending log for this device newer than 15 seconds
                            // ago; a result of 0 means none was found.
                            long lastLog = Util.GetLong(BrileDex.iDSecure.db.DAL.ExecuteScalar(1, 0,
                                    "SELECT id FROM Logs WHERE idDevice=" + device.id + " AND Event=" + (int)BrileDex.iDSecure.db.AccessLogEvent.AccessPending + " AND time>@value1 ORDER BY id DESC",
                                    DateTime.Now.AddSeconds(-15)));
                            stopWatchLoadLogs.Stop();
                            if (lastLog > 0)
                            {
                                BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " - Evento: " + item.Event.name + " LOG: " + lastLog);

                                stopWatchUpdateLogs.Start();
                                // Give-up clears the area in Online mode, unlike the ConfirmSpin
                                // branch, which keeps the pending log's area.
                                if (item.Event.name == NotifyServices.GiveUp)
                                {
                                    idArea = 0;
                                    logEvent = 13; // GiveUp
                                    logDetail = Localization.Translate(BrileDex.iDAccess.LocalizationNames.GiveUp, device.language);
                                }
                                else if (item.Event.name == NotifyServices.TurnRight)
                                {
                                    // With an entry gateway, a right turn means entering: the
                                    // reader's destination area and the "In" text are used;
                                    // otherwise the origin area and "Out".
                                    if (device.catraConfig.GatewayMode == BrileDex.iDAccess.iDBlockDirection.Entrada)
                                    {
                                        idArea = device.readers[0].idAreaTo;
                                        logEvent = 7; // AccessGranted
                                        logDetail = Localization.Translate(LocalizationNames.In, device.language);
                                    }
                                    else
                                    {
                                        idArea = device.readers[0].idAreaFrom;
                                        logEvent = 7; //  AccessGranted
                                        logDetail = Localization.Translate(LocalizationNames.Out, device.language);
                                    }
                                }
                                else if (item.Event.name == NotifyServices.TurnLeft)
                                {
                                    // Mirrors the right-turn rule: with an exit gateway, a left
                                    // turn means entering. For example, gateway Saida with TURN
                                    // LEFT gives idAreaTo and "In".
                                    if (device.catraConfig.GatewayMode == BrileDex.iDAccess.iDBlockDirection.Saida)
                                    {
                                        idArea = device.readers[0].idAreaTo;
                                        logEvent = 7; //  AccessGranted
                                        logDetail = Localization.Translate(LocalizationNames.In, device.language);
                                    }
                                    else
                                    {
                                        idArea = device.readers[0].idAreaFrom;
                                        logEvent = 7; // AccessGranted
                                        logDetail = Localization.Translate(LocalizationNames.Out, device.language);
                                    }
                                }

                                // The database row is updated first, then the same values go to
                                // LogsStorage.
                                BrileDex.iDSecure.db.Logs.UpdateLogsAfterSpin(idArea, logEvent, logDetail, lastLog);

                                // Enviar e-mail
                                LogsStorage.Instance.Update(idArea, logEvent, logDetail, lastLog);
                                stopWatchUpdateLogs.Stop();
                            }
                            else
                            {
                                BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " - Log não existe ou está expirado: " + item.Event.name);
                            }
                        }
                        else if (Config.ConfirmSpin)
                        {
                            string where = "";
                            // With ResetAdeCount on and a positive hour count, only logs from the
                            // last N hours count; for example, 3 keeps logs newer than three hours
                            // ago. Otherwise only logs from the current calendar day count. A
                            // database matching none of the three dialects gets no time filter.
                            if (Config.ResetAdeCount && Config.NumberOfHoursAllowedForAde > 0)
                            {
                                if (DAL.IsSQLite)
                                    where = string.Format(" AND l.time > datetime('now', 'localtime', '-{0} hour')", Config.NumberOfHoursAllowedForAde);
                                else if (DAL.IsMySql)
                                    where = string.Format(" AND time > DATE_ADD(NOW(), INTERVAL -{0} HOUR)", Config.NumberOfHoursAllowedForAde);
                                else if (DAL.IsMsSql)
                                    where = string.Format(" AND l.time > dateadd(hh,-{0},getdate())", Config.NumberOfHoursAllowedForAde);
                            }
                            else
                            {
                                if (DAL.IsSQLite)
                                    where = string.Format(" AND date(l.time) = date('now', 'localtime') ");
                                else if (DAL.IsMySql)
                                    where = " AND date(time) = CURDATE() ";
                                else if (DAL.IsMsSql)
                                    where = " AND CAST(l.time AS DATE) = CAST(GETDATE() AS DATE) ";
                            }

                            stopWatchLoadLogs.Start();
                            // Returns the device's pending logs newest first, joined with area and
                            // user data for the external flag, user type and date-limit setting.
                            DataTable dtLogs = BrileDex.iDSecure.db.DAL.Select(
                                "SELECT l.id, l.idArea, l.idUser, a.externa, u.idType, u.expireOnDateLimit, l.idCreditType, l.receivedCardNumber " +
                                "FROM Logs l " +
                                " LEFT OUTER JOIN Areas a ON a.id = l.idArea " +
                                " LEFT OUTER JOIN Users u ON u.id = l.idUser " +
                                "WHERE l.idDevice=" + device.id +
                                    " AND l.Event=" + (int)BrileDex.iDSecure.db.AccessLogEvent.AccessPending + where +
                                " ORDER BY l.id DESC");
                            stopWatchLoadLogs.Stop();
                            if (dtLogs.Rows.Count > 0)
                            {
                                if (item.Event.name == TurnRight)
                                {
                                    if (device.catraConfig.GatewayMode == BrileDex.iDAccess.iDBlockDirection.Entrada)
                                    {
                                        idArea = device.readers[0].idAreaTo;
                                        logEvent = 7;
                                        logDetail = Localization.Translate(LocalizationNames.In, device.language);
                                    }
                                    else
                                    {
                                        idArea = device.readers[0].idAreaFrom;
                                        logEvent = 7;
                                        logDetail = Localization.Translate(LocalizationNames.Out, device.language);
                                    }
                                }
                                else if (item.Event.name == TurnLeft)
                                {
                                    if (device.catraConfig.GatewayMode == BrileDex.iDAccess.iDBlockDirection.Saida)
                                    {
                                        idArea = device.readers[0].idAreaTo;
                                        logEvent = 7;
                                        logDetail = Localization.Translate(LocalizationNames.In, device.language);
                                    }
                                    else
                                    {
                                        idArea = device.readers[0].idAreaFrom;
                                        logEvent = 7;
                                        logDetail = Localization.Translate(LocalizationNames.Out, device.language);
                                    }
                                }
                                else if (item.Event.name == GiveUp)
                                {
                                    // Give-up keeps the area recorded on the newest pending log.
                                    idArea = Util.GetLong(dtLogs.Rows[0]["idArea"]);
                                    logEvent = 13;
                                    logDetail = Localization.Translate(LocalizationNames.GiveUp, device.language);
                                }


                                // rowOffset selects which pending row the event confirms; it stays
                                // 0 except in the two-row iDBlock Acesso case.
                                var rowOffset = 0;
                                // On an iDBlock Acesso with exactly two pending logs, one per
                                // direction, the row whose area equals the resolved area is
                                // confirmed, and the other row is marked Withdrawal with give-up
                                // text. For example, with row 0 in area 5, row 1 in area 8 and a
                                // resolved area of 8, rowOffset becomes 1 and row 0 is withdrawn
                                // in area 5. If neither area matches, no row is withdrawn.
                                if (dtLogs.Rows.Count == 2 && device.Modelo == iDAccess.DeviceModels.iDBlockAcesso)
                                {
                                    var idAreaFrom = Util.GetLong(dtLogs.Rows[0]["idArea"]); // iDBlock Acesso: idArea antes de passar a catraca (desconfirma a passagem por evento do oposto)
                                    var idAreaTo = Util.GetLong(dtLogs.Rows[1]["idArea"]); // iDBlock Acesso: idArea depois de passar a catraca
                                    var logEventTask = (int)BrileDex.iDSecure.db.AccessLogEvent.Withdrawal;
                                    var logDetailTask = Localization.Translate(LocalizationNames.GiveUp, device.language);

                                    if (idAreaFrom == idArea)
                                    {
                                        rowOffset = 0;
                                        var idDifferentLog = Util.GetLong(dtLogs.Rows[1]["id"]);
                                        BrileDex.iDSecure.db.Logs.UpdateLogsAfterSpin(idAreaTo, logEventTask, logDetailTask, idDifferentLog);

                                        // Enviar e-mail
                                        LogsStorage.Instance.Update(idAreaTo, logEventTask, logDetailTask, idDifferentLog);
                                    }
                                    else if (idAreaTo == idArea)
                                    {
                                        rowOffset = 1;
                                        var idDifferentLog = Util.GetLong(dtLogs.Rows[0]["id"]);
                                        BrileDex.iDSecure.db.Logs.UpdateLogsAfterSpin(idAreaFrom, logEventTask, logDetailTask, idDifferentLog);

                                        // Enviar e-mail
                                        LogsStorage.Instance.Update(idAreaFrom, logEventTask, logDetailTask, idDifferentLog);
                                    }
                                }

                                // The user, user type, credit type and date-limit flag are all
                                // read from the selected row, not always from the newest.
                                var lastLog = Util.GetLong(dtLogs.Rows[rowOffset]["id"]);
                                LogFile.Info("idDevice|" + device.id + "|lastlog|" + lastLog);

                                var idType = Util.GetInt(dtLogs.Rows[rowOffset]["idType"]);
                                var idUser = Util.GetLong(dtLogs.Rows[rowOffset]["idUser"]);
                                var idCreditType = Util.GetLong(dtLogs.Rows[rowOffset]["idCreditType"]);
                                var expireOnDateLimit = Util.GetBool(dtLogs.Rows[rowOffset]["expireOnDateLimit"]);

                                stopWatchUpdateLogs.Start();
                                BrileDex.iDSecure.db.Logs vLog = BrileDex.iDSecure.db.Logs.UpdateLogsAfterSpin(idArea, logEvent, logDetail, lastLog);

                                // Enviar e-mail
                                LogsStorage.Instance.Update(idArea, logEvent, logDetail, lastLog);

                                // Card unbinding runs only when the update returned the log.
                                if (vLog != null)
                                {
                                    BrileDex.iDSecure.db.Cards.VerifyAndUnbindCard(vLog);
                                }
                                stopWatchUpdateLogs.Stop();

                                // A give-up skips the date-limit, removal and credit handling;
                                // every other event, including an unmatched name, goes through it.
                                var statusCredit = (item.Event.name != GiveUp);
                                if (statusCredit)
                                {
                                    var isExternal = BrileDex.iDSecure.Access.Areas.isExternal(idArea);

                                    // For users of type 1 who pass into an external area without
                                    // the expireOnDateLimit flag, the date limit is set to now and
                                    // the user is removed from the identification set. When
                                    // parking control is on, removal happens only if the user has
                                    // no VehicleLocation row.
                                    if (idType == 1 && isExternal && !expireOnDateLimit)
                                    {
                                        stopWatchControlAccess.Start();
                                        BrileDex.iDSecure.db.DAL.ExecuteNonQuery("UPDATE users SET dateLimit=@value1 WHERE id=" + idUser, DateTime.Now);

                                        if (Config.EnableParkingControl)
                                        {
                                            bool vUserIsInParking =
                                                Util.GetInt(BrileDex.iDSecure.db.DAL.ExecuteScalar("SELECT COUNT(1) FROM VehicleLocation WHERE IDUSER = " + idUser)) > 0;
                                            if (!vUserIsInParking)
                                            {
                                                // The null-conditional call skips removal when
                                                // cidIdentification is not set.
                                                cidIdentification?.RemoveUser(idUser);
                                            }
                                        }
                                        else
                                        {
                                            cidIdentification?.RemoveUser(idUser);
                                        }
                                        stopWatchControlAccess.Stop();


                                    }

                                    // A credit is subtracted on each confirmed non-give-up spin,
                                    // whatever the area.
                                    SubtrairCredito(idUser, idCreditType);
                                }

                                // vLog being null means the update did not return the log, so the
                                // event is reported as not updated.
                                if (vLog != null)
                                {
                                    BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " - Evento atualizado " + lastLog + ": " + item.Event.name + "|iduser|" + idUser);
                                }
                                else
                                {
                                    BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " - Erro ao atualizar evento: " + item.Event.name + "|iduser|" + idUser);
                                }
                            }
                            else
                            {
                                BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " - Log não existe ou está expirado: " + item.Event.name);
                            }
                        }
                        else
                        {
                            BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra Device: " + device.name + " Evento: " + item.Event.name + " (ignorado)");
                        }
                    }
                }
                else
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("NotifyCatra device_id: " + item.device_id + " desconhecido");
                }
            }
            catch (Exception ex)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Erro ao realizar upadate da tabela logs: " + ex);
                LogFile.Error(ex, "Erro ao realizar upadate da tabela logs");
            }

            stopWatchTotal.Stop();
        }

        /// <summary>
        /// Same matching as CardCreate: the incoming id is replaced by the internal id before
        /// searching CardList.
        /// </summary>
        public StatusResult NotifyCard(BrileDex.iDAccess.NotificationCard item)
        {
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);

            if (device == null)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo cartão de equipamento device_id: " + item.device_id);
            }
            else
            {
                item.device_id = device.id.Value;
                int index = CardList.FindIndex(d => d.device_id == item.device_id);
                if (index != -1)
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo cartão do equipamento: " + device.name + " serial: " + device.serial + ", aguardando recebimento");
                    UpdateCardList(index, item);
                }
                else
                {
                    BrileDex.iDSecure.Tools.Logger.AddLog("Recebido cartão do equipamento: " + device.name + " serial: " + device.serial + ", mas não há solicitações pendentes");
                }
            }

            return new StatusResult(200, "OK");
        }

        public StatusResult NotifyFace(BrileDex.iDAccess.NotificationFace item)
        {
            BrileDex.iDSecure.db.Devices device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(item.device_id);

            if (device == null)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo face de equipamento device_id: " + item.device_id);
            }
            else
            {
                item.device_id = device.id.Value;
                // The lock keeps the search and the update together, so two face notifications
                // cannot interleave on this list.
                lock (FaceTemplateList)
                {
                    int index = FaceTemplateList.FindIndex(d => d.device_id == item.device_id);
                    if (index != -1)
                        BrileDex.iDSecure.Tools.Logger.AddLog("Recebendo face do equipamento: " + device.name + " serial: " + device.serial + ", aguardando recebimento");
                    else
                        BrileDex.iDSecure.Tools.Logger.AddLog("Recebida face do equipamento: " + device.name + " serial: " + device.serial + ", mas não há solicitações pendentes");
                    // Called even when index is -1; UpdateFaceTemplateList then returns without
                    // changes.
                    UpdateFaceTemplateList(index, item);
                }
            }

            return new StatusResult(200, "OK");
        }
    }
}

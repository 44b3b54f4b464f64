/*
 * Turns device notifications into database and in-memory updates. Access-log and alarm-log
 * notifications make the server pull logs from the device. Template and card notifications fill
 * the entry for that device in the static TemplateList or CardList; with no entry for the device,
 * the notification is only logged. Turnstile events find the newest log still waiting at that
 * device and record the turn or the give-up. Every handler first resolves the device record with
 * Devices.LoadByDeviceID and returns 200/OK even when the device is unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using System.IO;
using System.Threading;
using BrileDex.Core.Tools;
using BrileDex.Core.Resources;
using System.Diagnostics;
using System.Data;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Pending template request for one device, matched by device_id; UpdateTemplateList writes
    /// template, imageBase64 and status, and user_id is not read here.
    /// </summary>
    public class NotifyTemplateItem
    {
        /// <summary>
        /// Holds either the template string carried by the notification or the result of merging
        /// three extracted fingerprints.
        /// </summary>
        public string template;
        public long user_id;
        public long device_id;
        /// <summary>
        /// Filled only on the merge path: for each fingerprint its height bytes, then its width
        /// bytes, then its decoded image bytes, all base64-encoded together.
        /// </summary>
        public string imageBase64;
        /// <summary>
        /// "OK" when a ready template arrived, otherwise whatever status MergeTemplate returned,
        /// failures included.
        /// </summary>
        public string status;
    }
    /// <summary>
    /// Instance methods satisfy INotification and forward to, or repeat, the static handlers, so
    /// both entry points share the same static lists.
    /// </summary>
    public class NotifyServices : INotification
    {
        /// <summary>
        /// Event names compared with item.Event.name in CheckCatraEvent; any other name leaves an
        /// offline log untouched and counts as a spin online.
        /// </summary>
        public const string TurnRight = "TURN RIGHT";
        public const string TurnLeft = "TURN LEFT";
        public const string GiveUp = "GIVE UP";

        /// <summary>
        /// Shared by every caller; lookups use FindIndex, so if a device appears twice only its
        /// first entry is ever filled.
        /// </summary>
        public static List<NotifyTemplateItem> TemplateList = new List<NotifyTemplateItem>();
        /// <summary>
        /// Keyed by device_id like TemplateList; UpdateCardList writes into it without taking a
        /// lock.
        /// </summary>
        public static List<NotificationCard> CardList = new List<NotificationCard>();

        public NotifyServices() {
        }
        /// <summary>
        /// Looks only at the first object_changes entry; when it names access_logs or alarm_logs
        /// and the device is known, it pulls the logs with Logs.Receive. Any exception, including a
        /// null object_changes, is caught and logged, so the caller never sees a failure.
        /// </summary>
        public static void GlobalNotifyDAO(NotificationItem item)
        {
            try
            {
                // Labels the worker thread for logging only when it has no name yet, leaving an
                // existing name in place.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "NTD";
                if (item.object_changes.Length > 0)
                {
                    if (item.object_changes[0].@object == "access_logs" || item.object_changes[0].@object == "alarm_logs")
                    {
                        Devices dev = Devices.LoadByDeviceID(item.device_id);
                        if (dev != null)
                        {
                            UtilNotify.Set("log", "Recebendo logs de " + dev.name);

                            // If the hardware instance is not a Device, only the status message is
                            // set and no logs are pulled.
                            if (dev.Hardware.Instance is Device hw)
                                Logs.Receive(hw);
                        }
                        else
                            Logger.AddLogDetail("D" + item.device_id + " NotifyDAO Desconhecido device_id: " + item.device_id);
                    }
                    else
                        Logger.AddLogDetail("D" + item.device_id + " NotifyDAO ?");
                }
                else
                    Logger.AddLogDetail("D" + item.device_id + " NotifyDAO ?");
            }
            catch (Exception ex)
            {
                Logger.AddLog("LOG ERRO: " + ex.Message);
            }
        }

        public void NotifyDAO(NotificationItem item)
        {
            GlobalNotifyDAO(item);
        }

        //==============================================================================================
        // Subtrai créditos do usuario se possuir
        //==============================================================================================
        private static void SubtrairCredito(long idUser, long idCreditType)
        {
            LogFile.Info("idUser: " + idUser + "|idCreditType: " + idCreditType);

            if (idCreditType > 0)
            {
                DAL.ExecuteNonQuery("update creditTypeUsers set balance = balance - 1 where idUser = " + idUser + " and idCreditType = " + idCreditType);
            }
        }

        /// <summary>
        /// An index of -1 means no pending request and is ignored. A card_value of 0 makes the
        /// entry take item.value as it is; any other number is stored as its text, e.g. 12345
        /// becomes "12345".
        /// </summary>
        public static void UpdateCardList(int cardListIndex, NotificationCard item)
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
            };
        }

        /// <summary>
        /// Replaces the notification's device_id with the loaded record's id, which is the key
        /// CardList is matched on, then fills the pending entry. Returns 200/OK whether or not the
        /// device or a pending entry exists.
        /// </summary>
        public static StatusResult CardCreate(NotificationCard item)
        {
            Devices dev = Devices.LoadByDeviceID(item.device_id);
            if (dev == null)
            {
                Logger.AddLog("CardCreate: Recebendo cartão de equipamento device_id: " + item.device_id);
                return new StatusResult() { Codigo = 200, Status = "OK" };
            }

            item.device_id = dev.id.Value;
            int cardListIndex = NotifyServices.CardList.FindIndex(delegate(NotificationCard d) { return d.device_id == item.device_id; });

            if (cardListIndex != -1)
            {
                Logger.AddLog("Recebendo cartão do equipamento: " + item.device_id + " " + dev.name + ", aguardando recebimento");
                NotifyServices.UpdateCardList(cardListIndex, item);
            }
            else
            {
                Logger.AddLog("Recebido template do equipamento: " + dev.name + ", mas não há solicitações pendentes");
            }

            return new StatusResult() { Codigo = 200, Status = "OK" };
        }

        /// <summary>
        /// Has two paths. A non-null template is stored as it is with status "OK". Otherwise it
        /// extracts three fingerprints, merges them and stores the result. Extraction runs outside
        /// the lock; only the merge and the writes to the shared entry run inside it.
        /// </summary>
        public static void UpdateTemplateList(int templateListIndex, NotificationTemplate item) {
            if (templateListIndex == -1)
            {
                return;
            }
            if (item.template != null)
            {
                // item.template != null, significa que o template ja vai em base64
                lock (TemplateList)
                {
                    TemplateList[templateListIndex].template = item.template;
                    TemplateList[templateListIndex].status = "OK";
                }
            }
            else {
                // Reads exactly indices 0 to 2, so fewer than three fingerprints throws here; with
                // more than three, only the first three are merged, yet the loop below packs every
                // image.
                TemplateResult[] itemExtractedTemplate = new TemplateResult[3];
                for (int i = 0; i < 3; i++)
                {
                    itemExtractedTemplate[i] = Templates.Extract(item.fingerprints[i].image, item.fingerprints[i].width, item.fingerprints[i].height);
                }

                lock (TemplateList)
                {
                    string template = Templates.MergeTemplate(
                        new DigitalImage
                        {
                            template1 = itemExtractedTemplate[0].template,
                            template2 = itemExtractedTemplate[1].template,
                            template3 = itemExtractedTemplate[2].template
                        },
                        out string status);

                    // Template and image are replaced only on "OK"; on failure the entry keeps any
                    // earlier template and only its status changes.
                    if (status == "OK")
                    {
                        var imageRaw = new List<byte>();
                        foreach (var i in item.fingerprints)
                        {
                            // Height is written before width, although Extract takes width first.
                            // With three fingerprints the blob reads h1 w1 img1 h2 w2 img2 h3 w3
                            // img3.
                            imageRaw.AddRange(BitConverter.GetBytes(i.height));
                            imageRaw.AddRange(BitConverter.GetBytes(i.width));
                            imageRaw.AddRange(Convert.FromBase64String(i.image));
                        }

                        Logger.AddLogDetail("TemplateCreate: " + imageRaw.Count + " template: " + template.Length);
                        TemplateList[templateListIndex].imageBase64 = Convert.ToBase64String(imageRaw.ToArray());
                        TemplateList[templateListIndex].template = template;
                    }
                    else
                        Logger.AddLog("TemplateCreate: " + status);

                    TemplateList[templateListIndex].status = status;
                }
            }
        }

        /// <summary>
        /// Same flow as CardCreate, for fingerprint templates. The device_id rewrite makes the
        /// lookup match entries stored with the record id.
        /// </summary>
        public static StatusResult TemplateCreate(NotificationTemplate item)
        {
            Devices dev = Devices.LoadByDeviceID(item.device_id);
            if (dev == null)
            {
                Logger.AddLog("TemplateCreate: Recebendo template de equipamento device_id: " + item.device_id);
                return new StatusResult() { Codigo = 200, Status = "OK" };
            }

            item.device_id = dev.id.Value;
            int templateListIndex = NotifyServices.TemplateList.FindIndex(delegate(NotifyTemplateItem d)
            {
                return d.device_id == item.device_id;
            });

            if (templateListIndex != -1)
            {
                Logger.AddLog("Recebendo templates do equipamento: " + item.device_id + " " + dev.name + ", aguardando recebimento");
                NotifyServices.UpdateTemplateList(templateListIndex, item);
            }
            else
            {
                Logger.AddLog("Recebido template do equipamento: " + dev.name + ", mas não há solicitações pendentes");
            }

            return new StatusResult() { Codigo = 200, Status = "OK" };
        }

        /// <summary>
        /// Reads the whole body before checking the device. The device_id text is turned into a
        /// number by Util.GetLong. The raw bytes, base64-encoded, become a ready template, so
        /// UpdateTemplateList takes the direct path and sets status "OK". When no request is
        /// pending, nothing is logged.
        /// </summary>
        public static StatusResult TemplateCreatePro(string device_id, Stream stream)
        {
            var imageRaw = Util.ReadFully(stream);

            var dev = Devices.LoadByDeviceID(Util.GetLong(device_id));
            if (dev == null)
            {
                Logger.AddLog("TemplateCreate: Recebendo template de equipamento device_id: " + device_id);
                return new StatusResult() { Codigo = 200, Status = "OK" };
            }

            int templateListIndex = NotifyServices.TemplateList.FindIndex(delegate(NotifyTemplateItem d)
                    {
                        // Compares against the record's nullable id directly, without rewriting a
                        // notification item first.
                        return d.device_id == dev.id;
                    });

            if (templateListIndex != -1)
            {
                var item = new NotificationTemplate();
                item.device_id = dev.id.Value;
                item.template = Convert.ToBase64String(imageRaw);

                UpdateTemplateList(templateListIndex, item);
            }

            return new StatusResult() { Codigo = 200, Status = "OK" };
        }

        /// <summary>
        /// Interface version of TemplateCreate: it also names the thread and adds the device serial
        /// to the log lines.
        /// </summary>
        public StatusResult NotifyTemplate(NotificationTemplate item)
        {
            LogFile.Info("");
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "NTT";
            Devices dev = Devices.LoadByDeviceID(item.device_id);
            if (dev == null)
            {
                Logger.AddLog("Recebendo template de equipamento desconhecido device_id: " + item.device_id);
                return new StatusResult(200, "OK");
            }

            item.device_id = dev.id.Value;
            int templateListIndex = NotifyServices.TemplateList.FindIndex(delegate(NotifyTemplateItem d) {
                return d.device_id == item.device_id;
            });

            if (templateListIndex != -1)
            {
                Logger.AddLog("Recebendo template do equipamento: " + item.device_id + " " + dev.name + " serial: " + dev.serial + ", aguardando recebimento");
                UpdateTemplateList(templateListIndex, item);
            }
            else
            {
                Logger.AddLog("Recebido template do equipamento: " + dev.name + " serial: " + dev.serial + ", mas não há solicitações pendentes");
            }

            return new StatusResult(200, "OK");
        }
        public void NotifyCatra(NotificationCatraEvents item)
        {
            CheckCatraEvent(item);
        }
        /// <summary>
        /// Handles turnstile events in one of two modes. In offline mode it updates the area, info
        /// and time of a waiting log from the last 15 seconds. Otherwise, only when ConfirmSpin is
        /// on, it sets the newest waiting log in the configured day window to Spin or Cancel, and a
        /// spin has user-side effects. Exceptions are caught and logged; the caller gets no result.
        /// </summary>
        public static void CheckCatraEvent(NotificationCatraEvents item)
        {
            LogFile.Info("device id|" + item.device_id);
            Stopwatch stopWatchtotal = Stopwatch.StartNew();
            Stopwatch stopWatch2 = new Stopwatch();
            Stopwatch stopWatch3 = new Stopwatch();
            Stopwatch stopWatch4 = new Stopwatch();
            try
            {
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "NTC";
                Devices dev = Devices.LoadByDeviceID(item.device_id);
                if (dev != null)
                {

                    LogFile.Info("idDevice|" + dev.id);
                    // Este if foi criado pois alguns eventos recebidos pelo repcid não contém evento, então esses eventos são ignorados
                    if (item.Event != null)
                    {
                        if (Config.Mode == Device.OnlineMode.Offline)
                        {
                            // Cuidado ao alterar esta query, pois ela possui a chamada para o indice criado na tabela logs:  idDevice,Event,time.
                            stopWatch2.Start();
                            // Only a WaitView log newer than 15 seconds counts. Example: a wait
                            // logged at 10:00:00 and a turn at 10:00:20 find nothing and are
                            // logged as missing or expired.
                            long idLog = Util.GetLong(DAL.ExecuteScalar(1, 0,
                                  "SELECT id FROM Logs WHERE idDevice=" + dev.id +
                                  " AND Event=" + (int)EventTypes.WaitView +
                                  " AND time>@value1 ORDER BY id DESC",
                                  DateTime.Now.AddSeconds(-15)
                                ), 0);
                            stopWatch2.Stop();

                            if (idLog > 0)
                            {
                                Logger.AddLog("NotifyCatra Device: " + dev.name + " - Evento: " + item.Event.name + " LOG: " + idLog);
                                stopWatch3.Start();
                                // GiveUp cancels the log and clears its area. A name matching none
                                // of the three constants finds the log but changes nothing.
                                if (item.Event.name == GiveUp)
                                {
                                    DAL.ExecuteNonQuery("UPDATE Logs SET idArea=0, Event=" + (int)EventTypes.Cancel + ", time=@value1 WHERE id=" + idLog, DateTime.Now);
                                }
                                else if (item.Event.name == TurnRight)
                                {
                                    // Direction depends on gateway mode. TurnRight with Entrance,
                                    // or TurnLeft with Exit, moves the user to readers[0].idAreaTo
                                    // marked "In". Any other pairing moves the user to idAreaFrom
                                    // marked "Out". Only the first reader is used.
                                    if (dev.catraConfig.GatewayMode == iDBlockDirection.Entrance)
                                    {
                                        DAL.ExecuteNonQuery("UPDATE Logs SET idArea=" + dev.readers[0].idAreaTo + ", info=@value1 , time=@value2 WHERE id=" + idLog,
                                            Localization.Translate("In", dev.language), DateTime.Now);
                                    }
                                    else
                                    {
                                        DAL.ExecuteNonQuery("UPDATE Logs SET idArea=" + dev.readers[0].idAreaFrom + ", info=@value1 , time=@value2 WHERE id=" + idLog,
                                            Localization.Translate("Out", dev.language), DateTime.Now);
                                    }
                                }
                                else if (item.Event.name == TurnLeft)
                                {
                                    if (dev.catraConfig.GatewayMode == iDBlockDirection.Exit)
                                    {
                                        DAL.ExecuteNonQuery("UPDATE Logs SET idArea=" + dev.readers[0].idAreaTo + ", info=@value1 , time=@value2 WHERE id=" + idLog,
                                            Localization.Translate("In", dev.language), DateTime.Now);
                                    }
                                    else
                                    {
                                        DAL.ExecuteNonQuery("UPDATE Logs SET idArea=" + dev.readers[0].idAreaFrom + ", info=@value1 , time=@value2 WHERE id=" + idLog,
                                            Localization.Translate("Out", dev.language), DateTime.Now);
                                    }
                                }
                                stopWatch3.Stop();
                            }
                            else
                            {
                                Logger.AddLog("NotifyCatra Device: " + dev.name + " - Log não existe ou está expirado: " + item.Event.name);
                            }
                        }
                        else
                        {
                            // With ConfirmSpin off, the event is logged as ignored and no log is
                            // changed.
                            if (Config.ConfirmSpin)
                            {
                                string periodoAde = "";

                                // With ResetAdeCount and a positive day count N, the window is the
                                // last N days; otherwise only today. On SQLite with N = 3, date >
                                // today minus 3 keeps today and the two days before. MsSql
                                // compares against now minus N days, time of day included. On any
                                // other database the filter stays empty and no date limit applies.
                                if (Config.ResetAdeCount && Config.NumberOfDaysAllowedForAde > 0)
                                {
                                    if (DAL.IsSQLite)
                                    {
                                        periodoAde = $" AND date(l.time) > date('now', 'localtime', '-{Config.NumberOfDaysAllowedForAde} day') ";
                                    }
                                    else if (DAL.IsMySql)
                                    {
                                        periodoAde = $" AND date(time) > DATE_ADD(CURDATE(), INTERVAL -{Config.NumberOfDaysAllowedForAde} DAY) ";
                                    }
                                    else if (DAL.IsMsSql)
                                    {
                                        periodoAde = $" AND l.time >= DATEADD(day,-{Config.NumberOfDaysAllowedForAde}, GETDATE()) ";
                                    }
                                }
                                else
                                {
                                    if (DAL.IsSQLite)
                                    {
                                        periodoAde = $" AND date(l.time) = date('now', 'localtime') ";
                                    }
                                    else if (DAL.IsMySql)
                                    {
                                        periodoAde = $" AND date(time) = CURDATE() ";
                                    }
                                    else if (DAL.IsMsSql)
                                    {
                                        periodoAde = $" AND CAST(l.time AS DATE) = CAST(GETDATE() AS DATE) ";
                                    }
                                }

                                stopWatch2.Start();
                                // Left joins keep a log whose area or user is missing; the null
                                // columns then read as false or 0 through the Util getters, and
                                // row 0 is the newest waiting log.
                                DataTable dtLog = DAL.Select(1, 0, "SELECT l.id, l.idArea, l.idUser, a.externa, u.idType, l.idCreditType " +
                                                    "FROM Logs l " +
                                                    " LEFT OUTER JOIN Areas a ON a.id = l.idArea " +
                                                    " LEFT OUTER JOIN Users u ON u.id = l.idUser " +
                                                    " WHERE l.idDevice=" + dev.id + " AND l.Event=" + (int)EventTypes.WaitView + periodoAde + " ORDER BY l.id DESC");
                                stopWatch2.Stop();

                                if (dtLog.Rows.Count > 0)
                                {
                                    object idLog = dtLog.Rows[0]["id"];
                                    LogFile.Info("idDevice|" + dev.id + "|lastlog|" + idLog);
                                    bool externa = Util.GetBool(dtLog.Rows[0]["externa"]);
                                    int idType = Util.GetInt(dtLog.Rows[0]["idType"], 0);
                                    long idUser = Util.GetLong(dtLog.Rows[0]["idUser"], 0);
                                    long idCreditType = Util.GetLong(dtLog.Rows[0]["idCreditType"], 0);

                                    // Every name except GiveUp, TurnLeft, TurnRight and unknown
                                    // names alike, counts as a spin; the event name is stored in
                                    // info.
                                    EventTypes eventType = item.Event.name == GiveUp ? EventTypes.Cancel : EventTypes.Spin;

                                    stopWatch3.Start();
                                    int numAffected = DAL.ExecuteNonQuery("UPDATE Logs SET Event=" + (int)eventType + ", info=@value1 , time=@value2 WHERE id=" + idLog, item.Event.name, DateTime.Now);
                                    stopWatch3.Stop();

                                    // The user-side effects run whether or not the UPDATE above
                                    // changed a row.
                                    if (eventType == EventTypes.Spin)
                                    {
                                        // Conta caso seja visitante
                                        if ((idType == (int)UserTypes.Visitor) && (externa))
                                        {
                                            stopWatch4.Start();
                                            DAL.ExecuteNonQuery("UPDATE users SET dateLimit=@value1 WHERE id=" + idUser, DateTime.Now);
                                            Templates.TemplateRemove(idUser);
                                            stopWatch4.Stop();
                                        }

                                        // idUser and idCreditType are 0 when the log lacks them,
                                        // and the 0 credit type makes this call do nothing.
                                        SubtrairCredito(idUser, idCreditType);
                                    }

                                    if (numAffected > 0)
                                    {
                                        Logger.AddLog("NotifyCatra Device: " + dev.name + " - Evento atualizado " + idLog + ": " + item.Event.name + "|iduser|" + idUser);
                                    }
                                    else
                                    {
                                        Logger.AddLog("NotifyCatra Device: " + dev.name + " - Erro ao atualizar evento: " + item.Event.name + "|iduser|" + idUser);
                                    }
                                }
                                else
                                {
                                    Logger.AddLog("NotifyCatra Device: " + dev.name + " - Log não existe ou está expirado: " + item.Event.name);
                                }
                            }
                            else
                            {
                                Logger.AddLog("NotifyCatra Device: " + dev.name + " Evento: " + item.Event.name + " (ignorado)");
                            }
                        }
                    }
                    else
                    {
                        Logger.AddLog("NotifyCatra device_id: " + item.device_id + " sem evento");
                    }
                }
                else
                {
                    Logger.AddLog("NotifyCatra device_id: " + item.device_id + " desconhecido");
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog("Erro ao realizar upadate da tabela logs: " + ex);
                LogFile.Error(ex, "Erro ao realizar upadate da tabela logs");
            }
            stopWatchtotal.Stop();
        }
        /// <summary>
        /// Interface version of CardCreate with the device serial in the log lines; it always
        /// answers 200/OK.
        /// </summary>
        public StatusResult NotifyCard(NotificationCard item)
        {
            Devices dev = Devices.LoadByDeviceID(item.device_id);
            if (dev == null)
            {
                Logger.AddLog("Recebendo cartão de equipamento device_id: " + item.device_id);
                return new StatusResult(200, "OK");
            }

            item.device_id = dev.id.Value;
            int cardListIndex = NotifyServices.CardList.FindIndex(delegate(NotificationCard d) { return d.device_id == item.device_id; });

            if (cardListIndex != -1)
            {
                Logger.AddLog("Recebendo cartão do equipamento: " + dev.name + " serial: " + dev.serial + ", aguardando recebimento");
                UpdateCardList(cardListIndex, item);
            }
            else
            {
                Logger.AddLog("Recebido cartão do equipamento: " + dev.name + " serial: " + dev.serial + ", mas não há solicitações pendentes");
            }

            return new StatusResult(200, "OK");
        }
    }
}

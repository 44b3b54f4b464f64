/*
 * Handles device callbacks for the enterprise server. It records buttonhole openings (exit button
 * or web interface) as access logs, identifies users from biometric images and logs the result,
 * and hands card, password, image, turnstile, template, liveness and notification calls straight
 * to Online or NotifyServices. A static operator stored by SetOperator is used by the next
 * turnstile opening done by the operating system: that operator's id and name go into the log, and
 * the operator is then cleared. UserImage matches the image and may save it as a bitmap. It then
 * picks Online.Response or Online.ManageIdentification11 from the device's identification mode.
 */
using static BrileDex.Core.Innovatrics;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Templates = BrileDex.iDSecure.db.Templates;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BrileDex.iDSecure.Access
{
    public class ServerEnterprise : IServerUser
    {
        //------------- enterprise specific ------------------
        //an identified operator to open without password
        private static NotificationOperator idOperator = null;

        /// <summary>
        /// Find the area corresponding to the device port
        /// </summary>
        /// <param name="device"></param>
        /// <param name="portal">Port 1 or 2 o rex</param>
        /// <returns></returns>
        private DeviceRelays GetArea(db.Devices device, int portal)
        {
            // Returns the relay whose reader number equals portal, or null when no relay matches.
            return device.readers.FirstOrDefault(x => x.reader == portal);
        }
        /// <summary>
        /// Open door by operating system only
        /// </summary>
        /// <param name="ev"></param>
        /// <returns></returns>
        private bool OpeningByOperator(int ev) => ((EventTypes)ev == EventTypes.CatraSucessOS && idOperator != null);

        /// <summary>
        /// idOperator is static, so the stored operator is shared by every ServerEnterprise
        /// instance and stays until a buttonhole log uses it; a null op keeps any operator already
        /// stored and only writes an error log.
        /// </summary>
        public void SetOperator(NotificationOperator op)
        {
            if (op != null)
            {
                idOperator = op;
            }
            else
            {
                Logger.AddLog("Erro ao obter dados do operador");
                LogFile.Info("Erro ao obter dados do operador");
            }
        }
        public void NotifyButtonhole(NotificationButtonHole log)
        {
            long? idOp = null;
            string nameOp = string.Empty;
      
            // Only a CatraSucessOS event with a stored operator takes the operator data; any other
            // event leaves idOp null and nameOp empty.
            if (OpeningByOperator(log.rex_log.Event))
            {
                //OpeningByOperator includes idOperator != null in verification
                idOp = idOperator.operatorId;
                nameOp = idOperator.operatorName;
            }

            var device = iDSecure.db.Devices.LoadByDeviceID(log.device_id);


            /* 
             * Isso faz com que MANUFACTURER 16 | PRODUCT 2 - Não deve mostrar no Evento 11, 
             * isso acontece pois o equipamento sempre envia este evento pra função, que não é necessária.
             */
            if (device.Modelo == DeviceModels.MOD02FA && log.rex_log.Event == (int)EventTypes.Release)
            {
                // The device model MOD02FA always sends Release events here, so these are dropped
                // without writing a log.
                return;
            }

            // If the event's portal has no relay, reader 1's relay is used instead.
            var area = GetArea(device, (int)log.rex_log.portal_id) ?? GetArea(device, 1);
            var arTo = DAL.Load<Areas>(area.idAreaTo);
            var user = log.rex_log.user_id;
            // A positive device-side user id is swapped for the id of the first active,
            // non-deleted Users row whose idDevice column equals it; if no row matches, the device
            // value is kept.
            if (user > 0)
            {
                var users = DAL.List<Users>("idDevice=" + user + " and deleted=0 and inativo=0");
                if (users.Count > 0)
                    user = users[0].id.Value;
            }

            /*
             * Checa a última identificação e se existe um log com aquela tag.
             */
            long ResetCount = Util.GetLong(DAL.ExecuteScalar(1, 0, "SELECT id FROM Logs WHERE idDevice=" + Util.GetLong(device.id, 0)
                + " AND Event=" + (int)EventTypes.UserRejected + " AND time>@value1 ORDER BY id DESC",
                DateTime.Now.AddSeconds(-15)), 0);

            // The lookup returns the id of a UserRejected log from this device in the last 15
            // seconds, or 0 when there is none. With manual authorization on, such a recent
            // rejection stops the buttonhole log from being written.
            if (ResetCount != 0 && Config.ManualAuthorization) return;

            DateTime dt = DateTime.Now;

            // TotalTime is the current unix time minus the event's unix time; for example, an
            // event stamped 1000 handled at 1003 gives 3.
            var logButtonHole = new Logs()
            {
                timeInicioAutorizacao = dt,
                time = Util.ConvertFromUnixLocal(log.rex_log.time),
                idDevice = Util.GetLong(device.id, 0),
                idOperator = idOp,
                authOperator = nameOp,
                ResetCount = device.ResetCount,
                idArea = Util.GetLong(area.idAreaTo, 0),
                area = arTo.name,
                deviceName = device.name,
                @event = log.rex_log.Event,
                info = BrileDex.Core.Resources.Localization.Translate("ButtonholeOrWebInterface"),
                idUser = user,
                TotalTime = (int)(ExtenderUtil.ToUnix(DateTime.Now) - log.rex_log.time),
            };

            // Clears the shared operator after it has been copied into this log, so a later
            // operating-system opening does not reuse it.
            if (idOp != null || nameOp != string.Empty) idOperator = null;

            // A failed save is logged to both logs and not rethrown, so the device callback still
            // returns normally.
            try
            {
                DAL.Save<iDSecure.db.Logs>(logButtonHole);
            }
            catch (Exception ex)
            {
                Logger.AddLog("Erro ao salvar log" + ex?.ToString());
                LogFile.Error(ex, "Erro ao salvar log");
            }
        }
        /// <summary>
        /// Non-numeric width or height makes Convert.ToInt32 throw; the catch below handles it and
        /// the method returns a UserOCCError result.
        /// </summary>
        public IdentifyResult UserImage(string session, string device_id, string identifier_id, string width, string height, string portal_id, Stream stream, string variance)
        {
            var watch = new Stopwatch();
            watch.Start();
            var logIdentification = new Logs
            {
                timeInicioAutorizacao = DateTime.Now,
                time = DateTime.Now
            };
            try
            {
                byte[] digital = Util.ReadFully(stream);
                int width_aux = Convert.ToInt32(width),
                    height_aux = Convert.ToInt32(height),
                    identifier_id_aux = Util.GetInt(identifier_id),
                    variance_aux = iDSecure.Tools.Config.Values[Parameters.AccessThreshold, 40];

                // The match threshold comes from the AccessThreshold setting, with 40 as the
                // default. The variance argument is only stored in the log as CalcVar.
                var IdentificationResult = cidIdentification.Match(digital, width_aux, height_aux, variance_aux);

                logIdentification.Quality = IdentificationResult.quality;
                logIdentification.Score = IdentificationResult.score;
                logIdentification.Score2 = IdentificationResult.score2;
                logIdentification.identificationCount = IdentificationResult.count;
                logIdentification.identificationTime = (int)watch.ElapsedMilliseconds;
                logIdentification.CalcVar = Convert.ToInt32(variance);
                // TakeBioImage turns image saving on. If SaveAllBioImages is also on, every image
                // is written as a bmp named with the user id prefix (when one was found) and a
                // timestamp. Otherwise only images of identified users are stored as facial
                // photos.
                int parameter = Config.Values[Parameters.TakeBioImage, 0], parameter2 = Config.Values[Parameters.SaveAllBioImages, 0];

                if (parameter > 0)
                {
                    //Gera uma imagem com a imagem que chega do dispositivo  
                    if (parameter2 > 0)
                    {
                        //Facial
                        Bitmap bitmap = Templates.MakeArrayBitmap(digital, width_aux, height_aux);
                        bitmap.Save(Fotos.Path + (IdentificationResult.user > 0 ? $"{IdentificationResult.user}_" : "") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bmp");
                        bitmap.Dispose();
                    }
                    else
                    {
                        //Verifica se usuário é maior que zero
                        if (IdentificationResult.user != 0)
                        {
                            //Facial
                            Bitmap bitmap = Templates.MakeArrayBitmap(digital, width_aux, height_aux);
                            Fotos.Save(IdentificationResult.user, bitmap, Fotos.FotoTipo.Facial);
                            bitmap.Dispose();
                        }
                    }
                }

                var id = Util.GetLong(device_id);
                var device = iDSecure.db.Devices.LoadByDeviceID(id);
                var idVeh = 0L;
                // With vehicle control on, idVeh is the id of one vehicle of the matched user,
                // using TOP or LIMIT to suit the database; otherwise it stays 0.
                if (device.vehicleControl == true)
                {
                    if (DAL.IsMsSql)
                        idVeh = Util.GetLong(DAL.ExecuteScalar("SELECT TOP(1) id FROM vehicles WHERE idUser=" + IdentificationResult.user));
                    else
                        idVeh = Util.GetLong(DAL.ExecuteScalar("SELECT id FROM vehicles WHERE idUser=" + IdentificationResult.user + " LIMIT 1"));
                }
                var firstIdentification = false;
                var endProcess = false;
                var identification = new Identification()
                {
                    idUser = IdentificationResult.user,
                    idVehicle = idVeh,
                    idDevice = id,
                    device = device,
                    identifier_id = identifier_id_aux,
                    cardValue = 0,
                    password = null,
                    panic = IdentificationResult.panic,
                    face_mask = false,
                    currentType = enIdentificationType.UserImage
                };
                IdentifyResult result = null;
                // Verif11 devices go through Online.Response, which may report a first
                // identification. Other modes use ManageIdentification11, so firstIdentification
                // stays false.
                if (device.idIdentificationMode == (int)IdentificationMode.Verif11)
                    result = Online.Response(identification, watch, ref logIdentification, out firstIdentification, out endProcess);
                else
                    result = Online.ManageIdentification11(identification, watch, ref logIdentification);
                // When Response reports a first identification, the log is not stored here.
                // Otherwise it is saved, queued for email, passed to integrations and recorded as
                // the last log.
                if (!firstIdentification)
                {
                    logIdentification.TotalTime = (int)watch.ElapsedMilliseconds;
                    // The id returned by Save is written back so the email queue, integrations and
                    // lastLog all refer to the stored row.
                    logIdentification.id = DAL.Save(logIdentification);
                    Task.Email.LogsStorage.Instance.Add(logIdentification);
                    db.Integration.AddLogToIntegrations(logIdentification, logIdentification.idDevice, logIdentification.reader);
                    iDSecure.db.Logs.lastLog = logIdentification.id.Value;
                }
                return result;
            }
            catch (Exception ex)
            {
                // The exception is only written to the file log; control then reaches the
                // UserOCCError result below.
                LogFile.Info(ex.Message + " " + ex.StackTrace);
            }
            return new IdentifyResult(new BiometricImage { Event = EventTypes.UserOCCError, next_event = "", message = "" });
        }
        public IdentifyResult UserCard(string session, Stream stream)
        {
            return Online.Card(session, stream);
        }
        public IdentifyResult UserCodePassword(string session, Stream stream)
        {
            return Online.CodePassword(session, stream);
        }
        public Stream GetImage(string session, string user_id)
        {
            return Online.UserImage(session, user_id);
        }
        public void NotifyCatra(NotificationCatraEvents item)
        {
            NotifyServices.CheckCatraEvent(item);
        }
        //cria template
        public StatusResult TemplateCreate(NotificationTemplate item)
        {
            return NotifyServices.TemplateCreate(item);
        }
        public void CardCreate(NotificationCard item)
        {
            // Writes the call name to the log before passing the card on.
            Logger.AddLog("CardCreate");
            NotifyServices.CardCreate(item);
        }
        public DeviceIsAliveResult IsAlive(string session, string device_id, IsAliveResult item)
        {
            // The session argument is not used; only device_id and item reach Online.IsAlive.
            return Online.IsAlive(device_id, item);
        }
        public void NotifyDAO(NotificationItem item)
        {
            NotifyServices.GlobalNotifyDAO(item);
        }

        public void NotifyOperationMode(NotificationOperationMode item)
        {
            NotifyServices.GlobalNotifyOperationMode(item);
        }
    }
}

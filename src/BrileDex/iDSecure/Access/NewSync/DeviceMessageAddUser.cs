/*
 * Brings one user's record on one access-control device in line with the database, or runs a full
 * sync instead when the device is not marked as synchronized. The constructor loads the device's
 * access rules, Run picks the path, and UserSync does the per-user work. UserSync first maps the
 * user's database id to the device-side id in convertedId, which RemoveUserFromDevice and the
 * ConvertDevice calls then read. Depending on status and dates, the user is removed, left alone,
 * or has every device-side row deleted and re-inserted. Any exception in UserSync clears
 * IsSynchronized and schedules a full sync. The static helpers only flag work on the devices
 * registered in Devices.listDeviceSync.
 */
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Policy;
using Device = BrileDex.iDAccess.Device;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class DeviceMessageAddUser : DeviceMessage
    {
        /// <summary>
        /// Access rules assigned to this device, read once in the constructor; the next field holds
        /// the same rules converted to the device's format.
        /// </summary>
        List<AccessRules> listAccessRulesDB;
        List<Access_Rules> listAccessRulesDBConvertedToDevice;

        /// <summary>
        /// Maps the database user id to the id the user has on the device, filled by UserSync
        /// before any removal or conversion reads it.
        /// </summary>
        Dictionary<long, long> convertedId = new Dictionary<long, long>();
        long IdUser;

        /// <summary>
        /// deviceDB.id must have a value, because the rule query is built from deviceDB.id.Value.
        /// </summary>
        public DeviceMessageAddUser(Devices deviceDB, long idUser)
            : base(deviceDB)
        {
            listAccessRulesDB = DAL.List<AccessRules>(DeviceMessageFullSync.GetsAccessRuleQuery(deviceDB.id.Value));

            listAccessRulesDBConvertedToDevice = listAccessRulesDB.Select(x => { return x.ConvertDevice(); }).ToList();

            this.IdUser = idUser;
        }

        /// <summary>
        /// A synchronized device gets only this user's incremental sync; otherwise a full sync of
        /// the device replaces it and its result is returned.
        /// </summary>
        public override DeviceMessageResult Run()
        {
            if (this.DeviceDB.IsSynchronized)
            {
                return UserSync(this.DeviceDB);
            }
            else
            {
                DeviceMessageFullSync fullSync = new DeviceMessageFullSync(this.DeviceDB);
                return fullSync.FullSync();
            }
        }
        /// <summary>
        /// Calls SetUserSync for this user on every registered device; it does not contact the
        /// hardware here.
        /// </summary>
        public static void SetUserSyncAllDevices(long idUser)
        {
            foreach (Devices deviceLoop in Devices.listDeviceSync.Values)
            {
                deviceLoop.SetUserSync(idUser);
            }
        }

        /// <summary>
        /// Flags only the device with the given id; an id not in listDeviceSync is ignored.
        /// </summary>
        public static void SetUserSyncDevices(long idDevice, long idUser)
        {
            Devices devices;
            if (Devices.listDeviceSync.TryGetValue(idDevice, out devices))
            {
                devices.SetUserSync(idUser);
            }
        }

        /// <summary>
        /// Asks every registered device to refresh this user's photo.
        /// </summary>
        public static void SetUserImage(long idUser)
        {
            foreach (Devices deviceLoop in Devices.listDeviceSync.Values)
            {
                deviceLoop.UpdateUserPhoto(idUser);
            }
        }

        /// <summary>
        /// Relies on convertedId already holding IdUser, so it must only be called after UserSync
        /// has added the mapping; otherwise the lookup throws and UserSync's catch schedules a full
        /// sync. It clears the image, then deletes cards, templates, group links, rule links and
        /// roles before the user row itself.
        /// </summary>
        private void RemoveUserFromDevice(Devices deviceDB)
        {
            Device device = deviceDB.Hardware.Instance as Device;
            long idDeviceUser = convertedId[this.IdUser];
            device.SetUserImage(idDeviceUser, null, true, true);
            device.Destroy(new BrileDex.iDAccess.Cards { user_id = idDeviceUser });
            device.Destroy(new BrileDex.iDAccess.Templates { user_id = idDeviceUser });
            device.Destroy(new User_Groups { user_id = idDeviceUser });
            device.Destroy(new User_Access_Rules { user_id = idDeviceUser });
            device.Destroy(new User_Roles { user_id = idDeviceUser });
            device.Destroy(new BrileDex.iDAccess.Users { id = idDeviceUser });
        }

        public DeviceMessageResult UserSync(Devices deviceDB)
        {
            try
            {
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                LogFile.Info("Início do sincronismo de user. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                Logger.AddLog("Início do sincronismo de user. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");

                // A configuration failure returns ERROR without clearing IsSynchronized or
                // scheduling a full sync, unlike failures caught below.
                if (!deviceDB.Hardware.Configure())
                {
                    LogFile.Info("Erro ao configurar o equipamento. Parar o user sync. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                    Logger.AddLog("Erro ao configurar o equipamento. Parar o user sync. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, "Erro na configuracao");
                }

                db.Users user = DAL.Load<Users>(IdUser);
                // Stores the device-side id under the database id so that later removals and
                // conversions address the device's own user id.
                convertedId.Add(Util.GetLong(user.id), Util.GetLong(user.idDevice));
                // Every insert result below is folded in with &=, so a single false from any of
                // them makes the sync throw at the end.
                bool executarComandos = true;

                // Inactive or blacklisted users are removed from the device, and the sync still
                // counts as OK.
                if (user.inativo || user.blackList)
                {
                    // The elapsed time is formatted with hundredths of a second: for example, 1
                    // 234 ms gives 1 second and 234 / 10 = 23, so the result is "00:00:01.23".
                    stopWatch.Stop();
                    // Parar o timer
                    TimeSpan ts = stopWatch.Elapsed;
                    // Cria string do tempo decorrido
                    string endSync = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    RemoveUserFromDevice(deviceDB);
                    LogFile.Info("Fim do sincronismo de user, pois ele está inativo ou na blacklist. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                    Logger.AddLog("Fim do sincronismo de user, pois ele está inativo ou na blacklist. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                    return new DeviceMessageResult(DeviceMessageStatus.OK, "Sincronismo OK");
                }

                // An end date that has passed removes the user. For example, a dateLimit of
                // yesterday is earlier than DateTime.Now, so RemoveUserFromDevice runs.
                if (user.dateLimit != null)
                {
                    if (DateTime.Now > user.dateLimit.Value)
                    {
                        stopWatch.Stop();
                        // Parar o timer
                        TimeSpan ts = stopWatch.Elapsed;
                        // Cria string do tempo decorrido
                        string endSync = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);
                        RemoveUserFromDevice(deviceDB);
                        LogFile.Info("Fim do sincronismo de user, pois ele tem uma data expirada. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                        Logger.AddLog("Fim do sincronismo de user, pois ele tem uma data expirada. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                        return new DeviceMessageResult(DeviceMessageStatus.OK, "Sincronismo OK");
                    }
                }

                // A start date in the future ends the sync as OK without sending or deleting
                // anything on the device.
                if (user.dateStartLimit != null)
                {
                    if (DateTime.Now < user.dateStartLimit.Value)
                    {
                        stopWatch.Stop();
                        // Parar o timer
                        TimeSpan ts = stopWatch.Elapsed;
                        // Cria string do tempo decorrido
                        string endSync = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);
                        LogFile.Info("Fim do sincronismo de user, pois ele tem uma data de ativação futura. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                        Logger.AddLog("Fim do sincronismo de user, pois ele tem uma data de ativação futura. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                        return new DeviceMessageResult(DeviceMessageStatus.OK, "Sincronismo OK");
                    }
                }

                List<db.Users> lt;
                // The boolean passed to ListUsersDevice depends on whether the configured mode is
                // SlaveWithoutFingerprint.
                if (Config.Mode == Device.OnlineMode.SlaveWithoutFingerprint)
                    lt = DeviceMessageFullSync.ListUsersDevice(deviceDB.id.Value, true);
                else
                    lt = DeviceMessageFullSync.ListUsersDevice(deviceDB.id.Value, false);


                // The user is looked up again in the list built for this device; if absent there,
                // user becomes null and the else branch removes them from the device.
                user = lt.Find(x => x.id == this.IdUser);

                Device device = deviceDB.Hardware.Instance as Device;

                if (user != null)
                {
                    // Allows eight times the normal web timeout for the long run of delete and
                    // insert calls that follows.
                    device.TimeOut = WebJson.TimeOut * 8;

                    var deviceUser = user.ConvertDevice();

                    bool sendPhoto = user.canUseFacial && user.photoTimestamp != null;

                    // forceSendPhoto holds for iDFace models, or for iDOpen when idfaceCount is
                    // above zero; only then is image_timestamp set, using 0 when there is no photo
                    // timestamp.
                    bool forceSendPhoto = (Device.IsiDFace(deviceDB.Modelo) ||
                                     (DeviceModels.iDOpen.Equals(deviceDB.Modelo) && deviceDB.idfaceCount > 0));

                    if (forceSendPhoto)
                        deviceUser.image_timestamp = user.photoTimestamp ?? 0;

                    // Group links, rule links, cards and templates are read from the database and
                    // converted through convertedId so they carry the device-side user id.
                    var lgu = DAL.List<UserGroups>("idUser = @value1", null, 0, 0, this.IdUser).Select(x => { return x.ConvertDevice(convertedId); }).ToList();
                    // A user with idType 1 also gets a link to group 1000.
                    if (user.idType == 1)
                        lgu.Add(new User_Groups { group_id = 1000, user_id = user.id.Value });

                    var lua = DAL.List<UserAccessRules>("idUser = @value1", null, 0, 0, this.IdUser).Select(x => { return x.ConvertDevice(convertedId); }).ToList();

                    var currentCards = DAL.List<BrileDex.iDSecure.db.Cards>("idUser = @value1", null, 0, 0, this.IdUser).Select(x => { return x.ConvertDevice(convertedId); }).ToList();

                    var templates = DAL.List<BrileDex.iDSecure.db.Templates>("idUser = @value1", null, 0, 0, this.IdUser).Select(x => { return x.ConvertDevice(convertedId); }).ToList();

                    // Existing device rows for this user are deleted before re-inserting, so the
                    // device ends up with exactly the current database set.
                    device.Destroy(new BrileDex.iDAccess.Cards { user_id = user.idDevice.Value });

                    // Each current card is also deleted by its value, so that card number is
                    // cleared from any device record before it is inserted again.
                    foreach (BrileDex.iDAccess.Cards c in currentCards)
                    {
                        device.Destroy(new BrileDex.iDAccess.Cards { value = c.value });
                    }

                    device.Destroy(new BrileDex.iDAccess.Templates { user_id = user.idDevice.Value });
                    device.Destroy(new User_Groups { user_id = user.idDevice.Value });
                    device.Destroy(new User_Access_Rules { user_id = user.idDevice.Value });
                    device.Destroy(new User_Roles { user_id = user.idDevice.Value });
                    device.Destroy(new BrileDex.iDAccess.Users { id = user.idDevice.Value });

                    // The user row is inserted first, before the cards, templates and links that
                    // carry its id.
                    executarComandos &= DeviceMessageFullSync.Insert<BrileDex.iDAccess.Users>(device, deviceUser);

                    executarComandos &= DeviceMessageFullSync.Insert<BrileDex.iDAccess.Cards>(device, currentCards);

                    // Templates are split by finger_type: those with a nonzero type are sent
                    // first, then the rest. For example, types 1, 0, 1 give a batch of two
                    // followed by a batch of one.
                    var dedosAInserir = templates.FindAll(template => template.finger_type != 0);

                    templates.RemoveAll(template => template.finger_type != 0);

                    executarComandos &= DeviceMessageFullSync.Insert<BrileDex.iDAccess.Templates>(device, dedosAInserir);
                    executarComandos &= DeviceMessageFullSync.Insert<BrileDex.iDAccess.Templates>(device, templates);

                    // Group and access-rule links go through InsertNtoN, not Insert.
                    executarComandos &= DeviceMessageFullSync.InsertNtoN<User_Groups>(device, lgu);

                    executarComandos &= DeviceMessageFullSync.InsertNtoN<User_Access_Rules>(device, lua);

                    // Admin status is worked out and sent for this user, and its result is folded
                    // in with the inserts.
                    executarComandos &= DeviceMessageFullSync.CalculateAndSendAdmin(device, user);

                    // A photo is sent only if the user may use facial recognition, has a photo
                    // timestamp and the device qualifies as a face device; an empty base64 string
                    // skips the upload.
                    if (sendPhoto && forceSendPhoto)
                    {
                        var base64 = Fotos.GetPhotoBase64(IdUser, default(Fotos.FotoTipo));
                        if (!string.IsNullOrEmpty(base64))
                        {
                            List<FaceImages> listImages = new List<FaceImages>();
                            listImages.Add(new FaceImages() { user_id = user.idDevice.Value, image = base64, timestamp = user.photoTimestamp.Value });

                            var listResult = device.SendUserImageListFacial(listImages);
                            // The device's per-image results are passed on together with the
                            // images sent, to record the facial photo state for this user.
                            SyncOneUser.UpdateUserPhotoIdFaceState(user.id.Value, listImages, listResult);
                        }
                    }

                    stopWatch.Stop();
                    // Parar o timer
                    TimeSpan ts = stopWatch.Elapsed;
                    // Cria string do tempo decorrido
                    string endSync = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds,
                        ts.Milliseconds / 10);
                    LogFile.Info("Fim do sincronismo de user. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                    Logger.AddLog("Fim do sincronismo de user. idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + endSync);
                }
                else
                {
                    RemoveUserFromDevice(deviceDB);
                }

                // A false from any insert turns into an exception here, which the catch below
                // turns into a full-sync request.
                if (executarComandos)
                    return new DeviceMessageResult(DeviceMessageStatus.OK, "Sincronismo OK");
                else
                    throw new Exception("Erro do sincronismo de user." + "idDevice = " + deviceDB.id + ", nome = " + deviceDB.name + ", IP = " + deviceDB.host + ", port = " + deviceDB.port + ". Full sync será feito");
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "");
                Logger.AddLog(ex.Message);
                // Clearing IsSynchronized makes the next Run take the full-sync path, and
                // SetFullSync schedules it.
                deviceDB.IsSynchronized = false;
                deviceDB.SetFullSync();
                return new DeviceMessageResult(DeviceMessageStatus.ERROR, ex.Message + ". Iniciar full sync");
            }
        }
    }
}

/*
 * Pushes a single added or updated user to every registered device in parallel, outside the
 * per-device message queues. AddUser loads the user, their face photo and stored templates into a
 * snapshot, enqueues it, and signals a background thread that starts on first use. That thread
 * drains the queue and sends each snapshot to all devices with Parallel.ForEach. It then requests
 * a full sync on every device and waits for the next signal.
 */
using BrileDex.iDAccess;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Config = BrileDex.iDSecure.Tools.Config;
using Logger = BrileDex.iDSecure.Tools.Logger;
using Fotos = BrileDex.iDSecure.Tools.Fotos;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class SyncOneUser
    {
        /// <summary>
        /// Data gathered at enqueue time; the worker thread reads only this object and never
        /// reloads from the database.
        /// </summary>
        private class UserSyncOneInfo
        {
            public bool update;
            public long originalId;
            public BrileDex.iDSecure.db.Users User;
            public List<FaceImages> listFaceImages;
            public List<BrileDex.iDAccess.Templates> listTemplates;
        }
        private static ConcurrentQueue<UserSyncOneInfo> usersQueue = new ConcurrentQueue<UserSyncOneInfo>();

        /// <summary>
        /// Returns null when the queue is empty, which ends the inner drain loop.
        /// </summary>
        private static UserSyncOneInfo NextUserSyncOneInfo()
        {
            if (usersQueue.TryDequeue(out UserSyncOneInfo userSyncInfo))
                return userSyncInfo;
            else
                return null;
        }

        /// <summary>
        /// A manual-reset event: it stays signalled until ThreadRun resets it after draining.
        /// </summary>
        private static EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static Thread thread = new Thread(ThreadRun);
        private static void ThreadRun()
        {
            while (waitHandle.WaitOne())
            {
                // ConcurrentDictionary.Values returns a snapshot taken once per wake, so devices
                // added during a batch are not included.
                var datasetDevices = Devices.listDeviceSync.Values;
                var info = NextUserSyncOneInfo();
                while (info != null)
                {
                    LogFile.Info($"Vai iniciar sincronismo do usuário {info.originalId} (SyncOneDevice)");
                    Logger.AddLog($"Vai iniciar sincronismo do usuário {info.originalId} (SyncOneDevice)");

                    Parallel.ForEach(datasetDevices, device => SendUserToDevice(device, info));

                    info = NextUserSyncOneInfo();
                }
                // After each drained batch, every device is queued for a full sync.
                DeviceMessageFullSync.SetFullSyncAllDevices();
                waitHandle.Reset();
            }
        }

        /// <summary>
        /// Talks to the device through a new Device instance built from the registered hardware's
        /// URL, login, port and tag, with the database password, the ssl flag and a TimeOut of
        /// 2000. The registered instance itself is not used for these calls.
        /// </summary>
        private static void SendUserToDevice(Devices deviceDB, UserSyncOneInfo info)
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                LogFile.Info($"Início do sincronismo do user {info.originalId} (SyncOneDevice). idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                Logger.AddLog($"Início do sincronismo do um user {info.originalId} (SyncOneDevice). idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                var originalDevice = deviceDB.Hardware.Instance as BrileDex.iDAccess.Device;
                var device = new Device(originalDevice.URL, originalDevice.Login, deviceDB.password, deviceDB.ssl, originalDevice.Port, originalDevice.Tag, 0);
                device.TimeOut = 2000;

                // Each step has its own empty catch, so a failed user add does not stop the photo
                // or template upload, and these failures never reach the outer catch.
                try
                {
                    var user = info.User.ConvertDevice();
                    // A device is face-capable if it is an iDFace model or a TITANIUM with a
                    // nonzero idfaceCount; here && binds tighter than ||.
                    if (BrileDex.iDAccess.Device.IsiDFace(deviceDB.Modelo) || deviceDB.Modelo == DeviceModels.TITANIUM && deviceDB.idfaceCount > 0)
                    {
                        user.image_timestamp = info.User.photoTimestamp ?? 0;
                    }
                    device.Add(user);
                }
                catch { }

                if (BrileDex.iDAccess.Device.IsiDFace(deviceDB.Modelo) || deviceDB.Modelo == DeviceModels.TITANIUM && deviceDB.idfaceCount > 0)
                {
                    try
                    {
                        var response = device.SendUserImageListFacial(info.listFaceImages);
                        // Records the first face image's timestamp and the first response's state
                        // on the user row.
                        UpdateUserPhotoIdFaceState(info.originalId, info.listFaceImages, response);
                    }
                    catch { }
                }

                // Templates are sent only to TITANIUM devices whose hasBio is true.
                if (deviceDB.Modelo == DeviceModels.TITANIUM)
                {
                    if (deviceDB.hasBio == true)
                    {
                        try
                        {
                            device.AddRange(info.listTemplates);
                        }
                        catch { }
                    }
                }
                sw.Stop();
                TimeSpan ts = sw.Elapsed;
                // Formats elapsed time as hh:mm:ss plus hundredths, taking milliseconds / 10; for
                // example, 1234 ms prints 00:00:01.23.
                string elapsedTime = $"{ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";
                LogFile.Info($"Fim do sincronismo (SyncOneDevice) com sucesso do idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + elapsedTime);
                Logger.AddLog($"Fim do sincronismo (SyncOneDevice) com sucesso do idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ". Tempo total[h:m:s] = " + elapsedTime);
            }
            catch (Exception e)
            {
                LogFile.Info($"Fim do sincronismo (SyncOneDevice) sem sucesso do idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ".");
                LogFile.Error(e, "");
                Logger.AddLog($"Fim do sincronismo (SyncOneDevice) sem sucesso do idDevice=" + deviceDB.id + ", nome=" + deviceDB.name + ", IP=" + deviceDB.host + ", port=" + deviceDB.port + ": " + e.Message);

                // Only an error outside the per-step catches, such as a hardware instance that is
                // not an iDAccess device, marks the device unsynchronized.
                deviceDB.IsSynchronized = false;
            }
        }

        public static void AddUser(long id, bool update)
        {
            // Starts the worker thread on the first call.
            if (!thread.IsAlive)
                thread.Start();
            BrileDex.iDSecure.db.Users user = DAL.Load<BrileDex.iDSecure.db.Users>(id);

            if (update)
            {
                // For an update, the user is reloaded as the non-deleted row that shares the first
                // row's idDevice, and that row supplies every id used below.
                user = DAL.LoadWhere<BrileDex.iDSecure.db.Users>("deleted = 0 AND idDevice = " + user.idDevice.ToString());
            }

            var listFaceImages = new List<FaceImages>();

            // Only a facial-enabled user with a photo timestamp gets one face image; otherwise the
            // list stays empty and UpdateUserPhotoIdFaceState writes nothing.
            if (user.canUseFacial)
            {
                if (user.photoTimestamp != null)
                {
                    listFaceImages.Add(new FaceImages()
                    {
                        user_id = user.idDevice.Value,
                        image = Fotos.GetPhotoBase64(user.id.Value, Fotos.FotoTipo.USUARIO),
                        timestamp = user.photoTimestamp.Value
                    });
                }
            }

            var dataset = DAL.List<BrileDex.iDSecure.db.Templates>("idUser = @value1 AND templateDevice IS NOT NULL", null, 0, 0, user.id);

            // Each template is tagged with the user's device-side id. The ToList call below
            // materialises this query before the snapshot is queued.
            var listTemplates = dataset.Select(x=> new BrileDex.iDAccess.Templates() 
                { 
                    user_id = user.idDevice.Value,
                    template = x.templateDevice
                });
            

            var info = new UserSyncOneInfo
            {
                update = update,
                originalId = user.id.Value,
                User = user,
                listFaceImages = listFaceImages,
                listTemplates = listTemplates.ToList()
            };
            usersQueue.Enqueue(info);
            // Set is called after Enqueue so that the woken thread finds the entry.
            waitHandle.Set();

            LogFile.Info($"Usuário {user.id} adicionado à fila de sincronismo (SyncOneDevice)");
            Logger.AddLog($"Usuário {user.id} adicionado à fila de sincronismo (SyncOneDevice)");
        }

        public static void InsertUser(long id)
        {
            AddUser(id, false);
        }

        public static void UpdateUser(long id)
        {
            AddUser(id, true);
        }

        /// <summary>
        /// Writes only when both lists are non-empty, and uses just their first elements.
        /// </summary>
        public static void UpdateUserPhotoIdFaceState(long userId, List<FaceImages> listFaceImages, List<Tuple<long, int>> response)
        {
            if (listFaceImages.Count > 0 && response.Count > 0)
            {
                var fi = listFaceImages[0];
                var r = response[0];
                var sql = $"UPDATE Users SET photoTimestamp = {fi.timestamp}, photoIdFaceState = {r.Item2} WHERE id = {userId}; ";
                DAL.ExecuteNonQuery2(null, sql);
            }
        }
    }
}

/*
 * Keeps a registry of access devices, each with its own message queue and background sync task,
 * plus an optional one-shot timer that raises an offline alarm. Callers enqueue work through the
 * Set methods, which add a DeviceMessage and wake the device's task. RunDeviceSync then drains the
 * queue in order, and a shared semaphore limits concurrent hardware calls across all devices. A
 * queued full sync replaces every pending message and blocks new non-full-sync messages until it
 * is dequeued. CreateDeviceThreads must run first, because it builds the static dictionaries that
 * the other static methods use.
 */
using BrileDex.Core.Task;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Timers;
using BrileDex.iDSecure.db;
using Config = BrileDex.iDSecure.Tools.Config;
using Logger = BrileDex.iDSecure.Tools.Logger;
using BrileDex;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class Devices : BrileDex.iDSecure.Access.Devices
    {
        /// <summary>
        /// This is the size of the global pool: at most this many messages run against hardware at
        /// the same time. The value is read once, when the class is first initialised.
        /// </summary>
        private static int syncNumThreads = BrileDex.iDSecure.Tools.Config.syncNumThreads;
        private static Semaphore semaphorePool = new Semaphore(syncNumThreads, syncNumThreads);

        public bool IsSynchronized { get; set; }
        public bool AlreadySet { get; set; }

        /// <summary>
        /// RunDeviceSync sets this to 1 while a message runs, 0 after a success and 2 after an
        /// ERROR result; it starts at 2.
        /// </summary>
        public int DevSyncStatus = 2;

        /// <summary>
        /// Offline timers, keyed by the id derived from the device serial rather than by the
        /// database id.
        /// </summary>
        public static ConcurrentDictionary<long, System.Timers.Timer> dictDeviceTimers;
        /// <summary>
        /// The last known online flag per serial-derived id; GenerateDeviceOfflineEvent writes
        /// false here.
        /// </summary>
        public static ConcurrentDictionary<long, bool> dictDeviceCurrentlyOnline;
        /// <summary>
        /// The registry of synced devices, keyed by database id and built by CreateDeviceThreads.
        /// </summary>
        public static ConcurrentDictionary<long, Devices> listDeviceSync;

        public SyncThread SyncThread { get; set; }

        public DeviceOperatingMode operatingMode;
        public DeviceState state;

        /// <summary>
        /// Loads the device, starts its sync task and registers it, replacing any entry with the
        /// same id. Unlike UpdateDevice, this also gives the device a fresh DeviceState.
        /// </summary>
        public static void AddDevice(long idDevice)
        {
            var device = BrileDex.iDSecure.db.DAL.LoadBy<BrileDex.iDSecure.Access.NewSync.Devices>("id", idDevice);
            device.LoadComplete(0);
            device.state = new DeviceState();
            device.StartThread();
            listDeviceSync.AddOrUpdate(idDevice, device, (key, oldValue) => device);

            // A timer is created only when online-status tracking is on, the mode is ONLINE and
            // the device has a serial. AutoReset false makes it fire once, 10 seconds after start.
            if (Config.OnlineStatusThread && Config.Mode == BrileDex.iDAccess.Device.OnlineMode.ONLINE && device.serial != null)
            {
                var timer = new System.Timers.Timer();
                timer.AutoReset = false;
                timer.Interval = 10000;
                // The lambda recomputes the id from the serial when the timer fires, and the timer
                // is stored under that same derived key.
                timer.Elapsed += (source, e) => GenerateDeviceOfflineEvent(source, e, BrileDex.Util.DeviceIDbySerial(device.serial));
                timer.Start();
                dictDeviceTimers.TryAdd(BrileDex.Util.DeviceIDbySerial(device.serial), timer);
            }
        }

        public static void RemoveDevice(long idDevice)
        {
            // Removal stops the device's sync task through Destroy and disposes its offline timer;
            // an unknown id does nothing.
            listDeviceSync.TryRemove(idDevice, out var removed);
            removed?.Destroy();
            if (Config.OnlineStatusThread && Config.Mode == BrileDex.iDAccess.Device.OnlineMode.ONLINE && removed?.serial != null)
            {
                if (dictDeviceTimers.TryRemove(BrileDex.Util.DeviceIDbySerial(removed.serial), out var timer))
                {
                    timer.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes the old entry first so that its task and timer are torn down, then loads, starts
        /// and registers a new instance from the database.
        /// </summary>
        public static void UpdateDevice(long idDevice)
        {
            RemoveDevice(idDevice);
            var device = BrileDex.iDSecure.db.DAL.LoadBy<BrileDex.iDSecure.Access.NewSync.Devices>("id", idDevice);
            device.LoadComplete(0);
            device.StartThread();
            listDeviceSync.AddOrUpdate(idDevice, device, (key, oldValue) => device);

            if (Config.OnlineStatusThread && Config.Mode == BrileDex.iDAccess.Device.OnlineMode.ONLINE && device.serial != null)
            {
                var timer = new System.Timers.Timer();
                timer.AutoReset = false;
                timer.Interval = 10000;
                timer.Elapsed += (source, e) => GenerateDeviceOfflineEvent(source, e, BrileDex.Util.DeviceIDbySerial(device.serial));
                timer.Start();
                dictDeviceTimers.TryAdd(BrileDex.Util.DeviceIDbySerial(device.serial), timer);
            }
        }

        /// <summary>
        /// The startup entry point: creates the shared dictionaries, loads every device, and starts
        /// a sync task and an offline timer for each one. It must run before AddDevice,
        /// RemoveDevice, UpdateDevice or SyncAll, which all use these dictionaries.
        /// </summary>
        public static void CreateDeviceThreads()
        {
            dictDeviceTimers = new ConcurrentDictionary<long, System.Timers.Timer>();
            dictDeviceCurrentlyOnline = new ConcurrentDictionary<long, bool>();
            var rList = BrileDex.iDSecure.db.DAL.List<BrileDex.iDSecure.Access.NewSync.Devices>();
            // ToDictionary throws if two devices share an id, and it requires every id to have a
            // value.
            listDeviceSync = new ConcurrentDictionary<long, BrileDex.iDSecure.Access.NewSync.Devices>(rList.ToDictionary(x => x.id.Value));
            foreach (var dev in rList)
            {
                dev.LoadComplete(0);
                dev.StartThread();

                if (Config.OnlineStatusThread && Config.Mode == BrileDex.iDAccess.Device.OnlineMode.ONLINE && dev.serial != null)
                {
                    var timer = new System.Timers.Timer();
                    timer.AutoReset = false;
                    timer.Interval = 10000;
                    timer.Elapsed += (source, e) => GenerateDeviceOfflineEvent(source, e, BrileDex.Util.DeviceIDbySerial(dev.serial));
                    timer.Start();
                    dictDeviceTimers.TryAdd(BrileDex.Util.DeviceIDbySerial(dev.serial), timer);
                }
            }
        }

        /// <summary>
        /// A long-running task body. Each time its EventTask is signalled, it queues a full sync on
        /// every registered device while holding the static mutex.
        /// </summary>
        public static void SyncAll(object state)
        {
            EventTask task = state as EventTask;
            if (task == null)
                throw new Exception("Object state da SyncAll deveria ser " +
                                    "EventTask, mas é " + state.GetType().Name);

            // The loop ends when SyncTask.WaitOne returns false for this task.
            while (SyncTask.WaitOne(task))
            {
                try
                {
                    mutex.WaitOne();

                    LogFile.Info("Inicio do fullSync");
                    foreach (BrileDex.iDSecure.Access.NewSync.Devices d in listDeviceSync.Values)
                    {
                        
                        d.IsSynchronized = false;
                        
                        // This adds one full sync, then SetFullSync adds a second, which clears
                        // the first because a full sync empties the queue. The net result is one
                        // full sync per device, and the device's task is woken.
                        DeviceMessageFullSync dm = new DeviceMessageFullSync(d);
                        d.AddMessage(dm);
                        d.SetFullSync();
                    }

                }
                catch (Exception e) { LogFile.Error(e, ""); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Serialises SyncAll passes; because it is a Mutex, it must be released by the same thread
        /// that acquired it.
        /// </summary>
        public static Mutex mutex = new Mutex();

        /// <summary>
        /// Pending messages for this device in arrival order; every access happens under a lock on
        /// the list itself.
        /// </summary>
        private List<DeviceMessage> ListMessage;

        public enum DeviceOperatingMode
        {
            Normal,
            Lockdown,
            EmergencyAllOpen
        }

        public Devices()
        {
            ListMessage = new List<DeviceMessage>();
        }

        public void Destroy()
        {
            SyncThread?.Destroy();
        }

        /// <summary>
        /// Registers a task named DeviceSync_ plus the id that runs RunDeviceSync with this device
        /// as its data; the Set methods wake it by that name.
        /// </summary>
        public SyncThread StartThread()
        {
            SyncThread = SyncTask.AddTask("DeviceSync_" + this.id.ToString(), TimeSpan.Zero, RunDeviceSync, "sync", this, false);
            return SyncThread;
        }

        /// <summary>
        /// A full sync wipes all pending messages and is queued alone, and any other message is
        /// dropped while a full sync is still pending. For example, a queue of [AddUser] becomes
        /// [FullSync] when a full sync arrives, and a later AddUser is ignored until the full sync
        /// is dequeued.
        /// </summary>
        public void AddMessage(DeviceMessage message)
        {
            lock (ListMessage)
            {
                if (!(message is DeviceMessageFullSync))
                {
                    if (ListMessage.Exists(x => (x is DeviceMessageFullSync)))
                        return;
                }
                else
                {
                    if (message is DeviceMessageFullSync)
                        ListMessage.Clear();
                }
                ListMessage.Add(message);
            }
        }

        /// <summary>
        /// Takes the oldest message, or returns null when none is queued.
        /// </summary>
        private DeviceMessage FirstAndRemoveMessage()
        {
            lock (ListMessage)
            {
                if (ListMessage.Count == 0)
                    return null;
                else
                {
                    DeviceMessage message = ListMessage.First();
                    ListMessage.RemoveAt(0);
                    return message;
                }
            }
        }

        /// <summary>
        /// The flag is cleared before queuing, so it already reads false while the full sync waits
        /// in the queue.
        /// </summary>
        public void SetFullSync()
        {
            DeviceMessageFullSync fsync = new DeviceMessageFullSync(this);
            this.IsSynchronized = false;
            this.AddMessage(fsync);

            SyncTask.Set("DeviceSync_" + this.id.ToString());
        }

        public void SetImport()
        {
            DeviceMessageImportDeviceData use = new DeviceMessageImportDeviceData(this);
            AddMessage(use);

            SyncTask.Set("DeviceSync_" + this.id.ToString());
        }

        public void SetUserSync(long idUser)
        {
            DeviceMessageAddUser use = new DeviceMessageAddUser(this, idUser);
            AddMessage(use);

            SyncTask.Set("DeviceSync_" + this.id.ToString());
        }

        public void SetGetLogs()
        {
            DeviceMessageGetLogs use = new DeviceMessageGetLogs(this);
            AddMessage(use);

            SyncTask.Set("DeviceSync_" + this.id.ToString());
        }

        public void SetOperatingMode(DeviceOperatingMode mode)
        {
            DeviceMessageOperatingMode use = new DeviceMessageOperatingMode(this, mode);
            AddMessage(use);

            SyncTask.Set("DeviceSync_" + this.id.ToString());
        }

        /// <summary>
        /// Runs directly on the calling thread, outside both the queue and the semaphore, and the
        /// bitmap is disposed after the upload.
        /// </summary>
        public void UpdateUserPhoto(long idUser)
        {
            BrileDex.iDAccess.Device dev = this.Hardware.Instance as BrileDex.iDAccess.Device;
            using (Bitmap fotoBitmap = BrileDex.iDSecure.Tools.Fotos.Load(idUser, BrileDex.iDSecure.Tools.Fotos.FotoTipo.USUARIO, 0))
            {
                dev.SetUserImage(idUser, fotoBitmap, true, true);
            }
        }

        /// <summary>
        /// The task body for one device. On each wake it drains the message queue under a lock on
        /// the device object, stops at the first ERROR result, and leaves the remaining messages
        /// for the next wake.
        /// </summary>
        public static void RunDeviceSync(object state)
        {
            EventTask task = state as EventTask;

            if (task == null)
            {
                var e = new Exception("RunDeviceSync deveria receber um EventTask, mas recebeu " + state.GetType().Name);
                LogFile.Error(e, "");
                Logger.AddLog("Erro ao fazer fullSync eventTask nulo: " + e.Message);
                throw e;
            }

            var deviceSync = task.data as Devices;

            if (deviceSync == null)
            {
                var e = new Exception("RunDeviceSync.data deveria receber um DeviceSync, mas recebeu " + state.GetType().Name);
                LogFile.Error(e, "");
                Logger.AddLog("Erro ao fazer fullSync deviceSync nulo: " + e.Message);
                throw e;
            }

            deviceSync.AlreadySet = false;
            while (SyncTask.WaitOne(task))
            {
                lock (deviceSync)
                {
                    try
                    {
                        DeviceMessage message = deviceSync.FirstAndRemoveMessage();
                        while (message != null)
                        {
                            deviceSync.DevSyncStatus = 1;
                            // A slot is taken per message, not per device, so devices interleave
                            // message by message when the pool is full.
                            semaphorePool.WaitOne();
                            DeviceMessageResult result;
                            try
                            {
                                result = message.Run();
                            }
                            catch (Exception e)
                            {
                                LogFile.Error(e, "");
                                Logger.AddLog(e.Message);
                                // The exception is logged and rethrown here, and the outer catch
                                // logs it again. The rest of the queue waits for the next wake,
                                // and DevSyncStatus stays at 1.
                                throw e;
                            }
                            finally
                            {
                                // The slot is released in finally so that a throwing message does
                                // not shrink the pool.
                                _ = semaphorePool.Release();
                            }
                            
                            // On ERROR the remaining messages stay queued until the task is
                            // signalled again.
                            if (result.Status == DeviceMessageStatus.ERROR)
                            {
                                deviceSync.DevSyncStatus = 2;
                                deviceSync.IsSynchronized = false;
                                break;
                            }
                            deviceSync.DevSyncStatus = 0;
                            message = deviceSync.FirstAndRemoveMessage();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.AddLog("Erro na thread do device " + deviceSync.id.ToString() + " | " + e.Message + " | " + e.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Raised once by a device's offline timer. It decides whether an offline alarm is due,
        /// marks the id offline in memory, and if the alarm is due, stores an alarm log and saves
        /// the device record as offline.
        /// </summary>
        private static void GenerateDeviceOfflineEvent(object source, ElapsedEventArgs e, long deviceId)
        {
            var device = BrileDex.iDSecure.db.Devices.LoadByDeviceID(deviceId);
            if (device != null)
            {
                bool addOfflineEvent;
                // A cached true (last known online) means an offline event is due, and a cached
                // false means one was already recorded. With no cached flag, the newest alarm log
                // among the two listed cause ids decides: if there is none, or the newest is
                // DeviceOnline, an event is due.
                if (!dictDeviceCurrentlyOnline.TryGetValue(deviceId, out addOfflineEvent))
                {
                    var listLastLog = DAL.List<AlarmLogs>("idDevice = " + device.id + " AND idCause IN (98, 99)", "time desc");
                    var lastLog = listLastLog.FirstOrDefault();
                    addOfflineEvent = lastLog == null || lastLog.cause == AlarmCauseEnum.DeviceOnline;
                }

                // The flag is set to false before any save, so a later firing for the same id
                // finds false and writes no second alarm.
                dictDeviceCurrentlyOnline.AddOrUpdate(deviceId, false, (key, value) => false);

                if (addOfflineEvent)
                {
                    var datetime = DateTime.Now;
                    // time holds Unix time, and time2 holds the same instant as a DateTime.
                    BrileDex.iDSecure.db.DAL.Save(new AlarmLogs()
                    {
                        idDevice = device.id.Value,
                        idCause = (int)AlarmCauseEnum.DeviceOffline,
                        time = datetime.ToUnix(),
                        time2 = datetime
                    });

                    device.isCurrentlyOnline = false;
                    BrileDex.iDSecure.db.DAL.Save(device);
                }
            }
        }
    }
}

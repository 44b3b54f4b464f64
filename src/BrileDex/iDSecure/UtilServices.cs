/*
 * Implements the /api/util web operations: permission checks, dashboard counters, device commands
 * and the remote enrollment of fingerprints, cards and faces. Most public methods call
 * ValidateHeaders and then ServerJWT.Check, sometimes with a module and a permission, and send any
 * exception to ServerError, returning null, false or 0. Device commands go through DeviceCall,
 * which loads the device row by id, runs a lambda against it, disposes it and turns a command
 * failure into a StatusTest with success false. Remote enrollment spans several calls.
 * WaitRemoteEnroll puts an empty pending entry into the shared NotifyServices collections, and the
 * device fills it through the notification endpoint. RemoteEnrollSync then polls that entry, or
 * the Merge methods read and remove it, while CancelRemoteEnrollSync clears it and raises the
 * per-device flag in remoteCanceled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using System.Threading;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Access.NewSync;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using static BrileDex.Core.Innovatrics;
using Devices = BrileDex.iDSecure.db.Devices;
using Users = BrileDex.iDSecure.db.Users;
using Cards = BrileDex.iDSecure.db.Cards;
using Templates = BrileDex.iDSecure.db.Templates;

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Operações usadas na utilização convencional do iDSecure (/api/util)
    /// </summary>
    /// <seealso cref="BrileDex.iDSecure.db.UtilWebAPI" />
    /// <seealso cref="BrileDex.iDSecure.IUtilServices" />
    public partial class UtilServices : UtilWebAPI, IUtilServices
    {
        /// <summary>
        /// Equipamentos cujo cadastro remoto síncrono foi cancelado
        /// </summary>
        static readonly ConcurrentDictionary<long, bool> remoteCanceled = new ConcurrentDictionary<long, bool>();

        /// <summary>
        /// Tempo máximo de espera do cadastro remoto síncrono
        /// </summary>
        static readonly TimeSpan remoteEnrollTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Returns the notification items held by UtilNotify to any operator with a valid token; no
        /// module permission is checked.
        /// </summary>
        public NotifyItem[] GetNotifyItem()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                return UtilNotify.List();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public ConfigUI ConfigMode()
        {
            try
            {
                // Only the headers are validated, not the token, so these settings can be read
                // without ServerJWT.Check; Mode is sent as its integer value.
                ValidateHeaders();
                return new ConfigUI
                {
                    mode = (int)Config.Mode,
                    language = Config.Language,
                    enableParkingControl = Config.EnableParkingControl,
                    creditControl = Config.CreditControl,
                    manualAuthorization = Config.ManualAuthorization
                };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public ListResult<Modules> ListModules()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                var list = new List<Modules>();
                // Each value of GlobalModules, ModulesAccess and ModulesTime becomes one entry, in
                // that enum order, with the numeric value as id and the member name as name.
                foreach (Type tpEnum in new[] { typeof(GlobalModules), typeof(ModulesAccess), typeof(ModulesTime) })
                {
                    foreach (int item in Enum.GetValues(tpEnum))
                    {
                        list.Add(new Modules() { id = item, name = Enum.GetName(tpEnum, item) });
                    }
                }
                // Nothing is filtered, so recordsTotal and recordsFiltered both equal the combined
                // count of enum values.
                return new ListResult<Modules> { data = list.ToArray(), recordsTotal = list.Count, recordsFiltered = list.Count };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public bool HavePermission(string module, string permission)
        {
            try
            {
                ValidateHeaders();
                // The operator type comes from the token; a missing or bad token throws here and
                // reaches the outer catch, which reports through ServerError and returns false.
                int idOperatorType = ServerJWT.GetOperatorTypeId();
                // The result of HasAutorization is never read: the permission counts as granted
                // when the call returns and as denied when anything throws, including Enum.Parse
                // rejecting an unknown permission name, which it matches case-insensitively.
                try
                {
                    OperatorTypes.HasAutorization(module, idOperatorType, (Permission)Enum.Parse(typeof(Permission), permission, true));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        public void RemoveNotifyItem(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                UtilNotify.Remove(id);
            }
            catch (Exception x) { ServerError(x); }
        }

        public StatusTest TestConnect(Devices dev)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Query);
                // The device comes from the request body instead of being loaded by id; the
                // finally disposes it whether DeviceInfo returns or throws.
                try
                {
                    return DeviceInfo(dev);
                }
                finally
                {
                    dev.Dispose();
                }
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest Status(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Query);
                using (var dev = DeviceById(id))
                {
                    var status = DeviceInfo(dev);
                    // DeviceInfo only reports connectivity; when the sync engine map exists and
                    // holds this device, working is replaced by whether its DevSyncStatus equals
                    // 1.
                    if (Access.NewSync.Devices.listDeviceSync != null && Access.NewSync.Devices.listDeviceSync.TryGetValue(dev.id.Value, out var devSync))
                        status.working = devSync.DevSyncStatus == 1;
                    return status;
                }
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public DashboardInfo Dashboard()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // Subquery of users that are neither deleted nor inactive (inativo 0 or null); the
                // biometry and card counts include only rows owned by these users.
                string activeUsers = "SELECT id FROM Users WHERE deleted = 0 AND (inativo = 0 OR inativo is null)";
                // visitorCount keeps idType 1 users with no dateLimit or one later than now;
                // accessCount counts AccessGranted log events from midnight today on.
                return new DashboardInfo
                {
                    peopleCount = DAL.Count<Users>("idType = 0 AND deleted = 0 AND (inativo = 0 OR inativo is null)"),
                    visitorCount = DAL.Count<Users>("idType = 1 AND deleted = 0 AND (dateLimit is null OR dateLimit > @value1)", DateTime.Now),
                    biometryCount = DAL.Count<Templates>("idUser IN (" + activeUsers + ")"),
                    cardCount = DAL.Count<Cards>("idUser IN (" + activeUsers + ")"),
                    faceCount = DAL.Count<Users>("deleted = 0 AND (inativo = 0 OR inativo is null) AND canUseFacial = 1 AND photoTimestamp IS NOT NULL"),
                    biometryInContingency = Users.CountContigency(),
                    accessRulesCount = DAL.Count<AccessRules>(false),
                    accessCount = DAL.Count<Logs>("event = @value1 AND time >= @value2", (int)EventTypes.AccessGranted, DateTime.Today)
                };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public void SyncUser(string id)
        {
            try
            {
                ValidateHeaders();
                // Edit is checked on the Users module here, while the device-wide operations check
                // Devices.
                ServerJWT.Check(typeof(Users).Name, Permission.Edit);
                SyncOneUser.InsertUser(Util.GetLong(id));
            }
            catch (Exception x) { ServerError(x); }
        }

        public void SyncAll()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                DeviceMessageFullSync.SetFullSyncAllDevices();
            }
            catch (Exception x) { ServerError(x); }
        }

        public void ReceiveLogsFromAllDevices()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                DeviceMessageGetLogs.getAllDevicesLogs();
            }
            catch (Exception x) { ServerError(x); }
        }

        public GraphData[] DashboardGraph()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                var list = new List<GraphData>();
                // Seven buckets, oldest first. i runs from 6 down to 0, so if today is the 10th
                // the days are the 4th through the 10th. Each day is the half-open range from day
                // up to the next midnight, so an event at exactly midnight falls in the later day.
                for (int i = 6; i >= 0; i--)
                {
                    DateTime day = DateTime.Today.AddDays(-i);
                    list.Add(new GraphData
                    {
                        date = day.ToString("yyyy-MM-dd"),
                        granted = DAL.Count<Logs>("event = @value1 AND time >= @value2 AND time < @value3", (int)EventTypes.AccessGranted, day, day.AddDays(1)),
                        denied = DAL.Count<Logs>("event = @value1 AND time >= @value2 AND time < @value3", (int)EventTypes.Access_Denied, day, day.AddDays(1))
                    });
                }
                return list.ToArray();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public void ImportUsers(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                // Only devices already in the sync engine map can import; an unknown id raises
                // DALException, which ServerError reports.
                if (!Access.NewSync.Devices.listDeviceSync.TryGetValue(Util.GetLong(id), out var devSync))
                    throw new DALException("Equipamento não encontrado: " + id);
                devSync.SetImport();
            }
            catch (Exception x) { ServerError(x); }
        }

        public StatusTest ThreadStatus(string type)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                return UtilNotify.GetStatus(type);
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest UpdateFirmware(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                // When NewerFirmware finds nothing, the device is left untouched and success is
                // false with its current version. Otherwise the firmware descriptor is sent, the
                // device log records the old and new versions, and the new version is returned.
                return DeviceCall(id, dev =>
                {
                    string version = dev.Hardware.Version;
                    FirmwareUpdate fw = NewerFirmware(version);
                    if (fw == null)
                        return new StatusTest { success = false, version = version, error = "Não há firmware mais recente para o equipamento" };
                    DeviceSdk(dev).Command<JObject>("update_firmware", fw);
                    dev.AddLog("ATUALIZAÇÃO DE FIRMWARE: " + version + " -> " + fw.version, true);
                    return new StatusTest { success = true, working = true, version = fw.version };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public FirmwareUpdate UpdateFW(string SERIAL, string VERSION)
        {
            try
            {
                // Only the headers are checked, not a token. When no newer firmware exists, an
                // empty FirmwareUpdate is returned instead of null. SERIAL is only written to the
                // log.
                ValidateHeaders();
                Logger.AddLogDetail("Firmware solicitado: " + SERIAL + " " + VERSION);
                return NewerFirmware(VERSION) ?? new FirmwareUpdate();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest RemoteEnroll(string id, string type, string message)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // Asynchronous form: the pending entry is registered before the command, so
                // NotifyServices will accept the device's reply. The caller then polls
                // MergeTemplate, MergeCard or MergeFace for the result.
                return DeviceCall(id, dev =>
                {
                    WaitRemoteEnroll(dev.id.Value, type);
                    DeviceSdk(dev).Command<JObject>("remote_enroll", new { type, message });
                    return new StatusTest { success = true, working = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest CancelRemoteEnrollSync(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // The flag is raised first so that a RemoteEnrollSync loop on this device stops at
                // its next poll. With the pending entries removed, RemoteEnrollReceived stays
                // false, so that loop reaches its cancel check, and later Merge calls answer that
                // nothing is pending.
                return DeviceCall(id, dev =>
                {
                    long idDevice = dev.id.Value;
                    remoteCanceled[idDevice] = true;
                    NotifyServices.TemplateList.TryRemove(idDevice, out _);
                    // CardList and FaceTemplateList are lists shared with the notification
                    // handler, so they are changed only under their own lock, as WaitRemoteEnroll
                    // and the Merge methods do; TemplateList is removed from with TryRemove.
                    lock (NotifyServices.CardList)
                        NotifyServices.CardList.RemoveAll(c => c.device_id == idDevice);
                    lock (NotifyServices.FaceTemplateList)
                        NotifyServices.FaceTemplateList.RemoveAll(f => f.device_id == idDevice);
                    DeviceSdk(dev).Command<JObject>("cancel_remote_enroll", null);
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest RemoteEnrollSync(string id, string type, string message, string userId, string auto)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                return DeviceCall(id, dev =>
                {
                    long idDevice = dev.id.Value;
                    // A flag left over from an earlier cancel with no loop waiting is dropped
                    // before starting; otherwise this request would end as cancelled at its first
                    // poll.
                    remoteCanceled.TryRemove(idDevice, out _);
                    WaitRemoteEnroll(idDevice, type);
                    // user_id is translated to the device-side id, and auto is true only for the
                    // exact string "1".
                    DeviceSdk(dev).Command<JObject>("remote_enroll", new { type, message, user_id = Users.GetIdDeviceFromId(Util.GetLong(userId)), auto = auto == "1" });

                    // Aguarda o equipamento enviar o resultado para /api/notification
                    DateTime limit = DateTime.Now + remoteEnrollTimeout;
                    // Polls every 500 ms, about 120 times within the 60 s of remoteEnrollTimeout.
                    // Receipt is checked before cancellation, and TryRemove both tests and clears
                    // the cancel flag. On success the entry stays in NotifyServices for the Merge
                    // methods to read and remove.
                    while (!RemoteEnrollReceived(idDevice, type))
                    {
                        if (remoteCanceled.TryRemove(idDevice, out _))
                            return new StatusTest { success = false, error = "Cadastro remoto cancelado" };
                        if (DateTime.Now > limit)
                            return new StatusTest { success = false, error = "Tempo esgotado aguardando o cadastro remoto" };
                        Thread.Sleep(500);
                    }
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest RemoteDevices(string type)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                var itens = new List<ItemResult>();
                foreach (Devices dev in DAL.List<Devices>("parentDeviceId is null", "name"))
                {
                    // Only top-level devices (parentDeviceId null) are listed. For "card" every
                    // device qualifies. "face" needs an iDFace-family model, or the iDFace model
                    // with idfaceCount above zero. Any other type is treated as biometry, which
                    // excludes UHF and iDFace-family models and allows the iDFace model only when
                    // hasBio is true.
                    bool face = Device.IsiDFace(dev.Modelo) || (dev.Modelo == DeviceModels.iDFace && dev.idfaceCount > 0);
                    bool biometry = !Device.IsiDUHF(dev.Modelo) && !Device.IsiDFace(dev.Modelo) && (dev.Modelo != DeviceModels.iDFace || dev.hasBio == true);
                    if (type == "card" || (type == "face" ? face : biometry))
                        itens.Add(new ItemResult { id = dev.id.Value, name = dev.name });
                }
                // success is false when no device qualifies, with an empty itens array.
                return new StatusTest { success = itens.Count > 0, itens = itens.ToArray() };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest Restart(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    // Goes through the generic Hardware layer, not DeviceSdk, so it does not raise
                    // the incompatible-device error.
                    dev.Hardware.Reboot();
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest ClearAdmin(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    // Only User_Roles rows are removed; users, credentials and rules on the device
                    // stay.
                    DeviceSdk(dev).TryDestroyAll<User_Roles>(true);
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest ClearDevice(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    Device sdk = DeviceSdk(dev);
                    // Roles, groups and access-rule links go first, then templates and cards, and
                    // users last. Afterwards the device log records the cleaning and the device is
                    // flagged for a full sync through DeviceMessageFullSync.
                    sdk.TryDestroyAll<User_Roles>(true);
                    sdk.TryDestroyAll<User_Groups>(true);
                    sdk.TryDestroyAll<User_Access_Rules>(true);
                    sdk.TryDestroyAll<BrileDex.iDAccess.Templates>(true);
                    sdk.TryDestroyAll<BrileDex.iDAccess.Cards>(true);
                    sdk.TryDestroyAll<BrileDex.iDAccess.Users>(true);
                    dev.AddLog("EQUIPAMENTO LIMPO", true);
                    DeviceMessageFullSync.SetFullSyncDevices(dev.id.Value);
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest ChangeDeviceLanguage(string id, string language)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    // The device is changed first; if that throws, DeviceCall returns the error
                    // and the stored language is left as it was.
                    DeviceSdk(dev).ChangeDeviceLanguage(language);
                    DAL.ExecuteNonQuery("UPDATE Devices SET language=@value1 WHERE id=" + dev.id, language);
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest RemoveFromDevice(string id, string user_id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    DeviceSdk(dev).Destroy<BrileDex.iDAccess.Users>(Users.GetIdDeviceFromId(Util.GetLong(user_id)));
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest Action(string id, string command, string parameter, string idLog)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check();
                return DeviceCall(id, dev =>
                {
                    // A single action is wrapped in the execute_actions payload shape: an actions
                    // array of objects with action and parameters.
                    DeviceSdk(dev).Command<JObject>("execute_actions", new { actions = new[] { new { action = command, parameters = parameter } } });
                    // When idLog parses to a positive id, the log row gets the operator id and the
                    // name from ServerJWT.GetOperator. The command has already run by then, so a
                    // failure in this update still returns success false even though the device
                    // acted.
                    long nLog = Util.GetLong(idLog);
                    if (nLog > 0)
                        DAL.ExecuteNonQuery("UPDATE Logs SET idOperator=@value1, authOperator=@value2 WHERE id=" + nLog, idOperator, ServerJWT.GetOperator());
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest SendMessage(string idDeviceStr, string idLogStr, string message)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check();
                return DeviceCall(idDeviceStr, dev =>
                {
                    DeviceSdk(dev).Command<JObject>("message_to_screen", new { message });
                    // The message is stored against the log only for a positive log id, with the
                    // current time and the operator id taken from the token.
                    long idLog = Util.GetLong(idLogStr);
                    if (idLog > 0)
                        DAL.Save(new LogMessages { idLog = idLog, idOperator = idOperator, time = DateTime.Now, info = message }, idOperator);
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusTest SetDateTime(string id, SetTimeRequest datetime)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                return DeviceCall(id, dev =>
                {
                    // datetime.time is a Unix timestamp, converted to local time before it is set
                    // on the device.
                    DeviceSdk(dev).SetSystemTime(Util.ConvertFromUnixLocal(datetime.time));
                    return new StatusTest { success = true };
                });
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public TemplateResponse ExtractTemplate(DigitalImage digital)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // Extracts the server-side template and its quality score. A score below
                // EnrollQuality (default 30) is rejected; for example, quality 25 gives code 400
                // and no template.
                byte[] template = cidIdentification.TemplateExtract(Convert.FromBase64String(digital.image), digital.width, digital.height, out int quality);
                if (quality < Config.Values[Parameters.EnrollQuality, 30])
                    return new TemplateResponse { code = 400, error = "Digital com baixa qualidade: " + quality };
                // The device-format template is produced separately by ACFW from the same image
                // data.
                return new TemplateResponse
                {
                    code = 200,
                    templatePC = new TemplateResult { template = Convert.ToBase64String(template) },
                    templateDevice = BrileDex.Core.ACFW.Extract(digital)
                };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public MergeResponse MergeTemplate(DigitalImage digital)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();

                // Resultado do cadastro remoto (recebido em NotifyServices)
                if (digital.device_id > 0)
                {
                    // A device_id above zero selects the remote enrollment result: 404 when
                    // nothing was registered and 202 while status is still null. Once status is
                    // set, the entry is removed before the status is checked, so a failed result
                    // is reported once and a new enrollment has to be started.
                    if (!NotifyServices.TemplateList.TryGetValue(digital.device_id, out var item))
                        return new MergeResponse { code = 404, error = "Não há cadastro remoto pendente para o equipamento" };
                    if (item.status == null)
                        return new MergeResponse { code = 202 };
                    NotifyServices.TemplateList.TryRemove(digital.device_id, out _);
                    if (item.status != "OK")
                        return new MergeResponse { code = 400, error = item.status };
                    return new MergeResponse
                    {
                        code = 200,
                        templatePC = new MergeResult { template = item.templatePC, image = item.imageBase64 },
                        templateDevice = new MergeResult { template = item.templateDevice }
                    };
                }

                // Local merge of three captures. Each format is merged only when all three of its
                // templates are present, so with no complete triple the answer is code 200 with
                // both results empty.
                var response = new MergeResponse { code = 200 };
                if (digital.TemplateDevice1 != null && digital.TemplateDevice2 != null && digital.TemplateDevice3 != null)
                {
                    try
                    {
                        // A device-format merge failure is returned as code 400 with the exception
                        // text instead of reaching ServerError.
                        response.templateDevice = new MergeResult { template = BrileDex.Core.ACFW.MergeTemplate(digital).template };
                    }
                    catch (Exception ex)
                    {
                        return new MergeResponse { code = 400, error = ex.Message };
                    }
                }
                if (digital.TemplatePC1 != null && digital.TemplatePC2 != null && digital.TemplatePC3 != null)
                {
                    // The three PC templates are merged with AccessThreshold (default 40) passed
                    // in; any status other than OK becomes code 400 with the status name as error.
                    byte[] template = cidIdentification.Merge(Convert.FromBase64String(digital.TemplatePC1), Convert.FromBase64String(digital.TemplatePC2), Convert.FromBase64String(digital.TemplatePC3),
                        out global::CidIdentification.StatusMerge status, Config.Values[Parameters.AccessThreshold, 40]);
                    if (status != global::CidIdentification.StatusMerge.OK)
                        return new MergeResponse { code = 400, error = status.ToString() };
                    response.templatePC = new MergeResult { template = Convert.ToBase64String(template) };
                }
                return response;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public CardResult MergeCard(CardData card)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                NotificationCard item;
                lock (NotifyServices.CardList)
                {
                    // Under the list lock there are three cases. With no entry, nothing is
                    // pending. An entry with a null value means the device has not answered, and
                    // an empty CardResult is returned. Only a filled entry is taken out, so each
                    // result is consumed once.
                    item = NotifyServices.CardList.FirstOrDefault(c => c.device_id == card.device_id);
                    if (item == null)
                        return new CardResult { error = "Não há cadastro remoto pendente para o equipamento" };
                    if (item.value == null)
                        return new CardResult();
                    NotifyServices.CardList.Remove(item);
                }
                // Runs outside the lock. The raw value is turned into a number according to
                // configuration, then formatted as a display string.
                long number = Cards.GetNumberByConfig(item.value);
                return new CardResult { success = true, number = number, numberStr = Cards.GetCardNumberStr(number) };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public FaceResult MergeFace(FaceData face)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                NotificationFace item;
                lock (NotifyServices.FaceTemplateList)
                {
                    // Same three outcomes as MergeCard, decided by user_image instead of value.
                    item = NotifyServices.FaceTemplateList.FirstOrDefault(f => f.device_id == face.device_id);
                    if (item == null)
                        return new FaceResult { error = "Não há cadastro remoto pendente para o equipamento" };
                    if (item.user_image == null)
                        return new FaceResult();
                    NotifyServices.FaceTemplateList.Remove(item);
                }
                return new FaceResult { success = true, image = item.user_image };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Envia a foto da pessoa (a recebida ou a gravada) ao equipamento facial e devolve o estado que ele responde
        /// (photoIdFaceState, o mesmo que o sincronismo das fotos grava)
        /// </summary>
        public long TestPhoto(FaceData face)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                using (Devices dev = DeviceById(face.device_id.ToString()))
                {
                    // An empty image in the request falls back to the stored user photo; when
                    // there is neither, DALException is raised and the catch returns 0.
                    string image = string.IsNullOrEmpty(face.image) ? Fotos.GetPhotoBase64(face.user_id, Fotos.FotoTipo.USUARIO) : face.image;
                    if (image == null)
                        throw new DALException("Pessoa sem foto: " + face.user_id);
                    // A one-photo list is sent, with the device-side user id and the current time
                    // as timestamp. The states the device returns are then written back to the
                    // user.
                    var photos = new List<FaceImages> { new FaceImages { user_id = Users.GetIdDeviceFromId(face.user_id), image = image, timestamp = Util.ConvertToUnixTimestamp(DateTime.Now) } };
                    var states = DeviceSdk(dev).SendUserImageListFacial(photos);
                    SyncOneUser.UpdateUserPhotoIdFaceState(face.user_id, photos, states);
                    // The result is Item2 of the first returned state, or 0 when the device
                    // returned none.
                    return states.FirstOrDefault()?.Item2 ?? 0;
                }
            }
            catch (Exception x) { ServerError(x); return 0; }
        }

        public CardResult RegisterCard(string cardNumberStr)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // The typed number is parsed and then formatted again, so the response carries
                // both the number and its display string.
                long number = Cards.GetCardNumber(cardNumberStr);
                return new CardResult { success = true, number = number, numberStr = Cards.GetCardNumberStr(number) };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        #region Auxiliares

        /// <summary>
        /// Carrega o equipamento do banco
        /// </summary>
        static Devices DeviceById(string id)
        {
            // Util.GetLong converts the id string, and a missing row becomes DALException.
            // DeviceCall does not catch this error, so callers report it through ServerError and
            // return null.
            Devices dev = DAL.Load<Devices>(Util.GetLong(id));
            if (dev == null)
                throw new DALException("Equipamento não encontrado: " + id);
            return dev;
        }

        /// <summary>
        /// Instância do SDK do equipamento (somente equipamentos de acesso)
        /// </summary>
        static Device DeviceSdk(Devices dev)
        {
            // Only hardware whose Instance is the iDAccess Device class offers the SDK commands.
            // Any other type throws, and inside DeviceCall that becomes a StatusTest with the
            // error.
            Device sdk = dev.Hardware.Instance as Device;
            if (sdk == null)
                throw new Exception("Equipamento Incompativel");
            return sdk;
        }

        /// <summary>
        /// Executa um comando no equipamento; falha de comunicação volta como StatusTest com erro
        /// </summary>
        static StatusTest DeviceCall(string id, Func<Devices, StatusTest> command)
        {
            // The device is disposed after the command in every case. Exceptions from the command
            // are written to the device log and returned as success false with their message, so
            // only loading failures reach the caller's catch.
            using (Devices dev = DeviceById(id))
            {
                try
                {
                    return command(dev);
                }
                catch (Exception ex)
                {
                    dev.AddLog(ex);
                    return new StatusTest { success = false, error = ex.Message };
                }
            }
        }

        /// <summary>
        /// Teste de conexão e identificação do equipamento
        /// </summary>
        static StatusTest DeviceInfo(Devices dev)
        {
            // TestConnect returns "OK" or an error text, which is passed on as error. Serial,
            // model and version are read only after a successful test, and device_id is looked up
            // from the serial.
            string result = dev.Hardware.TestConnect();
            if (result != "OK")
                return new StatusTest { success = false, error = result };
            string serial = dev.Hardware.Serial;
            return new StatusTest
            {
                success = true,
                serial = serial,
                model = (int)dev.Hardware.Model,
                version = dev.Hardware.Version,
                device_id = Util.DeviceIDbySerial(serial)
            };
        }

        /// <summary>
        /// Firmware baixado (www\FW\V&lt;versão&gt;) mais recente que a versão informada, ou null
        /// </summary>
        static FirmwareUpdate NewerFirmware(string version)
        {
            // With no downloaded firmware version there is no update. None is offered either when
            // Util.VersionValid accepts the latest version against the given one. Otherwise the
            // URL is BaseURL plus /FW/V, the version and a trailing slash.
            string latest = Software.VersionFW;
            if (latest == null || Util.VersionValid(latest, version))
                return null;
            return new FirmwareUpdate { version = latest, url = Config.BaseURL + "/FW/V" + latest + "/" };
        }

        /// <summary>
        /// Registra o pedido de cadastro remoto, para NotifyServices aceitar o que o equipamento enviar
        /// </summary>
        static void WaitRemoteEnroll(long idDevice, string type)
        {
            // Any earlier pending entry for the device is replaced by an empty one, so an old
            // result cannot answer this request. "card" and "face" use the locked lists; every
            // other type value goes to TemplateList, whose indexer overwrites.
            if (type == "card")
            {
                lock (NotifyServices.CardList)
                {
                    NotifyServices.CardList.RemoveAll(c => c.device_id == idDevice);
                    NotifyServices.CardList.Add(new NotificationCard { device_id = idDevice });
                }
            }
            else if (type == "face")
            {
                lock (NotifyServices.FaceTemplateList)
                {
                    NotifyServices.FaceTemplateList.RemoveAll(f => f.device_id == idDevice);
                    NotifyServices.FaceTemplateList.Add(new NotificationFace { device_id = idDevice });
                }
            }
            else
            {
                NotifyServices.TemplateList[idDevice] = new NotifyTemplateItem { device_id = idDevice };
            }
        }

        /// <summary>
        /// Indica se o resultado do cadastro remoto já foi recebido
        /// </summary>
        static bool RemoteEnrollReceived(long idDevice, string type)
        {
            // A result counts as received once the device has filled the entry: value for cards,
            // user_image for faces, status for everything else. A missing entry also reads as not
            // received.
            if (type == "card")
            {
                lock (NotifyServices.CardList)
                    return NotifyServices.CardList.Any(c => c.device_id == idDevice && c.value != null);
            }
            if (type == "face")
            {
                lock (NotifyServices.FaceTemplateList)
                    return NotifyServices.FaceTemplateList.Any(f => f.device_id == idDevice && f.user_image != null);
            }
            return NotifyServices.TemplateList.TryGetValue(idDevice, out var item) && item.status != null;
        }

        #endregion
    }
}

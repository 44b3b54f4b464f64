/*
 * Serves devices in online mode, where the server decides each access. Card and CodePassword parse
 * the request body and build an Identification with the resolved user. They then go through
 * Identify, which calls Response and saves the log. Response either sends a 1:N identification
 * straight to Decide, or handles a 1:1 mode pair through pendingIdentifications: the first step is
 * parked per device until a different-type second step arrives within the timeout, and Verify11
 * then merges both steps for Decide. IsAlive tracks device liveness and writes online alarms.
 * UserImage returns the stored photo.
 */
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Identificação online: o equipamento envia a identificação (face, cartão, código e senha)
    /// e o servidor decide pelo banco se o acesso é liberado
    /// </summary>
    public static class Online
    {
        /// <summary>
        /// Primeira identificação das verificações 1:1 aguardando a segunda, por equipamento (device_id)
        /// </summary>
        private static ConcurrentDictionary<long, Identification> pendingIdentifications = new ConcurrentDictionary<long, Identification>();

        /// <summary>
        /// Evaluated on each access, with 10 as the fallback passed to Config.Values, so a changed
        /// parameter applies to the next pairing check.
        /// </summary>
        private static int TimeoutSeconds => Config.Values[Parameters.TwoWayAuthTimeout, 10];

        public static iDAccess.IdentifyResult Card(string session, Stream stream)
        {
            // Every log.*Time field stores cumulative milliseconds since this start, not the
            // duration of a single step.
            var watch = Stopwatch.StartNew();
            var log = new Logs { timeInicioAutorizacao = DateTime.Now, time = DateTime.Now };
            try
            {
                var values = ReadValues(stream);
                var identification = NewIdentification(values, enIdentificationType.Card);
                identification.cardValue = Util.GetLong(values["card_value"]);

                log.receivedCardNumber = identification.cardValue;
                // The raw number and the number converted by configuration are both kept on the
                // log; only the converted one is used in the lookup.
                log.CardNumberConvertedByConfig = Cards.GetNumberByConfig(identification.cardValue);
                var card = DAL.List<Cards>("number=@value1", null, 0, 0, log.CardNumberConvertedByConfig).FirstOrDefault();
                // A card linked to a user wins. A vehicle card also sets the user to the vehicle's
                // idUser, so an owned vehicle is decided together with its owner.
                if (card?.idUser != null)
                    identification.idUser = card.idUser.Value;
                else if (card?.idVehicle != null)
                {
                    identification.idVehicle = card.idVehicle.Value;
                    identification.idUser = Util.GetLong(DAL.ExecuteScalar("SELECT idUser FROM vehicles WHERE id=" + card.idVehicle.Value));
                }
                log.loadUserTime = (int)watch.ElapsedMilliseconds;

                return Identify(identification, watch, log);
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Identificação online por cartão");
                // The exception path returns NotIdentified without saving any log.
                return Result(AccessLogEvent.NotIdentified, ex.Message);
            }
        }

        public static iDAccess.IdentifyResult CodePassword(string session, Stream stream)
        {
            var watch = Stopwatch.StartNew();
            var log = new Logs { timeInicioAutorizacao = DateTime.Now, time = DateTime.Now };
            try
            {
                var values = ReadValues(stream);
                var identification = NewIdentification(values, enIdentificationType.CodePassword);
                identification.password = values["password"];

                // The typed code is the device-side user id and is mapped to the database id. A
                // code of zero or less skips the lookup, and PasswordMatches then fails, leaving
                // idUser unset.
                long code = Util.GetLong(values["user_id"]);
                long idUser = code > 0 ? db.Users.GetIdFromIdDevice(code) : 0;
                // A wrong or missing password leaves the user unresolved here; Verify11 can still
                // match the password against the user from the other 1:1 step.
                if (PasswordMatches(idUser, identification.password))
                    identification.idUser = idUser;
                log.verifyPasswordTime = (int)watch.ElapsedMilliseconds;

                return Identify(identification, watch, log);
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Identificação online por código e senha");
                return Result(AccessLogEvent.NotIdentified, ex.Message);
            }
        }

        /// <summary>
        /// Foto do usuário pedida pelo equipamento (user_id é o id do usuário no equipamento)
        /// </summary>
        public static Stream UserImage(string session, string user_id)
        {
            // With no photo the stream is returned empty. Position is reset so the caller reads
            // from the start, and the stream stays open for the caller.
            var ms = new MemoryStream();
            long idUser = db.Users.GetIdFromIdDevice(Util.GetLong(user_id));
            using (Bitmap photo = Fotos.Load(idUser, Fotos.FotoTipo.USUARIO))
            {
                if (photo != null)
                    photo.Save(ms, ImageFormat.Jpeg);
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Sinal de vida do equipamento em modo online: reinicia o temporizador de offline e registra a volta do equipamento
        /// </summary>
        public static iDAccess.DeviceIsAliveResult IsAlive(string device_id, iDAccess.IsAliveResult item)
        {
            long deviceId = Util.GetLong(device_id);
            try
            {
                // Stop followed by Start restarts the device's offline timer; a device with no
                // timer entry skips this.
                if (NewSync.Devices.dictDeviceTimers != null && NewSync.Devices.dictDeviceTimers.TryGetValue(deviceId, out var timer))
                {
                    timer.Stop();
                    timer.Start();
                }

                bool online = false;
                // The database is touched only when the device is not already flagged online in
                // memory, so a steady heartbeat costs only the timer reset.
                if (NewSync.Devices.dictDeviceCurrentlyOnline == null || !NewSync.Devices.dictDeviceCurrentlyOnline.TryGetValue(deviceId, out online) || !online)
                {
                    var device = db.Devices.LoadByDeviceID(deviceId);
                    if (device != null)
                    {
                        // The in-memory flag is set even when no alarm is written below, so later
                        // heartbeats skip this block.
                        NewSync.Devices.dictDeviceCurrentlyOnline?.AddOrUpdate(deviceId, true, (key, value) => true);

                        var lastLog = DAL.List<AlarmLogs>("idDevice = " + device.id + " AND idCause IN (98, 99)", "time desc").FirstOrDefault();
                        // Only the latest log of these two causes matters. An online alarm is
                        // added when none exists or the latest is DeviceOffline, so consecutive
                        // online entries are not written.
                        if (lastLog == null || lastLog.cause == AlarmCauseEnum.DeviceOffline)
                        {
                            var datetime = DateTime.Now;
                            DAL.Save(new AlarmLogs()
                            {
                                idDevice = device.id.Value,
                                idCause = (int)AlarmCauseEnum.DeviceOnline,
                                time = datetime.ToUnix(),
                                time2 = datetime
                            });

                            // The device row is updated only together with a new online alarm.
                            device.isCurrentlyOnline = true;
                            device.dateLastOnline = datetime;
                            DAL.Save(device);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the device still receives a normal result.
                LogFile.Error(ex, "IsAlive device_id=" + device_id);
            }
            return new iDAccess.DeviceIsAliveResult();
        }

        /// <summary>
        /// Identificação (1:N, ou uma das etapas da verificação 1:1 do modo do equipamento).
        /// firstIdentification indica que é a primeira etapa de uma verificação 1:1 (ainda sem log a gravar)
        /// </summary>
        public static iDAccess.IdentifyResult Response(Identification identification, Stopwatch watch, ref Logs log, out bool firstIdentification, out bool endProcess)
        {
            // These defaults describe a 1:N identification or a denial: the process ends and the
            // caller saves the log.
            firstIdentification = false;
            endProcess = true;
            log.identificationName = identification.currentType.ToString();

            // No pair means a 1:N mode, which goes straight to Decide.
            var pair = ModePair(identification.device);
            if (pair != null)
            {
                // A type outside the pair is denied at once; the pending first step of the device
                // is left untouched.
                if (!pair.Contains(identification.currentType))
                    return Deny(log, AccessLogEvent.AccessDenied, "Identificação não permitida no modo do equipamento");

                // Any stored first step is removed here. The current one becomes the new first
                // step when none is stored, the stored one is older than the timeout, or both
                // share a type. Example in card + face mode: card, then card again within 10 s —
                // the second card replaces the first.
                if (!pendingIdentifications.TryRemove(identification.idDevice, out Identification first)
                    || first.SecondsElapsed > TimeoutSeconds || first.currentType == identification.currentType)
                {
                    identification.is_first_identification = true;
                    identification.firstType = identification.currentType;
                    // The second type is the other member of the pair.
                    identification.secondType = pair.First(x => x != identification.currentType);
                    // The log travels with the pending step so Verify11 can copy its card numbers.
                    identification.log = log;
                    pendingIdentifications[identification.idDevice] = identification;

                    // This pending log is not saved, because firstIdentification makes Identify
                    // skip it.
                    log.@event = (int)AccessLogEvent.IdentifyPending;
                    if (identification.device != null)
                    {
                        log.idDevice = identification.device.id.Value;
                        log.deviceName = identification.device.name;
                    }
                    firstIdentification = true;
                    endProcess = false;
                    // next_event tells the device which identification to ask for next.
                    return Result(AccessLogEvent.IdentifyPending, "", identification.secondType.ToString());
                }
                return Verify11(first, identification, watch, log);
            }
            return Decide(identification, watch, log);
        }

        /// <summary>
        /// Identificação de equipamento em verificação 1:1: conclui a identificação pendente do equipamento,
        /// ou passa a ser a primeira etapa (log com evento de identificação pendente)
        /// </summary>
        public static iDAccess.IdentifyResult ManageIdentification11(Identification identification, Stopwatch watch, ref Logs log)
        {
            log.identificationName = identification.currentType.ToString();
            // Completes only a fresh, different-type pending step; otherwise it falls through to
            // Response.
            if (pendingIdentifications.TryRemove(identification.idDevice, out Identification first)
                && first.SecondsElapsed <= TimeoutSeconds && first.currentType != identification.currentType)
                return Verify11(first, identification, watch, log);
            // A stale or same-type entry removed above is not put back, so Response finds none
            // and, in a mode with a pair, parks this one as the first step. Its out flags are
            // discarded, so the log's IdentifyPending event is what marks that case.
            return Response(identification, watch, ref log, out _, out _);
        }

        /// <summary>
        /// Indica se o último acesso já não vale para a anti dupla entrada (usuário considerado fora)
        /// </summary>
        public static bool CheckIfLogIsOldForADE(Logs log)
        {
            // With reset enabled, a log is old after the configured number of hours: with 8 hours
            // at 18:00, anything before 10:00 counts as old. Otherwise any log from an earlier
            // calendar day is old.
            if (Config.ResetAdeCount && Config.NumberOfHoursAllowedForAde > 0)
                return log.time < DateTime.Now.AddHours(-1 * Config.NumberOfHoursAllowedForAde);
            return log.time.Date < DateTime.Now.Date;
        }

        private static iDAccess.IdentifyResult Identify(Identification identification, Stopwatch watch, Logs log)
        {
            // Only final results are persisted; a parked first step returns without a log.
            var result = Response(identification, watch, ref log, out bool firstIdentification, out _);
            if (!firstIdentification)
            {
                log.TotalTime = (int)watch.ElapsedMilliseconds;
                // Saved first so that log.id is set for the storage, integration and lastLog steps
                // after it.
                log.id = DAL.Save(log);
                Task.Email.LogsStorage.Instance.Add(log);
                db.Integration.AddLogToIntegrations(log, log.idDevice, log.reader);
                db.Logs.lastLog = log.id.Value;
            }
            return result;
        }

        /// <summary>
        /// Segunda etapa da verificação 1:1: as duas identificações devem ser do mesmo usuário
        /// </summary>
        private static iDAccess.IdentifyResult Verify11(Identification first, Identification second, Stopwatch watch, Logs log)
        {
            // senha digitada sem código: confere com o usuário da outra identificação
            if (second.idUser == 0 && PasswordMatches(first.idUser, second.password))
                second.idUser = first.idUser;
            // Covers the reverse order: the password came first and the identifying step came
            // second.
            if (first.idUser == 0 && PasswordMatches(second.idUser, first.password))
                first.idUser = second.idUser;
            // Two different users cancel the identification, so Decide finds no user. For example,
            // a card of user 5 and a face of user 7 give idUser 0.
            if (first.idUser != second.idUser)
                second.idUser = 0;

            // The first and second types are recorded so that IsType counts both steps when access
            // rules are checked.
            second.firstType = first.currentType;
            second.secondType = second.currentType;
            // A panic flag from either step is kept.
            second.panic |= first.panic;
            if (second.idVehicle == 0)
                second.idVehicle = first.idVehicle;
            // When the final step is not a card, the card numbers of the parked step are copied
            // onto the log that will be saved.
            if (log.receivedCardNumber == null && first.log != null)
            {
                log.receivedCardNumber = first.log.receivedCardNumber;
                log.CardNumberConvertedByConfig = first.log.CardNumberConvertedByConfig;
            }
            return Decide(second, watch, log);
        }

        /// <summary>
        /// Decide o acesso pelo cadastro: usuário, lista negra, anti dupla entrada e regras de acesso da área
        /// </summary>
        private static iDAccess.IdentifyResult Decide(Identification identification, Stopwatch watch, Logs log)
        {
            var device = identification.device;
            // A device unknown to the database is denied as an obstructive identification, before
            // any other field is filled.
            if (device == null)
                return Deny(log, AccessLogEvent.ObstructiveIdentification, "Equipamento não cadastrado: " + identification.idDevice);

            log.idDevice = device.id.Value;
            log.deviceName = device.name;
            log.ResetCount = device.ResetCount;
            log.loadByDeviceIdTime = (int)watch.ElapsedMilliseconds;

            bool isCatraca = iDAccess.Device.IsCatraca(device.Modelo);
            // A component_id of zero or less falls back to portal 1.
            int portal = identification.component_id > 0 ? identification.component_id : 1;
            // Readers from the device, else from DeviceRelays, else empty. With no relay the area
            // is 0, so no area rules or anti-double-entry checks load.
            var readers = device.readers ?? DeviceRelays.Get(device.id) ?? new DeviceRelays[0];
            DeviceRelays relay;
            if (isCatraca)
            {
                // Catraca: portal 1 entra na área de destino, portal 2 volta para a área de origem
                log.reader = 1;
                relay = readers.FirstOrDefault();
                // Example: a relay from area 3 to area 5 logs area 5 for portal 1 and area 3 for
                // portal 2.
                log.idArea = relay == null ? 0 : (portal == 2 ? relay.idAreaFrom : relay.idAreaTo);
                log.info = Core.Resources.Localization.Translate(portal == 2 ? "Out" : "In", device.language);
            }
            else
            {
                // Three-letter module types other than the three listed use port + 1 as the reader
                // (port 0 gives reader 1); all others use the portal number.
                string moduleType = Util.DecodeIdentifier(identification.identifier_id, out byte port);
                log.reader = (moduleType.Length == 3 && moduleType != "bio" && moduleType != "gui" && moduleType != "rfi") ? port + 1 : portal;
                // Without a relay for that reader, the first relay is used.
                relay = readers.FirstOrDefault(x => x.reader == log.reader) ?? readers.FirstOrDefault();
                log.idArea = relay == null ? 0 : relay.idAreaTo;
            }
            var area = log.idArea > 0 ? DAL.Load<Areas>(log.idArea) : null;
            log.area = area?.name;
            log.loadAreasTime = (int)watch.ElapsedMilliseconds;

            // Panic only sets the alarm cause; the access is still decided normally.
            if (identification.panic)
                log.idCause = (int)AlarmCauseEnum.PanicFinger;

            // Veículo no leitor de um estacionamento: o de uma empresa, sem pessoa, é decidido só pelas suas regras
            var vehicle = identification.idVehicle > 0 && relay?.idParking > 0 ? DAL.Load<Vehicles>(identification.idVehicle) : null;
            var user = identification.idUser > 0 ? DAL.Load<Users>(identification.idUser) : null;
            log.loadUserTime = (int)watch.ElapsedMilliseconds;
            // Without a user, only a missing vehicle denies; with a user, a deleted flag denies,
            // even when a vehicle is present.
            if (user == null ? vehicle == null : user.deleted)
                return Deny(log, AccessLogEvent.NotIdentified, Core.Resources.Localization.Translate("NotIdentified", device.language));

            log.idUser = user?.id ?? 0;
            log.userName = user?.name;

            // The blacklist check comes before anti-double-entry and the access rules.
            if (user?.blackList == true)
            {
                log.idCause = 10; // lista negra, como nos logs recebidos dos equipamentos
                return Deny(log, AccessLogEvent.AccessDenied, "Lista negra");
            }

            // Anti dupla entrada: o usuário já está na área
            if (user != null && area != null && area.ade > 0)
            {
                // Fills user.idArea with the user's current area from the last log; this runs only
                // for areas with ade set.
                user.LoadLastLogAndArea();
                if (user.idArea == area.id)
                    return Deny(log, AccessLogEvent.AccessDenied, "Anti dupla entrada: já está na área " + area.name);
            }

            long nRegra = 0;
            string info = "";
            // The builder is passed by ref to the rule check and its text is stored on the log.
            var sbAccessInfo = new StringBuilder();
            bool authorized;
            if (vehicle != null)
            {
                // The relay is non-null here, since a vehicle is loaded only when relay?.idParking
                // > 0.
                log.isVehicle = true;
                log.idVehicle = identification.idVehicle;
                log.idParking = relay.idParking.Value;
                // On an exit reader an owned vehicle is checked through its user, and a company
                // vehicle through its own rules.
                if (relay.vehicleInOut == (int)sdk_BrileDex.SDK.Auxiliar.API.ParkingEventType.Out)
                    authorized = user != null ? user.CanLeaveByVehicle(device.id.Value, identification.idVehicle, relay.idParking.Value, ref info) : vehicle.CanLeave(device.id.Value, relay.idParking.Value, ref info);
                else
                {
                    // Regras do veículo e da sua empresa; o veículo de uma pessoa passa ainda pelas verificações dela, que aceitam a regra achada (nRegra)
                    authorized = vehicle.CanAccess(device.id.Value, relay.idParking.Value, ref nRegra, ref info, out _);
                    // The user's check runs only after the vehicle passes, and it reuses the rule
                    // number found.
                    if (authorized && user != null)
                        authorized = user.CanAccessByVehicle(device.id.Value, identification.idVehicle, relay.idParking.Value, ref nRegra, ref info, watch, log);
                }
            }
            else
            {
                // IsType looks at the current and the first step, so both identifications of a 1:1
                // pair count toward the rule flags.
                authorized = user.CanAccess2(device.id.Value, log.idArea,
                    IsType(identification, enIdentificationType.UserImage),
                    IsType(identification, enIdentificationType.Card),
                    IsType(identification, enIdentificationType.CodePassword),
                    ref nRegra, ref info, ref sbAccessInfo, out List<long> idCreditTypeList, out _, out _,
                    out int reEntryLockEnabled, out int reEntryLockPeriod, out _, out _, out _, watch, log, portal != 2, isCatraca);
                // Only the first credit type returned is logged; none gives null.
                log.idCreditType = idCreditTypeList.Count > 0 ? idCreditTypeList[0] : (long?)null;

                // An otherwise authorized user is denied when a log for this area exists within
                // the re-entry lock period.
                if (authorized && reEntryLockEnabled > 0 && user.GetLastLogForReentry(log.idArea, reEntryLockPeriod) != null)
                {
                    authorized = false;
                    info = "Bloqueio de reentrada";
                }
            }
            log.canAccessTime = (int)watch.ElapsedMilliseconds;
            log.idAccessRule = nRegra;
            log.accessInfo = sbAccessInfo.ToString();

            // Every denial goes through Deny, which stores the event and the info on the log.
            if (!authorized)
                return Deny(log, AccessLogEvent.AccessDenied, info);

            // Veículo: evento no estacionamento e a vaga ocupada (leitor de entrada) ou liberada (leitor de saída)
            if (log.isVehicle)
            {
                // The value returned by CreateNewEvent is loaded as the event id, and the event
                // then supplies the location fields.
                var ev = DAL.Load<VehicleParkingEvs>(VehicleParkingEvs.CreateNewEvent(log, DAL.Load<Devices>(device.id.Value), user, vehicle));
                VehicleLocation.UpdateDatabase(new VehicleLocation { idParking = ev.idParking, idVehicle = ev.idVehicle, idUser = ev.idUser, idGroup = ev.idGroup, idVehicleParkingEv = ev.id }, relay.vehicleInOut, false);
            }

            // Na catraca o log aguarda o giro: NotifyServices.CheckCatraEvent confirma a passagem ou registra a desistência
            log.@event = (int)(isCatraca ? AccessLogEvent.AccessPending : AccessLogEvent.AccessGranted);
            // The device always receives AccessGranted, even on a turnstile, and is shown the
            // user's name or, without a user, the vehicle's plate.
            return Result(AccessLogEvent.AccessGranted, user?.name ?? vehicle.plate);
        }

        private static bool IsType(Identification identification, enIdentificationType type)
        {
            return identification.currentType == type || identification.firstType == type;
        }

        /// <summary>
        /// Par de identificações exigido pelo modo de verificação 1:1 do equipamento (IdentificationModes), ou null para 1:N
        /// </summary>
        private static enIdentificationType[] ModePair(db.Devices device)
        {
            // A null device or any other mode value yields null, which means a 1:N identification.
            switch (device?.idIdentificationMode)
            {
                case -2: return new[] { enIdentificationType.Card, enIdentificationType.UserImage };
                case -3: return new[] { enIdentificationType.CodePassword, enIdentificationType.UserImage };
                case -4: return new[] { enIdentificationType.Card, enIdentificationType.CodePassword };
                default: return null;
            }
        }

        private static bool PasswordMatches(long idUser, string password)
        {
            // A user id of zero or less, an empty password, a missing user or an empty stored hash
            // all fail.
            if (idUser <= 0 || string.IsNullOrEmpty(password))
                return false;
            var user = DAL.Load<db.Users>(idUser);
            if (user == null || string.IsNullOrEmpty(user.hash))
                return false;
            using (var sha = SHA256.Create())
            {
                // SHA-256 over UTF-8 of password followed by salt, as hex without dashes. The
                // case-insensitive compare lets stored hashes of either case match.
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password + user.salt))).Replace("-", "");
                return string.Equals(hash, user.hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static Identification NewIdentification(NameValueCollection values, enIdentificationType type)
        {
            // The device may not be found, which leaves it null; Decide then denies the
            // identification.
            long idDevice = Util.GetLong(values["device_id"]);
            return new Identification
            {
                idDevice = idDevice,
                device = db.Devices.LoadByDeviceID(idDevice),
                identifier_id = Util.GetInt(values["identifier_id"]),
                component_id = Util.GetInt(values["portal_id"]),
                currentType = type
            };
        }

        /// <summary>
        /// Parâmetros enviados pelo equipamento no corpo (formulário ou JSON)
        /// </summary>
        private static NameValueCollection ReadValues(Stream stream)
        {
            string body;
            using (var reader = new StreamReader(stream))
                body = reader.ReadToEnd();

            // A body whose first non-blank character is not '{' is parsed as a form-encoded query
            // string.
            if (!body.TrimStart().StartsWith("{"))
                return HttpUtility.ParseQueryString(body);

            var values = new NameValueCollection();
            // Every top-level JSON value is stored as a string; keys that are absent read as null
            // from the collection.
            foreach (var item in JsonConvert.DeserializeObject<Dictionary<string, object>>(body))
                values[item.Key] = Convert.ToString(item.Value);
            return values;
        }

        private static iDAccess.IdentifyResult Deny(Logs log, AccessLogEvent ev, string info)
        {
            // Writes the event and info onto the log that the caller will save, and returns the
            // matching result.
            log.@event = (int)ev;
            log.info = info;
            return Result(ev, info);
        }

        private static iDAccess.IdentifyResult Result(AccessLogEvent ev, string message, string nextEvent = "")
        {
            // The cast keeps the numeric value, so the access event numbers must match the
            // device's EventTypes.
            return new iDAccess.IdentifyResult(new iDAccess.BiometricImage { Event = (iDAccess.EventTypes)(int)ev, message = message, next_event = nextEvent });
        }
    }
}

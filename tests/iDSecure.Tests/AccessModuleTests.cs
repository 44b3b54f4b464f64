/*
 * Tests the access module end to end against the shared database: tests save rows through DAL,
 * drive the program through its hosted HTTP services, sync messages or tasks, and then check the
 * database or the devices at 127.0.0.1. The setup is shared through lazy statics built on first
 * use and kept for the run. scene holds an area, a department, a rule on schedule 1 and a user
 * with a card. plain registers a device on port 8820 with no sync thread, and threaded registers
 * one on port 8830 and adds it to the sync list. Since xUnit runs the tests of the "db" collection
 * one at a time, these rows are reused in turn, and Wait polls for effects that the sync thread
 * and the tasks produce later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Access.NewSync;
using BrileDex.iDSecure.Access.Task.Email;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using Xunit;
using Dev = BrileDex.iDAccess;
using Devices = BrileDex.iDSecure.Access.Devices;
using Groups = BrileDex.iDSecure.Access.Groups;
using Users = BrileDex.iDSecure.Access.Users;

namespace iDSecure.Tests
{
    /// <summary>
    /// Módulo de acesso pelas rotas que LocalWebServer/ModuleAccess hospedam (/online, /api/access, /api/util,
    /// /api/notification) e pelas tarefas, com equipamentos substitutos em 127.0.0.1.
    /// </summary>
    [Collection("db")]
    public class AccessModuleTests
    {
        /// <summary>Área, departamento, regra no horário padrão (id 1, o dia todo) e usuário do departamento com cartão.</summary>
        class Scene
        {
            /// <summary>
            /// These are the database ids returned by DAL.Save. user is the program-side id, and
            /// the device-side id of that user is read later from Users.idDevice, once a sync has
            /// set it.
            /// </summary>
            public long area, group, user;
            public string userName = "Bruno Online";
        }

        /// <summary>
        /// The Lazy builds the scene once per run, so whichever test touches Value first creates
        /// the rows and every later test reuses them. The rule gives the department access to the
        /// area on schedule 1, which is what lets card 4801 be granted.
        /// </summary>
        static readonly Lazy<Scene> scene = new Lazy<Scene>(() =>
        {
            var s = new Scene();
            s.area = DAL.Save(new Areas { name = "Portaria" }, 1);
            s.group = DAL.Save(new Groups { name = "Operação" }, 1);
            DAL.Save(new AccessRules { name = "Operação livre", idType = 1, groups = new[] { s.group }, areas = new[] { s.area }, schedules = new long[] { 1 } }, 1);
            s.user = DAL.Save(new Users { name = s.userName, groups = new[] { s.group }, cards = new[] { new Cards { number = 4801, type = 0, idType = 1 } } }, 1);
            return s;
        });

        /// <summary>
        /// serial is the port, so the device rows differ. Reader 1 leads from area 1 into the scene
        /// area, and reader 2 stays in area 1. This is why a log from portal 1 is expected to carry
        /// the scene area.
        /// </summary>
        static long NewDevice(string name, int port)
        {
            return DAL.Save(new Devices
            {
                name = name, host = "127.0.0.1", port = port, user = "admin", password = "admin", model = (int)Dev.DeviceModels.iDAccess, serial = port.ToString(), versao = "5.0.0",
                readers = new[] { new DeviceRelays { reader = 1, relay = 1, idAreaFrom = 1, idAreaTo = scene.Value.area }, new DeviceRelays { reader = 2, relay = 2, idAreaFrom = 1, idAreaTo = 1 } }
            }, 1);
        }

        // Equipamento sem thread (a licença mínima permite 5): o substituto já tem o firmware 6.2.1
        static readonly Lazy<long> plain = new Lazy<long>(() =>
        {
            // The device object on 8820 is created before the row is saved, with serial 8820 and
            // firmware 6.2.1. The row itself says 5.0.0, and the time task test relies on that
            // mismatch.
            new Dev.Device("127.0.0.1", "admin", "admin", false, 8820, new { serial = "8820", versao = "6.2.1" });
            return NewDevice("Porta Online", 8820);
        });

        /// <summary>
        /// Each call makes a new device object for an existing port. Held and the tests rely on
        /// that fresh object seeing the commands and records left there by the program and by
        /// earlier objects.
        /// </summary>
        static Dev.Device StandIn(int port) => new Dev.Device("127.0.0.1", "admin", "admin", false, port);

        // O que o substituto guardou (modo de operação, comandos recebidos)
        static object Held(int port, string field)
        {
            // Reflection reads the private instance field state and then the public field named
            // field on it. A renamed field makes GetField return null and the call throw. Callers
            // cast the result, to List<JObject> for Commands and to string for OperationMode.
            object state = typeof(Dev.Device).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StandIn(port));
            return state.GetType().GetField(field).GetValue(state);
        }

        // Equipamento com a sua thread de sincronismo, como CreateDeviceThreads/AddDevice o deixam
        static readonly Lazy<long> threaded = new Lazy<long>(() =>
        {
            // The dictionary is created only when it is still null, so a sync list made earlier in
            // the run is kept. AddDevice then puts the new id under sync, and the tests on port
            // 8830 wait on that.
            long id = NewDevice("Portaria Thread", 8830);
            if (BrileDex.iDSecure.Access.NewSync.Devices.listDeviceSync == null)
                BrileDex.iDSecure.Access.NewSync.Devices.listDeviceSync = new ConcurrentDictionary<long, BrileDex.iDSecure.Access.NewSync.Devices>();
            BrileDex.iDSecure.Access.NewSync.Devices.AddDevice(id);
            return id;
        });

        // Serviço do programa num WebServiceHost em 127.0.0.1, como LocalWebServer.StartEndPont o hospeda
        static string Host(string path, Type contract, Type service) => DbFixture.Host(new MyPoint(path, contract, service)) + path + "/";

        /// <summary>
        /// Each service is hosted once, on the first Value, and every test after that shares the
        /// same address.
        /// </summary>
        static readonly Lazy<string> online = new Lazy<string>(() => Host("/online", typeof(Dev.IServerUser), typeof(ServerEnterprise)));
        static readonly Lazy<string> access = new Lazy<string>(() => Host("/api/access", typeof(IAccessServices), typeof(AccessServices)));
        static readonly Lazy<string> util = new Lazy<string>(() => Host("/api/util", typeof(IUtilServices), typeof(UtilServices)));
        static readonly Lazy<string> notification = new Lazy<string>(() => Host("/api/notification", typeof(Dev.INotification), typeof(NotifyServices)));

        /// <summary>
        /// get is called up to 101 times, with 100 pauses of 100 ms, about 10 s in all. The last
        /// value is returned even when done never held, so the caller's assertion reports a timeout
        /// as an ordinary failure.
        /// </summary>
        static T Wait<T>(Func<T> get, Func<T, bool> done)
        {
            T value = get();
            for (int i = 0; i < 100 && !done(value); i++, Thread.Sleep(100))
                value = get();
            return value;
        }

        /// <summary>
        /// device_id is 8820, the port that NewDevice also uses as the serial, not the database id
        /// of plain. Portal 1 is reader 1, which leads into the scene area.
        /// </summary>
        static JObject UserCard(long card) => UserCard(online.Value, 8820, 1, card);

        // O equipamento em modo online pede a identificação do cartão lido (formulário, uma conexão por pedido); portal_id é o leitor
        internal static JObject UserCard(string online, long device, int portal, long card)
        {
            using (var web = new DbFixture.NewConnection { Encoding = System.Text.Encoding.UTF8 })
            {
                web.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                // The form fields go in the body and session=s1 goes in the query. The JSON reply
                // is parsed so that callers can read result.event and result.message.
                return JObject.Parse(web.UploadString(online + "user_card?session=s1", $"device_id={device}&identifier_id={AccessTests.Rfid}&portal_id={portal}&card_value={card}"));
            }
        }

        [Fact]
        public void Online_UserCard_GrantsKnownCardWithLog_DeniesUnknown()
        {
            var s = scene.Value;
            long device = plain.Value;
            var granted = UserCard(4801);
            // A granted card gets event 7 with the user's name as the message. The unknown card
            // 4802 gets event 3.
            Assert.Equal(7, (int)granted["result"]["event"]);
            Assert.Equal(s.userName, (string)granted["result"]["message"]);
            Assert.Equal(3, (int)UserCard(4802)["result"]["event"]);
            // The rows are ordered by id, so logs[0] is the 4801 request. The denied request has
            // idUser 0, and only the granted row is checked for the area.
            var logs = DAL.List<Logs>("idDevice=@value1 AND receivedCardNumber IN (4801, 4802)", "id", 0, 0, device);
            Assert.Equal(new long?[] { 4801, 4802 }, logs.Select(l => l.receivedCardNumber).ToArray());
            Assert.Equal(new[] { 7, 3 }, logs.Select(l => l.@event).ToArray());
            Assert.Equal(new[] { s.user, 0 }, logs.Select(l => l.idUser).ToArray());
            Assert.Equal(s.area, logs[0].idArea);
        }

        [Fact]
        public void Online_UserCard_CreditRuleWithoutEscortFlag_DeniesUserWithoutCredits()
        {
            _ = plain.Value;
            long group = DAL.Save(new Groups { name = "Refeitório" }, 1);
            long rule = DAL.Save(new AccessRules { name = "Refeitório com crédito", idType = 1, groups = new[] { group }, areas = new[] { scene.Value.area }, schedules = new long[] { 1 } }, 1);   // escolta nula
            // The credit type allows one per day, but no CreditTypeUsers row is saved for Rita, so
            // she has no balance of it when her card is read.
            DAL.Save(new CreditTypeAccessRules { idAccessRule = rule, idCreditType = DAL.Save(new CreditTypes { name = "Lanche", maxQtyDaily = 1 }, 1) }, 1);
            DAL.Save(new Users { name = "Rita Sem Crédito", groups = new[] { group }, cards = new[] { new Cards { number = 4810, type = 0, idType = 1 } } }, 1);
            // Credit control is turned on and the configuration reloaded before the request. The
            // finally block turns it off and reloads again, so a failed assertion does not leave
            // credit checks on for later tests.
            ConfigNamesValues.Set(NameValues.CreditControl, 1, 0);
            Config.LoadConfiguration();
            try { Assert.Equal(6, (int)UserCard(4810)["result"]["event"]); }   // sem saldo do tipo de crédito da regra
            finally { ConfigNamesValues.Set(NameValues.CreditControl, 0, 0); Config.LoadConfiguration(); }
        }

        [Fact]
        public void SetCreditTypeUser_GivesGroupUsersTheCreditType_ThenAddsBalance()
        {
            var s = scene.Value;
            long creditType = DAL.Save(new CreditTypes { name = "Refeição" }, 1);
            using (var web = DbFixture.Client())
            {
                // pessoa do departamento vinda da importação CSV (UserGroups sem isVisitor)
                web.UploadString(util.Value + "importUser", new JObject { ["content"] = "groups;name;email\nOperação;Irene Importada;irene@example.com" }.ToString());
                web.Headers["Content-Type"] = "application/json";
                // newBalance sets each group member's balance to 5. The second post, with
                // addBalance 2, adds to that balance, so both users end with 5 + 2 = 7.
                var set = JObject.Parse(web.UploadString(access.Value + "setCreditTypeUser", $"{{\"selectedPeopleGroups\":[{s.group}],\"idCreditType\":{creditType},\"newBalance\":5}}"));
                Assert.True((bool)set["success"]);
                Assert.Equal(5, DAL.LoadWhere<CreditTypeUsers>($"idUser={s.user} AND idCreditType={creditType}").balance);
                web.Headers["Content-Type"] = "application/json";
                web.UploadString(access.Value + "setCreditTypeUser", $"{{\"selectedPeopleGroups\":[{s.group}],\"idCreditType\":{creditType},\"addBalance\":2}}");
            }
            Assert.Equal(7, DAL.LoadWhere<CreditTypeUsers>($"idUser={s.user} AND idCreditType={creditType}").balance);
            long imported = DAL.LoadWhere<Users>("email=@value1 AND deleted=0", "irene@example.com").id.Value;
            Assert.Equal(7, DAL.LoadWhere<CreditTypeUsers>($"idUser={imported} AND idCreditType={creditType}").balance);
        }

        [Fact]
        public void Monitor_ListsStoredAccess_NewerThanNewestId()
        {
            var s = scene.Value;
            long device = plain.Value;
            long log = DAL.Save(new Logs { idDevice = device, deviceName = "Porta Online", time = DateTime.Now, timeInicioAutorizacao = DateTime.Now, @event = 7, idUser = s.user, userName = s.userName, idArea = s.area, area = "Portaria" });
            using (var web = DbFixture.Client())
            {
                // newestid is log - 1, so only newer rows are listed, and Single fails if more
                // than the saved log comes back. With newestid = log, the list must be empty.
                var item = JObject.Parse(web.DownloadString(access.Value + $"monitor?devices={device}&newestid={log - 1}"))["data"].Single();
                Assert.Equal(log, (long)item["idLog"]);
                Assert.Equal(s.userName, (string)item["name"]);
                Assert.Equal("Portaria", (string)item["area"]);
                Assert.Equal("Porta Online", (string)item["device"]);
                // Event 7 is shown to the monitor as the translated text of Authorized, in the
                // current language.
                Assert.Equal(BrileDex.Core.Resources.Localization.Translate("Authorized"), (string)item["event"]);
                Assert.Empty(JObject.Parse(web.DownloadString(access.Value + $"monitor?devices={device}&newestid={log}"))["data"]);
            }
        }

        [Fact]
        public void FetchedAccessLog_ReachesLogsStorage_AndBecomesPunch()
        {
            var s = scene.Value;
            // Work is a private static method of AttLogs and is bound here as a WaitCallback. If
            // the method is renamed, GetMethod returns null and CreateDelegate throws.
            var work = (WaitCallback)Delegate.CreateDelegate(typeof(WaitCallback), typeof(AttLogs).GetMethod("Work", BindingFlags.NonPublic | BindingFlags.Static));
            SyncTask.AddTask("timelogs", TimeSpan.Zero, work, null, null, false, false);   // como ModuleTime.Start, sem o sinal inicial
            var device = AccessTests.DeviceSync(plain.Value);
            // The full sync runs before idDevice is read, and the access log added next refers to
            // the user by that device-side id.
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageFullSync(device).Run().Status);
            long userAtDevice = DAL.Load<Users>(s.user).idDevice.Value;
            // The log sits on device 8820 with id 1. GetLogs must fetch it and store it as
            // idLogDevice 1 of this device.
            StandIn(8820).Add(new Dev.Access_Logs { id = 1, time = new DateTime(2024, 7, 1, 8, 0, 0).ToUnix(), Event = 7, identifier_id = AccessTests.Rfid, user_id = userAtDevice, portal_id = 1, log_type_id = -1 });

            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageGetLogs(device).Run().Status);
            var log = DAL.LoadWhere<Logs>("idDevice=" + device.id + " AND idLogDevice=1");
            // The fetched log must show up both in the database row and in LogsStorage, with the
            // scene user.
            Assert.Contains(LogsStorage.Instance.GetLogs(), l => l.id == log.id && l.idUser == s.user);
            // The punch comes from the timelogs task in the background, so Wait polls for an
            // AttLogs row whose idLogOriginal is the log. Its user and time must match the access
            // log.
            var punch = Wait(() => DAL.Array<AttLogs>("idLogOriginal=@value1", null, 0, 0, log.id), p => p.Length > 0).Single();
            Assert.Equal(s.user, punch.idUser);
            Assert.Equal(log.time, punch.time);
        }

        [Fact]
        public void ImportUsers_AddsDeviceUserAndNoSyncedCardTwice()
        {
            long device = threaded.Value;
            // The sync thread writes Carla's card 200000 to the device first. After the import she
            // must still own it exactly once.
            long carla = DAL.Save(new Users { name = "Carla Cartão", groups = new[] { scene.Value.group }, cards = new[] { new Cards { number = 200000, type = 0, idType = 1 } } }, 1);
            var dev = StandIn(8830);
            Wait(() => dev.List<Dev.Cards>(), c => c.Any(x => x.value == 200000));   // o sincronismo gravou o cartão (NumberToDevice)
            // Davi exists only on the device, with id 880077 and card 300000. The import is
            // expected to create him in the program with idDevice 880077 and that card.
            dev.Add(new Dev.Users { id = 880077, name = "Davi do Equipamento" });
            dev.Add(new Dev.Cards { id = 880077, value = 300000, user_id = 880077 });

            using (var web = DbFixture.Client())
                web.DownloadString(util.Value + "importUsers/" + device);
            var davi = Wait(() => DAL.LoadWhere<Users>("idDevice=880077"), u => u != null);
            Assert.Equal("Davi do Equipamento", davi.name);
            Assert.Equal(new long[] { 300000 }, Wait(() => DAL.List<Cards>("idUser=@value1", null, 0, 0, davi.id).Select(c => c.number).ToArray(), n => n.Length > 0));
            // Carla still has exactly the one card 200000, so the import did not add the synced
            // card to her again.
            Assert.Equal(new long[] { 200000 }, DAL.List<Cards>("idUser=@value1", null, 0, 0, carla).Select(c => c.number).ToArray());
        }

        [Fact]
        public void UserSync_RemovesInactivatedUserFromDevice()
        {
            long device = threaded.Value;
            var dev = StandIn(8830);
            dev.ChangeDeviceLanguage(DAL.Load<Devices>(device).language);   // já no idioma do cadastro: a troca espera 10 s
            long id = DAL.Save(new Users { name = "Elisa Inativa", groups = new[] { scene.Value.group }, cards = new[] { new Cards { number = 4820, type = 0, idType = 1 } } }, 1);
            // This queues a sync of the new user to device 8830. The wait that follows confirms a
            // device user with that user's idDevice.
            DeviceMessageAddUser.SetUserSyncDevices(device, id);
            long userAtDevice = DAL.Load<Users>(id).idDevice.Value;
            Assert.Contains(Wait(() => dev.List<Dev.Users>(), u => u.Any(x => x.id == userAtDevice)), x => x.id == userAtDevice);

            // inativada como o PUT de /api/users grava (a edição grava uma linha nova); o sincronismo do usuário a tira do equipamento
            var user = DAL.Load<Users>(id);
            user.inativo = true;
            DAL.Save(user, 1);
            // Saving the edit writes a new row for the same device user. The row to sync is
            // therefore looked up again by idDevice and deleted=0 instead of reusing id.
            DeviceMessageAddUser.SetUserSyncDevices(device, DAL.LoadWhere<Users>("idDevice=@value1 AND deleted=0", userAtDevice).id.Value);
            // Wait polls until no device user has that id. If 10 s pass first, DoesNotContain
            // fails on the last list read.
            Assert.DoesNotContain(Wait(() => dev.List<Dev.Users>(), u => u.All(x => x.id != userAtDevice)), x => x.id == userAtDevice);
        }

        [Fact]
        public void PushedAccessLog_IsStoredWithUserAndArea()
        {
            var s = scene.Value;
            long device = threaded.Value;
            var dev = StandIn(8830);
            long userAtDevice = DAL.Load<Users>(s.user).idDevice.Value;
            // The pushed log names the user by device id, so the test first waits until the sync
            // thread has put the scene user on the device.
            Wait(() => dev.List<Dev.Users>(), u => u.Any(x => x.id == userAtDevice));
            dev.Add(new Dev.Access_Logs { id = 51, time = new DateTime(2024, 7, 2, 9, 30, 0).ToUnix(), Event = 7, identifier_id = AccessTests.Rfid, user_id = userAtDevice, portal_id = 1, log_type_id = -1 });

            // The body is a change notice for device_id 8830: an inserted access_logs object whose
            // id 51 is the log just added. The program is expected to store log 51 with the scene
            // user and the area of reader 1.
            using (var web = DbFixture.Client())
                web.UploadString(notification.Value + "dao", "{\"device_id\":8830,\"object_changes\":[{\"object\":\"access_logs\",\"type\":\"inserted\",\"values\":{\"id\":\"51\"}}]}");
            var log = Wait(() => DAL.LoadWhere<Logs>("idDevice=" + device + " AND idLogDevice=51"), l => l != null);
            Assert.Equal(s.user, log.idUser);
            Assert.Equal(s.area, log.idArea);
            Assert.Equal("Portaria", log.area);
        }

        [Fact]
        public void Action_EmergencyMode_NormalMode_ReachTheDevice()
        {
            long device = threaded.Value;
            using (var web = DbFixture.Client())
            {
                // The path gives the device id, the action door, its parameter door=1 and 0.
                // Commands is read at once, with no wait, and its last entry must be an
                // execute_actions command whose first action is door.
                var opened = JObject.Parse(web.DownloadString(util.Value + $"action/{device}/door/door=1/0"));
                Assert.True((bool)opened["success"]);
                var command = ((List<JObject>)Held(8830, "Commands")).Last();
                Assert.Equal("execute_actions", (string)command["command"]);
                Assert.Equal("door", (string)command["body"]["actions"][0]["action"]);

                // The mode change reaches the device later, so OperationMode is polled until it
                // becomes "emergency" and then "normal".
                web.DownloadString(util.Value + "EmergencyMode");
                Assert.Equal("emergency", Wait(() => (string)Held(8830, "OperationMode"), m => m == "emergency"));
                web.DownloadString(util.Value + "NormalMode");
                Assert.Equal("normal", Wait(() => (string)Held(8830, "OperationMode"), m => m == "normal"));
            }
        }

        [Fact]
        public void TimeTask_SetsDeviceClock_AndStoresFirmwareVersion()
        {
            long device = plain.Value;
            // The row is reset to 5.0.0 so that the final assertion shows the time task read 6.2.1
            // back from the device.
            DAL.ExecuteNonQuery("UPDATE Devices SET versao='5.0.0' WHERE id=" + device);
            var dev = StandIn(8820);
            // The device clock is set three hours behind, which gives the sync a difference to
            // correct.
            dev.SetSystemTime(DateTime.Now.AddHours(-3));

            Clock.SyncTime(null);
            // The device time is compared with local DateTime.Now, both counted in seconds since
            // 1970. It must come within 5 s either way.
            Assert.InRange(dev.SystemInformation().time - (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, -5, 5);
            Assert.Equal("6.2.1", DAL.Load<Devices>(device).versao);
        }
    }
}

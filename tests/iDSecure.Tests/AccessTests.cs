/*
 * Drives one access-control device through a full sync, log collection, the access report and the
 * expired-visitor alarm, using the shared SQLite database and the device object that StandIn()
 * reaches on Port. Three lazy values build on each other: scene saves the registry rows, synced
 * runs DeviceMessageFullSync once over them, and fetched places two access logs on the device and
 * collects them with DeviceMessageGetLogs. Tests read these values instead of repeating the work,
 * so whichever test touches them first pays for the setup and the rest reuse its rows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Access.NewSync;
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Access.Task;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Xunit;
using Dev = BrileDex.iDAccess;
using Groups = BrileDex.iDSecure.Access.Groups;
using Users = BrileDex.iDSecure.Access.Users;

namespace iDSecure.Tests
{
    /// <summary>Controle de acesso (002): sincronismo completo com o equipamento, coleta de logs, relatório de acessos e alarme.</summary>
    [Collection("db")]
    public class AccessTests
    {
        /// <summary>
        /// The device record saved in scene and StandIn() both use this port, so whatever the sync
        /// writes is what the tests list back.
        /// </summary>
        const int Port = 9;
        /// <summary>
        /// Each character code fills one of the upper three bytes and the lowest byte stays 0.
        /// </summary>
        internal const int Rfid = ('r' << 24) | ('f' << 16) | ('i' << 8);   // identifier_id de leitor de cartão, porta 0

        /// <summary>Cadastro como a interface grava: área, equipamento com leitor 1 na área, departamento, horário, regra e usuário.</summary>
        class Scene
        {
            /// <summary>
            /// Each field holds the id that DAL.Save returned for that row.
            /// </summary>
            public long area, device, group, schedule, rule, user;
            public string userName = "Ana Acesso";
        }

        /// <summary>
        /// Built once per test run, because the rows stay in the shared database. Order matters:
        /// the area id is needed by the device's reader 1, the group by the rule and user, and the
        /// schedule by the rule.
        /// </summary>
        static readonly Lazy<Scene> scene = new Lazy<Scene>(() =>
        {
            var s = new Scene();
            s.area = DAL.Save(new Areas { name = "Recepção" }, 1);
            // Reader 1 leads from area 1 into the new area, which is why portal 1 on the device
            // and the collected logs end up in that area; reader 2 stays inside area 1.
            s.device = DAL.Save(new BrileDex.iDSecure.Access.Devices
            {
                name = "Porta Recepção", host = "127.0.0.1", port = Port, user = "admin", password = "admin", model = (int)Dev.DeviceModels.iDAccess, serial = "7001", versao = "5.0.0",
                readers = new[] { new DeviceRelays { reader = 1, relay = 1, idAreaFrom = 1, idAreaTo = s.area }, new DeviceRelays { reader = 2, relay = 2, idAreaFrom = 1, idAreaTo = 1 } }
            }, 1);
            s.group = DAL.Save(new Groups { name = "Financeiro" }, 1);
            // Times are seconds from midnight: Monday runs 28800 to 64800 (8 to 18 h) and Friday
            // 28800 to 61200 (8 to 17 h).
            s.schedule = DAL.Save(new Scheduls { name = "Comercial", mondayStart = 8 * 3600, mondayEnd = 18 * 3600, fridayStart = 8 * 3600, fridayEnd = 17 * 3600 }, 1);
            s.rule = DAL.Save(new AccessRules { name = "Financeiro na recepção", idType = 1, groups = new[] { s.group }, areas = new[] { s.area }, schedules = new[] { s.schedule } }, 1);
            // The user gets no direct rule; it reaches the rule only through the group, which the
            // sync must carry as User_Groups and Group_Access_Rules.
            s.user = DAL.Save(new Users { name = s.userName, groups = new[] { s.group } }, 1);
            return s;
        });

        // O equipamento como NewSync.Devices o carrega (AddDevice/CreateDeviceThreads)
        internal static BrileDex.iDSecure.Access.NewSync.Devices DeviceSync(long id)
        {
            // The NewSync view of the saved device is completed and given a new DeviceState before
            // any message runs on it.
            var device = DAL.LoadBy<BrileDex.iDSecure.Access.NewSync.Devices>("id", id);
            device.LoadComplete(0);
            device.state = new DeviceState();
            return device;
        }

        // O dispositivo substituto em 127.0.0.1:9 (guarda o que recebe)
        static Dev.Device StandIn() => new Dev.Device("127.0.0.1", "admin", "admin", false, Port);

        /// <summary>
        /// Shared by every test that syncs, so later tests see the device already filled and can
        /// change it and sync again.
        /// </summary>
        static readonly Lazy<BrileDex.iDSecure.Access.NewSync.Devices> synced = new Lazy<BrileDex.iDSecure.Access.NewSync.Devices>(() =>
        {
            var device = DeviceSync(scene.Value.device);
            var result = new DeviceMessageFullSync(device).Run();
            Assert.Equal(DeviceMessageStatus.OK, result.Status);
            // Both sides are sorted and compared as whole sequences, so a schedule sent twice or
            // left out fails here, not only a wrong id.
            Assert.Equal(DAL.List<Scheduls>().Select(x => x.id.Value).OrderBy(x => x), StandIn().List<Dev.Time_Zones>().Select(x => x.id).OrderBy(x => x));   // todos os horários, o padrão (id 1) uma vez
            return device;
        });

        /// <summary>
        /// Converted with ToUnix when written to the device; the assertions in GetLogs compare the
        /// stored time back to t1.
        /// </summary>
        static readonly DateTime t1 = new DateTime(2024, 6, 3, 8, 15, 0), t2 = new DateTime(2024, 6, 3, 19, 40, 0);

        // Logs que o equipamento guarda, coletados por DeviceMessageGetLogs
        static readonly Lazy<Logs[]> fetched = new Lazy<Logs[]>(() =>
        {
            var s = scene.Value;
            var device = synced.Value;
            var dev = StandIn();
            // Log 1 is event 7 and log 2 event 6; the report test shows these come out as
            // Authorized and Denied.
            dev.Add(new Dev.Access_Logs { id = 1, time = t1.ToUnix(), Event = 7, identifier_id = Rfid, user_id = s.user, portal_id = 1, log_type_id = -1 });
            dev.Add(new Dev.Access_Logs { id = 2, time = t2.ToUnix(), Event = 6, identifier_id = Rfid, user_id = s.user, portal_id = 1, log_type_id = -1 });
            // Only log 1 is tied to the rule, so log 2 must be stored with idAccessRule 0.
            dev.Add(new Dev.Access_Log_Access_Rules { access_log_id = 1, access_rule_id = s.rule });
            // Collection runs on the device object left by synced, so its synchronized flag is
            // checked first.
            Assert.True(device.IsSynchronized);
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageGetLogs(device).Run().Status);
            // Ordered by time, so index 0 is the t1 log and index 1 the t2 log.
            return DAL.List<Logs>("idDevice=@value1", "time", 0, 0, s.device).ToArray();
        });

        [Fact]
        public void FullSync_SendsUserGroupRuleAndTimeZone()
        {
            var s = scene.Value;
            var device = synced.Value;
            var dev = StandIn();
            var user = dev.List<Dev.Users>().Single(u => u.id == s.user);
            Assert.Equal(s.userName, user.name);
            Assert.Contains(dev.List<Dev.User_Groups>(), x => x.user_id == s.user && x.group_id == s.group);
            Assert.Contains(dev.List<Dev.Groups>(), x => x.id == s.group && x.name == "Financeiro");
            Assert.Contains(dev.List<Dev.Access_Rules>(), x => x.id == s.rule && x.name == "Financeiro na recepção");
            Assert.Contains(dev.List<Dev.Group_Access_Rules>(), x => x.group_id == s.group && x.access_rule_id == s.rule);
            Assert.Contains(dev.List<Dev.Area_Access_Rules>(), x => x.area_id == s.area && x.access_rule_id == s.rule);
            Assert.Contains(dev.List<Dev.Time_Zones>(), x => x.id == s.schedule && x.name == "Comercial");
            Assert.Contains(dev.List<Dev.Access_Rule_Time_Zones>(), x => x.time_zone_id == s.schedule && x.access_rule_id == s.rule);
            // Single requires exactly one Monday span for the schedule.
            var monday = dev.List<Dev.Time_Spans>().Single(x => x.time_zone_id == s.schedule && x.mon == 1);
            Assert.Equal(8 * 3600, monday.start);
            Assert.Equal(18 * 3600, monday.end);
            // Portal 1 mirrors reader 1 of the device record, whose idAreaTo is the scene's area.
            Assert.Contains(dev.List<Dev.Portals>(), x => x.id == 1 && x.area_to_id == s.area);
        }

        [Fact]
        public void FullSync_Again_ModifiesAndRemovesTimeZones()
        {
            // This test reuses the device from synced and resets IsSynchronized before each of its
            // three full syncs.
            var device = synced.Value;
            var night = new Scheduls { name = "Noturno", mondayStart = 20 * 3600, mondayEnd = 23 * 3600 };
            // The returned id is kept on the object, so the later Save at the rename updates the
            // same row instead of inserting one.
            night.id = DAL.Save(night, 1);
            device.IsSynchronized = false;
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageFullSync(device).Run().Status);
            // List reads the device at each call, so this one object serves the checks after all
            // three syncs.
            var dev = StandIn();
            Assert.Contains(dev.List<Dev.Time_Zones>(), x => x.id == night.id && x.name == "Noturno");

            night.name = "Noturno 2";
            DAL.Save(night, 1);
            device.IsSynchronized = false;
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageFullSync(device).Run().Status);
            Assert.Equal("Noturno 2", dev.List<Dev.Time_Zones>().Single(x => x.id == night.id).name);

            DAL.Delete<Scheduls>(night.id.Value, 1);
            device.IsSynchronized = false;
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageFullSync(device).Run().Status);
            // Deleting the schedule must remove the time zone and also its spans.
            Assert.DoesNotContain(dev.List<Dev.Time_Zones>(), x => x.id == night.id);
            Assert.DoesNotContain(dev.List<Dev.Time_Spans>(), x => x.time_zone_id == night.id);
        }

        [Fact]
        public void GetLogs_StoresDeviceAccessLogs_Once()
        {
            var s = scene.Value;
            var logs = fetched.Value;
            Assert.Equal(2, logs.Length);
            // idLogDevice keeps the log ids from the device, not new database ids.
            Assert.Equal(new long[] { 1, 2 }, logs.Select(l => l.idLogDevice).ToArray());
            Assert.All(logs, l => Assert.Equal(s.user, l.idUser));
            Assert.Equal(7, logs[0].@event);
            Assert.Equal(t1, logs[0].time);
            // Area, area name and reader are resolved from portal_id 1 through the device's reader
            // 1 settings.
            Assert.Equal(s.area, logs[0].idArea);
            Assert.Equal("Recepção", logs[0].area);
            Assert.Equal(1, logs[0].reader);
            Assert.Equal(s.rule, logs[0].idAccessRule);
            Assert.Equal(6, logs[1].@event);
            Assert.Equal(0, logs[1].idAccessRule);

            // Nova coleta sem logs novos no equipamento não repete os já gravados
            Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageGetLogs(synced.Value).Run().Status);
            // A second collection with nothing new must leave the count at 2; a repeated insert
            // would make it 4.
            Assert.Equal(2, DAL.Count<Logs>("idDevice=@value1", s.device));
        }

        [Fact]
        public void AccessReport_ByDevice_ListsFetchedLogs()
        {
            var s = scene.Value;
            // Reading fetched first guarantees the two logs exist even when this test runs before
            // GetLogs.
            Assert.Equal(2, fetched.Value.Length);
            // Sorted ascending by time and restricted through ReportParameters.devices to the
            // scene's device.
            var engine = new QueryAccessEngine("device", 0, 50, null, "asc", "time", "", "", null, false, new ReportParameters { devices = new[] { s.device } });
            var rows = engine.GetReport(out int total, out int filtered);
            Assert.Equal(2, filtered);
            // The two rows carry t1 and t2 in that order, matching the ascending sort on time.
            Assert.Equal(new[] { t1, t2 }, rows.Select(r => r.dt).ToArray());
            Assert.All(rows, r => Assert.Equal(s.userName, r.user_name));
            Assert.Equal("Recepção", rows[0].area);
            Assert.Equal("Porta Recepção", rows[0].device_name);
            // The event column is the translated text, so the assertion translates the same keys.
            Assert.Equal(BrileDex.Core.Resources.Localization.Translate("Authorized"), rows[0].@event);
            Assert.Equal(BrileDex.Core.Resources.Localization.Translate("Denied"), rows[1].@event);
        }

        [Fact]
        public void Alarm_ExpiredVisitor_IsNotified()
        {
            // shelfLife is text, so it is written with the "G" pattern of the configured language,
            // the same culture the saved value is read in.
            var culture = new CultureInfo(Config.Language);
            // The visitor expires 2 seconds from now; sleeping 3 seconds puts the check past that
            // moment, and "G" keeps the seconds.
            DAL.Save(new Users { name = "Visitante Vencido", idType = 1, shelfLife = DateTime.Now.AddSeconds(2).ToString("G", culture) }, 1);
            Thread.Sleep(3000);
            NotificationAlarms.CheckCurrentState(null);
            // The alarm check adds the notification with id "expired_visitors" to UtilNotify.
            Assert.Contains(UtilNotify.List(), n => n.id == "expired_visitors");
        }
    }
}

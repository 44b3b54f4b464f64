/*
 * Checks the util, notification, D-Guard and online endpoints end to end. Each test seeds the
 * shared database through DAL and drives a hosted service over HTTP or calls a scheduled routine
 * directly. It then asserts on the reply and on the rows or files the call leaves behind. The four
 * services are hosted once, on the first Call, and every test reuses that base address. Tests that
 * register a device hand it back through DbFixture.ReleaseDevice, and the db collection keeps
 * these tests from running in parallel with the others in that collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sdk_BrileDex.SDK.Auxiliar.API;
using Xunit;
using Dev = BrileDex.iDAccess;
using Groups = BrileDex.iDSecure.Access.Groups;
using Users = BrileDex.iDSecure.Access.Users;

namespace iDSecure.Tests
{
    /// <summary>
    /// Câmeras D-Guard, cadastro remoto de face, atualizações, importação de pessoas, visitantes, créditos, estacionamento e painel,
    /// pelos serviços /api/util, /api/notification, /api/dguardintegration e /online hospedados como o LocalWebServer os hospeda.
    /// </summary>
    [Collection("db")]
    public class IntegrationTests
    {
        /// <summary>
        /// Lazy, so the host is built only when a test first needs it and is reused afterwards;
        /// each MyPoint pairs a path prefix with a service contract and the class that implements
        /// it.
        /// </summary>
        static readonly Lazy<string> server = new Lazy<string>(() => DbFixture.Host(
            new MyPoint("/api/util", typeof(IUtilServices), typeof(UtilServices)),
            new MyPoint("/api/notification", typeof(Dev.INotification), typeof(NotifyServices)),
            new MyPoint("/api/dguardintegration", typeof(IDGuardServices), typeof(BrileDex.Core.db.DGuard)),
            new MyPoint("/online", typeof(Dev.IServerUser), typeof(ServerEnterprise))));

        /// <summary>
        /// With a null body this sends a GET; otherwise it POSTs the body serialized to JSON with a
        /// JSON content type. The reply text comes back unchanged, and an HTTP error status
        /// surfaces as a WebException, which the promotion test relies on.
        /// </summary>
        static string Call(string path, object body = null)
        {
            using (var web = DbFixture.Client(body == null ? null : "application/json"))
                return body == null ? web.DownloadString(server.Value + path) : web.UploadString(server.Value + path, JsonConvert.SerializeObject(body));
        }

        static long NewDevice(int port, string serial, params DeviceRelays[] readers) => DAL.Save(new BrileDex.iDSecure.Access.Devices
        {
            name = "Portaria " + serial, host = "127.0.0.1", port = port, user = "admin", password = "admin", model = (int)Dev.DeviceModels.iDFace, serial = serial, versao = "5.0.0",
            readers = readers.Length > 0 ? readers : new[] { new DeviceRelays { reader = 1, relay = 1, idAreaFrom = 1, idAreaTo = 1 } }
        }, 1);

        /// <summary>
        /// Polls every 100 ms for up to seconds*10 tries (300 checks for the default 30 s), then
        /// asserts once more, so a condition that never turns true fails the test instead of
        /// falling through.
        /// </summary>
        static void WaitFor(Func<bool> done, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void DGuard_SnapshotAndBookmarkOnAccess()
        {
            int port = DbFixture.FreePort();
            // The names given here are what GetServerAndCameraName is later expected to join:
            // server guid with camera 2 resolves to "Central / Garagem".
            var dguard = new DGuardStandIn(port, "vms", "segredo", "Central", "Portaria", "Garagem");
            long device = NewDevice(9111, "7111");
            try
            {
                // The integration worker is added once per process; the HasTask guard keeps a
                // second test in the same run from adding it again.
                if (!SyncTask.HasTask("integration"))
                    SyncTask.AddTask("integration", TimeSpan.Zero, Integration.WorkIntegration, null, null, false, true);
                // Ties camera 2 on the VMS server to reader 1 of the new device; the wait that
                // follows expects a camera task named after this integration's id.
                long integration = DAL.Save(new Integration
                {
                    idType = (int)IntegrationTypes.DGuard, name = "VMS", host = "127.0.0.1", port = port.ToString(), user = "vms", password = "segredo",
                    server = dguard.ServerGuid, camera = 2, devInfo = new[] { new DeviceInfo { id = (int)device, reader = 1 } }
                }, 1);
                WaitFor(() => SyncTask.HasTask("integrationCamera" + integration));

                long user = DAL.Save(new Users { name = "Davi Camera" }, 1);
                // The log must be saved first, because its id names the snapshot file and is
                // looked for in the bookmark description.
                var log = new Logs { idDevice = device, reader = 1, @event = (int)Dev.EventTypes.AccessGranted, idUser = user, time = DateTime.Now, timeInicioAutorizacao = DateTime.Now };
                log.id = DAL.Save(log);
                Integration.AddLogToIntegrations(log, device, 1);

                // The expected snapshot name joins the log, device, user and integration ids; log
                // 10, device 3, user 4 and integration 5 give 10-autorizado-d3-u4-i5.jpg.
                string photo = Path.Combine(Config.IntegrationPath, $"{log.id}-autorizado-d{device}-u{user}-i{integration}.jpg");
                WaitFor(() => File.Exists(photo));
                // Bookmarks are filled on another thread, so every read holds the same lock; the
                // wait and the Single below both match on "log " plus the log id.
                WaitFor(() => { lock (dguard.Bookmarks) return dguard.Bookmarks.Any(b => ((string)b["description"]).Contains("log " + log.id)); });
                lock (dguard.Bookmarks)
                {
                    var mark = dguard.Bookmarks.Single(b => ((string)b["description"]).Contains("log " + log.id));
                    Assert.Equal(2, (int)mark["cameraId"]);
                    // Both times use the "s" format, so they are compared to the whole second and
                    // fractions are ignored.
                    Assert.Equal(log.time.ToString("s"), mark.Value<DateTime>("time").ToString("s"));
                }
                Assert.Equal("Central / Garagem", new BrileDex.Core.db.DGuard().GetServerAndCameraName(dguard.ServerGuid, 2));
                // The server list served over HTTP must carry the same guid as the first entry.
                Assert.Equal(dguard.ServerGuid, (string)JArray.Parse(Call("/api/dguardintegration/dguardServers"))[0]["guid"]);
                using (var web = DbFixture.Client())
                {
                    // The export asks for 5 seconds before and 5 after the log. The returned bytes
                    // must equal the mp4 saved for that log in the integration folder, with an mp4
                    // content type.
                    byte[] video = web.UploadData(server.Value + "/api/dguardintegration/dguardExport", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { idLog = log.id, timeBefore = 5, timeAfter = 5 })));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Config.IntegrationPath, log.id + "-dguard.mp4")), video);
                    Assert.Equal("video/mp4", web.ResponseHeaders["Content-Type"]);
                }
            }
            finally { dguard.Stop(); DbFixture.ReleaseDevice(device); }
        }

        [Fact]
        public void RemoteFaceEnrolment_CompletedByDevicePush()
        {
            long device = NewDevice(9112, "7112");
            // The enrolment call returns only once a face arrives, so it runs on a task while the
            // loop below plays the device.
            var enroll = Task.Run(() => JObject.Parse(Call($"/api/util/remoteEnrollSync/{device}/face/Olhe/0/1")));
            // Posts the device's face push every 300 ms, with serial 7112 as device_id, until
            // enrolment finishes or 100 tries (about 30 s) have passed; repeating it means a push
            // sent before the enrolment is waiting is not the only one.
            using (var web = new DbFixture.NewConnection())
                for (int i = 0; i < 100 && !enroll.IsCompleted; i++)
                {
                    web.Headers["Content-Type"] = "application/json";
                    web.UploadString(server.Value + "/api/notification/face", "{\"device_id\":7112,\"user_image\":\"/9j/rosto\"}");
                    Thread.Sleep(300);
                }
            // Result blocks until the enrolment task has finished.
            Assert.True((bool)enroll.Result["success"]);
            // The stored image is handed out once: the first /face read returns it, and a second
            // read for the same device reports no success.
            Assert.Equal("/9j/rosto", (string)JObject.Parse(Call("/api/util/face", new { device_id = device }))["image"]);
            Assert.False((bool)JObject.Parse(Call("/api/util/face", new { device_id = device }))["success"]);
            DbFixture.ReleaseDevice(device);
        }

        [Fact]
        public void UpdateCheck_SoftwareNoticeAndFirmwareOnFreshInstall()
        {
            // Builds the firmware package as a zip holding V6.1.0.zip, which in turn holds
            // ACFW.bin; the last assert expects it unpacked under www/FW/V6.1.0.
            byte[] inner, pack;
            using (var ms = new MemoryStream())
            {
                // The archive must be disposed before ToArray so that its central directory is
                // written into the stream.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("ACFW.bin").Open())) w.Write("firmware");
                inner = ms.ToArray();
            }
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                using (var s = zip.CreateEntry("V6.1.0.zip").Open()) s.Write(inner, 0, inner.Length);
                pack = ms.ToArray();
            }
            // Maps each requested https URL to its reply. The version file gives software version
            // 99.0.0 and, on the next line, its download link; latest_version names firmware
            // 6.1.0, and the package is served under that version's file name.
            var files = new System.Collections.Generic.Dictionary<string, byte[]>
            {
                ["https://updates.example/suporte/idsecure/versao.txt"] = Encoding.ASCII.GetBytes("99.0.0\r\nhttp://updates.example/idsecure/novo.exe"),
                ["https://updates.example/idaccess/latest_version"] = Encoding.ASCII.GetBytes("6.1.0\n"),
                ["https://updates.example/idaccess/ACFW_V6.1.0.zip"] = pack
            };
            // servidor de atualizações em 127.0.0.1, alcançado como proxy: só por túnel (CONNECT) e TLS com o certificado do teste
            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(Path.GetDirectoryName(typeof(IntegrationTests).Assembly.Location), "updates.example.pfx"), "");
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint when
            // the proxy is set.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves one connection at a time. It reads the proxy request line, skips headers up
            // to the blank line and drops anything that is not CONNECT. For CONNECT it answers
            // 200, switches to TLS with the test certificate and rebuilds the https URL from the
            // CONNECT host plus the inner request path.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var tunnel = client.GetStream())
                        {
                            var connect = new StreamReader(tunnel, Encoding.ASCII);
                            var request = connect.ReadLine().Split(' ');
                            while (connect.ReadLine() != "") { }
                            if (request[0] != "CONNECT")
                                continue;
                            byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                            tunnel.Write(established, 0, established.Length);
                            var stream = new System.Net.Security.SslStream(tunnel);
                            stream.AuthenticateAsServer(cert);
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            string url = "https://" + request[1].Split(':')[0] + reader.ReadLine().Split(' ')[1];
                            while (reader.ReadLine() != "") { }
                            // d is null only when the lookup failed, which selects the 404 status
                            // and an empty body.
                            byte[] data = files.TryGetValue(url, out var d) ? d : new byte[0];
                            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(d == null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(data, 0, data.Length);
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            // The proxy and certificate callback apply to the whole process, so both are saved
            // here and restored in finally.
            var proxy = WebRequest.DefaultWebProxy;
            var validation = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                // DetectEXE is private and static, so it is reached by reflection; it runs before
                // Software.ExePath is read below.
                typeof(Program).GetMethod("DetectEXE", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                string fw = Path.Combine(Software.ExePath, "www", "FW");
                // Removing any earlier FW folder makes this a fresh install, so the firmware has
                // to be fetched and unpacked by this check.
                if (Directory.Exists(fw))
                    Directory.Delete(fw, true);
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                // Accepts a server certificate only when its hash equals the test certificate's.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetCertHashString() == cert.GetCertHashString();
                // Called directly rather than through a schedule; the asserts after finally depend
                // on it having finished here.
                Software.CheckUpdate(null);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                ServicePointManager.ServerCertificateValidationCallback = validation;
                listener.Stop();
            }
            // The notice with id "update" must carry the download link from the second line of the
            // version file.
            Assert.Equal("http://updates.example/idsecure/novo.exe", UtilNotify.List().Single(n => n.id == "update").url);
            Assert.Equal("6.1.0", Software.VersionFW);
            Assert.Equal("firmware", File.ReadAllText(Path.Combine(Software.ExePath, "www", "FW", "V6.1.0", "ACFW.bin")));
        }

        [Fact]
        public void ImportUsers_UpdatesUserKeepingGroupsAndRefusesBadLine()
        {
            // The user starts in the kept group only. The CSV names the added group, and the test
            // expects both groups afterwards, so import adds groups to the user rather than
            // replacing them.
            long kept = DAL.Save(new Groups { name = "Importa Antigo" }, 1);
            long added = DAL.Save(new Groups { name = "Importa Novo" }, 1);
            DAL.Save(new Users { name = "Edu Import", email = "edu@example.com", groups = new[] { kept } }, 1);

            // The first row matches the existing user by email and renames it. The second row has
            // no email and comes back as an error that mentions "Sem Chave", giving 1 imported and
            // 1 error.
            var ret = JObject.Parse(Call("/api/util/importUser", new CSV { content = "groups;name;email;cargo\nImporta Novo;Eduardo Import;edu@example.com;Analista\nImporta Novo;Sem Chave;;" }));
            Assert.Equal(1, (int)ret["nImported"]);
            Assert.Equal(1, (int)ret["nErrors"]);
            Assert.Contains("Sem Chave", (string)ret["errors"][0]);

            var user = DAL.LoadWhere<Users>("email=@value1 AND deleted=0", "edu@example.com");
            Assert.Equal("Eduardo Import", user.name);
            // ORDER BY idGroup gives a fixed order to compare against { kept, added }.
            Assert.Equal(new[] { kept, added }, DAL.ToArray<long>("SELECT idGroup FROM UserGroups WHERE idUser=" + user.id + " ORDER BY idGroup"));
        }

        [Fact]
        public void PromoteVisitor_KeepsCardWhenExpiredVisitorCardsAreCleared()
        {
            long stays = DAL.Save(new Users { name = "Vera Visita", idType = (int)UserTypeID.Visitante }, 1);
            long promoted = DAL.Save(new Users { name = "Paulo Promovido", idType = (int)UserTypeID.Visitante }, 1);
            // Both visitors get a date limit one day in the past, so both count as expired when
            // expired visitor cards are cleared.
            DAL.ExecuteNonQuery("UPDATE Users SET dateLimit=@value1 WHERE id IN (" + stays + "," + promoted + ")", DateTime.Now.AddDays(-1));
            DAL.Save(new Cards { idUser = stays, number = 880001, numberStr = "880001" }, 1);
            DAL.Save(new Cards { idUser = promoted, number = 880002, numberStr = "880002" }, 1);

            // The body is the bare user id serialized as JSON; a code of 200 means the promotion
            // was accepted.
            Assert.Equal(200, (int)JObject.Parse(Call("/api/util/promoteVisitor", promoted))["Codigo"]);
            var person = DAL.LoadWhere<Users>("name=@value1 AND deleted=0", "Paulo Promovido");
            Assert.Equal((int)UserTypeID.Padrao, person.idType);
            // Promoting the reloaded user again answers 404, which WebClient raises as a
            // WebException carrying the response.
            var ex = Assert.Throws<WebException>(() => Call("/api/util/promoteVisitor", person.id));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);

            // Enables card expiry for visitors before clearing. The remaining visitor's card
            // 880001 goes, while card 880002 stays and belongs to the reloaded promoted user.
            ConfigNamesValues.Set(NameValues.ExpireVisitorsCards, 1, 0);
            SyncAlloc.ClearExpiredVisitorCards(null);
            Assert.Equal(0, DAL.Count<Cards>("number=880001"));
            Assert.Equal(person.id, DAL.LoadWhere<Cards>("number=880002").idUser);
        }

        [Fact]
        public void MultipleDeleteVisitor_DeletesOnlyVisitors()
        {
            long person = DAL.Save(new Users { name = "Zeca Pessoa" }, 1);
            long visitor = DAL.Save(new Users { name = "Vania Visita", idType = (int)UserTypeID.Visitante }, 1);
            Call("/api/util/multipleDelete/visitor", new[] { person, visitor });
            // a pessoa comum não é visitante: fica
            Assert.Equal(1, DAL.Count<Users>("deleted=0 AND id=" + person));
            // The visitor no longer shows up among rows with deleted=0.
            Assert.Equal(0, DAL.Count<Users>("deleted=0 AND id=" + visitor));
        }

        [Fact]
        public void ChangeCredit_AddsToAndSetsBalance()
        {
            long type = DAL.Save(new CreditTypes { name = "Estacionamento" }, 1);
            long user = DAL.Save(new Users { name = "Caio Credito" }, 1);
            // Reloads the balance row on every call, so each assert sees what the last request
            // stored.
            Func<int> balance = () => DAL.LoadWhere<CreditTypeUsers>("idUser=" + user + " AND idCreditType=" + type).balance;

            // addBalance adds to the current value: 0 + 5 + 3 = 8. newBalance then replaces that
            // total with 2.
            Call("/api/util/ChangeCredit", new CreditChange { idUser = user, idCreditType = type, addBalance = 5 });
            Call("/api/util/ChangeCredit", new CreditChange { idUser = user, idCreditType = type, addBalance = 3 });
            Assert.Equal(8, balance());
            Call("/api/util/ChangeCredit", new CreditChange { idUser = user, idCreditType = type, newBalance = 2 });
            Assert.Equal(2, balance());
        }

        [Fact]
        public void IsParkingFull_VehicleCardFillsAtEntryAndFreesAtExit()
        {
            // With a single spot, one vehicle inside is enough to make the lot full.
            long parking = DAL.Save(new Parkings { name = "Subsolo", parkingSpotsQty = 1, isAde = true, isAds = true }, 1);
            long company = DAL.Save(new Groups { name = "Transportadora", idType = 2 }, 1);
            long user = DAL.Save(new Users { name = "Vitor Veiculo", groups = new[] { company } }, 1);
            long rule = DAL.Save(new AccessRules { name = "Garagem", idType = 2, groups = new[] { company }, schedules = new long[] { 1 }, parkings = new[] { parking }, devices = new long[0] }, 1);
            DAL.Save(new Vehicles { idUser = user, idGroup = company, plate = "ABC1D23", brand = "Fiat", model = "Uno", color = "Prata", tag = "6601", tagStr = "6601" }, 1);
            DAL.Save(new Vehicles { idGroup = company, plate = "FRO4T56", brand = "Ford", model = "Cargo", color = "Branco", tag = "6602", tagStr = "6602" }, 1);
            // Reader 1 is this parking's vehicle entrance and reader 2 its exit, matching the
            // portal numbers passed to card.
            long device = NewDevice(9113, "7113", new DeviceRelays { reader = 1, relay = 1, idAreaFrom = 1, idAreaTo = 1, idParking = parking, vehicleInOut = (int)ParkingEventType.In },
                new DeviceRelays { reader = 2, relay = 2, idAreaFrom = 1, idAreaTo = 1, idParking = parking, vehicleInOut = (int)ParkingEventType.Out });
            // leitor de cartão (identifier_id "rfi"): o portal_id é o leitor, 1 de entrada e 2 de saída
            Func<int, int, int> card = (portal, tag) => (int)AccessModuleTests.UserCard(server.Value + "/online/", 7113, portal, tag)["result"]["event"];
            try
            {
                // With one spot: 6601 entering gives 7 and fills the lot, and entering again gives
                // 6. Leaving gives 7 and frees the lot, and leaving again gives 6. Company vehicle
                // 6602 entering then gives 7 and fills the lot again.
                Assert.Equal(7, card(1, 6601));
                Assert.True(JsonConvert.DeserializeObject<bool>(Call("/api/util/isParkingFull/" + parking)));
                Assert.Equal(6, card(1, 6601));   // anti dupla entrada
                Assert.Equal(7, card(2, 6601));
                Assert.False(JsonConvert.DeserializeObject<bool>(Call("/api/util/isParkingFull/" + parking)));
                Assert.Equal(6, card(2, 6601));   // anti dupla saída
                Assert.Equal(7, card(1, 6602));   // veículo da empresa, sem pessoa: regra da empresa
                Assert.True(JsonConvert.DeserializeObject<bool>(Call("/api/util/isParkingFull/" + parking)));
                // regra da empresa fora do horário: o veículo da pessoa também é recusado
                DAL.ExecuteNonQuery("UPDATE SchedulAccessRules SET idSchedul = " + DAL.Save(new Scheduls { name = "Garagem fechada" }, 1) + " WHERE idAccessRule = " + rule);
                Assert.Equal(6, card(1, 6601));
            }
            finally { DbFixture.ReleaseDevice(device); }
        }

        [Fact]
        public void DashboardInfo_CountsPeopleValidVisitorsCardsAndTodaysAccesses()
        {
            // Counts are compared as differences from this snapshot, so rows left by other tests
            // do not matter. The person, the visitor whose limit is tomorrow (not the one that
            // expired yesterday), the card and today's granted log should each raise their counter
            // by one.
            var before = JObject.Parse(Call("/api/util/dashboardinfo"));
            long person = DAL.Save(new Users { name = "Dora Painel" }, 1);
            DAL.Save(new Cards { idUser = person, number = 770001, numberStr = "770001" }, 1);
            long valid = DAL.Save(new Users { name = "Vito Valido", idType = (int)UserTypeID.Visitante }, 1);
            long expired = DAL.Save(new Users { name = "Eva Vencida", idType = (int)UserTypeID.Visitante }, 1);
            DAL.ExecuteNonQuery("UPDATE Users SET dateLimit=@value1 WHERE id=" + valid, DateTime.Now.AddDays(1));
            DAL.ExecuteNonQuery("UPDATE Users SET dateLimit=@value1 WHERE id=" + expired, DateTime.Now.AddDays(-1));
            DAL.Save(new Logs { idUser = person, @event = (int)Dev.EventTypes.AccessGranted, time = DateTime.Now, timeInicioAutorizacao = DateTime.Now });

            var after = JObject.Parse(Call("/api/util/dashboardinfo"));
            foreach (var (field, delta) in new[] { ("peopleCount", 1), ("visitorCount", 1), ("cardCount", 1), ("accessCount", 1) })
                Assert.Equal((int)before[field] + delta, (int)after[field]);
        }
    }
}

/*
 * Tests reports, exports, QR codes and e-mail rules over HTTP. The three services are hosted once
 * behind a lazily built HttpClient that sends the administrator token on every request. Tests seed
 * users, logs, rules and devices through DAL, post JSON filters, and check JSON lists (data,
 * recordsFiltered), CSV, PDF text or images. The Access helper writes each log with event 7 and
 * its time also as the authorization start. The e-mail test instead syncs a device and fetches its
 * logs before processing e-mails toward a local SMTP sink.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using BrileDex.Core.Resources;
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
using Groups = BrileDex.iDSecure.Access.Groups;
using Users = BrileDex.iDSecure.db.Users;

namespace iDSecure.Tests
{
    /// <summary>Relatórios e exportações (/api/report), QR Code (/api/qrcode) e e-mail por regra, como o servidor os hospeda.</summary>
    [Collection("db")]
    public class ReportTests
    {
        /// <summary>Os serviços nos caminhos de LocalWebServer, numa porta livre, e o token do login do administrador.</summary>
        static readonly Lazy<HttpClient> api = new Lazy<HttpClient>(() =>
        {
            // The QR code implementation is looked up by name in the contract's assembly rather
            // than named with typeof.
            string url = DbFixture.Host(
                new MyPoint("/api/report", typeof(IReportServices), typeof(ReportServices)),
                new MyPoint("/api/time", typeof(ITimeServices), typeof(TimeServices)),
                new MyPoint("/api/qrcode", typeof(IQRCodeServices), typeof(IQRCodeServices).Assembly.GetType("BrileDex.iDSecure.Access.QRCodeServices")));
            var client = new HttpClient { BaseAddress = new Uri(url) };
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + DbFixture.Token);
            return client;
        });

        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        static HttpResponseMessage Post(string path, string json) => api.Value.PostAsync(path, Json(json)).Result;

        /// <summary>
        /// Strips a leading UTF-8 byte order mark so CSV and error bodies compare as plain text.
        /// </summary>
        static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result.TrimStart('\uFEFF');

        static long NewUser(string name, int idType = 0, bool inativo = false) => DAL.Save(new Users { name = name, idType = idType, inativo = inativo }, 1);

        static void Access(long idUser, DateTime time, long idArea = 0, string area = null) =>
            DAL.Save(new Logs { idUser = idUser, time = time, @event = 7, idArea = idArea, area = area, timeInicioAutorizacao = time }, 0);

        [Fact]
        public void ListUsers_InactiveFilter_CsvExportHasTheJsonRows()
        {
            NewUser("Lia Inativa", inativo: true);
            NewUser("Rui Ativo");
            // inactive 1 selects inactive users and cols picks the columns. The same filter drives
            // the list and the CSV export, so the CSV rows must equal the list rows joined by
            // commas, in the same order.
            const string filter = "{\"inactive\":1,\"cols\":[\"name\",\"inativoStr\"]}";

            var list = JObject.Parse(Text(Post("/api/report/list_users/users?draw=2", filter)));
            // data holds the rows as a JSON string, so it is parsed a second time.
            var rows = JArray.Parse((string)list["data"]).Select(r => (string)r["name"] + "," + (string)r["inativoStr"]).ToArray();
            // recordsFiltered must equal the number of rows returned, so every filtered row
            // arrives on this one page.
            Assert.Equal(rows.Length, (int)list["recordsFiltered"]);
            Assert.Contains("Lia Inativa," + Localization.Translate("Yes"), rows);
            Assert.DoesNotContain(rows, r => r.StartsWith("Rui Ativo"));

            var csv = Post("/api/report/csv/list_users", filter);
            Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
            // Splitting on CRLF or LF and dropping blank lines leaves the header and then one line
            // per row.
            var lines = Text(csv).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("name,inativoStr", lines[0]);
            Assert.Equal(rows, lines.Skip(1).ToArray());
        }

        [Fact]
        public void Export_UnknownTypeOrNothingToPrint_AnswersTheReason()
        {
            // An unknown export type answers 400, and the body names the type.
            var unknown = Post("/api/report/csv/nao_existe", "{}");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("nao_existe", Text(unknown));

            // User type 99 matches nobody, so the PDF has nothing to print and answers 400 with
            // the no-records message.
            var empty = Post("/api/report/pdf/list_users", "{\"userTypes\":[99],\"cols\":[\"name\"]}");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("Não há registros na tabela", Text(empty));
        }

        [Fact]
        public void StayReport_ListsVisitorInItsLastArea()
        {
            long area = DAL.Save(new Areas { name = "Sala de Reunião" }, 1);
            long visitor = NewUser("Vera Permanencia", idType: 1);
            // An access logged 5 seconds ago into the new area, for a user of type 1, whom the
            // report labels as a visitor.
            Access(visitor, DateTime.Now.AddSeconds(-5), area, "Sala de Reunião");

            var list = JObject.Parse(Text(Post("/api/report/logsStay/stay?draw=1", "{\"users\":[" + visitor + "]}")));
            var row = Assert.Single(list["data"]);
            Assert.Equal("Vera Permanencia", (string)row["user_name"]);
            Assert.Equal("Sala de Reunião", (string)row["area"]);
            Assert.Equal(Localization.Translate("Visitor"), (string)row["type_user"]);

            // só as colunas escolhidas na tela: a consulta externa ainda acha dt, user_name, area e idType
            list = JObject.Parse(Text(Post("/api/report/logsStay/stay?draw=1", "{\"users\":[" + visitor + "],\"cols\":[\"user_name\",\"area\"]}")));
            Assert.Equal("Sala de Reunião", (string)Assert.Single(list["data"])["area"]);
        }

        [Fact]
        public void WhereIsLocationAndCompany_EditedUser_UseAccessStoredUnderItsEarlierRow()
        {
            long company = DAL.Save(new Groups { name = "Empresa do Caio", idType = 2 }, 1);
            long other = NewUser("Zeca Pagina");
            long id = DAL.Save(new Users { name = "Caio Antes", groups = new[] { company } }, 1);
            var time = DateTime.Now.AddSeconds(-1);
            // Drops the sub-second ticks so the time compares equal with access_time, which is
            // formatted only to seconds.
            time = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));
            Access(id, time, 1, "Área Padrão");
            Access(other, time, 1, "Área Padrão");
            var user = DAL.Load<Users>(id);
            user.name = "Caio Depois";
            DAL.Save(user, 1);
            // After the edit the current row, found by the shared idDevice, must have a different
            // id from the row that holds the access.
            long edited = Convert.ToInt64(DAL.ExecuteScalar("SELECT id FROM Users WHERE deleted=0 AND idDevice=" + user.idDevice));
            Assert.NotEqual(id, edited);

            // Asked with the new id, whereis must still return the access logged under the earlier
            // row, with its time formatted dd/MM/yyyy HH:mm:ss.
            var where = JObject.Parse(api.Value.GetStringAsync("/api/report/whereis/" + edited).Result);
            Assert.Equal("true", (string)where["success"]);
            Assert.Equal("Caio Depois", (string)where["user_name"]);
            Assert.Equal(time.ToString("dd/MM/yyyy HH:mm:ss"), (string)where["access_time"]);

            // localização atual: só a linha atual, na área do acesso feito antes da edição
            var list = JObject.Parse(Text(Post("/api/report/location/user_current_location?draw=1", "{}")));
            // Single across both names: the earlier row must not show up as a second person.
            var row = Assert.Single(list["data"], r => new[] { "Caio Antes", "Caio Depois" }.Contains((string)r["user_name"]));
            Assert.Equal("Caio Depois", (string)row["user_name"]);
            Assert.Equal("Área Padrão", (string)row["area_name"]);

            // páginas de uma pessoa (ordem dos ids, nomes na ordem inversa): cada uma na área do seu acesso
            var pages = new[] { 0, 1 }.Select(start => Assert.Single(JObject.Parse(Text(Post($"/api/report/location/user_current_location?draw=1&start={start}&length=1", "{\"users\":[" + other + "," + edited + "]}")))["data"])).ToArray();
            Assert.Equal(new[] { "Caio Depois", "Zeca Pagina" }, pages.Select(r => (string)r["user_name"]).OrderBy(n => n));
            Assert.All(pages, r => Assert.Equal("Área Padrão", (string)r["area_name"]));

            // empresa: a pessoa editada contada uma vez e listada pela linha atual
            string companyFilter = "{\"groups\":[" + company + "],\"userTypes\":[]}";
            // The edited person is counted once for the company, and the details list gives the
            // current row's id and name.
            Assert.Equal(1, (int)Assert.Single(JObject.Parse(Text(Post("/api/report/company/company?draw=1", companyFilter)))["data"])["number_of_users"]);
            var person = Assert.Single(JObject.Parse(Text(Post("/api/report/company_details/company_details?draw=1", companyFilter)))["data"]);
            Assert.Equal(edited, (long)person["user_id"]);
            Assert.Equal("Caio Depois", (string)person["user_name"]);
        }

        [Fact]
        public void AreaReport_WithVehicleRulePresent_ListsUserAllowedInArea()
        {
            long area = DAL.Save(new Areas { name = "Almoxarifado" }, 1);
            long u = NewUser("Alice Almoxarife");
            DAL.Save(new AccessRules { name = "Almoxarifado", idType = 1, users = new[] { u }, areas = new[] { area }, schedules = new long[] { 1 } }, 1);
            long parking = DAL.Save(new Parkings { name = "Pátio", parkingSpotsQty = 1 }, 1);
            long company = DAL.Save(new Groups { name = "Transportes Pátio", idType = 2 }, 1);
            // A vehicle rule with a group and a parking, but no users or areas, exists alongside
            // the area rule; the area report must still list the allowed user.
            DAL.Save(new AccessRules { name = "Pátio", idType = 2, groups = new[] { company }, schedules = new long[] { 1 }, parkings = new[] { parking }, devices = new long[0] }, 1);

            var list = JObject.Parse(Text(Post("/api/report/areas/user_per_area?draw=1", "{\"areas\":[" + area + "],\"users\":[" + u + "]}")));
            Assert.Equal("Alice Almoxarife", (string)Assert.Single(list["data"])["name"]);
        }

        [Fact]
        public void TimeReport_AttDaysPdf_ShowsDatesAndTotals()
        {
            var day = new DateTime(2024, 9, 4);
            long u = NewUser("Davi Espelho");
            // Duty runs 08:00 to 17:00 with 10-minute late and early limits; check-in is accepted
            // from 07:00 to 10:00 and check-out from 15:00 to 19:00.
            var tt = new TimeTables { name = "Comercial", HcheckInBegin = "07:00", HdutyStart = "08:00", HcheckInEnd = "10:00", HcheckOutBegin = "15:00", HdutyEnd = "17:00", HcheckOutEnd = "19:00", lateLimit = 10, earlyLimit = 10 };
            tt.id = DAL.Save(tt, 0);
            long shift = DAL.Save(new Shifts { name = "Diário", CycleType = CycleTypes.Day, cycles = 1, start = day.AddDays(-7), TimeShiftList = new[] { new TimeShifts(tt, 1) } }, 0);
            DAL.Save(new UserShifts { idUser = u, idShift = shift, startDate = day.AddDays(-7), endDate = day.AddDays(7), noCycleType = 0, cycleType = 1, withCycleType = 1 }, 1);
            // Coming in at 08:20 is 20 minutes past the duty start, beyond the 10-minute limit,
            // and leaving at 17:30 is 30 minutes past its end. The worked figure asserted below,
            // 8:40, equals 08:20 to 17:00.
            Access(u, day.AddHours(8).AddMinutes(20));
            Access(u, day.AddHours(17).AddMinutes(30));
            Access(u, day.AddDays(1).AddHours(7).AddMinutes(50));   // dia seguinte, fora dos períodos pedidos
            // The day is formatted with the configured language's short date pattern for
            // Calculate, which must answer OK before the time reports have data.
            string d = day.ToString("d", new System.Globalization.CultureInfo(Config.Language));
            Assert.Equal("OK", DbFixture.Calculate(u, d, d));

            var pdf = Post($"/api/report/pdf/attdays?initialDate=2024-09-04&finalDate=2024-09-04&idUser={u}", "{}");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            string text = DbFixture.PdfText(pdf.Content.ReadAsByteArrayAsync().Result, "attdays.pdf");
            Assert.Contains("Davi Espelho", text);
            Assert.Contains("08:20", text);
            Assert.Contains("17:30", text);
            Assert.Contains("8:40", text);   // trabalhadas
            Assert.Contains("0:20", text);   // atraso
            Assert.Contains("0:30", text);   // extra
            // data do dia no formato traduzido (DateTimeFormat) e nenhum texto sem tradução (?chave?)
            Assert.Matches(@"04/09/2024|09/04/2024|2024-09-04", text);
            Assert.DoesNotMatch(@"\?\w+\?", text);
            // marcações detalhadas: a coluna Data/Hora traz a hora na mesma linha
            var detailed = Post($"/api/report/pdf/attlogsdetailed?initialDate=2024-09-04&finalDate=2024-09-04&idUser={u}", "{}");
            Assert.Matches(@"(04/09/2024|09/04/2024|2024-09-04) 17:30:00", DbFixture.PdfText(detailed.Content.ReadAsByteArrayAsync().Result, "attlogsdetailed.pdf"));

            var records = JObject.Parse(api.Value.GetStringAsync($"/api/time/dayrecords?draw=1&initialDate=2024-09-04&finalDate=2024-09-04&idUser={u}").Result);
            // The day records list only the two marks of the requested day; the next day's mark is
            // outside the period.
            Assert.Equal(2, records["data"].Count());   // as marcações do dia 04, sem a do dia 05

            // A period a month later has no calculated days, so each of these PDF types answers
            // 400 with the no-records message.
            foreach (string type in new[] { "attdaysperweek", "attdaystotal", "dayrecords" })
            {
                var empty = Post($"/api/report/pdf/{type}?initialDate=2024-10-04&finalDate=2024-10-04&idUser={u}", "{}");
                Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);   // período sem dias apurados
                Assert.Equal("Não há registros na tabela", Text(empty));
            }
        }

        [Fact]
        public void QrCode_CreatedForUser_ReadsBackFromItsImage()
        {
            long u = NewUser("Quitéria QR");
            // The reply is a JSON value; ToString yields the bare digits of the new number.
            string number = JToken.Parse(Text(Post("/api/qrcode/createUserQRCode", u.ToString()))).ToString();
            Assert.Matches(@"^\d+$", number);
            // After the number is saved as the user's card of type 2, getQRCodeNumber must return
            // that same number.
            DAL.Save(new Cards { idUser = u, number = long.Parse(number), type = 2 }, 1);
            Assert.Equal(number, Text(Post("/api/qrcode/getQRCodeNumber", u.ToString())));

            // The image arrives as base64; decoding the bitmap with ZXing must give back the same
            // number.
            string image = JToken.Parse(api.Value.GetStringAsync("/api/qrcode/getQRCode/" + number).Result).ToString();
            using (var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(image))))
                Assert.Equal(number, new ZXing.BarcodeReader().Decode(bitmap)?.Text);
        }

        [Fact]
        public void Email_AccessAtDevice_WithRule_ReachesSmtpServer()
        {
            using (var smtp = new SmtpSink())
            {
                ConfigNamesValues.Set(NameValues.SmtpServer, "127.0.0.1", 0);
                ConfigNamesValues.Set(NameValues.SmtpPort, smtp.Port, 0);
                ConfigNamesValues.Set(NameValues.SmtpFromEmail, "portaria@example.com", 0);
                // LoadConfiguration rereads the SMTP settings written just above, so the sender
                // targets the sink's port.
                Config.LoadConfiguration();
                DAL.Save(new EmailRules { name = "Acessos", ruleType = 0, sendAllowed = true, emailsToSend = "seguranca@example.com", title = "Acesso na portaria", body = "Entrada liberada", signature = "Segurança" }, 1);

                long id = DAL.Save(new BrileDex.iDSecure.Access.Devices { name = "Portaria E-mail", host = "127.0.0.1", port = 8901, user = "admin", password = "admin", model = (int)Dev.DeviceModels.iDAccess, serial = "8901", versao = "5.0.0" }, 1);
                var device = DAL.LoadBy<BrileDex.iDSecure.Access.NewSync.Devices>("id", id);
                // The sync object is completed and given a fresh state before a full sync, which
                // must succeed before the device log is added and fetched.
                device.LoadComplete(0);
                device.state = new DeviceState();
                Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageFullSync(device).Run().Status);
                // Adds one log to the device, with id 1, event 7 and the current time in Unix
                // form; GetLogs then brings it into the database.
                new Dev.Device("127.0.0.1", "admin", "admin", false, 8901).Add(new Dev.Access_Logs { id = 1, time = DateTime.Now.ToUnix(), Event = 7, user_id = 0, portal_id = 1, log_type_id = -1 });
                Assert.Equal(DeviceMessageStatus.OK, new DeviceMessageGetLogs(device).Run().Status);

                EmailProcessor.ProcessEmails(null);
                // The sink's next received message must exist and carry the rule's recipient and
                // title.
                string message = smtp.Next();
                Assert.NotNull(message);
                Assert.Contains("seguranca@example.com", message);
                Assert.Contains("Acesso na portaria", message);
                DbFixture.ReleaseDevice(id);
            }
        }
    }
}

/*
 * Runs the real server as a child process in a fresh working folder and drives it only over HTTP.
 * ServerProcess copies the test output folder and its www folder into a temporary directory,
 * writes a config.xml with a free port, starts the server and waits until an /api route answers.
 * It then records a login attempt, the license sign-up and an admin token, in that order, so a
 * test can check that the first login was refused. ServerStartTests gets one ServerProcess through
 * IClassFixture, so all its facts share the same process, database and admin token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>
    /// O programa como o usuário o inicia: iDSecure.exe copiado para uma pasta temporária com um config.xml numa porta
    /// livre e executado por "mono iDSecure.exe" (banco SQLite novo); o cadastro da licença e o login são feitos por HTTP.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own random folder, so the database the server creates there starts
        /// empty and separate runs never share data.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "idsecure-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// Kept as the raw response because this login is expected to fail, and Send, unlike Call,
        /// does not assert a 200 status.
        /// </summary>
        public readonly HttpResponseMessage LoginBeforeSignUp;
        public readonly string SignUp;
        public string Token { get; private set; }
        /// <summary>
        /// One client serves every request, and the 120-second timeout applies to each request sent
        /// through Send.
        /// </summary>
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Holds the current child process. It is null until Start runs, which is why Stop checks
        /// for null.
        /// </summary>
        Process process;

        public ServerProcess()
        {
            // The server binaries sit next to the test assembly, so the folder holding this
            // assembly is the source of the copy.
            string bin = Path.GetDirectoryName(typeof(ServerProcess).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(Dir, "www"));
            // Only the files directly in that folder and in its www subfolder are copied. Replace
            // maps each source path onto the same relative path under Dir, e.g. bin/www/index.html
            // becomes Dir/www/index.html.
            foreach (string file in Directory.GetFiles(bin).Concat(Directory.GetFiles(Path.Combine(bin, "www"))))
                File.Copy(file, file.Replace(bin, Dir));
            Url = "http://127.0.0.1:" + DbFixture.FreePort();
            // The port is read back from Url, so the config file and the client address always
            // agree.
            File.WriteAllText(Path.Combine(Dir, "config.xml"), "<Config><Port value=\"" + new Uri(Url).Port + "\" /></Config>");
            try
            {
                Start();
                // With a null token no Authorization header is added, so this login runs before
                // any license exists.
                LoginBeforeSignUp = Send(HttpMethod.Post, "/api/login/", "{\"username\":\"admin\",\"password\":\"admin\"}", null);
                // Signing up the license is what lets the admin login on the next line succeed, as
                // the first fact asserts.
                SignUp = Call(HttpMethod.Post, "/api/license/signUp", "{\"name\":\"Ana\",\"email\":\"ana@example.com\",\"company\":\"ACME\",\"CNPJ\":\"\",\"supplier\":\"\"}", null);
                Token = Login("admin", "admin");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>Encerra o processo e o inicia de novo na mesma pasta (mesmo banco)</summary>
        public void Restart()
        {
            // Stop waits for the old process to exit before Start launches a new one, so the two
            // never run at once over the same folder and port.
            Stop();
            Start();
            // A token is obtained from the new process instead of reusing the one issued before
            // the restart.
            Token = Login("admin", "admin");
        }

        void Start()
        {
            // The server runs under mono with Dir as its working directory, so it reads the
            // config.xml written there.
            var info = new ProcessStartInfo("mono", "iDSecure.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            // Both redirected streams are read into empty handlers, which drains the child's
            // output so a full pipe cannot block it.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // /ping.txt responde assim que o conteúdo estático sobe; as rotas /api, depois do banco
            for (DateTime limit = DateTime.Now.AddMinutes(4); DateTime.Now < limit && !process.HasExited; Thread.Sleep(1000))
            {
                // Polling an /api route waits for the database as well as the static content.
                // While nothing listens, .Result throws an AggregateException, which is ignored.
                // The loop retries once a second for up to four minutes, or until the process
                // exits.
                try { if (Send(HttpMethod.Get, "/api/help/getVersion", null, null).IsSuccessStatusCode) return; }
                catch (AggregateException) { }
            }
            // The message carries the exit code when the process died, or "-" when it was still
            // running at the deadline.
            throw new Exception("O servidor não iniciou (saída " + (process.HasExited ? process.ExitCode.ToString() : "-") + ")");
        }

        void Stop()
        {
            // Dispose can run after a constructor failure in which Start never assigned a process.
            if (process == null) return;
            // Kill runs only while the process is still running. WaitForExit then blocks until the
            // process is gone in both cases.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// Posts the credentials and returns the accessToken field of the JSON answer. Call fails
        /// the test if the login is not answered with 200.
        /// </summary>
        public string Login(string user, string password) =>
            (string)JObject.Parse(Call(HttpMethod.Post, "/api/login/", "{\"username\":\"" + user + "\",\"password\":\"" + password + "\"}", null))["accessToken"];

        /// <summary>Chamada HTTP com corpo JSON; token "" usa o do administrador, null não envia nenhum</summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string json = null, string token = "")
        {
            var request = new HttpRequestMessage(method, Url + path);
            request.Headers.ConnectionClose = true;   // uma conexão por pedido (o HttpListener do Mono fecha a ociosa após 15 s)
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Picks the token: "" sends the admin Token stored on this fixture, null sends no
            // header, and any other string is sent as given, e.g. a token returned by Login for
            // another operator.
            if (token != null) request.Headers.Add("Authorization", "Bearer " + (token == "" ? Token : token));
            // Blocks on the task, so network failures surface wrapped in an AggregateException.
            return http.SendAsync(request).Result;
        }

        public string Call(HttpMethod method, string path, string json = null, string token = "")
        {
            var response = Send(method, path, json, token);
            // Any status other than 200 fails the calling test here, before the body is read.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Lista do serviço filtrada por texto (ListResult.Search)</summary>
        public JArray List(string service, string search) =>
            (JArray)JObject.Parse(Call(HttpMethod.Get, service + "/?draw=1&start=0&length=50&search%5Bvalue%5D=" + Uri.EscapeDataString(search)))["data"];

        public void Dispose()
        {
            Stop();
            // A folder still locked after the process stopped is left behind instead of failing
            // the tests.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// All facts here share one server through the class fixture. Rows created by one fact stay
    /// visible to the others, and SecondStart restarts the process under all of them.
    /// </summary>
    public class ServerStartTests : IClassFixture<ServerProcess>
    {
        readonly ServerProcess server;

        public ServerStartTests(ServerProcess server) { this.server = server; }

        [Fact]
        public void Start_AnswersPing_LoginOnlyAfterSignUp_TokenRequired()
        {
            // /ping.txt is static content and is requested without a token.
            Assert.StartsWith("OK", server.Call(HttpMethod.Get, "/ping.txt", null, null));
            // The login recorded before sign-up was refused with 400 and carried no access token.
            Assert.Equal(HttpStatusCode.BadRequest, server.LoginBeforeSignUp.StatusCode);
            Assert.Null((string)JObject.Parse(server.LoginBeforeSignUp.Content.ReadAsStringAsync().Result)["accessToken"]);
            Assert.Equal("true", server.SignUp);
            Assert.False(string.IsNullOrEmpty(server.Token));
            // With the admin token, the operator listing includes the admin user. The same request
            // without a token gets 401.
            Assert.Contains("\"user\":\"admin\"", server.Call(HttpMethod.Get, "/api/operator/?draw=1&start=0&length=10"));
            Assert.Equal(HttpStatusCode.Unauthorized, server.Send(HttpMethod.Get, "/api/operator/?draw=1&start=0&length=10", null, null).StatusCode);
        }

        [Fact]
        public void SecondStart_KeepsTheData_OperatorInsertListDelete()
        {
            // The operator is created before the restart and must still be listed afterwards,
            // which shows the data lives in the working folder's database.
            server.Call(HttpMethod.Post, "/api/operator/", "{\"name\":\"Dora\",\"user\":\"dora\",\"newPassword\":\"senha123\",\"idType\":2}");
            server.Restart();
            var dora = server.List("/api/operator", "dora").Single();
            // Searching pay codes with an empty text must return six rows after the restart.
            Assert.Equal(6, server.List("/api/paycodes", "").Count);
            Assert.False(string.IsNullOrEmpty(server.Login("dora", "senha123")));
            // Deleting by the id read from the listing, then searching again, confirms the
            // removal.
            server.Call(HttpMethod.Delete, "/api/operator/" + dora["id"]);
            Assert.Empty(server.List("/api/operator", "dora"));
        }

        [Fact]
        public void RestrictedOperatorProfile_HavePermission_AndChangeLogListing()
        {
            // o módulo de visitantes (100, só inclusão) antes do de pessoas não tira a consulta de pessoas
            server.Call(HttpMethod.Post, "/api/operatorTypes/", "{\"name\":\"Portaria\",\"modules\":[{\"idModule\":100,\"idPermission\":4},{\"idModule\":1,\"idPermission\":2}]}");
            // The new profile's id is read back from the listing so it can be assigned to the
            // operator.
            var type = server.List("/api/operatorTypes", "Portaria").Single();
            server.Call(HttpMethod.Post, "/api/operator/", "{\"name\":\"Caio\",\"user\":\"caio\",\"newPassword\":\"senha123\",\"idType\":" + type["id"] + "}");
            string token = server.Login("caio", "senha123");
            // The restricted operator's own token is used, so these answers reflect the profile:
            // query on users is allowed, while edit on users and query on config are refused.
            Assert.Equal("true", server.Call(HttpMethod.Get, "/api/util/havePermission/users/query", null, token));
            Assert.Equal("false", server.Call(HttpMethod.Get, "/api/util/havePermission/users/edit", null, token));
            Assert.Equal("false", server.Call(HttpMethod.Get, "/api/util/havePermission/config/query", null, token));
            var changes = server.List("/api/changeLogs", "Portaria");
            // The search text can match entries from several tables, so the entry is picked by
            // table and by operator name before it is loaded by its id_Log.
            var change = changes.First(c => (string)c["Tabela"] == "OperatorTypes" && (string)c["operatorName"] == "Administrador");
            Assert.Equal("OperatorTypes", (string)JObject.Parse(server.Call(HttpMethod.Get, "/api/changeLogs/" + change["id_Log"]))["Tabela"]);
        }

        [Fact]
        public void StaticImage_IsServedAsPng()
        {
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
            // The file is written into the images folder under Dir as logo-1_0.png and requested
            // through the /image/LOGO/1.png route without a token. The bytes must come back
            // unchanged with an image/png type.
            File.WriteAllBytes(Path.Combine(server.Dir, "images", "logo-1_0.png"), png);
            var response = server.Send(HttpMethod.Get, "/image/LOGO/1.png", null, null);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(png, response.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void Help_ReportsVersion487()
        {
            Assert.Equal("\"4.8.7\"", server.Call(HttpMethod.Get, "/api/help/getVersion"));
        }

        [Fact]
        public void ToolTestEmail_ReachesTheSmtpServer()
        {
            // SmtpSink supplies the local port passed to the server and, through Next, the text it
            // received. It is disposed when the fact ends.
            using (var smtp = new SmtpSink())
            {
                string result = server.Call(HttpMethod.Post, "/api/tool/testEmail", "{\"smtpServer\":\"127.0.0.1\",\"smtpPort\":" + smtp.Port
                    + ",\"smtpUser\":\"\",\"smtpPassword\":\"\",\"smtpEnableSsl\":false,\"smtpFromEmail\":\"idsecure@example.com\",\"smtpFromName\":\"iDSecure\",\"emailsToSend\":\"ana@example.com\"}");
                // The tool answers with a success flag, and the message received must carry the
                // recipient header.
                Assert.True((bool)JObject.Parse(result)["success"]);
                Assert.Contains("To: ana@example.com", smtp.Next());
            }
        }

        [Fact]
        public void ConfigurationAccessAndTimeTables_ThroughTheirCrudRoutes_AndTimeListing()
        {
            // Each service goes through the same create, find, rename and delete cycle.
            foreach (var (service, json) in new[] {
                ("/api/identificationRules", "{\"name\":\"Regra 1:1\"}"),
                ("/api/areas", "{\"name\":\"Portão\"}"),
                ("/api/holidays", "{\"name\":\"Natal\",\"date\":\"\\/Date(1798156800000)\\/\",\"days\":1}") })
            {
                // The name is read back out of the JSON, so the same text drives both the search
                // and the rename.
                string name = (string)JObject.Parse(json)["name"];
                server.Call(HttpMethod.Post, service + "/", json);
                string id = (string)server.List(service, name).Single()["id"];
                // The update reuses the create JSON with the id inserted first and every
                // occurrence of the name suffixed, e.g. {"name":"Portão"} with id 5 becomes
                // {"id":5,"name":"Portão 2"}.
                server.Call(HttpMethod.Put, service + "/", json.Replace("{", "{\"id\":" + id + ",").Replace(name, name + " 2"));
                Assert.Single(server.List(service, name + " 2"));
                server.Call(HttpMethod.Delete, service + "/" + id);
                // A search by the original name would also match the renamed row, so an empty
                // result shows the row is really gone.
                Assert.Empty(server.List(service, name));
            }
            var days = JObject.Parse(server.Call(HttpMethod.Get, "/api/time/attdays?draw=1&start=0&length=10"));
            // The listing echoes draw back and, in this fresh database, has no calculated days.
            Assert.Equal(1, (int)days["draw"]);
            Assert.Empty((JArray)days["data"]);
        }

        [Fact]
        public void Printer_SavedBackAsLoaded_KeepsItsIdAndTheChange()
        {
            // The create answer carries the new Id, which the later reads use.
            string id = (string)JObject.Parse(server.Call(HttpMethod.Post, "/api/printers/", "{\"name\":\"Recepção\",\"host\":\"127.0.0.1\",\"port\":\"9100\"}"))["Id"];
            var printer = JObject.Parse(server.Call(HttpMethod.Get, "/api/printers/" + id));   // printInfo: a própria impressora
            printer["name"] = "Recepção 2";
            // The whole object, as loaded, is sent back with only the name changed. The read after
            // it must return the new name under the same id.
            server.Call(HttpMethod.Put, "/api/printers/", printer.ToString());
            Assert.Equal("Recepção 2", (string)JObject.Parse(server.Call(HttpMethod.Get, "/api/printers/" + id))["name"]);
        }

        [Fact]
        public void DayOffAllocation_FoundBySearch()
        {
            // The new user's Id is used by the allocation below.
            string user = (string)JObject.Parse(server.Call(HttpMethod.Post, "/api/users/", "{\"name\":\"Olga Folga\"}"))["Id"];
            // This allocation uses idShift 0 with noCycleType 1, and its dates are sent as
            // day/month/year strings.
            server.Call(HttpMethod.Post, "/api/usershifts/", "{\"idUser\":" + user + ",\"idShift\":0,\"noCycleType\":1,\"withCycleType\":0,\"jsonStartDate\":\"01/12/2026\",\"jsonEndDate\":\"31/12/2026\"}");
            // The search text is lower case while the stored name is capitalized, so the listing
            // must match regardless of case and find exactly one allocation.
            Assert.Equal("Olga Folga", (string)server.List("/api/usershifts", "folga").Single()["userName"]);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>
    /// Um banco SQLite novo, criado como Program.ConnectDatabaseAndCheck cria, e a licença mínima do cadastro
    /// (WebLicense.SignUp) em vigor, como no servidor: usuários e equipamentos a verificam.
    /// </summary>
    public class DbFixture
    {
        /// <summary>
        /// A new directory per run, so no database or license file from an earlier run is reused.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "idsecure-tests-" + Guid.NewGuid().ToString("N"));
        static readonly object sync = new object();
        static bool ready;

        public DbFixture() { Ensure(); }

        // O projeto de testes é um executável só para dar um executável de entrada (Assembly.GetEntryAssembly,
        // que a licença usa) aos domínios que o executam; o domínio do host de testes não tem.
        static void Main() { }

        public static AppDomain NewEntryDomain(string name)
        {
            string exe = typeof(DbFixture).Assembly.Location;
            var domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = typeof(License).Assembly.Location + ".config" });
            domain.ExecuteAssembly(exe);
            return domain;
        }

        public static void Ensure()
        {
            // The first call does the whole setup under the lock. Later calls return at once.
            lock (sync)
            {
                if (ready) return;
                Directory.CreateDirectory(Dir);
                // The connection is configured first, then the core tables, then the access and
                // time module tables.
                DAL.GenerateProviderConnection("sqlite", Path.Combine(Dir, "test.sqlite"), null, null, null, null, null, null, out string pv, out string cn);
                DAL.Configure(cn, pv);
                DAL.CheckTables();
                ModuleAccess.CheckDB();
                ModuleTime.CheckDB();
                // Sign-up runs in a domain that has an entry assembly. Inputs and the result cross
                // domains through SetData and GetData.
                var domain = NewEntryDomain("cadastro");
                // The sign-up domain is unloaded whether or not sign-up succeeds.
                try
                {
                    domain.SetData("path", Path.Combine(Dir, "license.json"));
                    domain.SetData("cn", cn);
                    domain.DoCallBack(SignUp);
                    Assert.True((bool)domain.GetData("ok"));
                }
                finally { AppDomain.Unload(domain); }
                // This domain points at the license file only after sign-up has written it.
                License.Path = Path.Combine(Dir, "license.json");
                ready = true;
            }
        }

        /// <summary>
        /// A licença mínima admite 5 equipamentos: um teste que cadastra o seu o exclui no fim, com os seus acessos
        /// (o SQLite reaproveita o maior id, e um equipamento novo herdaria os acessos do excluído).
        /// </summary>
        public static void ReleaseDevice(long id)
        {
            // The device's logs are deleted first, so a device created later with the same id
            // starts with none.
            DAL.ExecuteNonQuery("DELETE FROM Logs WHERE idDevice=" + id);
            DAL.Delete<BrileDex.iDSecure.db.Devices>(id, 1);
        }

        /// <summary>Uma porta livre em 127.0.0.1 para um serviço do teste.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again for the service to
            // bind.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        /// <summary>Os serviços num WebServiceHost em 127.0.0.1, numa porta livre, como LocalWebServer.StartEndPont os hospeda; devolve http://127.0.0.1:PORTA.</summary>
        public static string Host(params MyPoint[] points)
        {
            string url = "http://127.0.0.1:" + FreePort();
            foreach (var point in points)
                point.Start(url, new WebHttpBinding(), null);
            return url;
        }

        /// <summary>
        /// The admin logs in once, and every client reuses that token.
        /// </summary>
        static readonly Lazy<string> token = new Lazy<string>(() => new ServerJWT().Login(new LoginRequest { username = "admin", password = "admin" }).accessToken);

        /// <summary>O token do login do administrador (admin/admin).</summary>
        public static string Token => token.Value;

        /// <summary>
        /// The time service is hosted once, on the first Calculate.
        /// </summary>
        static readonly Lazy<string> time = new Lazy<string>(() => Host(new MyPoint("/api/time", typeof(ITimeServices), typeof(TimeServices))));

        /// <summary>A apuração como a tela a pede: POST /api/time/calculate com o token do administrador (ou sem o cabeçalho Authorization); devolve a resposta.</summary>
        public static string Calculate(long idUser, string initialDate, string finalDate, bool withToken = true)
        {
            using (var web = Client())
            {
                // Drops the Authorization header that Client always adds.
                if (!withToken)
                    web.Headers.Remove("Authorization");
                // The response body is a JSON string, so it is deserialized to plain text.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(web.UploadString(time.Value + "/api/time/calculate", Newtonsoft.Json.JsonConvert.SerializeObject(new CalcParameters { idUser = idUser, initialDate = initialDate, finalDate = finalDate })));
            }
        }

        /// <summary>Cliente com o token do administrador e o tipo do corpo (null: sem Content-Type).</summary>
        public static WebClient Client(string contentType = "application/json")
        {
            var web = new NewConnection { Encoding = Encoding.UTF8 };
            web.Headers["Authorization"] = "Bearer " + Token;
            if (contentType != null)
                web.Headers["Content-Type"] = contentType;
            return web;
        }

        // Uma conexão por pedido: o HttpListener do Mono fecha a conexão ociosa após 15 s, e o pedido que a reusa nesse instante recebe ReceiveFailure
        internal class NewConnection : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = (HttpWebRequest)base.GetWebRequest(address);
                request.KeepAlive = false;
                return request;
            }
        }

        /// <summary>O texto do PDF (pdftotext -layout), gravado em Dir com o nome dado.</summary>
        public static string PdfText(byte[] pdf, string name)
        {
            string file = Path.Combine(Dir, name);
            File.WriteAllBytes(file, pdf);
            // Needs pdftotext on the PATH. "-" sends the text to stdout, which is read to the end
            // before WaitForExit so a full pipe cannot block the process.
            var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout \"{file}\" -") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var p = System.Diagnostics.Process.Start(psi)) { string text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); return text; }
        }

        static void SignUp()
        {
            License.Path = (string)AppDomain.CurrentDomain.GetData("path");
            DAL.Configure((string)AppDomain.CurrentDomain.GetData("cn"), "System.Data.SQLite");
            // Ensure reads "ok" after the callback returns.
            AppDomain.CurrentDomain.SetData("ok", new WebLicense().SignUp(new SignUpUserData { name = "Ana", email = "ana@example.com", company = "ACME", CNPJ = "", supplier = "" }));
        }
    }

    /// <summary>
    /// Every class in the "db" collection shares this one fixture, and xUnit does not run them in
    /// parallel.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }
}

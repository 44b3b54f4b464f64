/*
 * Tests the time and attendance module against the database shared by the "db" collection, mostly
 * by calling DAL and the module's classes directly. Each test saves rows with DAL.Save, runs a
 * calculation or task, then reads the results back with DAL.List or over HTTP. ITimeLists and
 * TimeLists host two listings in a self-hosted WCF endpoint so their paging answers can be read as
 * JSON. The REP log import and the MariaDB run each execute in a new AppDomain, because DAL is
 * static. Failures there are stored as text under "error", and the outer test asserts that entry
 * is null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using BrileDex.Core.Task;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using Xunit;
using Devices = BrileDex.iDSecure.db.Devices;
using Groups = BrileDex.iDSecure.db.Groups;
using Users = BrileDex.iDSecure.db.Users;

namespace iDSecure.Tests
{
    /// <summary>
    /// WCF contract with two GET routes that answer JSON. Only the listing test below hosts it.
    /// </summary>
    [ServiceContract]
    public interface ITimeLists
    {
        [OperationContract, WebGet(UriTemplate = "logchanges", ResponseFormat = WebMessageFormat.Json)]
        ListResult<LogChangesList> LogChanges();

        [OperationContract, WebGet(UriTemplate = "attdaysexceptions", ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttDaysExceptions> DayExceptions();
    }

    // As listagens como DALWebAPI2<LogChanges, LogChangesList> e DALWebAPI<AttDaysExceptions> as respondem
    public class TimeLists : ITimeLists
    {
        /// <summary>
        /// Both methods return ListResult.Search for their row type. The listing test relies on
        /// Search taking the paging values and the idUser and date filters from the request's query
        /// string.
        /// </summary>
        public ListResult<LogChangesList> LogChanges() => ListResult<LogChangesList>.Search(1);
        public ListResult<AttDaysExceptions> DayExceptions() => ListResult<AttDaysExceptions>.Search(1);
    }

    /// <summary>Ponto (004): alocação e exceção de grupo na apuração, listagens, backup diário, REP e MariaDB.</summary>
    [Collection("db")]
    public class TimeModuleTests
    {
        /// <summary>
        /// Every date in these tests is built from this fixed day, so calculations and expected
        /// values do not depend on when the tests run.
        /// </summary>
        static readonly DateTime day = new DateTime(2024, 9, 3);

        // Período de 02/09 a 06/09; alocação só de 03/09 a 04/09; no dia 03 o usuário chega às 09:00 (turno às 08:00)
        // e o grupo dele tem uma exceção das 08:00 às 09:00 e um atestado no dia 04 inteiro
        static void CalculateWithGroupException(string name)
        {
            // The group and the user are created first: the user refers to the group, and the
            // exceptions below are attached to the group, not to the user.
            long g = DAL.Save(new Groups { name = "Grupo " + name }, 1);
            long u = DAL.Save(new Users { name = name, groups = new[] { g } }, 1);
            var tt = new TimeTables { name = "Comercial " + name, HcheckInBegin = "07:00", HdutyStart = "08:00", HcheckInEnd = "10:00", HcheckOutBegin = "15:00", HdutyEnd = "17:00", HcheckOutEnd = "19:00", lateLimit = 10, earlyLimit = 10 };
            tt.id = DAL.Save(tt, 0);
            long idShift = DAL.Save(new Shifts { name = "Diário " + name, CycleType = CycleTypes.Day, cycles = 1, start = day.AddDays(-7), TimeShiftList = new[] { new TimeShifts(tt, 1) } }, 0);
            // The allocation covers only the day and the next one, while the calculation below
            // spans from the day before to three days after.
            DAL.Save(new UserShifts { idUser = u, idShift = idShift, startDate = day, endDate = day.AddDays(1), noCycleType = 0, cycleType = 1, withCycleType = 1 }, 1);
            // The first exception covers 08:00 to 09:00 on the day. The second spans all of the
            // next day, ending one second before midnight.
            long idException = DAL.Save(new Exceptions { idGroup = g, startTime = day.AddHours(8), endTime = day.AddHours(9), reason = "Consulta médica" }, 0);
            long idFullDay = DAL.Save(new Exceptions { idGroup = g, startTime = day.AddDays(1), endTime = day.AddDays(2).AddSeconds(-1), reason = "Atestado" }, 0);
            // Two punches, at 09:00 and 17:00 on the day, both with event 7.
            foreach (var t in new[] { day.AddHours(9), day.AddHours(17) })
                DAL.Save(new Logs { idUser = u, time = t, @event = 7, timeInicioAutorizacao = t }, 0);

            var culture = new System.Globalization.CultureInfo(Config.Language);
            // Calculate takes dates as short-date text in the configured language, so they are
            // formatted with that culture.
            Assert.Equal("OK", DbFixture.Calculate(u, day.AddDays(-1).ToString("d", culture), day.AddDays(3).ToString("d", culture)));
            var att = DAL.List<AttDays>("idUser=@value1", "date", 0, 0, u);
            // The period holds five days, but only the two allocated ones produce rows, ordered by
            // date.
            Assert.Equal(new[] { day, day.AddDays(1) }, att.Select(a => a.date).ToArray());
            Assert.Equal(day.AddHours(17), att[0].dt1End);
            Assert.Equal(0, att[0].lateSeconds);          // a exceção do grupo abona a hora da entrada
            Assert.Equal(3600, att[0].exceptionSeconds);
            // Worked example: punches at 09:00 and 17:00 give 8 hours worked, while the one-hour
            // exception covers 08:00 to 09:00.
            Assert.Equal(8 * 3600, att[0].attTimeSeconds);
            Assert.Equal(9 * 3600, att[1].exceptionSeconds);  // o dia 04 todo no atestado, uma linha por dia
            // Each day row links to exactly one exception record: the one-hour exception on the
            // day, and the full-day one on the next.
            Assert.Equal(new[] { idException, idFullDay }, att.Select(a => DAL.List<AttDaysExceptions>("idAttDays=@value1", null, 0, 0, a.id).Single().idException));
        }

        [Fact]
        public void Calculate_AssignmentStartingInsidePeriod_AppliesGroupException()
        {
            CalculateWithGroupException("Rita Alocada");
        }

        // Atestado do usuário de 01/09 a 06/09 e apuração só do dia 03, sem marcações: o dia é de exceção, não de ausência
        [Fact]
        public void Calculate_LeaveSpanningWholePeriod_CountsAsException()
        {
            long u = DAL.Save(new Users { name = "Lia Atestado" }, 1);
            var tt = new TimeTables { name = "Comercial Lia", HcheckInBegin = "07:00", HdutyStart = "08:00", HcheckInEnd = "10:00", HcheckOutBegin = "15:00", HdutyEnd = "17:00", HcheckOutEnd = "19:00", lateLimit = 10, earlyLimit = 10 };
            tt.id = DAL.Save(tt, 0);
            long idShift = DAL.Save(new Shifts { name = "Diário Lia", CycleType = CycleTypes.Day, cycles = 1, start = day.AddDays(-7), TimeShiftList = new[] { new TimeShifts(tt, 1) } }, 0);
            DAL.Save(new UserShifts { idUser = u, idShift = idShift, startDate = day.AddDays(-7), endDate = day.AddDays(7), noCycleType = 0, cycleType = 1, withCycleType = 1 }, 1);
            // The user's own leave starts two days before and ends three days after the day, so it
            // spans the whole one-day calculation.
            long idLeave = DAL.Save(new Exceptions { idUser = u, startTime = day.AddDays(-2), endTime = day.AddDays(3), reason = "Atestado" }, 0);

            string d = day.ToString("d", new System.Globalization.CultureInfo(Config.Language));
            Assert.Equal("OK", DbFixture.Calculate(u, d, d));
            var att = DAL.List<AttDays>("idUser=@value1", null, 0, 0, u).Single();
            // With no punches, the nine duty hours from 08:00 to 17:00 count as exception time and
            // none as absence.
            Assert.Equal(9 * 3600, att.exceptionSeconds);
            Assert.Equal(0, att.absentSeconds);
            Assert.Equal(idLeave, DAL.List<AttDaysExceptions>("idAttDays=@value1", null, 0, 0, att.id).Single().idException);
        }

        // Folga (noCycleType) numa alocação cujo ciclo não existe, como idShift 0 num banco sem ciclos: só os dias, sem horários
        [Fact]
        public void Calculate_DayOffAllocationWithoutShift_MakesTheDays()
        {
            long u = DAL.Save(new Users { name = "Olga Folga" }, 1);
            // idShift -1 names a cycle that does not exist. With noCycleType 1, the calculation
            // must still create one row per allocated day.
            DAL.Save(new UserShifts { idUser = u, idShift = -1, startDate = day, endDate = day.AddDays(1), noCycleType = 1, cycleType = 2, withCycleType = 0 }, 1);
            var culture = new System.Globalization.CultureInfo(Config.Language);
            Assert.Equal("OK", DbFixture.Calculate(u, day.ToString("d", culture), day.AddDays(1).ToString("d", culture)));
            Assert.Equal(new[] { day, day.AddDays(1) }, DAL.List<AttDays>("idUser=@value1", "date", 0, 0, u).Select(a => a.date).ToArray());
        }

        [Fact]
        public void Listings_ManualPunchChangesAndDayExceptions_AnswerRows()
        {
            long u = DAL.Save(new Users { name = "Bruno Listagem" }, 1);
            // A manual punch change for the new user, which the listing below must include by user
            // name.
            DAL.Save(new LogChanges { idUser = u, time = day.AddHours(12), type = "1", reason = "Esqueceu de marcar" }, 0);
            long idAttDays = DAL.Save(new AttDays { idUser = u, date = day, dtCreation = DateTime.Now }, 0);
            // The day exception points at the day row created above, which belongs to the user on
            // the fixed day.
            long idDayException = DAL.Save(new AttDaysExceptions { idAttDays = idAttDays, idException = 7, dtCreation = DateTime.Now }, 0);

            int port = DbFixture.FreePort();
            // Self-hosts the two listings on a free local port under /api/timelists. The finally
            // block runs End even when an assertion fails.
            var host = new MyPoint("/api/timelists", typeof(ITimeLists), typeof(TimeLists));
            host.Start($"http://127.0.0.1:{port}", new WebHttpBinding(), null);
            try
            {
                using (var web = new WebClient())
                {
                    var changes = JObject.Parse(web.DownloadString($"http://127.0.0.1:{port}/api/timelists/logchanges?draw=1&start=0&length=100"));
                    Assert.Contains(changes["data"], d => (string)d["userName"] == "Bruno Listagem");
                    // The shared database can hold changes from other tests, so the filtered total
                    // is compared with a count under the same condition rather than with 1.
                    Assert.Equal(DAL.Count<LogChanges>("isModify=0 AND isDeleted=0 AND idLog=0"), (int)changes["recordsFiltered"]);

                    // Filtering by the user and by a month holding the day must return exactly the
                    // one day exception.
                    var exceptions = JObject.Parse(web.DownloadString($"http://127.0.0.1:{port}/api/timelists/attdaysexceptions?draw=1&start=0&length=100&idUser={u}&initialDate=2024-09-01&finalDate=2024-09-30"));
                    Assert.Equal(idDayException, (long)exceptions["data"].Single()["id"]);
                    Assert.Equal(1, (int)exceptions["recordsFiltered"]);
                }
            }
            finally { host.End(); }
        }

        [Fact]
        public void DailyTask_WritesSqliteBackupAndRemovesOldOne()
        {
            string dir = Path.Combine(DbFixture.Dir, "backup");
            Directory.CreateDirectory(dir);
            Backup.Path = dir + Path.DirectorySeparatorChar;
            string old = Path.Combine(dir, "backup-20200101.sqlite.bkp");
            // A stale backup dated thirty days back must be removed, because the lifetime is set
            // to seven days.
            File.WriteAllText(old, "antigo");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
            ConfigNamesValues.Set(NameValues.DailyBackup, 1, 0);
            ConfigNamesValues.Set(NameValues.BackupLifeTime, 7, 0);
            // The backup hour is given in seconds since midnight. Now plus two seconds makes the
            // daily task fire about two seconds after it starts.
            ConfigNamesValues.Set(NameValues.HourDailyBackup, (int)(DateTime.Now - DateTime.Today).TotalSeconds + 2, 0);

            var task = new EventTask { Name = "dailyExecsBackup", wait = new EventWaitHandle(false, EventResetMode.AutoReset) };
            // DailyTask runs on a background thread, which is aborted once the wait below ends.
            var thread = new Thread(() => DailyExecs.DailyTask(task)) { IsBackground = true };
            thread.Start();
            string backup = Path.Combine(dir, $"backup-{DateTime.Today:yyyyMMdd}.sqlite.bkp");
            // Polls every 100 ms for up to ten seconds, until the old file is gone and today's
            // backup exists.
            for (int i = 0; i < 100 && (File.Exists(old) || !File.Exists(backup)); i++)
                Thread.Sleep(100);
            thread.Abort();

            Assert.False(File.Exists(old));
            // The backup is opened as an SQLite database and must contain the admin operator,
            // which shows it is a usable copy of the data.
            var copy = new System.Data.SQLite.SQLiteConnection("Data Source=" + backup + ";Version=3");
            copy.Open();
            using (var cmd = copy.CreateCommand())
            {
                cmd.CommandText = "SELECT count(1) FROM Operators WHERE user='admin'";
                Assert.Equal(1L, Convert.ToInt64(cmd.ExecuteScalar()));
            }
            copy.Close();
        }

        [Fact]
        public void SyncEmployer_SendsEmployerToRep()
        {
            // Employer data is set in configuration before syncing. The document numbers are
            // stored as longs and read back from the REP as unsigned values.
            ConfigNamesValues.Set(NameValues.EmployerName, "ACME Ponto", 0);
            ConfigNamesValues.Set(NameValues.EmployerDocumentType, 1, 0);
            ConfigNamesValues.Set(NameValues.EmployerDocumentNumber, 12345678000195L, 0);
            ConfigNamesValues.Set(NameValues.EmployerAddress, "Rua das Flores, 10", 0);
            ConfigNamesValues.Set(NameValues.EmployerResponsibleCpf, 52998224725L, 0);
            // Registers a REP device on the loopback host at port 32010. The employer data
            // recorded for that host and port is read back below.
            long rep = DAL.Save(new Devices { name = "REP Portaria", host = "127.0.0.1", port = 32010, user = "admin", password = "admin", model = (int)BrileDex.iDAccess.DeviceModels.iDClass }, 1);

            SyncAlloc.SyncEmployer(null);

            var employer = Briledex.RepMemoria.Obter("127.0.0.1", 32010).Empregador;   // host sem https://: a porta do cadastro vale
            Assert.Equal("ACME Ponto", employer?.RazaoSocial);
            Assert.Equal(12345678000195UL, employer.Documento);
            Assert.Equal(52998224725UL, employer.CPF);
            DbFixture.ReleaseDevice(rep);
        }

        [Fact]
        public void RepLogs_iDXReadOnEachRun_PunchesBecomeAttLogs()
        {
            var domain = DbFixture.NewEntryDomain("replogs");   // banco próprio: a tarefa lê todos os equipamentos cadastrados
            try
            {
                // RepLogsTwice runs inside the new domain. Its failure comes back as the "error"
                // string, and the domain is unloaded in finally even when the assertion fails.
                domain.DoCallBack(RepLogsTwice);
                Assert.Null(domain.GetData("error"));
            }
            finally { AppDomain.Unload(domain); }
        }

        // Duas execuções da tarefa "replogs" num REP iDX; a segunda só tem um NSR novo no AFD (marcações em rep-HOST-PORTA.afd)
        static void RepLogsTwice()
        {
            try
            {
                DbFixture.Ensure();
                // AttLogs.Work is private and static, so it is bound to a WaitCallback by
                // reflection and registered as the "timelogs" task with a zero interval.
                var work = (WaitCallback)Delegate.CreateDelegate(typeof(WaitCallback), typeof(AttLogs).GetMethod("Work", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                SyncTask.AddTask("timelogs", TimeSpan.Zero, work, null, null, false, false);   // como ModuleTime.Start, sem o sinal inicial
                long u = DAL.Save(new Users { name = "Marta Relógio", pis = 12345678901 }, 1);
                int port = DbFixture.FreePort();
                long rep = DAL.Save(new Devices { name = "REP iDX", host = "127.0.0.1", port = port, password = "0", model = (int)BrileDex.iDAccess.DeviceModels.iDX }, 1);
                // The AFD file sits in the application base directory, named after the device's
                // host and port.
                string afd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"rep-127.0.0.1-{port}.afd");
                var task = new EventTask { Name = "replogs" };
                // The first run sees one record. The appended record must be the only one imported
                // on the second run.
                File.WriteAllText(afd, "0000000013030920240900012345678901\r\n");
                Logs.GetLogs(task);
                File.AppendAllText(afd, "0000000023030920241700012345678901\r\n");
                Logs.GetLogs(task);
                File.Delete(afd);

                // Device log ids 1 and 2, each present exactly once, show that the second run did
                // not import the first record again.
                Assert.Equal(new long[] { 1, 2 }, DAL.List<Logs>("idDevice=@value1", "idLogDevice", 0, 0, rep).Select(l => l.idLogDevice).ToArray());
                AttLogs[] punches = null;
                // Device logs become attendance punches through the timelogs task, so the test
                // polls every 100 ms for up to fifteen seconds until two punches appear.
                for (int i = 0; i < 150 && (punches == null || punches.Length < 2); i++, Thread.Sleep(100))
                    punches = DAL.Array<AttLogs>("idUser=@value1", "time", 0, 0, u);
                Assert.Equal(new[] { day.AddHours(9), day.AddHours(17) }, punches.Select(p => p.time).ToArray());
            }
            catch (Exception ex)
            {
                // The exception is stored as text so it reaches the outer test through the
                // domain's data.
                AppDomain.CurrentDomain.SetData("error", ex.ToString());
            }
        }

        /// <summary>
        /// Connection settings come from IDSECURE_MYSQL_HOST, PORT, USER, PASSWORD and DATABASE.
        /// </summary>
        static string Env(string name) => Environment.GetEnvironmentVariable("IDSECURE_MYSQL_" + name);

        [Fact]
        public void MariaDb_SchemaCrudCalculationAndKillConnections()
        {
            Assert.False(string.IsNullOrEmpty(Env("HOST")), "IDSECURE_MYSQL_HOST/PORT/USER/PASSWORD/DATABASE não definidos: .ci/run inicia o MariaDB e os define");
            // Collects the names of all tables in the SQLite database, lower-cased and without the
            // sqlite internal ones. They are passed into the new domain as the list the MariaDB
            // schema must contain.
            string[] tables = DAL.Select("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%'").Rows.Cast<System.Data.DataRow>().Select(r => ((string)r[0]).ToLower()).ToArray();
            var domain = DbFixture.NewEntryDomain("mariadb");
            try
            {
                domain.SetData("tables", tables);
                domain.DoCallBack(OnMariaDb);
                Assert.Null(domain.GetData("error"));
            }
            finally { AppDomain.Unload(domain); }
        }

        // Roda num domínio próprio: o DAL, estático, fica no MariaDB sem mexer no SQLite dos outros testes
        static void OnMariaDb()
        {
            try
            {
                // Builds the provider name and connection string for MySQL from the environment. A
                // missing password becomes an empty string.
                Assert.True(DAL.GenerateProviderConnection("mysql", null, Env("HOST"), Env("DATABASE"), Env("USER"), Env("PASSWORD") ?? "", "", Env("PORT"), out string pv, out string cn));
                // From here on, every DAL call in this domain goes to MariaDB.
                DAL.Configure(cn, pv);
                DAL.CheckTables();
                ModuleAccess.CheckDB();
                ModuleTime.CheckDB();
                // The created table names are joined with a ";" after each, so each SQLite table
                // can be looked up as name plus ";" in one string.
                string created = DAL.Select("SELECT table_name FROM information_schema.tables WHERE table_schema=DATABASE()").Rows.Cast<System.Data.DataRow>().Aggregate("", (s, r) => s + ((string)r[0]).ToLower() + ";");
                Assert.Empty(((string[])AppDomain.CurrentDomain.GetData("tables")).Where(t => !created.Contains(t + ";")));

                string dir = Path.Combine(Path.GetTempPath(), "idsecure-mariadb-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                // The license file goes to a freshly created folder, so no license file exists
                // there before the sign-up.
                License.Path = Path.Combine(dir, "license.json");
                Assert.True(new WebLicense().SignUp(new SignUpUserData { name = "Ana", email = "ana@example.com", company = "ACME", CNPJ = "", supplier = "" }));

                // A holiday round trip: save, load and rename, save again and reload, then delete.
                // Load returns null once the holiday is gone.
                long id = DAL.Save(new Holidays { date = new DateTime(2024, 11, 15), name = "Proclamação", days = 1 }, 1);
                var holiday = DAL.Load<Holidays>(id);
                holiday.name = "Proclamação da República";
                DAL.Save(holiday, 1);
                Assert.Equal("Proclamação da República", DAL.Load<Holidays>(id).name);
                Assert.True(DAL.Delete<Holidays>(id, 1));
                Assert.Null(DAL.Load<Holidays>(id));

                // A random suffix keeps the group, user, time table and shift names distinct from
                // any rows already in the database.
                CalculateWithGroupException("Rita MariaDB " + Guid.NewGuid().ToString("N").Substring(0, 6));

                // The day's log file lives in a logs folder under the executable path, or under
                // the base directory when that path is null.
                string log = Path.Combine(Software.ExePath ?? AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                Func<int> done = () => File.Exists(log) ? File.ReadAllLines(log).Count(x => x.Contains("Conexões MySQL ociosas encerradas")) : 0;
                int before = done();
                // KillConnections must write exactly one more matching line to the day's log.
                KillMySQLConnections.KillConnections(null);
                Assert.Equal(before + 1, done());
            }
            catch (Exception ex)
            {
                AppDomain.CurrentDomain.SetData("error", ex.ToString());
            }
        }
    }
}

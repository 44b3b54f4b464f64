/*
 * Time-module tests on the shared "db" collection database: the day calculation through
 * DbFixture.Calculate, which needs an Authorization header; copying granted accesses into punches
 * by the private AttLogs.Work; the automatic export by the private AutoExports.Work; and the
 * monthly PDF report. Helpers create a user, assign an 08:00–17:00 daily schedule and save access
 * logs. UserWithWorkedDay sets up the same worked day for three tests. Each test uses a new user,
 * so Calculate can expect exactly one day row.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>Ponto (004): apuração, marcações a partir dos acessos, exportação automática e relatório PDF.</summary>
    [Collection("db")]
    public class TimeTests
    {
        /// <summary>
        /// The registration is optional and appears in the export lines.
        /// </summary>
        static long NewUser(string name, string registration = null) => DAL.Save(new Users { name = name, registration = registration }, 1);

        static long Log(long idUser, DateTime time, int ev, long idDevice = 0, long? idLogTypeAtDevice = null)
        {
            // timeInicioAutorizacao is set to the same time as the log.
            return DAL.Save(new Logs { idUser = idUser, time = time, @event = ev, idDevice = idDevice, idLogTypeAtDevice = idLogTypeAtDevice, timeInicioAutorizacao = time }, 0);
        }

        // Turno comercial 08:00-17:00 (tolerância de 10 min) num ciclo diário, alocado ao usuário
        static void AssignShift(long idUser, DateTime day)
        {
            var tt = new TimeTables { name = "Comercial", HcheckInBegin = "07:00", HdutyStart = "08:00", HcheckInEnd = "10:00", HcheckOutBegin = "15:00", HdutyEnd = "17:00", HcheckOutEnd = "19:00", lateLimit = 10, earlyLimit = 10 };
            tt.id = DAL.Save(tt, 0);
            long idShift = DAL.Save(new Shifts { name = "Diário", CycleType = CycleTypes.Day, cycles = 1, start = day.AddDays(-7), TimeShiftList = new[] { new TimeShifts(tt, 1) } }, 0);
            // The assignment runs from seven days before to seven days after the given day.
            DAL.Save(new UserShifts { idUser = idUser, idShift = idShift, startDate = day.AddDays(-7), endDate = day.AddDays(7), noCycleType = 0, cycleType = 1, withCycleType = 1 }, 1);
        }

        // Como a API /api/time/calculate chama
        static AttDays Calculate(long idUser, DateTime day)
        {
            string d = day.ToString("d", new System.Globalization.CultureInfo(Config.Language));
            Assert.Equal("OK", DbFixture.Calculate(idUser, d, d));
            // Single fails if the user has no day row or more than one.
            return DAL.List<AttDays>("idUser=@value1", null, 0, 0, idUser).Single();
        }

        static long UserWithWorkedDay(string name, DateTime day)
        {
            long u = NewUser(name);
            AssignShift(u, day);
            Log(u, day.AddHours(8).AddMinutes(20), 7);   // entrada 20 min atrasada
            Log(u, day.AddHours(12), 6);                  // acesso negado: não é marcação
            Log(u, day.AddHours(17).AddMinutes(30), 7);  // saída 30 min depois
            return u;
        }

        [Fact]
        public void Calculate_WorkedLateAndOvertime_FromShiftRules()
        {
            var day = new DateTime(2024, 3, 6);
            long u = UserWithWorkedDay("Maria Ponto", day);
            // sem o cabeçalho Authorization: 401 e nada apurado
            string d = day.ToString("d", new System.Globalization.CultureInfo(Config.Language));
            // withToken: false makes the call without authorization; the 401 arrives as a
            // WebException, and no day row may be written.
            var ex = Assert.Throws<WebException>(() => DbFixture.Calculate(u, d, d, withToken: false));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
            Assert.Equal(0, DAL.Count<AttDays>("idUser=" + u));
            var att = Calculate(u, day);
            Assert.Equal(day.AddHours(8).AddMinutes(20), att.dt1Begin);
            Assert.Equal(day.AddHours(17).AddMinutes(30), att.dt1End);
            // Presence is 08:20–17:30, but worked time is the 540 min duty minus 20 min late = 520
            // min = 31200 s; the 30 min after 17:00 count as overtime.
            Assert.Equal((540 - 20) * 60, att.attTimeSeconds);
            Assert.Equal(20 * 60, att.lateSeconds);
            Assert.Equal(0, att.absentSeconds);
            Assert.Equal(30 * 60, att.overtimeSeconds);
        }

        [Fact]
        public void Calculate_OnHoliday_AllWorkIsOvertime()
        {
            var day = new DateTime(2024, 4, 10);
            long u = UserWithWorkedDay("Pedro Feriado", day);
            long idHoliday = DAL.Save(new Holidays { date = day, name = "Feriado municipal", days = 1 }, 0);
            var att = Calculate(u, day);
            Assert.Equal(idHoliday, att.idHoliday);
            Assert.Equal(0, att.attTimeSeconds);
            Assert.Equal(0, att.lateSeconds);
            // On a holiday nothing is regular work: 08:20 to 17:30 is 9 h 10 min = 550 min = 33000
            // s of overtime, and lateness is 0.
            Assert.Equal((9 * 60 + 10) * 60, att.overtimeSeconds);
        }

        [Fact]
        public void AttLogsWork_CopiesGrantedAccessWithLogType_NotDenied()
        {
            var t = new DateTime(2024, 5, 2, 7, 58, 0);
            long u = NewUser("Ana Catraca");
            long dev = DAL.Save(new Devices { name = "Catraca 1", serial = "CAT1" }, 1);
            // The log type maps device value 3 to this device; both the id array and the loaded
            // Devices list are filled.
            long idType = DAL.Save(new LogTypes { name = "Entrada", idAtDevice = 3, behavior = 1, devices = new[] { dev }, devicesList = DAL.Array<Devices>("id=" + dev) }, 0);
            // Granted access (event 7) carrying device log type 3, which matches the type above.
            long granted = Log(u, t, 7, dev, 3);
            Log(u, t.AddMinutes(1), 6, dev, 3);   // negado

            // The handle is created already signaled (true), unlike the daily-backup test.
            var task = new EventTask { Name = "timelogs", wait = new EventWaitHandle(true, EventResetMode.AutoReset) };
            var work = (WaitCallback)Delegate.CreateDelegate(typeof(WaitCallback), typeof(AttLogs).GetMethod("Work", BindingFlags.NonPublic | BindingFlags.Static));
            // The worker thread is left running in the background; the test only polls the
            // database.
            new Thread(() => work(task)) { IsBackground = true }.Start();

            AttLogs[] punches = null;
            // Polls at most 150 × 100 ms = 15 s until the first punch appears.
            for (int i = 0; i < 150 && (punches == null || punches.Length == 0); i++, Thread.Sleep(100))
                punches = DAL.Array<AttLogs>("idUser=@value1", null, 0, 0, u);
            // Only the granted access is copied, so exactly one punch, linked back to the original
            // log.
            var p = Assert.Single(punches);
            Assert.Equal(granted, p.idLogOriginal);
            Assert.Equal(t, p.time);
            Assert.Equal(idType, p.idLogType);
            Assert.Equal(1, p.behavior);
            DbFixture.ReleaseDevice(dev);
        }

        [Fact]
        public void AutoExportsWork_WritesDeviceFileInLineFormat()
        {
            long u = NewUser("Joao Export", "M-77");
            long dev = DAL.Save(new Devices { name = "Portaria", serial = "SN42" }, 1);
            var t1 = new DateTime(2024, 6, 3, 8, 0, 5);
            Log(u, t1, 7, dev);
            long last = Log(u, t1.AddHours(9), 7, dev);
            // The folder name is kept short: "ae" plus 8 hex characters under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "ae" + Guid.NewGuid().ToString("N").Substring(0, 8));   // coluna directory: até 50 caracteres
            Directory.CreateDirectory(dir);
            try
            {
                // Enabled on all seven weekdays with executionHour 0, rewriting the file, for this
                // one device.
                long idRule = DAL.Save(new AutoExports
                {
                    flgEnable = true, directory = dir, filenameFormat = "ponto_<sn>", fileExtension = "txt", lineFormat = "<e><sn><u><b><t>", columnSeparator = ";",
                    appendOrRewrite = 0, executionHour = 0, executionWeekDay1 = true, executionWeekDay2 = true, executionWeekDay3 = true, executionWeekDay4 = true,
                    executionWeekDay5 = true, executionWeekDay6 = true, executionWeekDay7 = true, devicesIdList = new[] { dev }
                }, 0);

                // The private static Work is invoked by reflection with a null argument.
                typeof(AutoExports).GetMethod("Work", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });

                // The <sn> in the filename format is replaced by the device serial, giving one
                // file per device.
                Assert.Equal(new[] { "ponto_SN42.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).ToArray());
                // The five line-format tokens produce six ";"-separated columns, one line per log
                // in time order.
                Assert.Equal(new[] {
                    $"Portaria;SN42;{u};Joao Export;M-77;2024-06-03 08:00:05",
                    $"Portaria;SN42;{u};Joao Export;M-77;2024-06-03 17:00:05" }, File.ReadAllLines(Path.Combine(dir, "ponto_SN42.txt")));
                var rule = DAL.Load<AutoExports>(idRule);
                // The rule records the id of the last exported log and today's date.
                Assert.Equal(last, rule.idLogLastExported);
                Assert.Equal(DateTime.Now.Date, rule.dtLastExport);
            }
            finally { Directory.Delete(dir, true); DbFixture.ReleaseDevice(dev); }
        }

        [Fact]
        public void MonthlyScheduleReport_PdfShowsUserAndTotals()
        {
            var day = new DateTime(2024, 7, 3);
            long u = UserWithWorkedDay("Carla Relatorio", day);
            Calculate(u, day);
            // mesmas colunas que AttDaysList.GetSQLResults entrega ao relatório
            DataTable tb = DAL.Select(@"SELECT a.idUser, u.name userName, u.cpf userCpf, g.name groupName, a.date, dt1Begin, dt1End, dt2Begin, dt2End,
a.attTimeSeconds, a.overtimeSeconds, a.lateSeconds, a.earlySeconds, a.absentSeconds, NULL exceptions, a.exceptionSeconds
FROM AttDays a LEFT JOIN Users u ON u.id = a.idUser LEFT JOIN UserGroups ug ON ug.idUser = a.idUser LEFT JOIN Groups g ON ug.idGroup = g.id
WHERE a.idUser = @value1 GROUP BY a.idUser, a.date", u);
            byte[] pdf = AttDaysList.GetReport(tb, "Operador Teste");

            // The PDF's text is extracted so that individual values can be searched for.
            string text = DbFixture.PdfText(pdf, "espelho.pdf");
            Assert.Contains("Carla Relatorio", text);
            Assert.Contains("08:20", text);
            Assert.Contains("17:30", text);
            // 520 min of worked time, formatted as hours:minutes.
            Assert.Contains("8:40", text);   // horas trabalhadas (540 - 20 min)
            Assert.Contains("Operador Teste", text);
            Assert.Contains("03/07/2024", text);   // data da linha no formato DateTimeFormat das traduções
            Assert.DoesNotMatch(@"\?\w+\?", text);   // nenhuma chave sem tradução (?chave?)
        }
    }
}

/*
 * Computes attendance per user over a date range. Punch logs and manual log changes are copied
 * into AttLogs, and per-day shift rows are built from the user's shift allocations. Logs are
 * matched to those rows in a mode chosen by withCycleType and noCycleType, holidays and exceptions
 * are applied, and the shift rows are rolled up into per-day totals in seconds, optionally rounded
 * to hours, and saved. CalculateUser handles one user. CalculateGroup and CalculateAllGroups start
 * a single background thread that loops over users and calls CalculateUser with one shared holiday
 * list and one set of rounding settings. Two static flags keep to one background run and one
 * CalculateUser at a time, and inside CalculateUser the merge, delete and save steps must keep
 * their order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Static class, so thrGroup, calculando and calcLock are shared by every caller in the
    /// process, whether the call comes from a background run or a direct CalculateUser call.
    /// </summary>
    public static class Attendance
    {
        /// <summary>
        /// Background thread started by CalculateGroup or CalculateAllGroups. It is non-null while
        /// a run is active, and ProcessUser sets it back to null in its finally block so a new run
        /// can start.
        /// </summary>
        private static Thread thrGroup;

        /// <summary>
        /// Busy flag for CalculateUser. Only the call that set it under calcLock clears it again,
        /// which its iniciou local tracks.
        /// </summary>
        private static bool calculando = false;

        /// <summary>
        /// Guards the test-and-set of calculando, so two concurrent CalculateUser calls cannot both
        /// see it false and both proceed.
        /// </summary>
        private static readonly object calcLock = new object();

        /// <summary>
        /// Returns one Holidays entry per holiday day, so later lookups can match a single day by
        /// plain date equality. A holiday with days = 3 starting on day D becomes three entries for
        /// D, D+1 and D+2.
        /// </summary>
        public static List<Holidays> GenerateHolidaysList(DateTime dtStart, DateTime dtEnd)
        {
            List<Holidays> holidaysList = new List<Holidays>();
            // Only holidays whose start date lies inside the range are read, ordered by date. A
            // multi-day holiday that starts before dtStart is not loaded, and one that starts
            // shortly before dtEnd expands past it.
            foreach (Holidays hol in DAL.List<Holidays>("date BETWEEN @value1 AND @value2", "date", 0, 0, dtStart, dtEnd))
            {
                // Rows with days of 0 or 1 skip expansion and are added unchanged.
                if (hol.days > 1)
                {
                    for (int i = 0; i < hol.days; i++)
                    {

                        // Expanded entries carry id 0 and days 1, and their name is built from the
                        // holiday's start date rather than from each day's own date. Code that
                        // copies a holiday id into idHolidays therefore stores 0 for these days.
                        holidaysList.Add(new Holidays()
                        {
                            id = 0,
                            date = hol.date.AddDays(i),
                            name = hol.date.ToString("yyyymmdd"),
                            days = 1
                        });
                    }
                }
                else
                {
                    // A single-day holiday keeps its stored id, so AttWorkLog2 sees idHolidays > 0
                    // for it.
                    holidaysList.Add(hol);
                }
            }
            return holidaysList;
        }

        /// <summary>
        /// Rebuilds the user's AttLogs rows inside the range from two sources. Device logs with
        /// event 7 come first, then manual LogChanges made for the user or for any group the user
        /// belongs to, skipping rows whose behavior is "3". If ShortIntervalToIgnore is positive,
        /// close pairs of consecutive entries are then pruned by behavior. CalculateUser calls this
        /// before reading AttLogs, so matching works on the rebuilt set.
        /// </summary>
        private static void MergeAttLogs(long idUser, DateTime dtStart, DateTime dtEnd)
        {
            // The bounds are strict, so rows exactly at dtStart or dtEnd survive the delete. The
            // later reads use BETWEEN, which includes both ends.
            DAL.ExecuteNonQuery("DELETE from AttLogs where idUser = @value1 and time > @value2 and time < @value3", idUser, dtStart, dtEnd);

            // The two scalar subqueries map the device-specific log type code to a LogTypes row
            // through DeviceLogTypes for the same device. When no mapping exists, idLogType and
            // behavior come back as NULL.
            DataRowCollection logsConfirm = DAL.Select("SELECT l.time, l.idUser, l.id, l.idLogTypeAtDevice, l.idDevice , (select lt.id from LogTypes lt inner join DeviceLogTypes dlt on dlt.idLogType = lt.id and lt.idAtDevice = idLogTypeAtDevice and dlt.idDevice = l.idDevice) as idLogType , (select lt.behavior from LogTypes lt inner join DeviceLogTypes dlt on dlt.idLogType = lt.id and lt.idAtDevice = idLogTypeAtDevice and dlt.idDevice = l.idDevice) as behavior from logs l where l.event = 7 and l.idUser = @value1 and l.time > @value2 and l.time < @value3 order by l.time ", idUser, dtStart, dtEnd).Rows;
            foreach (DataRow logConfirm in logsConfirm)
            {
                // A NULL behavior is DBNull, whose ToString() is the empty string, so unmapped
                // logs pass this filter and are saved.
                if (logConfirm["behavior"].ToString() != "3")
                {
                    // Saved rows start with registered = false. The matching code sets the flag
                    // only on the in-memory copies it loads later, to mark a log as already
                    // claimed.
                    DAL.Save(new AttLogs()
                    {
                        idUser = idUser,
                        time = (DateTime)logConfirm["time"],
                        idLogOriginal = Util.GetLong(logConfirm["id"], 0),
                        idLogChange = 0,
                        registered = false,
                        idLogType = Util.GetLong(logConfirm["idLogType"], 0),
                        behavior = Util.GetInt(logConfirm["behavior"], 0)
                    });
                }
            }

            // Only changes with isModify = 0 and isDeleted = 0 are read, either for the user or
            // for a group listed for the user in UserGroups. The LEFT JOIN leaves behavior NULL
            // when idLogType has no LogTypes row, and BETWEEN makes both range ends inclusive
            // here.
            DataTable logChanges = DAL.Select("SELECT lc.id, lc.time, lc.idUser, lc.idGroup, lc.reason, lc.idLogType, lt.behavior \r\n" +
                "FROM LogChanges lc \r\n" +
                "LEFT JOIN LogTypes lt ON lt.id = lc.idLogType\r\n" +
                "WHERE isModify=0 AND isDeleted=0 AND\r\n" +
                "(idUser=@value1 OR idGroup IN (SELECT idGroup FROM UserGroups WHERE idUser=@value1)) AND \r\n" +
                "time BETWEEN @value2 AND @value3 ORDER BY time", idUser, dtStart, dtEnd);

            for (int i = 0; i < logChanges.Rows.Count; i++)
            {
                // Same "3" filter as for device logs; a NULL behavior passes.
                if (logChanges.Rows[i]["behavior"].ToString() != "3") {
                    // Manual entries keep the change id in idLogChange. The reason gets a "(GROUP)
                    // " prefix when the change was made for a group (idGroup > 0) rather than for
                    // the user directly.
                    DAL.Save<AttLogs>(new AttLogs()
                    {
                        time = (DateTime)logChanges.Rows[i]["time"],
                        idUser = idUser,
                        idLogChange = Util.GetLong(logChanges.Rows[i]["id"], 0),
                        reason = (Util.GetLong(logChanges.Rows[i]["idGroup"], 0) > 0 ? "(GROUP) " : "") + Util.GetString(logChanges.Rows[i]["reason"]),
                        idLogType = Util.GetLong(logChanges.Rows[i]["idLogType"], 0),
                        behavior = Util.GetInt(logChanges.Rows[i]["behavior"], 0)
                    });
                }
            }

            // Minimum gap in seconds between consecutive entries. Zero or a negative value turns
            // the pruning below off.
            int seconds = ConfigNamesValues.Get<int>(NameValues.ShortIntervalToIgnore);

            if (seconds > 0)
            {
                // Re-reads the rows just merged, in time order, so each row can be compared with
                // its successor.
                DataTable confirm = DAL.Select("SELECT * FROM AttLogs WHERE idUser = @value1 AND time BETWEEN @value2 AND @value3 ORDER BY time", idUser, dtStart, dtEnd);
                if (confirm.Rows.Count > 0)
                {
                    // Fallback passed to Util.GetDate in case a time value cannot be read.
                    DateTime dtDefault = new DateTime(2018, 1, 1);
                    // Walks adjacent pairs (i, i+1); a single row yields no pair. Rows come from
                    // this DataTable snapshot, so deleting from the database does not shift the
                    // indices.
                    for (int i = 0; i < confirm.Rows.Count - 1; i++)
                    {
                        DataRow log1 = confirm.Rows[i];
                        DataRow log2 = confirm.Rows[i+1];

                        DateTime d1 = Util.GetDate(log1["time"], dtDefault);
                        DateTime d2 = Util.GetDate(log2["time"], dtDefault);

                        // With seconds = 60, entries at 08:00:00 and 08:00:40 give 40, which is
                        // below 60, so the pair is examined by behavior.
                        double diffSeconds = d2.Subtract(d1).TotalSeconds;

                        if (diffSeconds < seconds)
                        {
                            string behavior1 = log1["behavior"].ToString();
                            string behavior2 = log2["behavior"].ToString(); 

                            // Two close behavior-1 entries keep the earlier one and delete log2.
                            // The extra i++ plus the loop's own increment means the next pair
                            // starts at the row after log2.
                            if (behavior1 == "1" && behavior2 == "1")
                            {
                                long id = Util.GetLong(log2["id"], 0);
                                DAL.ExecuteNonQuery("DELETE FROM AttLogs WHERE id = @value1", id);
                                i++;
                            }
                            else if (behavior1 == "2" && behavior2 == "2")
                            {
                                // Two close behavior-2 entries delete the earlier one and keep
                                // log2. There is no skip, so log2 is still compared with the row
                                // after it.
                                long id = Util.GetLong(log1["id"], 0);
                                DAL.ExecuteNonQuery("DELETE FROM AttLogs WHERE id = @value1", id);
                            }
                            else if ((behavior1 == "1" && behavior2 == "2") || (behavior1 == "2" && behavior2 == "1") || (behavior1 == "0" && behavior2 == "0"))
                            {
                                // A close 1/2 or 2/1 pair, or two behavior-0 entries, are both
                                // deleted, and the skip moves past log2. With a 60-second setting,
                                // a 1 at 12:00:10 and a 2 at 12:00:30 both disappear. Other
                                // combinations, such as an empty behavior, are left alone.
                                long id = Util.GetLong(log1["id"], 0);
                                DAL.ExecuteNonQuery("DELETE FROM AttLogs WHERE id = @value1", id);
                                long id2 = Util.GetLong(log2["id"], 0);
                                DAL.ExecuteNonQuery("DELETE FROM AttLogs WHERE id = @value1", id2);
                                i++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Faz o cálculo da frequência do funcionário entre um interlavo de tempo</summary>
        /// <param name="idUser">Código do funcionário</param>
        /// <param name="dtStart">Data de inicio</param>
        /// <param name="dtEnd">Data Final</param>
        public static string CalculateUser(long idUser, DateTime dtStart, DateTime dtEnd, bool showProgressBar, List<Holidays> holidaysList, int arredondamentoHorasTrabalhadas, int arredondamentoHorasExtras, int arredondamentoHorasAtrasos, int arredondamentoHorasSaidaAntecipada, int arredondamentoHorasAusencia, int arredondamentoHorasAfastamento)
        {
            // Records whether this call took the busy flag. The finally block must not clear
            // calculando for a call that was turned away while another call owned it.
            bool iniciou = false;
            try
            {
                lock (calcLock)
                {
                    // A second concurrent call returns the translated wait message at once. Its
                    // finally still runs, but leaves the flag alone because iniciou is false.
                    if (calculando)
                        return Localization.Translate("WaitAnotherCalcInExecution");
                    calculando = true;
                    iniciou = true;
                }

                // Progress is set to 1 here and to 100 in finally. ProcessUser passes false
                // because it reports progress itself.
                if (showProgressBar)
                    UtilNotify.Set(UtilNotify.Calculando, 1);

                // Loads the user's allocations that have no real shift (idShift <= 0). noCycleType
                // ends as the value from the last such row: an idShift of 0 contributes its
                // noCycleType and a negative one resets it to 0. A null noCycleType makes .Value
                // throw, which the outer catch turns into the returned message.
                List<UserShifts> list2 = DAL.List<UserShifts>("idUser=@value1 AND idShift <= 0", null, 0, 0, idUser);
                int noCycleType = 0;
                if (list2.Count > 0)
                {
                    foreach (UserShifts u in list2)
                    {
                        if (u.idShift == 0)
                            noCycleType = u.noCycleType.Value;
                        else{
                            noCycleType = 0;
                        }
                    }
                }


                // Blocks the calling thread for one second before merging. Under ProcessUser this
                // adds one second per user.
                Thread.Sleep(1000);
                // Must run before the AttLogs read below, which depends on the rows it rebuilds.
                MergeAttLogs(idUser, dtStart, dtEnd);

                calculando = true;

                // Arguments map in order to @value1 = dtStart, @value2 = dtEnd and @value3 =
                // idUser. The filter keeps the user's own allocations that overlap the range and
                // orders them by startDate.
                List<UserShifts> shiftsList = DAL.List<UserShifts>("idUser=@value3 AND startDate<=@value2 AND endDate>=@value1", "startDate", 0, 0, dtStart, dtEnd, idUser);
                // Allocations made to any group the user belongs to. They are appended after the
                // user's own ones, so the combined list is not ordered by startDate as a whole.
                List<UserShifts> list = DAL.List<UserShifts>("SELECT us.* FROM UserShifts us INNER JOIN UserGroups ug ON us.idGroup=ug.idGroup WHERE ug.idUser=@value3 AND startDate<=@value2 AND endDate>=@value1", "startDate", 0, 0, dtStart, dtEnd, idUser);
                shiftsList.AddRange(list);
                // Exceptions for the user or the user's groups whose span overlaps the requested
                // range.
                List<Exceptions> exceptionsList = DAL.List<Exceptions>("(idUser=@value3 OR idGroup IN (SELECT idGroup FROM UserGroups WHERE idUser=@value3)) AND (startTime <= @value2 AND endTime >= @value1)", "startTime", 0, 0, dtStart, dtEnd, idUser);
                // The read runs to dtEnd plus one day, so matching for the last days of the range
                // can also see logs from the following day. registered is not selected and so
                // starts false on every loaded object.
                List<AttLogs> attLogsList = DAL.List<AttLogs>("SELECT a.id, a.time, a.idUser, a.idLogOriginal, a.idLogChange, a.reason, a.behavior  \r\n" +
                                                               "FROM AttLogs a\r\n" +
                                                               "WHERE a.idUser=@value1 AND a.time BETWEEN @value2 AND @value3 ORDER BY a.time", null, 0, 0, idUser, dtStart, dtEnd.AddDays(1));

                // Without any allocation and with no no-cycle setting, a fixed message is
                // returned. It is not "OK", so ProcessUser records it as an error for this user.
                if (!shiftsList.Any() && noCycleType == 0)
                {
                    return "Sem alocações de ciclos para o período";
                }
                // Each allocation produces its own shift rows, matching, deletes and saves.
                // attLogsList is shared across iterations, so logs claimed by an earlier
                // allocation stay claimed in general-mode matching.
                foreach (UserShifts userShifts in shiftsList)
                {
                    // Clips the allocation to the requested range. An allocation from day 1 to day
                    // 30 with a request for days 10 to 15 is processed for days 10 to 15.
                    DateTime startDate = (userShifts.startDate < dtStart) ? dtStart : userShifts.startDate;
                    DateTime endDate = (userShifts.endDate > dtEnd) ? dtEnd : userShifts.endDate;

                    // Both values come from this allocation and choose the mode in AttWorkLog2:
                    // withCycleType 2 wins, then noCycleType 3, then the general path. A null
                    // value makes .Value throw.
                    int withCycleType = userShifts.withCycleType.Value;
                    noCycleType = userShifts.noCycleType.Value;

                    Shifts shifts = userShifts.Shift;
                    // Returning here stops the loop, so rows already saved for earlier allocations
                    // in this call stay in place.
                    if (shifts == null && noCycleType == 0)
                    {
                        return "Sem ciclo definido para o período " + userShifts.jsonStartDate + " a " + userShifts.jsonEndDate;
                    }
                    if (shifts == null) // alocação sem ciclo (noCycleType): MakeDay só monta os dias, sem horários
                        shifts = new Shifts { CycleType = CycleTypes.Week };
                    // Builds the AttShifts rows for the clipped range, passing the holiday list
                    // and noCycleType through to Shifts.MakeDays.
                    List<AttShifts> attShiftsList = shifts.MakeDays(idUser, startDate, endDate, holidaysList, noCycleType);

                    // Collects the exception links that matching creates. They are saved only
                    // after the AttDays rows exist, because each link needs its day's id.
                    List<AttDaysExceptions> daysExceptionsList = new List<AttDaysExceptions>();

                    // Mutates attShiftsList in place and may insert rows into it. It also sets
                    // registered on entries of the shared attLogsList and appends to
                    // daysExceptionsList.
                    AttWorkLog2(attShiftsList, attLogsList, holidaysList, exceptionsList, daysExceptionsList, withCycleType, noCycleType);

                    // Arguments map to @value1 = dtStart, @value2 = dtEnd and @value3 = idUser.
                    // The deletes cover the whole requested range.
                    DAL.ExecuteNonQuery("DELETE FROM AttShifts WHERE idUser = @value3 AND date BETWEEN @value1 AND @value2", dtStart, dtEnd, idUser);
                    // The subquery needs the AttDays ids, so exception links are deleted before
                    // the AttDays rows they point to.
                    DAL.ExecuteNonQuery("DELETE FROM AttDaysExceptions WHERE idAttDays in (select id from AttDays where idUser = @value3 AND date BETWEEN @value1 AND @value2 )", dtStart, dtEnd, idUser);
                    DAL.ExecuteNonQuery("DELETE FROM AttDays WHERE idUser=@value3 AND date BETWEEN @value1 AND @value2", dtStart, dtEnd, idUser);

                    // Orders the rows by date, then timeIn. SumAttDays relies on this order to put
                    // the first shift of a day into dt1Begin/dt1End and the second into
                    // dt2Begin/dt2End.
                    List<AttShifts> attShiftsListOrdered = attShiftsList.OrderBy(x => x.date).ThenBy(x => x.timeIn).ToList();

                    foreach (AttShifts attShiftsTemp in attShiftsListOrdered)
                    {
                        DAL.Save<AttShifts>(attShiftsTemp);
                    }
                    // Builds the per-day rows for the clipped range. SumAttDays fills them from
                    // the shift rows before they are saved.
                    List<AttDays> attDaysList = shifts.MakeDaysForAttDays(idUser, startDate, endDate);
                    // Besides filling totals, this may rewrite calcGuid on entries of
                    // daysExceptionsList, so it must run before the grouping and saving below.
                    SumAttDays(attDaysList, attShiftsListOrdered, daysExceptionsList, arredondamentoHorasTrabalhadas, arredondamentoHorasExtras, arredondamentoHorasAtrasos, arredondamentoHorasSaidaAntecipada, arredondamentoHorasAusencia, arredondamentoHorasAfastamento);
                    foreach (AttDays attDaysTemp in attDaysList)
                    {
                        // The AttDays rows must be stored with their calcGuid before
                        // UpdateAttDaysInExceptions looks them up by that guid.
                        DAL.Save<AttDays>(attDaysTemp);
                    }
                    daysExceptionsList = daysExceptionsList.GroupBy(x => new { x.calcGuid, x.idException }).Select(x => x.First()).ToList(); // entrada, saída e turno inteiro repetem a exceção do dia
                    // Sets idAttDays on each link by querying the AttDays row saved with the same
                    // calcGuid, and saves the link.
                    UpdateAttDaysInExceptions(daysExceptionsList, attDaysList);
                    foreach (AttDaysExceptions attDaysExceptionsTemp in daysExceptionsList)
                    {
                        DAL.Save<AttDaysExceptions>(attDaysExceptionsTemp);
                    }
                }
                // "OK" is the success value that ProcessUser compares against; anything else is
                // treated as an error text.
                return "OK";
            }
            catch (Exception ex)
            {
                // Failures are logged and their message is returned instead of thrown, so a caller
                // looping over users can go on to the next one.
                Logger.AddLog(ex);
                return ex.Message;
            }
            finally
            {
                // Only the owner of the flag releases it, and only after all of its work,
                // including the error path, is done.
                if (iniciou)
                    calculando = false;
                if (showProgressBar)
                    UtilNotify.Set(UtilNotify.Calculando, 100);
            }
        }

        /// <summary>Faz o cálculo da frequência da empresa entre um interlavo de tempo</summary>
        public static string CalculateAllGroups(DateTime dtStart, DateTime dtEnd)
        {
            // Returns at once, either with a busy message when a run is already active or with
            // "WAIT" after starting one. Group 0 tells ProcessUser to take every user with a
            // direct or group allocation, and results arrive through UtilNotify.
            if (thrGroup != null)
                return "Já existe um cálculo sendo executado";

            // Parameters reach the thread through a CalcRange object passed to
            // ParameterizedThreadStart.
            thrGroup = new Thread(new ParameterizedThreadStart(ProcessUser));
            thrGroup.Start(new CalcRange() { Group = 0, Start = dtStart, End = dtEnd });
            return "WAIT";
        }

        /// <summary>Faz o cálculo da frequência do funcionário entre um interlavo de tempo</summary>
        /// <param name="idGroup">Código do grupo ou zero para calcular todos os funcionários</param>
        /// <param name="dtStart">Data de inicio</param>
        /// <param name="dtEnd">Data Final</param>
        public static string CalculateGroup(long idGroup, DateTime dtStart, DateTime dtEnd)
        {
            // Same as CalculateAllGroups, but limited to the members of idGroup. Passing 0 gives
            // the all-users behavior.
            if (thrGroup != null)
                return "Já existe um calculo sendo executado";

            thrGroup = new Thread(new ParameterizedThreadStart(ProcessUser));
            thrGroup.Start(new CalcRange() { Group = idGroup, Start = dtStart, End = dtEnd });
            return "WAIT";
        }

        /// <summary>
        /// Carries group, start and end into ProcessUser through the single object argument of the
        /// thread start.
        /// </summary>
        internal class CalcRange
        {
            internal Int64 Group;
            internal DateTime Start;
            internal DateTime End;
        }

        /// <summary>
        /// Reads the six rounding settings and replaces a stored 0 with 1. Arredondar changes a
        /// total only for settings 2 and 3, so 0 and 1 both leave totals as they are.
        /// </summary>
        public static void RetornarConfiguracoesArredondamentoHoras(out int arredondamentoHorasTrabalhadas, out int arredondamentoHorasExtras, out int arredondamentoHorasAtrasos, out int arredondamentoHorasSaidaAntecipada, out int arredondamentoHorasAusencia, out int arredondamentoHorasAfastamento)
        {
            arredondamentoHorasTrabalhadas = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasTrabalhadas);
            arredondamentoHorasExtras = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasExtras);
            arredondamentoHorasAtrasos = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAtrasos);
            arredondamentoHorasSaidaAntecipada = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasSaidaAntecipada);
            arredondamentoHorasAusencia = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAusencia);
            arredondamentoHorasAfastamento = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAfastamento);
            if (arredondamentoHorasTrabalhadas == 0)
                arredondamentoHorasTrabalhadas = 1;
            if (arredondamentoHorasExtras == 0)
                arredondamentoHorasExtras = 1;
            if (arredondamentoHorasAtrasos == 0)
                arredondamentoHorasAtrasos = 1;
            if (arredondamentoHorasSaidaAntecipada == 0)
                arredondamentoHorasSaidaAntecipada = 1;
            if (arredondamentoHorasAusencia == 0)
                arredondamentoHorasAusencia = 1;
            if (arredondamentoHorasAfastamento == 0)
                arredondamentoHorasAfastamento = 1;
        }

        /// <summary>
        /// Body of the background run. It picks the user ids, builds the holiday list and rounding
        /// settings once, and calls CalculateUser for each user without a progress bar. Results
        /// other than "OK" and any exceptions are gathered into one error text, which is reported
        /// once all users are done.
        /// </summary>
        private static void ProcessUser(object prm)
        {
            try
            {
                UtilNotify.Set(UtilNotify.Calculando, 1);
                // A prm of another type gives null. The later Group access then throws, and the
                // outer catch logs the exception.
                CalcRange calcRange = prm as CalcRange;

                // Members of the chosen group, taken from UserGroups.
                string sql = "SELECT idUser FROM UserGroups WHERE idGroup=@value1";
                // For Group 0, takes users with their own allocations (iduser > 0) together with
                // members of groups that have group allocations (idUser = 0 rows). DISTINCT
                // removes users found both ways.
                if (calcRange.Group == 0)
                    sql = "\r\nSELECT distinct iduser from (\r\n" +
                        "select a.iduser from usershifts a where a.iduser > 0\r\n" +
                        "union all\r\n" +
                        "select distinct c.idUser from usershifts b \r\n" +
                        "inner join usergroups c on c.idGroup = b.idGroup\r\n" +
                        "where b.idUser = 0 ) e\r\n";

                // Built once for the whole range and shared by every user's CalculateUser call.
                List<Holidays> holidaysList = GenerateHolidaysList(calcRange.Start, calcRange.End);

                RetornarConfiguracoesArredondamentoHoras(out int arredondamentoHorasTrabalhadas, out int arredondamentoHorasExtras, out int arredondamentoHorasAtrasos, out int arredondamentoHorasSaidaAntecipada, out int arredondamentoHorasAusencia, out int arredondamentoHorasAfastamento);

                // The all-users query has no parameters, so the group id is passed only for the
                // group query.
                var iUsers = calcRange.Group == 0 ? DAL.ToList<long>(sql) : DAL.ToList<long>(sql, calcRange.Group);
                string erros = "";
                int cont = 0;
                foreach (long itemUser in iUsers)
                {
                    cont++;
                    try
                    {
                        // Integer progress from 1 to 99. With 4 users, the first gives 1 + 98*1/4
                        // = 25 and the last gives 1 + 98 = 99; the finish sets 100.
                        UtilNotify.Set(UtilNotify.Calculando, 1 + (98 * cont / iUsers.Count));
                        // If another CalculateUser call is running at that moment, the busy
                        // message comes back and is recorded as this user's error.
                        string ret = CalculateUser(itemUser, calcRange.Start, calcRange.End, false, holidaysList, arredondamentoHorasTrabalhadas, arredondamentoHorasExtras, arredondamentoHorasAtrasos, arredondamentoHorasSaidaAntecipada, arredondamentoHorasAusencia, arredondamentoHorasAfastamento);
                        // Each failure becomes a line of the form user id, colon, message.
                        if (ret != "OK")
                            erros += itemUser.ToString() + ": " + ret + "\r\n";
                    }
                    catch (Exception ex)
                    {
                        erros += itemUser.ToString() + ": " + ex.Message + "\r\n";
                    }
                }
                UtilNotify.Set(UtilNotify.Calculando, 100);
                // The gathered errors are sent only after progress reaches 100, and only if at
                // least one user failed.
                if (!string.IsNullOrEmpty(erros))
                    UtilNotify.Set(UtilNotify.Calculando, "Erro ao calcular funcionários:\r\n" + erros, -1, null);
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex);
            }
            finally
            {
                // Always clears the thread reference, even after an exception, so CalculateGroup
                // and CalculateAllGroups accept new runs.
                thrGroup = null;
            }
        }

        /// <summary>
        /// Shallow copy through reflection. Reference-typed members such as TimeTable end up shared
        /// between the original and the copy.
        /// </summary>
        public static object Clone(object orignal)
        {
            Type type = orignal.GetType();
            // Creates the copy by the type's full name through its parameterless constructor in
            // the same assembly.
            object copy = type.Assembly.CreateInstance(type.FullName);

            // Copies public fields, then every public property that has a setter. Property getters
            // and setters run as part of the copy.
            foreach (var field in type.GetFields())
            {
                field.SetValue(copy, field.GetValue(orignal));
            }
            foreach (var prop in type.GetProperties())
            {
                if (prop.CanWrite)
                    prop.SetValue(copy, prop.GetValue(orignal, null), null);
            }

            return copy;
        }

        /// <summary>
        /// Finds exceptions that cover the scheduled duty start (the date plus dutyStart minutes),
        /// cover the duty end, cover both, or lie strictly inside. On a non-holiday it then adjusts
        /// the row: a covered start or end clears the matching late/early and overtime, sets that
        /// punch to the scheduled time and adds the covered minutes to exceptionTime. Inner
        /// exceptions add their span. Each covered side also adds a link to daysExceptionsList. The
        /// lists are returned to the caller, which decides what to do with a whole-shift exception.
        /// </summary>
        private static AttShifts VerifyExceptions(AttShifts attShift, long idHolidays, List<Exceptions> exceptionsList, List<AttDaysExceptions> daysExceptionsList,
           out bool temExcecaoInicial, out bool temExcecaoFinal, out List<Exceptions> exceptionInList, out List<Exceptions> exceptionOutList, out List<Exceptions> exceptionInOutList, out List<Exceptions> exceptionBetweenList)
        {
            temExcecaoInicial = false;
            temExcecaoFinal = false;
            exceptionInList = null;
            exceptionOutList = null;
            exceptionInOutList = null;
            exceptionBetweenList = null;
            // Without a TimeTable, all four lists stay null and the row is returned unchanged.
            if (attShift.TimeTable != null)
            {
                exceptionInList = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyStart) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyStart) <= x.endTime)).ToList();
                exceptionOutList = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) <= x.endTime)).ToList();
                exceptionInOutList = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyStart) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) <= x.endTime)).ToList();
                exceptionBetweenList = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyStart) < x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) > x.endTime)).ToList();
                // On a non-holiday, timeIn and timeOut are cast to DateTime, so both must be set
                // or the cast throws.
                if (idHolidays == 0)
                {
                    DateTime dtIni = (DateTime)attShift.timeIn;
                    // dtIni moves to the latest end among the exceptions covering the start. With
                    // timeIn 08:00 and an exception from 07:00 to 09:30, dtIni becomes 09:30 and
                    // exceptionTime becomes 90.
                    if (exceptionInList != null && exceptionInList.Count > 0)
                    {
                        foreach (Exceptions itemTemp in exceptionInList)
                        {
                            if (itemTemp.endTime > dtIni)
                                dtIni = itemTemp.endTime;
                        }
                        // Setting attLogUserIn to the scheduled timeIn also makes AttWorkLog2 skip
                        // its search for an in-punch.
                        attShift.late = 0;
                        attShift.overtimeIn = 0;
                        attShift.attLogUserIn = attShift.timeIn;
                        // Takes the first covering exception's id. If the end is also covered,
                        // that exception's id replaces it below, and both links are still added.
                        attShift.idException = (long)exceptionInList[0].id;
                        attShift.exceptionTime = (int)dtIni.Subtract((DateTime)attShift.timeIn).TotalMinutes;
                        temExcecaoInicial = true;
                        // One calcGuid per row groups all of that row's links. SumAttDays later
                        // hands it on to the AttDays row.
                        if (attShift.calcGuid == null)
                            attShift.calcGuid = Guid.NewGuid();
                        daysExceptionsList.Add(new AttDaysExceptions()
                        {
                            calcGuid = attShift.calcGuid,
                            idException = attShift.idException,
                            dtCreation = DateTime.Now
                        });
                    }

                    DateTime dtEnd = (DateTime)attShift.timeOut;
                    // dtEnd moves to the earliest start among the exceptions covering the end.
                    if (exceptionOutList != null && exceptionOutList.Count > 0)
                    {
                        foreach (Exceptions itemTemp in exceptionOutList)
                        {
                            if (itemTemp.startTime < dtEnd)
                                dtEnd = itemTemp.startTime;
                        }

                        attShift.early = 0;
                        attShift.overtimeOut = 0;
                        attShift.attLogUserOut = attShift.timeOut;
                        attShift.idException = (long)exceptionOutList[0].id;
                        // Keeps the two covered parts from overlapping. Shift 08:00 to 17:00 with
                        // one exception from 07:00 to 18:00 gives dtIni = 18:00 and 600 minutes at
                        // the start; dtEnd = 07:00 is raised to 18:00 and adds 17:00 - 18:00 =
                        // -60, for a total of 540, the shift length.
                        if (dtEnd < dtIni)
                            dtEnd = dtIni;
                        attShift.exceptionTime += (int)((DateTime)attShift.timeOut).Subtract(dtEnd).TotalMinutes;
                        temExcecaoFinal = true;

                        if (attShift.calcGuid == null)
                            attShift.calcGuid = Guid.NewGuid();
                        daysExceptionsList.Add(new AttDaysExceptions()
                        {
                            calcGuid = attShift.calcGuid,
                            idException = attShift.idException,
                            dtCreation = DateTime.Now
                        });
                    }


                    // Inner exceptions count only when the start and end adjustments did not meet.
                    if (exceptionBetweenList != null && exceptionBetweenList.Count > 0)
                    {
                        if (dtEnd != dtIni)
                        {
                            DateTime dtIniFor = DateTime.Now;
                            DateTime dtEndFor = DateTime.Now;
                            int iTemp = 0;
                            // Takes the earliest start and latest end among the inner exceptions.
                            // Their whole span is counted, gaps included.
                            foreach (Exceptions itemTemp in exceptionBetweenList)
                            {
                                if (iTemp == 0)
                                {
                                    dtIniFor = itemTemp.startTime;
                                    dtEndFor = itemTemp.endTime;
                                }

                                if (itemTemp.startTime < dtIniFor)
                                    dtIniFor = itemTemp.startTime;

                                if (itemTemp.endTime > dtEndFor)
                                    dtEndFor = itemTemp.endTime;

                                iTemp++;
                            }
                            // Clips that span to the part not already counted at the start or end.
                            // Shift 08:00 to 17:00 with inner exceptions from 10:00 to 11:00 and
                            // from 13:00 to 14:30 adds 270 minutes.
                            if (dtIniFor < dtIni)
                                dtIniFor = dtIni;
                            if (dtEndFor > dtEnd)
                                dtEndFor = dtEnd;
                            attShift.exceptionTime += (int)dtEndFor.Subtract(dtIniFor).TotalMinutes;
                        }
                    }
                }
            }

            return attShift;
        }

        /// <summary>
        /// Withcycle mode 2: shift rows on the same date are treated as one block, from this row's
        /// timeIn to the timeOut of the last row with the same date. The day's first behavior-1 log
        /// is taken as the in-punch and its last behavior-2 log as the out-punch. Results go only
        /// on this row, and pos is moved past the merged rows. Nothing is set when the day has logs
        /// but no in-punch before an out-punch.
        /// </summary>
        private static AttShifts CalculateWithCycleType2(AttShifts attShift, List<AttShifts> attShiftsList, ref int pos, List<AttLogs> attLogsList, List<Holidays> holidaysList, List<Exceptions> exceptionsList, List<AttDaysExceptions> daysExceptionsList)
        {
            DateTime? dtIni = attShift.timeIn;
            DateTime? dtEnd = attShift.timeOut;
            bool endShift = true;
            int hasNext = 0;
            while (endShift)
            {
                // Looks ahead from pos through consecutive rows with the same date; hasNext counts
                // how many were merged into the block.
                AttShifts nextAttShifts = pos + hasNext + 1 < attShiftsList.Count ? attShiftsList[pos + hasNext + 1] : null;
                if (nextAttShifts == null)
                    endShift = false;
                else
                {
                    if (nextAttShifts.date == attShift.date)
                    {
                        dtEnd = nextAttShifts.timeOut;
                        hasNext++;
                    }
                    else
                    {
                        endShift = false;
                    }
                }
            }
            // Logs strictly between the date's midnight and the next midnight, so a log exactly at
            // midnight is left out.
            var orderedAttLogsList = attLogsList.Where(x => (x.time > attShift.date && x.time < attShift.date.AddDays(1))).OrderBy(x => x.time);
            if (orderedAttLogsList != null && orderedAttLogsList.Count() > 0)
            {

                AttLogs primeiraEntrada = orderedAttLogsList.Where(x => x.behavior == 1).FirstOrDefault();
                AttLogs ultimaSaida = orderedAttLogsList.Where(x => x.behavior == 2).LastOrDefault();

                // Both punches must exist and the in-punch must come first; otherwise the row and
                // pos stay as they are.
                if (primeiraEntrada != null && ultimaSaida != null && primeiraEntrada.time < ultimaSaida.time)
                {
                    if (attShift.timeIn != null)
                    {
                        // Compared with this row's timeIn, an earlier punch adds overtimeIn and a
                        // later one adds late, in whole minutes.
                        if (primeiraEntrada.time < attShift.timeIn)
                            attShift.overtimeIn += (int)((DateTime)attShift.timeIn).Subtract(primeiraEntrada.time).TotalMinutes;
                        if (primeiraEntrada.time > attShift.timeIn)
                            attShift.late += (int)primeiraEntrada.time.Subtract((DateTime)attShift.timeIn).TotalMinutes;
                    }
                    attShift.attLogUserIn = primeiraEntrada.time;


                    // Logs strictly between the in-punch and the out-punch are scanned for breaks.
                    var internalLogs = orderedAttLogsList.Where(x => x.time > primeiraEntrada.time && x.time < ultimaSaida.time).ToArray();

                    if (internalLogs.Length >= 2)
                    {
                        for (int j = 0; j <= internalLogs.Length - 2; j++)
                        {
                            // Only an out followed directly by an in counts as a break. Its
                            // minutes leave attTime and go to absent; other sequences are ignored.
                            if (internalLogs[j].behavior == 2 && internalLogs[j + 1].behavior == 1)
                            {
                                attShift.attTime -= (int)internalLogs[j + 1].time.Subtract(internalLogs[j].time).TotalMinutes;
                                attShift.absent += (int)internalLogs[j + 1].time.Subtract(internalLogs[j].time).TotalMinutes;
                            }
                        }
                    }

                    // The out-punch is compared with the block end, not with this row's own
                    // timeOut.
                    if (dtEnd != null)
                    {
                        if (ultimaSaida.time > dtEnd)
                            attShift.overtimeOut += (int)ultimaSaida.time.Subtract((DateTime)dtEnd).TotalMinutes;
                        if (ultimaSaida.time < dtEnd)
                            attShift.early += (int)((DateTime)dtEnd).Subtract(ultimaSaida.time).TotalMinutes;
                    }
                    attShift.attLogUserOut = ultimaSaida.time;
                    // Rows 08:00–12:00 and 13:00–17:00 with punches 07:50, 12:02, 13:05 and 17:10,
                    // and counters at zero, give overtime 10+10 = 20, absent 63, and attTime -63 +
                    // 540 = 477.
                    attShift.overtime = attShift.overtimeIn + attShift.overtimeOut;
                    attShift.absent = attShift.absent + attShift.late + attShift.early;
                    // Without a scheduled start or end, the punched span becomes overtime and
                    // attTime gets nothing from the schedule.
                    if (dtIni != null && dtEnd != null)
                        attShift.attTime += (int)((DateTime)dtEnd).Subtract((DateTime)dtIni).TotalMinutes - attShift.late - attShift.early;
                    else
                        attShift.overtime = (int)((DateTime)attShift.attLogUserOut).Subtract((DateTime)attShift.attLogUserIn).TotalMinutes;

                    // Uses the expanded holiday list, so an expanded day with id 0 still counts
                    // here. All worked minutes move to overtime.
                    if (holidaysList.Find(x => (x.date == attShift.date)) != null)
                    {
                        attShift.overtime += attShift.attTime;
                        attShift.attTime = 0;
                        attShift.late = 0;
                        attShift.early = 0;
                        attShift.absent = 0;
                    }
                    else
                    {
                        // Exceptions are checked against this row's own TimeTable and times, not
                        // against the merged block.
                        attShift = VerifyExceptions(attShift, 0, exceptionsList, daysExceptionsList, out bool temInicial, out bool temFinal, out List<Exceptions> lstIs, out List<Exceptions> lstOs, out List<Exceptions> lstIOs, out List<Exceptions> lstBs);
                        // An exception covering the whole shift replaces every counter.
                        // exceptionTime becomes this row's own scheduled length and both punches
                        // are cleared.
                        if (lstIOs != null && lstIOs.Count > 0)
                        {
                            attShift.exceptionTime = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                            attShift.attLogUserIn = null;
                            attShift.attLogUserOut = null;
                            attShift.early = 0;
                            attShift.late = 0;
                            attShift.absent = 0;
                            attShift.attTime = 0;
                            attShift.overtime = 0;
                            attShift.idException = (long)lstIOs[0].id;

                            if (attShift.calcGuid == null)
                                attShift.calcGuid = Guid.NewGuid();
                            daysExceptionsList.Add(new AttDaysExceptions()
                            {
                                calcGuid = attShift.calcGuid,
                                idException = attShift.idException,
                                dtCreation = DateTime.Now
                            });
                        }
                        else
                        {
                            // Otherwise the exception minutes found by VerifyExceptions are taken
                            // off the worked time.
                            attShift.attTime -= attShift.exceptionTime;
                        }
                    }
                    // Adds the merged rows to pos. Together with the pos++ in AttWorkLog2, the
                    // next row processed is the first one with a later date.
                    pos = pos + hasNext;
                }
            }

            else if (attShift.TimeTable != null)
            {
                // With no logs at all that day, absent is this row's scheduled length only. Other
                // rows on the same date are then handled one by one.
                if (attShift.timeOut != null)
                    if (attShift.timeIn != null)
                        attShift.absent = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
            }
            return attShift;
        }

        /// <summary>
        /// No-cycle mode 3: no schedule comparisons. Worked time is the span from the day's first
        /// behavior-1 log to its last behavior-2 log, minus out-to-in breaks. Punches at 09:00,
        /// 12:00, 13:00 and 18:00 give 540 - 60 = 480 minutes. No late, early, absent or exceptions
        /// are set, and a holiday turns the worked time into overtime.
        /// </summary>
        private static AttShifts CalculateNoCycleType3(AttShifts attShift, List<AttShifts> attShiftsList, List<AttLogs> attLogsList, List<Holidays> holidaysList)
        {
            var orderedAttLogsList = attLogsList.Where(x => (x.time > attShift.date && x.time < attShift.date.AddDays(1))).OrderBy(x => x.time);
            if (orderedAttLogsList != null && orderedAttLogsList.Count() > 0)
            {

                AttLogs primeiraEntrada = orderedAttLogsList.Where(x => x.behavior == 1).FirstOrDefault();
                AttLogs ultimaSaida = orderedAttLogsList.Where(x => x.behavior == 2).LastOrDefault();

                // The in-punch must come before the out-punch; otherwise the row is returned
                // unchanged.
                if (primeiraEntrada != null && ultimaSaida != null && primeiraEntrada.time < ultimaSaida.time)
                {
                    attShift.attLogUserIn = primeiraEntrada.time;


                    var internalLogs = orderedAttLogsList.Where(x => x.time > primeiraEntrada.time && x.time < ultimaSaida.time).ToArray();

                    if (internalLogs.Length >= 2)
                    {
                        for (int j = 0; j <= internalLogs.Length - 2; j++)
                        {
                            // Break minutes are subtracted before the full span is added, so the
                            // result is the span minus the breaks.
                            if (internalLogs[j].behavior == 2 && internalLogs[j + 1].behavior == 1)
                            {
                                attShift.attTime -= (int)internalLogs[j + 1].time.Subtract(internalLogs[j].time).TotalMinutes;
                            }
                        }
                    }

                    attShift.attLogUserOut = ultimaSaida.time;
                    attShift.attTime += (int)attShift.attLogUserOut.Value.Subtract(attShift.attLogUserIn.Value).TotalMinutes;

                    if (holidaysList.Find(x => (x.date == attShift.date)) != null)
                    {
                        attShift.overtime = attShift.attTime;
                        attShift.attTime = 0;
                        attShift.late = 0;
                        attShift.early = 0;
                        attShift.absent = 0;
                    }
                }
            }
            return attShift;
        }


        /// <summary>
        /// Matches logs to each shift row. The loop walks by index because CalculateWithCycleType2
        /// may advance pos and the no-timetable path inserts cloned rows. withCycleType 2 takes
        /// precedence over noCycleType 3; all other combinations use the general path below. An
        /// exception on one row is caught per row, so the remaining rows are still processed.
        /// </summary>
        public static void AttWorkLog2(List<AttShifts> attShiftsList, List<AttLogs> attLogsList, List<Holidays> holidaysList, List<Exceptions> exceptionsList, List<AttDaysExceptions> daysExceptionsList, int withCycleType, int noCycleType)
        {
            int pos = 0;
            while (pos < attShiftsList.Count)
            {
                AttShifts attShift = attShiftsList[pos];
                try
                {
                    if (withCycleType == 2)
                    {
                        attShift = CalculateWithCycleType2(attShift, attShiftsList, ref pos, attLogsList, holidaysList, exceptionsList, daysExceptionsList);
                    }
                    else if (noCycleType == 3)
                    {
                        attShift = CalculateNoCycleType3(attShift, attShiftsList, attLogsList, holidaysList);
                    }
                    else
                    {
                        bool temTimeTable = true;
                        bool temExcecaoInicial = false;
                        bool temExcecaoFinal = false;

                        long idHolidays = 0;
                        // idHolidays is the id of the matching holiday. Expanded days of a
                        // multi-day holiday carry id 0, so they do not count as a holiday on this
                        // path.
                        Holidays itemOfHolidays = holidaysList.Find(x => (x.date == attShift.date));
                        if (itemOfHolidays != null)
                            idHolidays = (long)itemOfHolidays.id;

                        // Rows without a TimeTable, or on a holiday, get all counters zeroed. Any
                        // logs found are then paired up as worked time or overtime instead of
                        // being compared with a schedule.
                        if (attShift.TimeTable == null || idHolidays > 0)
                        {
                            attShift.log = " NXXN";

                            attShift.exceptionTime = 0;
                            attShift.idHolidays = idHolidays;

                            attShift.early = 0;
                            attShift.late = 0;
                            attShift.absent = 0;
                            attShift.attTime = 0;
                            attShift.overtime = 0;

                            List<AttLogs> attLogsListFor = new List<AttLogs>();

                            // Chooses the end of the log window, starting at the row's date. The
                            // row's timeOut is used if set; otherwise the next row's timeIn when
                            // that row is a night shift; otherwise 24 hours after the date. Only
                            // logs not yet claimed are taken.
                            if (attShift.timeOut != null)
                            {
                                attLogsListFor = attLogsList.Where(x =>
                                {
                                    if (x.time >= attShift.date)
                                        if (x.time < ((DateTime)attShift.timeOut))
                                            return !x.registered;
                                    return false;
                                }).ToList();
                            }
                            else if (pos + 1 < attShiftsList.Count && attShiftsList[pos + 1] != null && attShiftsList[pos + 1].timeIn != null && attShiftsList[pos + 1].TimeTable != null && attShiftsList[pos + 1].TimeTable.nightShift)// e o dia seguinte é noturno
                            {
                                attLogsListFor = attLogsList.Where(x =>
                                {
                                    if (x.time >= attShift.date)
                                        if (x.time < ((DateTime)attShiftsList[pos + 1].timeIn))
                                            return !x.registered;
                                    return false;
                                }).ToList();
                            }
                            else
                            {
                                attLogsListFor = attLogsList.Where(x =>
                                {
                                    if (x.time >= attShift.date)
                                        if (x.time < (attShift.date.AddHours(24)))
                                            return !x.registered;
                                    return false;
                                }).ToList();
                            }
                            if (attLogsListFor != null && attLogsListFor.Count > 0)
                            {
                                attShift.log = " NXXS";
                                attShift.overtime = 0;                                
                                // noCycleType 2 takes the first log as the in-punch and the last
                                // as the out-punch, and counts the span as worked time; a single
                                // log gives 0. This branch does not set registered on the logs it
                                // reads.
                                if (noCycleType == 2)
                                {
                                    AttLogs attLogUserIn = attLogsListFor[0];
                                    attShift.attLogUserIn = attLogUserIn.time;
                                    if (attLogsListFor.Count > 1) //têm o mínimo de 2 marcações
                                    {
                                        var attLogUserOut = attLogsListFor.Last();
                                        attShift.attLogUserOut = attLogUserOut.time;
                                        attShift.attTime = (int)attLogUserOut.time.Subtract(attLogUserIn.time).TotalMinutes;
                                    }
                                    else
                                    {
                                        attShift.attTime = 0;
                                    }
                                    attShift.overtime = 0;
                                    attShift.overtimeIn = 0;
                                    attShift.overtimeOut = 0;
                                }
                                else
                                {
                                    if (noCycleType == 1)
                                        attShift.log += " marcação sem ciclo ";
                                    else
                                        attShift.log += " marcação sem timetable ";

                                    attShift.log += noCycleType == 1 ? " marcação sem ciclo" : " marcação sem timetable";
                                    attShift.log += " NXXS";

                                    // Pairs logs in order: even indexes start a pair and odd
                                    // indexes close it. From the third log on, each even index
                                    // clones the row and continues on the clone, so 5 logs give
                                    // row A (log 0 to log 1), row B (log 2 to log 3) and row C
                                    // (log 4 with no out).
                                    for (int i = 0; i < attLogsListFor.Count; i++)
                                    {
                                        if (i > 1 && i % 2 == 0)
                                        {
                                            attShift = (AttShifts)Attendance.Clone(attShift);
                                            attShift.id = null;
                                            attShift.idAttLogUserIn = 0;
                                            attShift.idAttLogUserOut = 0;
                                            attShift.overtime = 0;
                                            attShift.overtimeIn = 0;
                                            attShift.overtimeOut = 0;
                                            // The clone goes directly after the current row and
                                            // pos follows it, so the outer pos++ moves past every
                                            // inserted row.
                                            attShiftsList.Insert(pos + 1, attShift);
                                            pos++;
                                        }
                                        AttLogs attLog = attLogsListFor[i];
                                        attLog.registered = true;
                                        // Starting a pair clears the out-punch and resets attTime
                                        // and overtime on the row that receives it.
                                        if (i % 2 == 0)
                                        {
                                            attShift.attLogUserOut = null;
                                            attShift.attTime = 0;
                                            attShift.overtime = 0;
                                            attShift.attLogUserIn = attLog.time;
                                        }
                                        if (i % 2 == 1)
                                        {
                                            attShift.attLogUserOut = attLog.time;
                                            if (attShift.attLogUserOut != null && attShift.attLogUserIn != null)
                                            {
                                                // A positive noCycleType counts the pair as worked
                                                // time. Otherwise, when there is no timetable or it
                                                // is a holiday, the pair is counted as overtime.
                                                if (noCycleType > 0)
                                                    attShift.attTime = (int)((DateTime)attShift.attLogUserOut).Subtract((DateTime)attShift.attLogUserIn).TotalMinutes;
                                                else
                                                    attShift.overtime = (int)((DateTime)attShift.attLogUserOut).Subtract((DateTime)attShift.attLogUserIn).TotalMinutes;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Only rows with a TimeTable on a non-holiday reach this point.
                            // Exceptions are applied first, so their punch fields decide which
                            // searches below run.
                            attShift = VerifyExceptions(attShift, idHolidays, exceptionsList, daysExceptionsList, out temExcecaoInicial, out temExcecaoFinal, out List<Exceptions> lstIs, out List<Exceptions> lstOs, out List<Exceptions> lstIOs, out List<Exceptions> lstBs);

                            // The search is skipped when VerifyExceptions already filled the
                            // in-punch because of an exception covering the start.
                            if (attShift.attLogUserIn == null)
                            {
                                // The first unclaimed log accepted by attShift.IsValidIn becomes
                                // the in-punch. attLogsList is ordered by time in the query, and
                                // the chosen log is marked as claimed.
                                var attLogsListFor = attLogsList.Where(x => attShift.IsValidIn(x.time) && !x.registered).ToList();
                                if (attLogsListFor != null && attLogsListFor.Count > 0)
                                {
                                    attShift.log += " SXNS";
                                    attShift.attLogUserIn = attLogsListFor[0].time;
                                    attLogsListFor[0].registered = true;
                                    // Positive means the punch came before timeIn, and (int)
                                    // truncates toward zero. With timeIn 08:00 and lateLimit 5:
                                    // 07:40 gives overtimeIn 20, 08:03 is within tolerance, and
                                    // 08:12 gives late 12.
                                    int diferenca = (int)((DateTime)attShift.timeIn).Subtract(attLogsListFor[0].time).TotalMinutes;

                                    if (Math.Abs(diferenca) <= attShift.TimeTable.lateLimit)
                                    {
                                        attShift.log += " na tolerância de " + attShift.TimeTable.lateLimit + " min na entrada";
                                        attShift.overtimeIn = 0;
                                        attShift.late = 0;
                                    }
                                    else if (diferenca > 0)
                                    {
                                        attShift.overtimeIn = Math.Abs(diferenca);
                                        attShift.log += " extra de " + attShift.overtimeIn + " min na entrada";
                                    }
                                    else
                                    {
                                        attShift.late = Math.Abs(diferenca);
                                        attShift.log += " atrasado em " + attShift.late + " min na entrada";
                                    }
                                }
                                else
                                {
                                    attShift.attLogUserIn = null;
                                }
                            }

                            if (attShift.attLogUserOut == null)
                            {
                                // The last unclaimed log accepted by attShift.IsValidOut becomes
                                // the out-punch, so later punches replace earlier candidates.
                                List<AttLogs> attLogsListFor = attLogsList.Where(x => attShift.IsValidOut(x.time) && !x.registered).ToList<AttLogs>();
                                if (attLogsListFor != null && attLogsListFor.Count > 0)
                                {
                                    attShift.attLogUserOut = attLogsListFor[attLogsListFor.Count - 1].time;
                                    attLogsListFor[attLogsListFor.Count - 1].registered = true;
                                    // Positive means the punch came before timeOut. With timeOut
                                    // 17:00 and earlyLimit 5: 16:50 gives early 10, and 17:30
                                    // gives overtimeOut 30.
                                    int diferenca = (int)((DateTime)attShift.timeOut).Subtract(attLogsListFor[attLogsListFor.Count - 1].time).TotalMinutes;

                                    if (Math.Abs(diferenca) <= attShift.TimeTable.earlyLimit)
                                    {
                                        attShift.early = 0;
                                        attShift.overtimeOut = 0;
                                    }
                                    else if (diferenca > 0)
                                    {
                                        attShift.early = Math.Abs(diferenca);
                                    }
                                    else
                                    {
                                        attShift.overtimeOut = Math.Abs(diferenca);
                                    }

                                }
                            }
                            // An exception covering the whole shift zeroes the row, records its id
                            // and link, and skips the totals below.
                            if (idHolidays == 0 && lstIOs != null && lstIOs.Count > 0)
                            {
                                attShift.exceptionTime = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                                attShift.attLogUserIn = null;
                                attShift.attLogUserOut = null;
                                attShift.early = 0;
                                attShift.late = 0;
                                attShift.absent = 0;
                                attShift.attTime = 0;
                                attShift.overtime = 0;
                                attShift.idException = (long)lstIOs[0].id;

                                if (attShift.calcGuid == null)
                                    attShift.calcGuid = Guid.NewGuid();
                                daysExceptionsList.Add(new AttDaysExceptions()
                                {
                                    calcGuid = attShift.calcGuid,
                                    idException = attShift.idException,
                                    dtCreation = DateTime.Now
                                });

                                temTimeTable = false;
                            }

                            if (temTimeTable)
                            {
                                // Scheduled length in minutes. If either punch is missing, the
                                // whole scheduled time, less exception minutes, becomes absent.
                                int duracao = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                                if (attShift.attLogUserIn == null || attShift.attLogUserOut == null)
                                    attShift.absent = duracao - attShift.exceptionTime;
                                // Shift 08:00 to 17:00 (540 minutes) with both punches, late 12,
                                // early 10 and no exception gives attTime 518. Overtime is
                                // overtimeIn plus overtimeOut.
                                attShift.attTime = duracao - attShift.late - attShift.early - attShift.absent - attShift.exceptionTime;
                                attShift.overtime = attShift.overtimeIn + attShift.overtimeOut;
                                if (idHolidays > 0)
                                {
                                    attShift.log = " SSXS";
                                    attShift.absent = 0;
                                    attShift.overtime = attShift.attTime;
                                    attShift.attTime = 0;
                                }
                            }

                            // The covered side held the scheduled time until now, which kept the
                            // missing-punch rule from firing. It is cleared only after the totals
                            // so the saved row shows no punch there.
                            if (temExcecaoInicial)
                                attShift.attLogUserIn = null;
                            if (temExcecaoFinal)
                                attShift.attLogUserOut = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error text goes into the row's log and the row keeps whatever values it
                    // had reached.
                    attShift.log += ex.Message;
                }
                // Also steps past rows merged by CalculateWithCycleType2 and rows inserted as
                // clones.
                pos++;
            }
        }

        /// <summary>
        /// Per-row matcher for the AttShifts, AttLogs, holiday and exception lists, built on
        /// AttShifts.IsValid, CalcIn and CalcOut. Each row first takes the unclaimed logs its
        /// IsValid accepts. With none, it falls back to the whole calendar day's logs, or to
        /// exception and holiday checks when that day has no logs either. Otherwise it walks the
        /// accepted logs, folding exceptions at the start and end into the row and sending each log
        /// to CalcIn or CalcOut by its minute of day.
        /// </summary>
        public static void AttWorkLog(List<AttShifts> attShiftsList, List<AttLogs> attLogsList, List<Holidays> holidaysList, List<Exceptions> exceptionsList, List<AttDaysExceptions> daysExceptionsList)
        {
            for (int i = 0; i < attShiftsList.Count; i++)
            {
                AttShifts attShift = attShiftsList[i];
                long idHolidays = 0;
                Holidays itemOfHolidays = holidaysList.Find(x => (x.date == attShift.date));
                if (itemOfHolidays != null)
                    idHolidays = (long)itemOfHolidays.id;

                // Logs are claimed through their registered flag, so a log used by one row is not
                // offered to later rows.
                var attLogsListFor = attLogsList.Where(x => attShift.IsValid(x.time) && !x.registered).ToList();
                if (attLogsListFor.Count == 0)
                {
                    // The fallback window runs from midnight to 23:59:59 of the row's date and
                    // ignores registered.
                    var attLogsListForNormal = attLogsList.Where(x => (x.time >= attShift.date) && (x.time <= (attShift.date.AddHours(23).AddMinutes(59).AddSeconds(59)))).ToList();
                    if (attLogsListForNormal.Count > 0)
                    {
                        // With a TimeTable but no valid log, the day's logs are only noted in the
                        // log text and not counted.
                        if (attShift.TimeTable != null)
                        {
                            attShift.log += " marcações inválidas";
                        }
                        else
                        {
                            // Without a TimeTable, the day's logs are paired through CalcIn and
                            // CalcOut. From the third log on, each even index works on a fresh
                            // clone of the original row.
                            AttShifts currentShift = attShift;
                            currentShift.log += " marcação sem timetable";
                            currentShift.log += " NXXS";

                            for (int j = 0; j < attLogsListForNormal.Count; j++)
                            {
                                if (j > 1 && j % 2 == 0)
                                {
                                    currentShift = (AttShifts)Attendance.Clone(attShift);
                                    currentShift.id = null;
                                    currentShift.idAttLogUserIn = 0;
                                    currentShift.idAttLogUserOut = 0;
                                    currentShift.overtime = 0;
                                    currentShift.overtimeIn = 0;
                                    currentShift.overtimeOut = 0;
                                    // The clone is inserted before the original row and i moves
                                    // back onto the original, so the loop continues after it;
                                    // clones end up ahead of it in the list.
                                    attShiftsList.Insert(i, currentShift);
                                    i++;
                                }
                                AttLogs attLog = attLogsListForNormal[j];
                                if (j % 2 == 0)
                                    currentShift.CalcIn(currentShift, attLog, 0);
                                if (j % 2 == 1)
                                    currentShift.CalcOut(currentShift, attLog, 0);
                            }
                        }
                    }
                    else if (attShift.TimeTable != null)
                    {
                        // No logs that day: exceptions are looked for at the scheduled start and
                        // end, taking only the first match for each.
                        long idException = 0;
                        Exceptions itemOfException = exceptionsList.Find(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyStart) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyStart) <= x.endTime));
                        Exceptions itemOfExceptionSec = exceptionsList.Find(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) <= x.endTime));

                        // With no exception, a holiday only gets its id recorded; otherwise the
                        // whole scheduled time becomes absent.
                        if (itemOfException == null && itemOfExceptionSec == null)
                        {
                            if (idHolidays > 0)
                            {
                                attShift.idHolidays = idHolidays;
                                attShift.log += " SSNN";
                            }
                            else
                            {
                                attShift.absent = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                                attShift.log += " SNNN";
                            }
                        }
                        else
                        {
                            if (idHolidays > 0)
                            {
                                // A holiday with an exception counts the whole scheduled time as
                                // worked time.
                                attShift.attTime = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                                attShift.idHolidays = idHolidays;
                                attShift.log += " SSSN";
                            }
                            else
                            {
                                attShift.log += " SNSN";
                            }

                            // The end link is added first and the start link second. When both
                            // exist, idException ends up as the start exception's id.
                            if (itemOfExceptionSec != null)
                            {
                                idException = (long)itemOfExceptionSec.id;

                                if (attShift.calcGuid == null)
                                    attShift.calcGuid = Guid.NewGuid();
                                daysExceptionsList.Add(new AttDaysExceptions()
                                {
                                    calcGuid = attShift.calcGuid,
                                    idException = (long)itemOfExceptionSec.id,
                                    dtCreation = DateTime.Now
                                });
                            }
                            if (itemOfException != null)
                            {
                                idException = (long)itemOfException.id;

                                if (attShift.calcGuid == null)
                                    attShift.calcGuid = Guid.NewGuid();
                                daysExceptionsList.Add(new AttDaysExceptions()
                                {
                                    calcGuid = attShift.calcGuid,
                                    idException = (long)itemOfException.id,
                                    dtCreation = DateTime.Now
                                });
                            }
                            attShift.idException = idException;
                        }
                    }
                    else
                    {
                        attShift.log += " NNNN";
                    }
                }
                else
                {
                    // Every accepted log is claimed and written into the row's log text, with its
                    // original or manual source id and any reason. The loop records whether any
                    // in-punch or out-punch was matched.
                    bool temTimeIn = false;
                    bool temTimeOut = false;
                    for (int j = 0; j < attLogsListFor.Count; j++)
                    {
                        AttLogs attLog = attLogsListFor[j];
                        attLog.registered = true;

                        // The first log starts the text; later ones are added on new lines.
                        if (attShift.log == null)
                            attShift.log = attLog.time.ToString("! dd/MM/yyyy HH:mm ");
                        else
                            attShift.log += attLog.time.ToString("\r\n+ dd/MM/yyyy HH:mm ");

                        if (attLog.idLogOriginal > 0)
                            attShift.log += "(original:" + attLog.idLogOriginal.ToString() + ") ";
                        if (attLog.idLogChange > 0)
                            attShift.log += "(manual:" + attLog.idLogChange.ToString() + ") ";
                        if (!string.IsNullOrEmpty(attLog.reason))
                            attShift.log += attLog.reason + " ";

                        List<Exceptions> itemOfExceptionIni = null;
                        List<Exceptions> itemOfExceptionSec = null;

                        // Start exceptions are gathered once per row, the earliest start and
                        // latest end among those covering the scheduled start. The current log
                        // then goes to CalcIn. This branch reads TimeTable, so it expects rows
                        // that have one.
                        if (attShift.exceptionTimeInBegin == null)
                        {
                            itemOfExceptionIni = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyStart) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyStart) <= x.endTime)).ToList();
                            if (itemOfExceptionIni != null && itemOfExceptionIni.Count > 0)
                            {
                                foreach (Exceptions itemOfException in itemOfExceptionIni)
                                {
                                    if (attShift.exceptionTimeInBegin == null)
                                        attShift.exceptionTimeInBegin = itemOfException.startTime;
                                    else
                                    {
                                        if (itemOfException.startTime < attShift.exceptionTimeInBegin)
                                            attShift.exceptionTimeInBegin = itemOfException.startTime;
                                    }

                                    if (attShift.exceptionTimeInEnd == null)
                                        attShift.exceptionTimeInEnd = itemOfException.endTime;
                                    else
                                    {
                                        if (itemOfException.endTime > attShift.exceptionTimeInEnd)
                                            attShift.exceptionTimeInEnd = itemOfException.endTime;
                                    }

                                    if (attShift.calcGuid == null)
                                        attShift.calcGuid = Guid.NewGuid();
                                    daysExceptionsList.Add(new AttDaysExceptions()
                                    {
                                        calcGuid = attShift.calcGuid,
                                        idException = (long)itemOfException.id,
                                        dtCreation = DateTime.Now
                                    });
                                }
                                attShift.log += " com exceção que contém inicio";
                                temTimeIn = true;
                                attShift.CalcIn(attShift, attLog, idHolidays);
                            }
                        }

                        // Same gathering for exceptions covering the scheduled end; the current
                        // log then goes to CalcOut.
                        if (attShift.exceptionTimeOutEnd == null)
                        {
                            itemOfExceptionSec = exceptionsList.Where(x => (attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) >= x.startTime && attShift.date.AddMinutes(attShift.TimeTable.dutyEnd) <= x.endTime)).ToList();
                            if (itemOfExceptionSec != null && itemOfExceptionSec.Count > 0)
                            {
                                foreach (Exceptions itemOfException in itemOfExceptionSec)
                                {
                                    if (attShift.exceptionTimeOutBegin == null)
                                        attShift.exceptionTimeOutBegin = itemOfException.startTime;
                                    else
                                    {
                                        if (itemOfException.startTime < attShift.exceptionTimeOutBegin)
                                            attShift.exceptionTimeOutBegin = itemOfException.startTime;
                                    }

                                    if (attShift.exceptionTimeOutEnd == null)
                                        attShift.exceptionTimeOutEnd = itemOfException.endTime;
                                    else
                                    {
                                        if (itemOfException.endTime > attShift.exceptionTimeOutEnd)
                                            attShift.exceptionTimeOutEnd = itemOfException.endTime;
                                    }

                                    if (attShift.calcGuid == null)
                                        attShift.calcGuid = Guid.NewGuid();
                                    daysExceptionsList.Add(new AttDaysExceptions()
                                    {
                                        calcGuid = attShift.calcGuid,
                                        idException = (long)itemOfException.id,
                                        dtCreation = DateTime.Now
                                    });
                                }
                                attShift.log += " com exceção que contém fim";
                                temTimeOut = true;
                                attShift.CalcOut(attShift, attLog, idHolidays);
                            }
                        }

                        // Once both ends are covered by exceptions, the remaining logs are not
                        // processed for this row.
                        if (attShift.exceptionTimeInBegin != null && attShift.exceptionTimeOutEnd != null)
                            break;


                        // A log inside any exception has its time replaced by the row's scheduled
                        // timeIn. This changes the shared AttLogs object itself, so later reads of
                        // that log in this run see the new time.
                        Exceptions itemOfException2 = exceptionsList.Find(x => (x.startTime <= attLog.time && x.endTime >= attLog.time));
                        if (itemOfException2 != null)
                        {
                            attShift.idException = (long)itemOfException2.id;
                            attShift.log += " exception " + itemOfException2.reason;
                            attLog.time = (DateTime)attShift.timeIn;
                        }

                        // Minute of day with seconds dropped: a log at 08:07:45 gives 487.
                        int mimNow = (int)attLog.time.AddSeconds(-attLog.time.Second).Subtract(attLog.time.Date).TotalMinutes;
                        // A side already covered by an exception does not take another punch; a
                        // log valid for neither side is only noted.
                        if (attShift.TimeTable.IsValidIn(mimNow) && attShift.exceptionTimeInBegin == null)
                        {
                            temTimeIn = true;
                            attShift.CalcIn(attShift, attLog, idHolidays);
                        }
                        else if (attShift.TimeTable.IsValidOut(mimNow) && attShift.exceptionTimeOutEnd == null)
                        {
                            temTimeOut = true;
                            attShift.CalcOut(attShift, attLog, idHolidays);
                        }
                        else
                        {
                            attShift.log += " Inválido para o período ";
                        }
                    }
                    // If only one side was matched, the whole scheduled length is added to absent:
                    // 540 minutes for 08:00 to 17:00.
                    if ((temTimeIn && !temTimeOut) || (!temTimeIn && temTimeOut))
                    {
                        int diferenca = (int)((DateTime)attShift.timeOut).Subtract((DateTime)attShift.timeIn).TotalMinutes;
                        attShift.absent += diferenca;
                    }
                }

                // exceptionTime is the full span of the start exceptions plus the full span of the
                // end exceptions. Start 07:00 to 09:00 and end 16:00 to 18:00 give 120 + 120 =
                // 240.
                if (attShift.exceptionTimeInBegin != null && attShift.exceptionTimeInEnd != null)
                    attShift.exceptionTime = (int)((DateTime)attShift.exceptionTimeInEnd).Subtract((DateTime)attShift.exceptionTimeInBegin).TotalMinutes;
                if (attShift.exceptionTimeOutBegin != null && attShift.exceptionTimeOutEnd != null)
                    attShift.exceptionTime += (int)((DateTime)attShift.exceptionTimeOutEnd).Subtract((DateTime)attShift.exceptionTimeOutBegin).TotalMinutes;
            }
        }

        /// <summary>
        /// Links each exception entry to its day by looking up the AttDays row saved with the same
        /// calcGuid, then saves the entry. It must run after the AttDays rows are saved.
        /// </summary>
        private static void UpdateAttDaysInExceptions(List<AttDaysExceptions> attDaysExceptionsList, List<AttDays> attDaysList)
        {
            foreach (var attDaysExceptions in attDaysExceptionsList)
            {
                // One query per entry. If no AttDays row has that calcGuid, the fallback gives
                // idAttDays 0.
                long idAttDays = Util.GetLong(DAL.ExecuteScalar("SELECT ID FROM ATTDAYS WHERE CALCGUID = @value1", attDaysExceptions.calcGuid), 0);
                attDaysExceptions.idAttDays = idAttDays;
                DAL.Save<AttDaysExceptions>(attDaysExceptions);
            }
        }

        /// <summary>
        /// Rounds a total in seconds to whole hours. Setting 2 rounds up and setting 3 rounds down;
        /// any other setting, and any zero or negative total, leaves the value unchanged.
        /// </summary>
        private static int Arredondar(int tempoSegundos, int configuracao)
        {
            if (tempoSegundos > 0)
            {
                if (configuracao == 2)
                {
                    // 5400 seconds (1.5 hours) becomes 7200 with setting 2 and 3600 with setting
                    // 3.
                    tempoSegundos = Convert.ToInt32(Math.Ceiling(tempoSegundos / 3600.0) * 3600);
                }
                if (configuracao == 3)
                {
                    tempoSegundos = Convert.ToInt32(Math.Floor(tempoSegundos / 3600.0) * 3600);
                }
            }
            return tempoSegundos;
        }

        /// <summary>
        /// Fills each AttDays row from the shift rows with the same date. The punches of the first
        /// and second shift go into the dt1 and dt2 fields, and the minute counters of all that
        /// day's shifts are added in as seconds. Exception links are moved onto the day's calcGuid,
        /// and each total is then rounded by its own setting.
        /// </summary>
        private static void SumAttDays(List<AttDays> attDaysList, List<AttShifts> attShiftsList, List<AttDaysExceptions> daysExceptionsList, int arredondamentoHorasTrabalhadas, int arredondamentoHorasExtras, int arredondamentoHorasAtrasos, int arredondamentoHorasSaidaAntecipada, int arredondamentoHorasAusencia, int arredondamentoHorasAfastamento)
        {
            foreach (AttDays attDay in attDaysList)
            {
                // Keeps the incoming order, which CalculateUser sorts by date and then timeIn, so
                // i counts shifts within the day in time order.
                List<AttShifts> attShiftsDaysTemp = attShiftsList.Where(x => (x.date == attDay.date)).ToList();
                if (attShiftsDaysTemp != null && attShiftsDaysTemp.Count > 0)
                {
                    int i = 1;
                    foreach (AttShifts attShiftsTemp in attShiftsDaysTemp)
                    {
                        // Only the first two shifts fill punch fields. A third or later shift adds
                        // to the totals only.
                        if (i == 1)
                        {
                            if (attShiftsTemp.attLogUserIn != null)
                            {
                                attDay.dt1Begin = attShiftsTemp.attLogUserIn;
                            }
                        }
                        if (i == 1)
                        {
                            if (attShiftsTemp.attLogUserOut != null)
                            {
                                attDay.dt1End = attShiftsTemp.attLogUserOut;
                            }
                        }
                        if (i == 2)
                        {
                            if (attShiftsTemp.attLogUserIn != null)
                            {
                                attDay.dt2Begin = attShiftsTemp.attLogUserIn;
                            }
                        }
                        if (i == 2)
                        {
                            if (attShiftsTemp.attLogUserOut != null)
                            {
                                attDay.dt2End = attShiftsTemp.attLogUserOut;
                            }
                        }

                        // Shift counters are minutes; multiplying by 60 turns them into the day's
                        // seconds.
                        attDay.lateSeconds += attShiftsTemp.late * 60;
                        attDay.earlySeconds += attShiftsTemp.early * 60;
                        attDay.absentSeconds += attShiftsTemp.absent * 60;
                        attDay.overtimeSeconds += attShiftsTemp.overtime * 60;
                        attDay.attTimeSeconds += attShiftsTemp.attTime * 60;

                        // Any shift with a nonzero holiday id sets the day's holiday; the last
                        // such shift wins.
                        if (attShiftsTemp.idHolidays != 0)
                        {
                            attDay.idHoliday = attShiftsTemp.idHolidays;
                        }

                        attDay.exceptionSeconds += attShiftsTemp.exceptionTime * 60;
                        if (attShiftsTemp.idException != 0)
                        {
                            // The first shift with an exception gives its calcGuid to the day.
                            if (attDay.calcGuid == null)
                            {
                                attDay.calcGuid = attShiftsTemp.calcGuid;
                            }
                            else
                            {
                                // Links from later shifts are re-pointed to the day's calcGuid, so
                                // UpdateAttDaysInExceptions finds this day for them. If shifts A
                                // and B both have exceptions, the day takes A's guid and B's links
                                // are changed to it; the grouping in CalculateUser then drops
                                // duplicates that now share a key.
                                List<AttDaysExceptions> daysExceptionsTemp = daysExceptionsList.Where(x => (x.calcGuid == attShiftsTemp.calcGuid)).ToList();
                                foreach (var daysException in daysExceptionsTemp)
                                {
                                    daysException.calcGuid = attDay.calcGuid;
                                }
                            }
                        }
                        i++;
                    }
                }


                // Rounding happens once per day, after every shift has been added in.
                attDay.attTimeSeconds = Arredondar(attDay.attTimeSeconds, arredondamentoHorasTrabalhadas);
                attDay.overtimeSeconds = Arredondar(attDay.overtimeSeconds, arredondamentoHorasExtras);
                attDay.lateSeconds = Arredondar(attDay.lateSeconds, arredondamentoHorasAtrasos);
                attDay.earlySeconds = Arredondar(attDay.earlySeconds, arredondamentoHorasSaidaAntecipada);
                attDay.absentSeconds = Arredondar(attDay.absentSeconds, arredondamentoHorasAusencia);
                attDay.exceptionSeconds = Arredondar(attDay.exceptionSeconds, arredondamentoHorasAfastamento);
                
            }
        }

        /// <summary>
        /// Fills rows that have no log text yet: a holiday in range gives a holiday note, an
        /// exception covering the whole scheduled time gives an exception note, and with neither, a
        /// row without a timetable is a day off while one with a timetable is marked missed with
        /// its TimeTable.value as absent. A row that already has log text gets absent =
        /// TimeTable.value - attTime when the two differ; value 480 and attTime 450 give 30.
        /// </summary>
        private static void AttNotWork(List<AttShifts> atts, List<Exceptions> afastamentos, List<Holidays> feriados)
        {
            foreach (AttShifts att in atts)
            {
                if (att.log == null)
                {
                    att.log = att.date.ToString("- dd/MM/yyyy");
                    // Matches against unexpanded holidays by their day range. A holiday on day D
                    // with days 3 covers D to D+2; days 0 matches no date.
                    Holidays holidays = feriados.Find(f => f.date <= att.date && f.date.AddDays(f.days - 1) >= att.date);
                    if (holidays != null)
                    {
                        att.idHolidays = (long)holidays.id;
                        att.log += " holiday " + holidays.name;
                    }
                    // Needs the exception to span the row's whole scheduled time. With a null
                    // timeIn or timeOut, the lifted comparison is false and nothing matches.
                    Exceptions afastamento = afastamentos.Find(a => a.startTime <= att.timeIn && a.endTime >= att.timeOut);
                    if (afastamento != null)
                    {
                        att.idException = (long)afastamento.id;
                        att.log += " exception " + afastamento.reason;
                    }
                    if (holidays == null && afastamento == null)
                    {
                        if (att.TimeTable == null)
                        {
                            att.log += " day off";
                        }
                        else
                        {
                            att.log += " miss " + att.TimeTable.explain;
                            // A missed scheduled day counts the timetable's full value as absent.
                            att.absent = att.TimeTable.value;
                        }
                    }
                }
                else if (att.attTime != att.TimeTable.value)
                {
                    // Reached for rows that already have log text, and it reads TimeTable.value,
                    // so those rows need a TimeTable.
                    att.absent = att.TimeTable.value - att.attTime;
                }
            }
        }
    }
}

/*
 * Defines the schedule data behind attendance: TimeTables holds one duty period with its check-in
 * and check-out windows, Shifts arranges those periods into a cycle of numbered days, and PayCodes
 * seeds a fixed set of pay codes. A Shifts object keeps its entries in a private list. Add fills
 * that list only after it validates each period and rejects overlaps on the same cycle day, then
 * re-sorts it and mirrors it into TimeShiftList. Saving and loading go through the IDAL hooks,
 * which hand the list to TimeShifts for storage and rebuild it through Add on load. MakeDay and
 * MakeDays then expand a cycle into AttShifts records for a range of dates.
 */
using System;
using System.Linq;
using System.Data.Common;
using BrileDex.iDSecure.db;
using System.Collections.Generic;
using System.Xml.Serialization;
using BrileDex.iDSecure.Tools;
using System.Data;
using System.Globalization;
using System.Runtime.Serialization;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// A duty period whose times are held as minute counts, where adding 1440 moves a time one day
    /// later; Validate normalises the windows around dutyStart and dutyEnd and may rewrite several
    /// fields in place.
    /// </summary>
    [Table]
    public class TimeTables : DALobject, IDAL
    {
        [Column(IsIdentity = true, IsPrimaryKey = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }

        /// <summary>
        /// The check-in window runs from checkInBegin to checkInEnd around dutyStart, and the
        /// check-out window runs from checkOutBegin to checkOutEnd around dutyEnd; IsValidIn and
        /// IsValidOut test against these bounds.
        /// </summary>
        [Column]
        public int checkInBegin { get; set; }
        [Column]
        public int dutyStart { get; set; }
        [Column]
        public int checkInEnd { get; set; }
        [Column]
        public int lateLimit { get; set; }
        [Column]
        public int checkOutBegin { get; set; }
        [Column]
        public int dutyEnd { get; set; }
        [Column]
        public int checkOutEnd { get; set; }
        [Column]
        public int earlyLimit { get; set; }
        [Column]
        public bool nightShift { get; set; }
        /// <summary>
        /// When left at zero, Validate fills this with the duty length in minutes, e.g. 480 for a
        /// period from 480 to 960.
        /// </summary>
        [Column]
        public int value { get; set; }
        /// <summary>
        /// Validate sets this to 1 when it is left at zero.
        /// </summary>
        [Column]
        public double workDay { get; set; }

        public override string TAG
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// String views of the minute fields, converted through Extender in both directions; each
        /// setter overwrites the underlying minute column.
        /// </summary>
        public string HcheckInBegin
        {
            get { return Extender.ToHour(checkInBegin); }
            set { checkInBegin = value.ToMinutes(); }
        }

        public string HdutyStart
        {
            get { return Extender.ToHour(dutyStart); }
            set { dutyStart =value.ToMinutes(); }
        }

        public string HcheckInEnd
        {
            get { return Extender.ToHour(checkInEnd); }
            set { checkInEnd =value.ToMinutes(); }
        }

        public string HcheckOutBegin
        {
            get { return Extender.ToHour(checkOutBegin); }
            set { checkOutBegin =value.ToMinutes(); }
        }

        public string HdutyEnd
        {
            get { return Extender.ToHour(dutyEnd); }
            set { dutyEnd = value.ToMinutes(); }
        }

        public string HcheckOutEnd
        {
            get { return Extender.ToHour(checkOutEnd); }
            set { checkOutEnd =value.ToMinutes(); }
        }


        /// <summary>
        /// Display text built only from dutyStart and dutyEnd; the setter discards its input, so
        /// only the computed form is ever returned.
        /// </summary>
        public string explain
        {
            get { return Extender.ToHour(dutyStart) + " - " + Extender.ToHour(dutyEnd); }
            set { }
        }

        /// <summary>
        /// Checks both duty ends against the range 0 to 2880, normalises the period in place, then
        /// returns ST.OK or the first failing status; callers such as Shifts.Add rely on the
        /// corrected fields afterwards.
        /// </summary>
        public ST Validate()
        {
            if (dutyStart < 0 || dutyStart > 2880)
                return ST.TTStart;

            if (dutyEnd < 0 || dutyEnd > 2880)
                return ST.TTEnd;

            // An end before the start marks a period that crosses midnight, so the end and the
            // check-out window move forward 1440 to keep later comparisons ordered; for 1320 to
            // 360, dutyEnd becomes 1800. A repeated call then sees dutyEnd above dutyStart and
            // does not shift again.
            if (dutyEnd < dutyStart)
            {
                dutyEnd += 1440;
                checkOutBegin += 1440;
                checkOutEnd += 1440;
            }
            else if (dutyEnd == dutyStart)
                return ST.TTInvalid;

            if (value == 0)
                value = dutyEnd - dutyStart;

            if (workDay == 0)
                workDay = 1;

            // A check-in window that opens after the duty start is reset to open an hour earlier,
            // floored at 0; for dutyStart 30 this gives -30, then 0, and the final guard below
            // raises it to 30.
            if (checkInBegin > dutyStart)
            {
                checkInBegin = dutyStart - 60;
                if (checkInBegin < 0)
                    checkInBegin = 0;
            }

            // A check-in window that closes before the duty start is reset to close an hour after
            // it, capped at 1439.
            if (checkInEnd < dutyStart)
            {
                checkInEnd = dutyStart + 60;
                if (checkInEnd > 1439)
                    checkInEnd = 1439;
            }

            if (checkOutBegin > dutyEnd)
            {
                checkOutBegin = dutyEnd - 60;
                if (checkOutBegin < 0)
                    checkOutBegin = 0;
            }

            // For a period shifted past midnight the cap wins: dutyEnd 1800 gives 1860, which is
            // capped to 1439, and the guard below then sets checkOutEnd to 1800.
            if (checkOutEnd < dutyEnd)
            {
                checkOutEnd = dutyEnd + 60;
                if (checkOutEnd > 1439)
                    checkOutEnd = 1439;
            }

            // Final guard: checkInBegin ends up neither after dutyStart nor at zero or below, and
            // checkOutEnd ends up not before dutyEnd.
            if (checkInBegin > dutyStart || checkInBegin <= 0)
                checkInBegin = dutyStart;
            if (checkOutEnd < dutyEnd || checkOutEnd <= 0)
                checkOutEnd = dutyEnd;
            return ST.OK;
        }

        public bool IsValidIn(int time)
        {
            return IsBetween(checkInBegin, checkInEnd, time);
        }

        public bool IsValidOut(int time)
        {
            return IsBetween(checkOutBegin, checkOutEnd, time);
        }

        public bool IsValid(int time)
        {
            return IsBetween(checkInBegin, checkOutEnd, time);
        }

        /// <summary>
        /// Both bounds are inclusive, and the time passed in must use the same minute scale as the
        /// fields, including the 1440 offset for periods past midnight.
        /// </summary>
        private static bool IsBetween(int Begin, int End, int time)
        {
            return ((Begin <= time) && (time <= End));
        }

        public override string ToString()
        {
            return name + ": " + explain;
        }

        /// <summary>
        /// Persistence hook: it runs the normalising Validate, so the saved row carries the
        /// corrected values, and it turns any status other than OK into a DALException.
        /// </summary>
        void IDAL.Validate(DbConnection db)
        {
            ST st = Validate();
            if (st != ST.OK)
                throw new DALException(st, "Turno inválido");
        }

        /// <summary>
        /// Refuses deletion while any TimeShifts row refers to this period through idTimeTable.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            if (DAL.Count<TimeShifts>("idTimeTable=" + id.ToString(), name) > 0)
                throw new DALException("Esse turno está sendo usado em algum ciclo");
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }
    }

    /// <summary>
    /// A cycle of TimeShifts entries, where each entry places a TimeTables period on a numbered
    /// cycle day; the cycle kind in type decides how a calendar date maps to that number.
    /// </summary>
    [Table]
    public class Shifts : DALobject, IDAL, IDALTest
    {
        /// <summary>
        /// Working copy used by Add, the overlap checks and MakeDay; TimeShiftList is a sorted
        /// array snapshot of it, refreshed after every successful Add.
        /// </summary>
        private List<TimeShifts> timeList;

        [Column(IsIdentity = true, IsPrimaryKey = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }

        //0-Day;1-Week;2-Month
        [Column]
        public int type { get; set; }

        //Número de ciclos se for Day
        [Column]
        public int cycles { get; set; }

        //Data inicial se for Day
        [Column, IgnoreDataMember]
        public DateTime? start { get; set; }

        [IgnoreDataMember]
        public CycleTypes CycleType
        {
            get { return (CycleTypes)type; }
            set { type = (int)value; }
        }

        public override string TAG
        {
            get
            {
                return CycleType.ToString() + " " + name;
            }
        }

        /// <summary>
        /// Start date as short-date text in the culture named by Config.Language; empty text clears
        /// it.
        /// </summary>
        public string jsonStart
        {
            get
            {
                if (start.HasValue)
                    return start.Value.ToString("d", new CultureInfo(Config.Language));
                else
                    return "";
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    start = DateTime.Parse(value, new CultureInfo(Config.Language));
                else
                    start = null;
            }
        }

        public TimeShifts[] TimeShiftList { get; set; }

        /// <summary>
        /// Must run before the list is rebuilt, because Add only appends to whatever timeList
        /// already holds.
        /// </summary>
        public void ClearTimeTables()
        {
            TimeShiftList = null;
            timeList = new List<TimeShifts>();
        }

        /// <summary>
        /// Validates the entry's period, stamps the entry with this cycle's id and with the
        /// period's id, name and explain, checks the cycle day against the cycle kind, and rejects
        /// overlaps with entries on the same day before appending. Validate normalises the period
        /// in place before any comparison is made.
        /// </summary>
        public ST Add(TimeShifts ts)
        {
            TimeTables tt = ts.TimeTable;
            if (tt == null)
                return ST.TTNotExist;

            //Validar o objeto de TimeTables
            ST st = tt.Validate();
            if (st != ST.OK)
                return st;


            if (id.HasValue)
                ts.idShift = id.Value;

            ts.idTimeTable = tt.id.Value;
            ts.name = tt.name;
            ts.explain = tt.explain;

            //Se a lista não existe instancia um novo
            if (timeList == null)
                timeList = new List<TimeShifts>();

            // Allowed days are 1 to cycles for Day, 1 to 7 for Week and 1 to 31 for Month; a day
            // below 1 returns TSMAXMONTH for every kind.
            if (CycleType == CycleTypes.Day && ts.cycleDay > cycles)
                return ST.TSMAXCYCLE;

            if (CycleType == CycleTypes.Week && ts.cycleDay > 7)
                return ST.TSMAXWEEK;

            if (CycleType == CycleTypes.Month && ts.cycleDay > 31)
                return ST.TSMAXMONTH;

            if (ts.cycleDay < 1)
                return ST.TSMAXMONTH;


            // Overlap uses each period's full window from checkInBegin to checkOutEnd, and only
            // entries with the same cycleDay are compared. TTEA means an existing window ends
            // inside the new one, TTEB means one starts inside it, and TTEC means the new window
            // lies within an existing one. Because the checks run in this order, a new window that
            // fully covers an existing one reports TTEA.
            Func<TimeShifts, Int32> inAux = t => t.TimeTable.checkInBegin;
            Func<TimeShifts, Int32> outAux = t => t.TimeTable.checkOutEnd;

            Int32 checkInIni = tt.checkInBegin;
            Int32 checkOutEnd = tt.checkOutEnd;

            
            if (timeList.Find(t => ts.cycleDay == t.cycleDay && (checkInIni < outAux(t) && outAux(t) <= checkOutEnd)) != null)
                return ST.TTEA;

            if (timeList.Find(t => ts.cycleDay == t.cycleDay && (checkInIni < inAux(t) && inAux(t) <= checkOutEnd)) != null)
                return ST.TTEB;

            if (timeList.Find(t => ts.cycleDay == t.cycleDay && inAux(t) <= checkInIni && checkOutEnd <= outAux(t)) != null)
                return ST.TTEC;

            // Sorting after each append keeps TimeShiftList ordered and in step with timeList.
            timeList.Add(ts);
            SortTimeTables();

            return ST.OK;
        }

        /// <summary>
        /// Orders entries by cycleDay*1440 + dutyStart, so day 1 at 1320 (2760) comes before day 2
        /// at 480 (3360).
        /// </summary>
        private void SortTimeTables()
        {
            timeList.Sort((t1, t2) =>
            {
                return ((t1.cycleDay * 24 * 60) + t1.TimeTable.dutyStart) - ((t2.cycleDay * 24 * 60) + t2.TimeTable.dutyStart);
            });
            TimeShiftList = timeList.ToArray();
        }

        /// <summary>
        /// Empties the list and re-runs Add over a copy of the current entries, so every rule is
        /// checked again against the current periods; the first failure throws with that entry's
        /// text. Entries added before a failure stay in the rebuilt list.
        /// </summary>
        public void Test(long idOperator)
        {
            if (TimeShiftList == null)
                return;

            TimeShifts[] cp = new TimeShifts[TimeShiftList.Length];
            TimeShiftList.CopyTo(cp, 0);

            ClearTimeTables();

            for (int a = 0; a < cp.Length; a++)
            {
                ST st = Add(cp[a]);
                if (st != ST.OK)
                    throw new DALException(st, cp[a].ToString());
            }
        }

        //Para os IDALs
        public void Validate(DbConnection db = null)
        {
            // A Day cycle needs cycles of at least 1, because GetDayFromDate takes the remainder
            // by it.
            if (CycleType == CycleTypes.Day && cycles < 1)
                throw new DALException("O número de ciclos deve ser no mínimo 1 dia ciclo definido");

            Test(0);
        }

        public void CanDelete(long id, long idOperator)
        {
            if (DAL.Count<UserShifts>("idShift=" + id.ToString(), name) > 0)
                throw new DALException("Há usuários alocado para esse ciclo");
        }

        /// <summary>
        /// Stores the entries through TimeShifts.Set after the row itself is saved; Set also
        /// deletes entries that were removed.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            TimeShifts.Set(this, idOperator);
        }

        /// <summary>
        /// Rebuilds timeList from the stored rows through Add, so MakeDay has entries to use.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            TimeShifts.Fill(this);
        }

        /// <summary>
        /// Maps a date to a cycle day number. Week gives DayOfWeek plus 1, so Sunday is 1 and
        /// Saturday is 7; Month gives the day of the month; Day counts the days since start modulo
        /// cycles, plus 1, which needs start to be set. With cycles 3, a date five days after start
        /// gives 5 % 3 + 1 = 3.
        /// </summary>
        public int GetDayFromDate(DateTime dt)
        {

            if (this.CycleType == CycleTypes.Week)
            {
                return (int)dt.DayOfWeek + 1;
            }
            else if (this.CycleType == CycleTypes.Month)
            {
                return dt.Day;
            }
            else
            {

                var v = (int)(dt.Date.Subtract(start.Value).TotalDays % cycles) + 1;
                return v;
            }
        }

        /// <summary>
        /// Returns the attendance shifts for one date. A positive noCycleType skips the cycle and
        /// yields a single record from AttShifts.FromDate, and a day with no entries does the same.
        /// It reads timeList, so the cycle must first be filled through Add or LoadComplete.
        /// </summary>
        public AttShifts[] MakeDay(DateTime dt, long idUser, List<Holidays> holidaysList, int noCycleType)
        {
            int day = GetDayFromDate(dt);

            if (noCycleType > 0)
            {
                return new AttShifts[] { AttShifts.FromDate(dt, idUser) };
            }

            TimeShifts[] tt = timeList.Where(t => t.cycleDay == day).ToArray();

            if (tt.Length == 0)
            {
                if (holidaysList != null)
                    holidaysList.Find(x => x.date == dt);

                return new AttShifts[] { AttShifts.FromDate(dt, idUser) };
            }


            AttShifts[] sf = new AttShifts[tt.Length];

            for (int a = 0; a < tt.Length; a++)
            {
                // When the date matches a holiday, the loop stops at the first entry and returns a
                // single record spanning that entry's checkInBegin to checkOutEnd in place of the
                // per-period records.
                if (holidaysList != null)
                {
                    if (holidaysList.Find(x => x.date == dt) != null)
                    {
                        return new AttShifts[] { AttShifts.FromDateWithTimes(dt, tt[a].TimeTable.checkInBegin, tt[a].TimeTable.checkOutEnd, idUser) };
                    }
                }
                // Otherwise it builds one record per entry, in the order set by SortTimeTables.
                sf[a] = AttShifts.FromTimeTable(tt[a].TimeTable, dt, idUser);
            }

            return sf;
               
        }

        /// <summary>
        /// Runs MakeDay for every date from inicio to fim inclusive and joins the results.
        /// </summary>
        public List<AttShifts> MakeDays(long idUser, DateTime inicio, DateTime fim, List<Holidays> holidaysList, int noCycleType)
        {

            // Counts whole days between the two dates: fim two days after inicio gives 2, so the
            // loop runs three times. Each generated date keeps inicio's time of day.
            int qtd = (int)fim.Date.Subtract(inicio.Date).TotalDays;
            List<AttShifts> forAtt = new List<AttShifts>();
            for (int a = 0; a <= qtd; a++)
            {
                DateTime dtAux = inicio.AddDays(a);

                AttShifts[] sf = MakeDay(dtAux, idUser, holidaysList, noCycleType);

                forAtt.AddRange(sf);
            }

            return forAtt;
        }

        /// <summary>
        /// Creates one AttDays per date in the same inclusive range, each stamped with the current
        /// time; no cycle data is read.
        /// </summary>
        public List<AttDays> MakeDaysForAttDays(long idUser, DateTime inicio, DateTime fim)
        {
            int qtd = (int)fim.Date.Subtract(inicio.Date).TotalDays;
            List<AttDays> listAttDays = new List<AttDays>();
            for (int a = 0; a <= qtd; a++)
            {
                var attDays = new AttDays
                {
                    dtCreation = DateTime.Now,
                    date = inicio.AddDays(a),
                    idUser = idUser
                };
                listAttDays.Add(attDays);

            }

            return listAttDays;
        }
    }

    /// <summary>
    /// Pay code row; Check creates the six standard codes.
    /// </summary>
    [Table]
    public class PayCodes : DALobject
    {

        /// <summary>
        /// Check indexes this by code number minus one, so code 01 gets the first symbol.
        /// </summary>
        private static string[] PayCodeSymbols = { "!", "=", ">", "<", "-", "+" };

        [Column(IsIdentity = true, IsPrimaryKey = true)]
        public long? id { get; set; }

        /// <summary>
        /// Casts id to PaycodeType, so id must be set.
        /// </summary>
        public PaycodeType idType
        {
            get { return (PaycodeType)(int)id.Value; }
        }

        [Column]
        public string code { get; set; }

        [Column]
        public string symbol { get; set; }

        [Column]
        public double conversion { get; set; }

        //0-Horas;1-MIN;2-DIAS;3-HORAS ÚTEIS
        [Column]
        public int unit { get; set; }

        public CodeUnity unitType
        {
            get { return (CodeUnity)unit; }
        }

        [Column]
        public double minimum { get; set; }

        public override string TAG
        {
            get
            {
                return code + " " + symbol;
            }
        }

        /// <summary>
        /// For code numbers 1 to 6, saves a default row with the matching symbol, conversion 1 and
        /// unit 0 when Load finds none. The new row's id is set to the negative of the number.
        /// </summary>
        public static void Check()
        {

            for (int a = 1; a <= 6; a++)
            {
                if (DAL.Load<PayCodes>(a) == null)
                    DAL.Save<PayCodes>(new PayCodes { id = -a, code = "0" + a.ToString(), symbol = PayCodeSymbols[a - 1], conversion = 1, minimum = 0, unit = 0 });
            }
        }
    }
}

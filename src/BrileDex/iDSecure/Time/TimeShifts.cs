/*
 * Stores the link rows that place a TimeTables period on a day of a Shifts cycle, with helpers
 * that save and reload a cycle's rows. Set writes the cycle's current list and deletes stored rows
 * the list no longer holds. Fill reloads the rows and feeds them through Shifts.Add, recording
 * each outcome in status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Time
{
    [Table(ConstraintMySQL = 
        @"CONSTRAINT `fkTimeShifts_Shifts` FOREIGN KEY (`idShift`) REFERENCES `Shifts` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,
CONSTRAINT `fkTimeShifts_TimeTables` FOREIGN KEY (`idTimeTable`) REFERENCES `TimeTables` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class TimeShifts
    {
        /// <summary>
        /// Display fields without Column attributes: Shifts.Add copies name and explain from the
        /// period, and Fill writes status.
        /// </summary>
        public string name;

        public string explain;

        public string status;

        private TimeTables oTT;

        [Column(IsIdentity=true, IsPrimaryKey=true)]
        public long? id { get; set;}

        [Column]
        public long idShift { get; set;}

        [Column]
        public long idTimeTable { get; set;}

        [Column]
        public Int32 cycleDay { get; set;}

        public TimeShifts() { }
        public TimeShifts(TimeTables time, Int32 day = 1)
        {
            this.cycleDay = day;
            this.oTT = time;
        }

        public override string ToString()
        {
            return cycleDay.ToString() + " " + (name??"?") + " " + explain;
        }

        /// <summary>
        /// Loads the period by idTimeTable on first use and caches it; an instance built with a
        /// TimeTables uses that one instead.
        /// </summary>
        internal TimeTables TimeTable
        {
            get { return oTT ?? (oTT = DAL.Load<TimeTables>(idTimeTable)); }
        }

        internal Shifts Shift
        {
            get
            {
                // Always returns null.
                return null;
            }
        }

        /// <summary>
        /// Starts from every stored id for this cycle, removes each id still present in
        /// TimeShiftList after saving, and deletes whatever remains. shift.id must be set, because
        /// each entry takes it as idShift.
        /// </summary>
        internal static void Set(Shifts shift, long idOperator)
        {
            //id dos TimeShift para saber se um foi excluido
            List<long> ltime = DAL.ToList<long>("SELECT id FROM TimeShifts WHERE idShift=" + shift.id);

            if (shift.TimeShiftList != null)
            {
                for (int a = 0; a < shift.TimeShiftList.Length; a++)
                {
                    shift.TimeShiftList[a].idShift = shift.id.Value;
                    DAL.Save(shift.TimeShiftList[a], idOperator);

                    if (shift.TimeShiftList[a].id.HasValue)
                        ltime.Remove(shift.TimeShiftList[a].id.Value);
                }
            }

            //Limpadno ids que não existem mais
            for (int a = 0; a < ltime.Count; a++)
            {
                DAL.ExecuteNonQuery("DELETE FROM TimeShifts WHERE id=" + ltime[a]);
            }
        }

        /// <summary>
        /// Entries that fail Add are left out of the cycle's list but still receive a status such
        /// as "[TTEA]"; accepted entries get "OK".
        /// </summary>
        internal static void Fill(Shifts shift)
        {
            TimeShifts[] sList = DAL.Array<TimeShifts>("idShift=" + shift.id);
            shift.ClearTimeTables();

            for (int a = 0; a < sList.Length; a++)
            {
                ST st= shift.Add(sList[a]);

                if (st != ST.OK)
                    sList[a].status = "[" + st.ToString() + "]";
                else
                    sList[a].status = "OK";
            }
        }
    }
}

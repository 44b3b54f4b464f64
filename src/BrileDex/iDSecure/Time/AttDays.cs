/*
 * Maps one row per user and day of attendance results to a database table through the DALobject
 * base, with Column attributes marking each persisted property. It holds up to six begin/end time
 * pairs, each paired with the id of the log entry it came from, plus per-day totals in seconds and
 * references to a holiday and a calculation run.
 */
using System;

using System.Web;
using System.ServiceModel.Web;

using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// The MySQL foreign key ties idUser to Users.id, so deleting a user removes its rows and
    /// changing a user's id updates them.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkAttDays_Users` FOREIGN KEY (`idUser`) REFERENCES `Users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
    public class AttDays : DALobject
    {
        /// <summary>
        /// Nullable and marked as identity, so it stays null until the database assigns it on
        /// insert.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public DateTime dtCreation { get; set; }
        [Column]
        public long idOperator { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public DateTime date { get; set; }
        /// <summary>
        /// Each DateTime? slot is null when that punch is absent; the long beside it records the id
        /// of the source log entry and defaults to 0.
        /// </summary>
        [Column]
        public DateTime? dt1Begin { get; set; }
        [Column]
        public long idAttLogDt1Begin { get; set; }
        [Column]
        public DateTime? dt1End { get; set; }
        [Column]
        public long idAttLogDt1End { get; set; }
        [Column]
        public DateTime? dt2Begin { get; set; }
        [Column]
        public long idAttLogDt2Begin { get; set; }
        [Column]
        public DateTime? dt2End { get; set; }
        [Column]
        public long idAttLogDt2End { get; set; }
        [Column]
        public DateTime? dt3Begin { get; set; }
        [Column]
        public long idAttLogDt3Begin { get; set; }
        [Column]
        public DateTime? dt3End { get; set; }
        [Column]
        public long idAttLogDt3End { get; set; }
        [Column]
        public DateTime? dt4Begin { get; set; }
        [Column]
        public long idAttLogDt4Begin { get; set; }
        [Column]
        public DateTime? dt4End { get; set; }
        [Column]
        public long idAttLogDt4End { get; set; }
        [Column]
        public DateTime? dt5Begin { get; set; }
        [Column]
        public long idAttLogDt5Begin { get; set; }
        [Column]
        public DateTime? dt5End { get; set; }
        [Column]
        public long idAttLogDt5End { get; set; }
        [Column]
        public DateTime? dt6Begin { get; set; }
        [Column]
        public long idAttLogDt6Begin { get; set; }
        [Column]
        public DateTime? dt6End { get; set; }
        [Column]
        public long idAttLogDt6End { get; set; }
        /// <summary>
        /// Totals for the day, all counted in seconds.
        /// </summary>
        [Column]
        public int lateSeconds { get; set; }
        [Column]
        public int earlySeconds { get; set; }
        [Column]
        public int absentSeconds { get; set; }
        [Column]
        public int overtimeSeconds { get; set; }
        [Column]
        public int attTimeSeconds { get; set; }
        [Column()]
        public long idHoliday { get; set; }
        [Column()]
        public Guid? calcGuid { get; set; }
        [Column()]
        public int exceptionSeconds { get; set; }

        /// <summary>
        /// Identifies the record by the text of its id.
        /// </summary>
        public override string TAG { get { return id.ToString(); } }
  }
}

/*
 * Maps one row of the LogChanges table: a change made to a log entry, with its user, group, time,
 * type, reason and modify and delete flags.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;

namespace BrileDex.iDSecure.Time
{
    [Table()]
    public class LogChanges
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column()]
        public long idLog { get; set; }

        [Column()]
        public long idUser { get; set; }

        [Column()]
        public long idGroup { get; set; }

        [Column()]
        public DateTime time { get; set; }
        
        /// <summary>
        /// Gives time as text in the general date-time pattern of the Config.Language culture. The
        /// setter parses with the same culture, so other text makes it throw.
        /// </summary>
        public string jsonTime
        {
            get
            {
                return time.ToString("g", new System.Globalization.CultureInfo(Config.Language));
            }
            set
            {
                time = DateTime.Parse(value, new System.Globalization.CultureInfo(Config.Language));
            }
        }

        [Column()]
        public string type { get; set; }

        [Column()]
        public bool isModify { get; set; }

        [Column()]
        public bool isDeleted { get; set; }

        [Column()]
        public string reason { get; set; }

        [Column(IsNull = true)]
        public long? idLogType { get; set; }

        public Logs log
        {
            get
            {
                return null;
            }
        }
    }
}

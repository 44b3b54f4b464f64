/*
 * A table row for a time exception that applies to a user or a group, with a start and end time, a
 * reason and an exception type. The json properties convert the times to and from text using the
 * culture named by Config.Language. jsonStartTime and jsonEndTime use the general "g" pattern and
 * parse back into the stored values. The date-only and time-only properties are display-only,
 * because their setters discard the value.
 */
using System;
using System.Data.Common;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time
{
    [TableAttribute]
    public class Exceptions : DALobject
    {
        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute]
        public DateTime startTime { get; set; }
        
        [ColumnAttribute]
        public DateTime endTime { get; set; }

        [ColumnAttribute]
        public String reason { get; set; }

        [ColumnAttribute]
        public long idUser { get; set; }

        [ColumnAttribute]
        public long idExceptionType { get; set; }

        [ColumnAttribute]
        public long idGroup { get; set; }

        /// <summary>
        /// The setter parses with the same culture as the getter, so text produced by the getter
        /// reads back. Text in another culture's format makes DateTime.Parse throw FormatException.
        /// </summary>
        public String jsonStartTime
        {
            get
            {
                return startTime.ToString("g", new CultureInfo(Config.Language));
            }
            set
            {
                this.startTime = DateTime.Parse(value, new CultureInfo(Config.Language));
            }
        }

        public String jsonEndTime
        {
            get
            {
                return endTime.ToString("g", new CultureInfo(Config.Language));
            }
            set
            {
                this.endTime = DateTime.Parse(value, new CultureInfo(Config.Language));
            }
        }

        /// <summary>
        /// Shows only the date part in the culture's short date pattern. Assignments are ignored,
        /// so changes must go through jsonStartTime.
        /// </summary>
        public String startOnlyDate
        {
            get
            {
                return startTime.Date.ToString("d", new CultureInfo(Config.Language));
            }
            set
            {

            }
        }

        /// <summary>
        /// Shows only the short time of startTime, and the setter likewise ignores input.
        /// </summary>
        public String startOnlyTime
        {
            get
            {
                return startTime.ToString("t", new CultureInfo(Config.Language));
            }
            set
            {

            }
        }

        public String endOnlyDate
        {
            get
            {
                return endTime.Date.ToString("d", new CultureInfo(Config.Language));
            }
            set
            {

            }
        }

        public String endOnlyTime
        {
            get
            {
                return endTime.ToString("t", new CultureInfo(Config.Language));
            }
            set
            {

            }
        }

        public override string TAG
        {
            get
            {
                // A user id above zero wins: idUser 12 with reason "x" gives "U12 x". Otherwise
                // the group is used, so idGroup 5 gives "G:5 x".
                return (idUser > 0 ? "U" + idUser : "G:" + idGroup) + " " + reason;
            }
        }
    }
}

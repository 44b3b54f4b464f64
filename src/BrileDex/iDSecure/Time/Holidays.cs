/*
 * A table row for a named holiday with a start date and a day count. jsonDate converts the date to
 * and from the short date text of the culture named by Config.Language.
 */
using System;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using System.Globalization;

namespace BrileDex.iDSecure.Time
{
    [TableAttribute]
    public class Holidays : DALobject
    {
        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public Int64? id { get; set; }

        [ColumnAttribute]
        public DateTime date { get; set; }

        [ColumnAttribute]
        public String name { get; set;}

        [ColumnAttribute]
        public Int32 days {get; set;}

        public String jsonDate
        {
            get
            {
                return date.ToString("d", new CultureInfo(Config.Language));
            }
            set
            {
                this.date = DateTime.Parse(value, new CultureInfo(Config.Language));
            }
        }

        public override string TAG
        {
            get
            {
                // Unlike jsonDate, this ignores Config.Language. It uses a fixed month/day/year
                // pattern followed by a space and the name.
                return date.ToString("MM/dd/yyyy ") + name;
            }
        }
    }
}

/*
 * Produces a per-user list of pay code values from the shift totals query of AttShiftsTotal,
 * replacing each numeric total with text built from the configured PayCodes. Search runs the query
 * with paging, passes the table to Process, then reads the formatted columns into instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.ServiceModel.Web;
using System.ServiceModel;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time
{
    public class PayCodesList : IListResult<PayCodesList>
    {
        public string userName;
        public string workDay;
        public string late;
        public string early;
        public string absent;
        public string overtime;
        public string attTime;

        protected bool user;

        public PayCodesList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator=1)
        {
            string[] headers;
            string sqlValue = AttShiftsTotal.GetSQLResults("html", order, out headers, ref where, ref value);

            // searchTotal is set to a count of distinct users with no WHERE clause.
            searchTotal = "SELECT count(distinct a.idUser) \r\nFROM AttShifts a \r\nLEFT JOIN Users u ON u.id=a.idUser ";

            DataTable tb = DAL.Select(limit, offset, sqlValue, value);
            Process(tb);
            List<PayCodesList> l = new List<PayCodesList>();
            for (int i = 0; i < tb.Rows.Count; i++)
            {
                l.Add(new PayCodesList()
                {
                    userName = Util.GetString(tb.Rows[i]["userName"]),
                    workDay = Util.GetString(tb.Rows[i]["workDay2"]),
                    late = Util.GetString(tb.Rows[i]["late2"]),
                    early = Util.GetString(tb.Rows[i]["early2"]),
                    absent = Util.GetString(tb.Rows[i]["absent2"]),
                    overtime = Util.GetString(tb.Rows[i]["overtime2"]),
                    attTime = Util.GetString(tb.Rows[i]["attTime2"])
                });
            }

            return l.ToArray();
        }

        /// <summary>
        /// Rewrites the table in place: for each row and each pay code it reads the column named
        /// after the code's idType and writes text into a column of the same name plus 2, then
        /// drops the six source columns. Every pay code type must name a column in the table and
        /// those six columns must exist, or the indexer and Remove throw.
        /// </summary>
        public static void Process(DataTable tb)
        {
            // Added without a type, these columns hold strings.
            tb.Columns.Add("workDay2");
            tb.Columns.Add("late2");
            tb.Columns.Add("early2");
            tb.Columns.Add("absent2");
            tb.Columns.Add("overtime2");
            tb.Columns.Add("attTime2");

            List<PayCodes> p = DAL.List<PayCodes>(null, null, 0, 0);

            for (int i = 0; i < tb.Rows.Count; i++)
            {
                DataRow r1 = tb.Rows[i];

                for (int j = 0; j < p.Count; j++)
                {
                    PayCodes i2 = p[j];

                    double valueReal = Util.GetDouble(r1[i2.idType.ToString()]);
                    // Values at or below the code's minimum become empty text.
                    if (valueReal > i2.minimum)
                    {
                        string value = "";
                        if (i2.idType == PaycodeType.workDay)
                        {
                            // workDay is printed as is; other totals are multiplied by conversion
                            // and truncated to an int before formatting, e.g. 1.5 with conversion
                            // 60 gives 90.
                            value = valueReal.ToString();
                        }
                        else
                        {
                            value = Extender.ToFormat((int)(valueReal * i2.conversion), i2.unitType);
                        }
                        // The code's symbol and a space come before the value.
                        r1[i2.idType.ToString() + "2"] = i2.symbol + " " + value;
                    }
                    else
                    {
                        r1[i2.idType.ToString() + "2"] = "";
                    }
                }
            }

            tb.Columns.Remove("workDay");
            tb.Columns.Remove("late");
            tb.Columns.Remove("early");
            tb.Columns.Remove("absent");
            tb.Columns.Remove("overtime");
            tb.Columns.Remove("attTime");
        }
    }
}

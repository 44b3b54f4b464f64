/*
 * Holds one expired-visitor report line: a name plus allowed and actual durations as doubles. The
 * durations are shown as text through TimeRange.ConvertTime and a colon-to-"h" rewrite, and the
 * line is copied into DataTable rows by column name.
 */
using System;
using System.Data;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportExpiredVisitors
    {
        public string visitor_name { get; set; }
        public double allowed_time { get; set; }
        public double real_time { get; set; }
        public string allowed_time_str {
            get
            {
                // Zero means no limit, and the translated message is shown instead of a duration.
                if (allowed_time != 0)
                {
                    // Convert.ToInt32 rounds to the nearest integer, with halves going to even, so
                    // 90.5 becomes 90.
                    int x = Convert.ToInt32(allowed_time);
                    return LocalConvertion(TimeRange.ConvertTime(x));

                }
                return Core.Resources.Localization.Translate("ThereIsNoTimeLimit");
            }
            set { }
        }

        public string real_time_str
        {
            get
            {
                if (real_time != 0)
                {
                    // Unlike allowed_time_str, any failure in converting or formatting yields an
                    // empty string, as does a zero value.
                    try
                    {
                        int x = Convert.ToInt32(real_time);
                        return LocalConvertion(TimeRange.ConvertTime(x));
                    }
                    catch (Exception)
                    {
                        return "";
                    }

                }
                return "";
            }
            set { }
        }

        /// <summary>
        /// Keeps the text before and after the first colon and joins them with "h", so "08:30"
        /// becomes "08h30". Text after a second colon is dropped, and input without a colon or with
        /// non-numeric parts throws.
        /// </summary>
        private string LocalConvertion(string time)
        {
            var hh = Convert.ToInt32(time.Split(':')[0]);
            var mm = Convert.ToInt32(time.Split(':')[1]);
            return time.Split(':')[0] + "h" + time.Split(':')[1];          
        }

        public ReportExpiredVisitors() { }

        public ReportExpiredVisitors(string name,double allowed_time, double real_time)
        {
            this.visitor_name = name;
            this.allowed_time = allowed_time;
            this.real_time = real_time;
        }

        /// <summary>
        /// Matches only visitor_name, allowed_time_str and real_time_str; any other name leaves its
        /// cell at its default.
        /// </summary>
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            DataRow newLinha = tb.NewRow();
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "visitor_name")
                {
                    newLinha[i] = visitor_name;
                }
                else if (cols[i] == "allowed_time_str")
                {
                    newLinha[i] = allowed_time_str;
                }
                else if (cols[i] == "real_time_str")
                {
                    newLinha[i] = real_time_str;
                }
            }
            return newLinha;
        }

    }
}

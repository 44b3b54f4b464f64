/*
 * Lists visitors whose permitted stay is over. GetReport runs one query for non-deleted visitors
 * (idType 1) that returns their registration time, date limit and a maxTimeInside taken from their
 * groups. It decides in memory which rows count as expired and turns those into
 * ReportExpiredVisitors rows. Search, totals, sorting and offset/limit paging are then done on
 * that list in memory. CheckIfVisitorIsExpired applies a separate test built from a Users object's
 * group list and a location time.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryExpiredVisitorsEngine
    {
        protected string type;
        protected int offset;
        protected int limit;
        protected string ordercol;
        protected string orderdir;
        protected string order;
        protected string searchValue;
        protected ReportParameters parameters;
        public QueryExpiredVisitorsEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;
            this.parameters = parameters;
        }

        /// <summary>
        /// On SQL Server and MySQL, MIN(NULLIF(maxTimeInside, 0)) ignores zero limits and keeps the
        /// smallest positive one. For example, groups with 0, 3600 and 1800 give 1800, and a
        /// visitor whose groups are all zero gets NULL. The default branch selects the plain
        /// column, taking the value from the grouped row as it stands.
        /// </summary>
        private string GetSqlSelect()
        {
            var sql = "SELECT u.id, u.name, u.timeOfRegistration, u.dateLimit, ug.idUser, ";

            if (DAL.IsMsSql)
            {
                sql += "MIN(NULLIF(g.maxTimeInside, 0)) as maxTimeInside ";
            }
            else if (DAL.IsMySql)
            {
                sql += "MIN(NULLIF(g.maxTimeInside, 0)) as maxTimeInside ";
            }
            else
            {
                sql += "g.maxTimeInside ";
            }

            sql += " FROM users u LEFT JOIN usergroups ug ON u.id = ug.idUser LEFT JOIN groups g ON ug.idGroup = g.id ";

            return sql;
        }


        /// <summary>
        /// SQL Server requires every non-aggregated selected column in GROUP BY; the other
        /// databases group by the user id alone.
        /// </summary>
        private string GetSqlGroup()
        {
            if (DAL.IsMsSql)
            {
                return " GROUP BY u.id, u.name, u.timeOfRegistration, u.dateLimit, ug.idUser";
            }

            return " Group by u.id";
        }

        public ReportExpiredVisitors[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            List<ReportExpiredVisitors> items = new List<ReportExpiredVisitors>();

            string selectSql = GetSqlSelect();
            string whereSql = " WHERE u.idType = 1 AND u.deleted = 0";
            string sqlGroup = GetSqlGroup();

            DataTable resultData = DAL.Select(selectSql + whereSql + sqlGroup);

            DateTime? dt;

            foreach (DataRow resultRow in resultData.Rows)
            {
                // A missing registration time counts as now, so dt is never null in the checks
                // below.
                dt = string.IsNullOrEmpty(resultRow["timeOfRegistration"].ToString()) ? (new DateTime?(DateTime.Now)) : Convert.ToDateTime(resultRow["timeOfRegistration"]);

                // A missing date limit becomes DateTime.MaxValue, meaning no date limit.
                DateTime? dateLimit = string.IsNullOrEmpty(resultRow["dateLimit"].ToString()) ? DateTime.MaxValue : Convert.ToDateTime(resultRow["dateLimit"]);
                // The stay limit is the registration time plus maxTimeInside seconds when that
                // value is positive, else MaxValue; registered at 08:00 with 7200 gives 10:00.
                DateTime? dateLimitLocation = ((!string.IsNullOrEmpty(resultRow["maxTimeInside"].ToString()) && BrileDex.Util.GetDouble(resultRow["maxTimeInside"]) > 0)) ? (new DateTime?(dt.Value.AddSeconds(BrileDex.Util.GetDouble(resultRow["maxTimeInside"])))) : DateTime.MaxValue;

                // A visitor is listed only if registered before the date limit and either the date
                // limit or the stay limit has passed. For example, registered at 08:00, no date
                // limit, stay limit 10:00 and now 11:00: the visitor is included.
                if (dt < dateLimit && (dateLimit < DateTime.Now || dateLimitLocation < DateTime.Now))
                {
                    // real_time runs from registration to the date limit, or to now when there is
                    // none, and is clamped to 0; the example above gives 10800 seconds.
                    var real_time = BrileDex.Util.GetDouble(((dateLimit.Value == DateTime.MaxValue ? DateTime.Now : dateLimit.Value) - (dt.Value)).TotalSeconds);
                    var row = new ReportExpiredVisitors
                    {
                        visitor_name = BrileDex.Util.GetString(resultRow["name"]),
                        allowed_time = BrileDex.Util.GetDouble(resultRow["maxTimeInside"]),
                        real_time = real_time >= 0 ? real_time : 0
                    };

                    items.Add(row);
                }
            }

            // recordedTotal counts expired visitors before the search; recordedFiltered counts
            // after it.
            recordedTotal = items.Count;
            if (!string.IsNullOrEmpty(this.searchValue))
                items = items.Where(c => c.visitor_name.Contains(this.searchValue)).ToList();


            recordedFiltered = items.Count;

            // An empty order or "visitor_name" sorts by name. Otherwise an order containing
            // "real_time" sorts by real_time, and anything else sorts by allowed_time. Only
            // orderdir "asc" sorts ascending; any other value, null included, sorts descending.
            if (this.order == "visitor_name" || string.IsNullOrEmpty(this.order))
            {
                if (orderdir == "asc")
                {
                    items = items.OrderBy(g => g.visitor_name).ToList();
                }
                else
                {
                    items = items.OrderByDescending(g => g.visitor_name).ToList();
                }
            }
            else
            {
                Func<ReportExpiredVisitors, double> func = g => g.allowed_time;

                if (this.order.Contains("allowed_time"))
                    func = g => g.allowed_time;
                else if (this.order.Contains("real_time"))
                    func = g => g.real_time;

                if (orderdir == "asc")
                {
                    items = items.OrderBy(func).ToList();
                }
                else
                {
                    items = items.OrderByDescending(func).ToList();
                }
            }

            items = items.Skip(this.offset).Take(this.limit).ToList();

            return items.ToArray();
        }

        /// <summary>
        /// Elapsed time runs from the location's GetTime to now, and the allowed time is the
        /// smallest positive maxTimeInside of the visitor's groups. A visitor is expired when
        /// elapsed exceeds a positive allowed time; groups 0 and 1800 with a location 40 minutes
        /// old give 2400 &gt; 1800, so true. With no groups, elapsed stays 0 against an allowed
        /// time of 1; with all-zero groups, allowed is set to 0; both cases return false. The out
        /// tuple holds (allowed, elapsed). On any exception the error is logged and (0, 0) with
        /// false is returned.
        /// </summary>
        private bool CheckIfVisitorIsExpired(Users visitor, ReportUsersLocation visitorLocationData, out Tuple<double, double> visitorsTimeData)
        {
            try
            {
                Double visitorsElapsedTime = 0;
                Double visitorsAllowedTime = 1;

                if (visitor.groupsList != null && visitor.groupsList.Count() > 0)
                {
                    visitorsElapsedTime = (System.DateTime.Now - visitorLocationData.GetTime()).TotalSeconds;

                    if (visitor.groupsList.All(g => g.maxTimeInside == 0))
                    {
                        visitorsAllowedTime = 0;
                    }
                    else
                    {
                        var groups = visitor.groupsList.Where(g => g.maxTimeInside > 0);
                        visitorsAllowedTime = groups.Count() > 0 ? groups.Min(g => Convert.ToInt32(g.maxTimeInside)) : 0;
                    }
                }
                visitorsTimeData = new Tuple<Double, Double>(visitorsAllowedTime, visitorsElapsedTime);

                if (visitorsElapsedTime > visitorsAllowedTime && visitorsAllowedTime > 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.AddLog("ERROR CheckIfVisitorIsExpired: " + ex.Message);
            }

            visitorsTimeData = new Tuple<Double, Double>(0, 0);

            return false;
        }

    }
}

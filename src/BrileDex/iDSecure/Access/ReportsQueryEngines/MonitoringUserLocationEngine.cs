/*
 * Builds a paged list of users with the area where each was last seen. GetReport loads the
 * non-deleted users of the kind chosen in the constructor. It then runs one SQL query over the
 * access log that yields, per user and area, the latest event-7 time within a time window. The
 * window's syntax is picked for MySQL or SQL Server, with SQLite date functions as the default.
 * Each user's newest row is copied onto that user's entry through UpdateLocation, and search,
 * totals and offset/limit paging are then applied in memory.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class MonitoringUserLocationEngine
    {
        protected string type;
        protected int offset;
        protected int limit;
        protected string ordercol;
        protected string orderdir;
        protected string order;
        protected string searchValue;
        protected ReportParameters parameters;
        /// <summary>
        /// -1 means no single user type: GetReport then keeps every non-deleted user in memory and
        /// lets the SQL match any idType below 3.
        /// </summary>
        protected int idType = -1;

        public MonitoringUserLocationEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;
            this.parameters = parameters;

            // "user_current_location" maps to idType 0 and the two visitor reports map to 1; any
            // other type string leaves the default -1.
            if (type == "user_current_location")
                idType = 0;
            else if (type == "visitor_current_location" || type == "expired_visitors")
                idType = 1;
            else if (type == "company_users_per_type")
                idType = -1;
        }

        public ReportUsersLocation[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            List<Users> userQuery = null;
            var wherex = string.Empty;

            if (idType == -1)
            {
                userQuery = DAL.List<Users>("deleted = 0").ToList();
                wherex = "WHERE u.deleted = 0 AND u.idType < 3 AND a.name IS NOT NULL and l.event = 7 ";
            }
            else
            {
                userQuery = DAL.List<Users>("deleted = 0 AND idType = " + idType.ToString()).ToList();
                wherex = string.Format("WHERE u.deleted = 0 AND u.idType = {0} AND a.name IS NOT NULL and l.event = 7 ", idType);
            }

            var hours = string.Empty;
            // With ResetAdeCount off, only today's log rows count. With it on, a sliding window of
            // NumberOfHoursAllowedForAde hours is used; for example, 12 gives the MySQL clause
            // "AND time > DATE_ADD(NOW(), INTERVAL -12 HOUR)".
            var resetAdeCount = Tools.Config.ResetAdeCount;
            var numberOfHours = Tools.Config.NumberOfHoursAllowedForAde;
            if (!resetAdeCount)
            {
                // The SQLite form is the default and is replaced when DAL reports MySQL or SQL
                // Server.
                hours = "AND date(time) = date('now', 'localtime')";
                if (DAL.IsMySql)
                {
                    hours = "AND date(time) = CURDATE()";
                }
                else if (DAL.IsMsSql)
                {
                    hours = "AND CONVERT(VARCHAR(10), time, 120) = CAST(GETDATE() AS DATE)";
                }
            }
            else
            {
                hours = string.Format("AND time > datetime('now', 'localtime', '-{0} hour')", numberOfHours);
                if (DAL.IsMySql)
                {
                    hours = string.Format("AND time > DATE_ADD(NOW(), INTERVAL -{0} HOUR)", numberOfHours);
                }
                else if (DAL.IsMsSql)
                {
                    hours = string.Format("AND time > dateadd(hh,-{0},getdate())", numberOfHours);
                }
            }

            // The user filter narrows both the in-memory list and the SQL. Users [5, 9] append "
            // AND (u.id = 5 OR u.id = 9 )" once the trailing "OR " is cut off below.
            if (parameters.users != null && parameters.users.Length > 0)
            {
                userQuery = userQuery.Where(u => parameters.users.ToList().Contains(Convert.ToInt64(u.id))).ToList();
                wherex += " AND (";
                for (int i = 0; i < parameters.users.Length; i++)
                {
                    wherex += string.Format("u.id = {0} OR ", parameters.users[i]);
                }
                wherex = wherex.Substring(0, wherex.Length - 3);
                wherex += ")";
            }

            var sql = "SELECT user_name, max(time) as time, area_name, area_externa, user_id, user_type_id FROM (SELECT u.name AS user_name, max(l.time) AS time, a.name AS area_name, a.externa AS area_externa, u.id AS user_id, u.idType AS user_type_id  ";

            if (type == "expired_visitors")
            {
                sql = "SELECT user_name, max(time) as time, area_name, area_externa, user_id, user_type_id FROM (SELECT u.name AS user_name, max(l.time) AS time, a.name AS area_name, a.externa AS area_externa, u.id AS user_id, u.idType AS user_type_id  ";
            }

            // The time window sits in the Logs join condition, and that join also matches log rows
            // of any user sharing the same idDevice. "a.name IS NOT NULL" in the WHERE drops users
            // with no matching log in an area, so only located users come back. The inner query
            // groups per user and area; the outer one gives one row per user per area with its
            // latest time. ORDER BY is left out on SQL Server, which rejects it in a derived table
            // without TOP.
            var sql2 = " FROM Users u LEFT OUTER JOIN Logs l ON l.idUser IN (SELECT id FROM Users WHERE id = u.id OR idDevice = u.idDevice) " + hours + " LEFT OUTER JOIN Areas a ON l.idArea = a.id " + wherex + " GROUP BY u.name, a.id, a.name, a.externa, u.id, u.idType " + (DAL.IsMsSql ? "" : " ORDER BY time desc") + ") AS T group by user_name, area_name, area_externa, user_id, user_type_id";

            // order is the sort handed to DAL.List for the location rows. It defaults to user_name
            // and gets " desc" only when orderdir is "desc".
            if (string.IsNullOrEmpty(order))
            {
                order = "user_name";
            }

            if (orderdir == "desc")
            {
                order += " desc";
            }

            // The result starts from every loaded user, so users with no location row still
            // appear, carrying only what ReportUsersLocation(u) sets.
            var list = userQuery.Select(u => new ReportUsersLocation(u)).ToList();

            var recordedFilteredList = DAL.List<ReportUsersLocation>(sql + sql2, order);

            for (int i = 0; i < recordedFilteredList.Count; i++)
            {
                // FillData runs on every row before GetTime is used to pick the newest location
                // below.
                recordedFilteredList[i].FillData();
            }

            // A user with rows in several areas keeps only the row with the latest GetTime; for
            // example, Hall at 09:00 and Lab at 10:30 leaves Lab.
            foreach (var groupedUser in recordedFilteredList.GroupBy(g => g.user_id))
            {
                var user_id = groupedUser.Key;
                var userInList = list.Where(u => u.user_id == user_id).FirstOrDefault();
                var lastLocation = groupedUser.OrderBy(g => g.GetTime()).LastOrDefault();
                if (lastLocation != null)
                    userInList.UpdateLocation(lastLocation);
            }

            // Search is case-insensitive and matches the area name, the user name or the time's
            // string form.
            if (!string.IsNullOrEmpty(searchValue))
            {
                searchValue = searchValue.ToLower();
                list = list.Where(ul => ul.area_name.ToLower().Contains(searchValue) || ul.user_name.ToLower().Contains(searchValue) || ul.GetTime().ToString().ToLower().Contains(searchValue)).ToList();
            }

            // recordedTotal counts the loaded users before the search; recordedFiltered counts
            // after the search but before paging.
            var recordedTotalCount = userQuery.Count;
            recordedFiltered = list.Count;
            list = list.Skip(this.offset).Take(this.limit).ToList();

            recordedTotal = recordedTotalCount;

            return list.ToArray();
        }
    }
}

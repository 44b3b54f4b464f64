/*
 * Builds two staff reports from users who belong to groups. One counts registered and present
 * users per company and job. The other lists each user with a present mark. GetReport chooses the
 * report by type, builds the complete list in memory and then applies offset and limit. Presence
 * is found by GetIdsHistory, which pairs each listed user id with every user id that shares its
 * idDevice. GetLogSelect then looks for logs from any of those ids within the parameters' start
 * and end range. Both reports use the same search and reflection-based sorting.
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
    public class QueryCompanyJobsEngine
    {
        private string type;
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;

        private ReportParameters parameters;

        /// <summary>
        /// Holds one user row while the report is built. The sort keys are looked up with
        /// GetProperty, so only the auto-properties can be sorted on; id is a field.
        /// </summary>
        private class UserCompanyJob
        {
            public string name { get; set; }

            public string jobName { get; set; }

            public string companyName { get; set; }

            public string present { get; set; }

            public long id;
        }

        public QueryCompanyJobsEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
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
        /// Any type other than "jobs_per_company" gives the per-user report. Paging is applied
        /// after counting, searching and sorting, so the counts describe the whole list.
        /// </summary>
        public List<ReportCompanyJobs> GetReport(out int recordedTotal, out int recordedFiltered)
        {

            List<ReportCompanyJobs> list;
            if (type == "jobs_per_company")
            {
                list = GetCompanyJobsReport(out recordedTotal, out recordedFiltered);
            }
            else
            {
                list = GetUserJobsReport(out recordedTotal, out recordedFiltered);
            }
            
            list = list.Skip(offset).Take(limit).ToList();

            return list;
        }

        private List<ReportCompanyJobs> GetCompanyJobsReport(out int recordedTotal, out int recordedFiltered)
        {
            recordedTotal = recordedFiltered = 0;

            int totalRegistered = 0, totalPresent = 0;

            var report = new List<ReportCompanyJobs>();
            var users = new List<UserCompanyJob>();

            // The join adds one row per group membership, so a user in two company groups is
            // counted once for each group.
            string sqlUser = GetUserSelect() + " AND u.cargo IS NOT NULL AND u.cargo <> \"\" ";
            sqlUser += " ORDER BY companyName, jobName ";
            
            foreach (DataRow row in DAL.Select(sqlUser).Rows)
            {
                var id = Util.GetLong(row["id"]);
                var jobName = row["jobName"].ToString();
                var companyName = row["companyName"].ToString();

                // Rows are grouped by a linear search over the existing report entries for the
                // same company and job pair.
                var item = report.Find(x => x.companyName == companyName && x.jobName == jobName);

                if (item == null)
                {
                    item = new ReportCompanyJobs
                    {
                        jobName = jobName,
                        companyName = companyName
                    };

                    report.Add(item);
                }

                item.registeredCount++;

                users.Add(new UserCompanyJob { id = id, jobName = jobName, companyName = companyName });
            }

            // Adds 1 to both counts to include the Total row appended at the end.
            recordedTotal = report.Count + 1;//Count total registries

            if (!string.IsNullOrEmpty(searchValue))
            {
                // The search uses string.Contains, which is case-sensitive. Users are filtered
                // with the same test as report, so every remaining user's pair still has a report
                // entry to credit.
                report = report.Where(x => x.companyName.Contains(searchValue) || x.jobName.Contains(searchValue)).ToList();
                users = users.Where(x => x.companyName.Contains(searchValue) || x.jobName.Contains(searchValue)).ToList();
            }

            recordedFiltered = report.Count + 1;

            totalRegistered = users.Count;
            var ids = GetIdsHistory(users.Select(x => x.id));
            foreach (DataRow row in DAL.Select(GetLogSelect(ids.Select(x => x.Item2))).Rows)
            {//For each log, find the corresponding idHistory, the current id and remove them from lists
                var oldId = Util.GetLong(row["id"]);
                var idHistory = ids.Find(x => x.Item2 == oldId);

                if (idHistory != null)
                {
                    UserCompanyJob user = users.Find(x => x.id == idHistory.Item1);
                    report.Find(x => x.companyName == user.companyName && x.jobName == user.jobName).presentCount++;
                    totalPresent++;
                    ids.RemoveAll(x => x.Item1 == idHistory.Item1);
                }
            }

            // Other order values keep the SQL order, which is company name and then job name.
            if (order == "companyName" || order == "jobName")
            {
                if (orderdir == "asc")
                {
                    report = report.OrderBy(x => x.GetType().GetProperty(order).GetValue(x)).ToList();
                }
                else
                {
                    report = report.OrderByDescending(x => x.GetType().GetProperty(order).GetValue(x)).ToList();
                }
            }

            // The Total row is added after sorting so that it stays last. Its registered total
            // counts filtered user rows, not groups.
            report.Add(new ReportCompanyJobs
            {
                companyName = "",
                jobName = "Total",
                registeredCount = totalRegistered,
                presentCount = totalPresent,
                isTotal = true
            });

            return report;
        }

        /// <summary>
        /// Users start as "--" and become "OK" when a log is found for any id linked to them. Null
        /// job and company names become "" so that the search's Contains calls work.
        /// </summary>
        private List<ReportCompanyJobs> GetUserJobsReport(out int recordedTotal, out int recordedFiltered)
        {
            var report = new List<ReportCompanyJobs>();
            var users = new List<UserCompanyJob>();
            recordedTotal = recordedFiltered = 0;

            string sqlUser = GetUserSelect() + " ORDER BY name ";
            foreach (DataRow row in DAL.Select(sqlUser).Rows)
            {
                users.Add(new UserCompanyJob
                {
                    id = Util.GetLong(row["id"]),
                    name = Util.GetString(row["name"]),
                    jobName = Util.GetString(row["jobName"]) ?? "",
                    companyName = Util.GetString(row["companyName"]) ?? "",
                    present = "--"
                });
            }

            // recordedTotal is taken before the search and recordedFiltered after it.
            recordedTotal = users.Count;
            
            if (!string.IsNullOrEmpty(searchValue))
            {
                    users = users.Where(x => x.name.Contains(searchValue) || x.companyName.Contains(searchValue) || x.jobName.Contains(searchValue)).ToList();
            }

            recordedFiltered = users.Count;

            var ids = GetIdsHistory(users.Select(x => x.id));
            foreach (DataRow row in DAL.Select(GetLogSelect(ids.Select(x => x.Item2))).Rows)
            {
                var id = Util.GetLong(row["id"]);
                var currentId = ids.Find(x => x.Item2 == id).Item1;

                users.Find(x => x.id == currentId).present = "OK";
            }


            if (order == "name" || order == "companyName" || order == "jobName")
            {
                if (orderdir == "asc")
                {
                    users = users.OrderBy(x => x.GetType().GetProperty(order).GetValue(x)).ToList();
                }
                else
                {
                    users = users.OrderByDescending(x => x.GetType().GetProperty(order).GetValue(x)).ToList();
                }
            }

            foreach (UserCompanyJob u in users)
            {
                report.Add(new ReportCompanyJobs
                {
                    name = u.name,
                    jobName = u.jobName,
                    companyName = u.companyName,
                    present = u.present
                });
            }

            return report;
        }

        /// <summary>
        /// Requires parameters.groups to be non-null. An empty array adds no group filter.
        /// </summary>
        private string GetUserSelect()
        {
            string sqlUser = " SELECT u.id id, u.name name, u.cargo jobName, g.name companyName from Users u" +
                 " INNER JOIN UserGroups ug ON ug.idUser = u.id " +
                 " INNER JOIN Groups g ON g.id = ug.idGroup " +
                 " WHERE u.idType = 0 AND u.deleted = 0 AND g.idType = 2 ";

            if (parameters.groups.Length > 0)
            {
                sqlUser += " AND g.id IN (" + String.Join(",", parameters.groups) + ") ";
            }

            return sqlUser;
        }

        /// <summary>
        /// An empty id list becomes "0" so that the IN list stays valid, and together with idUser
        /// &gt; 0 it matches nothing. Both start and end must have values. They are converted from
        /// Unix time into DAL's date format, and BETWEEN includes both ends. DISTINCT returns each
        /// user id at most once.
        /// </summary>
        private string GetLogSelect(IEnumerable<long> ids)
        {
            var usersIds = String.Join(",", ids);

            if (string.IsNullOrEmpty(usersIds))
                usersIds = "0";

            var start = ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat());
            var end = ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat());

            string logSelect = " SELECT DISTINCT(idUser) id FROM logs " +
             " WHERE event = 7 AND idUser > 0 AND idUser IN (" + usersIds + ") " +
             " AND time BETWEEN '" + start + "' AND '" + end + "'";

            return logSelect;
        }

        /// <summary>
        /// Returns (listed id, related id) pairs in two queries. First it reads each listed user's
        /// idDevice. Then it reads every user with one of those idDevice values. For example, if
        /// user 5 has idDevice 40 and users 5 and 12 share it, the result is (5,5) and (5,12).
        /// Empty input returns an empty list before any query runs.
        /// </summary>
        private List<Tuple<long, long>> GetIdsHistory(IEnumerable<long> ids)
        {
            var users = String.Join(",", ids);

            if (string.IsNullOrEmpty(users))
                return new List<Tuple<long, long>>();

            string sqlUsersHistory = " SELECT id, idDevice from Users " +
             " WHERE id IN (" + users + ")";


            var resultInternal = new List<Tuple<long, long>>();

            foreach (DataRow row in DAL.Select(sqlUsersHistory).Rows)
            {
                var id = Util.GetLong(row["id"]);
                var idDevice = Util.GetLong(row["idDevice"]);

                resultInternal.Add(new Tuple<long, long>(id, idDevice));
            }

            var devicesIds = String.Join(",", resultInternal.Select(x => x.Item2));

            string sqlUsers = " SELECT id, idDevice from Users " +
             " WHERE idDevice IN (" + devicesIds + ")";


            var result = new List<Tuple<long, long>>();

            foreach (DataRow row in DAL.Select(sqlUsers).Rows)
            {
                var id = Util.GetLong(row["id"]);
                var idDevice = Util.GetLong(row["idDevice"]);

                // If several listed users share an idDevice, Find credits the first one read.
                long oldUserId = resultInternal.Find(x => x.Item2 == idDevice).Item1;

                result.Add(new Tuple<long, long>(oldUserId, id));
            }

            return result;
        }
    }
}

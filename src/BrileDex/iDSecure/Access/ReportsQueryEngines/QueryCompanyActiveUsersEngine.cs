/*
 * Produces per-company counts of users and visitors whose latest event-7 log since a configured
 * cutoff lies in a non-external area. GetReport takes user types and internal user ids from
 * MonitoringUserLocationEngine, loads user-group links through SQL, and attaches them as user
 * stubs to each company. Companies are then filtered by group id and name, sorted, and paged. The
 * per-company counts run in parallel, before sorting when the sort is numeric and only for the
 * page when sorting by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryCompanyActiveUsersEngine
    {
        private string type;
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;
        private ReportParameters parameters;

        public QueryCompanyActiveUsersEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters )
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

        public ReportCompanyUsers[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            int recordedTotalUsersLocation = -1, recordedFilteredUsersLocation = -1;

            DateTime customDay = DateTime.Now;

            Int32 _HoursReset = 0;
            if (Config.ResetAdeCount == true)
            {
                _HoursReset = Config.NumberOfHoursAllowedForAde;
            }
            // The window is the configured hours when reset is enabled and the value is above 1,
            // otherwise 24.
            customDay = DateTime.Now.AddHours(-1 * (_HoursReset > 1 ? _HoursReset : 24));

            // The cutoff is written into the SQL as a literal: MsSql casts it to DATETIME2, and
            // other providers compare it as a quoted string.
            var strCustomDay = DAL.IsMsSql ?
                " CAST ( '" + customDay.ToString("yyyy-MM-dd HH:mm:ss.ffffff") + "' AS DATETIME2 ) "
                : "'" + customDay.ToString("yyyy-MM-dd HH:mm:ss.ffffff") + "'";

            // Offset 0 and limit int.MaxValue fetch the whole location list, so every user's type
            // and external flag can be looked up.
            var queryUserLocationEngine = new MonitoringUserLocationEngine(null, 0, int.MaxValue, null, "asc", null, null, parameters);
            var usersLocation = queryUserLocationEngine.GetReport(out recordedTotalUsersLocation, out recordedFilteredUsersLocation);
            var internalUsersLocationIds = usersLocation.
                ToList().
                Where(r => r.is_external == false).
                Select(r=>r.user_id).
                ToList();

            // Only idType 2 groups count as companies, and recordedTotal counts all of them before
            // any filter.
            var allCompanies = DAL.List<Groups>("idType=2");
            // The latest log time is taken for each logging user id and then extended to every
            // non-deleted user on the same device, keeping only company groups and areas with
            // externa = 0.
            var allUsersLocations = DAL.List<UserGroups>($@"SELECT DISTINCT ug.idUser, ug.idGroup, g.id FROM
                            ( SELECT iduser, MAX(time) time
                            FROM logs WHERE event = 7 AND time > {strCustomDay} GROUP BY iduser
                            ) b INNER JOIN logs l ON b.idUser = l.idUser AND l.time = b.time
                            INNER JOIN areas a ON a.id = l.idarea 
                            INNER JOIN users o ON o.id = l.idUser
                            INNER JOIN users u ON u.idDevice = o.idDevice AND u.deleted = 0
                            INNER JOIN usergroups ug ON ug.iduser = u.id
                            INNER JOIN groups g ON g.id = ug.idGroup AND g.idtype = 2
                            WHERE l.event = 7 AND l.time > {strCustomDay} AND a.externa = 0");
            recordedTotal = allCompanies.Count();

            // parameters.groups must not be null; an empty array means no group filter.
            var groupIdList = parameters.groups.ToList();

            if (parameters.groups.Count() > 0)
            {
                // Company ids are converted to Int64 so they can match the selected group ids.
                allCompanies = allCompanies.Where(c => c != null && groupIdList.Contains(Convert.ToInt64(c.id))).ToList();
            }
            if (!string.IsNullOrEmpty(searchValue))
            {
                searchValue = searchValue.ToLower();
                allCompanies = allCompanies.Where(c => c.name.ToLower().Contains(searchValue)).ToList();
            }

            recordedFiltered = allCompanies.Count;

            // Numeric sorts need the counts before sorting, so anotherOrder stays true for them. A
            // name sort, which is also the default for an empty order, can count after paging and
            // touch only the page's companies.
            var anotherOrder = true; 
            Func<ReportCompanyUsers, string> orderingTypeString = null;
            Func<ReportCompanyUsers, int> orderingTypeNumeric = null;

            if (order == "company_name" || string.IsNullOrEmpty(order))
            {
                orderingTypeString = (g => g.company_name);
                anotherOrder = false;
            }
            else if (order == "number_of_users")
            {
                orderingTypeNumeric = (g => g.number_of_users);               
            }
            else if (order == "number_of_visitors")
            {
                orderingTypeNumeric = (g => g.number_of_visitors);              
            }
             
            var ReportCompanyUsersList = new List<ReportCompanyUsers>();
            foreach (var company in allCompanies)
            {
                // Each link becomes a Users stub whose idType comes from the location report, or
                // -1 when the user is not listed there.
                company.usersList = allUsersLocations.Where(ug => ug.idGroup == company.id)
                    .Select(ug => new Users()
                    {
                        id = ug.idUser,
                        idType = Convert.ToInt32(GetUserIdType(ug.idUser, usersLocation))
                    }).ToArray();


                var reportCompanyUser = new ReportCompanyUsers(company);
                    
                ReportCompanyUsersList.Add(reportCompanyUser);
            }

            if (anotherOrder)
            {
                CalculateNumberOfUsersAndVisitors(ReportCompanyUsersList, internalUsersLocationIds);
                // Only an orderdir of exactly "asc" sorts ascending; any other value, including
                // null, sorts descending.
                if (orderdir == "asc")
                {
                    ReportCompanyUsersList = ReportCompanyUsersList.OrderBy(orderingTypeNumeric).ToList();
                }
                else
                {
                    ReportCompanyUsersList = ReportCompanyUsersList.OrderByDescending(orderingTypeNumeric).ToList();
                }
            }
            else
            {
                if(orderdir == "asc")
                {
                    ReportCompanyUsersList = ReportCompanyUsersList.OrderBy(orderingTypeString).ToList();
                }
                else
                {
                    ReportCompanyUsersList = ReportCompanyUsersList.OrderByDescending(orderingTypeString).ToList();
                }                
            }

            // Paging follows the sort, so offset and limit index the ordered company list.
            ReportCompanyUsersList = ReportCompanyUsersList.Skip(offset).Take(limit).ToList();

            if (!anotherOrder)
            {
                CalculateNumberOfUsersAndVisitors(ReportCompanyUsersList, internalUsersLocationIds);
            }

            return ReportCompanyUsersList.ToArray();
        }

        /// <summary>
        /// Linear search by user id. The -1 it returns for an unknown user becomes the stub's
        /// idType.
        /// </summary>
        private long GetUserIdType(long idUser, ReportUsersLocation[] usersLocation)
        {
            var userLocation = usersLocation.ToList().Where(u => u.user_id == idUser).FirstOrDefault();
            if (userLocation != null)
                return userLocation.user_type_id;

            return -1;
        }

        /// <summary>
        /// Parallel.ForEach returns only after every company has been processed, and each call
        /// receives the same id list.
        /// </summary>
        private void CalculateNumberOfUsersAndVisitors(List<ReportCompanyUsers> reportCompanyUsersList, List<long> internalUsersLocationIds)
        {
            Parallel.ForEach(reportCompanyUsersList, (reportCompanyUsers) =>
            {
                reportCompanyUsers.CalculateNumberOfUsersAndVisitors(internalUsersLocationIds);
            });            
        }

    }
}

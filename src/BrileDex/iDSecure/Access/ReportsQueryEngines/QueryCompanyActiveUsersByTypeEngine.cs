/*
 * Lists users of company groups whose latest event-7 log inside a recent time window lies in a
 * non-external area, together with a translated type label. GetReport computes the window start
 * from configuration and runs one SQL query whose ORDER BY comes from a whitelisted column. It
 * then maps the rows to report objects and applies the search, group and user-type filters and
 * paging in memory. CreateCompanyUsersReports builds similar rows for one company from prepared
 * user-group and location lists.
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
    public class QueryCompanyActiveUsersByTypeEngine
    {
        private string type;
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;
        private ReportParameters parameters;

        public QueryCompanyActiveUsersByTypeEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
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

        public ReportCompanyUsersByType[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            recordedTotal = 0;
            recordedFiltered = 0;

            DateTime customDay = DateTime.Now;
            Int32 _HoursReset = 0;
            if (Config.ResetAdeCount == true)
            {
                _HoursReset = Config.NumberOfHoursAllowedForAde;
            }
            // The window is the configured hours when reset is enabled and the value is above 1,
            // otherwise 24. For example, reset on with 8 gives now minus 8 hours, and a configured
            // 1 still gives 24.
            customDay = DateTime.Now.AddHours(-1 * (_HoursReset > 1 ? _HoursReset : 24));

            // Non-MsSql providers receive the cutoff as this formatted string with microseconds;
            // MsSql receives the DateTime itself.
            var sqlDATETIME = customDay.ToString("yyyy-MM-dd HH:mm:ss.ffffff");

            // Only these names can reach the ORDER BY text; anything else sorts by company_name.
            // The direction is desc only when orderdir equals "desc" ignoring case.
            var orderColumns = new[] { "user_id", "user_type_id", "company_name", "company_id", "user_name", "user_type", "externa" };
            var orderColumn = orderColumns.Contains(order) ? order : "company_name";
            var orderDirection = string.Equals(orderdir, "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";

            // Subquery b takes, for each non-deleted user, the latest event-7 time since the
            // cutoff across all users sharing that user's device. The outer joins find that log's
            // area and keep only company groups of idtype 2 and areas with externa = 0. idType 0
            // is labeled Person, and any other value Visitor. A user in several companies gives
            // one row per company.
            string Q = @"select * from (
                            select distinct u.id user_id, u.idType user_type_id, g.name company_name, g.id company_id, u.name user_name
                            , case u.idType 
	                        when 0 then '" + Localization.Translate("Person") + @"'
	                        else '" + Localization.Translate("Visitor") + @"'
                            end user_type  
                            , a.externa
                            from
                            ( select c.id iduser, max(l.time) time
                            from logs l inner join users o on o.id = l.idUser
                            inner join users c on c.idDevice = o.idDevice and c.deleted = 0
                            where l.event = 7 and l.time > @value1 group by c.id
                            ) b inner join users u on u.id = b.idUser
                            inner join users o on o.idDevice = u.idDevice
                            inner join logs l on l.idUser = o.id and l.time = b.time
                            inner join areas a on a.id = l.idarea 
                            inner join usergroups ug on ug.iduser = u.id
                            inner join groups g on g.id = ug.idGroup and g.idtype = 2
                            where l.event = 7 and l.time > @value1
                            ) e where e.externa = 0
                            order by e." + orderColumn + @" " + orderDirection + @"
                            ";
            DataTable q;
            if (DAL.IsMsSql)
            {
                q = DAL.Select(Q, customDay);
            }
            else
            {
                q = DAL.Select(Q, sqlDATETIME);
            }

            List<ReportCompanyUsersByType> companyUsers = new List<ReportCompanyUsersByType>();
            // With no rows both counts stay 0.
            if (q.Rows.Count > 0)
            {
                foreach (DataRow row in q.Rows)
                {
                    companyUsers.Add(new ReportCompanyUsersByType
                    {
                        user_id = Util.GetLong(row["user_id"]),
                        user_name = row["user_name"].ToString(),
                        user_type_id = Util.GetLong(row["user_type_id"]),
                        user_type = row["user_type"].ToString(),
                        company_id = Util.GetLong(row["company_id"]),
                        company_name = row["company_name"].ToString(),
                    });
                }
                // Both counts start as the SQL row count; recordedFiltered changes only when one
                // of the in-memory filters below runs.
                recordedTotal = q.Rows.Count;
                recordedFiltered = recordedTotal;
            }
            q.Dispose();
            var recordedFiltered2 = false;

            if (!string.IsNullOrEmpty(searchValue))
            {
                searchValue = searchValue.ToLower();
                // Case-insensitive substring match on either the company name or the user name.
                companyUsers = companyUsers.Where(r => r.company_name.ToLower().Contains(searchValue) 
                    || r.user_name.ToLower().Contains(searchValue)).ToList();
                recordedFiltered2 = true;
            }

            // parameters.groups and parameters.userTypes must not be null, since Count() throws on
            // a null source.
            if (parameters.groups.Count() > 0)
            {
                companyUsers = companyUsers.Where(r => parameters.groups.Contains(r.company_id)).ToList();
                recordedFiltered2 = true;
            }

            // User type is filtered only when exactly one type is selected; selecting none or
            // several keeps both persons and visitors.
            if (parameters.userTypes.Count() == 1)
            {
                companyUsers = companyUsers.Where(r => r.user_type_id == parameters.userTypes[0]).ToList();
                recordedFiltered2 = true;
            }

            if (recordedFiltered2)
                recordedFiltered = companyUsers.Count();
            // Paging runs after counting, so recordedFiltered describes the list before Skip and
            // Take. A limit of zero or less returns no rows.
            companyUsers = companyUsers.Skip(offset).Take(limit).ToList();

            return companyUsers.ToArray();
        }

        /// <summary>
        /// Creates one row per user of the given company found in internalUsersLocation, matching
        /// through the company's user-group links.
        /// </summary>
        private List<ReportCompanyUsersByType> CreateCompanyUsersReports(Groups company, List<UserGroups> allUserGroups, List<ReportUsersLocation> internalUsersLocation)
        {
            var reportCompanyUsersByTypeList = new List<ReportCompanyUsersByType>();

            var companyUsersIds = allUserGroups.Where(ug => ug.idGroup == company.id).ToList().Select(ug => ug.idUser).ToList();
            var companyInternalUsersLocation = internalUsersLocation.Where(ul => companyUsersIds.Contains(ul.user_id)).ToList();

            foreach (var userInternalUserLocation in companyInternalUsersLocation)
            {
                var reportCompanyUser = new ReportCompanyUsersByType(company_name: company.name, user_id: userInternalUserLocation.user_id, user_name: userInternalUserLocation.user_name,
                    user_type_id: userInternalUserLocation.user_type_id, company_id: Convert.ToInt64(company.id));

                reportCompanyUsersByTypeList.Add(reportCompanyUser);
            }

            return reportCompanyUsersByTypeList;
        }
    }
}

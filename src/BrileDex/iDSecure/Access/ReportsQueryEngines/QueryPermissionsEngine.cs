/*
 * Builds paged permission reports from access rules, with the type picking the relation.
 * user_area_access links users to areas through rules held directly or through their groups.
 * user_disp_access links users to devices whose relays lead into or out of those areas, and
 * dept_area_access links groups to areas. Search and the users, areas, devices and departments
 * filters are appended to innerWhere, while innerWhereTotal keeps only the base condition, so each
 * derived table is written twice: filtered for the page and filtered count, unfiltered for the
 * total. GetColFilteredSqlFields turns the requested columns into a DISTINCT select over derived
 * table e, and DAL does the sorting, paging and counting.
 */
using BrileDex.Core.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Innovatrics.IEngine;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryPermissionsEngine
    {
        protected int offset;
        protected int limit;
        protected string ordercol;
        protected string orderdir;
        protected string order;
        protected string searchValue;
        protected ReportParameters parameters;
        protected string type;

        public QueryPermissionsEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
            this.ordercol = ordercol;
            this.orderdir = orderdir;

            // The "e." prefix points the sort at the derived table alias used by every query
            // below; an empty order stays empty and becomes e.user_name in GetReport.
            if (!string.IsNullOrEmpty(order))
                this.order = "e." + order;
            else
                this.order = "";

            this.searchValue = searchValue;
            this.parameters = parameters;
        }

        /// <summary>
        /// The parameters argument hides the field of the same name, so filters and columns come
        /// from this argument rather than from the constructor's copy.
        /// </summary>
        public ReportPermissions[] GetReport(out int recordedTotal, out int recordedFiltered, ReportParameters parameters)
        {

            var sqlSelect = "";
            var innerSelect = "";
            var innerSelectTotal = "";

            // The base condition selects non-deleted users with idType 0. For dept_area_access it
            // selects groups with idType 0 instead, since those queries join Groups rather than
            // Users.
            var innerWhere = "WHERE u.idType = 0 and deleted = 0";
            var innerWhereTotal = "WHERE u.idType = 0 and deleted = 0";
            if (type == "dept_area_access")
            {
                innerWhere = "WHERE g.idType = 0";
                innerWhereTotal = "WHERE g.idType = 0";
            }

            if (!string.IsNullOrEmpty(this.searchValue))
            {
                // Single quotes are doubled for all databases. On MySQL, backslashes are doubled
                // first, because MySQL reads them as escapes inside string literals. O'Neil
                // becomes O''Neil.
                var escapedSearch = (DAL.IsMySql ? searchValue.Replace("\\", "\\\\") : searchValue).Replace("'", "''");

                // The searched columns follow each query's aliases. The user_disp_access queries
                // join no Areas table, so they search the user and rule names only.
                // dept_area_access searches the group name in place of a user name.
                if (type == "user_disp_access")
                    innerWhere += string.Format(" AND (u.name LIKE '%{0}%' OR ar.name LIKE '%{0}%')", escapedSearch);
                else if (type == "dept_area_access")
                    innerWhere += string.Format(" AND (g.name LIKE '%{0}%' OR a.name LIKE '%{0}%' OR ar.name LIKE '%{0}%')", escapedSearch);
                else
                    innerWhere += string.Format(" AND (u.name LIKE '%{0}%' OR a.name LIKE '%{0}%' OR ar.name LIKE '%{0}%')", escapedSearch);
            }


            // Each id list becomes an OR group; users [3, 8] give " AND ( u.id = 3 OR u.id = 8  )
            // " once the last "OR " is cut.
            if (parameters.users != null && parameters.users.Length > 0)
            {
                innerWhere += " AND ( ";
                for (int i = 0; i < parameters.users.Length; i++)
                {
                    innerWhere += string.Format("u.id = {0} OR ", parameters.users[i]);
                }
                // Cutting 3 characters removes the trailing "OR " left by the loop, and the Length
                // > 0 check ensures the loop added at least one term.
                innerWhere = innerWhere.Substring(0, innerWhere.Length - 3);
                innerWhere += " ) ";
            }

            if (parameters.areas != null && parameters.areas.Length > 0)
            {
                innerWhere += " AND ( ";
                for (int i = 0; i < parameters.areas.Length; i++)
                {
                    innerWhere += string.Format("a.id = {0} OR ", parameters.areas[i]);
                }
                innerWhere = innerWhere.Substring(0, innerWhere.Length - 3);
                innerWhere += " ) ";
            }

            // The device filter opens two parentheses so the optional dar clause can join the same
            // group before the final close. For user_disp_access with devices [4], the result is,
            // spacing aside, " AND ((d.id = 4) AND (dar.idDevice IS NULL OR dar.idDevice = 4))".
            // The device must be one of those chosen, and the rule must either have no device list
            // or include that device.
            if (parameters.devices != null && parameters.devices.Length > 0)
            {
                innerWhere += " AND ((";
                for (int i = 0; i < parameters.devices.Length; i++)
                {
                    innerWhere += string.Format("d.id = {0} OR ", parameters.devices[i]);
                }
                innerWhere = innerWhere.Substring(0, innerWhere.Length - 3);
                innerWhere += " ) ";

                if (type == "user_disp_access")
                {
                    innerWhere += " AND ( dar.idDevice IS NULL OR ";
                    for (int i = 0; i < parameters.devices.Length; i++)
                    {
                        innerWhere += string.Format("dar.idDevice = {0} OR ", parameters.devices[i]);
                    }
                    innerWhere = innerWhere.Substring(0, innerWhere.Length - 3);
                    innerWhere += " ) ";
                }


                // Closes the outer parenthesis opened with " AND ((".
                innerWhere += " ) ";
            }


            if (parameters.departments != null && parameters.departments.Length > 0)
            {
                innerWhere += " AND ( ";
                for (int i = 0; i < parameters.departments.Length; i++)
                {
                    innerWhere += string.Format("g.id = {0} OR ", parameters.departments[i]);
                }
                innerWhere = innerWhere.Substring(0, innerWhere.Length - 3);
                innerWhere += " ) ";
            }


            // UNION ALL merges rules assigned to the user with rules inherited from the user's
            // groups, so one user can reach an area both ways. The DISTINCT in sqlSelect collapses
            // such repeats into one row for the chosen columns.
            if (type == "user_area_access")
            {
                sqlSelect = this.GetColFilteredSqlFields(parameters, "area_name");

                innerSelect = @" FROM (
                                    select u.name as user_name, u.cpf, ar.name as access_rule_name, a.name as area_name
                                    from Users u
                                    inner join UserAccessRules uar on uar.idUser = u.id
                                    inner join AccessRules ar on ar.id = uar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea " + innerWhere + @"
                                    
                                    union all 
                                    
                                    select u.name as user_name, u.cpf, ar.name as access_rule_name, a.name as area_name
                                    from Users u
                                    inner join UserGroups ug on ug.idUser = u.id
                                    inner join GroupAccessRules gar on gar.idGroup = ug.idGroup
                                    inner join AccessRules ar on ar.id = gar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea
                                    " + innerWhere + @" ) e ";
                // This is the same union with only the base condition, giving the unfiltered
                // total.
                innerSelectTotal = @" FROM (
                                    select u.name as user_name, u.cpf, ar.name as access_rule_name, a.name as area_name
                                    from Users u
                                    inner join UserAccessRules uar on uar.idUser = u.id
                                    inner join AccessRules ar on ar.id = uar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea " + innerWhereTotal + @" 
                                    
                                    union all 
                                    
                                    select u.name as user_name, u.cpf, ar.name as access_rule_name, a.name as area_name
                                    from Users u
                                    inner join UserGroups ug on ug.idUser = u.id
                                    inner join GroupAccessRules gar on gar.idGroup = ug.idGroup
                                    inner join AccessRules ar on ar.id = gar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea
                                    " + innerWhereTotal + " ) e ";
            }
            else if (type == "user_disp_access")
            {
                // Devices are found through DeviceRelays whose from or to area is covered by the
                // rule. The DeviceAccessRules left join appears only in the filtered form, where
                // the device filter may refer to dar, and the DISTINCT folds any extra rows it
                // adds.
                sqlSelect = this.GetColFilteredSqlFields(parameters, "device_name");

                innerSelect = @" from (
                                    select u.name as user_name, ar.name as access_rule_name, d.name as device_name
                                    from Users u
                                    inner join UserAccessRules uar on uar.idUser = u.id
                                    inner join AreaAccessRules aar on aar.idAccessRule = uar.idAccessRule
                                    inner join DeviceRelays dr on dr.idAreaTo = aar.idArea or dr.idAreaFrom = aar.idArea
                                    inner join Devices d on d.id = dr.idDevice
                                    inner join AccessRules ar on ar.id = uar.idAccessRule 
                                    left join DeviceAccessRules dar on dar.idAccessRule = ar.id " + innerWhere + @" 
                                    
                                    union all 
                                    
                                    select u.name as user_name, ar.name as access_rule_name, d.name as device_name
                                    from Users u
                                    inner join UserGroups ug on ug.idUser = u.id
                                    inner join GroupAccessRules gar on gar.idGroup = ug.idGroup
                                    inner join AreaAccessRules aar on aar.idAccessRule = gar.idAccessRule
                                    inner join DeviceRelays dr on dr.idAreaTo = aar.idArea or dr.idAreaFrom = aar.idArea
                                    inner join Devices d on d.id = dr.idDevice
                                    inner join AccessRules ar on ar.id = gar.idAccessRule
                                    left join DeviceAccessRules dar on dar.idAccessRule = ar.id " + innerWhere + @" 
                                    ) e ";
                // This total form has no DeviceAccessRules join, which the base condition never
                // refers to.
                innerSelectTotal = @" from (
                                    select u.name as user_name, ar.name as access_rule_name, d.name as device_name
                                    from Users u
                                    inner join UserAccessRules uar on uar.idUser = u.id
                                    inner join AreaAccessRules aar on aar.idAccessRule = uar.idAccessRule
                                    inner join DeviceRelays dr on dr.idAreaTo = aar.idArea or dr.idAreaFrom = aar.idArea
                                    inner join Devices d on d.id = dr.idDevice
                                    inner join AccessRules ar on ar.id = uar.idAccessRule " + innerWhereTotal + @" 
                                    
                                    union all 
                                    
                                    select u.name as user_name, ar.name as access_rule_name, d.name as device_name
                                    from Users u
                                    inner join UserGroups ug on ug.idUser = u.id
                                    inner join GroupAccessRules gar on gar.idGroup = ug.idGroup
                                    inner join AreaAccessRules aar on aar.idAccessRule = gar.idAccessRule
                                    inner join DeviceRelays dr on dr.idAreaTo = aar.idArea or dr.idAreaFrom = aar.idArea
                                    inner join Devices d on d.id = dr.idDevice
                                    inner join AccessRules ar on ar.id = gar.idAccessRule " + innerWhereTotal + " ) e ";
            }
            else if (type == "dept_area_access")
            {
                // Group names are aliased as user_name so the department report shares columns,
                // sorting and FillData with the user reports.
                sqlSelect = this.GetColFilteredSqlFields(parameters, "area_name");

                innerSelect = @" FROM (
                                    select g.name as user_name, ar.name as access_rule_name, a.name as area_name
                                    from Groups g
                                    inner join GroupAccessRules gar on gar.idGroup = g.id
                                    inner join AccessRules ar on ar.id = gar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea " + innerWhere + " ) e ";
                innerSelectTotal = @" FROM (
                                    select g.name as user_name, ar.name as access_rule_name, a.name as area_name
                                    from Groups g
                                    inner join GroupAccessRules gar on gar.idGroup = g.id
                                    inner join AccessRules ar on ar.id = gar.idAccessRule
                                    inner join AreaAccessRules aar on aar.idAccessRule = ar.id
                                    inner join Areas a on a.id = aar.idArea " + innerWhereTotal + " ) e ";

            }

            // A column named with "_str" is sorted by its base column, e.g. "e.time_str" becomes
            // "e.time". The last 4 characters are removed, so the suffix must end the string.
            if (string.IsNullOrEmpty(order))
            {
                order = "e.user_name";
            }
            else if (order.Contains("_str"))
            {
                order = order.Substring(0, order.Length - 4);
            }

            if (orderdir == "desc")
                order += " desc";

            // Sort, limit and offset are passed to DAL.List, so only one page of rows comes back
            // from the database.
            var list = DAL.List<ReportPermissions>(sqlSelect + innerSelect, order, limit, offset);

            for (int i = 0; i < list.Count; i++)
            {
                // FillData receives whether each of these columns was requested.
                list[i].FillData(
                    parameters.cols.Contains("user_name"),
                    parameters.cols.Contains("cpf"),
                    parameters.cols.Contains("access_rule_name"),
                    parameters.cols.Contains("spec_name")
                );
            }

            // Both counts wrap the full DISTINCT select, so they count the rows the report would
            // show. recordedTotal uses the base condition only, and recordedFiltered applies the
            // search and filters.
            recordedTotal = DAL.Count<ReportUsersLocation>("SELECT Count(1) FROM (" + sqlSelect + innerSelectTotal + ") recordedTotal");
            recordedFiltered = DAL.Count<ReportUsersLocation>("SELECT Count(1) FROM (" + sqlSelect + innerSelect + ") recordedFiltered");

            return list.ToArray();
        }

        /// <summary>
        /// Joins the columns with ", e.", blanks out "spec_name", then appends specName, which
        /// yields a valid list only when spec_name, if present, is the last column. For example,
        /// ["user_name", "access_rule_name", "spec_name"] with "area_name" becomes "SELECT distinct
        /// e.user_name, e.access_rule_name, e.area_name".
        /// </summary>
        private string GetColFilteredSqlFields(ReportParameters parameters, string specName)
        {
            string fields = string.Join(", e.", parameters.cols).Replace("spec_name", "");

            if (parameters.cols.Contains("spec_name"))
                fields += specName;

            return "SELECT distinct e." + fields;
        }

        /// <summary>
        /// Returns translated header labels for the columns present in parameters.cols, in this
        /// fixed sequence rather than the order of cols.
        /// </summary>
        private string[] GetColFilteredHeader(ReportParameters parameters)
        {
            List<string> t = new List<string>();

            if (parameters.cols.Contains("time"))
                t.Add(Localization.Translate("DateTime"));
            if (parameters.cols.Contains("event"))
                t.Add(Localization.Translate("Authorization"));
            if (parameters.cols.Contains("user_id"))
                t.Add(Localization.Translate("Code"));
            if (parameters.cols.Contains("user_name"))
                t.Add(Localization.Translate("UserName"));
            if (parameters.cols.Contains("user_registration"))
                t.Add(Localization.Translate("Registration"));
            if (parameters.cols.Contains("device_name"))
                t.Add(Localization.Translate("Equipment"));
            if (parameters.cols.Contains("area"))
                t.Add(Localization.Translate("area"));

            return t.ToArray();
        }

    }
}

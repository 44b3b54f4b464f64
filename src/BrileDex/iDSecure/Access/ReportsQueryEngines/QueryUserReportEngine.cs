/*
 * Builds and runs the SQL for a paged user listing. GetReport assembles three things: a SELECT of
 * user columns plus computed Yes/No text and concatenated group and card text, a FROM/WHERE that
 * applies the filters in ReportParameters and the search text, and the ORDER BY term. It then
 * counts rows and fetches one page through DAL. The private helpers only produce SQL fragments and
 * pick the concatenation syntax for the configured database. The constructor just stores its
 * input, and GetReport reads those fields and rewrites order in place.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.db;
using System;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    /// <summary>
    /// Listagem de usuários (list_users), sobre a mesma consulta de UsersList.Search
    /// </summary>
    public class QueryUserReportEngine
    {
        /// <summary>
        /// Paging and sorting input from the caller. order holds a column name or a computed alias
        /// ending in Str, and orderdir is compared only against "desc".
        /// </summary>
        int offset;
        int limit;
        string orderdir;
        string order;
        string searchValue;
        ReportParameters parameters;

        /// <summary>
        /// Colunas do relatório quando não se pede nenhuma (cols)
        /// </summary>
        public static readonly string[] Columns = { "id", "name", "registration", "cpf", "rg", "email", "phone", "cargo", "dateLimit", "timeOfRegistration",
            "adminStr", "inativoStr", "contingencyStr", "blackListStr", "departmentsStr", "groupsUsersStr", "companiesStr", "visitedCompaniesStr", "cardsStr" };

        public QueryUserReportEngine(int offset, int limit, string orderdir, string order, string searchValue, ReportParameters parameters)
        {
            this.offset = offset;
            this.limit = limit;
            this.orderdir = orderdir;
            this.order = order;
            this.searchValue = searchValue;
            this.parameters = parameters;
        }

        /// <summary>
        /// Renders a flag as translated text. For example, YesNo("u.admin", "adminStr") yields the
        /// translation of Yes when u.admin is 1 and of No for any other value, NULL included.
        /// </summary>
        private static string YesNo(string column, string name)
        {
            return "CASE WHEN " + column + " = 1 THEN '" + Localization.Translate("Yes") + "' ELSE '" + Localization.Translate("No") + "' END AS " + name;
        }

        /// <summary>
        /// SQL Server's helper receives the table and the filter itself, while MySQL and SQLite get
        /// a subquery wrapped around their aggregate. Either way, values are joined with " | "
        /// under the given alias.
        /// </summary>
        private static string Concat(string column, string from, string where, string name)
        {
            if (DAL.IsMsSql)
                return DAL.groupConcatMsSQL(column, from, where, " | ") + " AS " + name;
            var concat = DAL.IsMySql ? DAL.groupConcatMySQL(column, " | ") : DAL.groupConcatSQLite(column, " | ");
            return "(SELECT " + concat + " FROM " + from + " WHERE " + where + ") AS " + name;
        }

        /// <summary>
        /// Correlated on u.id, so each user row lists only its own groups of the kind chosen by
        /// where.
        /// </summary>
        private static string GroupsOfType(string where, string name)
        {
            return Concat("g1.name", "Groups g1 INNER JOIN UserGroups ug1 ON ug1.idGroup = g1.id", "ug1.idUser = u.id AND " + where, name);
        }

        public UserReport[] GetReport(out int recordedTotal, out int recordedFiltered)
        {
            string sql_select = "SELECT DISTINCT u.id, u.name, u.email, u.registration, u.cpf, u.idDevice, u.rg, u.cargo, u.phone, u.dateLimit, u.blackList, u.inativo, u.admin, u.idType, " +
                "u.contingency, u.timeOfRegistration, " +
                YesNo("u.admin", "adminStr") + ", " + YesNo("u.inativo", "inativoStr") + ", " +
                YesNo("u.contingency", "contingencyStr") + ", " + YesNo("u.blackList", "blackListStr") + ", " +
                GroupsOfType("g1.idType = 0", "departmentsStr") + ", " +
                GroupsOfType("g1.idType = 1", "groupsUsersStr") + ", " +
                GroupsOfType("g1.idType = 2 AND ug1.isVisitor = 0", "companiesStr") + ", " +
                GroupsOfType("g1.idType = 2 AND ug1.isVisitor = 1", "visitedCompaniesStr") + ", " +
                Concat("c1.numberStr", "Cards c1", "c1.idUser = u.id", "cardsStr");

            // The LEFT JOINs serve the group filter. A user in several groups appears once per
            // membership, and DISTINCT, both here and in the filtered count, collapses those rows
            // back to one.
            string sql_from = " FROM Users u " +
                " LEFT JOIN UserGroups g ON u.id = g.idUser " +
                " LEFT JOIN Groups gs ON g.idGroup = gs.id " +
                " WHERE u.deleted=0";

            if (parameters.userTypes != null && parameters.userTypes.Length > 0)
                sql_from += " AND u.idType IN (" + string.Join(",", parameters.userTypes) + ")";

            if (parameters.groups != null && parameters.groups.Length > 0)
                sql_from += " AND g.idGroup IN (" + string.Join(",", parameters.groups) + ")";

            if (parameters.inactive.HasValue)
                sql_from += " AND u.inativo = " + parameters.inactive.Value;

            if (parameters.registerDateStart.HasValue)
                sql_from += " AND u.timeOfRegistration >= '" + ExtenderUtil.FromUnix(parameters.registerDateStart.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";

            if (parameters.registerDateEnd.HasValue)
                sql_from += " AND u.timeOfRegistration <= '" + ExtenderUtil.FromUnix(parameters.registerDateEnd.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";

            if (!String.IsNullOrEmpty(this.searchValue))
            {
                // On MySQL backslashes are doubled first; then the text is lowercased and single
                // quotes are doubled, so O'Neil becomes o''neil inside the LIKE pattern. Only
                // u.name is lowercased in SQL.
                var value = (DAL.IsMySql ? searchValue.Replace("\\", "\\\\") : searchValue).ToLower().Replace("'", "''");
                sql_from += String.Format(" AND (LOWER(u.name) LIKE '%{0}%' OR u.registration LIKE '%{0}%' OR u.rg LIKE '%{0}%' OR u.cpf LIKE '%{0}%')", value);
            }

            // An empty name, or one with anything besides word characters, falls back to name.
            // Aliases ending in Str come from the select list and get no u. prefix, so cpf becomes
            // u.cpf, and desc makes it u.cpf desc.
            if (String.IsNullOrEmpty(this.order) || !Regex.IsMatch(this.order, @"^\w+$"))
                this.order = "name";
            if (!this.order.EndsWith("Str")) this.order = "u." + this.order;
            if (this.orderdir == "desc")
                this.order += " desc";

            // The total ignores every filter and counts all non-deleted users, while the filtered
            // count reruns the same FROM/WHERE over distinct ids.
            recordedTotal = DAL.Count<Users>("deleted=0");
            recordedFiltered = DAL.Count<UserReport>("SELECT COUNT(1) FROM (SELECT DISTINCT u.id" + sql_from + ") e");

            return DAL.Array<UserReport>(sql_select + sql_from, this.order, this.limit, this.offset);
        }
    }
}

/*
 * Builds the daily area access report as a cross product of the selected users or groups with the
 * selected areas. Each row then computes its allowed weekday schedule from the access rules that
 * cover the requested areas. GetReport loads users, groups, areas and rules through DAL and fills
 * empty user, group or area selections with every candidate. It then builds the rows and applies
 * the text search. Rows with no access on any day are dropped before sorting and paging. The
 * caller's ReportParameters object is modified in place whenever a selection was empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    /// <summary>
    /// Classe responsável pela montagem da query do relatorio de acesso diário por área
    /// </summary>
    public class QueryDailyAreaAccessEngine
    {
        /// <summary>
        /// Paging window: offset is the number of rows skipped and limit the number of rows taken,
        /// applied only after filtering and sorting.
        /// </summary>
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        private string order;
        private string searchValue;
        private ReportParameters parameters;
        /// <summary>
        /// Report kind, compared against fixed strings such as "user_per_area" or
        /// "company_per_area"; it decides whether rows are per user or per group, and which group
        /// idType is loaded.
        /// </summary>
        private string type;

        public QueryDailyAreaAccessEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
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
        /// recordedTotal is the size of the unfiltered cross product, and recordedFiltered is the
        /// row count after the search and the no-access removal, before paging. Both stay -1 when
        /// neither users nor groups end up selected.
        /// </summary>
        public List<ReportDailyAreaAccess> GetReport(out int recordedTotal, out int recordedFiltered)
        {
            List<AccessRules> allAccessRules = DAL.List<AccessRules>();
            List<Groups> allGroups = null;
            List<UserGroups> allUserGroups = null;
            List<Users> allSystemUsers = null;
            List<Areas> allSystemAreas = DAL.List<Areas>();
            // Stays -1 for an unrecognised type, which then loads groups with idType -1.
            int idType = -1;

            if (type == "user_per_area")
            {
                idType = 0;
                // Only non-deleted users with idType 0 are loaded. Each user gets the ids of its
                // groups attached from UserGroups, so the schedule calculation can match rules
                // granted through groups.
                allSystemUsers = DAL.Array<Users>("idType = 0 AND deleted=0").ToList();
                allGroups = DAL.Array<Groups>().ToList();
                allUserGroups = DAL.Array<UserGroups>().ToList();
                foreach (var user in allSystemUsers)
                {
                    user.groups = allUserGroups.Where(g => g.idUser == user.id).Select(g => g.idGroup).ToArray();
                }
            }
            else
            {
                // Department and group reports both resolve to group idType values (0 for
                // departments, 1 for groups, 2 for companies, 3 for visitor groups); only matching
                // groups are loaded.
                if (type == "dept_per_area")
                {
                    idType = 0;
                }
                else
                if (type == "group_per_area")
                {
                    idType = 1;
                }
                else
                if (type == "company_per_area")
                {
                    idType = 2;
                }
                else
                if (type == "visitors_group_per_area")
                {
                    idType = 3;
                }

                allGroups = DAL.Array<Groups>("idType = " + idType).ToList();
            }


            // An empty selection means every candidate. For example, a group_per_area report with
            // no groups chosen gets the ids of all groups with idType 1 written back into
            // parameters.groups.
            if (type == "user_per_area" &&
              (parameters.users == null || parameters.users.Count() == 0))
            {
                parameters.users = allSystemUsers.Select(u => Convert.ToInt64(u.id)).ToArray();
            }
            else
            if (type == "dept_per_area" &&
                (parameters.groups == null || parameters.groups.Count() == 0))
            {
                parameters.groups = allGroups.Select(u => Convert.ToInt64(u.id)).ToArray();
            }
            else
               if (type == "group_per_area" &&
                (parameters.groups == null || parameters.groups.Count() == 0))
            {
                parameters.groups = allGroups.Select(u => Convert.ToInt64(u.id)).ToArray();
            }
            else
              if (type == "company_per_area" &&
                (parameters.groups == null || parameters.groups.Count() == 0))
            {
                parameters.groups = allGroups.Select(u => Convert.ToInt64(u.id)).ToArray();
            }
            else
              if (type == "visitors_group_per_area" &&
                (parameters.groups == null || parameters.groups.Count() == 0))
            {
                parameters.groups = allGroups.Select(u => Convert.ToInt64(u.id)).ToArray();
            }

            recordedTotal = -1;
            recordedFiltered = -1;
            var returnList = new List<ReportDailyAreaAccess>();

            // Carregamos os acessos concedidos. Este processo pode demorar.
            Parallel.ForEach(allAccessRules, accessRule =>
            {
                // Loading runs in parallel because each rule is loaded on its own; all loads
                // finish before ForEach returns, so the area filter below sees complete rules.
                accessRule.LoadComplete(0);
            });

            // Mantemos aqui a lista de acessos da área.
            var allAccessRulesSelectedAreas = new List<AccessRules>();

            if (parameters.areas != null && parameters.areas.Count() > 0)
            {
                // filtra todas as Acessos que tenham alguma das áreas solicitadas em seu conjunto de áreas.
                // Se existirem Acessos que não tenham conjunto de Áreas, elas serão
                // ignoradas visto que não permitem acesso.
                foreach (var areaId in parameters.areas)
                {
                    // A rule covering two requested areas is added twice, which the Distinct call
                    // below removes.
                    var accessRulesOAreaSolicitada = allAccessRules.Where(a => a.areas != null && a.areas.ToList().Contains(areaId));
                    allAccessRulesSelectedAreas.AddRange(accessRulesOAreaSolicitada);
                }
                allAccessRulesSelectedAreas = allAccessRulesSelectedAreas.Distinct().ToList();
            }
            else
            {
                // todas as áreas
                allAccessRulesSelectedAreas = allAccessRules;
                // Written back so the row-building loops below iterate over every area id.
                parameters.areas = allSystemAreas.Select(a => Convert.ToInt64(a.id)).ToArray();
            }

            // Area objects for the requested ids, handed to each row's schedule calculation.
            var requestedAreas = allSystemAreas.Where(a => parameters.areas.Contains(Convert.ToInt64(a.id))).ToList();

            // Groups take precedence over users: when both are present, only the group rows are
            // built.
            if (parameters.groups != null && parameters.groups.Length > 0)
            {
                // Sequential row number across the whole cross product. With 2 groups and 3 areas,
                // rows are numbered 1 to 6 in group-major order.
                int i = 1;
                // caso passe parâmetros de groups e areas pega somente dados
                // daquele cruzamento
                foreach (long id in parameters.groups)
                {
                    // Single throws if a requested id has no match in the loaded groups, or more
                    // than one.
                    Groups group = allGroups.Where(g => g.id == id).Single();

                    foreach (long aid in parameters.areas)
                    {
                        Areas area = allSystemAreas.Where(ar => ar.id == aid).Single();
                        returnList.Add(
                          new ReportDailyAreaAccess(i, group, null, area)
                        );
                        i++;
                    }
                }

                int count = allGroups.Where(g => g.idType == idType).Count();
                // The total uses every group of the report's idType and every system area, not the
                // selected ones. For 4 companies and 5 areas it is 20.
                recordedTotal = count * allSystemAreas.Count;
            }
            else
            if (parameters.users != null && parameters.users.Length > 0)
            {
                int i = 1;
                // caso passe parâmetros de users pega somente dados
                // daquele cruzamento
                foreach (long id in parameters.users)
                {
                    Users user = allSystemUsers.Where(u => u.id == id).Single();

                    foreach (long aid in parameters.areas)
                    {
                        Areas area = allSystemAreas.Where(ar => ar.id == aid).Single();
                        returnList.Add(
                          new ReportDailyAreaAccess(i, null, user, area)
                        );
                        i++;
                    }
                }

                // Counts users of the report's idType straight from the database rather than from
                // the list loaded above.
                int count = DAL.Count<Users>("idType = " + idType);
                recordedTotal = count * allSystemAreas.Count;
            }

            // Case-insensitive substring match on the row name or the area name, applied before
            // the schedule is calculated.
            if (!String.IsNullOrEmpty(searchValue))
            {
                searchValue = searchValue.ToLower();
                returnList = returnList.Where(d => d.area_name.ToLower().Contains(searchValue) || d.name.ToLower().Contains(searchValue)).ToList();
            }

            Func<ReportDailyAreaAccess, string> orderingFunction = null;

            // An empty order falls back to sorting by name. The day keys are strings, so those
            // columns sort alphabetically.
            if (order == "name" || String.IsNullOrEmpty(order))
            {
                orderingFunction = g => g.name;
            }
            if (order == "area_name")
            {
                orderingFunction = g => g.area_name;
            }
            if (order == "monday")
            {
                orderingFunction = g => g.monday;
            }
            if (order == "tuesday")
            {
                orderingFunction = g => g.tuesday;
            }
            if (order == "wednesday")
            {
                orderingFunction = g => g.wednesday;
            }
            if (order == "thursday")
            {
                orderingFunction = g => g.thursday;
            }
            if (order == "friday")
            {
                orderingFunction = g => g.friday;
            }
            if (order == "saturday")
            {
                orderingFunction = g => g.saturday;
            }
            if (order == "sunday")
            {
                orderingFunction = g => g.sunday;
            }

            // antes de filtrar pra mostrar na pagina,
            // faz o cálculo no arrays completo

            // Descobre os acessos permitidos
            CalculateDailyTimeRange(returnList, allAccessRulesSelectedAreas, requestedAreas);

            // Remove não possui nem um tipo de acesso para nem um dia da semana 
            returnList.RemoveAll(x => x.sunday == "Sem acesso" &&
                                 x.monday == "Sem acesso" && x.tuesday == "Sem acesso" &&
                                 x.wednesday == "Sem acesso" && x.thursday == "Sem acesso" &&
                                 x.friday == "Sem acesso" && x.saturday == "Sem acesso");

            // Any direction other than "asc", including null, sorts descending.
            if (orderdir == "asc")
            {
                returnList = returnList.OrderBy(orderingFunction).ToList();
            }
            else
            {
                returnList = returnList.OrderByDescending(orderingFunction).ToList();
            }

            // Taken before paging so the caller can show the full filtered count.
            recordedFiltered = returnList.Count();
            returnList = returnList.Skip(offset)
                                   .Take(limit)
                                   .ToList();

            return returnList;
        }

        /// <summary>
        /// Fills the weekday columns of every row in place from the rules of the selected areas. It
        /// must run before the removal step in GetReport, which reads those columns.
        /// </summary>
        private void CalculateDailyTimeRange(List<ReportDailyAreaAccess> dailyAreaAccessList,
                                             List<AccessRules> allAccessRulesSelectedAreas,
                                             List<Areas> requestedAreas)
        {
            foreach (var dailyAreaAccess in dailyAreaAccessList)
            {
                dailyAreaAccess.CalculateAllowedSchedule(allAccessRulesSelectedAreas, requestedAreas);
            }
        }
    }
}

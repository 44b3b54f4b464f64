/*
 * Builds one log line of dashboard counts. Each of eight configuration flags decides whether its
 * count is queried, and the enabled ones are joined as name=value pairs in a fixed order. Counts
 * are read from the database on every call, and nothing is cached or returned.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;
using BrileDex.Core.Tools;

namespace BrileDex.Core.Task
{
    /// <summary>
    /// Contadores do painel (dashboardShow*): conta no banco os que estão ligados e registra no log
    /// </summary>
    public static class Counters
    {
        public static void DoCounters()
        {
            try
            {
                var counters = new List<string>();
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowPeopleCount))
                    counters.Add("pessoas=" + Users.CountUsers());
                // Visitors are type 1 users that are not deleted and whose dateLimit is absent or
                // still later than the current moment.
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowVisitorCount))
                    counters.Add("visitantes=" + DAL.Count<Users>("idType=1 AND deleted=0 AND (dateLimit IS NULL OR dateLimit>@value1)", DateTime.Now));
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowBiometryCount))
                    counters.Add("biometrias=" + DAL.Count<Templates>(false));
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowCardCount))
                    counters.Add("cartões=" + DAL.Count<Cards>(false));
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowFaceCount))
                    counters.Add("faces=" + DAL.Count<Users>("deleted=0 AND photoTimestamp IS NOT NULL AND (photoDeleted IS NULL OR photoDeleted=0)"));
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowBiometryInContingency))
                    counters.Add("biometrias em contingência=" + Users.CountContigency());
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowAccessRulesCount))
                    counters.Add("regras de acesso=" + DAL.Count<BrileDex.iDSecure.Access.AccessRules>(false));
                // Counts event 7 logs from today's local midnight onward, so this figure starts
                // again each day.
                if (ConfigNamesValues.Get<bool>(NameValues.dashboardShowAccessCount))
                    counters.Add("acessos hoje=" + DAL.Count<Logs>("event=7 AND time>=@value1", DateTime.Today));
                LogFile.Info("Contadores: " + string.Join(", ", counters));
            }
            catch (Exception ex)
            {
                // A failing query drops the whole line, and counts gathered before it are not
                // logged.
                LogFile.Error(ex, "Erro ao atualizar os contadores");
            }
        }
    }
}

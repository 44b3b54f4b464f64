using System;
using System.Globalization;
using System.ServiceModel.Activation;

using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;



namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Serviços de apuração de ponto para a API.
    /// </summary>
    /// <seealso cref="BrileDex.iDSecure.db.UtilWebAPI" />
    /// <seealso cref="BrileDex.iDSecure.Time.ITimeServices" />
    public class TimeServices : UtilWebAPI, ITimeServices
    {
        /// <summary>
        /// Efetua a apuração de ponto
        /// </summary>
        /// <param name="prm">Parâmetros necessários para a apuração.</param>
        /// <returns></returns>
        public string Calculate(CalcParameters prm)
        {
            // Header or token failures go through ServerError and return null. Later errors return
            // a translated message instead.
            try
            {
                ValidateHeaders();
                ServerJWT.Check(permission: Permission.Query);
            }
            catch (Exception x) { ServerError(x); return null; }

            try
            {
                DateTime iniDateLog = DateTime.Parse(prm.initialDate, new CultureInfo(Config.Language));
                DateTime fimDateLog = DateTime.Parse(prm.finalDate, new CultureInfo(Config.Language));
                var ts = fimDateLog.Subtract(iniDateLog);

                // Inclusive day count: the 1st to the 31st of a month is 30 + 1 = 31. A period
                // outside 1 to 61 days is refused, including an end before the start.
                int calcDays = (int)ts.TotalDays + 1;

                if (calcDays < 1 || calcDays > 61)
                    return Localization.Translate("InvalidPeriodForCalc");

                // Extended after the range check so the count is unaffected. The last day is
                // covered up to 23:59:59.
                fimDateLog = fimDateLog.AddHours(23).AddMinutes(59).AddSeconds(59);

                // No user and no group means all groups. A positive user id takes precedence over
                // the group. When neither id is positive and they are not both zero, nothing is
                // computed and "OK" is returned.
                if (prm.idUser == 0 && prm.idGroup == 0)
                    return Attendance.CalculateAllGroups(iniDateLog, fimDateLog);
                else if (prm.idUser > 0)
                {
                    var Feriados = Attendance.GenerateHolidaysList(iniDateLog, fimDateLog);

                    // Rounding and tolerance settings are read on every call, and only for the
                    // single-user path.
                    Attendance.RetornarConfiguracoesArredondamentoHoras(out int ToleranceBefore, out int ToleranceAfter, out int ToleranceIn, out int ToleranceOut, out int MinimumBefore, out int MinimumAfter);

                    return Attendance.CalculateUser(prm.idUser, iniDateLog, fimDateLog, true, Feriados, ToleranceBefore, ToleranceAfter, ToleranceIn, ToleranceOut, MinimumBefore, MinimumAfter);
                }
                else if (prm.idGroup > 0)
                    return Attendance.CalculateGroup(prm.idGroup, iniDateLog, fimDateLog);
                else
                    return "OK";
            }
            catch (Exception)
            {
                // Any failure inside the block, not only a bad date, is reported with this
                // message.
                return Localization.Translate("InvalidDateTime");
            }
        }

        /// <summary>
        /// Retorna a lista de totalizadores de tipo de marcação
        /// </summary>
        /// <returns></returns>
        public ListResult<AttShiftsTotal> ListTotals()
        {
            // Every list endpoint checks headers and a token with Query permission before
            // searching. The Check result is passed to Search.
            try
            {
                ValidateHeaders();
                return ListResult<AttShiftsTotal>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Lista contadores de tipo de marcação (totais + excessões).
        /// </summary>
        /// <returns></returns>
        public ListResult<AttShiftsCount> ListCount()
        {
            try
            {
                ValidateHeaders();
                return ListResult<AttShiftsCount>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Retorna a lista de eventos configurados como tipo de marcação.
        /// </summary>
        /// <returns></returns>
        public ListResult<PayCodesList> ListPaycodes()
        {
            try
            {
                ValidateHeaders();
                return ListResult<PayCodesList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Retorna a lista de marcações para uma semana especifica, tendo que ser informado o usuário e a data.
        /// </summary>
        /// <returns></returns>
        public ListResult<AttDaysList> ListAttDaysPerWeek()
        {
            try
            {
                ValidateHeaders();
                return ListResult<AttDaysList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// listar dias do usuário somente as marcações também
        /// </summary>
        /// <returns></returns>
        public ListResult<AttDaysList> ListAttDays()
        {
            try
            {
                ValidateHeaders();
                return ListResult<AttDaysList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// listar as marcações que causaram as batidas da lista de attdays
        /// </summary>
        /// <returns></returns>
        public ListResult<AttLogsDetailedList> ListAttLogsDetailed()
        {
            try
            {
                ValidateHeaders();
                return ListResult<AttLogsDetailedList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// lista attdays somente as marcações totalizadas do dia não logs
        /// </summary>
        /// <returns></returns>
        public ListResult<AttDaysTotalList> ListAttDaysTotal()
        {
            try
            {
                ValidateHeaders();
                return ListResult<AttDaysTotalList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// lista attlogs ou seja todas as marcações recebidas pelo equipamento
        /// </summary>
        /// <returns></returns>
        public ListResult<LogsLogChangesList> ListDayrecords()
        {
            try
            {
                ValidateHeaders();
                return ListResult<LogsLogChangesList>.Search(ServerJWT.Check(permission: Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }
    }
}

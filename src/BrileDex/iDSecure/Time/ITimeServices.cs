using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Interface de apuração de ponto.
    /// </summary>
    [ServiceContract]
    public interface ITimeServices
    {
        /// <summary>
        /// Efetua a apuração de ponto
        /// </summary>
        /// <param name="prm">Parâmetros necessários para a apuração.</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "calculate", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string Calculate(CalcParameters prm);

        /// <summary>
        /// Retorna a lista de totalizadores de tipo de marcação
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attshiftstotal",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttShiftsTotal> ListTotals();

        /// <summary>
        /// Lista contadores de tipo de marcação (totais + excessões).
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attshiftscount",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttShiftsCount> ListCount();

        /// <summary>
        /// Retorna a lista de eventos configurados como tipo de marcação.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attshiftspaycodes",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<PayCodesList> ListPaycodes();

        /// <summary>
        /// listar attdays somente as marcações
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attdays",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttDaysList> ListAttDays();

        /// <summary>
        /// lista attdays somente as marcações totalizadas do dia não logs
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attdaystotal",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttDaysTotalList> ListAttDaysTotal();

        /// <summary>
        /// lista attlogs ou seja todas as marcações recebidas pelo equipamento
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "dayrecords",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<LogsLogChangesList> ListDayrecords();

        /// <summary>
        /// listar as marcações que causaram as batidas da lista de attdays
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attlogsdetailed",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttLogsDetailedList> ListAttLogsDetailed();
        /// <summary>
        /// Retorna a lista de marcações para uma semana especifica, tendo que ser informado o usuário e a data.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                UriTemplate = "attdaysperweek",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        ListResult<AttDaysList> ListAttDaysPerWeek();
    }
}

/*
 * Declares the REST contract for the report service, mapping each operation to a URI template and
 * HTTP method through the WCF web programming model. Most list operations are POSTs: the {type}
 * path segment arrives as the string argument, and the JSON body is read into ReportParameters.
 * These return a JSON ListResult of a report row type. The csv, pdf and xlsx exports take the same
 * inputs but return a raw Stream. Two GET operations take no body at all.
 */
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.Tools;
using MySql.Data.MySqlClient;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.InteropServices.WindowsRuntime;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml.Schema;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// ServiceContract exposes the interface to WCF, and the implementing class supplies the query
    /// logic behind every route declared here.
    /// </summary>
    [ServiceContract]
    public interface IReportServices
    {
        /// <summary>
        /// The {type} placeholder binds by name to the type parameter. With the default bare body
        /// style, the single remaining parameter is read as the whole JSON request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "logs/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportLogs> ListLogs(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "logsStay/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportLogs> ListStayLogs(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "logsFilo/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportLogs> ListFiloLogs(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "email/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportEmailAccess> ListEmailLogs(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "users/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportUsersPerGroup> ListUsersGroups(string type, ReportParameters parameters);

        /// <summary>
        /// Unlike its neighbours, this returns ListResultDataTable instead of a typed
        /// ListResult&lt;T&gt;.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "list_users/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResultDataTable ListUsers(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "location/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportUsersLocation> ListUsersCurrentLocations(string type, ReportParameters parameters);

        /// <summary>
        /// A fixed path with no parameters and no body; the nullable int lets the JSON response
        /// carry null instead of a number.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "company/visitors_number", Method = "GET", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        Nullable<int> GetActiveCompanyVisitors();

        /// <summary>
        /// The literal company/visitors_number route is a separate template from company/{type},
        /// and the two also differ in HTTP method, so a GET and a POST under company reach
        /// different operations.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "company/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportCompanyUsers> ListCompanyUsers(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "company_details/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportCompanyUsersByType> ListCompanyUsersByType(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "list_jobs/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportCompanyJobs> ListJobsAndAttendance(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "expired_visitors/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportExpiredVisitors> ListExpiredVisitors(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "vehicle_spots/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportAvailableVehicleSpots> ListAvailableVehicleSpots(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "vehicles_and_parking_status/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportVehiclesAndParkingsStatus> ListVehiclesEventLogsAndParkingStatus(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "areas/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportDailyAreaAccess> ListAreasAccessPerDay(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "accessrules/{type}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<ReportPermissions> ListAccessRules(string type, ReportParameters parameters);

        /// <summary>
        /// This template has no {type} segment, so the ReportParameters body is the sole input.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "alarms", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ListResult<AlarmMonitorItens> ListAlarms(ReportParameters parameters);

        /// <summary>
        /// ResponseFormat is left unset because the returned Stream is written to the response as
        /// it is rather than serialized; RequestFormat is also left at its default, unlike the JSON
        /// list routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "csv/{type}", Method = "POST")]
        Stream LogCSV(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "pdf/{type}", Method = "POST")]
        Stream LogPDF(string type, ReportParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "xlsx/{type}", Method = "POST")]
        Stream LogExcel(string type, ReportParameters parameters);

        /// <summary>
        /// The user_id comes from the URI as a string, and a GET carries no body, so it is the only
        /// input; the result is serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "whereis/{user_id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        ReportWhereIs WhereIs(string user_id);

    }
}

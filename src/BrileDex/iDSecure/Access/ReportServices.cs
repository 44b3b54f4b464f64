/*
 * Serves report listings and exports over a WCF web API, where every public endpoint first
 * validates headers and checks the REPORTS query permission. Each request maps a route name to a
 * query engine that returns a typed array of rows. Listings read Datatables paging, ordering and
 * search from the query string through ReportRequest and wrap the rows, draw and counts in a
 * ListResult. Exports resolve the route from the requested type with ReportOf and fetch all rows
 * without paging. They flatten those rows by reflection into a DataTable of strings and render it
 * as CSV, PDF or XLSX in a memory stream. Listing errors go to ServerError and yield null, while
 * export errors come back as a plain-text body built from the error status.
 */
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.Time;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Serviços de relatórios da API: consulta pelos motores de relatório e exportação em CSV, PDF e XLSX.
    /// </summary>
    public class ReportServices : UtilWebAPI, IReportServices
    {
        /// <summary>
        /// Paginação, ordenação e busca enviadas pelo Datatables na query string
        /// </summary>
        class ReportRequest
        {
            /// <summary>
            /// Echoed back unchanged in the result so the client can pair each response with its
            /// request.
            /// </summary>
            public int draw;
            /// <summary>
            /// Index of the first row to return; always 0 when the request was built for an export.
            /// </summary>
            public int offset;
            public int limit;
            public string ordercol;
            public string orderdir;
            public string order;
            public string searchValue;
            public int? idType;

            public ReportRequest(bool all)
            {
                var query = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                draw = Util.GetInt(query["draw"], 0);
                offset = all ? 0 : Util.GetInt(query["start"], 0);
                // When all is true, paging is ignored and every row is requested.
                limit = all ? int.MaxValue : Util.GetInt(query["length"], 0);
                // A missing, zero or negative length means no limit, so length=-1 from Datatables
                // becomes int.MaxValue while length=25 stays 25.
                if (limit <= 0) limit = int.MaxValue;
                // Kept as the raw text of the column index and passed to most engines as it is.
                ordercol = query["order[0][column]"];
                // Only "desc" in any letter case gives descending order; anything else, including
                // a missing value, becomes "asc".
                orderdir = string.Equals(query["order[0][dir]"], "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                // Looks up the data name of the sorted column, so order[0][column]=2 reads
                // columns[2][data]; with no column index the key becomes "columns[][data]".
                order = query["columns[" + ordercol + "][data]"];
                // Only names made of letters, digits, underscore and dot are kept, so "user.name"
                // passes while "name desc" becomes null.
                if (order != null && !Regex.IsMatch(order, @"^[A-Za-z0-9_.]+$")) order = null;
                searchValue = query["search[value]"];
                // Stays null when the parameter is absent or empty, which lets the log engines
                // tell whether a filter by type was asked for.
                if (!string.IsNullOrEmpty(query["idType"])) idType = Util.GetInt(query["idType"], 0);
            }

            /// <summary>
            /// The engine's array must be castable to T[], otherwise the cast throws and the
            /// calling endpoint reports it through ServerError.
            /// </summary>
            public ListResult<T> Result<T>(Array data, int total, int filtered) where T : new()
            {
                return new ListResult<T> { draw = draw, recordsTotal = total, recordsFiltered = filtered, data = (T[])data };
            }
        }

        /// <summary>
        /// Executa o motor de consulta do relatório (nome da rota) e retorna as linhas
        /// </summary>
        static Array Run(string report, string type, ReportParameters p, ReportRequest r, out int total, out int filtered)
        {
            // The route picks the engine, and each engine receives paging, ordering and search
            // from r plus filters from p, then fills total and filtered itself.
            switch (report)
            {
                case "logsStay":
                    return new QueryStayEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, null, r.searchValue, r.idType, r.idType.HasValue, p).GetReport(out total, out filtered);
                case "logsFilo":
                    return new QueryFiloEngine(p, r.offset, r.limit, r.orderdir, r.order, r.searchValue).GetReport(out total, out filtered);
                case "email":
                    return new QueryEmailAccess(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "users":
                    return new QueryUsersPerGroupEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "location":
                    return new MonitoringUserLocationEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "company":
                    return new QueryCompanyActiveUsersEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "company_details":
                    return new QueryCompanyActiveUsersByTypeEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "list_jobs":
                    // This engine returns a sequence rather than an array, so it is materialized
                    // to fit the Array return type.
                    return new QueryCompanyJobsEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered).ToArray();
                case "expired_visitors":
                    return new QueryExpiredVisitorsEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "vehicle_spots":
                    // These engines also take the parameters again in GetReport.
                    return new QueryAvailableVehicleSpotsEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered, p);
                case "vehicles_and_parking_status":
                    return new QueryVehiclesAndParkingsStatusEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered, p);
                case "areas":
                    return new QueryDailyAreaAccessEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered).ToArray();
                case "accessrules":
                    return new QueryPermissionsEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered, p);
                case "alarms":
                    return new QueryAlarmsEngine(r.offset, r.limit, r.ordercol, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "list_users":
                    // With no requested columns, the engine's default list is written back into p,
                    // so ToTable later builds exactly those columns.
                    if (p.cols == null || p.cols.Length == 0) p.cols = QueryUserReportEngine.Columns;
                    return new QueryUserReportEngine(r.offset, r.limit, r.orderdir, r.order, r.searchValue, p).GetReport(out total, out filtered);
                case "logs":
                    return new QueryAccessEngine(type, r.offset, r.limit, r.ordercol, r.orderdir, r.order, null, r.searchValue, r.idType, r.idType.HasValue, p).GetReport(out total, out filtered);
                default:
                    // Any route not listed above, including a null from ReportOf, ends here and is
                    // reported by the caller's catch block.
                    throw new DALException("Tipo de relatório desconhecido: " + type);
            }
        }

        /// <summary>
        /// Relatório (rota) ao qual pertence o tipo pedido na exportação
        /// </summary>
        static string ReportOf(string type)
        {
            // Several export types share one route, and the engine for that route receives the
            // type to choose its variant.
            switch (type)
            {
                case "user_per_dept":
                case "user_per_group":
                case "user_per_company":
                case "visitor_per_company":
                case "user_per_visitors_group":
                    return "users";
                case "user_current_location":
                case "visitor_current_location":
                case "company_users_per_type":
                    return "location";
                case "jobs_per_company":
                    return "list_jobs";
                case "spots_available_per_company":
                case "spots_available_per_parking":
                    return "vehicle_spots";
                case "detailed_parkings":
                case "parkings_current_status":
                    return "vehicles_and_parking_status";
                case "user_per_area":
                case "dept_per_area":
                case "group_per_area":
                case "company_per_area":
                case "visitors_group_per_area":
                    return "areas";
                case "user_area_access":
                case "user_disp_access":
                case "dept_area_access":
                    return "accessrules";
                case "global":
                case "department":
                case "schedule":
                case "user":
                case "visitor":
                case "device":
                case "camera":
                case "area":
                case "user_visited_companies":
                case "report_acessos_revista_aleatoria":
                case "report_acessos_mensagens":
                case "login_attempts":
                    return "logs";
                case "stay":
                    return "logsStay";
                case "filo":
                    return "logsFilo";
                case "email":
                case "company":
                case "company_details":
                case "expired_visitors":
                case "alarms":
                case "list_users":
                    // nome da própria rota
                    return type;
                default:
                    // An unknown type yields null, which makes Run throw.
                    return null;
            }
        }

        /// <summary>
        /// Shared path for typed listings, in this order: header validation, permission check,
        /// paging from the query string, then the engine run. A null parameters object is replaced
        /// by an empty one.
        /// </summary>
        ListResult<T> List<T>(string report, string type, ReportParameters parameters) where T : new()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                var request = new ReportRequest(false);
                var data = Run(report, type, parameters ?? new ReportParameters(), request, out int total, out int filtered);
                return request.Result<T>(data, total, filtered);
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// The type is passed through to the log engine, which uses it to choose the variant.
        /// </summary>
        public ListResult<ReportLogs> ListLogs(string type, ReportParameters parameters)
        {
            return List<ReportLogs>("logs", type, parameters);
        }

        public ListResult<ReportLogs> ListStayLogs(string type, ReportParameters parameters)
        {
            return List<ReportLogs>("logsStay", type, parameters);
        }

        public ListResult<ReportLogs> ListFiloLogs(string type, ReportParameters parameters)
        {
            return List<ReportLogs>("logsFilo", type, parameters);
        }

        public ListResult<ReportEmailAccess> ListEmailLogs(string type, ReportParameters parameters)
        {
            return List<ReportEmailAccess>("email", type, parameters);
        }

        public ListResult<ReportUsersPerGroup> ListUsersGroups(string type, ReportParameters parameters)
        {
            return List<ReportUsersPerGroup>("users", type, parameters);
        }

        /// <summary>
        /// User list columns are chosen per request, so rows are returned as a DataTable of
        /// strings, both as the table object and as its JSON text.
        /// </summary>
        public ListResultDataTable ListUsers(string type, ReportParameters parameters)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                // Normalized here rather than inside Run so that the default columns Run may
                // assign are seen by ToTable on the next line.
                parameters = parameters ?? new ReportParameters();
                var request = new ReportRequest(false);
                var table = ToTable(type, Run("list_users", type, parameters, request, out int total, out int filtered), parameters.cols);
                return new ListResultDataTable { draw = request.draw, recordsTotal = total, recordsFiltered = filtered, dataAsDataTable = table, data = JsonConvert.SerializeObject(table) };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public ListResult<ReportUsersLocation> ListUsersCurrentLocations(string type, ReportParameters parameters)
        {
            return List<ReportUsersLocation>("location", type, parameters);
        }

        /// <summary>
        /// Returns null when companyId is missing or empty, and otherwise counts the visitors
        /// currently inside that company.
        /// </summary>
        public int? GetActiveCompanyVisitors()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                var companyId = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["companyId"];
                if (string.IsNullOrEmpty(companyId))
                    return null;
                // visitantes (idType = 1) dentro da empresa
                return new QueryActiveCompanyVisitorsEngine().GetCurrentVisitors(Util.GetLong(companyId, 0), 1);
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public ListResult<ReportCompanyUsers> ListCompanyUsers(string type, ReportParameters parameters)
        {
            return List<ReportCompanyUsers>("company", type, parameters);
        }

        public ListResult<ReportCompanyUsersByType> ListCompanyUsersByType(string type, ReportParameters parameters)
        {
            return List<ReportCompanyUsersByType>("company_details", type, parameters);
        }

        public ListResult<ReportCompanyJobs> ListJobsAndAttendance(string type, ReportParameters parameters)
        {
            return List<ReportCompanyJobs>("list_jobs", type, parameters);
        }

        public ListResult<ReportExpiredVisitors> ListExpiredVisitors(string type, ReportParameters parameters)
        {
            return List<ReportExpiredVisitors>("expired_visitors", type, parameters);
        }

        public ListResult<ReportAvailableVehicleSpots> ListAvailableVehicleSpots(string type, ReportParameters parameters)
        {
            return List<ReportAvailableVehicleSpots>("vehicle_spots", type, parameters);
        }

        public ListResult<ReportVehiclesAndParkingsStatus> ListVehiclesEventLogsAndParkingStatus(string type, ReportParameters parameters)
        {
            return List<ReportVehiclesAndParkingsStatus>("vehicles_and_parking_status", type, parameters);
        }

        public ListResult<ReportDailyAreaAccess> ListAreasAccessPerDay(string type, ReportParameters parameters)
        {
            return List<ReportDailyAreaAccess>("areas", type, parameters);
        }

        public ListResult<ReportPermissions> ListAccessRules(string type, ReportParameters parameters)
        {
            return List<ReportPermissions>("accessrules", type, parameters);
        }

        /// <summary>
        /// Alarms have no report type, so null is passed as the type.
        /// </summary>
        public ListResult<AlarmMonitorItens> ListAlarms(ReportParameters parameters)
        {
            return List<AlarmMonitorItens>("alarms", null, parameters);
        }

        /// <summary>
        /// Monta a tabela do relatório com as colunas pedidas (ou todas as da linha do relatório)
        /// </summary>
        static DataTable ReportTable(string type, ReportParameters parameters)
        {
            // Uses a request built for export, so every row is fetched and the counts are not
            // used.
            parameters = parameters ?? new ReportParameters();
            return ToTable(type, Run(ReportOf(type), type, parameters, new ReportRequest(true), out int total, out int filtered), parameters.cols);
        }

        /// <summary>
        /// Takes the element type from the runtime array, so reflection sees the concrete row class
        /// even though the engine returns Array.
        /// </summary>
        static DataTable ToTable(string type, Array rows, string[] cols)
        {
            var rowType = rows.GetType().GetElementType();
            // Without requested columns, uses public instance properties that have a setter plus
            // public fields, leaving out members marked IgnoreDataMember.
            if (cols == null || cols.Length == 0)
            {
                // os mesmos membros que vão no JSON da listagem
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
                cols = rowType.GetProperties(flags).Where(p => p.GetSetMethod() != null).Cast<MemberInfo>().Concat(rowType.GetFields(flags))
                    .Where(m => !m.IsDefined(typeof(IgnoreDataMemberAttribute), true))
                    .Select(m => m.Name).ToArray();
            }
            // Duplicates are removed because adding the same column name twice to a DataTable
            // throws.
            cols = cols.Distinct().ToArray();

            var table = new DataTable(type);
            // Adds one column per name. A name matching neither a property nor a field (lookup is
            // case-sensitive) gives a null member, and its cells stay empty.
            var members = cols.Select(c => { table.Columns.Add(c); return (MemberInfo)rowType.GetProperty(c) ?? rowType.GetField(c); }).ToArray();
            foreach (var row in rows)
            {
                var line = table.NewRow();
                for (int i = 0; i < members.Length; i++)
                {
                    // A null row still produces an empty line in the table.
                    if (row == null) continue;
                    // Each value is stored as text, and a null value becomes an empty string.
                    if (members[i] is PropertyInfo p)
                        line[i] = Convert.ToString(p.GetValue(row));
                    else if (members[i] is FieldInfo f)
                        line[i] = Convert.ToString(f.GetValue(row));
                }
                table.Rows.Add(line);
            }
            return table;
        }

        /// <summary>
        /// Quotes a value only when it holds a comma, quote or line break, doubling inner quotes,
        /// so a"b,c is written as "a""b,c". DBNull cells become empty text.
        /// </summary>
        static string CsvField(object value)
        {
            var text = Convert.ToString(value);
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }

        public Stream LogCSV(string type, ReportParameters parameters)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                var table = ReportTable(type, parameters);

                var csv = new StringBuilder();
                // Column names go through the same escaping as the cells.
                csv.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName))));
                foreach (DataRow row in table.Rows)
                {
                    csv.AppendLine(string.Join(",", row.ItemArray.Select(CsvField)));
                }

                // The content type is set only after the table is built, so a failure leaves it to
                // Refused.
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/csv; charset=utf-8";
                // Prepends the UTF-8 byte-order mark to the CSV body.
                return new MemoryStream(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray());
            }
            catch (Exception x) { return Refused(x); }
        }

        /// <summary>
        /// Responde a recusa da exportação com a sua mensagem
        /// </summary>
        Stream Refused(Exception x)
        {
            // ServerError produces the status whose text becomes the body, with an empty body when
            // that text is null.
            var status = ServerError(x);
            // Overrides any content type an export set before failing, such as application/pdf in
            // LogPDF.
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain; charset=utf-8";
            return new MemoryStream(Encoding.UTF8.GetBytes(status.Status ?? ""));
        }

        /// <summary>
        /// Time-attendance types are answered first from their own PDF builders. All other types go
        /// through ReportTable and RelPDF, written to a temporary file.
        /// </summary>
        public Stream LogPDF(string type, ReportParameters parameters)
        {
            // Declared outside the try block so the finally block can delete the temporary file on
            // every path.
            string file = null;
            try
            {
                ValidateHeaders();
                // The returned operator id is used to load the operator's name printed on time
                // reports, and that name is null when the operator is not found.
                var idOperator = ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/pdf";
                var timeReport = TimeReport(type, DAL.Load<Operators>(idOperator, false)?.name);
                // A non-null result means the type was a time report, and those bytes are the
                // whole response.
                if (timeReport != null)
                    return new MemoryStream(timeReport);
                var table = ReportTable(type, parameters);

                var header = new DataTable();
                header.Columns.Add();
                // Single-column header table carrying the row count, for example "12 registros".
                header.Rows.Add(table.Rows.Count + " registros");

                file = Path.GetTempFileName();
                var pdf = new RelPDF(file);
                pdf.SetHeader(header, type, null, new float[] { 1f });
                bool? isPaisagem = null;
                // Starts with isPaisagem as null and passes it to WriteTable by reference.
                var error = pdf.WriteTable(table.DefaultView, ref isPaisagem, true, true, false, 0, null, 0);
                // A non-empty error text becomes a DALException, answered through Refused.
                if (!string.IsNullOrEmpty(error))
                    throw new DALException(error);
                pdf.End();
                // The whole file is read into memory before the finally block deletes it.
                return new MemoryStream(File.ReadAllBytes(file));
            }
            catch (Exception x) { return Refused(x); }
            finally
            {
                // Delete failures are swallowed so they cannot replace the response already
                // produced.
                if (file != null && File.Exists(file)) try { File.Delete(file); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Relatórios PDF do ponto, pelos nomes e filtros da query string das listagens de /api/time
        /// </summary>
        static byte[] TimeReport(string type, string operatorName)
        {
            // where, value and count are filled by GetSQLResults through ref, and value is then
            // handed to DAL.Select with the generated SQL.
            string where = null, value = null, count = null;
            string[] headers;
            // Returns null for any type other than the five time report names, which sends the
            // caller to the general report path.
            switch (type)
            {
                case "attdays":
                case "attdaysperweek":
                    // attdays and attdaysperweek share one query; the final argument is true only
                    // for attdaysperweek.
                    return AttDaysList.GetReport(DAL.Select(AttDaysList.GetSQLResults("pdf", "a.idUser, a.date", out headers, ref where, ref value, type), value), operatorName, type == "attdaysperweek");
                case "attdaystotal":
                    return AttDaysTotalList.GetReport(DAL.Select(AttDaysTotalList.GetSQLResults("pdf", "usr.idGroup, usr.userName", out headers, ref where, ref value), value), operatorName);
                case "dayrecords":
                    return LogsLogChangesList.GetReport(DAL.Select(LogsLogChangesList.GetSQLResults("pdf", "iduser, time", out headers, ref where, ref value, ref count), value), operatorName);
                case "attlogsdetailed":
                    return AttLogsDetailedList.GetReport(DAL.Select(AttLogsDetailedList.GetSQLResults("pdf", "b.id, a.time", out headers, ref where, ref value), value), operatorName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Row 0 holds the column names, and table row r is written to sheet row r + 1, with every
        /// cell stored as text.
        /// </summary>
        public Stream LogExcel(string type, ReportParameters parameters)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                var table = ReportTable(type, parameters);

                IWorkbook workbook = new XSSFWorkbook();
                ISheet sheet = workbook.CreateSheet(type);
                IRow line = sheet.CreateRow(0);
                for (int c = 0; c < table.Columns.Count; c++)
                    line.CreateCell(c).SetCellValue(table.Columns[c].ColumnName);
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    line = sheet.CreateRow(r + 1);
                    for (int c = 0; c < table.Columns.Count; c++)
                        line.CreateCell(c).SetCellValue(Convert.ToString(table.Rows[r][c]));
                }

                var ms = new MemoryStream();
                workbook.Write(ms);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                // Copies the written bytes into a new stream, so the returned stream starts at
                // position 0.
                return new MemoryStream(ms.ToArray());
            }
            catch (Exception x) { return Refused(x); }
        }

        /// <summary>
        /// Finds the area of the user's latest granted access.
        /// </summary>
        public ReportWhereIs WhereIs(string user_id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.REPORTS.ToString(), Permission.Query);
                // An id of 0 is reported as user not found, even if a record with that id were
                // loaded.
                long id = Util.GetLong(user_id, 0);
                var user = DAL.Load<Users>(id, false);
                if (user == null || id == 0)
                    return new ReportWhereIs { success = "false", message = "Usuário não encontrado" };

                // último acesso liberado do usuário
                var log = DAL.Array<Logs>("(idUser=" + id + " OR idUser IN (SELECT id FROM users WHERE idDevice IN (SELECT idDevice FROM users WHERE id=" + id + "))) AND event=" + (int)iDAccess.EventTypes.Access_Granted, "time desc", 1).FirstOrDefault();
                if (log == null)
                    return new ReportWhereIs { user_name = user.name, success = "false", message = "Nenhum acesso registrado" };

                // The time is formatted as dd/MM/yyyy HH:mm:ss, and success is the string "true"
                // or "false" rather than a boolean.
                return new ReportWhereIs
                {
                    user_name = user.name,
                    area_id = log.idArea.ToString(),
                    area_name = log.area,
                    access_time = log.time.ToString("dd/MM/yyyy HH:mm:ss"),
                    success = "true"
                };
            }
            catch (Exception x) { ServerError(x); return null; }
        }
    }
}

/*
 * Builds and runs one of two parking reports chosen by the type string. "detailed_parkings" lists
 * parking events with optional date, vehicle, user, group, parking and text filters, and
 * "parkings_current_status" lists current vehicle locations within a configured day window, each
 * with the minutes elapsed since its event. The constructor only stores paging, ordering and
 * search input. GetReport builds engine-specific SQL fragments, counts total and filtered rows,
 * fetches one page with DAL.Array, then calls FillData on each row with a flag that matches the
 * column layout of the query. Any other type returns an empty array with both counts at zero.
 */
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryVehiclesAndParkingsStatusEngine
    {
        int offset;
        int limit;
        string ordercol;
        string orderdir;
        string order;
        string searchValue;
        ReportParameters parameters;
        string type;


        public QueryVehiclesAndParkingsStatusEngine(string type, int offset, int limit,
            string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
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
        /// The parameters argument, not the field stored by the constructor, supplies every filter
        /// used below.
        /// </summary>
        public ReportVehiclesAndParkingsStatus[] GetReport(out int recordedTotal, out int recordedFiltered,
            ReportParameters parameters)
        {
            // Stays empty; it is returned only when the type matches neither report.
            List<ReportVehiclesAndParkingsStatus> gerada = new List<ReportVehiclesAndParkingsStatus>();
            recordedFiltered = 0;
            recordedTotal = 0;
            string filter_date = string.Empty;
            // Number of days the current-status report looks back; filter_date is used only in the
            // current-status branch.
            int reportPeriod = BrileDex.iDSecure.db.ConfigNamesValues.Get<int>(iDSecure.db.NameValues.NumberOfDaysAllowedForParking);

            // With a positive period the window is strictly after today minus that many days; on
            // MySQL a period of 3 keeps events dated today and the two days before.
            if(reportPeriod > 0)
            {
                if (iDSecure.db.DAL.IsSQLite)
                    filter_date = string.Format("date(vps.time) > date('now', 'localtime', '-{0} day') ", reportPeriod);
                else if (iDSecure.db.DAL.IsMySql)
                    filter_date = string.Format("date(vps.time) > DATE_ADD(CURDATE(), INTERVAL -{0} DAY) ", reportPeriod);
                else if (iDSecure.db.DAL.IsMsSql)
                    filter_date = string.Format("vps.time > CAST((GETDATE()-{0}) AS DATE) ", reportPeriod);
            }
            else
            {
                // A period of zero or less narrows the window to events dated today, using local
                // time on SQLite.
                if (iDSecure.db.DAL.IsSQLite)
                    filter_date = string.Format("date(vps.time) = date('now', 'localtime') ");
                else if (iDSecure.db.DAL.IsMySql)
                    filter_date = "date(vps.time) = CURDATE() ";
                else if (iDSecure.db.DAL.IsMsSql)
                    filter_date = "CONVERT (DATE, vps.time) = CAST(GETDATE() AS DATE) ";
            }

            //vehicles
            string concat_vehicles = string.Empty;
            // Builds "brand model plate" as one vehicle column, using the concatenation syntax of
            // each engine.
            if (iDSecure.db.DAL.IsSQLite)
                concat_vehicles = "(v.brand || ' ' || v.model || ' ' || v.plate)";
            else if (iDSecure.db.DAL.IsMySql)
                concat_vehicles = "CONCAT(v.brand, ' ', v.model, ' ', v.plate)";
            else if (iDSecure.db.DAL.IsMsSql)
            {
                // A configuration flag makes MSSQL use + with SPACE(1) instead of CONCAT; with +,
                // a NULL part makes the whole vehicle NULL by default, which FillData later turns
                // into the "NoVehicleFound" text.
                bool isMSSql2008 = Convert.ToBoolean(BrileDex.iDSecure.Tools.Config.Values[BrileDex.iDSecure.Tools.Parameters.dbMSSql2008, false]);
                if(!isMSSql2008)
                    concat_vehicles = "CONCAT(v.brand, ' ', v.model, ' ', v.plate)";
                else
                    concat_vehicles = "(v.brand + SPACE(1) + v.model + SPACE(1) + v.plate)";
            }
            if (type == "detailed_parkings")
            {
                // Column order id, parking, vehicle, username, company, time, status must stay
                // aligned with the positions that FillData(true) reads.
                string sql_select = @"SELECT vps.id, p.name as parking, " + concat_vehicles + 
                    @" as vehicle, u.name as username, g.name as company, vps.time as time, vps.status";

                string sql_from = @" FROM VehicleParkingEvs vps LEFT OUTER JOIN 
  Parkings p ON p.id = vps.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vps.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vps.idUser LEFT OUTER JOIN
  Groups g ON g.id = vps.idGroup";

                // Kept without any WHERE clause, so recordedTotal counts every parking event.
                string sql_from_total = sql_from;

                // Each active filter appends "(...) AND " and increments filterCount; the last
                // "AND " is cut off later, and the WHERE is attached only when at least one filter
                // was added.
                string sql_where_filter = @" WHERE ";
                int filterCount = 0;

                // start and end are Unix times, converted with FromUnix and written in the date
                // format DAL expects; both given makes an inclusive BETWEEN, and a single bound
                // uses >= or <=.
                if (parameters.start.HasValue && parameters.end.HasValue)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    sql_where_filter += "vps.time BETWEEN '" + parameters.start.Value.FromUnix().ToString(iDSecure.db.DAL.ReturnDateTimeFormat()) +
                        "' AND '" + parameters.end.Value.FromUnix().ToString(iDSecure.db.DAL.ReturnDateTimeFormat()) + "'";
                    sql_where_filter += ") AND ";
                }
                else if (parameters.start.HasValue)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    sql_where_filter += "vps.time>='" + parameters.start.Value.FromUnix().ToString(iDSecure.db.DAL.ReturnDateTimeFormat()) + "'";
                    sql_where_filter += ") AND ";
                }
                else if (parameters.end.HasValue)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    sql_where_filter += "vps.time<='" + parameters.end.Value.FromUnix().ToString(iDSecure.db.DAL.ReturnDateTimeFormat()) + "'";
                    sql_where_filter += ") AND ";
                }

                if (parameters.vehicles != null && parameters.vehicles.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.vehicles.Length; i++)
                    {
                        sql_where_filter += string.Format("v.id = {0} OR ", parameters.vehicles[i]);
                    }
                    // Removes the trailing " OR " before closing the group; vehicles [5] produce
                    // "(v.id = 5) AND ".
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";
                }

                if (parameters.users != null && parameters.users.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";

                    for (int i = 0; i < parameters.users.Length; i++)
                    {
                        sql_where_filter += string.Format("u.id = {0} OR ", parameters.users[i]);
                    }

                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";
                }

                if (parameters.groups != null && parameters.groups.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.groups.Length; i++)
                    {
                        sql_where_filter += string.Format("g.id = {0} OR ", parameters.groups[i]);
                    }
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";

                }

                if (parameters.parkings != null && parameters.parkings.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.parkings.Length; i++)
                    {
                        sql_where_filter += string.Format("p.id = {0} OR ", parameters.parkings[i]);
                    }
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";

                }

                // Matches the lower-cased, quote-doubled term against parking, company, user,
                // plate, model and brand; on MySQL backslashes are doubled first.
                if (!String.IsNullOrEmpty(this.searchValue))
                {
                    filterCount++;
                    if (iDSecure.db.DAL.IsMySql)
                        searchValue = searchValue.Replace("\\", "\\\\");
                    searchValue = searchValue.ToLower().Replace("'", "''");
                    sql_where_filter += String.Format("(LOWER(p.name) LIKE '%{0}%' OR LOWER(g.name) " +
                        "LIKE '%{0}%' OR LOWER(u.name) LIKE '%{0}%' OR " +
                        "LOWER(v.plate) LIKE '%{0}%' OR LOWER(v.model) LIKE '%{0}%' OR LOWER(v.brand) LIKE '%{0}%') AND ", this.searchValue);
                }

                if (filterCount > 0)
                {
                    // Cuts the final "AND " (4 characters); " WHERE (v.id = 5) AND " becomes "
                    // WHERE (v.id = 5) ".
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);

                    sql_from += sql_where_filter;
                }                

                // Defaults to sorting by time ascending; " desc" is appended only when a column
                // was given and orderdir is exactly "desc".
                if (String.IsNullOrEmpty(this.order))
                {
                    this.order = "time";
                }
                else if (this.orderdir == "desc")
                {
                    this.order += " desc";
                }

                // On MSSQL both counts wrap the join text in a subquery aliased t, and the
                // filtered count adds the WHERE clause only when a filter exists; the other
                // engines wrap sql_from_total and sql_from with the alias T.
                if (DAL.IsMsSql)
                {
                    recordedTotal = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                        @"SELECT Count(1) FROM(SELECT vps.id " +
                        @" FROM VehicleParkingEvs vps LEFT OUTER JOIN 
  Parkings p ON p.id = vps.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vps.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vps.idUser LEFT OUTER JOIN
  Groups g ON g.id = vps.idGroup) t");
                    recordedFiltered = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                        @"SELECT Count(1) FROM(SELECT vps.id " +
                        @" FROM VehicleParkingEvs vps LEFT OUTER JOIN 
  Parkings p ON p.id = vps.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vps.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vps.idUser LEFT OUTER JOIN
  Groups g ON g.id = vps.idGroup " + (filterCount > 0 ? sql_where_filter : string.Empty) + ") t");
                }
                else
                {
                    recordedTotal = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                       "SELECT Count(1) FROM (SELECT vps.id " + sql_from_total + ") AS T");

                    recordedFiltered = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                        "SELECT Count(1) FROM (SELECT vps.id " + sql_from + ") AS T");
                }
            
                // Rows come back holding their raw DataRow, and FillData(true) then reads the
                // seven columns by position into the typed properties.
                var p = DAL.Array<ReportVehiclesAndParkingsStatus>(
                    sql_select + sql_from, this.order, this.limit, this.offset);

                for (int i = 0; i < p.Length; i++)
                {
                    p[i].FillData(true);
                }

                return p;
            }
            else if (type == "parkings_current_status")
            {
                // Current-status branch: one row per vehicle location whose linked event falls
                // inside the configured date window.
                string sql_select = string.Empty;

                // totalmin is the whole number of minutes from the event time to now; on SQLite
                // the julianday difference in days is multiplied by 1440 and truncated, so 1.5
                // hours gives 90, shown as "01:30".
                string totalmincol = string.Empty;
                
                if(DAL.IsSQLite)
                {
                    totalmincol = "CAST(24*60*(julianday(datetime('now','localtime'))-julianday(vps.time)) AS Integer) AS totalmin";
                }
                else if (DAL.IsMySql)
                {
                    totalmincol = "TIMESTAMPDIFF(MINUTE, vps.time, NOW()) as totalmin";
                }
                else if (DAL.IsMsSql)
                {
                    totalmincol = "DATEDIFF(minute, vps.time, GetDate()) as totalmin";
                }

                // Column order parking, vehicle, username, company, time, totalmin must stay
                // aligned with the positions that FillData(false) reads; this query has no id or
                // status column.
                sql_select = @"SELECT p.name as parking, " + concat_vehicles + @" as vehicle, " +
                    @"u.name as username, g.name as company, vps.time as time, " + totalmincol;

                // The INNER JOIN keeps only locations that point to an existing parking event,
                // while parking, vehicle, user and group are looked up from the location row.
                string sql_from = @" FROM VehicleLocation vl INNER JOIN 
  VehicleParkingEvs vps ON vl.idVehicleParkingEv = vps.id LEFT OUTER JOIN 
  Parkings p ON p.id = vl.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vl.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vl.idUser LEFT OUTER JOIN
  Groups g ON g.id = vl.idGroup";

                // The date window is part of the total as well, so recordedTotal counts only
                // locations inside the window.
                string sql_from_total = sql_from + " WHERE " + filter_date;

                // The date window always opens the WHERE clause, which is why filterCount starts
                // at 1 and the trailing "AND " is always trimmed.
                string sql_where_filter = @" WHERE " + filter_date + " AND ";
            
                int filterCount = 1;

                if (parameters.vehicles != null && parameters.vehicles.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.vehicles.Length; i++)
                    {
                        sql_where_filter += string.Format("v.id = {0} OR ", parameters.vehicles[i]);
                    }
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";
                }

                if (parameters.users != null && parameters.users.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";

                    for (int i = 0; i < parameters.users.Length; i++)
                    {
                        sql_where_filter += string.Format("u.id = {0} OR ", parameters.users[i]);
                    }

                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";
                }

                if (parameters.groups != null && parameters.groups.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.groups.Length; i++)
                    {
                        sql_where_filter += string.Format("g.id = {0} OR ", parameters.groups[i]);
                    }
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";

                }

                if (parameters.parkings != null && parameters.parkings.Length > 0)
                {
                    filterCount++;
                    sql_where_filter += "(";
                    for (int i = 0; i < parameters.parkings.Length; i++)
                    {
                        sql_where_filter += string.Format("p.id = {0} OR ", parameters.parkings[i]);
                    }
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);
                    sql_where_filter += ") AND ";

                }

                if (!String.IsNullOrEmpty(this.searchValue))
                {
                    filterCount++;
                    if (iDSecure.db.DAL.IsMySql)
                        searchValue = searchValue.Replace("\\", "\\\\");
                    searchValue = searchValue.ToLower().Replace("'", "''");
                    sql_where_filter += String.Format("(LOWER(p.name) LIKE '%{0}%' OR LOWER(g.name) LIKE " +
                        "'%{0}%' OR LOWER(u.name) LIKE '%{0}%' OR LOWER(v.plate) " +
                        "LIKE '%{0}%' OR LOWER(v.model) LIKE '%{0}%' OR LOWER(v.brand) LIKE '%{0}%') AND ", this.searchValue);
                }

                if (filterCount > 0)
                {
                    sql_where_filter = sql_where_filter.Substring(0, sql_where_filter.Length - 4);

                    sql_from += sql_where_filter;
                }



                if (String.IsNullOrEmpty(this.order))
                {
                    this.order = "time";
                }
                else if (this.orderdir == "desc")
                {
                    this.order += " desc";
                }

                // The MSSQL counts repeat the join text inside a subquery aliased t, with the date
                // window in the total and the full filter in the filtered count.
                if (DAL.IsMsSql)
                {
                    recordedTotal = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                        @"SELECT Count(1) FROM(SELECT vps.id " +
                        @" FROM VehicleLocation vl INNER JOIN 
  VehicleParkingEvs vps ON vl.idVehicleParkingEv = vps.id LEFT OUTER JOIN 
  Parkings p ON p.id = vl.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vps.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vl.idUser LEFT OUTER JOIN
  Groups g ON g.id = vl.idGroup " + " WHERE " + filter_date + ") t");
                
                    if (filterCount > 0)
                    {
                        recordedFiltered = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                            @"SELECT Count(1) FROM(SELECT vps.id " +
                            @" FROM VehicleLocation vl INNER JOIN 
  VehicleParkingEvs vps ON vl.idVehicleParkingEv = vps.id LEFT OUTER JOIN 
  Parkings p ON p.id = vl.idParking LEFT OUTER JOIN 
  Vehicles v ON v.id = vps.idVehicle LEFT OUTER JOIN 
  Users u ON u.id = vl.idUser LEFT OUTER JOIN
  Groups g ON g.id = vl.idGroup " + sql_where_filter + ") t");
                    }
                    else
                    {
                        recordedFiltered = recordedTotal;
                    }
                }
                else
                {
                    // Other engines wrap sql_from_total and the filtered sql_from in a subquery
                    // aliased T.
                    recordedTotal = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                       "SELECT Count(1) FROM (SELECT vps.id " + sql_from_total + ") AS T");
                    recordedFiltered = BrileDex.iDSecure.db.DAL.Count<ReportVehiclesAndParkingsStatus>(
                        "SELECT Count(1) FROM (SELECT vps.id " + sql_from + ") AS T");
                }

                // FillData(false) reads the six current-status columns and marks each row as
                // inside the parking.
                var p = DAL.Array<ReportVehiclesAndParkingsStatus>(
                    sql_select + sql_from, this.order, this.limit, this.offset);

                for(int i = 0; i < p.Length; i++)
                {
                    p[i].FillData(false);
                }

                return p;
            }
            else
            {
                // Unknown report type: an empty array with recordedTotal and recordedFiltered left
                // at 0.
                return gerada.ToArray();
            }
        }
    }
}

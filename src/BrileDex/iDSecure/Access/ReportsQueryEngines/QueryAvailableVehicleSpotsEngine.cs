/*
 * Builds the available vehicle spots report for one of two report types by assembling SQL text for
 * the active database dialect and running it through DAL. GetReport first derives a date condition
 * on the parking event time from the configured number of allowed parking days, then branches on
 * the type given to the constructor. The per-company branch counts spots grouped by company, adds
 * rows for matching companies the query left out, then sorts and pages in memory. The per-parking
 * branch hands sorting and paging to DAL. Any other type returns null with both counts at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class QueryAvailableVehicleSpotsEngine
    {
        private int offset;
        private int limit;
        private string ordercol;
        private string orderdir;
        /// <summary>
        /// Sort expression from the caller; GetReport replaces it with a default or appends "
        /// desc", so the field changes after a call.
        /// </summary>
        private string order;
        /// <summary>
        /// GetReport lowercases this field in place before binding it as a LIKE pattern.
        /// </summary>
        private string searchValue;
        private ReportParameters parameters = null;
        private string type;

        public QueryAvailableVehicleSpotsEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string searchValue, ReportParameters parameters)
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
        /// Group and parking id filters come from this parameters argument, not from the field of
        /// the same name.
        /// </summary>
        public ReportAvailableVehicleSpots[] GetReport(out int recordedTotal, out int recordedFiltered, ReportParameters parameters)
        {
            var interval = "";
            var parkingInterval = ConfigNamesValues.Get<int>(NameValues.NumberOfDaysAllowedForParking);

            // A positive day count N keeps events dated after today minus N days; for example, N =
            // 3 on the 10th keeps the 8th, 9th and 10th on SQLite and MySQL. A count of zero or
            // less restricts the report to events dated today.
            if (parkingInterval > 0)
            {
                if (DAL.IsSQLite)
                {
                    interval = string.Format("date(vps.time) > date('now', 'localtime', '-{0} day') ", parkingInterval);
                }
                // MySql
                else if (DAL.IsMySql)
                {
                    interval = string.Format("date(vps.time) > DATE_ADD(CURDATE(), INTERVAL -{0} DAY) ", parkingInterval);
                }
                // MsSql
                else if (DAL.IsMsSql)
                {
                    interval = string.Format("vps.time > CAST((GETDATE()-{0}) AS DATE) ", parkingInterval);
                }
            }
            else
            {
                // SQLite
                if (DAL.IsSQLite)
                {
                    interval = string.Format("date(vps.time) = date('now', 'localtime') ");
                }
                // MySql
                else if (DAL.IsMySql)
                {
                    interval = "date(vps.time) = CURDATE() ";
                }
                // MsSql
                else if (DAL.IsMsSql)
                {
                    interval = "CONVERT(DATE, vps.time) = CAST(GETDATE() AS DATE) ";
                }
            }

            recordedFiltered = 0;
            recordedTotal = 0;

            if (type == "spots_available_per_company")
            {
                // Available spots are the distinct parking spots minus the distinct vehicle
                // locations that pass the date condition. The CASE nulls vlid for events outside
                // the window, and COUNT(distinct) skips nulls; for example, 10 spots with 3 recent
                // vehicles give 7 available out of 10.
                var cmdSelectReport = "SELECT company, (COUNT(distinct psid) - COUNT(distinct vlid)) as qty_available_spots, COUNT(distinct psid) as qty_total_spots";
                // The inner joins to Vehicles and VehicleParkingEvs drop every group row that has
                // no vehicle location, so companies without vehicles never come back from this
                // query.
                var cmdSelectConditionsReport = " FROM (SELECT  g.name as company, ps.id as psid, vps.time, (CASE WHEN " + interval + "  THEN vl.id ELSE NULL END) as vlid FROM Groups g "
                + "LEFT OUTER JOIN ParkingSpots ps on ps.idGroup = g.id "
                + "LEFT OUTER JOIN VehicleLocation vl on vl.idGroup = g.id "
                + "INNER JOIN Vehicles v ON vl.idVehicle = v.id "
                + "INNER JOIN VehicleParkingEvs vps ON vl.idVehicleParkingEv = vps.id";

                // Only groups of idType 2 are reported as companies. Each clause added below ends
                // in " AND ", which lets the tail be trimmed later.
                var cmdConditionsGroup = " WHERE g.idType = 2 AND ";
                var searchArgs = new object[0];

                int filterParamQty = 1;

                if (parameters.groups != null && parameters.groups.Length > 0)
                {
                    filterParamQty++;
                    cmdConditionsGroup += "(";

                    for (int i = 0; i < parameters.groups.Length; i++)
                    {
                        cmdConditionsGroup += string.Format("g.id = {0} OR ", parameters.groups[i]);
                    }

                    // Removes the last 4 characters, the trailing "OR " plus its leading space,
                    // before closing the parenthesis; groups {5, 7} give "(g.id = 5 OR g.id = 7)
                    // AND ".
                    cmdConditionsGroup = cmdConditionsGroup.Substring(0, cmdConditionsGroup.Length - 4);
                    cmdConditionsGroup += ") AND ";
                }

                if (!string.IsNullOrEmpty(searchValue))
                {
                    filterParamQty++;
                    searchValue = searchValue.ToLower();
                    // @value1 binds to the first element of searchArgs, and the % wrapping turns
                    // the lowercased text into a substring match.
                    cmdConditionsGroup += "(LOWER(g.name) LIKE @value1) AND ";
                    searchArgs = new object[] { "%" + searchValue + "%" };
                }

                // Two WHERE variants come out of the same clause. The company list uses only the
                // company, id and search filters, while the report query also requires a joined
                // parking spot. Both always end in " AND " because the base clause does, so
                // cutting 4 characters removes the keyword.
                var cmdConditionsOnlyGroups = cmdConditionsGroup;
                cmdConditionsGroup += " ps.idGroup IS NOT NULL AND ";
                cmdConditionsOnlyGroups = cmdConditionsOnlyGroups.Substring(0, cmdConditionsOnlyGroups.Length - 4);
                cmdConditionsGroup = cmdConditionsGroup.Substring(0, cmdConditionsGroup.Length - 4);
                cmdSelectConditionsReport += cmdConditionsGroup;
                cmdSelectConditionsReport += ") AS T GROUP BY company";

                // Only Contains checks are run on order later, so the appended " desc" does not
                // affect which column is picked.
                if (string.IsNullOrEmpty(order))
                    order = "company";
                else if (orderdir == "desc")
                    order += " desc";

                // This filtered company list supplies recordedFiltered and the companies to
                // backfill below.
                var groupsList = DAL.List<Groups>("SELECT id, name FROM Groups g " + cmdConditionsOnlyGroups, null, 0, 0, searchArgs);

                // The total counts every company and ignores the id and search filters.
                recordedTotal = DAL.Count<Groups>("SELECT Count(1) FROM Groups g WHERE g.idType = 2");
                recordedFiltered = groupsList.Count;

                var reportQueryResult = DAL.List<ReportAvailableVehicleSpots>(cmdSelectReport + cmdSelectConditionsReport, null, 0, 0, searchArgs);

                for (int i = 0; i < reportQueryResult.Count; i++)
                    reportQueryResult[i].FillData(false);

                // Any matching company missing from the query result is added with available equal
                // to total, both taken from its ParkingSpots row count. The match is by company
                // name.
                foreach (var group in groupsList)
                {
                    if (reportQueryResult.Where(r => r.company == group.name).Count() <= 0)
                    {
                        var totalSpot = DAL.Count<ParkingSpots>($"idGroup = {group.id}");
                        reportQueryResult.Add(new ReportAvailableVehicleSpots
                        {
                            company = group.name,
                            qty_available_spots = totalSpot,
                            qty_total_spots = totalSpot
                        });
                    }
                }
                
                // The sort applies only when orderdir is exactly "asc" or "desc" and the order
                // names a known column; otherwise the list keeps query order with the backfilled
                // companies at the end.
                if (order.Contains("company") && orderdir == "desc") 
                    reportQueryResult = reportQueryResult.OrderByDescending(r => r.company).ToList();
                else if (order.Contains("company") && orderdir == "asc")
                    reportQueryResult = reportQueryResult.OrderBy(r => r.company).ToList();
                else if (order.Contains("qty_available_spots") && orderdir == "desc")
                    reportQueryResult = reportQueryResult.OrderByDescending(r => r.qty_available_spots).ToList();
                else if (order.Contains("qty_available_spots") && orderdir == "asc")
                    reportQueryResult = reportQueryResult.OrderBy(r => r.qty_available_spots).ToList();
                else if (order.Contains("qty_total_spots") && orderdir == "desc")
                    reportQueryResult = reportQueryResult.OrderByDescending(r => r.qty_total_spots).ToList();
                else if (order.Contains("qty_total_spots") && orderdir == "asc")
                    reportQueryResult = reportQueryResult.OrderBy(r => r.qty_total_spots).ToList();

                // Paging runs after backfill and sort, so offset and limit cover the combined
                // list; a limit of zero or less returns every row.
                if (limit > 0)
                    reportQueryResult = reportQueryResult.Skip(offset).Take(limit).ToList();

                return reportQueryResult.ToArray();
            }

            if (type == "spots_available_per_parking")
            {
                // Each parking's capacity minus its vehicles whose event passes the date
                // condition. The left joins keep parkings without vehicles, whose CASE yields 0;
                // for example, capacity 20 with 5 active gives 15 available.
                var cmdSelectReport = "SELECT parking, parkingSpotsQty - sum(active), parkingSpotsQty";
                var cmdSelectConditionsReport = " FROM  (SELECT p.name as parking, p.parkingSpotsQty as parkingSpotsQty, (CASE WHEN " + interval + " THEN 1 ELSE 0 END) as active FROM Parkings p "
                    + "LEFT OUTER JOIN VehicleLocation vl ON vl.idParking = p.id "
                    + "LEFT OUTER JOIN Vehicles v ON vl.idVehicle = v.id "
                    + " LEFT OUTER JOIN VehicleParkingEvs vps ON vl.idVehicleParkingEv = vps.id";

                // Unlike the company branch, this WHERE has no fixed condition, so it may end up
                // empty.
                var cmdConditionsParking = " WHERE ";
                var searchArgs = new object[0];
                int filterParamQty = 0;

                if (parameters.parkings != null && parameters.parkings.Length > 0)
                {
                    filterParamQty++;
                    cmdConditionsParking += "(";

                    for (int i = 0; i < parameters.parkings.Length; i++)
                    {
                        cmdConditionsParking += string.Format("p.id = {0} OR ", parameters.parkings[i]);
                    }

                    cmdConditionsParking = cmdConditionsParking.Substring(0, cmdConditionsParking.Length - 4);
                    cmdConditionsParking += ") AND ";
                }

                if (!string.IsNullOrEmpty(searchValue))
                {
                    filterParamQty++;
                    searchValue = searchValue.ToLower();
                    cmdConditionsParking += "(LOWER(p.name) LIKE @value1) AND ";
                    searchArgs = new object[] { "%" + searchValue + "%" };
                }

                // With no filters the bare " WHERE " would break the SQL, so it is left off.
                // Clearing the string also makes the filtered count below cover every parking.
                if (filterParamQty > 0)
                {
                    cmdConditionsParking = cmdConditionsParking.Substring(0, cmdConditionsParking.Length - 4);
                    cmdSelectConditionsReport += cmdConditionsParking;
                }
                else
                    cmdConditionsParking = string.Empty;

                cmdSelectConditionsReport += ") T GROUP BY parking, parkingSpotsQty";

                // A value that is not a plain identifier falls back to "parking", because order is
                // handed to DAL as the sort expression.
                if (string.IsNullOrEmpty(order) || !IsColumnName(order))
                    order = "parking";
                else if (orderdir == "desc")
                    order += " desc";

                // The total covers all parkings, while the filtered count reuses the same WHERE
                // text and search argument as the report.
                recordedTotal = DAL.Count<ReportAvailableVehicleSpots>("SELECT Count(1) FROM Parkings");
                recordedFiltered = DAL.Count<ReportAvailableVehicleSpots>("SELECT Count(1) FROM Parkings p " + cmdConditionsParking, searchArgs);

                // DAL applies order, limit and offset here, unlike the in-memory paging of the
                // company branch.
                var reportCompanyUsersList = DAL.Array<ReportAvailableVehicleSpots>(cmdSelectReport + cmdSelectConditionsReport, order, limit, offset, searchArgs);

                for (int i = 0; i < reportCompanyUsersList.Length; i++)
                    reportCompanyUsersList[i].FillData(true);
                
                return reportCompanyUsersList;
            }

            return null;
        }

        /// <summary>
        /// Accepts a name that starts with a letter or underscore followed by letters, digits,
        /// underscores or dots: "p.name" passes, but "parking desc" fails on the space.
        /// </summary>
        private static bool IsColumnName(string value)
        {
            return Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_.]*$");
        }
    }
}

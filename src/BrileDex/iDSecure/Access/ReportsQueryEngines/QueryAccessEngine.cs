/*
 * Builds and runs the SQL behind the access-log reports, choosing columns, joins, filters and
 * grouping from a report type string and the database dialect. The constructor fixes the column
 * map once; GetReport then calls getSQLCommand, which puts together SqlSelect (GetColumns plus
 * GetTables), GetSearch and GetGroupBy. GetReport also counts the unfiltered total for the type.
 * Most types are paged by the database through limit and offset. A "schedule" report with
 * schedules selected instead loads every matching row, keeps those inside the schedules' weekly
 * time windows (scheduleFilter, compareTime) and pages that result in memory (scheduleOut), with
 * the inter field carrying the match count between those steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    /// <summary>
    /// GetSearch appends to the search field instead of working on a copy, so each instance is
    /// meant for a single GetReport call; a second call would repeat every filter clause.
    /// </summary>
    public class QueryAccessEngine
    {
		/// <summary>
		/// Number of rows to skip, used for database paging and for the in-memory paging in
		/// scheduleOut.
		/// </summary>
		int offset;
		int limit;
		/// <summary>
		/// Count of rows kept by compareTime. It is reset in scheduleFilter and read by scheduleOut
		/// and GetReport.
		/// </summary>
		int inter;
		/// <summary>
		/// Report kind; every branch below compares it to literal strings such as "stay", "global"
		/// or "login_attempts".
		/// </summary>
		string type;
		string ordercol;
		/// <summary>
		/// Already checked by the constructor to contain only letters, digits, '_' or '.', or null.
		/// </summary>
		string order;
		/// <summary>
		/// Either "asc"/"desc" in any case or an empty string, as the constructor enforces.
		/// </summary>
		string orderdir;
		/// <summary>
		/// Starting WHERE fragment from the caller. GetSearch extends it in place with AND-joined
		/// conditions.
		/// </summary>
		string search;
		/// <summary>
		/// When true and no users are selected, GetSearch filters by idType instead.
		/// </summary>
		bool check;
		string searchValue;
		int? idType;
		ReportParameters parameters;
		/// <summary>
		/// Maps a column key (as requested in parameters.cols) to the SQL select expression,
		/// including its alias.
		/// </summary>
		private Dictionary<String, String> columnsDict;

		/// <summary>
		/// Maps the requested sort key to a SQL expression and appends the direction. For example,
		/// a random-inspection report with no order and orderdir "desc" gives
		/// "DtLockedByRandomInspect desc". Any other key that passed the constructor check is used
		/// as written.
		/// </summary>
		private String GetOrder()
		{
			String finalOrder = order;

			// The random-inspection report sorts its display string columns by the underlying date
			// columns.
			if (type == "report_acessos_revista_aleatoria")
			{
				if (string.IsNullOrEmpty(order))
				{
					finalOrder = "DtLockedByRandomInspect";
				}
				else if (order == "DtLockedByRandomInspectStr")
				{
					finalOrder = "DtLockedByRandomInspect";
				}
				else if (order == "DtRandomInspectDoneStr")
				{
					finalOrder = "DtRandomInspectDone";
				}
			}
			else
			{
				if (order == "attempt_date")
				{
					finalOrder = "l.attemptdate";
				}

				// An order the constructor rejected arrives here as null, so it also falls back to
				// sorting by log time.
				if (order == "time" || string.IsNullOrEmpty(order))
				{
					finalOrder = "l.time";
				}
			}
			// If orderdir was rejected it is empty, and the result just ends in a space.
			finalOrder = finalOrder + " " + orderdir;
			return finalOrder;
		}

		/// <summary>
		/// Turns the report parameters into conditions appended to the search field and returns "
		/// WHERE ..." or an empty string. Each block adds "AND" only when search already has text,
		/// so the first condition has no leading connector. For example, devices [3, 5] with no
		/// initial search gives " WHERE  d.id IN(3,5)".
		/// </summary>
		private string GetSearch()
		{
			// The device filter applies to every report type.
			if (parameters.devices != null && parameters.devices.Length > 0)
			{
				var devicesStr = "";
				foreach (var id in parameters.devices)
				{
					devicesStr += id.ToString() + ",";
				}

				if (!String.IsNullOrEmpty(search))
				{
					search += " AND";
				}

				// Substring drops the trailing comma left by the loop, so "3,5," becomes "3,5".
				search += " d.id IN(" + devicesStr.Substring(0, devicesStr.Length - 1) + ")";
			}

			if (type == "stay")
			{
				// Cláusula que elimina registros de acessos de tipo saída que não tem relação com os de entrada
				if (!String.IsNullOrEmpty(search))
				{
					search += " AND";
				}
				// The literal event code is not mapped through AccessLogEvent here.
				search += " l.event = 7 AND a.externa = 0";

				if (parameters.users != null && parameters.users.Length > 0)
				{
					var usersStr = "";
					foreach (var id in parameters.users)
					{
						usersStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND ";
					}

					// Matches logs of the selected users and of any user sharing an idDevice with
					// one of them. For users [2, 9] both IN lists read "2,9".
					search += "(user_id IN(" + usersStr.Substring(0, usersStr.Length - 1) + ") OR u.idDevice in (select idDevice from users where id IN(" + usersStr.Substring(0, usersStr.Length - 1) + ")))";
				}

				if (parameters.areas != null && parameters.areas.Length > 0)
				{
					var areasStr = "";
					foreach (var id in parameters.areas)
					{
						areasStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND ";
					}

					search += "idArea IN(" + areasStr.Substring(0, areasStr.Length - 1) + ")";
				}

				if (parameters.userTypes != null && parameters.userTypes.Length > 0)
				{
					var userTypesStr = "";
					foreach (var id in parameters.userTypes)
					{
						userTypesStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND ";
					}

					search += "idType IN(" + userTypesStr.Substring(0, userTypesStr.Length - 1) + ")";
				}
			}
			else
			{
				// Every type other than "stay" goes through this branch, so these filters use the
				// aliases joined by GetTables for those types.
				if (parameters.areas != null && parameters.areas.Length > 0)
				{
					var areasStr = "";
					foreach (var id in parameters.areas)
					{
						areasStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " a.id IN(" + areasStr.Substring(0, areasStr.Length - 1) + ")";
				}

				if (parameters.operators != null && parameters.operators.Length > 0)
				{
					var operatorsStr = "";
					foreach (var id in parameters.operators)
					{
						operatorsStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " o.id IN(" + operatorsStr.Substring(0, operatorsStr.Length - 1) + ")";
				}

				if (parameters.creditTypes != null && parameters.creditTypes.Length > 0)
				{
					var creditTypesStr = "";
					foreach (var id in parameters.creditTypes)
					{
						creditTypesStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " ct.id IN(" + creditTypesStr.Substring(0, creditTypesStr.Length - 1) + ")";
				}

				if (parameters.users != null && parameters.users.Length > 0)
				{
					// string.Join yields the same comma list as the loops elsewhere, with no
					// trailing comma to strip.
					var usersStr = string.Join(",", parameters.users);

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " (u.id IN( " + usersStr + " ) OR u.idDevice in (select idDevice from users where id IN( " + usersStr + " )))";
				}
				else if (check)
				{
					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " u.idType = " + idType + " ";
				}

				if (type == "user_visited_companies")
				{
					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " g.name <> ''";
				}

				// A null searchValue also enters this branch; the ?? below turns it into an empty
				// pattern, giving LIKE '%%'.
				if (searchValue != "")
				{
					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					var safeSearchValue = searchValue ?? "";
					// Only for MySQL, backslashes are doubled before quotes are doubled, so both
					// get literal treatment inside the quoted pattern.
					if (DAL.IsMySql)
					{
						safeSearchValue = safeSearchValue.Replace("\\", "\\\\");
					}
					// Doubling single quotes keeps the value inside its quoted literal, so O'Neil
					// becomes O''Neil.
					safeSearchValue = safeSearchValue.Replace("'", "''");

					// One term is matched against name, rg, cpf and group name, and a row matching
					// any of them is kept.
					search += " (u.Name LIKE '%" + safeSearchValue + "%' OR u.rg LIKE '%" + safeSearchValue + "%' OR u.cpf LIKE '%" + safeSearchValue + "%' OR g.name LIKE '%" + safeSearchValue + "%')";
				}

				if (parameters.groups != null)
				{
					if (parameters.groups.Length > 0)
					{
						var groupsStr = "";
						foreach (var id in parameters.groups)
						{
							groupsStr += id.ToString() + ",";
						}

						if (!String.IsNullOrEmpty(search))
						{
							search += " AND";
						}

						// A log matches if it visited one of the groups or if its user belongs to
						// one, via the UserGroups join.
						search += " (l.visitedIdGroup IN(" + groupsStr.Substring(0, groupsStr.Length - 1) + ") or ug.idGroup IN(" + groupsStr.Substring(0, groupsStr.Length - 1) + "))";
					}
				}

				// Maps each status name to an event code. Names not listed add nothing. If every
				// name is unknown, the string stays empty and Substring(0, -1) throws
				// ArgumentOutOfRangeException.
				if (parameters.accessLogs != null && parameters.accessLogs.Length > 0)
				{
					var accessLogStr = "";
					foreach(var id in parameters.accessLogs)
					{
						switch (id)
						{
							case "INVALID_DEVICE":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.ObstructiveIdentification + ",";
								break;
							case "NOT_IDENTIFIED":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.NotIdentified + ",";
								break;
							case "IDENTIFY_PENDING":
								// This name and ACCESS_PENDING below use literal codes rather than
								// AccessLogEvent members.
								accessLogStr += 4 + ",";
								break;
							case "ACCESS_DENIED":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.AccessDenied + ",";
								break;
							case "TIMEOUT":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.TimeOut + ",";
								break;
							case "GIVE_UP":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.Withdrawal + ",";
								break;
							case "ACCESS_GRANTED":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.AccessGranted + ",";
								break;
							case "ACCESS_PENDING":
								accessLogStr += 8 + ",";
								break;
							case "INTERFACE_WEB":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.Web + ",";
								break;
							case "BUTTONHOLE":
								accessLogStr += (int)BrileDex.iDSecure.db.AccessLogEvent.Buttonhole + ",";
								break;
						}
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					search += " l.event IN(" + accessLogStr.Substring(0, accessLogStr.Length - 1) + ")";
				}

				if (parameters.cameras != null && parameters.cameras.Length > 0)
				{
					var cameraStr = "";
					foreach (var id in parameters.cameras)
					{
						cameraStr += id + ",";
					}

					if (!string.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					// The idev alias is joined in GetTables only for the "camera" type.
					search += " idev.idIntegration in (" + cameraStr.Substring(0, cameraStr.Length - 1) + ")";
				}

				if (parameters.schedules != null && parameters.schedules.Length > 0)
				{
					var schedulesStr = "";
					foreach (var id in parameters.schedules)
					{
						schedulesStr += id.ToString() + ",";
					}

					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					// GetTables joins s_a_r only when schedules are non-empty and the type is not
					// "stay", matching this branch.
					search += " s_a_r.idSchedul IN(" + schedulesStr.Substring(0, schedulesStr.Length - 1) + ")";
				}

				if (type == "report_acessos_revista_aleatoria")
				{
					if (!String.IsNullOrEmpty(search))
					{
						search += " AND";
					}

					// This report only lists logs that were locked for a random inspection.
					search += " l.DtLockedByRandomInspect is not null";

					if (parameters.inspections != null && parameters.inspections.Length > 0)
					{
						// Value 3 takes precedence: if both 3 and 2 are selected, only the
						// completed-inspection filter applies. Other values add no filter.
						if (parameters.inspections.Contains(3))
						{
							if (!String.IsNullOrEmpty(search))
							{
								search += " AND";
							}
							search += " l.DtRandomInspectDone is not null";

						}
						else if (parameters.inspections.Contains(2))
						{
							if (!String.IsNullOrEmpty(search))
							{
								search += " AND";
							}
							search += " l.DtRandomInspectDone is null";

						}
					}

					if (parameters.start.HasValue && parameters.end.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND";
						}
						// Both bounds are Unix timestamps converted to dates and formatted with
						// the DAL date format for the current database.
						search += " l.DtLockedByRandomInspect BETWEEN '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "' AND '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
					else if (parameters.start.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND ";
						}
						search += " l.DtLockedByRandomInspect>='" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
					else if (parameters.end.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND ";
						}
						search += " l.DtLockedByRandomInspect<='" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
				}
				else if (type != "login_attempts")
				{
					if (parameters.start.HasValue && parameters.end.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND";
						}
						search += " l.time BETWEEN '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "' AND '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
					else if (parameters.start.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND";
						}
						search += " l.time >= '" + ExtenderUtil.FromUnix(parameters.start.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
					else if (parameters.end.HasValue)
					{
						if (!String.IsNullOrEmpty(search))
						{
							search += " AND";
						}
						search += " l.time <= '" + ExtenderUtil.FromUnix(parameters.end.Value).ToString(DAL.ReturnDateTimeFormat()) + "'";
					}
				}
			}

			// The leading space lets the result be appended straight after the table list.
			if (!String.IsNullOrEmpty(search))
			{
				return " WHERE " + search;
			}
			else
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Nome traduzido do evento de acesso (coluna event do log), como no relatório e no monitoramento
		/// </summary>
		internal static string EventName(string column)
		{
			// The label text is placed inside single quotes, and codes not listed fall into the
			// translated "Others" label.
			return $"CASE {column} " +
				$"WHEN {(int)AccessLogEvent.ObstructiveIdentification} THEN '{Localization.Translate("InvalidDevice")}' " +
				$"WHEN {(int)AccessLogEvent.NotIdentified} THEN '{Localization.Translate("NotIdentified")}' " +
				$"WHEN {(int)AccessLogEvent.TimeOut} THEN '{Localization.Translate("time_out")}' " +
				$"WHEN {(int)AccessLogEvent.AccessDenied} THEN '{Localization.Translate("Denied")}' " +
				$"WHEN {(int)AccessLogEvent.AccessGranted} THEN '{Localization.Translate("Authorized")}' " +
				$"WHEN {(int)AccessLogEvent.Unprivileged} THEN '{Localization.Translate("Unprivileged")}' " +
				$"WHEN {(int)AccessLogEvent.Buttonhole} THEN '{Localization.Translate("Buttonhole")}' " +
				$"WHEN {(int)AccessLogEvent.Web} THEN '{Localization.Translate("WebInterface")}' " +
				$"WHEN {(int)AccessLogEvent.Withdrawal} THEN '{Localization.Translate("Withdrawal")}' " +
				$"ELSE '{Localization.Translate("Others")}' END";
		}

        /// <summary>
        /// Builds the column map for the report type and dialect. A maintainer adding a key must
        /// keep each key added at most once per type path, because Dictionary.Add throws on a
        /// duplicate.
        /// </summary>
        public QueryAccessEngine(string type, int offset, int limit, string ordercol, string orderdir, string order, string search, string searchValue, int? idType, bool check, ReportParameters parameters)
		{
			this.type = type;
			this.offset = offset;
			this.limit = limit;
			this.ordercol = ordercol;
			// Only "asc" or "desc" in any case is kept, so "DESC" survives while "desc;" becomes
			// an empty string.
			this.orderdir = orderdir != null && Regex.IsMatch(orderdir, "^(?i:asc|desc)$") ? orderdir : "";
			// Keys with spaces or symbols are replaced by null. For example "u.name" is kept, but
			// "name desc" becomes null and GetOrder falls back to its default.
			this.order = order != null && Regex.IsMatch(order, @"^[A-Za-z0-9_.]+$") ? order : null;
			this.check = check;
			this.search = search;
			this.searchValue = searchValue;
			this.idType = idType;
			this.parameters = parameters;

			// Base columns shared by most types. The "login_attempts" type discards them at the
			// end of the constructor.
			columnsDict = new Dictionary<String, String>() {
				{ "time", $"l.time dt" },
				{ "event", EventName("l.event") + " event"},
				{ "info", $"CASE l.event " +
				$"WHEN {(int)AccessLogEvent.AccessDenied} THEN l.info " +
				$"ELSE '' END info"},
				{ "user_id", $"u.id user_id" },
				{ "user_name", $"u.name user_name" },
				{ "idUserEscort", "l.idUserEscort idUserEscort" },
				{ "nameUserEscort", "(select _u.name from users _u where _u.id = l.idUserEscort) nameUserEscort"},
				{ "rg", $"u.rg rg" },
				{ "cpf", $"u.cpf cpf" },
				{ "visitor_company", $"u.visitorCompany visitor_company" },
				{ "idAccessRule", $"l.idAccessRule"}
			};

			ConfigFields.GetConfigFields();

			// Produces JSON-like text such as {"3": "abc","7": "x"} from the custom field values.
			// MySQL dedupes with distinct, SQLite concatenates the joined rows, and SQL Server
			// uses a correlated subquery keyed by u.id. For any other dialect the key is not
			// added.
			if (DAL.IsMySql)
			{
				columnsDict.Add("customFields", "concat(\"{\", " + DAL.groupConcatMySQL("distinct concat(\"\\\"\", cfv.idConfigField, \"\\\": \\\"\", cfv.FieldText, \"\\\"\")", ",", false) + ", \"}\") as customFields");
			}
			else if (DAL.IsSQLite)
			{
				columnsDict.Add("customFields", "(\"{\" || group_concat(\"\"\"\" || cfv.idConfigField || \"\"\": \"\"\" || cfv.FieldText || \"\"\"\") || \"}\") as customFields");
			}
			else if (DAL.IsMsSql)
			{
				columnsDict.Add("customFields", $"'{{' + {DAL.groupConcatMsSQL(" '\"' + CAST(_cfv.idConfigField as VARCHAR(20)) + '\": \"' + _cfv.FieldText + '\"'", "configfieldsvalues _cfv", $"_cfv.idRecord = u.id", ",")} + '}}' as customFields");
			}


			if (type != "visitor")
			{
				// Visitor reports get no registration column, and the SQL Server GROUP BY for
				// visitors leaves out u.registration.
				columnsDict.Add("user_registration", "u.registration user_registration");
			}

			columnsDict.Add("device_name", $"l.deviceName device_name");

			if (type == "department" || type == "schedule" || type == "user" || type == "visitor" || type == "device" || type == "camera")
			{
				if (type == "department")
				{
					// The department report keeps one row per log and group (GetGroupBy adds
					// g.name and g.idType). Each row places g.name in one of three columns by
					// g.idType and NULL in the others.
					columnsDict.Add("groupsUsersStr", $"CASE g.idType WHEN '1' THEN g.name WHEN '3' THEN g.name ELSE NULL END groupsUsersStr");
					columnsDict.Add("companiesStr", $"CASE g.idType WHEN '2' THEN g.name ELSE NULL END companiesStr");
					columnsDict.Add("departmentsStr", $"CASE g.idType WHEN '0' THEN g.name ELSE NULL END departmentsStr");
				}

				if (type == "visitor")
				{
					columnsDict.Add("visitedUserName", "l.visitedUserName visitedUserName");
					columnsDict.Add("visitedGroupName", "l.visitedGroupName visitedGroupName");
					columnsDict.Add("responsavelNome", "u.responsavelNome responsavelNome");
				}

				columnsDict.Add("area", $"l.area area");
				columnsDict.Add("id_log", "l.id id_log");

				if (type == "camera")
				{
					columnsDict.Add("integration_id", "i.idType integration_id");
				}

				// The creditType column depends on the same CreditControl setting that makes
				// GetTables join creditTypes as ct.
				if (ConfigNamesValues.Get<bool>(NameValues.CreditControl))
				{
					columnsDict.Add("creditType", "ct.name creditType");
				}
			}
			else if (type == "report_acessos_mensagens")
			{
				columnsDict.Add("area", $"l.area area");
				columnsDict.Add("operator_name", $"l.authOperator operator_name");
				columnsDict.Add("message_time", $"lm.time message_dt");
				columnsDict.Add("message", $"lm.info message");
			}
			else if (type == "report_acessos_revista_aleatoria")
			{
				columnsDict.Add("DtLockedByRandomInspect", "l.DtLockedByRandomInspect DtLockedByRandomInspect");
				columnsDict.Add("DtRandomInspectDone", "l.DtRandomInspectDone DtRandomInspectDone");
				columnsDict.Add("area", "l.area area");
				columnsDict.Add("operator_name", $"l.authOperator operator_name");
			}
			else if (type == "global" || type == "user_visited_companies" || type == "stay" || type == "area")
			{
				columnsDict.Add("area", $"l.area area");
				if (DAL.IsMySql)
				{
					columnsDict.Add("departmentsStr", DAL.groupConcatMySQL($"if(g.idtype = 0, g.name, null)", " | ", true) + $" as departmentsStr");
					columnsDict.Add("groupsUsersStr", DAL.groupConcatMySQL($"if(g.idtype = 1, g.name, null)", " | ", true) + $" as groupsUsersStr");
					columnsDict.Add("companiesStr", DAL.groupConcatMySQL($"if(g.idtype = 2 and ug.isVisitor = 0, g.name, null)", " | ", true) + $" as companiesStr");
					columnsDict.Add("visitedCompaniesStr", DAL.groupConcatMySQL($"if(g.idtype = 2 and ug.isVisitor = 1, g.name, null)", " | ", true) + $" as visitedCompaniesStr");
					columnsDict.Add("groupsVisitorsStr", DAL.groupConcatMySQL($"if(g.idtype = 3, g.name, null)", " | ", true) + $" as groupsVisitorsStr");
				}
				else if (DAL.IsSQLite)
				{
					columnsDict.Add("departmentsStr", " (select group_concat(g1.name, ' | ') from groups g1 left join UserGroups ug1 on ug1.idgroup = g1.id where ug1.iduser = u.id and g1.idtype = 0) as departmentsStr");
					columnsDict.Add("groupsUsersStr", " (select group_concat(g1.name, ' | ') from groups g1 left join UserGroups ug1 on ug1.idgroup = g1.id where ug1.iduser = u.id and g1.idtype = 1) as groupsUsersStr");
					columnsDict.Add("companiesStr", " (select group_concat(g1.name, ' | ') from groups g1 left join UserGroups ug1 on ug1.idgroup = g1.id where ug1.iduser = u.id and g1.idtype = 2 and ug1.isVisitor = 0) as companiesStr");
					columnsDict.Add("visitedCompaniesStr", " (select group_concat(g1.name, ' | ') from groups g1 left join UserGroups ug1 on ug1.idgroup = g1.id where ug1.iduser = u.id and g1.idtype = 2 and ug1.isVisitor = 1) as visitedCompaniesStr");
					columnsDict.Add("groupsVisitorsStr", " (select group_concat(g1.name, ' | ') from groups g1 left join UserGroups ug1 on ug1.idgroup = g1.id where ug1.iduser = u.id and g1.idtype = 3) as groupsVisitorsStr ");
				}
				else if (DAL.IsMsSql)
				{
					columnsDict.Add("departmentsStr", DAL.groupConcatMsSQL("name", "Groups g INNER JOIN UserGroups ug2 ON g.id = ug2.idGroup and ug2.idUser=u.id", "g.idType = 0", " | ") + $"as departmentsStr");
					columnsDict.Add("groupsUsersStr", DAL.groupConcatMsSQL("name", "Groups g INNER JOIN UserGroups ug2 ON g.id = ug2.idGroup and ug2.idUser=u.id", "g.idType = 1", " | ") + $"as groupsUsersStr");
					columnsDict.Add("companiesStr", DAL.groupConcatMsSQL("name", "Groups g INNER JOIN UserGroups ug2 ON g.id = ug2.idGroup and ug2.idUser=u.id", "g.idType = 2 AND ug.isVisitor = 0", " | ") + $"as companiesStr");
					columnsDict.Add("visitedCompaniesStr", DAL.groupConcatMsSQL("name", "Groups g INNER JOIN UserGroups ug2 ON g.id = ug2.idGroup and ug2.idUser=u.id", "g.idtype = 2 AND ug.isVisitor = 1", " | ") + $" as visitedCompaniesStr");
					columnsDict.Add("groupsVisitorsStr", DAL.groupConcatMsSQL("name", "Groups g INNER JOIN UserGroups ug2 ON g.id = ug2.idGroup and ug2.idUser=u.id", "g.idtype = 3", " | ") + $" as groupsVisitorsStr");
				}

				if (ConfigNamesValues.Get<bool>(NameValues.CreditControl))
				{
					columnsDict.Add("creditType", "ct.name creditType");
				}

				columnsDict.Add("operator_name", $"l.authOperator operator_name");
			}
			else
			{
				columnsDict.Add("area", $"l.area area");
			}

			// "stay" is not in the first type list, so id_log is added only once here.
			if (type == "stay")
			{
				columnsDict.Add("externa", $"a.externa externa");
				columnsDict.Add("idType", $"u.idType idType");
				columnsDict.Add("idArea", $"a.id idArea");
				columnsDict.Add("id_log", $"l.id id_log");
			}

			if (type == "login_attempts")
			{
				// Login attempts read a different table, so every column added above, including
				// customFields, is replaced by the three attempt columns.
				columnsDict.Clear();
				columnsDict.Add("username", $"l.username");
				columnsDict.Add("attempt_date", $"l.attemptdate attempt_dt");
				columnsDict.Add("reason", $"l.reason");
			}
		}

		/// <summary>
		/// With no cols requested, every mapped expression is selected. Otherwise unknown keys are
		/// dropped silently, and the rest keep the order given in cols.
		/// </summary>
		private string GetColumns()
        {
			List<string> columnsNames;

			if (parameters.cols == null)
			{
				columnsNames = new List<String>();
				foreach (var column in columnsDict)
				{
					columnsNames.Add(column.Value);
				}
			}
			else
			{
				columnsNames = parameters.cols
					.Where(x => columnsDict.ContainsKey(x))
					.Select(x => columnsDict[x])
					.ToList();

				if (type == "schedule")
				{
					// compareTime reads idAccessRule from each row, so schedule reports always
					// select it even when cols leaves it out.
					columnsNames.Add("l.idAccessRule");
				}
			}
			return String.Join(", ", columnsNames);
		}

		/// <summary>
		/// Builds the FROM clause. The one-to-many joins to UserGroups and configfieldsvalues
		/// multiply rows, and GetGroupBy folds them back to one row per log.
		/// </summary>
		private String GetTables()
        {
			var tablesNames = $"logs l " +
				$"LEFT JOIN users u on l.idUser = u.id " +
				$"LEFT JOIN UserGroups ug on ug.idUser = l.idUser " +
				$"LEFT JOIN Groups g on g.id = ug.idGroup " +
				$"LEFT JOIN devices d on l.idDevice = d.id " +
				$"LEFT JOIN configfieldsvalues cfv on cfv.idRecord = u.id ";
			
				tablesNames += " LEFT JOIN areas a on l.idArea = a.id";
			

			if (ConfigNamesValues.Get<bool>(NameValues.CreditControl) && type != "stay")
			{
				tablesNames += " LEFT JOIN creditTypes ct on ct.id = l.idCreditType";
			}

			if (type == "global" || type == "report_acessos_revista_aleatoria")
			{
				tablesNames += " LEFT JOIN operators o ON o.id = l.idOperator";
			}
			if (type == "login_attempts")
			{
				// Replaces everything built so far, because login attempts use their own table
				// aliased l.
				tablesNames = "loginattemptlogs l";
			}
			if (type == "report_acessos_mensagens")
			{
				tablesNames += " INNER JOIN LogMessages lm on lm.idLog = l.id";
				tablesNames += " LEFT JOIN operators o ON o.id = lm.idOperator";
			}

			if (type == "stay")
			{
				// Keeps only each non-deleted user's most recent log, found by joining on that
				// user's maximum l.time.
				tablesNames += " INNER JOIN (SELECT u.id iduser, max(l.time) maxdate FROM logs l INNER JOIN users u ON l.iduser = u.id WHERE u.deleted = 0 GROUP BY u.id) tm ON tm.iduser = u.id and l.time = tm.maxdate ";
			}
			else
			{
				if (type == "camera")
				{
					tablesNames += " LEFT JOIN integrationDevices idev on idev.idDevice = l.idDevice and idev.reader = l.reader";
					tablesNames += " LEFT JOIN Integration i ON i.id = idev.idIntegration";
				}

				if (parameters.schedules != null && parameters.schedules.Length > 0)
				{ 
					tablesNames += " LEFT JOIN schedulaccessrules s_a_r on l.idAccessRule=s_a_r.idAccessRule"; 
				}
			}
			// Logs the paging values and the validated order for each report build.
			Logger.AddLog($"REPORT {offset}/{limit}/{order}");
			return tablesNames;
		}

		/// <summary>
		/// Returns the raw column and table text too, so getSQLCommand can reuse the same joins in
		/// the count query.
		/// </summary>
		private string SqlSelect(out string columnsNames, out string tablesNames)
        {
			columnsNames = GetColumns();
			tablesNames = GetTables();
			return $"SELECT {columnsNames} FROM {tablesNames}";
		}

        /// <summary>
        /// SQL Server needs every non-aggregated selected column in GROUP BY, so it lists them
        /// explicitly. MySQL and SQLite group by l.id alone.
        /// </summary>
        private string GetGroupBy()
        {
			string groupBy = "";

			if (type == "login_attempts")
			{
				return groupBy;
			}

			if (DAL.IsMsSql)
			{
				if (type == "visitor")
				{
					groupBy = @" GROUP BY u.id, u.idType, u.name, u.visitorCompany, u.cpf, u.rg,
                               l.deviceName, l.visitedUserName, l.visitedGroupName, 
                               u.responsavelNome, l.area, l.id, l.time, l.event, l.info, l.idUserEscort, l.idAccessRule";
				}
				else
				{
					groupBy = @" GROUP BY l.id, l.time, l.event, l.info, u.id, u.idType, u.name, u.visitorCompany, u.cpf, u.rg,
                               u.registration, l.deviceName, l.area, l.authOperator, ug.isVisitor, l.idUserEscort, l.idAccessRule";
				}
				if (type == "camera")
				{
					groupBy += ", i.idType";
				}
				if (ConfigNamesValues.Get<bool>(NameValues.CreditControl))
				{
					groupBy += ", ct.name";
				}
				if (type == "report_acessos_mensagens")
				{
					groupBy += ", lm.info, lm.time";
				}
			}
			else
			{
				// For a MySQL global report this gives " GROUP BY l.id ", so the group-name
				// aggregates collapse to one row per log.
				groupBy = " GROUP BY l.id ";
			}

			// Added for every dialect, giving one row per log and group for the department report.
			if (type == "department")
			{
				groupBy += ", g.name, g.idType";
			}
			return groupBy;
		}

		/// <summary>
		/// GetSearch must run only once per instance because it grows the search field. Its result
		/// is shared by both the count and the select.
		/// </summary>
		private void getSQLCommand(out string sqlFiltered, out string sqlTotal, out string sqlSelect)
        {
			var sqlSelect_aux = SqlSelect(out string columnsNames, out string tablesNames);
			var sqlSearch_aux = GetSearch();
			var groupBy_aux = GetGroupBy();

			// Counts the grouped log ids in a subquery aliased e, so recordedFiltered counts logs
			// and not joined rows.
			sqlFiltered = $"SELECT COUNT(1) FROM (SELECT l.id FROM {tablesNames}{sqlSearch_aux}{groupBy_aux}) e ";
			// No total query is built; GetReport counts the total by type instead.
			sqlTotal = "";
			sqlSelect = sqlSelect_aux+ sqlSearch_aux+ groupBy_aux;
		}

		/// <summary>
		/// Converts the row's weekday to 1..7 with Sunday as 1; Monday gives 2 and Saturday gives
		/// 7. Both branches compute DayOfWeek + 1.
		/// </summary>
		private void dateFit(out int dayWeek, out DateTime dataTime, int i, ReportLogs[] data_aux)
        {
			dataTime = data_aux[i].dt;
			if (dataTime.DayOfWeek == System.DayOfWeek.Sunday)
			{
				dayWeek = (int)System.DayOfWeek.Sunday + 1;
			}
			else
			{
				dayWeek = (int)dataTime.DayOfWeek + 1;
			}
		}

		/// <summary>
		/// Keeps rows whose time falls inside a window of a selected schedule linked to the row's
		/// access rule. Items 2..15 of the schedule's DataRow are seven start/end pairs in seconds,
		/// and pair aux_schedules/2 is compared with dayWeek. For a Monday 08:30 log, dayWeek is 2,
		/// so items 4 and 5 are used; with 28800 and 64800 (08:00 to 18:00), 30600 seconds passes.
		/// </summary>
		private void compareTime(string sqlSelect, Scheduls[] schedulesList1, ReportLogs[] data_aux, out ReportLogs[] data)
        {
			data = new ReportLogs[data_aux.Length];
			var refScheduleTimeStart = new TimeSpan();
			var refScheduleTimeEnd = new TimeSpan();
			DateTime dataTime;
			int dayWeek;
			DataRow tableAux_v;

			// Every schedule-to-rule link is loaded once and scanned for each row and schedule.
			SchedulAccessRules[] acessrules = DAL.Array<SchedulAccessRules>("SELECT id, idAccessRule,idSchedul FROM SchedulAccessRules");

			for (int i = 0; i < data_aux.Length; i++)
			{
				dateFit(out dayWeek, out dataTime, i, data_aux);

				foreach (var param_schedules in parameters.schedules)
				{
					var tableAux = Array.Find(schedulesList1, x => x.id == param_schedules);

					if (tableAux == null)
					{
						continue;
					}

					tableAux_v = tableAux.DataRow;

					foreach (var aux in acessrules)
					{
						// Item 0 is cast to long and the window items to int; a stored value of
						// another type throws InvalidCastException.
						if (aux.idAccessRule == data_aux[i].idAccessRule && (long)tableAux_v.ItemArray[0] == aux.idSchedul)
						{
							for (var aux_schedules = 2; aux_schedules <= 14; aux_schedules = aux_schedules + 2)
							{
								refScheduleTimeStart = TimeSpan.FromSeconds((int)tableAux_v.ItemArray[aux_schedules]);
								refScheduleTimeEnd = TimeSpan.FromSeconds((int)tableAux_v.ItemArray[aux_schedules + 1]);

								// A row matching several schedules, rules or pairs is stored once
								// per match, and the inter bound stops writes past the array's
								// end.
								if (dayWeek == (aux_schedules / 2) && dataTime.TimeOfDay >= refScheduleTimeStart && dataTime.TimeOfDay <= refScheduleTimeEnd
									&& inter < data_aux.Length)
								{
									data[inter] = data_aux[i];
									inter++;
								}
							}
						}
					}
				}
			}
        }

		/// <summary>
		/// Loads all rows the select returns, sorted but not paged, because the schedule test runs
		/// in memory before paging.
		/// </summary>
		private void scheduleFilter(string sqlSelect, out ReportLogs[] data)
		{
			inter = 0;
			Scheduls[] schedulesList1 = DAL.Array<Scheduls>("id IN(SELECT idSchedul FROM SchedulAccessRules)");
			ReportLogs[] data_aux = DAL.Array<ReportLogs>(sqlSelect, GetOrder());
			// compareTime replaces this array with its own, so the allocation here is not the one
			// returned.
			data = new ReportLogs[data_aux.Length];
			compareTime(sqlSelect, schedulesList1, data_aux, out data);
		}

		/// <summary>
		/// Pages the schedule matches in memory. With inter 25, offset 20 and limit 10, the first
		/// branch returns the 5 items at indices 20..24; with no matches it returns an empty array.
		/// </summary>
		private ReportLogs[] scheduleOut(ReportLogs[] data, int recordedFiltered)
        {
			ReportLogs[] data_v;
			if (inter - offset < limit && inter > 0)
			{
				data_v = new ReportLogs[inter - offset];
				for (int i = 0; i < inter - offset; i++)
				{
					data_v[i] = data[i + offset];
				}
				return data_v;
			}
			else if (recordedFiltered == 0)
			{
				return new ReportLogs[0];
			}
			else
			{
				// Reached when at least limit matches remain past offset, so a full page is
				// copied.
				data_v = new ReportLogs[limit];
				for (int i = 0; i < limit; i++)
				{
					data_v[i] = data[i + offset];
				}
				return data_v;
			}
		}
		
		/// <summary>
		///  The report query.
		/// </summary>
		public ReportLogs[] GetReport(out int recordedTotal, out int recordedFiltered)
		{
			// Gets recordedTotal, recordedFiltered and return the array of records.
			getSQLCommand(out string sqlFiltered, out string sqlTotal, out string sqlSelect);
			// The total ignores every filter and counts the table that matches the report type.
			if (type == "report_acessos_revista_aleatoria")
			{
				recordedTotal = DAL.Count<Logs>("DtLockedByRandomInspect is not null");
			}
			else if (type == "report_acessos_mensagens")
			{
				recordedTotal = DAL.Count<LogMessages>(true);
			}
			else if (type == "login_attempts")
			{
				recordedTotal = DAL.Count<LoginAttemptLogs>(true);
			}
			else
			{
				recordedTotal = DAL.Count<Logs>(true);
			}

			// Only schedule reports with schedules selected leave database paging and use the
			// in-memory path below.
			if (type != "schedule" || parameters.schedules == null || parameters.schedules.Length == 0)
			{
				recordedFiltered = DAL.Count<ReportDB.ReportLogs>(sqlFiltered);
				return DAL.Array<ReportDB.ReportLogs>(sqlSelect, GetOrder(), limit, offset);
			}

			scheduleFilter(sqlSelect, out ReportLogs[] data);
			// The filtered count is the number of in-memory matches, which includes any row stored
			// more than once.
			recordedFiltered = inter;
			ReportLogs[] output = scheduleOut(data, recordedFiltered);
			return output;
		}
	}
}

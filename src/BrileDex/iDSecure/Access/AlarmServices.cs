/*
 * Serves two web endpoints that read their filters from the query string after validating headers
 * and checking query permission. Monitor builds SQL over alarm logs joined to devices and users,
 * filters by newest id, device ids and cause ids, sorts newest first, optionally limits the rows,
 * and maps each row to an item. DeviceOnlineStatus loads devices, optionally only the listed ids,
 * and reports each one's online state and timestamps. Both methods turn any exception into a 500
 * response carrying the exception message and return null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;
using Db = BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access
{
	public class AlarmServices : IAlarmServices
	{

		public ListResult<AlarmMonitorItens> Monitor()
		{

			try
			{

				// validar cabeçalho
				UtilWebAPI.ValidateHeaders();

				// Valida se o usuário tem permissão de visualizar os logs de eventos de leitor.
				ServerJWT.Check(typeof(AlarmLogs).Name, Permission.Query);

				ListResult<AlarmMonitorItens> lista = null;
				
				// All four parameters are optional, and a missing one is null and adds no clause.
				var newestid = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["newestid"];
				var devices = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["devices"];
				var causes = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["causes"];
				var limit = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["limit"];

				// The inner join drops alarms without a matching device, while the left join keeps
				// alarms with no user; cause is a blank placeholder, and event is localized text
				// for idEvent 1 or 2 and empty otherwise.
				string baseSelect = @" SELECT al.id idAlarm, al.idCause, al.idEvent, al.time2 time, d.name deviceName, d.model, u.id idUser, u.name userName, ' ' AS cause, " +
				" CASE al.idEvent WHEN 1 THEN '" + Localization.Translate("alarmActivated") + "' WHEN 2 THEN '" + Localization.Translate("alarmDeactivated") + "' ELSE '' END AS event " +
					" FROM AlarmLogs al " +
				" INNER JOIN Devices d ON al.idDevice = d.id " +
				" LEFT JOIN Users u ON al.idUser = u.id ";

				string where = "";

				if (!string.IsNullOrEmpty(newestid))
				{
					where += " al.id > @value1";
				}

				if (!string.IsNullOrEmpty(devices))
				{
					// AND is inserted only when an earlier condition exists, so newestid=10 and
					// devices=3,4 give al.id > @value1 AND d.id IN (3,4).
					if (where.Length > 0) where += " AND ";
					// Each id goes through Convert.ToUInt64, so a non-numeric entry throws and
					// ends in the 500 response.
					var idsDatasetType = devices
								.Split(',')
								.Select(x => Convert.ToUInt64(x));
					where += " d.id IN (" + string.Join(",", idsDatasetType) + ")";
				}

				if (!string.IsNullOrEmpty(causes))
				{
					if (where.Length > 0) where += " AND ";
					var idsCauses = causes
								.Split(',')
								.Select(x => Convert.ToUInt64(x));
					where += " al.idCause IN (" + string.Join(",", idsCauses) + ")";
				}

				if (!string.IsNullOrEmpty(where))
				{
					where = " WHERE " + where;
				}

				string limitQuery = "";
				int limitValue = 0;

				// limite
				if (!string.IsNullOrEmpty(limit))
				{
					limitQuery += " LIMIT @value2";
					limitValue = int.Parse(limit);
				}

				// newestid and limitValue are passed in the order of the @value1 and @value2
				// placeholders, and limitValue stays 0 when no LIMIT is written.
				DataTable dt = DAL.Select(baseSelect + where + " ORDER BY al.id DESC " + limitQuery, newestid, limitValue);
				
				lista = new ListResult<AlarmMonitorItens>();
				List<AlarmMonitorItens> itens = new List<AlarmMonitorItens>();

				for (int i = 0; i < dt.Rows.Count; i++)
				{
					itens.Add(AlarmMonitorItens.FromRow(dt.Rows[i]));
				}

				dt.Clear();

				lista.data = itens.ToArray();

				return lista;

			}
			catch (Exception ex)
			{

				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
				return null;

			}

		}

		
		public List<DeviceStatusItens> DeviceOnlineStatus()
		{

			try
			{

				// validar cabeçalho
				UtilWebAPI.ValidateHeaders();

				// Valida se o usuário tem permissão de visualizar as configurações do leitor.
				ServerJWT.Check(typeof(Db.Devices).Name, Permission.Query);

				var devices = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["devices"];

				string where = null;

				// The literal undefined is treated like an absent filter.
				if (!string.IsNullOrEmpty(devices) && devices != "undefined")
				{
					var idsDatasetType = devices
								.Split(',')
								.Select(x => Convert.ToUInt64(x));
					where = "id IN (" + string.Join(",", idsDatasetType) + ")";
				}

				var config = new List<DeviceStatusItens>();

				Db.Devices[] l = db.DAL.Array<Db.Devices>(where);

				foreach (Db.Devices d in l)
				{
					config.Add(new DeviceStatusItens() {
						idDevice = d.id.Value,
						lastLog = d.dateLastLog,
						online = d.isCurrentlyOnline,
						lastOnline = d.isCurrentlyOnline ? new DateTime?() : d.dateLastOnline
					});
				}

				return config;

			}
			catch (Exception ex)
			{

				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
				return null;

			}

		}

	}

}

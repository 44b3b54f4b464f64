/*
 * Declares the WCF web contract for alarm monitoring: two JSON GET operations, one at monitor
 * returning alarm monitor items and one at deviceOnlineStatus returning a list of per-device
 * status items.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Timer = System.Timers.Timer;

using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using HttpStatusCode = System.Net.HttpStatusCode;
using ACTION = BrileDex.Core.Action;
using Config = BrileDex.iDSecure.Tools.Config;
using Logger = BrileDex.iDSecure.Tools.Logger;
using BrileDex.iDSecure.Access;
using BrileDex;

namespace BrileDex.iDSecure.Access
{
	[ServiceContract]
	public interface IAlarmServices
	{
		[OperationContract]
		[WebInvoke(Method = "GET", UriTemplate = "monitor",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		ListResult<AlarmMonitorItens> Monitor();

		[OperationContract]
		[WebInvoke(Method = "GET", UriTemplate = "deviceOnlineStatus",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		List<DeviceStatusItens> DeviceOnlineStatus();
	}
}

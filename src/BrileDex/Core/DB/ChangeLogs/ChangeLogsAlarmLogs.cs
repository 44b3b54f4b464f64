/*
 * Sets the alarm-log view: it replaces the must-show list, hides time, and labels idEvent and
 * idCause through the base dictionaries. For example, an idEvent of "6" reads as the AccessDenied
 * text.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsAlarmLogs : AbstractChangeLogs
    {
        public ChangeLogsAlarmLogs()
        {
            specifics.noShowColumns = new List<string>() {"time"};
            specifics.mustShowColumns = new List<String> { "id", "idDevice", "idAtDevice", "idUser", "time2" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"idEvent", eventType}, {"idCause", causeType}
            };
        }            
    }
}

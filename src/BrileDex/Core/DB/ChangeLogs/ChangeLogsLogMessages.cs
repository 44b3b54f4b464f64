/*
 * Replaces the inherited id/name must-show list with id, idLog, idOperator, time and info.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsLogMessages : AbstractChangeLogs
    {
        public ChangeLogsLogMessages()
        {
            specifics.mustShowColumns = new List<String> { "id", "idLog", "idOperator", "time", "info" };
        }
    }
}

/*
 * Replaces the inherited must-show list with id plus the idOperatorType and idGroup link columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsOperatorTypeGroups : AbstractChangeLogs
    {
        public ChangeLogsOperatorTypeGroups()
        {
            specifics.mustShowColumns = new List<String> { "id", "idOperatorType", "idGroup" };
        }
    }
}

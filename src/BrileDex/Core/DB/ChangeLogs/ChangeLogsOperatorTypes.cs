/*
 * Appends id and name to basicColumns itself, so the must-show list reads id, name, id, name.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsOperatorTypes : AbstractChangeLogs
    {
        public ChangeLogsOperatorTypes()
        {
            specifics.mustShowColumns.AddRange(new List<String> { "id", "name" });
        }
    }
}

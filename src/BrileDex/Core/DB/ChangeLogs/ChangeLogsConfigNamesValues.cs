/*
 * Replaces the must-show list with id, name and Value, and maps externa and ade through the shared
 * boolColumn, the same two keys the area view uses.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsConfigNamesValues : AbstractChangeLogs
    {
        public ChangeLogsConfigNamesValues()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "Value" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"externa", boolColumn},
                {"ade", boolColumn},
            };
        }
    }
}

/*
 * Appends id and idUser to the base list, labels panic as No or Yes and idType by user type, and
 * hides the two template columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsTemplates : AbstractChangeLogs
    {
        public ChangeLogsTemplates()
        {
            specifics.mustShowColumns.AddRange(new List<String> { "id", "idUser" });
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"panic", boolColumn},
                {"idType", userTypeColumn},
            };
            specifics.noShowColumns = new List<string>() { "templatePC", "templateDevice" };
        }
    }
}

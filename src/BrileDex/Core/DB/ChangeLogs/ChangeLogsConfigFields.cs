/*
 * Must-show id and Label replace the base list. Required and ExpiresUser share the base boolColumn
 * map, so a stored "1" in either reads as the Yes text.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsConfigFields : AbstractChangeLogs
    {
        public ChangeLogsConfigFields()
        {
            specifics.mustShowColumns = new List<String> { "id", "Label" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"Required", boolColumn},
                {"ExpiresUser", boolColumn}
            };
        }
    }
}

/*
 * Keeps the inherited id/name must-show list and labels the externa and ade columns as No or Yes
 * for the codes "0" and "1".
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsAreas : AbstractChangeLogs
    {
        public ChangeLogsAreas()
        {
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"externa", boolColumn},
                {"ade", boolColumn},
            };
        }
    }
}

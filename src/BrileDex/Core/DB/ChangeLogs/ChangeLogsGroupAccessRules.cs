/*
 * Appends id, idAccessRule and idGroup after the base id and name in the must-show list, and
 * labels isEscort as No or Yes.
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsGroupAccessRules : AbstractChangeLogs
    {
        public ChangeLogsGroupAccessRules()
        {
            specifics.mustShowColumns.AddRange(new List<string>(){ "id", "idAccessRule", "idGroup" });
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>(){
                {"isEscort", boolColumn}
            };
        }
    }
}

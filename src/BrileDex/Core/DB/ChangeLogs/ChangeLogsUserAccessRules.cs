/*
 * Appends id, idAccessRule and idUser to basicColumns, so the list reads id, name, id,
 * idAccessRule, idUser. It also labels isEscort as No or Yes.
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsUserAccessRules : AbstractChangeLogs
    {
        public ChangeLogsUserAccessRules()
        {
            specifics.mustShowColumns.AddRange(new List<string>() { "id", "idAccessRule", "idUser" });
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>()
            {
                {"isEscort", boolColumn}
            };
        }
    }
}

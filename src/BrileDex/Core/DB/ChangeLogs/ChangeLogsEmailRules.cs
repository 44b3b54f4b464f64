/*
 * Sets the e-mail rule view: message text columns are appended to the must-show list, and twelve
 * send and include flags are labelled No or Yes through the shared boolColumn.
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsEmailRules : AbstractChangeLogs
    {
        public ChangeLogsEmailRules()
        {
            // This appends to basicColumns, so the list starts id, name, id, name and then
            // continues with title, body and signature.
            specifics.mustShowColumns.AddRange(new List<string>() { "id","name","title","body","signature" });
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>()
            {
                {"emailsToSend", boolColumn},
                {"sendAlarm", boolColumn},
                {"sendDenied", boolColumn},
                {"sendAllowed", boolColumn},
                {"sendNotIdentified", boolColumn},
                {"sendToResponsable", boolColumn},
                {"includeName", boolColumn},
                {"includeAccessType", boolColumn},
                {"includeTime", boolColumn},
                {"includeArea", boolColumn},
                {"includeDevice", boolColumn},
                {"includeDepartment", boolColumn},
            };
        }
    }
}

/*
 * Sets the group view: an empty must-show list, a local group-type map for idType, and Yes/No
 * labels for disableADE and contingency.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsGroups : AbstractChangeLogs
    {
        public ChangeLogsGroups()
        {
            // Four localized type labels keyed "0" to "3". Any other idType code has no entry.
            Dictionary<string, string> groupType = new Dictionary<string, string> {
                {"0", Core.Resources.Localization.Translate("Department")},
                {"1", Core.Resources.Localization.Translate("userGroup")},
                {"2", Core.Resources.Localization.Translate("company")},
                {"3", Core.Resources.Localization.Translate("visitorGroup")},
            };
            // An empty list, not null, replaces the base id/name list.
            specifics.mustShowColumns = new List<String> { };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"idType", groupType}, 
                {"disableADE", boolColumn}, 
                {"contingency", boolColumn}
            };
        }
    }
}

/*
 * Configures the access-rule view: it hides one column and maps nine type and flag columns through
 * the base dictionaries. The id/name must-show list set by the base constructor stays as it is.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsAccessRules : AbstractChangeLogs
    {
        public ChangeLogsAccessRules()
        {
            specifics.noShowColumns = new List<String> { "Coluna1" };
            // Every flag key points at the same boolColumn instance, so "1" reads as the Yes text
            // and "0" as the No text.
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"idType", userTypeColumn},
                {"ManualAuthorizationOption", boolColumn}, 
                {"ReEntryLockEnabled", boolColumn}, 
                {"EscortEnabled", boolColumn},
                {"IsBiometryDisabled", boolColumn},
                {"IsCardDisabled", boolColumn},
                {"IsPasswordDisabled", boolColumn},
                { "RandomInspectPercent", boolColumn },
                { "RandomInspectOnExit", boolColumn },
            };
        }
    }
}

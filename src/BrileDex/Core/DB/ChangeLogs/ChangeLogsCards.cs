/*
 * Sets the card view: id and numberStr are the must-show columns, idType is labelled by user type,
 * and type is labelled by a local card-type map.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsCards : AbstractChangeLogs
    {
        public ChangeLogsCards()
        {
            // This map is built fresh on each constructor call, unlike the shared base
            // dictionaries. Codes other than "0" and "1" get no label.
            Dictionary<string, string> cardType = new Dictionary<string, string> {
                {"0", "ASK"},
                {"1", "Mifare"},
            };
            specifics.mustShowColumns = new List<String> { "id", "numberStr" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"idType", userTypeColumn},
                {"type", cardType},
            };
        }
    }
}

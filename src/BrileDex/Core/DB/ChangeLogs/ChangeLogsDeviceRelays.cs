/*
 * Extends the base must-show list with relay columns and labels urn as No or Yes.
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsDeviceRelays : AbstractChangeLogs
    {
        public ChangeLogsDeviceRelays()
        {
            // AddRange appends to basicColumns itself, so the list reads id, name, id, idDevice,
            // reader and so on in that order.
            specifics.mustShowColumns.AddRange(new List<string>() { "id", "idDevice", "reader", "relay", "timeout", "idAreaFrom", "idAreaTo", "vehicleInOut", "idParking", "interlocks" });
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>(){
                {"urn", boolColumn}
            };
        }
    }
}

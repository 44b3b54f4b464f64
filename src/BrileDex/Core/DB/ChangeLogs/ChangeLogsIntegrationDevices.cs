/*
 * Replaces the inherited must-show list with id, the idDevice and idIntegration links, and reader.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsIntegrationDevices : AbstractChangeLogs
    {
        public ChangeLogsIntegrationDevices()
        {
            specifics.mustShowColumns = new List<String> { "id", "idDevice", "idIntegration", "reader"};
        }
    }
}

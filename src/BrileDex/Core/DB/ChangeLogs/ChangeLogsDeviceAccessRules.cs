/*
 * Replaces the inherited id/name must-show list with id plus the idAccessRule and idDevice link
 * columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsDeviceAccessRules : AbstractChangeLogs
    {
        public ChangeLogsDeviceAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idDevice" };
        }
    }
}

/*
 * Replaces the inherited id/name must-show list with id plus the idAccessRule and idVehicle link
 * columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsVehicleAccessRules : AbstractChangeLogs
    {
        public ChangeLogsVehicleAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idVehicle" };
        }
    }
}

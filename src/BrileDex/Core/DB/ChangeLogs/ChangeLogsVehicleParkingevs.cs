/*
 * Replaces the inherited must-show list with eight columns, including time, status and
 * manualEntry. The status and manualEntry columns get no labels.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsVehicleParkingevs : AbstractChangeLogs
    {
        public ChangeLogsVehicleParkingevs()
        {
            specifics.mustShowColumns = new List<String> { "id", "idParking", "idVehicle", "idUser", "idGroup", "time", "status", "manualEntry" };
        }
    }
}

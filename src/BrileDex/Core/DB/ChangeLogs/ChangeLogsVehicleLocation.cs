/*
 * Replaces the inherited must-show list with seven columns, from id and idParking through
 * isRotationSpot and idVehicleParkingEv. No labels are set.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsVehicleLocation : AbstractChangeLogs
    {
        public ChangeLogsVehicleLocation()
        {
            specifics.mustShowColumns = new List<String> { "id", "idParking", "idVehicle", "idUser", "idGroup", "isRotationSpot", "idVehicleParkingEv" };
        }
    }
}

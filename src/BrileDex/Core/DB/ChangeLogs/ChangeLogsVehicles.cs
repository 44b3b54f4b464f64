/*
 * Replaces the inherited must-show list with id, idUser, idGroup and the plate, brand, model and
 * color columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsVehicles : AbstractChangeLogs
    {
        public ChangeLogsVehicles()
        {
            specifics.mustShowColumns = new List<String> { "id", "idUser", "idGroup", "plate", "brand", "model", "color" };
        }
    }
}

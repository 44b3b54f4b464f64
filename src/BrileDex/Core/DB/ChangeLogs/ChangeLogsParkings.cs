/*
 * Replaces the base must-show list with id, name, parkingSpotsQty and controlInOutVehicles, with
 * no Yes/No labels.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsParkings : AbstractChangeLogs
    {
        public ChangeLogsParkings()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "parkingSpotsQty", "controlInOutVehicles" };
        }
    }
}

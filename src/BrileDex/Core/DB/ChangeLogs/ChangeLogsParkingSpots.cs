/*
 * Replaces the inherited must-show list with id, idUser, idGroup, idParking and spotNumber, and
 * configures nothing else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsParkingSpots : AbstractChangeLogs
    {
        public ChangeLogsParkingSpots()
        {
            specifics.mustShowColumns = new List<String> { "id", "idUser", "idGroup", "idParking", "spotNumber" };
        }
    }
}

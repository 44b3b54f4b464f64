/*
 * Replaces the inherited id/name must-show list with id plus the idAccessRule and idParking link
 * columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsParkingAccessRules : AbstractChangeLogs
    {
        public ChangeLogsParkingAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idParking" };
        }
    }
}

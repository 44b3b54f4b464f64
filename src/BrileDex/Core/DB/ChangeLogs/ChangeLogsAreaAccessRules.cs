/*
 * Replaces the inherited id/name must-show list with the id and the two link columns of this
 * table.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsAreaAccessRules : AbstractChangeLogs
    {
        public ChangeLogsAreaAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idArea" };
        }
    }
}

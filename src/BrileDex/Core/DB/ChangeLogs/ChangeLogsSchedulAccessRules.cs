/*
 * Replaces the inherited id/name must-show list with id plus the idAccessRule and idSchedul link
 * columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsSchedulAccessRules : AbstractChangeLogs
    {
        public ChangeLogsSchedulAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idSchedul" };
        }
    }
}

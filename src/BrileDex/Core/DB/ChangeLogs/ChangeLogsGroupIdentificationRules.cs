/*
 * Replaces the inherited must-show list with id plus the idIdentificationRule and idGroup link
 * columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsGroupIdentificationRules : AbstractChangeLogs
    {
        public ChangeLogsGroupIdentificationRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idIdentificationRule", "idGroup" };
        }
    }
}

/*
 * Replaces the inherited id/name must-show list with id plus the idIdentificationRule and idType
 * link columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsTypeIdentificationRules : AbstractChangeLogs
    {
        public ChangeLogsTypeIdentificationRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idIdentificationRule", "idType" };
        }
    }
}

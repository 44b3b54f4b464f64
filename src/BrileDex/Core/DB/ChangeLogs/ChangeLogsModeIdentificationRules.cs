/*
 * Replaces the inherited id/name must-show list with id plus the idIdentificationRule and
 * idIdentificationMode link columns of this table.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsModeIdentificationRules : AbstractChangeLogs
    {
        public ChangeLogsModeIdentificationRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idIdentificationRule", "idIdentificationMode" };
        }
    }
}

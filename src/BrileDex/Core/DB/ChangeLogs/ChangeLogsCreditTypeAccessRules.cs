/*
 * Replaces the inherited id/name must-show list with id plus the idAccessRule and idCreditType
 * link columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsCreditTypeAccessRules : AbstractChangeLogs
    {
        public ChangeLogsCreditTypeAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idCreditType" };
        }
    }
}

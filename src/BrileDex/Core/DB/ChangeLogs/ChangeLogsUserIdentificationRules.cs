/*
 * Replaces the inherited id/name must-show list with id plus the idIdentificationRule and idUser
 * link columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsUserIdentificationRules : AbstractChangeLogs
    {
        public ChangeLogsUserIdentificationRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idIdentificationRule", "idUser" };
        }
    }
}

/*
 * Replaces the inherited must-show list with id, idOperatorType, idModule, idPermission and id2.
 * No value labels are set.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsOperatorTypeModules : AbstractChangeLogs
    {
        public ChangeLogsOperatorTypeModules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idOperatorType", "idModule", "idPermission", "id2" };
        }
    }
}

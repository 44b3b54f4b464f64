/*
 * Replaces the inherited must-show list with id, idAccessRule, idType and isEscort. The isEscort
 * column gets no Yes/No label here.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsTypeAccessRules : AbstractChangeLogs
    {
        public ChangeLogsTypeAccessRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "idAccessRule", "idType", "isEscort" };
        }
    }
}

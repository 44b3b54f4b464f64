/*
 * Sets a new must-show list of id and name, equal in content to the base list but a separate
 * object.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsIdentificationRules : AbstractChangeLogs
    {
        public ChangeLogsIdentificationRules()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", };
        }
    }
}

/*
 * Sets a fresh id/name must-show list, separate from basicColumns though equal in content.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsUserTypes : AbstractChangeLogs
    {
        public ChangeLogsUserTypes()
        {
            specifics.mustShowColumns = new List<String> { "id", "name" };
        }
    }
}

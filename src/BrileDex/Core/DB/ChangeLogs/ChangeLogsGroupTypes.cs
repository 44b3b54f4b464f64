/*
 * Sets a new list with the same id and name as the base, kept separate from basicColumns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsGroupTypes : AbstractChangeLogs
    {
        public ChangeLogsGroupTypes()
        {
            specifics.mustShowColumns = new List<String> { "id", "name" };
        }
    }
}

/*
 * Hides hash and appends id, name, user and idType to the base list, giving id, name, id, name,
 * user, idType.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsOperators : AbstractChangeLogs
    {
        public ChangeLogsOperators()
        {
            specifics.noShowColumns = new List<String> { "hash" };
            specifics.mustShowColumns.AddRange(new List<String> { "id", "name", "user", "idType" });
        }
    }
}

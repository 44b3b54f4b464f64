/*
 * Replaces the inherited id/name must-show list with three columns for this table and sets nothing
 * else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsADFields : AbstractChangeLogs
    {
        public ChangeLogsADFields()
        {
            specifics.mustShowColumns = new List<String> { "Id", "DBColumn", "ADFieldsName" };
        }
    }
}

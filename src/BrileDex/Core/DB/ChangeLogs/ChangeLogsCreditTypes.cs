/*
 * Replaces the base must-show list with id, name, maxQtyDaily and enabled. The enabled column gets
 * no Yes/No translation here.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsCreditTypes : AbstractChangeLogs
    {
        public ChangeLogsCreditTypes()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "maxQtyDaily", "enabled" };
        }
    }
}

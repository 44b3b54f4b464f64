/*
 * Replaces the inherited must-show list with id and the idCredit and idArea link columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsCreditAreas : AbstractChangeLogs
    {
        public ChangeLogsCreditAreas()
        {
            specifics.mustShowColumns = new List<String> { "id", "idCredit", "idArea" };
        }
    }
}

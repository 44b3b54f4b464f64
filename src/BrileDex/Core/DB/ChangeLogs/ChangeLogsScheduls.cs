/*
 * Appends id, name, and a start and end column for each weekday from Sunday to Saturday to
 * basicColumns, so the list opens with id, name, id, name.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsScheduls : AbstractChangeLogs
    {
        public ChangeLogsScheduls()
        {
            specifics.mustShowColumns.AddRange(new List<String> { "id","name","sundayStart","sundayEnd","mondayStart","mondayEnd","tuesdayStart","tuesdayEnd","wednesdayStart","wednesdayEnd","thursdayStart","thursdayEnd","fridayStart","fridayEnd","saturdayStart","saturdayEnd" });
        }
    }
}

/*
 * Holds two view settings. ChangeLogsFloorplans only resets the must-show list to id and name.
 * ChangeLogsConfigFieldsValues hides coluna1 and replaces the must-show list with four columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsFloorplans : AbstractChangeLogs
    {
        public ChangeLogsFloorplans()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", };
        }
    }

    public class ChangeLogsConfigFieldsValues : AbstractChangeLogs
    {
        public ChangeLogsConfigFieldsValues()
        {
            specifics.noShowColumns = new List<string>() { "coluna1" };
            specifics.mustShowColumns = new List<String> { "Id", "IdConfigField", "IdRecord", "FieldText" };
        }
    }
}

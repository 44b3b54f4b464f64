/*
 * Replaces the inherited id/name must-show list with id, name and priorityMode. No value labels
 * are set.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsIdentificationModes : AbstractChangeLogs
    {
        public ChangeLogsIdentificationModes()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "priorityMode" };
        }
    }
}

/*
 * Replaces the inherited must-show list with id, name, start and end, and configures nothing else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsCredits : AbstractChangeLogs
    {
        public ChangeLogsCredits()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "start", "end" };
        }
    }
}

/*
 * Replaces the inherited must-show list with id, name, host and port, and configures nothing else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsPrinters : AbstractChangeLogs
    {
        public ChangeLogsPrinters()
        {
            specifics.mustShowColumns = new List<String> { "id", "name", "host" , "port"  };
        }
    }
}

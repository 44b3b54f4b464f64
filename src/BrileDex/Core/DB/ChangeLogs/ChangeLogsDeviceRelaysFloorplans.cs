/*
 * Replaces the inherited must-show list with id, the idFloorplan and idDeviceRelay links, and the
 * xPosition and yPosition columns.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsDeviceRelaysFloorplans : AbstractChangeLogs
    {
        public ChangeLogsDeviceRelaysFloorplans()
        {
            specifics.mustShowColumns = new List<String> { "id", "idFloorplan", "idDeviceRelay", "xPosition", "yPosition" };
        }
    }
}

/*
 * Sets the device view. It appends two entries to the base must-show list and hides seven columns,
 * including password. It labels model codes through a local map and twelve flag columns as No or
 * Yes.
 */
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsDevices : AbstractChangeLogs
    {
        public ChangeLogsDevices()
        {
            // The appended entries are what Translate returns for model and host, not the raw
            // names. They follow id and name from basicColumns.
            specifics.mustShowColumns.AddRange(new List<string>() { Core.Resources.Localization.Translate("model"), Core.Resources.Localization.Translate("host") });
            specifics.noShowColumns = new List<string>() { "coluna1", "camera", "impressora", "idIdentificationMode", "idLastLogContingency", "lastDate", "password" };
            // The labels are fixed product names, with only the suffixes for codes 7 to 9
            // localized. For example, "7" becomes iDBlock followed by the translated Braco text.
            Dictionary<string, string> modelType = new Dictionary<string, string> {
                {"0", "iDAccess"},
                {"1", "iDAccess Pro"},
                {"2", "iDLight"},
                {"3", "iDAccess Nano"},
                {"4", "iDFit"},
                {"5", "iDAccess Prox"},
                {"6", "iDBlock"},                                
                {"7", "iDBlock " + Core.Resources.Localization.Translate("Braco")},
                {"8", "iDBlock " + Core.Resources.Localization.Translate("Balcao")},
                {"9", "iDBlock " + Core.Resources.Localization.Translate("PNE")},
                {"10", "iDBox"},
                {"11", "iDFlex"},
                {"12", "iDX"},
                {"13", "iDClass"},
            };
            // Only model uses the local map; every other key shares boolColumn.
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"model", modelType},
                {"deleted", boolColumn},
                {"inativo", boolColumn},
                {"urn", boolColumn},
                {"beep", boolColumn},
                {"dailyReset", boolColumn},
                {"operationModeVisitor", boolColumn},
                {"ResetCount", boolColumn},
                {"bellRelay", boolColumn},
                {"vehicleControl", boolColumn},
                {"antiPassback", boolColumn},
                {"gatewayMode", boolColumn},
                {"ssl", boolColumn},
            };
        }
    }
}

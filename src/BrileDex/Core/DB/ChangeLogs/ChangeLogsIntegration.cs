/*
 * Sets the integration view. Its must-show list holds the Translate results for id and host, and
 * it hides password and user. It labels idType through a local map and nine save and camera flags
 * as No or Yes.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsIntegration : AbstractChangeLogs
    {
        public ChangeLogsIntegration()
        {
            specifics.mustShowColumns = new List<String> { Core.Resources.Localization.Translate("id"), Core.Resources.Localization.Translate("host")};
            // Fixed labels keyed "1" to "8". There is no "0" entry, so a code of 0 gets no label.
            Dictionary<string, string> integrationType = new Dictionary<string, string> {
                {"1", "Câmera IP"},
                {"2", "Digifort"},
                {"3", "Intelbras"},
                {"4", "Hikvision"},
                {"5", "Vivotek"},
                {"6", "Axis"},
                {"7", "D-Guard"},
                {"8", "Pelco"},
            };
            specifics.noShowColumns = new List<String> { "password", "user" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"idType", integrationType}, 
                {"saveImageAlarm", boolColumn}, {"saveImageAllow", boolColumn}, 
                {"saveImageDeny", boolColumn}, {"saveImageNotIdentify", boolColumn},
                {"saveEventAlarm", boolColumn}, {"saveEventAllow", boolColumn}, 
                {"saveEventDeny", boolColumn}, {"saveEventNotIdentify", boolColumn},
                {"camera", boolColumn}
            };
        }
    }
}

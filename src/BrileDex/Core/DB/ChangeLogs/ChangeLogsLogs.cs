/*
 * Sets the access-log view: a long no-show list, a replacement must-show list, and labels for
 * event, idCause and isVehicle.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsLogs : AbstractChangeLogs
    {
        public ChangeLogsLogs()
        {            
            // The hidden columns include the many Time-suffixed columns and the raw idUser,
            // idDevice and time. The must-show list below carries deviceName, userName and
            // timeInicioAutorizacao instead.
            specifics.noShowColumns = new List <string>(){ "coluna1", "coluna2", "idDevice", "idLogDevice", "ResetCount", "idAttEvent", "idArea", "time", "CalcVar", "Score", "Score2", "CPU", "TotalTime", "Quality", "identificationTime", "identificationCount", "idUser", "idVehicle", "accessInfo", "loadByDeviceIdTime", "deleteCardsTime", "loadUserTime", "verifyPasswordTime", "selectLogTime", "canAccessTime", "canAccess2Time", "loadAreasTime", "adeDisableTime", "loadPhotoTime", "matchByImageTime", "selectGroupAccessRulesTime", "selectTypeAccessRulesTime", "selectUserAccessRulesTime", "identificationName", "idLogTypeAtDevice", "idCreditType", "creditSubtractTime", "creditAnalysisTime", "creditLogsTime", "creditBalanceTime", "DtLockedByRandomInspect", "DtRandomInspectDone", "functionDetail", "innovatricsExtractTime", "innovatricsFindTime", "idOperator", "CardNumberConvertedByConfig" };
            specifics.mustShowColumns = new List<String> { "id", "deviceName", "timeInicioAutorizacao", "area", "idParking", "idAccessRule", "reader", "userName", "visitedCompany", "vehicPlate", "info", "authOperator", "visitedIdGroup", "visitedGroupName", "visitedIdUser", "visitedUserName", "relay", "idUserEscort" , "receivedCardNumber" };
            // Here the event column, not idEvent as in the alarm view, is mapped to eventType. A
            // stored "7" reads as the AccessAuthorized text.
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>() {
                {"event", eventType}, {"idCause", causeType}, {"isVehicle", boolColumn}, 
            };
        }
    }
}

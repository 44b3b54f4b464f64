/*
 * Sets the user view: it hides seven columns, including senha, hash and salt. It adds idDevice to
 * the must-show list, labels idType by user type, and labels six flags as No or Yes.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsUsers : AbstractChangeLogs
    {
        public ChangeLogsUsers()
        {
            specifics.noShowColumns = new List<String> { "idArea", "dataLastLog", "pis", "pisAnterior", "senha", "hash", "salt" };
            // Add changes basicColumns itself, giving id, name, idDevice.
            specifics.mustShowColumns.Add("idDevice");
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>(){
                {"idType", userTypeColumn},
                {"deleted", boolColumn},
                {"inativo", boolColumn},
                {"contingency", boolColumn},
                {"blackList", boolColumn},
                {"admin", boolColumn},
                {"allowParkingSpotCompany", boolColumn}
            };
        }
    }
}

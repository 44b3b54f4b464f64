/*
 * Replaces the must-show list with id, idUser and idGroup, and labels isVisitor through the shared
 * boolColumn, so "0" reads as the No text.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    internal class ChangeLogsUserGroups : AbstractChangeLogs
    {
        public ChangeLogsUserGroups()
        {
            specifics.mustShowColumns = new List<String> { "id", "idUser", "idGroup" };
            specifics.valueTranslater = new Dictionary<string, Dictionary<string, string>>(){
                {"isVisitor", boolColumn}
            };
        }
    }
}

/*
 * Replaces the inherited must-show list with id, idUser, idCredit and balance, and configures
 * nothing else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsUserCredits : AbstractChangeLogs
    {
        public ChangeLogsUserCredits()
        {
            specifics.mustShowColumns = new List<String> { "id", "idUser", "idCredit", "balance" };
        }
    }
}

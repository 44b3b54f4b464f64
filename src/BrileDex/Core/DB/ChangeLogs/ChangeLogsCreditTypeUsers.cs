/*
 * Replaces the inherited must-show list with id, idUser, idCreditType and balance, and configures
 * nothing else.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsCreditTypeUsers : AbstractChangeLogs
    {
        public ChangeLogsCreditTypeUsers()
        {
            specifics.mustShowColumns = new List<String> { "id", "idUser", "idCreditType", "balance" };
        }
    }
}

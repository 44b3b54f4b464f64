/*
 * Replaces the base must-show list with sixteen columns covering the send flags, include flags and
 * message fields. None of these flags get Yes/No labels here.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsEmailAccess : AbstractChangeLogs
    {
        public ChangeLogsEmailAccess()
        {
            specifics.mustShowColumns = new List<String> { "id","name","emailsToSend","sendAlarm","sendDenied","sendAllowed","sendNotIdentified","sendToResponsable","title","body","includeName","includeAccessType","includeTime","includeArea","includeDevice","signature" };
        }
    }
}

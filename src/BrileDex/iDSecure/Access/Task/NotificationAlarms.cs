/*
 * Matches the TimerCallback signature and ignores state; it sends notifications for expired
 * visitors, panic users and the blacklist in that order, and an exception stops the remaining
 * sends and logs only its message.
 */
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;
using System;

namespace BrileDex.iDSecure.Access.Task
{
    public class NotificationAlarms
    {
        public static void CheckCurrentState(object state)
        {
            LogFile.Info("");

            try
            {
                Alarms.ExpiredVisitors.SendNotifications();
                Alarms.PanicUsers.SendNotifications();
                Alarms.BlackList.SendNotifications();
            }
            catch (Exception ex)
            {
                Logger.AddLogDetail("Erro processando CheckCurrentState: " + ex.Message);
            }
        }
    }
}

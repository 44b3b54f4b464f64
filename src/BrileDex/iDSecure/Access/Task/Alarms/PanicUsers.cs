/*
 * Keeps a process-wide map from user id to last flag time and raises the "panic_list" notification
 * while any entry is younger than 120 minutes. Expired entries are pruned inside GetStatus. The
 * step flag sends "callback_remove" once after an active alert ends.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BrileDex.iDSecure.Access.Task.Alarms
{
    public class PanicUsers
    {
        private static Dictionary<long, DateTime> data = new Dictionary<long, DateTime>();
        private static int step = 0;
        internal static void Add(long id)
        {
            // Re-flagging an existing id refreshes its timestamp instead of adding a duplicate
            // key, which Dictionary.Add would reject with an exception.
            if (data.Keys.Contains(id)) { data[id] = DateTime.Now; return; }
            data.Add(id, DateTime.Now);
        }

        internal static void Clear()
        {
            if (data.Count > 0)
            {
                var toRemove = new List<long>();
                foreach (var user in data) toRemove.Add(user.Key);
                foreach (var user in toRemove) data.Remove(user);
            }
        }
        internal static bool GetStatus()
        {
            var result = false;
            var toRemove = new List<long>();

            foreach (var user in data)
            {
                // The check is strict: an entry 119.5 minutes old keeps the alert active, while
                // one exactly 120 minutes old is removed.
                if ((DateTime.Now - user.Value).TotalMinutes < 120) result = true;
                else toRemove.Add(user.Key);
            }
            // Keys are collected first and removed after enumeration, since changing the
            // dictionary inside the foreach would throw.
            foreach (var user in toRemove) data.Remove(user);
            return result;
        }
        internal static void SendNotifications()
        {
            try
            {
                // GetStatus also prunes entries, so this call changes state as well as reading it.
                if (!GetStatus()) { if (step == 1) { UtilNotify.Set("panic_list", "callback_remove", -1, "/#/monitoring"); step = 0; } return; }
                UtilNotify.Set("panic_list", Localization.Translate("PanicListDetected"), -1, "/#/monitoring");
                step = 1;
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Warning, false);
            }
        }
    }
}

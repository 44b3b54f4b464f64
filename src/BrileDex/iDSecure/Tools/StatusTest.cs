/*
 * Tracks background task progress in one shared dictionary of NotifyItem keyed by task id, which
 * Set and Remove update and List and GetStatus read under a lock. Every change signals an
 * auto-reset event, so List works as a long poll that blocks until something changes or 25 seconds
 * pass. GetStatus averages the percent of tasks in progress, holds the reported value from
 * dropping during a run, and clears tasks that reach 100. NotifyItem, ItemResult and StatusTest
 * are plain reply shapes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Threading;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Tools
{
    public class NotifyItem
    {
        public bool erro;
        public string id;
        public string status;
        public string url;
        public string barType;
        public int percent;
        public string details;
    }
    public class ItemResult
    {
        public long id;
        public string name;
    }

    public class StatusTest
    {
        public bool success;
        public int percent;
        public bool working;
        public string serial;
        public int model;
        public long device_id;
        public string version;
        public ItemResult[] itens;
        [DataMember(EmitDefaultValue = false)]
        public string error;
    }
    public class UtilNotify
    {
        /// <summary>
        /// Starts signalled so the first List returns at once; auto-reset lets one waiting List
        /// through per signal.
        /// </summary>
        private static EventWaitHandle wait = new EventWaitHandle(true, EventResetMode.AutoReset);
        static readonly Dictionary<string, NotifyItem> listNotify = new Dictionary<string, NotifyItem>();
        
        /// <summary>
        /// Highest average GetStatus has reported in the current run; it is reset to 0 once the
        /// average reaches 100.
        /// </summary>
        static int LastMax = 0;
        public static readonly string Calculando = "taskCalculando";
        public static readonly string Migrando = "taskMigrando";
        /// <summary>
        /// Creates the task with status info when new; values under 10 add a 100 ms pause after
        /// signalling.
        /// </summary>
        public static void Set(string ID, int nPercent, string detail = "")
        {
            lock (listNotify)
            {
                if (listNotify.ContainsKey(ID))
                {
                    listNotify[ID].percent = nPercent;
                    listNotify[ID].details = detail;
                }
                else
                {
                    listNotify.Add(ID, new NotifyItem { id = ID, status = "info", percent = nPercent, details = detail });
                }
            }
            wait.Set();
            if (nPercent < 10)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A negative percent leaves an existing percent alone, and a new item starts at 0 when
        /// given one; the link is stored only when the item is created.
        /// </summary>
        public static void Set(string ID, string info, int nPercente = -1, string link = null)
        {
            lock (listNotify)
            {
                if (listNotify.ContainsKey(ID))
                {
                    listNotify[ID].status = info;
                    if (nPercente >= 0) listNotify[ID].percent = nPercente;
                }
                else
                {
                    listNotify.Add(ID, new NotifyItem { id = ID, status = info, url = link, details = "", percent = nPercente > 0 ? nPercente : 0 });
                }
            }
            wait.Set();
        }
        public static void Remove(string ID)
        {
            lock (listNotify)
            {
                if (listNotify.ContainsKey(ID))
                {
                    listNotify.Remove(ID);
                }
            }
            wait.Set();
        }

        /// <summary>
        /// Returns an empty array when no change arrives within 25 seconds or nothing is tracked.
        /// Otherwise it lists only items at percent 0, the message-only ones, and when any item has
        /// progress it adds one sync item whose text depends on whether the Calculando or Migrando
        /// key is present.
        /// </summary>
        public static NotifyItem[] List()
        {
            var list = new List<NotifyItem>();

            if (wait.WaitOne(25000))
            {
                if (listNotify.Count == 0)
                {
                    return new NotifyItem[] { };
                }
                lock (listNotify)
                {
                    foreach (var sKey in listNotify.Keys)
                    {
                        if (listNotify[sKey].percent == 0)
                        {
                            list.Add(listNotify[sKey]);
                        }
                    }
                    if (list.Count != listNotify.Count)
                    {
                        if (listNotify.ContainsKey(Calculando))
                        {
                            list.Add(new NotifyItem { id = Localization.Translate(Calculando), status = Localization.Translate("taskFinalizado"), barType = "sync" });
                        }
                        else if (listNotify.ContainsKey(Migrando))
                        {
                            list.Add(new NotifyItem { id = Localization.Translate("taskMigrando"), status = Localization.Translate("MigradoParaMSSQL"), barType = "sync" });
                        }
                        else
                            list.Add(new NotifyItem { id = Localization.Translate("taskComunicando"), status = Localization.Translate("taskFinalizado"), barType = "sync" });
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Example: tasks at 40 and 80 give 60, but if LastMax is already 70 then 70 is reported.
        /// Items at 0 are skipped, while items at 100 or more count toward the average and are then
        /// removed, with a signal so a waiting List refreshes. With no task in progress an empty
        /// StatusTest comes back.
        /// </summary>
        public static StatusTest GetStatus(string type)
        {
            lock (listNotify)
            {
                int nProg = 0;
                int nSum = 0;
                var lstEnd = new List<string>();

                foreach (var sKey in listNotify.Keys)
                {
                    if (listNotify[sKey].percent > 0)
                    {
                        nProg++;
                        nSum += listNotify[sKey].percent;
                        if (listNotify[sKey].percent >= 100)
                            lstEnd.Add(sKey);
                    }
                }
                if (nProg > 0)
                {
                    var percent = nSum / nProg;
                    if (LastMax > 0 && percent < LastMax)
                        percent = LastMax;
                    else
                        LastMax = percent;
                    if (percent >= 100)
                        LastMax = 0;

                    foreach (var sRem in lstEnd)
                    {
                        listNotify.Remove(sRem);
                    }
                    wait.Set();
                    return new StatusTest { percent = percent, working = true };
                }
                else
                {
                    return new StatusTest();
                }

            }
        }
    }
}

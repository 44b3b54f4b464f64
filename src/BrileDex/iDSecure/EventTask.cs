/*
 * Holds the settings for one scheduled task: its callback, payload, run frequency, next run time
 * and the wait handle used to signal it.
 */
using System;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Threading;

namespace BrileDex.iDSecure
{
    public class EventTask
    {
        public enum EventTaskType
        {
            INTEGRATION,
            OTHER,
        }

        public String Name;
        public String Sigla;
        public String type;
        public object data;
        public DateTime NextRun;
        public TimeSpan Frequence;
        public WaitCallback Task;
        public Boolean runOneTime;
        public EventWaitHandle wait;

        public override string ToString()
        {
            // A null type prints as empty, so a one-minute task named alloc gives
            // "alloc||00:01:00".
            return Name + "|" + type + "|" + Frequence.ToString();
        }
    }
}

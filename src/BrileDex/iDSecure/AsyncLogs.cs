/*
 * Buffers access logs in memory and stores them on a background worker. Add enqueues under a lock
 * and raises "asynclogs". Work, woken by its task, dequeues one log at a time, saves it, hands it
 * to LogsStorage, updates Logs.lastLog, sets Logs.wait and signals "integration" plus the log's
 * device so that device's integrations run. If a save fails, the log is queued again and the pass
 * ends, to be retried on the next wake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure
{
    public class AsyncLogs
    {
        private static Queue<db.Logs> insertLogs = new Queue<db.Logs>();

        public static void Work(object state)
        {
            Thread.CurrentThread.Name = "ALG";
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    LogFile.Info("");
                    LogFile.Info("insetLogs: " + insertLogs.Count);
                    Tools.Logger.AddLogDetail("insetLogs: " + insertLogs.Count);
                    int x = 0;
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    while (insertLogs.Count > 0)
                    {
                        Stopwatch swl = new Stopwatch();
                        db.Logs pending = null;
                        try
                        {
                            swl.Restart();
                            db.Logs log;
                            lock (insertLogs)
                            {
                                // pending holds a log that has been dequeued but not yet saved; it
                                // is cleared right after Save, so a failure in the later steps
                                // does not queue an already saved log a second time.
                                pending = log = insertLogs.Dequeue();
                            }
                            db.DAL.Save(log, 0, false, false);
                            pending = null;
                            Access.Task.Email.LogsStorage.Instance.Add(log);
                            x++;
                            Tools.Logger.AddLogDetail("insetLogs pendentes: " + insertLogs.Count + " ultimo: " + log.id + " total " + swl.ElapsedMilliseconds.ToString("N0") + "ms");
                            db.Logs.lastLog = log.id.Value;
                            db.Logs.wait.Set();
                            SyncTask.Set("integration" + log.idDevice);
                        }
                        catch (Exception ex)
                        {
                            Tools.Logger.AddLog(ex, EventLogEntryType.Warning, false);
                            if (pending != null)
                            {
                                lock (insertLogs)
                                {
                                    // The failed log goes to the back of the queue, so it is saved
                                    // after the logs that were queued behind it.
                                    insertLogs.Enqueue(pending);
                                }
                                break;
                            }
                        }
                        swl.Stop();
                    }
                    Tools.Logger.AddLogDetail("insetLogs qtd: " + x + " total: " + sw.ElapsedMilliseconds.ToString("N0") + "ms");
                }
                catch (Exception ex)
                {
                    Tools.Logger.AddLog(ex, EventLogEntryType.Warning, false);
                }
            }
        }

        internal static void Add(db.Logs log)
        {
            lock (insertLogs)
            {
                insertLogs.Enqueue(log);
            }
            SyncTask.Set("asynclogs");
        }
    }
}

/*
 * Keeps a static, lock-guarded list of named SyncThread workers, each wrapping an EventTask whose
 * wait handle other code signals by name. AddTask creates and starts a worker, Set wakes one,
 * Reset clears a pending signal, and Clear, DropTask and Stop remove or abort them. Register
 * writes a Syncs row for a changed record and then signals the "alloc" worker; WorkItem deletes
 * the stored device-0 rows for the same table and id, recalculates the entry and signals "sync".
 * Every read or change of the list takes a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Threading;
using System.Diagnostics;
using BrileDex.Core.Task;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure
{
    public class SyncTask
    {
        #region Fields
        /// <summary>
        /// Shared by all threads; the list object is also the lock, so any new access must lock it
        /// too.
        /// </summary>
        static List<SyncThread> syncThreadsList = new List<SyncThread>();
        #endregion
        #region Methods
        public static String GetSyncThreadsListString()
        {
            String Ret = "";
            lock (syncThreadsList)
            {
                foreach (SyncThread syn in syncThreadsList)
                {
                    Ret += "Nome: " + syn.EventTask.Name.PadRight(20, ' ');
                    Ret += ", Estado: " + syn.Thread.ThreadState.ToString().PadRight(20, ' ');
                    // The custom TimeSpan formats give days and padded parts: 1.02:03:04 becomes
                    // "1 dias, 02 horas, 03 min, 04 seg".
                    Ret += ", Freq: " + syn.EventTask.Frequence.ToString("%d") + " dias, " + syn.EventTask.Frequence.ToString("hh") + " horas, " + syn.EventTask.Frequence.ToString("mm") + " min, " + syn.EventTask.Frequence.ToString("ss") + " seg";
                    // The next run time is shown only for a positive frequency.
                    if (syn.EventTask.Frequence.TotalMilliseconds > 0)
                        Ret += ", Próxima execução: " + syn.EventTask.NextRun.ToString();
                    Ret += "\n";
                }
            }

            return Ret;
        }

        #region ALLOC
        /// <summary>
        /// Logs every call, then stops unless T implements an interface named ISendSync, matched by
        /// name only.
        /// </summary>
        public static void Register<T>(long idTB, SyncStatus st, long idOperator, string cTAG = null, object sender = null) where T : new()
        {
            Type myType = typeof(T);

            Logger.AddLog(String.Format("OPERADOR {0} DAL {1}:{2} {3} {4}", idOperator, myType.Name, idTB, st.ToString(), cTAG));

            // Set only for Users in Master mode, so rows from other modes or types are stored with
            // pis null.
            long? pis= null;
            

            if (myType.GetInterface("ISendSync") == null)
                return;

            // In Master mode only Users and Devices go on; Devices skip the user checks entirely,
            // and every other type returns without a row.
            if ((Config.Mode == iDAccess.Device.OnlineMode.Master) && (myType.Name != "Devices"))
            {
                if (myType.Name == "Users")
                {
                    Users user = sender as Users;
                    if (user != null)
                    {
                        pis = user.pis;

                        // With REP on, a user goes on only with a nonzero pis and contingency
                        // enabled; the three branches only choose the logged reason.
                        if (Config.UseREP)
                        {
                            if (user.pis == 0 && !user.contingency)
                            {
                                Logger.AddLog("Usuário não enviado aos equipaentos.: Tabela: " + myType.Name + ", id: " + idTB.ToString() + ". Motivo: PIS igual a zero e contingência não habilitada");
                                return;
                            }
                            else if (user.pis == 0)
                            {
                                Logger.AddLog("Usuário não enviado aos equipamentos.: Tabela: " + myType.Name + ", id: " + idTB.ToString() + ". Motivo: PIS igual a zero");
                                return;
                            }
                            else if (!user.contingency)
                            {
                                Logger.AddLog("Usuário não precisa ser enviado aos equipamentos.: Tabela: " + myType.Name + ", id: " + idTB.ToString() + ". Motivo: Contingência não habilitada.");
                                return;
                            }
                        }
                        else if (!user.contingency)
                        {
                            // Without REP only contingency is checked, so pis may be zero here.
                            Logger.AddLog("Sincronismo de registro não realizado.: Tabela: " + myType.Name + ", id: " + idTB.ToString() + ". Motivo: Contingência não habilitada");
                            return;
                        }
                    }
                    else if (sender == null && st == SyncStatus.PendingDelete)
                    {
                        // A delete without a sender reloads the record to recover its pis; if the
                        // load gives null, the row is still saved with pis null.
                        sender = DAL.Load<T>(idTB, true);
                        if (sender != null)
                        {
                            pis = ((Users)sender).pis;
                        }
                    }
                    else
                        return;
                }
                else
                    return;
            }

            // The row is saved with idDevice 0 and no idAtDevice; WorkItem later deletes rows
            // matching idDevice 0, this table and this id.
            Syncs sync = new Syncs { idDevice = 0, objTable = myType.Name, idTable = idTB, idAtDevice = null, Status= st, pis = pis, dateChange=DateTime.Now };
            Syncs.Save(sync);

            // Wakes the worker named "alloc"; if none was added, Set only logs an error.
            SyncTask.Set("alloc");
        }

        static void WorkItem(object oItem)
        {
            Syncs sync = oItem as Syncs;
            try
            {
                // Deletes every stored idDevice 0 row for this table and id, including repeats
                // from several Register calls, before Calculate runs.
                Int32 iOkSyncDup = Syncs.ExecuteNonQuery("DELETE FROM Syncs WHERE idDevice=0 AND objTable='" + sync.objTable + "' AND idTable=" + sync.idTable, new object[] { });

                sync.Calculate();
                SyncTask.Set("sync");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown, and the "sync" signal is
                // skipped.
                Logger.AddLog(new Exception("ALLOC ERROR " + sync.objTable + ": " + sync.idTable, ex), EventLogEntryType.Warning, false);
            }
        }
        #endregion
        #endregion

        public static bool WaitOne(EventTask itemTask)
        {
            // Waits in 10-second slices until signaled and always returns true; with an AutoReset
            // handle the signal is consumed by this wait.
            while (!itemTask.wait.WaitOne(10 * 1000))
            {
            }

            return true;
        }
        public static SyncThread Set(string cName)
        {
            lock (syncThreadsList)
            {
                SyncThread syncThread = syncThreadsList.Find(delegate (SyncThread t)
                {
                    return t.EventTask.Name == cName;
                });
                if (syncThread != null)
                {
                    // The handle is AutoReset, so one Set releases one waiting thread, or stays
                    // set until the next wait if nobody is waiting.
                    syncThread.EventTask.wait.Set();
                    LogFile.Info("Task " + cName + " recebeu um sinal");
                    return syncThread;
                }
                else
                {
                    // An unknown name is logged as an error and null is returned; no task is
                    // created.
                    LogFile.Error(new Exception(), "Task " + cName + " recebeu um set sem ter sido criada");
                }

                return null;
            }
        }


        public static void Clear(string tipo)
        {
            lock (syncThreadsList)
            {
                // Each matching handle is signaled before removal, so threads blocked on it wake;
                // the threads themselves are not aborted here.
                foreach (SyncThread st in syncThreadsList.FindAll(x => x.EventTask.type == tipo))
                {
                    st.EventTask.wait.Set();
                }
                syncThreadsList.RemoveAll(t => t.EventTask.type == tipo);
                Logger.AddLog("Clear threads do tipo: " + tipo);
            }
        }


        public static void Reset(String name)
        {
            lock (syncThreadsList)
            {
                SyncThread syncTask = syncThreadsList.Find(delegate (SyncThread t)
                {
                    return t.EventTask.Name == name;
                });
                if (syncTask != null)
                {
                    // Drops a pending signal so the next wait blocks; names not found are ignored.
                    syncTask.EventTask.wait.Reset();
                }
            }
        }


        /// <summary>
        /// Removes the entry without aborting its thread.
        /// </summary>
        public static void DropTask(SyncThread syncThread)
        {
            lock (syncThreadsList)
            {
                syncThreadsList.Remove(syncThread);
            }
        }

        public static void DropTask(String name)
        {
            lock (syncThreadsList)
            {
                SyncThread syncTask = syncThreadsList.Find(delegate (SyncThread x)
                {
                    return x.EventTask.Name == name;
                });
                if (syncTask != null)
                {
                    // Unlike the overload taking a SyncThread, this one aborts the thread before
                    // removing it.
                    syncTask.Thread.Abort();
                    syncThreadsList.Remove(syncTask);
                }
            }
        }

        public static bool HasTask(string name)
        {
            lock (syncThreadsList)
            {
                return syncThreadsList.Any(x => x.EventTask.Name == name);
            }
        }

        public static void EditTaskTimeSpan(string Name, TimeSpan frequencia)
        {
            lock (syncThreadsList)
            {
                SyncThread syncTask = syncThreadsList.Find(delegate (SyncThread x)
                {
                    return x.EventTask.Name == Name;
                });
                if (syncTask != null)
                {
                    // Only the stored frequency changes; NextRun is left as it is.
                    syncTask.EventTask.Frequence = frequencia;
                }
            }
        }

        public static SyncThread AddTask(string id, TimeSpan frequencia, WaitCallback tarefa, string tipo = null, object oData = null, Boolean runOneTime=false, Boolean mutexInitialState=false)
        {
            // With Config.Sync off nothing is created and callers get null.
            if (!Config.Sync)
            {
                return null;
            }
            // mutexInitialState chooses whether the first wait passes at once; the handle is
            // AutoReset.
            SyncThread itemSync = new SyncThread(new EventTask() { Name = id, Frequence = frequencia, Task = tarefa, type = tipo, data = oData, runOneTime = runOneTime, wait = new EventWaitHandle(mutexInitialState, EventResetMode.AutoReset) });
            lock (syncThreadsList)
            {
                // Only DeviceSync_ ids of type "sync" replace an existing entry with the same
                // name, aborting its thread; other duplicate names are added alongside.
                if ( (id.StartsWith("DeviceSync_")) && (tipo == "sync") )
                {
                    SyncThread syncTask = syncThreadsList.Find(delegate (SyncThread x)
                    {
                        return x.EventTask?.Name == id;
                    });
                    if (syncTask != null)
                    {
                        syncThreadsList.Remove(syncTask);
                        syncTask.Thread.Abort();
                    }
                }
                syncThreadsList.Add(itemSync);
            }
            // Started after the lock is released, once the entry is already in the list.
            itemSync.Start();
            return itemSync;
        }

        public static void Stop()
        {
            try
            {
                Logger.AddLog("SyncTask STOP");
                lock (syncThreadsList)
                {
                    // Aborts each thread but leaves the list filled; any exception is logged as a
                    // warning.
                    foreach (SyncThread t in syncThreadsList)
                    {
                        Logger.AddLog("Abortar thread: " + t.EventTask.Name);
                        t.Thread.Abort();
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.AddLog(e1, EventLogEntryType.Warning, false);
            }
        }
    }
}

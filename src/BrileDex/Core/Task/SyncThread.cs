using System;
using System.Threading;
using BrileDex.iDSecure;
using BrileDex.Core.Tools;

namespace BrileDex.Core.Task
{
    /// <summary>
    /// Thread que executa uma EventTask.
    /// Frequência zero: executa a tarefa uma vez (a própria tarefa espera os sinais com SyncTask.WaitOne).
    /// Frequência maior que zero: executa a tarefa a cada intervalo ou quando recebe um sinal (SyncTask.Set).
    /// </summary>
    public class SyncThread
    {
        public EventTask EventTask { get; private set; }
        public Thread Thread { get; private set; }

        public SyncThread(EventTask eventTask)
        {
            EventTask = eventTask;
            // Background thread, so it does not keep the process alive at exit.
            Thread = new Thread(Run) { IsBackground = true };
        }

        public void Start()
        {
            Thread.Start();
        }

        /// <summary>
        /// Remove da lista de tarefas e encerra a thread
        /// </summary>
        public void Destroy()
        {
            SyncTask.DropTask(this);
            // Abort raises ThreadAbortException inside Run, where the catch rethrows it and the
            // loop ends.
            if (Thread.IsAlive)
                Thread.Abort();
        }

        void Run()
        {
            do
            {
                if (EventTask.Frequence > TimeSpan.Zero)
                {
                    // Waits until NextRun, and a signal on EventTask.wait wakes it early. NextRun
                    // is counted from when the task starts, not from when it ends.
                    TimeSpan wait = EventTask.NextRun - DateTime.Now;
                    if (wait > TimeSpan.Zero)
                        EventTask.wait.WaitOne(wait);
                    EventTask.NextRun = DateTime.Now + EventTask.Frequence;
                }

                try
                {
                    EventTask.Task(EventTask);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogFile.Error(ex, "Task " + EventTask.Name);
                }
            }
            while (!EventTask.runOneTime && EventTask.Frequence > TimeSpan.Zero);

            // Only one-time tasks remove themselves. A task with zero frequency runs once and
            // stays in the list.
            if (EventTask.runOneTime)
                SyncTask.DropTask(this);
        }
    }
}

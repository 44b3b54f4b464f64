/*
 * Buffers access logs in memory for e-mail processing through a single shared Instance. Add
 * appends a log, Update edits a log still waiting in the buffer, and GetLogs hands the whole batch
 * to ProcessEmails and empties the buffer. Every access to the list goes through the _obj lock.
 */
using BrileDex.iDSecure.db;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrileDex.iDSecure.Access.Task.Email
{
    public class LogsStorage
    {
        private List<Logs> logs;
        private static LogsStorage _instance;

        public static LogsStorage Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogsStorage();
                }

                return _instance;
            }
        }

        private object _obj = new object();

        public LogsStorage()
        {
            logs = new List<Logs>();
        }

        public void Add(Logs newLog)
        {
            lock (_obj)
            {
                logs.Add(newLog);
            }
            // Acessos novos viram marcações de ponto (AttLogs.Work)
            SyncTask.Set("timelogs");
        }

        public List<Logs> GetLogs()
        {
            List<Logs> result = null;
            lock (_obj)
            {
                // Copying and clearing under one lock means a log added at the same time lands in
                // either this batch or the next, never in both and never in neither.
                result = new List<Logs>(logs);
                logs.Clear();
            }

            return result;
        }

        /// <summary>
        /// Only logs still in the buffer can be changed. Once GetLogs has drained a log, a call for
        /// its id does nothing, and only the first log with a matching id is updated.
        /// </summary>
        internal void Update(long idArea, int eventType, string logInfo, long idLog)
        {
            lock (_obj)
            {
                var log = logs.FirstOrDefault(l => l.id == idLog);
                if (log is not null)
                {
                    log.idArea = idArea;
                    log.@event = eventType;
                    log.info = logInfo;
                }
            }
        }
    }
}

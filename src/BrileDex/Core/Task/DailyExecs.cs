using System;
using System.IO;
using System.Threading;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;

namespace BrileDex.Core.Task
{
    /// <summary>
    /// Manutenção diária no horário configurado (HourDailyBackup, segundos após a meia-noite): backup do banco (DailyBackup)
    /// e remoção dos backups, arquivos de log e fotos das integrações mais antigos que o tempo de vida configurado (dias)
    /// </summary>
    public static class DailyExecs
    {
        /// <summary>
        /// Tarefa "dailyExecsBackup": espera o horário; um sinal (horário alterado) refaz a conta
        /// </summary>
        public static void DailyTask(object state)
        {
            EventTask task = state as EventTask;
            while (true)
            {
                try
                {
                    // HourDailyBackup is seconds after midnight: 3600 gives 01:00 today, or 01:00
                    // tomorrow if that time has passed.
                    DateTime next = DateTime.Today.AddSeconds(ConfigNamesValues.Get<int>(NameValues.HourDailyBackup));
                    if (next <= DateTime.Now)
                        next = next.AddDays(1);
                    TimeSpan wait = next - DateTime.Now;
                    // A signal on task.wait returns true and restarts the loop so a changed hour
                    // is read again. The clamp keeps a negative TimeSpan away from WaitOne, which
                    // rejects it.
                    if (task.wait.WaitOne(wait < TimeSpan.Zero ? TimeSpan.Zero : wait))
                        continue;

                    Execute(DateTime.Now);
                }
                catch (ThreadAbortException)
                {
                    // Abort must propagate so SyncThread.Destroy can end this loop.
                    throw;
                }
                catch (Exception ex)
                {
                    LogFile.Error(ex, "Erro na manutenção diária");
                    // Pauses a minute after an error so a lasting failure does not spin and flood
                    // the log.
                    Thread.Sleep(60000);
                }
            }
        }

        static void Execute(DateTime now)
        {
            LogFile.Info("Manutenção diária");
            if (ConfigNamesValues.Get<bool>(NameValues.DailyBackup))
            {
                if (DAL.IsSQLite)
                    Backup.MakeSQLiteBackup(now);
                else if (DAL.IsMySql)
                    Backup.MakeMySQLBackup(now);
                else if (DAL.IsMsSql)
                    Backup.MakeMsSqlBackup(now);
            }

            // Cleanup runs even when DailyBackup is off, and each folder uses its own lifetime in
            // days.
            DeleteOld(Backup.Path, "backup-*", ConfigNamesValues.Get<int>(NameValues.BackupLifeTime));
            DeleteOld(Path.Combine(Software.ExePath ?? AppDomain.CurrentDomain.BaseDirectory, "logs"), "*.log", ConfigNamesValues.Get<int>(NameValues.LogsLogLifeTime));
            DeleteOld(Config.IntegrationPath, "*.jpg", ConfigNamesValues.Get<int>(NameValues.LogsJpgLifeTime));
        }

        /// <summary>
        /// Apaga os arquivos da pasta modificados há mais de "days" dias (0 = mantém todos)
        /// </summary>
        static void DeleteOld(string path, string pattern, int days)
        {
            // A lifetime of zero or less keeps everything. Empty or missing folders are skipped
            // without error.
            if (days <= 0 || string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return;

            DateTime limit = DateTime.Now.AddDays(-days);
            foreach (string file in Directory.GetFiles(path, pattern))
            {
                try
                {
                    // A file that cannot be read or deleted is logged and skipped, and the rest
                    // are still processed.
                    if (File.GetLastWriteTime(file) < limit)
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    LogFile.Error(ex, "Erro ao apagar " + file);
                }
            }
        }
    }
}

/*
 * Appends tab-separated lines to one file per day in the logs folder beside the executable. Info,
 * Warn, Error and ADLog all go through Write and differ only in level and file prefix, with ADLog
 * writing to AD- files. The compiler fills in the caller's member and file, so callers pass only
 * the message.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Tools;

namespace BrileDex.Core.Tools
{
    /// <summary>
    /// Log em arquivos diários na pasta "logs" ao lado do executável
    /// (o log de importação do Active Directory vai para um arquivo próprio)
    /// </summary>
    public static class LogFile
    {
        private static readonly object lockFile = new object();

        public static void Info(string info = "", [CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            Write("", LogLevel.INFO, info, member, file);
        }

        public static void Warn(string info, [CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            Write("", LogLevel.WARN, info, member, file);
        }

        public static void Error(Exception ex, string info = "", [CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            string cErro = ex == null ? "" : Logger.ExceptionToString(ex);
            // With a message, the exception text follows it on a new line. Without one, only the
            // exception text is written. A null exception leaves just the message.
            Write("", LogLevel.ERROR, string.IsNullOrEmpty(info) ? cErro : info + "\r\n" + cErro, member, file);
        }

        public static void ADLog(string info, [CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            Write("AD-", LogLevel.INFO, info, member, file);
        }

        private static void Write(string prefix, LogLevel level, string info, string member, string file)
        {
            // Any failure while writing is swallowed, so logging never throws into the caller.
            try
            {
                string path = Path.Combine(Software.ExePath ?? AppDomain.CurrentDomain.BaseDirectory, "logs");
                // Fields are: time with milliseconds, thread id padded to three digits (7 becomes
                // 007), level, File.Member of the caller, then the message.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Thread.CurrentThread.ManagedThreadId.ToString("000") +
                    "\t" + level.ToString() + "\t" + Path.GetFileNameWithoutExtension(file) + "." + member + "\t" + info + "\r\n";

                // The lock lets this process's threads append one at a time, so lines do not
                // interleave. The folder is created on each write, in case it is missing.
                lock (lockFile)
                {
                    Directory.CreateDirectory(path);
                    File.AppendAllText(Path.Combine(path, prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line);
                }
            }
            catch (Exception) { }
        }
    }
}

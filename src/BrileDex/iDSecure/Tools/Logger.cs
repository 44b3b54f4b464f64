/*
 * Keeps an in-process text log: every entry goes into a bounded in-memory buffer and, once Init
 * has set a path, is also appended to a file. The public AddLog overloads and AddLogDetail all
 * funnel through Write. Write builds a tab-separated line of timestamp, thread id and name,
 * optional caller context, level and text. AddSep and InsertExtra append raw text under the same
 * lock, and StatusLog and Clear read or reset only the buffer. Exceptions are flattened into text
 * by ExceptionToString and then written at ERROR level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace BrileDex.iDSecure.Tools
{
    public static class Logger
    {
        /// <summary>
        /// When true, Write adds the calling method to each line, and AddLogDetail stops discarding
        /// DEBUG entries.
        /// </summary>
        public static bool Detail = false;
        /// <summary>
        /// Holds recent entries for StatusLog and is also the lock object that serializes every
        /// append to the buffer and the file, so both receive entries in the same order.
        /// </summary>
        private static readonly StringBuilder sbLog = new StringBuilder();
        public static Mutex mutex = new Mutex();
        /// <summary>
        /// Set only when Init's event-log source check or creation completes without throwing.
        /// </summary>
        private static string LogSource;
        /// <summary>
        /// Null until Init runs; while it is null, entries stay in memory only.
        /// </summary>
        private static string LogPath;

        public static void Init(string cLogPath, string cLogSource)
        {
            // Assigned before the try, so file logging works even if the event-log source cannot
            // be checked or created.
            LogPath = cLogPath;
            try
            {
                if (!EventLog.SourceExists(cLogSource))
                {
                    // An event log source should not be created and immediately used.
                    // There is a latency time to enable the source, it should be created
                    // prior to executing the application that uses the source.
                    EventLog.CreateEventSource(cLogSource, "Application");
                }
                LogSource = cLogSource;
            }
            catch (Exception) { }
        }

        public static void WinLog(string cMessage, EventLogEntryType eTipo, bool lWriteLog)
        {
        }

        public static string StatusLog
        {
            get
            {
                // The prefix is the time of this read, not the time of any entry.
                string cRet = string.Format("{0:HH:mm:ss} RUNNING...\r\n", DateTime.Now);
                try
                {
                    cRet += sbLog.ToString();
                }
                catch (Exception ex) { cRet += "\r\nERRO: " + ex.Message; }
                return cRet;
            }
        }

        public static void AddSep()
        {
            string info = "\r\n";
            lock (sbLog)
            {
                sbLog.Append(info);
                if (LogPath != null)
                {
                    // The mutex is taken inside the buffer lock and released in finally, so a
                    // failing file write still frees it while the exception reaches the caller.
                    mutex.WaitOne();
                    try
                    {
                        System.IO.File.AppendAllText(LogPath, info);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        private static void Write(string info, LogLevel level=LogLevel.INFO)
        {

            //criado formatador, para o caso de querer alterar o resultado da função 'Write'
            string format = "\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Thread.CurrentThread.ManagedThreadId.ToString("000") + (Thread.CurrentThread.Name ?? "?") + "\t";

            //adiciona context, caso Detail = true;
            //Identificação do func: Método (25 caracteres)
            if (Detail) {

                try
                { 
                    //identifica o método chamador
                    StackTrace stackTrace = new StackTrace();
                    // Frame 0 is Write and frame 1 is the AddLog or AddLogDetail overload that
                    // called it, so frame 2 is the code that asked for the entry.
                    System.Reflection.MethodBase method = stackTrace.GetFrame(2).GetMethod();

                    string context = method.DeclaringType.Name + "." + method.Name;
                    // Names shorter than 25 characters are padded with spaces so the level column
                    // lines up.
                    if (context.Length > 25)
                        context = "..." + context.Substring(context.Length - 28);
                    else if (context.Length < 25)
                        context += new string(' ', 25 - context.Length);

                    //formata mensagem
                    format += context + "\t";
                }
                catch (Exception) { 
                    format = "?\t"; 
                }
            }
            // The level enum's name, such as INFO, DEBUG or ERROR, becomes its own column before
            // the message text.
            format += level.ToString() + "\t" + info;

            lock (sbLog)
            {
                // Once the buffer passes 30000 characters, the oldest 10000 are dropped before the
                // new entry is added. For example, a buffer at 30500 shrinks to 20500 and then
                // grows by the entry, so memory stays bounded, though the cut can fall mid-line.
                // The file is never trimmed.
                if (sbLog.Length > 30000)
                    sbLog.Remove(0, 10000);
                sbLog.Append(format);
                if (LogPath != null)
                {
                    mutex.WaitOne();
                    try
                    {
                        System.IO.File.AppendAllText(LogPath, format);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
        public static void AddLogDetail(string cInfo)
        {
            // The early return skips building the line at all when detail logging is off.
            if (!Detail)
                return;

            Write(cInfo, LogLevel.DEBUG);
        }

        public static void AddLog(string cInfo)
        {
            Write(cInfo, LogLevel.INFO);
        }

        public static void AddLog(string cInfo, EventLogEntryType eTipo, bool lWriteLog = false)
        {
            Write(cInfo, LogLevel.INFO);
            // Information-type calls reach only the text log; other types are passed on to WinLog
            // as well.
            if (eTipo != EventLogEntryType.Information)
            {
                WinLog(cInfo, eTipo, lWriteLog);
            }
        }

        public static void InsertExtra(string cExtra)
        {
            lock (sbLog)
            {
                // Text is appended verbatim, with no timestamp or leading line break, so callers
                // control its layout.
                sbLog.Append(cExtra);
                if (LogPath != null)
                {
                    mutex.WaitOne();
                    try
                    {
                        System.IO.File.AppendAllText(LogPath, cExtra);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        public static void AddLog(Exception ex, EventLogEntryType eTipo = EventLogEntryType.Warning, bool lWriteLog = false)
        {
            // Any failure while formatting or writing is swallowed, so logging an exception never
            // throws back into the caller's error path.
            try
            {
                string lOut = ExceptionToString(ex);

                Write(lOut, LogLevel.ERROR);
                // Here the default Warning is the type that skips WinLog, unlike the string
                // overload, which skips Information.
                if (eTipo != EventLogEntryType.Warning)
                {
                    WinLog(lOut, eTipo, lWriteLog);
                }
            }
            catch(Exception) { }
        }

        internal static string ExceptionToString(Exception ex)
        {
            try
            {
                bool lRequested = false;
                string lOut = "ERRO: " + ex.Message;

                // Request and response JSON of a cidException are written at most once: from the
                // outer exception if it is one, otherwise from the first one found in the inner
                // chain.
                if (ex is cidException)
                {
                    cidException cE = ex as cidException;
                    lRequested = true;
                    lOut += "\r\nREQUEST/RESULT:\r\n   " + cE.jsonRequest + "\r\n   " + cE.jsonResult;
                }
                if (ex.StackTrace != null)
                {
                    // Stack traces are kept only when they carry file line info, which .NET prints
                    // as ":line" or, in Portuguese, ":linha"; traces without line numbers are left
                    // out.
                    if (ex.StackTrace.Contains(":linha") || ex.StackTrace.Contains(":line"))
                        lOut += "\r\n" + ex.StackTrace;
                }
                // Walks the whole InnerException chain from outer to inner, adding each message
                // with an "ERRO FROM:" prefix.
                for (Exception iE = ex.InnerException; iE != null; iE = iE.InnerException)
                {
                    if (!lRequested && iE is cidException)
                    {
                        cidException cE = iE as cidException;
                        lRequested = true;
                        lOut += "\r\nREQUEST/RESULT:\r\n   " + cE.jsonRequest + "\r\n   " + cE.jsonResult;
                    }
                    lOut += "\r\nERRO FROM: " + iE.Message;
                    if (iE.StackTrace != null)
                    {
                        if (iE.StackTrace.Contains(":linha") || iE.StackTrace.Contains(":line"))
                            lOut += "\r\n" + iE.StackTrace;
                    }
                }

                return lOut;
            }
            catch (Exception)
            {
                // Returns an empty string rather than throwing, so Write then logs an ERROR line
                // with no text.
                return "";
            }
        }


        public static void Clear()
        {
            lock (sbLog)
            {
                // Clears only the in-memory buffer; the log file keeps everything already written.
                sbLog.Clear();
            }
            return;
        }
    }
}

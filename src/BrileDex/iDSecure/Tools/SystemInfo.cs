/*
 * Reports total physical memory in MB. It reads /proc/meminfo where that file exists and otherwise
 * asks the Windows memory API, and it returns 0 when neither gives an answer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrileDex.iDSecure.Tools
{
    public static class SystemInfo
    {
        /// <summary>
        /// Sequential layout matches the native structure field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// The native call requires dwLength to hold the structure size, so it is set at
            /// construction.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Memória física total em MB (0 se não for possível obter)
        /// </summary>
        public static long GetMemoryInfoMB()
        {
            try
            {
                // For example, "MemTotal:  16314516 kB" loses its 9-character label and the unit,
                // parses to 16314516, and divides to 15932 MB.
                if (File.Exists("/proc/meminfo"))
                {
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:"))
                            return BrileDex.Util.GetLong(line.Substring(9).Replace("kB", ""), 0) / 1024;
                    }
                }
                // Reached when /proc/meminfo is missing or has no MemTotal line. Any exception,
                // such as the native library being absent, leads to 0.
                MEMORYSTATUSEX status = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(status))
                    return (long)(status.ullTotalPhys / (1024 * 1024));
            }
            catch (Exception) { }
            return 0;
        }
    }
}

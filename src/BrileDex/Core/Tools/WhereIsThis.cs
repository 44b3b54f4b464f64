using System.IO;
using System.Runtime.CompilerServices;

namespace BrileDex.Core.Tools
{
    /// <summary>
    /// Local do código que chamou, para as mensagens de log
    /// </summary>
    public static class WhereIsThis
    {
        /// <summary>
        /// Caller-info attributes fill these at the call site, so callers pass no arguments.
        /// </summary>
        public static string W([CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            return " [" + Path.GetFileName(file) + ":" + line + " " + member + "]";
        }
    }
}

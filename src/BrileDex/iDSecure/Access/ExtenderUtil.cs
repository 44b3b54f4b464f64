using System;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Conversão entre DateTime e tempo unix (segundos desde 01/01/1970, no horário local como nos equipamentos)
    /// </summary>
    public static class ExtenderUtil
    {
        /// <summary>
        /// Extension forms, so that value.FromUnix() and date.ToUnix() read like members. Both
        /// delegate to Util.
        /// </summary>
        public static DateTime FromUnix(this long time)
        {
            return Util.ConvertFromUnix(time);
        }

        public static long ToUnix(this DateTime date)
        {
            return Util.ConvertToUnixTimestamp(date);
        }
    }
}

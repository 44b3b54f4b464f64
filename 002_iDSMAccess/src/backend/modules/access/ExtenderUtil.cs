using System;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Conversão entre DateTime e tempo unix (segundos desde 01/01/1970, no horário local como nos equipamentos)
    /// </summary>
    public static class ExtenderUtil
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);

        public static DateTime FromUnix(this long time)
        {
            return epoch.AddSeconds(time);
        }

        public static long ToUnix(this DateTime date)
        {
            return (long)date.Subtract(epoch).TotalSeconds;
        }
    }
}

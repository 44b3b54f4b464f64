/*
 * Plain data holder pairing a serial with a passwordRandom string.
 */
namespace BrileDex.iDSecure.Tools
{
    public class UnlockData
    {
        public string serial;
        public string passwordRandom;
    }
}

/*
 * Plain data holder carrying a single success flag.
 */
namespace BrileDex.iDSecure.Tools
{
    public class UnlockResult
    {
        public bool success;
    }
}

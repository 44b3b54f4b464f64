/*
 * Request body carrying a single time value as a long.
 */
namespace BrileDex.iDSecure
{
    public class SetTimeRequest
    {
        public long time;
    }
}

/*
 * Pairs a device id with an integer synchronization status.
 */
namespace BrileDex.iDSecure
{
    public class SyncDevice
    {
        public long id;
        public int syncStatus;
    }
}

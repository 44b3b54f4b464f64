/*
 * Plain holder for a device's id, name and serial.
 */
namespace BrileDex.iDSecure.Time
{
    internal class ObjDevice
    {
        public long id;
        public string name;
        public string serial;
    }
}

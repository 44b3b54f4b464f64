/*
 * Row shape for device and reader queries; the columns id, name, model, reader, ip and relay match
 * the aliases in Integration.LoadComplete's SELECT, and TAG returns the device name.
 */
using BrileDex.iDSecure.db;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    public class DeviceInfo : DALobject
    {
        [Column]
        public int id { get; set; }
        [Column]
        public string name { get; set; }
        [Column]
        public string model { get; set; }
        [Column]
        public string ip { get; set; }
        [Column]
        public int reader { get; set; }
        [Column]
        public int relay { get; set; }
        [Column]
        public string current_area { get; set; }

        public override string TAG
        {
            get
            {
                return name;
            }
        }
    }
}

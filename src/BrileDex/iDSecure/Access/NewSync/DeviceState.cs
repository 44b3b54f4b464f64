/*
 * Per-device runtime state holding the last user id, the time of the last log and a status flag,
 * which start at zero, the current time and ReadyToRoll.
 */
using System;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class DeviceState
    {
        public long idLastUser { get; set; }
        public DateTime timeLastLog { get; set; }
        public DeviceCurrentStatus currentStatus { get; set; }

        public DeviceState()
        {
            this.idLastUser = 0;
            this.timeLastLog = DateTime.Now;
            this.currentStatus = DeviceCurrentStatus.ReadyToRoll;
        }
    }

    public enum DeviceCurrentStatus
    {
        NoGoBro,
        ReadyToRoll
    }
}

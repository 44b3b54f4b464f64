/*
 * A queued device message that switches an access controller into normal, lockdown or all-open
 * emergency mode. The constructor stores the requested mode on the shared device record. Run later
 * reads that mode back and applies it to the hardware instance, turning any exception into an
 * ERROR result instead of throwing.
 */
using System;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class DeviceMessageOperatingMode : DeviceMessage
    {
        public DeviceMessageOperatingMode(Devices deviceDB, Devices.DeviceOperatingMode mode) : base(deviceDB)
        {
            // The mode is written to the device record itself, so a message built later for the
            // same device overwrites the mode that an earlier, still queued message will apply.
            DeviceDB.operatingMode = mode;
        }

        public override DeviceMessageResult Run()
        {
            try
            {
                SetOperatingModeForDevice(DeviceDB.Hardware.Instance as BrileDex.iDAccess.Device, DeviceDB.operatingMode);
                return new DeviceMessageResult(DeviceMessageStatus.OK, "Sincronismo OK");
            }
            catch (Exception ex)
            {
                return new DeviceMessageResult(DeviceMessageStatus.ERROR, ex.Message);
            }
        }

        public static void SetOperatingModeForDevice(BrileDex.iDAccess.Device dev, Devices.DeviceOperatingMode mode)
        {
            switch (mode)
            {
                // Any mode value not listed here falls through to normal mode.
                case Devices.DeviceOperatingMode.Normal:
                default:
                    dev.ActiveNormalMode();
                    break;
                case Devices.DeviceOperatingMode.Lockdown:
                    dev.ActiveLockDownMode();
                    break;
                case Devices.DeviceOperatingMode.EmergencyAllOpen:
                    dev.ActiveEmergencyMode();
                    break;
            }
        }

        /// <summary>
        /// Only queues a message on each registered device and wakes its task; the mode is applied
        /// later on each device's own sync thread.
        /// </summary>
        public static void SetOperatingModeForAllDevices(Devices.DeviceOperatingMode mode)
        {
            foreach (Devices device in Devices.listDeviceSync.Values)
            {
                device.SetOperatingMode(mode);
            }
        }
    }
}

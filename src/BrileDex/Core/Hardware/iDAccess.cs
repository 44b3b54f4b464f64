/*
 * Builds the configuration sent to iDAccess controllers by taking the shared GenericACFW
 * configuration and overwriting its bell, door sensor, button, relay timeout, LED and alarm
 * settings from the stored device record. Reader 0 feeds every "1" setting and reader 1 every "2"
 * setting, so the record must hold at least two readers. iDAccessProx adds nothing and reuses this
 * configuration.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using System;
using System.Linq;

namespace BrileDex.Core.Hardware
{
    public class iDAccess : GenericACFW
    {
        public iDAccess(Devices dbDevice) : base(dbDevice)
        { }

        protected override ConfigValues GetConfig()
        {
            var res = base.GetConfig();

            // A bellRelay of zero or less turns the bell off, but the relay number is still sent
            // as text.
            res.general.bell_enabled = this.Device.bellRelay > 0 ? "1" : "0";
            res.general.bell_relay = this.Device.bellRelay.ToString();

            res.general.door_sensor1_enabled = this.Device.readers[0].doorSensor;
            res.general.door_sensor2_enabled = this.Device.readers[1].doorSensor;

            res.general.door_sensor1_idle = this.Device.readers[0].doorSensorNo;
            res.general.door_sensor2_idle = this.Device.readers[1].doorSensorNo;

            res.general.buttonhole1_enabled = this.Device.readers[0].buttonHole;
            res.general.buttonhole2_enabled = this.Device.readers[1].buttonHole;

            res.general.buttonhole1_idle = this.Device.readers[0].buttonHoleNo;
            res.general.buttonhole2_idle = this.Device.readers[1].buttonHoleNo;

            // With a bell relay, a new Alarm with siren relay "0" replaces any alarm object
            // already on the result.
            if (this.Device.bellRelay > 0)
            {
                res.alarm = new Alarm();
                res.alarm.siren_relay = "0";
            }

            res.general.relay1_timeout = this.Device.readers[0].timeout.ToString();
            res.general.relay2_timeout = this.Device.readers[1].timeout.ToString();

            // The LED settings are sent only when the record's leds text is non-empty; otherwise
            // led_rgb is null.
            res.led_rgb = string.IsNullOrEmpty(Device.leds) ? null : this.Device.ledConfig.led_rgb;

            // This makes sure an alarm object exists, so the panic card assignment below never
            // writes to null.
            if (res.alarm == null)
            {
                res.alarm = new Alarm();
            }
            // Version must parse as a System.Version, or this throws. Only non-Legacy models with
            // firmware strictly above 3.16.23 get the panic card flag, so 3.16.23 itself gets
            // none.
            Version fwVersion = new Version(Version);
            Version relVersion = new Version("3.16.23");
            if (!BrileDex.iDAccess.Device.GetDeviceNameDescription(this.Serial).Contains("Legacy") && fwVersion > relVersion)
            {
                res.alarm.panic_card_enabled = this.Device.panicCard ? "1" : "0";
            }

            return res;
        }
    }
    public class iDAccessProx : iDAccess
    {
        public iDAccessProx(Devices dbDevice) : base(dbDevice)
        { }
    }
}

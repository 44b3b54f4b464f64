/*
 * Configures a device with four relays and doors by extending the generic device configuration.
 * GetConfig takes the base settings and adds, for each of the four positions, the relay timeout,
 * interlock, door sensor and button settings from the matching reader entry.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;

namespace BrileDex.Core.Hardware
{
	public class iDBox : GenericACFW
	{
		public iDBox(BrileDex.iDSecure.db.Devices dbDevice) : base(dbDevice) { }

		/// <summary>
		/// Reader index n maps to relay and door n+1; for example, readers[2] fills relay3_timeout
		/// and door3_interlock. The Device must have at least four readers, or the indexing throws.
		/// </summary>
		protected override ConfigValues GetConfig()
		{
			var cfg = base.GetConfig();
			cfg.general.relay1_timeout = this.Device.readers[0].timeout.ToString();
			cfg.general.relay2_timeout = this.Device.readers[1].timeout.ToString();
			cfg.general.relay3_timeout = this.Device.readers[2].timeout.ToString();
			cfg.general.relay4_timeout = this.Device.readers[3].timeout.ToString();
			cfg.general.door1_interlock = this.Device.readers[0].interlocks;
			cfg.general.door2_interlock = this.Device.readers[1].interlocks;
			cfg.general.door3_interlock = this.Device.readers[2].interlocks;
			cfg.general.door4_interlock = this.Device.readers[3].interlocks;
			cfg.general.door_sensor1_enabled = this.Device.readers[0].doorSensor;
			cfg.general.door_sensor2_enabled = this.Device.readers[1].doorSensor;
			cfg.general.door_sensor3_enabled = this.Device.readers[2].doorSensor;
			cfg.general.door_sensor4_enabled = this.Device.readers[3].doorSensor;
			cfg.general.door_sensor1_idle = this.Device.readers[0].doorSensorNo;
			cfg.general.door_sensor2_idle = this.Device.readers[1].doorSensorNo;
			cfg.general.door_sensor3_idle = this.Device.readers[2].doorSensorNo;
			cfg.general.door_sensor4_idle = this.Device.readers[3].doorSensorNo;
			cfg.general.buttonhole1_enabled = this.Device.readers[0].buttonHole;
			cfg.general.buttonhole2_enabled = this.Device.readers[1].buttonHole;
			cfg.general.buttonhole3_enabled = this.Device.readers[2].buttonHole;
			cfg.general.buttonhole4_enabled = this.Device.readers[3].buttonHole;
			cfg.general.buttonhole1_idle = this.Device.readers[0].buttonHoleNo;
			cfg.general.buttonhole2_idle = this.Device.readers[1].buttonHoleNo;
			cfg.general.buttonhole3_idle = this.Device.readers[2].buttonHoleNo;
			cfg.general.buttonhole4_idle = this.Device.readers[3].buttonHoleNo;
			return cfg;
		}
	}
}

/*
 * Configures iDFlex controllers. GetConfig adds the panic card flag to the shared GenericACFW
 * settings for non-SEC models on newer firmware, and Configure follows the base configuration with
 * an update of one security box record. The nested DataContract classes are the JSON shapes for
 * that update: a where clause selecting box ID_SECBOXS, and the values to modify.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using System;
using System.Runtime.Serialization;
using Briledex;
using System.Net.Http;

namespace BrileDex.Core.Hardware
{
	public class iDFlex : GenericACFW
	{
		public const int ID_SECBOXS = 0x010101;

		public iDFlex(Devices dbDevice) : base(dbDevice)
		{
		}

		protected override ConfigValues GetConfig()
		{
			ConfigValues res = base.GetConfig();
			Version fwVersion = new Version(this.Version);
			Version relVersion = new Version("4.12.23");
			// The panic card flag is sent only for models other than SECX and SECProx with
			// firmware strictly above 4.12.23. Version must parse as a System.Version.
			if (this.Model != DeviceModels.iDFlexSECX && this.Model != DeviceModels.iDFlexSECProx && fwVersion > relVersion)
			{
				if (res.alarm == null)
				{
					res.alarm = new Alarm();
				}
				res.alarm.panic_card_enabled = this.Device.panicCard ? "1" : "0";
			}
			return res;
		}

		public override bool Configure()
		{
			bool ok = base.Configure();
			// The box result is discarded. Configure reports only the base result, and
			// ConfigSecsBox catches its own errors.
			this.ConfigSecsBox();
			return ok;
		}

		private bool ConfigSecsBox()
		{
			try
			{
				var where = new WhereSecBoxs { sec_boxs = new Sec_BoxsId() { id = ID_SECBOXS } };
				// The relay timeout is 3000 when there are no readers, and otherwise comes from
				// reader 0.
				int timeout = 3000;
				if (this.Device != null && this.Device.readers != null && this.Device.readers.Length > 0)
				{
					timeout = this.Device.readers[0].timeout;
				}
				// The door sensor settings come from the second reader when there are two or more
				// readers, and otherwise from the first. With no readers the index is -1, and the
				// resulting exception returns false.
				var reader = this.Device.readers[Math.Min(1, this.Device.readers.Length - 1)];
				var values = new Sec_Boxs
				{
					relay_timeout = timeout,
					door_sensor_enabled = Convert.ToInt16(reader.doorSensor),
					door_sensor_idle = Convert.ToInt16(reader.doorSensorNo)
				};
				// Success means exactly one record was modified.
				return this.hardware.ModifyWhere<Sec_Boxs, WhereSecBoxs>(where, values) == 1;
			}
			catch (Exception)
			{
				return false;
			}
        }

		#region JsonEntity

		[DataContract]
		public class WhereSecBoxs
		{
			[DataMember(EmitDefaultValue = true)]
			public Sec_BoxsId sec_boxs;
		}

		[DataContract]
		public class Sec_BoxsId
		{
			[DataMember(EmitDefaultValue = false)]
			public long id;
		}

		[DataContract]
		public class Sec_Boxs : GenericItem
		{
			[DataMember(EmitDefaultValue = false)]
			public long id;

			[DataMember(EmitDefaultValue = false)]
			public int version;

			[DataMember(EmitDefaultValue = false)]
			public string name;

			[DataMember(EmitDefaultValue = false)]
			public bool enabled;

			[DataMember(EmitDefaultValue = false)]
			public int relay_timeout;

			/// <summary>
			/// These two fields keep zero values in the JSON, so a disabled sensor is still sent.
			/// Fields marked EmitDefaultValue false are left out when they hold their default
			/// value.
			/// </summary>
			[DataMember(EmitDefaultValue = true)]
			public int door_sensor_enabled;

			[DataMember(EmitDefaultValue = true)]
			public int door_sensor_idle;

			[DataMember(EmitDefaultValue = false)]
			public int auto_close_enabled;
		}
		#endregion JsonEntity
	}
}

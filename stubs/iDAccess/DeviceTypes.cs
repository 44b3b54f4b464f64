// Stand-in for the BrileDex.iDAccess device SDK: device models, events, configuration and result types.
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace BrileDex.iDAccess
{
	/// <summary>Device models; 0..17 are the values kept in Devices.model (see the CASE d.model lists of the program).</summary>
	public enum DeviceModels
	{
		iDAccess = 0,
		iDAccessNC = 1,
		iDAccessNI = 3,
		iDFit = 4,
		iDAccessProx = 5,
		iDBlockNet = 6,
		iDFlexAndroid = 7,
		iDFlexAndroidCam = 8,
		iDFlexAndroidProx = 9,
		iDBox = 10,
		iDFlex = 11,
		iDX = 12,
		iDClass = 13,
		iDUHF = 14,
		iDFace = 15,
		iDFaceMax2W = 16,
		iDFaceMax = 17,
		iDFlexAndroidProxExt = 18,
		iDBlock = 19,
		iDBlockAcesso = 20,
		iDFlexSECX = 21,
		iDFlexSECProx = 22,
		iDClassBio = 23,
		iDXBio = 24,
		iDOpen = 25,
		TITANIUM = 26,
		NexusFaceII = 27,
		NexusFaceII50 = 28,
		XSPANEL = 29,
		Gecko = 30,
		Hamster = 31,
		Hamster3 = 32,
		MOD02FA = 33
	}

	/// <summary>Events of the access logs (same numbers as the Logs.event column).</summary>
	public enum EventTypes
	{
		NotIdentify = 3,
		Access_Denied = 6,
		Denied = 6,
		deniedAccess = 6,
		Access_Granted = 7,
		AccessGranted = 7,
		AccessByExitButton = 11,
		CatraSucessOS = 12,
		GiveUp = 13,
		Throurgh_Peripheral = 14,
		UserRejected = 15,
		UserOCCError = 16,
		Release = 17,
		GrantedByUser = 18
	}

	public enum iDBlockDirection
	{
		Entrada = 0,
		Saida = 1
	}

	public enum iDBlockOperationMode
	{
		ControlledMode = 0,
		FreeAccessMode = 1,
		FreeExitMode = 2
	}

	/// <summary>Values of Devices.idIdentificationMode.</summary>
	public enum IdentificationMode
	{
		Verif11 = 1
	}

	[DataContract]
	public class StatusResult
	{
		[DataMember] public int Codigo { get; set; }
		[DataMember] public string Status { get; set; }
		[DataMember] public int Id { get; set; }
		[DataMember(EmitDefaultValue = false)] public string Stack { get; set; }

		public bool isOK { get { return Codigo == 200; } }

		public StatusResult() { }

		public StatusResult(int codigo, string status, int id = 0, string stackTrace = null)
		{
			Codigo = codigo;
			Status = status;
			Id = id;
			Stack = stackTrace;
		}
	}

	public class InformationResult
	{
		public string serial;
		public string version;
		public DeviceModels DeviceModelType;
		/// <summary>Device clock (seconds since 1970).</summary>
		public long time;
	}

	/// <summary>Answer of Device.Command: the objects of the table that was asked for.</summary>
	public class ObjectResult
	{
		public Users[] users;
		public Templates[] templates;
		public Access_Logs[] access_logs;
		public Alarm_Logs[] alarm_logs;
		public Access_Log_Access_Rules[] access_log_access_rules;
		public UserImageInfo[] image_info;
	}

	public class UserImageInfo
	{
		public long user_id;
		public long timestamp;
	}

	/// <summary>Body of load_objects: object = table of T1, where = conditions.</summary>
	public class ObjectRequest<T1, T2>
	{
		[JsonProperty("object")] public string @object { get { return typeof(T1).Name.ToLower(); } }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public T2 where;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string[] fields;
		public int limit;
	}

	public class ConfigGeneral
	{
		public string beep_enabled, bell_enabled, bell_relay, language, usb_port_enabled, keep_user_image;
		public string relay1_timeout, relay2_timeout, relay3_timeout, relay4_timeout;
		public string door1_interlock, door2_interlock, door3_interlock, door4_interlock;
		public string door_sensor1_enabled, door_sensor2_enabled, door_sensor3_enabled, door_sensor4_enabled;
		public string door_sensor1_idle, door_sensor2_idle, door_sensor3_idle, door_sensor4_idle;
		public string buttonhole1_enabled, buttonhole2_enabled, buttonhole3_enabled, buttonhole4_enabled;
		public string buttonhole1_idle, buttonhole2_idle, buttonhole3_idle, buttonhole4_idle;
		public bool? Online, LocalIdentification;
	}

	public class ConfigOnlineClient
	{
		public bool? ExtractTemplate, Contingency;
		public int? MaxRequest, ServerId;
	}

	public class LedsColors
	{
		public string state, solid_red, solid_green, solid_blue;
		public string transition_start_red, transition_start_green, transition_start_blue;
		public string transition_end_red, transition_end_green, transition_end_blue;
	}

	public class SecBox
	{
		public string catra_side_to_enter, catra_default_fsm;
	}

	public class ConfigCatra
	{
		public bool AntiPassback, DailyReset;
		public iDBlockDirection GatewayMode;
		public iDBlockOperationMode OperationMode;
	}

	public class ConfigMonitor
	{
		public string hostname, port, path, request_timeout;
	}

	/// <summary>Configuration of a device, by section; sections left null are not sent.</summary>
	public class ConfigValues
	{
		public ConfigGeneral general;
		public ConfigOnlineClient online_client;
		public LedsColors led_rgb;
		public Alarm alarm;
		public ConfigCatra catra;
		public ConfigMonitor monitor;
		public SecBox sec_box;

		public ConfigValues() { }

		public ConfigValues(bool general, bool online_client)
		{
			if (general) this.general = new ConfigGeneral();
			if (online_client) this.online_client = new ConfigOnlineClient();
		}

		public ConfigValues(SecBox sec_box) { this.sec_box = sec_box; }

		public ConfigValues(ConfigMonitor monitor) { this.monitor = monitor; }
	}

	/// <summary>Names of the configuration values to read, by section.</summary>
	public class ConfigKeys
	{
		public List<string> general;
	}

	[DataContract]
	public class DeviceIsAliveResult
	{
	}

	/// <summary>Firmware offered to a device: version and the address of its files.</summary>
	[DataContract]
	public class FirmwareUpdate
	{
		[DataMember(EmitDefaultValue = false)] public string version;
		[DataMember(EmitDefaultValue = false)] public string url;
	}
}

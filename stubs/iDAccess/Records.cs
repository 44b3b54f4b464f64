// Stand-in for the BrileDex.iDAccess device SDK: device record types (objects kept by a device) and their helpers.
using System;
using System.Drawing;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace BrileDex.iDAccess
{
	/// <summary>Base of every device record; two records are equal when their device JSON is equal.</summary>
	[DataContract]
	public abstract class GenericItem
	{
		public virtual bool IsEquals(GenericItem other)
		{
			return other != null && other.GetType() == GetType() && JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(other);
		}
	}

	/// <summary>Device record that has its own id.</summary>
	[DataContract]
	public abstract class GenericObject : GenericItem
	{
		[DataMember(EmitDefaultValue = false)] public long id;
	}

	/// <summary>Link record of an access rule to one item (user, group, time zone, portal, area).</summary>
	[DataContract]
	public abstract class Item_Access_Rules : GenericItem
	{
		[DataMember] public long access_rule_id;
		public abstract void SetItem(long id);
	}

	/// <summary>Program table that converts itself into the device record T.</summary>
	public interface IConvertDevice<T>
	{
	}

	public interface ISendFullEqual<T>
	{
		bool IsEqual(T item);
	}

	[DataContract]
	public class Users : GenericObject
	{
		[DataMember] public string name;
		[DataMember] public string registration;
		[DataMember] public string password;
		[DataMember] public string salt;
		[DataMember] public long begin_time;
		[DataMember] public long end_time;
		[DataMember] public long image_timestamp;
		public RoleTypes RoleType;
	}

	[DataContract]
	public class Cards : GenericObject
	{
		[DataMember] public long value;
		[DataMember] public long user_id;
	}

	[DataContract]
	public class Templates : GenericObject
	{
		[DataMember] public long user_id;
		[DataMember] public string template;
		[DataMember] public int finger_type;
	}

	[DataContract]
	public class Groups : GenericObject
	{
		[DataMember] public string name;
	}

	[DataContract]
	public class User_Groups : GenericItem
	{
		[DataMember] public long user_id;
		[DataMember] public long group_id;
	}

	[DataContract]
	public class User_Roles : GenericItem
	{
		[DataMember] public long user_id;
		[DataMember(Name = "role")] public RoleTypes RoleType;
	}

	[DataContract]
	public class Access_Rules : GenericObject
	{
		[DataMember] public string name;
		[DataMember] public int type;
		[DataMember] public int priority;
	}

	[DataContract]
	public class User_Access_Rules : Item_Access_Rules
	{
		[DataMember] public long user_id;
		public override void SetItem(long id) { user_id = id; }
	}

	[DataContract]
	public class Group_Access_Rules : Item_Access_Rules
	{
		[DataMember] public long group_id;
		public override void SetItem(long id) { group_id = id; }
	}

	[DataContract]
	public class Area_Access_Rules : Item_Access_Rules
	{
		[DataMember] public long area_id;
		public override void SetItem(long id) { area_id = id; }
	}

	[DataContract]
	public class Portal_Access_Rules : Item_Access_Rules
	{
		[DataMember] public long portal_id;
		public override void SetItem(long id) { portal_id = id; }
	}

	[DataContract]
	public class Access_Rule_Time_Zones : Item_Access_Rules
	{
		[DataMember] public long time_zone_id;
		public override void SetItem(long id) { time_zone_id = id; }
	}

	[DataContract]
	public class Access_Rule_Validations : GenericItem
	{
		[DataMember] public long access_rule_id;
		[DataMember] public int validation_id;
	}

	[DataContract]
	public class Time_Zones : GenericObject
	{
		[DataMember] public string name;
	}

	[DataContract]
	public class Time_Spans : GenericObject
	{
		[DataMember] public long time_zone_id;
		[DataMember] public int start;
		[DataMember] public int end;
		[DataMember] public int sun;
		[DataMember] public int mon;
		[DataMember] public int tue;
		[DataMember] public int wed;
		[DataMember] public int thu;
		[DataMember] public int fri;
		[DataMember] public int sat;
		[DataMember] public int hol1;
		[DataMember] public int hol2;
		[DataMember] public int hol3;
	}

	[DataContract]
	public class Areas : GenericObject
	{
		[DataMember] public string name;
	}

	[DataContract]
	public class Portals : GenericObject
	{
		[DataMember] public string name;
		[DataMember] public long area_from_id;
		[DataMember] public long area_to_id;
	}

	[DataContract]
	public class Portal_Actions : GenericItem
	{
		[DataMember] public long portal_id;
		[DataMember] public long action_id;
	}

	[DataContract]
	public class Log_Types : GenericObject
	{
		[DataMember] public string name;
	}

	/// <summary>Device record of the devices a device knows (itself and its server).</summary>
	[DataContract]
	public class Devices : GenericObject
	{
		[DataMember] public string name;
		[DataMember(Name = "ip")] public string IP;
		[DataMember(Name = "public_key")] public string PublicKey;
	}

	[DataContract]
	public class Access_Logs : GenericObject
	{
		[DataMember] public long time;
		[DataMember(Name = "event")] public int Event;
		[DataMember] public long identifier_id;
		[DataMember] public long user_id;
		[DataMember] public long portal_id;
		[DataMember] public long card_value;
		[DataMember] public long log_type_id;

		public int EventType => Event;
		/// <summary>Device time (seconds since 1970 in the device's local clock).</summary>
		public DateTime Date => new DateTime(1970, 1, 1).AddSeconds(time);
	}

	[DataContract]
	public class Access_Log_Access_Rules : GenericItem
	{
		[DataMember] public long access_log_id;
		[DataMember] public long access_rule_id;
	}

	[DataContract]
	public class Alarm_Logs : GenericObject
	{
		[DataMember] public long time;
		[DataMember(Name = "event")] public int Event;
		[DataMember] public int cause;
		[DataMember] public long user_id;
		[DataMember(Name = "access_log_id")] public long idLog;

		public DateTime Date => new DateTime(1970, 1, 1).AddSeconds(time);
	}

	/// <summary>Alarm part of a device configuration.</summary>
	[DataContract]
	public class Alarm
	{
		[DataMember(EmitDefaultValue = false)] public string siren_relay;
		[DataMember(EmitDefaultValue = false)] public string panic_card_enabled;
	}

	#region where
	[DataContract]
	public class WhereFields
	{
		[DataMember(Name = "in", EmitDefaultValue = false)] public long[] In;
	}

	[DataContract]
	public class WhereCard
	{
		[DataMember(EmitDefaultValue = false)] public WhereFields value;
		[DataMember(EmitDefaultValue = false)] public WhereFields user_id;
	}

	[DataContract]
	public class WhereTemplate
	{
		[DataMember(EmitDefaultValue = false)] public WhereFields user_id;
	}

	[DataContract]
	public class WhereCondicionalCard
	{
		[DataMember(EmitDefaultValue = false)] public WhereCard cards;
	}

	[DataContract]
	public class WhereCondicionalTemplate
	{
		[DataMember(EmitDefaultValue = false)] public WhereTemplate templates;
	}

	/// <summary>Empty condition: every object.</summary>
	[DataContract]
	public class WhereObjects
	{
	}
	#endregion

	#region images
	public class UserImage
	{
		public long user_id;
		public Bitmap photo;
	}

	[DataContract]
	public class FaceImages
	{
		[DataMember] public long user_id;
		[DataMember] public long timestamp;
		[DataMember] public string image;
	}

	[DataContract]
	public class FaceImagesList
	{
		[DataMember] public User_Images_For_List[] user_images;
	}

	[DataContract]
	public class User_Images_For_List
	{
		[DataMember] public long id;
		[DataMember] public long timestamp;
		[DataMember(EmitDefaultValue = false)] public string image;
		[DataMember(EmitDefaultValue = false)] public User_Images_Error error;
	}

	[DataContract]
	public class User_Images_Error
	{
		[DataMember] public int code;
		[DataMember] public string message;
	}
	#endregion

	public class TemplateResult
	{
		public string template;
	}

	/// <summary>Roles of a user on the device (0 = plain user, 1 = administrator).</summary>
	public enum RoleTypes
	{
		None = 0,
		RoleNormal = 0,
		RoleAdmin = 1,
		admin = 1,
		Register = 1
	}

	/// <summary>Values of Templates.finger_type.</summary>
	public static class FingerType
	{
		public const int Face = 0;
	}

	public enum AlarmCauses
	{
		ExitButton = 6,
		Blacklist = 10
	}

	public static class FotoStatus
	{
		public const int atualizaFoto = 0;
	}

	public enum SyncStep
	{
		STEP_ALLOC = 10
	}

	/// <summary>Translation keys of the device directions.</summary>
	public static class LocalizationNames
	{
		public const string In = "In";
		public const string Out = "Out";
		public const string GiveUp = "GiveUp";
	}
}

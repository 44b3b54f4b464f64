// Stand-in for the BrileDex.iDAccess device SDK: device-to-server notification and online-identification contracts.
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace BrileDex.iDAccess
{
	/// <summary>Pushes of the devices to &lt;server&gt;/api/notification/...</summary>
	[ServiceContract]
	public interface INotification
	{
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "dao", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyDAO(NotificationItem item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "operation_mode", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyOperationMode(NotificationOperationMode item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "template", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		StatusResult NotifyTemplate(NotificationTemplate item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "catra", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyCatra(NotificationCatraEvents item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "card", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		StatusResult NotifyCard(NotificationCard item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "face", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		StatusResult NotifyFace(NotificationFace item);
	}

	/// <summary>Callbacks of devices in online mode: identification requests and pushes.</summary>
	[ServiceContract]
	public interface IServerUser
	{
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "set_operator", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void SetOperator(NotificationOperator op);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "buttonhole", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyButtonhole(NotificationButtonHole log);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "user_image?session={session}&device_id={device_id}&identifier_id={identifier_id}&width={width}&height={height}&portal_id={portal_id}&variance={variance}", ResponseFormat = WebMessageFormat.Json)]
		IdentifyResult UserImage(string session, string device_id, string identifier_id, string width, string height, string portal_id, Stream stream, string variance);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "user_card?session={session}", ResponseFormat = WebMessageFormat.Json)]
		IdentifyResult UserCard(string session, Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "user_code_password?session={session}", ResponseFormat = WebMessageFormat.Json)]
		IdentifyResult UserCodePassword(string session, Stream stream);

		[OperationContract]
		[WebInvoke(Method = "GET", UriTemplate = "get_image?session={session}&user_id={user_id}")]
		Stream GetImage(string session, string user_id);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "catra", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyCatra(NotificationCatraEvents item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "template_create", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		StatusResult TemplateCreate(NotificationTemplate item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "card_create", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void CardCreate(NotificationCard item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "is_alive?session={session}&device_id={device_id}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		DeviceIsAliveResult IsAlive(string session, string device_id, IsAliveResult item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "dao", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyDAO(NotificationItem item);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "operation_mode", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		void NotifyOperationMode(NotificationOperationMode item);
	}

	/// <summary>Online callbacks plus the identification made by the device itself.</summary>
	[ServiceContract]
	public interface IServerUserAndUserLocal : IServerUser
	{
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "user_identified?session={session}", ResponseFormat = WebMessageFormat.Json)]
		IdentifyResult UserIdentified(string session, Stream stream);
	}

	#region notifications
	[DataContract]
	public class NotificationItem
	{
		[DataMember] public long device_id;
		[DataMember] public NotificationObjectChange[] object_changes;
	}

	[DataContract]
	public class NotificationObjectChange
	{
		[DataMember(Name = "object")] public string @object;
		[DataMember] public string type;
		[DataMember] public NotificationValuesObject values;
	}

	[DataContract]
	public class NotificationValuesObject
	{
		[DataMember] public string id;
		[DataMember(Name = "event")] public string @event;
		[DataMember] public string portal_id;
	}

	[DataContract]
	public class NotificationOperationMode
	{
		[DataMember] public long device_id;
		[DataMember] public NotificationOperationModeValues operation_mode;
	}

	[DataContract]
	public class NotificationOperationModeValues
	{
		[DataMember] public int mode;
		[DataMember] public string mode_name;
		[DataMember] public string exception_mode;
		[DataMember] public long time;
		[DataMember] public long last_offline;
	}

	[DataContract]
	public class NotificationCatraEvents
	{
		[DataMember] public long device_id;
		[DataMember(Name = "event")] public NotificationCatraEvent Event;
	}

	[DataContract]
	public class NotificationCatraEvent
	{
		[DataMember] public string name;
	}

	[DataContract]
	public class NotificationTemplate
	{
		[DataMember] public long device_id;
		[DataMember(EmitDefaultValue = false)] public string template;
		[DataMember(EmitDefaultValue = false)] public NotificationFingerprint[] fingerprints;
	}

	[DataContract]
	public class NotificationFingerprint
	{
		[DataMember] public string image;
		[DataMember] public int width;
		[DataMember] public int height;
	}

	[DataContract]
	public class NotificationCard
	{
		[DataMember] public long device_id;
		[DataMember] public long card_value;
		[DataMember(EmitDefaultValue = false)] public string value;
	}

	[DataContract]
	public class NotificationFace
	{
		[DataMember] public long device_id;
		[DataMember] public string user_image;
	}

	[DataContract]
	public class NotificationButtonHole
	{
		[DataMember] public long device_id;
		[DataMember] public Access_Logs rex_log;
	}

	[DataContract]
	public class NotificationOperator
	{
		[DataMember] public long? operatorId;
		[DataMember] public string operatorName;
	}
	#endregion

	#region online identification
	/// <summary>State a device reports while online.</summary>
	[DataContract]
	public class IsAliveResult
	{
	}

	[DataContract]
	public class BiometricImage
	{
		[DataMember(Name = "event")] public EventTypes Event;
		[DataMember] public string message;
		[DataMember] public string next_event;
	}

	/// <summary>Answer to a device's identification request.</summary>
	[DataContract]
	public class IdentifyResult
	{
		[DataMember] public BiometricImage result;

		public IdentifyResult(BiometricImage result)
		{
			this.result = result;
		}
	}
	#endregion
}

// Stand-in for the BrileDex.iDAccess device SDK: in-memory device, one per host:port, keeping what it is sent.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrileDex.iDAccess
{
	public class Device
	{
		/// <summary>Working mode of the server towards the devices.</summary>
		public enum OnlineMode
		{
			Offline = 0,
			Online = 1,
			ONLINE = 1,
			Enterprise = 2,
			Contingency = 3,
			OnlineForceBlockLocalHost = 4,
			ContingencyForceBlockLocalHost = 5,
			SlaveWithoutFingerprint = 6,
			iDSecureFacial = 7,
			Cluster = 8,
			Master = 9,
			LOCAL = 10,
			BEFORE_DECISION = 11,
			_IP = 12
		}

		/// <summary>What one device (host:port) holds: its identity, tables, configuration, images and state.</summary>
		class HostState
		{
			public string Serial, Version, Login, Password, Logo;
			public DeviceModels Model;
			public readonly Dictionary<string, List<JObject>> Tables = new Dictionary<string, List<JObject>>();
			public readonly Dictionary<string, long> LastIds = new Dictionary<string, long>();
			public readonly Dictionary<long, UserImageInfo> ImageTimes = new Dictionary<long, UserImageInfo>();
			public readonly Dictionary<long, string> Images = new Dictionary<long, string>();
			public JObject Config = new JObject();
			public long ClockOffset;
			public string OperationMode = "normal";
			public int Reboots;
			public bool Syncing;
			public readonly List<JObject> Commands = new List<JObject>();
		}

		static readonly Dictionary<string, HostState> hosts = new Dictionary<string, HostState>(StringComparer.OrdinalIgnoreCase);
		static readonly JsonSerializer noDefaults = JsonSerializer.Create(new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
		static readonly JsonSerializer noNulls = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

		HostState state;
		string host, password;
		bool ssl;

		public string Login { get; private set; }
		public int Port { get; private set; }
		public object Tag { get; private set; }
		public int TimeOut { get; set; }
		public string Session { get; private set; }
		public Exception LastError { get; private set; }
		public string URL { get { return (ssl ? "https://" : "http://") + host + ":" + Port; } }

		/// <summary>
		/// No connection is made here. Every Device built for the same host and port, compared
		/// without regard to case, shares one in-memory state. Serial, version and model come from
		/// the tag object instead of being asked of a device.
		/// </summary>
		public Device(string host, string login, string password, bool ssl, int port, object tag = null, int timeOut = 0)
		{
			if (host != null && host.Contains("://"))
				host = new Uri(host).Host;
			this.host = host;
			this.password = password;
			this.ssl = ssl;
			Login = login;
			Port = port;
			Tag = tag;
			TimeOut = timeOut;
			lock (hosts)
			{
				if (!hosts.TryGetValue(Key(host, port), out state))
					hosts[Key(host, port)] = state = new HostState();
			}
			lock (state)
			{
				// o dispositivo se identifica pelo cadastro recebido (serial, versão, modelo)
				if (state.Serial == null && tag != null)
				{
					state.Serial = Member(tag, "serial") as string;
					state.Version = (Member(tag, "versao") ?? Member(tag, "version")) as string;
					var model = Member(tag, "Modelo") ?? Member(tag, "model");
					if (model != null)
						state.Model = (DeviceModels)Convert.ToInt32(model);
				}
			}
		}

		static string Key(string host, int port)
		{
			return (host ?? "").Trim().ToLower() + ":" + port;
		}

		static object Member(object obj, string name)
		{
			var t = obj.GetType();
			var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (p != null && p.GetIndexParameters().Length == 0)
				return p.GetValue(obj, null);
			var f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
			return f == null ? null : f.GetValue(obj);
		}

		#region sessão

		/// <summary>
		/// Nothing is sent over the network. Until SetLogin has stored credentials for this
		/// address, any login is accepted. The session is a local GUID.
		/// </summary>
		public void Connect()
		{
			lock (state)
			{
				if (state.Login != null && (state.Login != Login || state.Password != password))
					throw new Exception("Login inválido em " + URL);
			}
			Session = Guid.NewGuid().ToString("N");
		}

		public void Disconnect()
		{
			Session = null;
		}

		void Ensure()
		{
			if (Session == null)
				Connect();
		}

		public Exception Try(Action action)
		{
			try
			{
				action();
				return null;
			}
			catch (Exception ex)
			{
				LastError = ex;
				return ex;
			}
		}

		public bool SetLogin(string login, string password)
		{
			Ensure();
			lock (state)
			{
				state.Login = login;
				state.Password = password;
			}
			Login = login;
			this.password = password;
			return true;
		}

		/// <summary>
		/// No device setting changes. The shared state is moved to the new host:port key, so later
		/// Devices built for the old address start empty. The values are also kept in the network
		/// section of the configuration.
		/// </summary>
		public bool SetNetwork(string host, int port, bool ssl, string netmask, string gateway)
		{
			Ensure();
			lock (hosts)
			{
				hosts.Remove(Key(this.host, Port));
				hosts[Key(host, port)] = state;
			}
			lock (state)
				Merge(new JObject { ["network"] = JObject.FromObject(new { ip = host, port, ssl, netmask, gateway }, noNulls) });
			this.host = host;
			this.ssl = ssl;
			Port = port;
			return true;
		}

		#endregion

		#region objetos

		static string Table<T>()
		{
			return typeof(T).Name.ToLower();
		}

		static bool HasId(Type t)
		{
			return t.GetField("id") != null || t.GetProperty("id") != null;
		}

		List<JObject> Rows(string table)
		{
			List<JObject> rows;
			if (!state.Tables.TryGetValue(table, out rows))
				state.Tables[table] = rows = new List<JObject>();
			return rows;
		}

		/// <summary>
		/// Ids are given out by the stub, not by a device. A row without an id gets the larger of
		/// the last id used and the highest stored id, plus 1. With stored ids 1, 2 and 5 and a
		/// last id of 7, the new row gets 8. Tables whose type has no id field skip exact
		/// duplicates.
		/// </summary>
		long Insert(string table, JObject obj, bool hasId)
		{
			var rows = Rows(table);
			if (!hasId)
			{
				if (!rows.Any(r => JToken.DeepEquals(r, obj)))
					rows.Add(obj);
				return 1;
			}
			long id = obj["id"] == null ? 0 : obj.Value<long>("id");
			long last;
			state.LastIds.TryGetValue(table, out last);
			if (id == 0)
			{
				id = Math.Max(last, rows.Count == 0 ? 0 : rows.Max(r => r.Value<long?>("id") ?? 0)) + 1;
				obj["id"] = id;
			}
			else if (rows.Any(r => r.Value<long?>("id") == id))
				throw new Exception("Já existe " + table + " com id " + id);
			state.LastIds[table] = Math.Max(last, id);
			rows.Add(obj);
			return id;
		}

		int Remove(string table, JObject where)
		{
			return Rows(table).RemoveAll(r => Match(r, where));
		}

		T[] Load<T>(JObject where)
		{
			return Rows(Table<T>()).Where(r => Match(r, where)).Select(r => r.ToObject<T>()).ToArray();
		}

		static JObject IdWhere(long id)
		{
			return new JObject { ["id"] = id };
		}

		public T[] List<T>()
		{
			Ensure();
			lock (state)
				return Load<T>(null);
		}

		public long Add<T>(T obj)
		{
			Ensure();
			lock (state)
				return Insert(Table<T>(), JObject.FromObject(obj), HasId(typeof(T)));
		}

		/// <summary>Adds the objects one by one (block size and batch flag only shape the transport of a real device).</summary>
		public long[] AddRange<T>(IEnumerable<T> items, int blockSize = 0, bool addInBathComand = true)
		{
			return items.Select(x => Add(x)).ToArray();
		}

		public int AddTryRange<T>(IEnumerable<T> items, int blockSize = 0)
		{
			return items.Count(x => Try(() => Add(x)) == null);
		}

		/// <summary>Adds the item when the device does not have it yet.</summary>
		public bool Set<T>(T item)
		{
			Ensure();
			var jo = JObject.FromObject(item);
			lock (state)
			{
				if (HasId(typeof(T)) && Load<T>(IdWhere(jo.Value<long?>("id") ?? 0)).Length > 0)
					return false;
				Insert(Table<T>(), jo, HasId(typeof(T)));
				return true;
			}
		}

		/// <summary>Keeps the object the device has under this id; sends it when there is none.</summary>
		public bool LoadOrSet<T>(long id, T obj)
		{
			Ensure();
			lock (state)
			{
				if (Load<T>(IdWhere(id)).Length > 0)
					return false;
				var jo = JObject.FromObject(obj);
				jo["id"] = id;
				Insert(Table<T>(), jo, true);
				return true;
			}
		}

		public bool Modify<T>(long id, T obj)
		{
			return ModifyWhere(new JObject { [Table<T>()] = IdWhere(id) }, obj) > 0;
		}

		public int ModifyWhere<T, W>(W where, T values)
		{
			Ensure();
			var w = JObject.FromObject(where, noNulls)[Table<T>()] as JObject;
			var v = JObject.FromObject(values);
			lock (state)
			{
				var rows = Rows(Table<T>()).Where(r => Match(r, w)).ToList();
				foreach (var r in rows)
					foreach (var p in v.Properties())
						if (p.Name != "id")
							r[p.Name] = p.Value.DeepClone();
				return rows.Count;
			}
		}

		public bool Destroy<T>(long id)
		{
			Ensure();
			lock (state)
				return Remove(Table<T>(), IdWhere(id)) > 0;
		}

		/// <summary>Destroys the objects equal to the example in every field it has set.</summary>
		public bool Destroy<T>(T example)
		{
			Ensure();
			var where = JObject.FromObject(example, noDefaults);
			if (!where.HasValues)
				return false;
			lock (state)
				return Remove(Table<T>(), where) > 0;
		}

		public int DestroyRange<T>(IEnumerable<long> ids)
		{
			Ensure();
			var set = new HashSet<long>(ids);
			lock (state)
				return Rows(Table<T>()).RemoveAll(r => set.Contains(r.Value<long?>("id") ?? 0));
		}

		public int DestroyWhere<T, W>(W where)
		{
			Ensure();
			var w = JObject.FromObject(where, noNulls)[Table<T>()] as JObject;
			lock (state)
				return Remove(Table<T>(), w);
		}

		public int TryDestroyAll<T>(bool throwError = false)
		{
			try
			{
				Ensure();
				lock (state)
					return Remove(Table<T>(), null);
			}
			catch (Exception ex)
			{
				LastError = ex;
				if (throwError)
					throw;
				return -1;
			}
		}

		/// <summary>Device object of a program table (its ConvertDevice()).</summary>
		static T ToDevice<T>(IConvertDevice<T> obj)
		{
			var m = obj.GetType().GetMethod("ConvertDevice", Type.EmptyTypes);
			if (m == null || !typeof(T).IsAssignableFrom(m.ReturnType))
				throw new NotSupportedException(obj.GetType().Name + " não tem ConvertDevice()");
			return (T)m.Invoke(obj, null);
		}

		public long ConvertAdd<T>(IConvertDevice<T> obj)
		{
			return Add(ToDevice(obj));
		}

		public bool ConvertModify<T>(long id, IConvertDevice<T> obj)
		{
			return Modify(id, ToDevice(obj));
		}

		public long[] ConvertAddRange<T>(IEnumerable<IConvertDevice<T>> items, bool addInBathComand = false)
		{
			return AddRange(items.Select(ToDevice).ToList());
		}

		public string SetRole(long userId, RoleTypes role)
		{
			Ensure();
			lock (state)
			{
				Remove("user_roles", new JObject { ["user_id"] = userId });
				if ((int)role != 0)
					Insert("user_roles", new JObject { ["user_id"] = userId, ["role"] = (int)role }, false);
			}
			return "ROLE " + (int)role;
		}

		public void SyncInit()
		{
			Ensure();
			lock (state)
				state.Syncing = true;
		}

		public void SyncEnd()
		{
			Ensure();
			lock (state)
				state.Syncing = false;
		}

		/// <summary>Runs a device command: load_objects, destroy_objects (body: object + where) and user_list_images.</summary>
		public T Command<T>(string command, object body, string query = null)
		{
			Ensure();
			var s = body as string;
			var req = body == null || (s != null && s.Trim() == "") ? new JObject() : s != null ? JObject.Parse(s) : JObject.FromObject(body, noNulls);
			var table = (string)req["object"];
			var where = req["where"]?[table ?? ""] as JObject;
			var res = new JObject();
			lock (state)
			{
				switch (command)
				{
					case "load_objects":
						IEnumerable<JObject> rows = Rows(table).Where(r => Match(r, where));
						var limit = req.Value<int?>("limit") ?? 0;
						if (limit > 0)
							rows = rows.Take(limit);
						var fields = req["fields"]?.Values<string>().ToList();
						if (fields != null && fields.Count > 0)
							rows = rows.Select(r => new JObject(r.Properties().Where(p => fields.Contains(p.Name))));
						res[table] = new JArray(rows.Select(r => r.DeepClone()));
						break;
					case "destroy_objects":
						res["changes"] = Remove(table, where);
						break;
					case "user_list_images":
						if ((query ?? "").Contains("get_timestamp=1"))
							res["image_info"] = JArray.FromObject(state.ImageTimes.Values);
						else
							res["user_ids"] = JArray.FromObject(state.Images.Keys);
						break;
					// These commands are only recorded in state.Commands together with their body.
					// Nothing is enrolled, run, shown on screen or flashed, as a real device would
					// do. Any command not listed in this switch throws.
					case "remote_enroll":
					case "cancel_remote_enroll":
					case "execute_actions":
					case "message_to_screen":
					case "update_firmware":
						// comandos sem dados de resposta: o equipamento guarda o que recebeu
						state.Commands.Add(new JObject { ["command"] = command, ["body"] = req });
						break;
					default:
						throw new NotSupportedException("Comando não suportado: " + command);
				}
			}
			return res.ToObject<T>();
		}

		#endregion

		#region condições

		static bool Match(JObject row, JObject where)
		{
			if (where == null)
				return true;
			foreach (var cond in where.Properties())
			{
				var value = row[cond.Name];
				var ops = cond.Value as JObject;
				if (ops == null)
				{
					if (Compare(value, cond.Value) != 0)
						return false;
					continue;
				}
				foreach (var op in ops.Properties())
				{
					var c = op.Name.ToLower() == "in" ? 0 : Compare(value, op.Value);
					bool ok;
					switch (op.Name.ToLower())
					{
						case "in": ok = op.Value is JArray list && list.Any(x => Compare(value, x) == 0); break;
						case "=": case "==": ok = c == 0; break;
						case "!=": case "<>": ok = c != 0; break;
						case ">": ok = c > 0; break;
						case ">=": ok = c >= 0; break;
						case "<": ok = c < 0; break;
						case "<=": ok = c <= 0; break;
						default: throw new NotSupportedException("Operador não suportado: " + op.Name);
					}
					if (!ok)
						return false;
				}
			}
			return true;
		}

		/// <summary>Compares a stored value with a condition value; a field the object lacks counts as 0/empty.</summary>
		static int Compare(JToken a, JToken b)
		{
			if (a == null || a.Type == JTokenType.Null)
				a = b != null && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float) ? new JValue(0) : JValue.CreateNull();
			if (b == null || b.Type == JTokenType.Null)
				return a.Type == JTokenType.Null ? 0 : 1;
			if ((a.Type == JTokenType.Integer || a.Type == JTokenType.Float || a.Type == JTokenType.Boolean) && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float || b.Type == JTokenType.Boolean))
				return a.Value<decimal>().CompareTo(b.Value<decimal>());
			return string.CompareOrdinal(a.ToString(), b.ToString());
		}

		#endregion

		#region imagens

		/// <summary>
		/// The device clock is the local clock plus the offset stored by SetSystemTime. A real
		/// device keeps its own clock.
		/// </summary>
		long Now()
		{
			return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds + state.ClockOffset;
		}

		void PutImage(long userId, string base64, long timestamp)
		{
			if (base64 == null)
			{
				state.Images.Remove(userId);
				state.ImageTimes.Remove(userId);
				timestamp = 0;
			}
			else
			{
				state.Images[userId] = base64;
				state.ImageTimes[userId] = new UserImageInfo { user_id = userId, timestamp = timestamp };
			}
			foreach (var u in Rows("users").Where(r => (r.Value<long?>("id") ?? 0) == userId))
				u["image_timestamp"] = timestamp;
		}

		static string ToBase64(Bitmap photo)
		{
			using (var ms = new MemoryStream())
			{
				photo.Save(ms, ImageFormat.Jpeg);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// The match and timestamp flags are ignored. The photo is stored as a JPEG in base64 and
		/// stamped with the device's current time, with no check of the face.
		/// </summary>
		public bool SetUserImage(long userId, Bitmap photo, bool match, bool timestamp)
		{
			Ensure();
			var base64 = photo == null ? null : ToBase64(photo);
			lock (state)
				PutImage(userId, base64, Now());
			return true;
		}

		public int SetUserImageList(UserImage[] images, bool match, bool timestamp)
		{
			foreach (var img in images)
				SetUserImage(img.user_id, img.photo, match, timestamp);
			return images.Length;
		}

		/// <summary>Keeps the face images; answers (user_id, 1) for each one kept and (user_id, 0) for an image that is not base64.</summary>
		public List<Tuple<long, int>> SendUserImageListFacial(List<FaceImages> images)
		{
			Ensure();
			var result = new List<Tuple<long, int>>();
			lock (state)
			{
				foreach (var img in images)
				{
					var ok = false;
					try
					{
						// The only check is that the image decodes as non-empty base64. No face
						// detection is run on it.
						ok = !string.IsNullOrEmpty(img.image) && Convert.FromBase64String(img.image).Length > 0;
					}
					catch (FormatException) { }
					if (ok)
						PutImage(img.user_id, img.image, img.timestamp);
					result.Add(Tuple.Create(img.user_id, ok ? 1 : 0));
				}
			}
			return result;
		}

		public long[] UserListImages()
		{
			Ensure();
			lock (state)
				return state.Images.Keys.ToArray();
		}

		public int DeleteUserImageListFacial(long[] userIds)
		{
			Ensure();
			lock (state)
			{
				var n = userIds.Count(id => state.Images.ContainsKey(id));
				foreach (var id in userIds)
					PutImage(id, null, 0);
				return n;
			}
		}

		public FaceImagesList GetUserImageFaceList(long[] userIds)
		{
			Ensure();
			var list = new JArray();
			lock (state)
			{
				foreach (var id in userIds)
				{
					string image;
					if (state.Images.TryGetValue(id, out image))
						list.Add(new JObject { ["id"] = id, ["timestamp"] = state.ImageTimes[id].timestamp, ["image"] = image });
					else
						list.Add(new JObject { ["id"] = id, ["timestamp"] = 0, ["error"] = new JObject { ["code"] = 404, ["message"] = "Usuário sem imagem" } });
				}
			}
			return new JObject { ["user_images"] = list }.ToObject<FaceImagesList>();
		}

		#endregion

		#region configuração e estado

		void Merge(JObject values)
		{
			state.Config.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
		}

		bool SetConfig(object section)
		{
			Ensure();
			lock (state)
				Merge(JObject.FromObject(section, noNulls));
			return true;
		}

		public StatusResult SetConfiguration(ConfigValues values)
		{
			SetConfig(values);
			return new StatusResult(200, "OK");
		}

		/// <summary>Answers the configuration values asked for, as they were set.</summary>
		public ConfigValues GetConfiguration(ConfigKeys keys)
		{
			Ensure();
			var res = new JObject();
			lock (state)
			{
				foreach (var section in JObject.FromObject(keys, noNulls).Properties())
				{
					var values = new JObject();
					foreach (var name in section.Value.Values<string>())
					{
						var v = state.Config[section.Name]?[name];
						if (v != null)
							values[name] = v.DeepClone();
					}
					res[section.Name] = values;
				}
			}
			return res.ToObject<ConfigValues>();
		}

		public bool ChangeDeviceLanguage(string language)
		{
			return SetConfig(new { general = new { language } });
		}

		public bool SetLeds(LedsColors leds)
		{
			return SetConfig(new { led_rgb = leds });
		}

		public bool SetNTPConfiguration(bool enabled, int timezone)
		{
			return SetConfig(new { ntp = new { enabled, timezone } });
		}

		public bool SetNTPServerConfiguration(string server1, string server2)
		{
			return SetConfig(new { ntp = new { server1, server2 } });
		}

		public bool SetFacialConfiguration(int? mask_detection_enabled, long? identification_distance, long? led_intensity, int? led_activation_threshold,
			long? same_face_detection_interval, bool? limit_identification_area, bool? strict_liveness, bool? vehicle_detection)
		{
			return SetConfig(new { face_module = new { mask_detection_enabled, identification_distance, led_intensity, led_activation_threshold,
				same_face_detection_interval, limit_identification_area, strict_liveness, vehicle_detection } });
		}

		public bool SetRTSPConfiguration(int? rtsp_camera, int? rtsp_port, int input_mode, string rtsp_username, string rtsp_password, string rtsp_codec,
			int? rtsp_video_width, int? rtsp_video_height, int? onvif_port)
		{
			return SetConfig(new { onvif = new { rtsp_camera, rtsp_port, input_mode, rtsp_username, rtsp_password, rtsp_codec, rtsp_video_width, rtsp_video_height, onvif_port } });
		}

		public bool SetLogoImage(Bitmap logo)
		{
			Ensure();
			var base64 = logo == null ? null : ToBase64(logo);
			lock (state)
				state.Logo = base64;
			return true;
		}

		public bool SetSystemTime(DateTime time)
		{
			Ensure();
			lock (state)
				state.ClockOffset = (long)(time - DateTime.Now).TotalSeconds;
			return true;
		}

		public InformationResult SystemInformation()
		{
			Ensure();
			lock (state)
				return new InformationResult { serial = state.Serial, version = state.Version, DeviceModelType = state.Model, time = Now() };
		}

		bool SetMode(string mode)
		{
			Ensure();
			lock (state)
				state.OperationMode = mode;
			return true;
		}

		public bool ActiveNormalMode() { return SetMode("normal"); }

		public bool ActiveLockDownMode() { return SetMode("lock_down"); }

		public bool ActiveEmergencyMode() { return SetMode("emergency"); }

		/// <summary>
		/// Nothing restarts. The reboot is only counted, and the session is dropped, so the next
		/// call logs in again through Ensure.
		/// </summary>
		public bool Reboot()
		{
			Ensure();
			lock (state)
				state.Reboots++;
			Session = null;
			return true;
		}

		#endregion

		#region modelos

		public static bool IsiDFace(DeviceModels model)
		{
			return model == DeviceModels.iDFace || model == DeviceModels.iDFaceMax || model == DeviceModels.iDFaceMax2W;
		}

		public static bool IsiDUHF(DeviceModels model)
		{
			return model == DeviceModels.iDUHF;
		}

		public static bool IsFlex(DeviceModels model)
		{
			return model == DeviceModels.iDFlex || model == DeviceModels.iDAccessNC || model == DeviceModels.iDAccessNI
				|| model == DeviceModels.iDFlexSECX || model == DeviceModels.iDFlexSECProx;
		}

		public static bool HasTwoRelays(DeviceModels model)
		{
			return IsFlex(model);
		}

		public static bool IsiDBlock(DeviceModels model)
		{
			switch (model)
			{
				case DeviceModels.iDBlock:
				case DeviceModels.iDBlockNet:
				case DeviceModels.iDBlockAcesso:
				case DeviceModels.iDFlexAndroid:
				case DeviceModels.iDFlexAndroidCam:
				case DeviceModels.iDFlexAndroidProx:
				case DeviceModels.iDFlexAndroidProxExt:
					return true;
				default:
					return false;
			}
		}

		/// <summary>Turnstiles: the iDBlock family, iDFaceMax (iDBlock with face modules) and TITANIUM.</summary>
		public static bool IsCatraca(DeviceModels model)
		{
			return IsiDBlock(model) || model == DeviceModels.iDFaceMax || model == DeviceModels.TITANIUM;
		}

		/// <summary>
		/// Only devices built in this process can be found, searched by the serial taken from their
		/// tag.
		/// </summary>
		static HostState BySerial(string serial)
		{
			lock (hosts)
				return string.IsNullOrEmpty(serial) ? null : hosts.Values.FirstOrDefault(h => h.Serial == serial);
		}

		/// <summary>Model of the device that has this serial.</summary>
		public static DeviceModels GetDeviceModel(string serial)
		{
			var h = BySerial(serial);
			if (h == null)
				throw new ArgumentException("Nenhum dispositivo com o serial " + serial);
			return h.Model;
		}

		/// <summary>Name of the model of the device that has this serial ("" when no device has it).</summary>
		public static string GetDeviceNameDescription(string serial)
		{
			var h = BySerial(serial);
			return h == null ? "" : h.Model.ToString();
		}

		/// <summary>Hash (SHA-256 of password + salt, hex) and a new random salt for a device user password.</summary>
		public static string GeneratePassword(string password, out string salt)
		{
			var bytes = new byte[16];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			salt = BitConverter.ToString(bytes).Replace("-", "").ToLower();
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt))).Replace("-", "").ToLower();
		}

		#endregion
	}
}

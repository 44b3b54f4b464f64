/*
 * Wraps one networked access-control device behind the GenericHardware contract, turning database
 * records into calls on the BrileDex.iDAccess.Device client created in the constructor. Connect
 * opens a session only when none exists, and Info caches the device's system information so
 * Serial, Model and Version share one query. SendUser decides per user whether to remove, update
 * or reinsert the record, then rebuilds the user's cards, templates, groups and role and returns a
 * status text. SendAllUser feeds each permitted row of a dataset through it as a forced insert.
 * Configure checks the reported model and serial against the stored record before pushing
 * configuration, time, logo, LED, facial and NTP settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrileDex.iDAccess;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0618

namespace BrileDex.Core.Hardware
{
	public class GenericACFW : GenericHardware
	{
		/// <summary>
		/// Device client built from the stored host, credentials, SSL flag and port; every device
		/// call in this class goes through it.
		/// </summary>
		protected BrileDex.iDAccess.Device hardware = null;
		/// <summary>
		/// Filled on the first read of Info and not reset anywhere in this class, so a later
		/// firmware change is not seen by this instance.
		/// </summary>
		protected InformationResult info = null;
		/// <summary>
		/// Static, so one monitor configuration is shared by every instance; GetConfig copies it
		/// into each configuration it builds.
		/// </summary>
		public static ConfigMonitor MonitorParameters = null;

		public GenericACFW(BrileDex.iDSecure.db.Devices dbDevice) : base(dbDevice)
		{
			hardware = new BrileDex.iDAccess.Device(dbDevice.host, dbDevice.user, dbDevice.password, dbDevice.ssl, dbDevice.port, dbDevice);
		}

		/// <summary>
		/// Logs out only when a session is open, so disposing an unconnected instance does nothing.
		/// </summary>
		public override void Dispose()
		{
			if (hardware != null && hardware.Session != null)
			{
				hardware.Disconnect();
				Logger.AddLogDetail("Logout " + Device.name);
				LogFile.Info("Logout " + Device.name);
			}
		}

		/// <summary>
		/// Queries the device only on the first read; later reads return the cached object.
		/// </summary>
		private InformationResult Info
		{
			get
			{
				if (hardware.Session != null)
					Connect();
				if (info == null)
				{
					info = hardware.SystemInformation();
				}
				return info;
			}
		}

		public override string Serial
		{
			get { return Info.serial; }
		}

		public override DeviceModels Model
		{
			get { return Info.DeviceModelType; }
		}

		public override object Instance
		{
			get { return this.hardware; }
		}

		public override string Version
		{
			get { return Info.version; }
		}

		/// <summary>
		/// A positive timeout replaces the client's TimeOut before connecting, while zero or less
		/// keeps the current value. A new session is opened only when none exists, so repeated
		/// calls do not reconnect.
		/// </summary>
		protected override void Connect(int timeout = 0)
		{
			if (timeout > 0)
				hardware.TimeOut = timeout;
			if (hardware.Session == null)
				hardware.Connect();
		}

		/// <summary>
		/// Offline mode identifies locally with no server. Online mode identifies locally but still
		/// uses the server, with contingency on. Any other mode leaves identification to the server
		/// and takes contingency from Config.Contingency. As a side effect it refreshes the static
		/// Devices.hasContingency flag from a count of users marked for contingency.
		/// </summary>
		protected virtual ConfigValues GetConfig()
		{
			var cfg = new ConfigValues(true, true);
			cfg.general.beep_enabled = Device.beep ? "1" : "0";
			BrileDex.iDSecure.db.Devices.hasContingency = Util.GetInt(DAL.ExecuteScalar("SELECT COUNT(1) FROM Users WHERE Contingency=1"), 0) > 0;
			cfg.monitor = MonitorParameters;
			if (Config.Mode == BrileDex.iDAccess.Device.OnlineMode.Offline)
			{
				cfg.general.Online = false;
				cfg.general.LocalIdentification = true;
				cfg.online_client.ExtractTemplate = true;
				cfg.online_client.Contingency = false;
			}
			else if (Config.Mode == BrileDex.iDAccess.Device.OnlineMode.Online)
			{
				cfg.general.Online = true;
				cfg.general.LocalIdentification = true;
				cfg.online_client.MaxRequest = Config.MaxRequestAttempts;
				// Server id -1 matches the server entry that Configure registers on the device
				// with id -1.
				cfg.online_client.ServerId = -1;
				cfg.online_client.ExtractTemplate = true;
				cfg.online_client.Contingency = true;
			}
			else
			{
				cfg.general.Online = true;
				cfg.general.LocalIdentification = false;
				cfg.online_client.MaxRequest = Config.MaxRequestAttempts;
				cfg.online_client.ServerId = -1;
				cfg.online_client.ExtractTemplate = false;
				cfg.online_client.Contingency = Config.Contingency;
			}

			return cfg;
		}

		/// <summary>
		/// Reports success without contacting the device; SendUser handles removal when given
		/// PendingDelete.
		/// </summary>
		public override bool DeleteUser(int pis)
		{
			return true;
		}

		/// <summary>
		/// Returns true for PendingDelete and for every loaded user that is removed or skipped,
		/// whatever the device answered. Returns false when the user cannot be loaded, or when the
		/// write or a follow-up upload reports an error. info receives a short status text for the
		/// sync log.
		/// </summary>
		public override bool SendUser(BrileDex.iDSecure.db.Users user, long id, SyncStatus st, long? pis, out string info)
		{
			LogFile.Info("senduserbegin|" + id.ToString());
			var a = false;
			try
			{
				var dev = hardware;
				// Returns true even when Destroy fails; the failure only shows in info.
				if (st == SyncStatus.PendingDelete)
				{
					Logger.AddLog("Delete user " + id.ToString() + " from device");
					a = dev.Destroy<BrileDex.iDAccess.Users>(id);
					info = a ? "DELETE" : (dev.LastError == null ? "DELETE" : dev.LastError.Message);
					LogFile.Info(info);
					LogFile.Info("senduserend1");
					return true;
				}

				// A user that cannot be loaded is reported as "DELETE" and the method returns
				// false without touching the device.
				if (DAL.Load(id, user, true))
				{
					if (user.inativo)
					{
						info = "INATIVO ";
						if (!dev.Destroy<BrileDex.iDAccess.Users>(id))
							info += " Não existe";
						LogFile.Info("senduserend2");
						return true;
					}

					// Users that expired within the last five days are removed from the device,
					// while older expirations are only noted. For example, a limit 3 days ago
					// triggers Destroy and one 10 days ago does not.
					if (user.dateLimit != null && user.dateLimit < DateTime.Now)
					{
						info = "EXPIRADO EM " + user.Validade + " ";
						if (user.dateLimit > DateTime.Now.AddDays(-5))
						{
							if (!dev.Destroy<BrileDex.iDAccess.Users>(id))
								info += " Não existe";
						}
						else
							info += " Expirado há mais de 5 dias";
						LogFile.Info("senduserend3");
						return true;
					}

					if (user.dateStartLimit != null && user.dateStartLimit > DateTime.Now)
					{
						info = "SOMENTE SERÁ ATIVADO EM " + user.dateStartLimit.Value.ToString("dd/MM/yyyy");
						if (!dev.Destroy<BrileDex.iDAccess.Users>(id))
							info += " Não existe";
						LogFile.Info("senduserend4");
						return true;
					}

					// In Enterprise mode only contingency users are kept on the device.
					if (Config.Mode == BrileDex.iDAccess.Device.OnlineMode.Enterprise && !user.contingency)
					{
						info = "EXCLUIDO (usuário sem contingência)";
						dev.Destroy<BrileDex.iDAccess.Users>(id);
						LogFile.Info("senduserend5");
						return true;
					};

					if (st == SyncStatus.PendingUpdate)
						a = dev.ConvertModify<BrileDex.iDAccess.Users>(id, user);
					else if (st == SyncStatus.PendingInsert)
						a = dev.ConvertAdd<BrileDex.iDAccess.Users>(user) > 0;
					else if (st == SyncStatus.PendingForceInsert)
					{
						// The Destroy result is overwritten, so success depends only on the add.
						a = dev.Destroy<BrileDex.iDAccess.Users>(id);
						a = dev.ConvertAdd<BrileDex.iDAccess.Users>(user) > 0;
					}

					if (a)
					{
						info = user.name;

						// Old card, group, rule and template links are removed before re-adding so
						// the new lists do not stack on old ones. Cards are also removed by
						// number, which frees a card number held by any user.
						for (int i = 0; i < user.cards.Length; i++)
							dev.Destroy(new BrileDex.iDAccess.Cards {value = user.cards[i].NumberToDevice});
						dev.Destroy(new BrileDex.iDAccess.User_Groups {user_id = id});
						dev.Destroy(new BrileDex.iDAccess.User_Access_Rules {user_id = id});
						dev.Destroy(new BrileDex.iDAccess.Cards {user_id = id});
						dev.Destroy(new BrileDex.iDAccess.Templates {user_id = id});

						var qtd = 0;

						if (st == SyncStatus.PendingForceInsert)
						{
							foreach (var c in user.cards)
								dev.Destroy<BrileDex.iDAccess.Cards>(c.id.Value);
							foreach (var t in user.templatesList)
								dev.Destroy<BrileDex.iDAccess.Templates>(t.id.Value);
							foreach (var t in user.templatesPanicList)
								dev.Destroy<BrileDex.iDAccess.Templates>(t.id.Value);
						}

						var txt = "";
						// dev.Try returns the exception instead of throwing, so a card failure is
						// logged and shown as "ERRO" in the status text while templates and groups
						// are still sent.
						var err = dev.Try(() => qtd = dev.ConvertAddRange(user.cards).Length);
						txt += " C " + (err == null ? qtd.ToString() : "ERRO");
						if (err != null)
						{
							if (err is cidException cids)
								LogFile.Error(cids, "cidException SendUser Cards = " + cids.jsonRequest);
							else
								LogFile.Error(err);
						}

						err = dev.Try(() => qtd = dev.ConvertAddRange(user.templatesList).Length);
						txt += " T " + (err == null ? qtd.ToString() : "ERRO");
						if (err != null)
						{
							if (err is cidException cids)
								LogFile.Error(cids, "cidException SendUser Template = " + cids.jsonRequest);
							else
								LogFile.Error(err);
						}

						if (user.templatesPanicList.Length > 0)
						{
							err = dev.Try(() => qtd = dev.ConvertAddRange(user.templatesPanicList).Length);
							txt += "/" + (err == null ? qtd.ToString() : "ERRO");
							if (err != null)
							{
								if (err is cidException cids)
									LogFile.Error(cids, "cidException SendUser TemplatePanic = " + cids.jsonRequest);
								else
									LogFile.Error(err);
							}
						}

						// Valida se é blacklist primeiro
						if (user.blackList)
							txt += " G BLACKLIST UG 0";
						else
						{
							var gok = 0;
							var gnot = 0;
							// Each group is sent on its own, so one failing group is counted in
							// GNOK without stopping the rest.
							foreach (var item in user.groupsList)
							{
								var g = new BrileDex.iDSecure.db.Groups[] { item };
								if (dev.Try(() => dev.ConvertAddRange(g)) == null)
									gok += 1;
								else
									gnot += 1;
							}

							txt += " GOK " + gok.ToString() + " GNOK " + gnot.ToString();
							txt += " UG " + (dev.Try(() => qtd = dev.ConvertAddRange(user.userGroupsList).Length) == null ? qtd.ToString() : "ERRO");
							// An admin with no password, template or card is not given the
							// register role, and the text flags it instead.
							if (user.admin && string.IsNullOrEmpty(user.password) && user.templatesList.Length == 0 && user.cards.Length == 0)
								txt += " ADMIN SEM IDENTIFICAÇÃO!";
							else
								txt += " " + dev.SetRole(id, user.admin ? RoleTypes.Register : RoleTypes.None);

							txt += user.SyncItem(dev);
						}

						// Any "ERRO" token in txt, including the client's last error appended
						// here, makes the method return false. For example, " C 2 T ERRO" ends
						// with false.
						txt += dev.LastError == null ? "" : " ERRO: " + dev.LastError.Message;
						info += txt;
						a = !txt.Contains("ERRO");

						// The photo upload runs after the success flag is set, and its result is
						// not checked.
						using (var photo = user.FotoImage)
							dev.SetUserImage(id, photo, true, true);
					}
					else if (dev.LastError != null)
						info = dev.LastError.Message;
					else
						info = "ERRO";
				}
				else
					info = "DELETE";
				LogFile.Info("senduserend6");
				return a;
			}
			catch (cidException e)
			{
				LogFile.Error(e, "CidException. Error send User. JSON result=" + e.jsonResult);
				// A 400 reply, matched in Portuguese or English, is parsed as JSON and its "error"
				// field becomes info; other errors pass their message. The return is whatever a
				// held when the exception was thrown.
				if (e.Message.Contains("(400) Solicitação Incorreta") || e.Message.Contains("(400) Bad Request"))
				{
					var joResult = (JObject) JsonConvert.DeserializeObject(e.jsonResult);
					info = joResult["error"].Value<string>();
				}
				else
					info = e.Message;
				return a;
			}
			catch (Exception e)
			{
				LogFile.Error(e);
				info = e.Message;
				return a;
			}
		}

		/// <summary>
		/// Tables are related by user id: table 1 holds cards, table 2 templates, and the optional
		/// tables 3 and 4 hold groups and access rules. GetChildRows reads these relations below.
		/// </summary>
		public override void SendAllUser(DataSet dsUsers, List<long> deviceRules = null, List<long> groupRules = null)
		{
			// Tabelas: Users, Cards, Templates, UserGroups e (opcional) UserAccessRules
			var tUsers = dsUsers.Tables[0];
			dsUsers.Relations.Add(new DataRelation("cards", tUsers.Columns["id"], dsUsers.Tables[1].Columns["idUser"], false));
			dsUsers.Relations.Add(new DataRelation("templates", tUsers.Columns["id"], dsUsers.Tables[2].Columns["idUser"], false));
			if (dsUsers.Tables.Count > 3)
				dsUsers.Relations.Add(new DataRelation("groups", tUsers.Columns["id"], dsUsers.Tables[3].Columns["idUser"], false));
			if (dsUsers.Tables.Count > 4)
				dsUsers.Relations.Add(new DataRelation("rules", tUsers.Columns["id"], dsUsers.Tables[4].Columns["idUser"], false));

			DateTime notify = DateTime.Now;
			for (int i = 0; i < tUsers.Rows.Count; i++)
			{
				if (DateTime.Now.Subtract(notify).TotalSeconds > 1)
				{
					// Progress runs from 10 to 90 percent and is sent only when more than a second
					// has passed. With 100 rows, row index 49 gives 10 + 80*50/100 = 50.
					UtilNotify.Set(this.Device.name, 10 + 80 * (i + 1) / tUsers.Rows.Count);
					notify = DateTime.Now;
				}
				var userRow = tUsers.Rows[i];
				if (Util.GetBool(userRow["deleted"]))
					continue;

				var user = BrileDex.iDSecure.db.Users.New();
				long idUser = Util.GetLong(userRow["id"], 0);

				// Somente usuários com permissão no equipamento (regra própria, grupo com regra ou visitante)
				if (deviceRules != null && groupRules != null)
				{
					// The filter applies only when both rule lists are given. A user passes with
					// an own rule for the device, as a visitor when groupRules holds the start
					// group, or through any of its groups found in groupRules.
					bool allowed = user.HasCustonRule(deviceRules, dsUsers.Tables.Count > 4 ? userRow.GetChildRows("rules") : new DataRow[0]);
					if (!allowed && Util.GetInt(userRow["idType"], 0) == (int)UserTypeID.Visitante)
						allowed = groupRules.Contains(BrileDex.iDSecure.db.Groups.startGroupID);
					if (!allowed && dsUsers.Tables.Count > 3)
						foreach (DataRow ug in userRow.GetChildRows("groups"))
							if (groupRules.Contains(Util.GetLong(ug["idGroup"], 0)))
							{
								allowed = true;
								break;
							}
					if (!allowed)
						continue;
				}

				string info;
				// Each permitted user is sent as a forced insert, and the outcome is saved as a
				// Syncs row whose info starts with the user id.
				bool ok = SendUser(user, idUser, SyncStatus.PendingForceInsert, null, out info);
				Syncs.Save(new Syncs() { idDevice = Device.id.Value, idTable = idUser, objTable = "Users", Status = ok ? SyncStatus.SuccessForceInsert : SyncStatus.ErrorForceInsert, dateSync = DateTime.Now, dateChange = DateTime.Now, info = idUser.ToString() + " " + info });
			}
		}

		/// <summary>
		/// Log types are addressed on the device by idAtDevice. A deletion without it destroys
		/// nothing but still returns true.
		/// </summary>
		public override bool SendLogType(LogTypes logType, long id, long? idAtDevice, SyncStatus st, out string info)
		{
			var a = false;
			try
			{
				var dev = hardware;
				if (st == SyncStatus.PendingDelete)
				{
					if (idAtDevice.HasValue)
					{
						a = dev.Destroy<Log_Types>(idAtDevice.Value);
						info = a ? "DELETE" : (dev.LastError == null ? "DELETE" : dev.LastError.Message);
						return true;
					}
					info = a ? "DELETE ERROR IDATDEVICE MUST BE INFORMED" : (dev.LastError == null ? "DELETE" : dev.LastError.Message);
					return true;
				}

				if (DAL.Load(id, logType, true))
				{
					var d = new Log_Types { id = logType.idAtDevice.Value, name = logType.name };
					if (st == SyncStatus.PendingUpdate)
					{
						// An update is done as delete then add, and reports success without
						// checking the add.
						a = dev.Destroy<Log_Types>(logType.idAtDevice.Value);
						dev.AddRange(new[] { d }, 250);
						a = true;
					}

					if (st == SyncStatus.PendingInsert || st == SyncStatus.PendingForceInsert)
					{
						try
						{
							// Any exception from Destroy is logged and ignored, so the insert
							// proceeds even when nothing existed to delete.
							a = dev.Destroy<Log_Types>(logType.idAtDevice.Value);
						}
						catch (Exception ex)
						{
							LogFile.Error(ex,ex.Message);
						}
						dev.AddRange(new[] { d }, 250);
						a = true;
					}

					if (a)
						info = logType.name;
					else if (dev.LastError != null)
						info = dev.LastError.Message;
					else
						info = "ERRO";
				}
				else
					info = "DELETE";

				return a;
			}
			catch (cidException e)
			{
				LogFile.Error(e, "CidException. Error SendLogType. JSON result=" + e.jsonResult);
				if (e.Message.Contains("(400) Solicitação Incorreta") || e.Message.Contains("(400) Bad Request"))
				{
					var joResult = (JObject) JsonConvert.DeserializeObject(e.jsonResult);
					info = joResult["error"].Value<string>();
				}
				else
					info = e.Message;
				return a;
			}
			catch (Exception e)
			{
				LogFile.Error(e);
				info = e.Message;
				return a;
			}
		}

		/// <summary>
		/// Replaces all log types on the device: every existing type is removed, then the full list
		/// is added. The timeout is raised to eight times WebJson.TimeOut and left there. A failure
		/// is logged and recorded on the device's own log rather than thrown.
		/// </summary>
		public override void SendAllLogTypes(DataSet dsLogTypes)
		{
			var dev = hardware;
			var dbDevice = Device;
			try
			{
				dev.TimeOut = WebJson.TimeOut * 8;
				var list = new List<Log_Types>();

				foreach (DataRow dr in dsLogTypes.Tables[0].Rows)
					list.Add(
						new Log_Types
						{
							id = Convert.ToInt64(dr["idAtDevice"]),
							name = dr["name"].ToString()
						});

				dev.TryDestroyAll<Log_Types>();
				dev.AddTryRange(list, 250);
			}
			catch (Exception e)
			{
				LogFile.Error(e);
				dbDevice.AddLog(new Exception("FULL: LOGTYPES FAIL", e));
			}
		}

		/// <summary>
		/// Returns whether the main configuration from GetConfig was accepted. The time, logo, LED,
		/// facial, NTP and language steps do not change the result, and an exception is logged and
		/// returns the value reached so far.
		/// </summary>
		public override bool Configure()
		{
			var a = false;
			try
			{
				var a1 = Info;
				// The identity check runs only when the reported serial or version differs from
				// the stored record.
				if (a1.serial != Device.serial || a1.version != Device.versao)
				{
					var idfFaceEquals = false;
					var strMdl = Device.Modelo.ToString();
					var infoModel = BrileDex.iDAccess.Device.GetDeviceModel(a1.serial);
					// A stored iDAccess_Pro or iDAccess_Nano accepts a device reporting iDFlex,
					// and the iDBlock variants accept iDBlock. Any other model mismatch stops
					// configuration with false.
					if (strMdl == "iDAccess_Pro" || strMdl == "iDAccess_Nano")
					{
						if (infoModel.ToString() == "iDFlex")
						{
							idfFaceEquals = true;
						}
					}
					if(strMdl == "iDBlock_Balcao" || strMdl == "iDBlock_Braco" || strMdl == "iDBlock_Pne")
					{
						if(infoModel.ToString() == "iDBlock")
                        {
							idfFaceEquals = true;
                        }
					}
					if (Device.Modelo != infoModel && !idfFaceEquals)
					{
						LogFile.Info($"FULL ERRO {Device.name}: {infoModel} inválido em relação ao configurado {Device.Modelo}");
						Device.AddLog($"FULL ERRO {Device.name}: {infoModel} inválido em relação ao configurado {Device.Modelo}", false);
						return false;
					}

					if (string.IsNullOrEmpty(Device.serial))
						Device.serial = a1.serial;
					// The version is saved only when the serial matches, so a device reporting a
					// different serial does not overwrite the stored record.
					if (Device.serial == a1.serial)
					{
						Device.versao = a1.version;
						DAL.ExecuteNonQuery("UPDATE Devices SET Serial=@value1, Versao=@value2 WHERE id=" + Device.id, Device.serial, Device.versao);
					}
				}

				if (Config.Mode != BrileDex.iDAccess.Device.OnlineMode.Offline)
				{
					// Outside Offline mode the device gets a server entry with id -1 pointing at
					// the base URL's /online path, which the online client settings reference. It
					// also gets an entry for itself under the id derived from its serial.
					hardware.LoadOrSet(-1, new BrileDex.iDAccess.Devices { id = -1, name = "iDSecure2", IP = Config.BaseURL + "/online", PublicKey = "anA=" });
					hardware.LoadOrSet(Util.DeviceIDbySerial(Device.serial), new BrileDex.iDAccess.Devices { name = Device.name });
				}

				if (Device.Modelo == DeviceModels.iDBlock)
                {
					var cfg = "0";
					// Turnstile mode depends on both operation mode and entry side. FreeAccess
					// gives "2" when gatewayMode is 0 and "3" otherwise, Controlled swaps them,
					// FreeExit gives "1", and any other mode keeps "0".
					switch ((iDBlockOperationMode)Device.operationMode)
					{
						case iDBlockOperationMode.FreeAccessMode:
							cfg = Device.gatewayMode == 0 ? "2" : "3";
							break;
						case iDBlockOperationMode.ControlledMode:
							cfg = Device.gatewayMode == 0 ? "3" : "2";
							break;
						case iDBlockOperationMode.FreeExitMode:
							cfg = "1";
							break;
					}
					var sBx = new SecBox()
					{
						catra_side_to_enter = Device.gatewayMode == 0 ? "0" : "1",
						catra_default_fsm = cfg
					};
					hardware.SetConfiguration(new ConfigValues(sBx));
				}

				var cfgValues = GetConfig();
				a = hardware.SetConfiguration(cfgValues).isOK;
				hardware.SetSystemTime(DateTime.Now);
				hardware.SetLogoImage(Device.LogoImage);
				if (Device.ledConfig != null)
					hardware.SetLeds(Device.ledConfig.led_rgb);
				
				// Facial models, and iDBlock units with a nonzero idfaceCount, get facial and RTSP
				// settings and then version-gated extras. Version.Parse throws on a malformed
				// stored version, which lands in the catch.
				if(BrileDex.iDAccess.Device.IsiDFace(Device.Modelo) || (Device.Modelo == DeviceModels.iDBlock && Device.idfaceCount > 0))
                {
					hardware.SetFacialConfiguration(Device.maskDetectionEnabled, Device.identificationDistance,
						Device.ledIntensity, Device.ledActivationThreshold, Device.sameFaceDetectionInterval,
						Device.limitIdentificationArea, Device.strictLiveness, Device.vehicleDetection);
						hardware.SetRTSPConfiguration(Device.rtspCamera, Device.rtspPort, Device.inputMode, Device.rtspUsername, Device.rtspPassword, Device.rtspCodec, Device.rtspVideoWidth, Device.rtspVideoHeight, Device.onvifPort);

					var deviceVersion = System.Version.Parse(Device.versao);

					if (deviceVersion >= System.Version.Parse("6.9.10"))
					{
						var cfgValuesUpd = new ConfigValues(true, false);
						cfgValuesUpd.general.usb_port_enabled = Device.disableUsb ? "0" : "1";
						cfgValuesUpd.general.keep_user_image = Device.keepUserImages ? "1" : "0";
						var result = hardware.SetConfiguration(cfgValuesUpd);
					}

					if (deviceVersion >= System.Version.Parse("6.14.1"))
					{
						hardware.SetNTPConfiguration(ConfigNamesValues.Get<bool>(NameValues.DeviceNTPEnabled), ConfigNamesValues.Get<int>(NameValues.DeviceNTPOffset));
						hardware.SetNTPServerConfiguration(ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer1), ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer2));
					}
				}
				else
				{
					// Non-facial models get NTP settings from version 5.11.4 on, while facial
					// models need 6.14.1.
					if(System.Version.Parse(Device.versao) >= System.Version.Parse("5.11.4"))
                    {
						hardware.SetNTPConfiguration(ConfigNamesValues.Get<bool>(NameValues.DeviceNTPEnabled), ConfigNamesValues.Get<int>(NameValues.DeviceNTPOffset));
						hardware.SetNTPServerConfiguration(ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer1), ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer2));
					}
				}

				// The language is read back and changed only when it differs; the call then waits
				// 10 seconds before going on.
				var defaultLanguage = hardware.GetConfiguration(new ConfigKeys { general = new List<string> { "language" } })?.general?.language;

				if(defaultLanguage != Device.language)
                {
					hardware.ChangeDeviceLanguage(Device.language);
					Thread.Sleep(10000);
				}
			}
			catch (Exception e)
			{
				LogFile.Error(e);
				Logger.AddLog(e, EventLogEntryType.Warning, false);
			}

			return a;
		}

		/// <summary>
		/// Always throws, reporting the device as incompatible for AFD export.
		/// </summary>
		public override Stream GetAFD(int lastNsr)
		{
			throw new Exception("Equipamento Incompativel");
		}

		/// <summary>
		/// Does nothing here: returns false with an empty info.
		/// </summary>
		public override bool SendEmployer(string name, int documentType, long documentNumber, string address, long responsibleCpf, out string info)
		{
			info = "";
			return false;
		}

		/// <summary>
		/// Left empty, so pulling users from this device type does nothing.
		/// </summary>
		public override void ReceiveAllUsers(string deviceName)
		{

		}
	}
}

/*
 * Drives an iDClass device through HTTPS JSON calls that share one session token obtained at
 * login. Send is the gateway for every call: it logs in when no session exists, and on any
 * exception it clears the session, so the next call logs in again. Users are converted from
 * database rows, with their cards and templates, into device users, either one at a time in
 * SendUser or in two batched add and update requests in SendAllUser. ReceiveAllUsers pages device
 * users back into the database, and GetAFD returns the device's record file as a stream.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using Users = BrileDex.iDSecure.db.Users;
using Templates = BrileDex.iDSecure.db.Templates;
using Cards = BrileDex.iDSecure.db.Cards;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Briledex;

namespace BrileDex.Core.Hardware
{
	public class iDClass : GenericHardware
	{
		private Briledex.RepCid rep;

		/// <summary>
		/// Null means logged out. Connect sets this to "?" before its own login request, so Send
		/// sees a non-null session and does not call Connect again.
		/// </summary>
		private string session;

		/// <summary>
		/// This is filled on the first read of About and then reused for the life of the instance.
		/// </summary>
		private Briledex.iDClass.AboutResult about;

		private string url;

		public iDClass(Devices dbDevice) : base(dbDevice)
		{
			this.session = null;
			if (this.Device.host.StartsWith("https://"))
			{
				this.url = this.Device.host;
			}
			else
			{
				this.url = "https://" + this.Device.host;
			}
			if (this.url.LastIndexOf(":") == 5 && this.Device.port != 443)
			{
				this.url += ":" + this.Device.port.ToString();
			}
			if (!this.url.EndsWith("/"))
			{
				this.url += "/";
			}
			this.rep = new Briledex.RepCid();
		}

		protected override void Connect(int timeout = 0)
		{
			this.session = "?";
			var cmd = new Briledex.iDClass.ConnectRequest()
			{
				Login = this.Device.user,
				Password = this.Device.password
			};
			var res = this.Send<Briledex.iDClass.ConnectResult>(cmd);
			// On success the device's session replaces the placeholder. A failed login throws the
			// device's status text, or a default message when the status is null.
			if (res != null && res.isOK)
			{
				this.session = res.Session;
				return;
			}

			throw new Exception(res.Status ?? "Erro ao comunicar com o iDClass");
		}

		/// <summary>
		/// Logout goes straight through RestJSON rather than Send, so a failing logout cannot
		/// trigger a new login. Its errors are ignored, and the session is cleared in either case.
		/// </summary>
		public override void Dispose()
		{
			if (this.session != null)
			{
				try
				{
					BrileDex.iDSecure.Tools.Logger.AddLogDetail("Logout REP " + this.Device.name);
					RestJSON.SendJson<string>(this.url, new Briledex.iDClass.LogoutRequest(), this.session);
				}
				catch (Exception)
				{

				}
				this.session = null;
			}
		}

		/// <summary>
		/// Gets the About section
		/// </summary>
		private Briledex.iDClass.AboutResult About
		{
			// Serial and Version both read this, so together they cost a single get_about request
			// per instance.
			get
			{
				if (this.about == null)
				{
					this.about = Send<Briledex.iDClass.AboutResult>("get_about");
				}
				return about;
			}
		}

		/// <summary>
		/// Gets the Info about the device
		/// </summary>
		private Briledex.iDClass.InfoResult Info
		{
			get
			{
				// This is not cached, so every read makes a new request.
				return Send<Briledex.iDClass.InfoResult>("get_system_information");
			}
		}

		/// <summary>
		/// Any failure, including in the implicit login, clears the session, logs a warning and
		/// rethrows to the caller.
		/// </summary>
		private T Send<T>(object cmd)
		{
			try
			{
				if (this.session == null)
				{
					Connect();
				}

				return RestJSON.SendJson<T>(this.url, cmd, this.session);
			}
			catch (Exception ex)
			{
				session = null;
				BrileDex.iDSecure.Tools.Logger.AddLog(ex, EventLogEntryType.Warning);
				throw ex;
			}
		}

		/// <summary>
		/// Converts a User entity from database to a iDClass entity
		/// </summary>
		/// <param name="dbUser"></param>
		/// <returns></returns>
		private Briledex.iDClass.User From(Users dbUser)
		{
			// RfId takes only the first card's number, or 0 with no cards. Matricula parses the
			// registration and falls back to 0.
			var ret = new Briledex.iDClass.User()
			{
				PIS = (ulong)dbUser.pis,
				Nome = dbUser.name,
				Matricula = (ulong)Util.GetLong(dbUser.registration, 0),
				Barras = dbUser.barras,
				RfId = (ulong)(dbUser.cards.Length == 0 ? 0 : dbUser.cards[0].number),
				Admin = dbUser.admin,
				RemoveTemplates = true
			};

			// A password and a numeric code, taken from the user id, are sent only when senha is
			// positive.
			if (dbUser.senha > 0)
			{
				ret.Senha = dbUser.senha.ToString();
				ret.Codigo = (uint)Util.GetInt(dbUser.id, 0);

			}

			List<string> templates = new List<string>();
			// Only templates that hold device data are converted, from base64 into the iDClass
			// template format.
			for (int i = 0; i < dbUser.templatesList.Length; i++)
			{
				if (dbUser.templatesList[i].templateDevice != null)
				{
					templates.Add(Briledex.RepCid.TemplateToiDClass(Convert.FromBase64String(dbUser.templatesList[i].templateDevice)));
				}
			}
			ret.Templates = templates.ToArray();
			return ret;
		}

		/// <summary>
		/// Delete the user from the device
		/// </summary>
		/// <param name="pis"></param>
		/// <returns>True when the device accepted the deletion</returns>
		public override bool DeleteUser(int pis)
		{
			var resp = Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserDeleteRequest((ulong)pis));
			return resp.isOK;
		}

		public override bool SendEmployer(string name, int documentType, long documentNumber, string address, long responsibleCpf, out string info)
		{
			info = "iDClass: SendEmployer: ";

			// An employer is sent only when the name, a positive document number, the address and
			// a positive CPF are all present. Otherwise this returns true without contacting the
			// device.
			if (!string.IsNullOrEmpty(name) && documentNumber > 0 && !string.IsNullOrEmpty(address) && responsibleCpf > 0)
			{
				info = "iDClass: SendEmployer: ";
				var company = new Briledex.iDClass.Company()
				{
					RazaoSocial = name,
					Endereco = address,
					CPF = (ulong)responsibleCpf,
					Documento = (ulong)documentNumber,
					DocumentoTipo = documentType
				};
				return Send<Briledex.iDClass.EmpregadorResult>(new Briledex.iDClass.EmpregadorRequest() { Empresa = company, Session = this.session }).isOK;
			}
			return true;
		}

		/// <summary>
		/// Send a User to the device
		/// </summary>
		/// <param name="user"></param>
		/// <param name="id"></param>
		/// <param name="st"></param>
		/// <param name="pis"></param>
		/// <param name="info"></param>
		/// <returns>False when the device rejected the user</returns>
		public override bool SendUser(Users user, long id, SyncStatus st, long? pis, out string info)
		{
			info = "iDClass: ";

			// A pending delete with a known positive device PIS is removed right away, without
			// loading the user from the database.
			if (st == SyncStatus.PendingDelete && pis != null && pis > 0)
			{
				info += pis + " REMOVE " + user.name;
				return Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserDeleteRequest((ulong)pis.Value)).isOK;
			}

			// When the load fails or the PIS is not positive, this returns true and treats the
			// user as nothing to send.
			if (DAL.Load(id, user) && user.pis > 0)
			{
				// A pending delete, or an inactive user, is removed by the stored PIS rather than
				// updated.
				if (st == SyncStatus.PendingDelete || user.inativo)
				{
					info += user.pis + " REMOVE " + user.name;
					return Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserDeleteRequest((ulong)user.pis)).isOK;
				}

				Briledex.iDClass.UserUpdateRequest req;
				if (st == SyncStatus.PendingInsert)
				{
					info += user.pis + " ADD: " + user.name;
					req = new Briledex.iDClass.UserAddRequest();
				}
				else
				{
					info += user.pis + " UPDATE: " + user.name;
					req = new Briledex.iDClass.UserUpdateRequest();
				}

				req.Usuario[0] = From(user);
				var res = Send<Briledex.iDClass.StatusResult>(req);
				// The reply text picks one retry. If the device reports the user as not found, the
				// user is sent again as an add. If it reports the PIS as already registered, the
				// user is sent again as an update. This absorbs a mismatch between the sync status
				// and the device's actual contents at the cost of one extra request.
				if (res.Status == "Usuário não encontrado")
				{
					res = Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserAddRequest(req));
				}
				else if (res.Status.Contains("PIS já cadastrado"))
				{
					res = Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserUpdateRequest(req.Usuario[0]));
				}

				// Only the exact status "OK" counts as success, and the error text is appended to
				// info for the caller.
				if (res.Status != "OK")
				{
					info += " - ERRO: " + res.Status;
					return false;
				}
				else
				{
					info += " - OK";
				}

				return res.isOK;
			}
			return true;
		}

		/// <summary>
		/// Log types are not sent to this device, so this always reports success with empty info.
		/// </summary>
		public override bool SendLogType(LogTypes logType, long id, long? idAtDevice, SyncStatus st, out string info)
		{
			info = "";

			return true;
		}

		public override void SendAllLogTypes(DataSet dsLogTypes)
		{

		}

		/// <summary>
		/// Tables 0, 1 and 2 must hold users, cards and templates, linked through id and idUser.
		/// The DataSet must not already have relations named "cards" or "templates", because
		/// Relations.Add throws on a duplicate name.
		/// </summary>
		public override void SendAllUser(DataSet dsUsers, List<long> deviceRules = null, List<long> groupRules = null)
		{
			var newUsers = new List<Briledex.iDClass.User>();
			var updateUsers = new List<Briledex.iDClass.User>();
			var newSyncs = new List<Syncs>();
			var updateSyncs = new List<Syncs>();


			var tUsers = dsUsers.Tables[0];
			tUsers.Namespace = "Users";

			var tCards = dsUsers.Tables[1];
			tCards.Namespace = "Cards";
			dsUsers.Relations.Add(new DataRelation("cards", tUsers.Columns["id"], tCards.Columns["idUser"]));


			var tTemplates = dsUsers.Tables[2];
			tTemplates.Namespace = "Templates";
			dsUsers.Relations.Add(new DataRelation("templates", tUsers.Columns["id"], tTemplates.Columns["idUser"]));


			var users = new Briledex.iDClass.UserRequest();
			var devUsers = new List<Briledex.iDClass.User>();
			// This reads every device user page by page, and a short page ends the loop. For
			// example, with a Limit of 100 and 250 users, it reads pages of 100, 100 and 50.
			while (true)
			{
				var resp = Send<Briledex.iDClass.UserResult>(users);
				devUsers.AddRange(resp.ListUsers);
				if (resp.ListUsers.Length < users.Limit)
				{
					break;
				}
				users.Offset += users.Limit;
			}


			int idx = 0;
			DateTime notify = DateTime.Now;

			for (int i = 0; i < tUsers.Rows.Count; i++)
			{
				idx++;
				// Progress is reported at most about once per second and scaled from 10 to 80: row
				// 50 of 100 gives 10 + 70*50/100 = 45.
				if (DateTime.Now.Subtract(notify).TotalSeconds > 1)
				{
					UtilNotify.Set(this.Device.name, 10 + 70 * idx / tUsers.Rows.Count);
					notify = DateTime.Now;
				}
				var userRow = tUsers.Rows[i];
				// Rows with a missing or zero PIS are skipped and get no Syncs entry.
				if (Util.GetLong(userRow["pis"], 0) != 0)
				{
					var user = new Users();

					user.Bind(userRow);

					user.cards = DAL.List<Cards>(userRow.GetChildRows("cards")).ToArray();
					user.templatesList = DAL.List<Templates>(userRow.GetChildRows("templates")).Where(t => t.templateDevice != null).ToArray();
					var uModel = From(user);
					var sync = new Syncs() { idDevice = Device.id.Value, idTable = user.id.Value, objTable = "Users", Status = SyncStatus.SuccessUpdate, dateSync = DateTime.Now, dateChange = DateTime.Now, info = user.id + " " + user.name };

					// A user whose PIS is already on the device goes into the update batch, and
					// all others go into the add batch.
					if (devUsers.FirstOrDefault(u => (long)u.PIS == user.pis) == null)
					{
						newUsers.Add(uModel);
						newSyncs.Add(sync);
					}
					else
					{
						updateUsers.Add(uModel);
						updateSyncs.Add(sync);
					}
				}
			}
			UtilNotify.Set(this.Device.name, 80);
			// Each batch is sent as a single request, even when its list is empty. The batch's
			// Syncs are saved only when the device accepts the whole request.
			if (Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserAddRequest() { Usuario = newUsers.ToArray() }).isOK)
			{
				newSyncs.ForEach(s => Syncs.Save(s));
			}
			if (Send<Briledex.iDClass.StatusResult>(new Briledex.iDClass.UserUpdateRequest() { Usuario = updateUsers.ToArray() }).isOK)
			{
				updateSyncs.ForEach(s => Syncs.Save(s));
			}
			UtilNotify.Set(this.Device.name, this.Device.name + ": Concluído", 100);
		}

		public override bool Configure()
		{
			return true;
		}

		public override Stream GetAFD(int lastNsr)
		{
			// The request starts after the last record already read: 120 asks from 121, while 0 is
			// sent unchanged.
			if (lastNsr > 0)
			{
				lastNsr++;
			}
			var afdRequest = new Briledex.iDClass.AFDRequest { NSR = lastNsr };
			var response = Send<Briledex.iDClass.AFDResultString>(afdRequest);
			var ms = new MemoryStream();
			// The text is encoded as ISO-8859-1 and the stream is rewound, so callers read it from
			// the start.
			byte[] dataBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(response.Value);
			ms.Write(dataBytes, 0, dataBytes.Length);
			ms.Position = 0;
			return ms;
		}

		public override string Serial
		{
			get
			{
				return About.NumeroSerie;
			}
		}

		public override DeviceModels Model => DeviceModels.iDClass;

		public override object Instance => null;

		public override string Version
		{
			get
			{
				// The firmware and MRP versions are joined with "/".
				return About.VersionFW + "/" + About.VersionMRP;
			}
		}

		/// <summary>
		/// The offset is a page number, not a record index: a limit of 10 and an offset of 3
		/// requests users 30 to 39 with their templates.
		/// </summary>
		private void ImportarUsuarios(string deviceName, int limit, int offset)
		{
			var users = Send<Briledex.iDClass.UserResult>(new Briledex.iDClass.UserRequest() { Templates = true, Limit = limit, Offset = offset * limit }).ListUsers;
			LogFile.Info($"Importando usuários: {users.Count()}");
			UtilNotify.Set(deviceName, Resources.Localization.Translate("ImportandoUsuarios"), 5);
			int i = 0;
			foreach (var dUser in users)
			{
				i++;
				UtilNotify.Set(deviceName, (5 + 95 * i / users.Count()));
				long pis = (long)dUser.PIS;
				try
				{
					string matricula = null;
					if (dUser.Matricula != null)
					{
						matricula = dUser.Matricula.ToString();
					}

					// Users are matched by PIS. An existing user has its name, barras and
					// registration overwritten and its password set to "0". Otherwise a new user
					// is saved with id 0.
					var user = DAL.LoadBy<BrileDex.iDSecure.db.Users>("pis", pis);
					long idUser = 0;
					if (user != null)
					{
						user.name = dUser.Nome;
						user.barras = dUser.Barras;
						user.registration = matricula;
						user.password = "0";
						idUser = DAL.Save(user);
					}
					else
					{
						idUser = DAL.Save(new BrileDex.iDSecure.db.Users
						{
							id = 0,
							pis = pis,
							name = dUser.Nome,
							barras = dUser.Barras,
							registration = matricula,
							password = "0"
						});
					}

					// Only device templates whose text differs from every template already stored
					// for that user are added.
					if (dUser.TemplatesCount > 0)
					{
						var templateLoad = DAL.List<Templates>("iduser = " + idUser);
						for (int t = 0; t < dUser.TemplatesCount; t++)
						{
							string tiD = dUser.Templates[t];
							bool exists = false;
							if (templateLoad.Count > 0)
							{
								for (int tl = 0; tl < templateLoad.Count; tl++)
								{
									if (templateLoad[tl].templateDevice == tiD)
									{
										exists = true;
									}
								}
							}
							if (!exists)
							{
								DAL.Save(new Templates
								{
									idUser = idUser,
									panic = false,
									templateDevice = tiD
								});
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A failure on one user is logged, and the import goes on with the next user.
					LogFile.Error(ex, "Importando usuário do iDClass com PIS " + pis);
				}
			}
		}

		public override void ReceiveAllUsers(string deviceName)
		{
			LogFile.Info();
			try
			{
				var usersCount = Send<Briledex.iDClass.UserResult>(new Briledex.iDClass.UserRequest());
				// The first request only supplies TotalUsers, and the page count rounds up: 25
				// users give 3 pages of 10. Completion is signalled at 100 even after an error.
				int val = Convert.ToInt32(Math.Ceiling(usersCount.TotalUsers / (double)10));
				for (int i = 0; i < val; i++)
				{
					ImportarUsuarios(deviceName, 10, i);
				}
				UtilNotify.Set(deviceName, Resources.Localization.Translate("ImportacaoConcluida"), 100);
			}
			catch (Exception ex)
			{
				LogFile.Error(ex);
				UtilNotify.Set(deviceName, Resources.Localization.Translate("ImportacaoConcluida"), 100);
			}
		}
	}
}

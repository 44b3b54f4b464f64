/*
 * Drives an iDX time clock through the RepCid library over a direct connection. A static list of
 * device ids, locked on itself, records which devices are connected, so a second connection to the
 * same device from any instance is refused until Dispose or a SendAllUser failure removes the id.
 * SendUser and SendAllUser write each user, then clear and rewrite its templates, and SendAllUser
 * saves a Syncs entry per written user and pauses after failures. Serial, Version and GetAFD
 * connect on demand before they read.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using Users = BrileDex.iDSecure.db.Users;
using Templates = BrileDex.iDSecure.db.Templates;
using Cards = BrileDex.iDSecure.db.Cards;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace BrileDex.Core.Hardware
{
	public class iDX : GenericHardware
	{
		Briledex.RepCid rep;
		/// <summary>
		/// This list is shared by all instances and is only changed inside lock(lockREP).
		/// </summary>
		private static readonly List<long> lockREP = new List<long>();
		public iDX(Devices dbDevice)
			: base(dbDevice)
		{
			this.rep = new Briledex.RepCid();
		}

		protected override void Connect(int timeout = 0)
		{
			// This returns early when this instance is already connected, so repeated Connect
			// calls inside loops skip the in-use check.
			if (this.rep.m_IsConnected)
			{
				return;
			}
			lock (lockREP)
			{
				if (this.Device.id.HasValue)
				{
					if (lockREP.Contains(this.Device.id.Value))
					{
						throw new Exception("REP " + this.Device.name + " já está em uso em outra comunicação");
					}
				}
				// A positive timeout overrides the library's connect timeout. The password text is
				// parsed as a number, and unparsable text becomes 0.
				if (timeout > 0)
				{
					this.rep.ConnectTimeout = timeout;
				}
				Briledex.RepCid.ErrosRep ret = this.rep.Conectar(this.Device.host, this.Device.port, (uint)Util.GetInt(this.Device.password, 0));
				if (ret != Briledex.RepCid.ErrosRep.Sucesso)
				{
					throw new Exception(string.Format("Sem conexão com o REP({0}): {1}", ret, this.rep.LastLog()));
				}
				// The id is recorded only after a successful connection, and a device without an
				// id is never tracked.
				if (this.Device.id.HasValue)
				{
					lockREP.Add(this.Device.id.Value);
				}
				Logger.AddLog("REP '" + this.Device.name + "' conectado");
			}
		}

		public override void Dispose()
		{
            // This disconnects only when this device's id is tracked, and it logs whether the
            // removal happened.
            if (this.Device.id.HasValue)
            {
                if (lockREP.Contains(this.Device.id.Value))
                {
                    lock (lockREP)
                    {
                        this.rep.Desconectar();
                        Logger.AddLog("Logout REP '" + this.Device.name + "' desconectado: " + lockREP.Remove(this.Device.id.Value).ToString());
                    }
                }
            }
        }

        public override bool DeleteUser(int pis)
		{
			bool ok;
			// Success needs both the call's return value and the out flag.
			return this.rep.RemoverUsuario(pis, out ok) && ok;
		}

		public override bool SendUser(Users user, long id, SyncStatus st, long? pis, out string info)
		{
			// This connects first, so it throws when another communication holds the device.
			this.Connect(0);
			info = "IDX: ";

			bool ok;

			if (DAL.Load(id, user) && user.pis > 0)
			{
				if (st == SyncStatus.PendingDelete)
				{
					info += user.pis + " DELETE: " + user.name;
					return this.rep.RemoverUsuario(user.pis, out ok) && ok;
				}

				// Only the first card is sent, and an unparsable card number becomes 0.
				int card = user.cards.Length == 0 ? 0 : Util.GetInt(user.cards[0].number, 0);
				info += user.pis + " GRAVA: " + user.name;
				// The user is written first, then all of its templates are deleted, and then each
				// stored template is written again. Errors are reported only for the user write
				// and the template delete.
				if (this.rep.GravarUsuario(user.pis, user.name, Util.GetInt(user.id, 0), user.senha.ToString(), user.barras, card, user.admin ? 1 : 0, out ok) && ok)
				{
					bool st2;
					if (this.rep.ApagarTemplatesUsuario(user.pis, out st2) && st2)
					{
						info += " - TEMPLATES: " + user.templates.Length;
						bool st3 = false;
						foreach (var t in user.templates)
						{
							string tiD = Templates.ParseDevice(t);
							this.rep.GravarTemplateUsuario(user.pis, Convert.FromBase64String(tiD), ref st3);
						}
					}
					else
					{
						info += " - ERRO: " + this.rep.LastLog();
						return false;
					}
				}
				else
				{
					info += " - ERRO: " + this.rep.LastLog();
					return false;
				}
			}
			return true;
		}

		public override bool SendLogType(LogTypes logType, long id, long? idAtDevice, SyncStatus st, out string info)
		{
			info = "";

			return true;
		}

		public override void SendAllLogTypes(DataSet dsLogTypes)
		{

		}

		public override void SendAllUser(DataSet dsUsers, List<long> deviceRules, List<long> groupRules)
		{
			// Tables 0, 1 and 2 must hold users, cards and templates, and the relations "cards"
			// and "templates" must not already exist.
			this.Connect(0);

			var tUsers = dsUsers.Tables[0];
			tUsers.Namespace = "Users";

			var tCards = dsUsers.Tables[1];
			tCards.Namespace = "Cards";
			dsUsers.Relations.Add(new DataRelation("cards", tUsers.Columns["id"], tCards.Columns["idUser"]));


			var tTemplates = dsUsers.Tables[2];
			tTemplates.Namespace = "Templates";
			dsUsers.Relations.Add(new DataRelation("templates", tUsers.Columns["id"], tTemplates.Columns["idUser"]));

			int idx = 0;
			DateTime notify = DateTime.Now;
			int errorCount = 0;
			bool stTmp = false;

			for (int i = 0; i < tUsers.Rows.Count; i++)
			{
				idx++;
				if (DateTime.Now.Subtract(notify).TotalSeconds > 1)
				{
					// Progress runs from 10 to 90: row 25 of 100 gives 10 + 80*25/100 = 30.
					UtilNotify.Set(this.Device.name, 10 + 80 * idx / tUsers.Rows.Count);
					notify = DateTime.Now;
				}
				var userRow = tUsers.Rows[i];
				if (Util.GetLong(userRow["pis"], 0) != 0)
				{
					var user = new Users();

					user.Bind(userRow);

					user.cards = DAL.List<Cards>(userRow.GetChildRows("cards")).ToArray();
					user.templatesList = DAL.List<Templates>(userRow.GetChildRows("templates")).Where(t => t.templateDevice != null).ToArray();


					try
					{
						// This reconnects on each row, because the error path below disconnects
						// and releases the lock.
						this.Connect(0);
						int card = user.cards.Length == 0 ? 0 : Util.GetInt(user.cards[0].number, 0);
						bool stUser;
						if (this.rep.GravarUsuario(user.pis, user.name, Util.GetInt(user.id, 0), user.senha.ToString(), user.barras, card, user.admin ? 1 : 0, out stUser) && stUser)
						{
							bool stTemplate;
							if (this.rep.ApagarTemplatesUsuario(user.pis, out stTemplate) && stTemplate)
							{
								for (int j = 0; j < user.templatesList.Length; j++)
								{
									if (user.templatesList[j].templateDevice != null)
									{
										this.rep.GravarTemplateUsuario(user.pis, Convert.FromBase64String(user.templatesList[j].templateDevice), ref stTmp);
									}
								}
							}

							Syncs.Save(new Syncs() { idDevice = Device.id.Value, idTable = user.id.Value, objTable = "Users", Status = SyncStatus.SuccessUpdate, dateSync = DateTime.Now, dateChange = DateTime.Now, info = user.id.ToString() + " " + user.name });
							// Resetting the counter here means only consecutive failures count.
							errorCount = 0;
						}
						else
						{
							throw new Exception(this.rep.LastLog());
						}
					}
					catch (Exception ex)
					{
						// A failed row is logged and not retried. After disconnecting and
						// releasing the device, the loop waits 60 seconds before the next row. The
						// fourth consecutive failure ends the loop without waiting.
						Logger.AddLog(ex, EventLogEntryType.Warning);
						this.rep.Desconectar();
						if (this.Device.id.HasValue)
						{
							lock (lockREP)
							{
								lockREP.Remove(this.Device.id.Value);
							}
						}
						if (++errorCount > 3)
						{
							break;
						}
						Thread.Sleep(60 * 1000);
					}
				}
			}
			UtilNotify.Set(this.Device.name, this.Device.name + ": Concluído", 100);
		}

		public override bool Configure()
		{
			return true;
		}

		public override Stream GetAFD(int lastNsr)
		{
			// lastNsr is not used: the whole record file is downloaded after a fixed 10-second
			// wait.
			this.Connect();
			Thread.Sleep(10000);
			var xAFD = this.rep.ObterCompletoAFD();
			var ms = new MemoryStream();
			byte[] dataBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(xAFD);
			ms.Write(dataBytes, 0, dataBytes.Length);
			ms.Position = 0;
			return ms;
		}

		public override object Instance => this.rep;

		public override string Serial
		{
			get
			{
				// Only the serial is returned from LerInfo's outputs.
				this.Connect();
				string serial;
				uint fwVersion, macAddress, ipAddress, netmask, gateway, model;
				this.rep.LerInfo(out serial, out fwVersion, out macAddress, out ipAddress, out netmask, out gateway, out model);
				return serial;
			}
		}

		public override DeviceModels Model
		{
			get
			{
				return DeviceModels.iDX;
			}
		}

		public override string Version
		{
			get
			{
				this.Connect();
				return this.rep.VersaoFW;
			}
		}

		public override bool SendEmployer(string name, int documentType, long documentNumber, string address, long responsibleCpf, out string info)
		{
			// Employer data is not sent to this device, so this always reports failure with empty
			// info.
			info = "";
			return false;
		}

		public override void ReceiveAllUsers(string deviceName)
		{
		}
	}
}

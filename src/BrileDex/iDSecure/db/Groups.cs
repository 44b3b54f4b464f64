/*
 * Stores groups (departments) and their user membership, migrates the table across database
 * versions, and pushes groups to access-control devices. CreateTable seeds a default group, and
 * AlterTable brings older schemas up to date. Validate and CanDelete guard saves and deletes, and
 * they share the static CheckMax flag. SaveComplete rewrites the UserGroups membership from the
 * users array by calling RemoveUsers and then InsertUsers, logging each row that changes. Sync
 * converts a stored group into the device's group type for one pending status, and Search builds
 * the listing with per-group user and visitor counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System.Data;
using System.Data.Common;
using System.ServiceModel.Web;


namespace BrileDex.iDSecure.db
{
	[Table]
	public class Groups : DALobject, IDAL, IDALCheck, ISendSync, IConvertDevice<BrileDex.iDAccess.Groups>, IListResult<Groups>
	{
        /// <summary>
        /// Validate rejects a group whose id equals this value. It also compares the table's
        /// largest id against it when a new group is saved.
        /// </summary>
        public const long startGroupID = 1000;
		/// <summary>
		/// Static, so it is shared across the process. Validate clears it after one MAX(id) lookup,
		/// and only CanDelete sets it back to true.
		/// </summary>
		private static bool CheckMax = true;
		public void UpdateTable(string language, int Versao, DbConnection db = null)
		{
		}
		public void AlterTable(string language, int Versao, DbConnection db = null)
		{
			// Fills NULL flags with 0 so that the stored rows fit the non-nullable bool
			// properties.
			if (Versao < 22)
			{
				DAL.ExecuteNonQuery2(db, "UPDATE Groups SET DisableADE=0 WHERE DisableADE IS NULL");
				DAL.ExecuteNonQuery2(db, "UPDATE Groups SET Contingency=0 WHERE Contingency IS NULL");
			}

			// On every engine except SQL Server, the table is rebuilt. NULLs are cleared, the old
			// table is renamed to groups_TEMP, a new table is created from this class's column
			// attributes, and the rows are copied back. In MySQL, foreign keys follow a renamed
			// table, so tables that reference groups end up pointing at groups_TEMP; the version
			// 44 step repoints them.
			if (Versao < 32 && !DAL.IsMsSql)
			{
				DAL.ExecuteNonQuery2(db, "update groups set disableADE = 0 where disableADE is null");
				DAL.ExecuteNonQuery2(db, "update groups set idType = 0 where idType is null");
				DAL.ExecuteNonQuery2(db, "update groups set contingency = 0 where contingency is null");
				DAL.ExecuteNonQuery2(db, "ALTER TABLE groups RENAME TO groups_TEMP");
				string q = DAL.CreateTable<Groups>();
				//reescreve a tabela, agora certa
				DAL.ExecuteNonQuery2(db, q);

				// The name column is widened to VARCHAR(200) before the old rows are copied in.
				if (DAL.IsMySql)
					DAL.ExecuteNonQuery2(db, "ALTER TABLE groups MODIFY name VARCHAR(200)");

				// Only these five columns are copied from the old table.
				DAL.ExecuteNonQuery2(db, "INSERT INTO Groups (id, name, disableADE, contingency, idType)" +
					"SELECT id, name, disableADE, contingency, idType FROM groups_TEMP");
			}

			// On MySQL below version 44, if groups_temp still exists in the configured schema,
			// each foreign key that references it is dropped and then re-added under the same
			// table and constraint name, now pointing at groups(id).
			if (Versao < 44 && DAL.IsMySql)
			{
                DAL.ExecuteNonQuery2(db, "ALTER TABLE groups MODIFY name VARCHAR(200)");

                string schema = Config.Values[Parameters.dbSchema, ""];
				if (DAL.Select("SELECT * FROM information_schema.tables WHERE table_schema = '" + schema + "' AND table_name = 'groups_temp' LIMIT 1").Rows.Count > 0)
				{
					var dt = DAL.Select("SELECT * from information_schema.key_column_usage where constraint_schema = '" + schema + "' and referenced_table_name = 'groups_temp'");
					if (dt.Rows.Count > 0)
					{
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							//instruçoes para remover a chave de grupo das tabelas que referenciam a tabela antiga
							string query = "alter table " + dt.Rows[i]["TABLE_NAME"]?.ToString() + " drop foreign key " + dt.Rows[i]["CONSTRAINT_NAME"]?.ToString();
							// The drop must run before the add, because the add reuses the same
							// constraint name.
							DAL.ExecuteNonQuery2(db, query);
							//instruçoes para reescrever a chave de grupo das tabelas que referenciam a tabela antiga
							query = "alter table " + dt.Rows[i]["TABLE_NAME"]?.ToString() + " add constraint " + dt.Rows[i]["CONSTRAINT_NAME"]?.ToString() + " foreign key (idGroup) references groups (id) ";
							DAL.ExecuteNonQuery2(db, query);
						}
					}
				}
			}
		}
		/// <summary>
		/// Seeds the default group, named in Portuguese unless the language is es-ES or en-US. It
		/// is saved with id -1, and Sync and CanDelete treat id 1 as the default group.
		/// </summary>
		public void CreateTable(string language, DbConnection db = null)
		{
			string defaultGroupName = "Departamento Padrão";

			if (language == "es-ES")
			{
				defaultGroupName = "Departamento Estándar";
			}
			else if (language == "en-US")
			{
				defaultGroupName = "Standard department";
			}

			DAL.Save(db, new Groups
			{
				name = defaultGroupName,
				id = -1
			});
		}
		public void CreateIndexes(DbConnection db = null)
		{
		}

        /// <summary>
        /// Counts the user's memberships in groups flagged disableADE. Any failure in the query is
        /// read as not disabled.
        /// </summary>
        public static bool UserIsADEdisabled(long idUser)
        {
			try
			{
                return Util.GetInt(DAL.ExecuteScalar("SELECT Count(1) FROM UserGroups ug \r\n" +
					"INNER JOIN Groups g ON g.id=ug.idGroup \r\n" +
					"WHERE g.disableADE=1 AND idUser=" + idUser.ToString())) > 0;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Queues one Syncs row for each device that has an id. Each row points at the device
		/// itself (objTable Devices) and carries the caller's status. Devices without an id are
		/// logged and skipped. Situacao then advances by 10.
		/// </summary>
		public void Alloc(Syncs sync)
		{
			foreach (var d in DAL.List<BrileDex.iDSecure.db.Devices>())
			{
				if (d.id == null)
				{
					BrileDex.Core.Tools.LogFile.Error(new Exception(), "Groups alloc: Device id nulo: " + d.host + " " + d.name);
				}
				else
				{
					Syncs.Save(new Syncs { idDevice = d.id.Value, objTable = "Devices", idTable = d.id.Value, Status = sync.Status, pis = null, dateChange = DateTime.Now, info = "ALLOC NEW OK" });
				}
			}
			sync.Situacao += 10;
		}

		/// <summary>
		/// Applies one pending status for group id to the device and returns whether it succeeded.
		/// Non-iDAccess hardware returns true at once. A delete uses only the id. The other
		/// statuses first load the group; if it is gone, info becomes DELETE and false is returned.
		/// Once the cast succeeds, the device is disconnected on every path, including exceptions,
		/// whose message becomes info.
		/// </summary>
		public bool Sync(long id, long? idAtDevice, SyncStatus st, BrileDex.Core.Hardware.GenericHardware hardware, long? pis, out string info)
		{
			iDAccess.Device device = hardware.Instance as iDAccess.Device;
			if (device is null)
			{
				info = "incompativel";
				return true;
			}
			bool ret = false;

			try
			{
				if (st == SyncStatus.PendingDelete)
				{
					ret = device.Destroy<iDAccess.Groups>(id);
					// A failed destroy with no LastError still reports DELETE in info, while ret
					// stays false.
					info = ret ? "DELETE" : (device.LastError == null ? "DELETE" : device.LastError.Message);
				}
				else if (DAL.Load(id, this))
				{
					if (id == 1)
					{ //grupo default: rejeita atualizações
						ret = true;
					}
					else if (st == SyncStatus.PendingUpdate)
					{
						ret = device.ConvertModify<iDAccess.Groups>(id, this);
					}
					else if (st == SyncStatus.PendingInsert)
					{
						ret = device.ConvertAdd<iDAccess.Groups>(this) > 0;
					}
					else if (st == SyncStatus.PendingForceInsert)
					{
						// Removes any copy already on the device. The result of the destroy is
						// overwritten, so only the add decides ret.
						ret = device.Destroy<iDAccess.Groups>(id);
						ret = device.ConvertAdd<iDAccess.Groups>(this) > 0;
					}
					// Example: a successful update of group Sales with no device error gives "OK
					// Sales ?".
					info = (ret ? "OK " : "ERRO ") + name + (device.LastError == null ? " ?" : device.LastError.Message);
				}
				else
				{ //grupo removido do servidor
					info = "DELETE";
				}
			}
			catch (Exception ex)
			{
				info = ex.Message;
			}
			finally
			{
				device.Disconnect();
			}

			return ret;
		}
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? id { get; set; }
		[Column(200)]
		public string name { get; set; }
		[Column]
		public bool disableADE { get; set; }
		[Column] // indica se os visitantes serão controlados por este grupo
		public bool controlVisitors { get; set; }
		[Column] // máximo de visitantes permitidos
		public long maxVisitors { get; set; }
		[Column(IsNull = true)]
		public bool contingency { get; set; }
		[Column(IsNull = true)]
		public int? maxTimeInside { get; set; }
		[Column(IsNull = true)]
		public int? id2 { get; set; }
		/// <summary>
		/// Member user ids. SaveComplete treats this as the complete membership, and null leaves
		/// the membership unchanged.
		/// </summary>
		public long[] users { get; set; }
		public Users[] usersList { get; set; }
		/// <summary>
		/// Filled by Search from a count of UserGroups rows.
		/// </summary>
		public int nUsers; // usado nos relatórios

		/// <summary>
		/// Derived, and the setter ignores its value. Example: nUsers 12 and nVisitors 5 give
		/// nPeople 7.
		/// </summary>
		public int nPeople { get { return nUsers - nVisitors; } set { } }
		public int nVisitors { get; set; }
		public int qtyTotalSpots { get; set; }
		public override string TAG
		{
			get { return name; }
		}
		[Column]
		public int idType { get; set; }

        [System.Runtime.Serialization.IgnoreDataMember]
		public GroupType GroupType { get { return (GroupType)idType; } }
		public override string ToString()
		{
			return name;
		}

        public BrileDex.iDAccess.Groups ConvertDevice()
		{
			BrileDex.iDAccess.Groups g = new BrileDex.iDAccess.Groups();
			// id.Value throws InvalidOperationException for a group whose id is still null.
			g.id = id.Value;
			g.name = name;
			return g;
		}
		/// <summary>
		/// Compares only the two fields that ConvertDevice carries.
		/// </summary>
		public bool IsEqual(BrileDex.iDAccess.Groups groupDevice)
		{
			return ((id == groupDevice.id) && (name == groupDevice.name));
		}
		/// <summary>
		/// Rejects a duplicate name; a null id counts as 0, so any existing row with the same name
		/// conflicts. Also rejects the reserved startGroupID. For a new group, the first check
		/// since startup or since the last CanDelete reads MAX(id). Example: a max of 5 sets id to
		/// -1001, the same negative form CreateTable uses, while a max of 1200 leaves id null.
		/// </summary>
		public virtual void Validate(DbConnection db = null)
		{
			long i = Util.GetLong(id, 0);

			if (DAL.Count<Groups>("id<>" + i.ToString() + " and name=@value1", this.name) > 0)
			{
				throw new DALException("Já existe um departamento cadastrado com este nome");
			}

            if (id == startGroupID)
				throw new DALException("O 'identificador' deste grupo não pode ser usado, crie um novo grupo, e depois apague este");
			else if (!id.HasValue && CheckMax)
			{
				// Cleared before the query runs, so the lookup is not repeated even if the query
				// throws.
				CheckMax = false;
				if(Util.GetLong(DAL.ExecuteScalar("SELECT MAX(id) FROM Groups")) < startGroupID)
					id = -1001;
			}
		}
		/// <summary>
		/// Blocks deleting group 1 and re-arms the MAX(id) check in Validate. On SQLite, the
		/// group's UserGroups rows are removed here with direct SQL.
		/// </summary>
		public virtual void CanDelete(long id, long idOperator)
		{
			if (id == 1)
			{
				throw new DALException("Não é possível excluir o departamento padrão");
			}
			CheckMax = true;
			if (DAL.IsSQLite)
			{
				DAL.ExecuteNonQuery("DELETE FROM UserGroups WHERE idGroup=" + id.ToString());
			}
		}

		/// <summary>
		/// Runs only on a full save that carries a users array. Removal runs before insertion, so
		/// the lookup of existing members in InsertUsers sees only the users that were kept. Each
		/// removed row is logged as a Delete and each added row as an Insert under idOperator.
		/// </summary>
		public virtual void SaveComplete(bool isPathUpdate, long idOperator)
		{
			if (!isPathUpdate && users != null)
			{
				DataTable dt1 = RemoveUsers();
				DataTable dt2 = InsertUsers();

				if (dt1 != null)
				{
					foreach (DataRow dr1 in dt1.Rows)
					{
						ChangeLogs.DoChangeLog(idOperator, "UserGroups", ChangeLogType.Delete, dr1, null);
					}
				}

				if (dt2 != null)
				{
					foreach (DataRow dr2 in dt2.Rows)
					{
						ChangeLogs.DoChangeLog(idOperator, "UserGroups", ChangeLogType.Insert, null, dr2);
					}
				}
			}
		}
		/// <summary>
		/// Inserts one UserGroups row, with isVisitor 0, for each id in users that is not yet a
		/// member. The inserts go in batches of up to 100 rows. The added rows are then returned as
		/// reloaded from the table, or null when none were added. Example: 250 new ids run three
		/// INSERTs of 100, 100 and 50.
		/// </summary>
		public virtual DataTable InsertUsers()
		{
			DataTable dt = null;
			StringBuilder query = new StringBuilder();
			StringBuilder queryIn = new StringBuilder("(");
			int i = 0;
			int idxUser = 0;
            //necessário aqui porque fazemos inserção por lote depois
            //logo não temos como saber o id do grupo somente usando ultimo id
            long[] idUsersInGroup = DAL.ToArray<long>("SELECT idUser FROM userGroups WHERE idGroup = " + this.id);

            foreach (var id in users)
			{
				if (!idUsersInGroup.Contains(id))
				{
					query.AppendFormat("({0}, {1}, 0),", this.id, id);
					queryIn.Append(id + ",");
					i++;
				}
				if (i > 0)
				{
					// Executa a query e limpa a variavel a cada 100 registros ou quando acabar de iterar por toda a lista de novos registros
					if (((i % 100) == 0) || idxUser == users.Length - 1)
					{
						// Drops the trailing comma left by the last tuple.
						query.Remove(query.Length - 1, 1);
						DAL.ExecuteNonQuery("INSERT INTO UserGroups(idGroup, idUser, isVisitor) VALUES " + query.ToString());
						query.Clear();
						i = 0;
					}
				}
				idxUser++;
			}
			// queryIn still holds only "(" when nothing was added. Otherwise its trailing comma is
			// replaced with ")" to form the IN list.
			if (queryIn.Length > 1)
			{
				queryIn.Remove(queryIn.Length - 1, 1);
				queryIn.Append(")");
				dt = DAL.Select("SELECT * FROM UserGroups WHERE idGroup = " + this.id + " AND idUser IN " + queryIn.ToString());
			}
			return dt;
		}
		/// <summary>
		/// Selects and then deletes the group's UserGroups rows whose user is not in users.
		/// Selecting first lets the returned table describe exactly the deleted rows. An empty
		/// users array leaves only the idGroup filter, so every membership of the group is removed.
		/// </summary>
		public virtual DataTable RemoveUsers()
		{
			StringBuilder queryDelete = new StringBuilder("(");
			StringBuilder queryWhere = new StringBuilder(" FROM UserGroups WHERE idGroup = " + this.id);

			if (this.users.Length > 0)
			{
				foreach (var id in this.users)
				{
					queryDelete.Append(id + ",");
				}

				queryDelete.Remove(queryDelete.Length - 1, 1);
				queryDelete.Append(")");

				queryWhere.Append(" AND idUser NOT IN ").Append(queryDelete);
			}

			DataTable dtRemoved = DAL.Select("SELECT *" + queryWhere.ToString());
			//Executa remoção dos users removidos
			DAL.ExecuteNonQuery("DELETE" + queryWhere.ToString());

			return dtRemoved;
		}

		public virtual void LoadComplete(int level = 0)
		{
			if (level == 0)
			{
				// Loads only members whose user is not deleted, and builds users from that list.
				this.usersList = DAL.Array<iDSecure.db.Users>("id IN(SELECT ug.idUser FROM UserGroups ug INNER JOIN Users u ON ug.idUser = u.id WHERE ug.idGroup=" + this.id + " AND u.deleted=0)");
				this.users = this.usersList.Select(u => u.id.Value).ToArray();
			}
		}

		/// <summary>
		/// Accepts only comma-separated column names made of letters, digits, underscores and dots,
		/// each optionally followed by ASC or DESC. Example: "name desc, id" matches, but "name)"
		/// does not.
		/// </summary>
		private static bool IsSafeOrder(string order)
		{
			const string term = @"\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?\s*";
			return Regex.IsMatch(order, "^" + term + "(," + term + ")*$", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Returns all Groups columns plus nUsers, which counts every membership row, and
		/// nVisitors, which counts members whose user idType is 1. The where filter is combined
		/// with the idType query parameter when it parses as an int, and the combined filter is
		/// written back to where. An order that fails IsSafeOrder is dropped. Each row becomes a
		/// Groups carrying only id, name, idType and the two counts.
		/// </summary>
		public Groups[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
		{
			// Needs an active WCF web request, because WebOperationContext.Current is null outside
			// one.
			string idType = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"];
			string query = "SELECT *, (select count(1) from usergroups where idGroup=Groups.id) nUsers"
                            + ", (select count(1) from usergroups ug INNER JOIN users u ON ug.idUser = u.id where ug.idGroup=Groups.id AND u.idType = 1) nVisitors"
                            + " FROM Groups";

			// Starting with "1=1" lets each filter be appended with AND.
			string q = " 1=1 ";
			if (!string.IsNullOrEmpty(where))
			{
				q += " AND " + where;
			}
			
			int idTypeValue;
			if (idType != null && int.TryParse(idType, out idTypeValue))
			{
				q += " AND idType = " + idTypeValue.ToString();
			}

			query += " WHERE " + q;

			where = q;

			if (!string.IsNullOrEmpty(order) && IsSafeOrder(order))
			{
				query += " ORDER BY " + order;
			}
			DataTable dt = DAL.Select(limit, offset, query, value);
			List<Groups> list = new List<Groups>();
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				list.Add(new Groups
				{
					id = Util.GetLong(dt.Rows[i]["id"]),
					name = (string)dt.Rows[i]["name"],
					idType = Util.GetInt(dt.Rows[i]["idType"], 0),
					nUsers = Util.GetInt(dt.Rows[i]["nUsers"]),
                    nVisitors = Util.GetInt(dt.Rows[i]["nVisitors"])
				});
			}
			return list.ToArray();
		}
	}
}

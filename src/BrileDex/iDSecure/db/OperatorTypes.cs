/*
 * Stores operator profiles and decides what each profile may do. HasAutorization checks a named
 * resource against the module permissions that GetAutorizedModules reads, and throws when nothing
 * matches. SaveComplete writes module permissions and per-group view links after a save, and
 * LoadComplete reads both back, listing every group with a flag. CanDelete refuses profiles that
 * are still assigned to operators.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.db
{
    [Table]
    public class OperatorTypes : DALobject, IDAL, IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // Seeded with ids -1 and -2. HasAutorization grants everything to profile 1.
            DAL.Save(db, new OperatorTypes { name = "Administrador", id = -1 });
            DAL.Save(db, new OperatorTypes { name = "Operador", id = -2 });
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        public override string TAG
        {
            get { return name; }
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public string name { get; set; }
        [Column(DefaultValue = "0")]
        public bool restrictGroups { get; set; }
        [Column(DefaultValue = "0")]
        public bool allowVisitors { get; set; }
        [Column(DefaultValue = "0")]
        public bool allowPersons { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public OperatorTypeModules[] modules { get; set; }

        /// <summary>
        /// On save, only entries whose flag disagrees with the stored link are written.
        /// </summary>
        public GroupsRestriction[] groupsRestrictions { get; set; }

        /// <summary>
        /// Profile 1 passes outright. Any other profile passes when one of its module rows names
        /// the resource and carries exactly the requested permission. For id 0, the module rows of
        /// profile 1 are checked against these rules instead of the blanket grant. If nothing
        /// matches, it throws.
        /// </summary>
        public static void HasAutorization(string name, int operatorTypeId, Permission permission)
        {
            var modules = GetAutorizedModules(operatorTypeId == 0 ? 1 : operatorTypeId);
            bool ret = false;
            if (operatorTypeId == 1)
            {
                ret = true;
            }
            else
            {
                foreach (OperatorTypeModules item in modules)
                {
                    // Aliases: "users" also matches module 100 under the name "visitor", and
                    // "groups" also matches modules 106 and 142 under "companies" and
                    // "groupsvisitors". When an alias fails, the same row is still tried against
                    // the plain name.
                    if (item.idModule == 100 && name.ToLower() == "users")
                    {
                        ret = Verify("visitor", item.idModule, item.idPermission, permission);
                        if (ret)
                        {
                            break;
                        }
                    }

                    if (item.idModule == 106 && name.ToLower() == "groups")
                    {
                        ret = Verify("companies", item.idModule, item.idPermission, permission);
                        if (ret)
                        {
                            break;
                        }
                    }

                    if (item.idModule == 142 && name.ToLower() == "groups")
                    {
                        ret = Verify("groupsvisitors", item.idModule, item.idPermission, permission);
                        if (ret)
                        {
                            break;
                        }
                    }

                    ret = Verify(name, item.idModule, item.idPermission, permission);
                    if (ret)
                    {
                        break;
                    }
                }
            }

            if (!ret)
            {
                throw new Exception("ACESSO NEGADO!");
            }
        }

        /// <summary>
        /// Matches when the module id's name in any of the three module enums equals name, ignoring
        /// case. The stored permission must then equal the requested one exactly. An id with no
        /// enum member renders as digits and cannot match a word.
        /// </summary>
        private static bool Verify(string name, int idModule, int idPermission, Permission permission)
        {
            if (((GlobalModules)idModule).ToString().ToLower() == name.ToLower() 
                || ((ModulesAccess)idModule).ToString().ToLower() == name.ToLower() 
                || ((ModulesTime)idModule).ToString().ToLower() == name.ToLower())
            {
                if (idPermission == (int)permission)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows with permission 1 are left out. An id of 0 or below gives an empty array, and so
        /// does a query error, which is logged.
        /// </summary>
        public static OperatorTypeModules[] GetAutorizedModules(int operatorTypeId)
        {
            try
            {
                if (operatorTypeId > 0)
                {
                    return DAL.Array<OperatorTypeModules>("idOperatorType=" + operatorTypeId.ToString() + " AND idPermission != 1");
                }

                return new OperatorTypeModules[0];
            }
            catch (Exception ex)
            {
                Logger.AddLog("Erro ao obter autorizações: " + ex.Message);
            }
            return new OperatorTypeModules[0];
        }

        /// <summary>
        /// Returns the permission from the first matching row, or 0 when the profile has no row for
        /// the module.
        /// </summary>
        public static int getModulePermission(int operatorTypeId, int moduleId)
        {
            var p = DAL.Array<OperatorTypeModules>("idOperatorType=" + operatorTypeId.ToString() + " AND idModule=" + moduleId.ToString());
            if(p.Length > 0)
            {
                return p[0].idPermission;
            }

            return 0;
        }

        /// <summary>
        /// A null id counts as 0, so a new profile conflicts with any existing profile of the same
        /// name.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            long i = Util.GetLong(id, 0);

            if (DAL.Count2<OperatorTypes>(db, "id<>" + i.ToString() + " and name=@value1", name) > 0)
            {
                throw new DALException("Este nome de tipo de operador já existe");
            }
        }

        /// <summary>
        /// Refuses the delete while any operator has this profile as its idType. On SQLite, the
        /// profile's module rows are deleted here.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            long numOperators = DAL.Count<Operators>("idType=" + id.ToString());
            if (numOperators > 0)
            {
                throw new DALException("Não é possível remover este perfil, pois ele está relacionado a um ou mais operadores.");
            }

            if (DAL.IsSQLite)
            {
                DAL.ExecuteNonQuery("DELETE FROM OperatorTypeModules WHERE idOperatorType=" + id.ToString());
            }
        }

        /// <summary>
        /// Module permissions are written only when the array is non-empty, so an empty or absent
        /// array leaves the stored rows alone. For each restriction, a count query checks whether
        /// the link between profile and group exists. The link is queued for deletion when it
        /// exists but viewing is off, and for insertion when it is missing but viewing is on.
        /// id.Value throws if the profile has no id.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if ((modules != null) && (modules.Length != 0))
            {
                OperatorTypeModules.Set(id, idOperator, modules);
            }

            if (this.groupsRestrictions != null)
            {
                var groupsOperatorTypesToInsert = new System.Collections.Generic.List<OperatorTypeGroups>();
                var groupsOperatorTypesToDelete = new System.Collections.Generic.List<OperatorTypeGroups>();

                foreach (GroupsRestriction item in this.groupsRestrictions)
                {
                    // Counts profiles matched through the link table, so the result is 0 or 1.
                    var existingCount = DAL.Count<OperatorTypes>("id IN (SELECT idOperatorType FROM operatortypegroups WHERE idOperatorType = " + id.Value.ToString() + " AND idGroup = " + item.idGroup.ToString() + ")");

                    if (existingCount > 0 && !item.isAllowedToView)
                        groupsOperatorTypesToDelete.Add(new OperatorTypeGroups { idOperatorType = id.Value, idGroup = item.idGroup });

                    else if (existingCount == 0 && item.isAllowedToView)
                        groupsOperatorTypesToInsert.Add(new OperatorTypeGroups { idOperatorType = id.Value, idGroup = item.idGroup });
                }

                OperatorTypeGroups.Set(isPathUpdate, idOperator, groupsOperatorTypesToInsert, groupsOperatorTypesToDelete);
            }
        }


        public void LoadComplete(int level = 0)
        {
            // Linked groups come first with isAllowedToView 1, followed by all other groups with
            // 0. Example: groups 1, 2 and 3 with only group 2 linked give 2→1, then 1→0 and 3→0.
            string query = "SELECT g.id idGroup, g.name groupName, g.idType groupType, 1 isAllowedToView "
                            + "FROM groups g "
                                + "LEFT JOIN operatortypegroups otg ON otg.idGroup = g.id "
                                + "WHERE otg.idOperatorType = "+ id.ToString()+" "
                            + "UNION ALL "
                            + "SELECT g.id idGroup, g.name groupName, g.idType groupType, 0 isAllowedToView "
                            + "FROM groups g "
                            + "WHERE g.id not in ( "
                                + "SELECT g.id "
                                    + "FROM groups g "
                                    + "LEFT JOIN operatortypegroups otg ON otg.idGroup = g.id "
                                    + "WHERE otg.idOperatorType = "+ id.ToString()+" "
                            + ") ";

            this.groupsRestrictions = DAL.Array<GroupsRestriction>(query);

            // Modules are loaded only for a saved profile, and a null result becomes an empty
            // array.
            if (id.HasValue)
            {
                modules = DAL.Array<OperatorTypeModules>("idOperatorType=" + id.ToString());
                modules = modules == null ? new OperatorTypeModules[0] : modules;
            }
        }
    }
}

/*
 * Keeps the many-to-many link between users and groups, with a flag for the group a visitor
 * visits. Set replaces a user's links with a given list, Get and ListGroupsByUser read the group
 * ids back, and ConvertDevice maps a row to the device-side User_Groups type.
 */
using BrileDex.iDAccess;
using System.Collections.Generic;
using System.Linq;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Associação entre usuário e grupo (departamento, grupo ou empresa)
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkUserGroups` " +
    "FOREIGN KEY (`idUser`) " +
    "REFERENCES `users` (`id`) " +
    "ON DELETE CASCADE " +
    "ON UPDATE CASCADE, " +
    "\r\nCONSTRAINT `fkUserGroups2` " +
    "FOREIGN KEY (`idGroup`) " +
    "REFERENCES `groups` (`id`) " +
    "ON DELETE CASCADE " +
    "ON UPDATE NO ACTION")]
    public class UserGroups : IConvertDevice<User_Groups>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public long idGroup { get; set; }
        /// <summary>
        /// Empresa visitada pelo visitante
        /// </summary>
        [Column]
        public bool? isVisitor { get; set; }

        /// <summary>
        /// Grava os grupos do usuário, removendo os que não estão na lista
        /// </summary>
        /// <param name="idUser">ID do usuário</param>
        /// <param name="idOperator">ID do operador</param>
        /// <param name="groups">IDs dos grupos</param>
        /// <param name="idVisitedGroup">Empresa visitada (isVisitor)</param>
        public static void Set(long? idUser, long idOperator, long[] groups, long idVisitedGroup = 0)
        {
            // A null user or a null list changes nothing, while an empty list deletes every link
            // the user has.
            if (!idUser.HasValue || groups == null)
                return;

            string ids = "";
            UserGroups[] current = DAL.Array<UserGroups>("idUser=" + idUser);
            foreach (long idGroup in groups.Distinct())
            {
                // An idVisitedGroup of 0 marks no group as visited.
                bool visitor = idVisitedGroup != 0 && idGroup == idVisitedGroup;
                UserGroups ug = current.FirstOrDefault(c => c.idGroup == idGroup);
                // A row is saved only when it is new or its flag differs. A stored null flag
                // counts as different and is rewritten.
                if (ug == null || ug.isVisitor != visitor)
                {
                    ug = ug ?? new UserGroups { idUser = idUser.Value, idGroup = idGroup };
                    ug.isVisitor = visitor;
                    DAL.Save(ug, idOperator, true, false);
                }
                // Only rows with an id above 0 go into the keep list.
                if (ug.id > 0)
                    ids += ug.id.ToString() + ",";
            }

            if (ids.Length > 0)
                ids = " AND NOT id IN(" + ids.Substring(0, ids.Length - 1) + ")";

            // Example: rows id 10 (group 1) and id 11 (group 2), with groups [2, 2]. Distinct
            // leaves 2, row 11 is kept, and the query ends with AND NOT id IN(11), which deletes
            // row 10.
            DAL.ExecuteNonQuery("DELETE FROM UserGroups WHERE idUser=" + idUser + ids);
        }

        /// <summary>
        /// IDs dos grupos do usuário
        /// </summary>
        public static long[] Get(long? idUser)
        {
            if (!idUser.HasValue)
                return new long[0];
            return ListGroupsByUser(idUser.Value).ToArray();
        }

        public static List<long> ListGroupsByUser(long idUser)
        {
            return DAL.ListValues<UserGroups>("idGroup", "idUser=" + idUser.ToString());
        }

        public User_Groups ConvertDevice()
        {
            return new User_Groups { user_id = idUser, group_id = idGroup };
        }

        public User_Groups ConvertDevice(Dictionary<long, long> convertIdsDict)
        {
            // The user id is translated through the dictionary, whose indexer throws when idUser
            // is missing. The group id is passed unchanged.
            return new User_Groups { user_id = convertIdsDict[idUser], group_id = idGroup };
        }
    }
}

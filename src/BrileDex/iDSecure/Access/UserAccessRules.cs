/*
 * Maps the access rules assigned to users, one row per user and rule, with an optional escort
 * flag. Set replaces a user's whole list, and Get reads it back with each rule's name.
 * ConvertDevice turns a row into the device API shape by translating the user id.
 */
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL =
        "CONSTRAINT `fkUserAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE CASCADE, \r\nCONSTRAINT `fkUserAccessRules2` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
    public class UserAccessRules : DALobject, IConvertDevice<User_Access_Rules>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idAccessRule { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public int? isEscort { get; set; }
        public AccessRules AccessRule => default;
        public Users User => default;
        public string name;

        public override string TAG
        {
            get { return id.ToString(); }
        }

        public UserAccessRules(){}

        public UserAccessRules(long _idRule)
        {
            this.idAccessRule = _idRule;
        }

        /// <summary>
        /// Builds unsaved entries for the given rule ids, leaving id and idUser unset so that Set
        /// fills in the user.
        /// </summary>
        public static UserAccessRules[] From(params long[] numbers)
        {
            List<UserAccessRules> l = new List<UserAccessRules>();
            for (int i = 0; i < numbers.Length; i++)
            {
                var item = new UserAccessRules(numbers[i]);
                l.Add(item);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Saves each given entry for the user, then deletes that user's rows that are not among
        /// the saved ids, so the stored list ends up matching values. An entry is bound to the user
        /// when it is new or has idUser 0. Saved ids 4 and 7 for user 9 give "DELETE ... WHERE
        /// idUser=9 AND NOT id IN(4,7)". Null or empty values, or no save returning above zero,
        /// delete all of the user's rows. A null user does nothing.
        /// </summary>
        public static void Set(long? _idUser, long idOperator, UserAccessRules[] values)
        {
            if (_idUser == null) return;

            string ids = "";
            if (values != null)
                for (int i = 0; i < values.Length; i++)
                {
                    if (!values[i].id.HasValue || values[i].idUser == 0) values[i].idUser = (long) _idUser;
                    if (DAL.Save(values[i], idOperator) > 0)
                        ids += values[i].id + ",";
                }

            if (ids.Length > 0)
                ids = " AND NOT id IN(" + ids.Substring(0, ids.Length - 1) + ")";
            DAL.ExecuteNonQuery("DELETE FROM UserAccessRules WHERE idUser=" + _idUser + ids);
        }

        public static UserAccessRules[] Get(long? _idUser)
        {
            if (_idUser == null) return null;

            List<UserAccessRules> l = new List<UserAccessRules>();
            var t = DAL.Select("SELECT uar.*,a.name\r\nFROM useraccessrules uar\r\nINNER JOIN accessrules a ON a.id = uar.idAccessRule \r\nWHERE uar.idUser =" + _idUser);
            for (int i = 0; i < t.Rows.Count; i++)
            {
                int? isEscort;

                // A null escort flag stays null; both database branches read it the same way.
                if (t.Rows[i]["isEscort"] == DBNull.Value)
                    isEscort = null;
                else if(DAL.IsMsSql)
                    isEscort = Util.GetInt(t.Rows[i]["isEscort"]);
                else
                    isEscort = Util.GetInt(t.Rows[i]["isEscort"]);

                l.Add(new UserAccessRules
                {
                    id = (long)t.Rows[i]["id"],
                    idAccessRule = (long)t.Rows[i]["idAccessRule"],
                    idUser = (long)t.Rows[i]["idUser"],
                    name = (string)t.Rows[i]["name"],
                    isEscort = isEscort
                });
            }

            return l.ToArray();
        }

        /// <summary>
        /// Looks the user id up in the dictionary, so a user missing from it throws
        /// KeyNotFoundException.
        /// </summary>
        public User_Access_Rules ConvertDevice(Dictionary<long, long> convertIdsDict)
        {
            User_Access_Rules rule = new User_Access_Rules();
            rule.access_rule_id = idAccessRule;
            rule.user_id = convertIdsDict[idUser];
            return rule;
        }
    }
}

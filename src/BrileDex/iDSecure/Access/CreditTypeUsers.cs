/*
 * Stores each user's balance for a credit type as one row keyed by user and credit type. Validate
 * keeps that pair unique by reusing the id of an existing row. LoadComplete fills the display and
 * selection fields for an edit screen, and Validate copies the selected ids back into the stored
 * keys before the duplicate check. Search joins credit types and users for a paged listing and
 * rewrites the caller's where clause through its ref parameter. SaveCtu, SaveCtuForUser and
 * SetCreditTypeUser2 set or add balances for single users or for the members of selected groups;
 * rows saved one by one are raised to zero when negative.
 */
using System.Data.Common;
using System.Runtime.Serialization;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using BrileDex.Core.Tools;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// The database removes these rows when their user or credit type is deleted. A change to a
    /// user's id cascades here, while a change to a credit type's id does not.
    /// </summary>
    [Table(
        ConstraintMySQL = "\r\nCONSTRAINT `fkCreditTypeUsers` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE,\r\nCONSTRAINT `fkCreditTypeUsers2` FOREIGN KEY(`idCreditType`) REFERENCES `creditTypes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION"
    )]
    public class CreditTypeUsers : DALobject, IDAL, Tools.IListResult<CreditTypeUsers>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public long idCreditType { get; set; }
        [Column]
        public int balance { get; set; }
        /// <summary>
        /// The fields below carry no Column attribute and serve display and selection only;
        /// EmitDefaultValue = false leaves them out of serialized output while they hold their
        /// default value.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string UserName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public long? selectedIdUser { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Users selectedUser { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CreditTypeName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public CreditTypes[] availableCreditTypes { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public long? selectedIdCreditType { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public CreditTypes selectedCreditType { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups[] availablePeoplesList { get; set; }

        /// <summary>
        /// Summarises the stored keys and balance as text, e.g. "idUser: 4 idCreditType: 2 balance:
        /// 10".
        /// </summary>
        public override string TAG
        {
            get { return "idUser: " + idUser + " idCreditType: " + idCreditType + " balance: " + balance; }
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        /// <summary>
        /// Runs only for a row that already has an id. Both lookups go through a subquery on this
        /// row's id, so they reflect the stored keys rather than the in-memory idUser and
        /// idCreditType.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            if (id.HasValue)
            {
                selectedUser = DAL.LoadWhere<Users>("id IN (SELECT idUser FROM CreditTypeUsers WHERE id=" + id + ")");
                // Defaults to an empty name and id 0 so a missing user still leaves defined
                // values; 0 is also what Validate treats as no selection.
                UserName = "";
                selectedIdUser = 0;
                if (selectedUser != null)
                {
                    UserName = selectedUser.name;
                    selectedIdUser = selectedUser.id;
                }
                // Loads the credit types offered for selection.
                availableCreditTypes = DAL.Array<CreditTypes>();
                selectedCreditType = DAL.LoadWhere<CreditTypes>("id in (SELECT idCreditType FROM CreditTypeUsers WHERE id=" + id + ")");
                CreditTypeName = "";
                selectedIdCreditType = 0;
                if (selectedCreditType != null)
                {
                    CreditTypeName = selectedCreditType.name;
                    selectedIdCreditType = selectedCreditType.id;
                }
            }
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        /// <summary>
        /// Maps the selection fields onto the stored keys, then looks for a row with the same user
        /// and credit type and adopts its id. Saving a pair that already exists therefore updates
        /// that row instead of adding a second one.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            // A null or zero selection keeps the current key; e.g. selectedIdUser 7 with idUser 3
            // stores 7.
            if (selectedIdUser != null && selectedIdUser != 0) idUser = (long)selectedIdUser;
            if (selectedIdCreditType != null && selectedIdCreditType != 0) idCreditType = (long)selectedIdCreditType;

            //Validate  duplicate unique Register by idCreditType
            var old = DAL.LoadWhere<CreditTypeUsers>("idUser = " + idUser + " and idCreditType = " + idCreditType);
            if (old != null)
                id = old.id;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal and, when DAL.IsMsSql is
        /// false, also doubles backslashes; e.g. O'Neil becomes O''Neil. Null or empty input is
        /// returned as it is.
        /// </summary>
        private static string EscapeSqlText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var escaped = text.Replace("'", "''");
            if (!DAL.IsMsSql) escaped = escaped.Replace("\\", "\\\\");
            return escaped;
        }

        /// <summary>
        /// Accepts the order text only if every comma-separated term is an identifier, optionally
        /// prefixed by one alias and a dot, optionally followed by asc or desc in any case. For
        /// example "ct.name DESC, balance" passes, while "name(1)" or "a.b.c" fails, and so does
        /// the empty term left by a trailing comma.
        /// </summary>
        private static bool IsOrderByList(string order)
        {
            foreach (var term in order.Split(','))
            {
                if (!Regex.IsMatch(term.Trim(),
                        @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?(\s+(asc|desc))?$",
                        RegexOptions.IgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one joined query over credit type users, credit types and users, runs it paged,
        /// and maps each row to a light object holding id, names, balance and credit type id. A
        /// non-empty search value replaces any incoming where, and an id_User query-string
        /// parameter narrows the result to one user. Afterwards the where passed by reference is
        /// rewritten for the caller.
        /// </summary>
        public CreditTypeUsers[] Search(ref string where, ref string searchTotal, string order, int limit,
            int offset, ref string value, long idOperator = 1)
        {
            var SQL = @"SELECT ctu.*, ct.name as CreditTypeName, u.Name as UserName,  ctu.idCreditType as idCreditType  
FROM CreditTypeUsers ctu 
INNER JOIN CreditTypes ct ON ct.id = ctu.idCreditType 
INNER JOIN Users u ON u.id = ctu.idUser ";

            // Read from the current web request's query string, so this method relies on an active
            // WCF web operation context.
            var id_User = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id_User"];
            var escapedValue = EscapeSqlText(value);

            // The same escaped value is tested against the balance, the credit type name and the
            // user name.
            if (!string.IsNullOrEmpty(value))
                where = string.Format("(ctu.balance like '%{0}%' or ct.name like '%{0}%' or u.name like '%{0}%')",
                    escapedValue);

            long filterIdUser;
            // Only a value that parses as a long is applied; anything else adds no user filter.
            if (!string.IsNullOrEmpty(id_User) && long.TryParse(id_User, out filterIdUser))
            {
                if (!string.IsNullOrEmpty(where)) where += " AND ";
                where += "ctu.idUser = " + filterIdUser;
            }

            if (!string.IsNullOrEmpty(where))
                SQL += "WHERE " + where;

            if (!string.IsNullOrEmpty(order))
            {
                // An order that fails the check is dropped without error, and the rows come back
                // unordered.
                if (IsOrderByList(order))
                    SQL += " ORDER BY " + order;
            }

            DataTable dt = DAL.Select(limit, offset, SQL, value);

            List<CreditTypeUsers> lst = new List<CreditTypeUsers>();
            string creditTypeIds = string.Empty;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Collects each row's credit type id followed by a comma, e.g. "3,5,"; duplicates
                // are kept.
                creditTypeIds += dt.Rows[i]["idCreditType"]?.ToString() + ",";
                
                lst.Add(new CreditTypeUsers
                {
                    id = Util.GetLong(dt.Rows[i]["id"]),
                    UserName = (string)dt.Rows[i]["UserName"],
                    CreditTypeName = (string)dt.Rows[i]["CreditTypeName"],
                    balance = Util.GetInt(dt.Rows[i]["balance"]),
                    idCreditType = Util.GetLong(dt.Rows[i]["idCreditType"])
                });
            }

            // Strips the ctu. and ct. aliases from every place they occur, so e.g. "ctu.balance
            // like '%5%'" becomes "balance like '%5%'".
            if (!string.IsNullOrEmpty(where))
            {
                where = where.Replace("ctu.", string.Empty).Replace("ct.", string.Empty);
                
                // Replaces every occurrence of "name like '%value%'" with the collected ids minus
                // the trailing comma; e.g. "3,5," gives "idCreditType in (3,5)". With no rows on
                // the page, the list becomes (0).
                if(!string.IsNullOrEmpty(creditTypeIds))
                    where = where.Replace($"name like '%{escapedValue}%'", $"idCreditType in ({creditTypeIds.Substring(0, creditTypeIds.Length - 1)})");
                else where = where.Replace($"name like '%{escapedValue}%'", $"idCreditType in (0)");
            }

            return lst.ToArray();
        }

        /// <summary>
        /// Sets or adds to one user's balance for one credit type, creating the row when the pair
        /// has none. A positive addBalance is added to the current balance; otherwise the balance
        /// is replaced by newBalance. The result is raised to 0 if negative: balance 5 with
        /// addBalance 3 gives 8, and addBalance 0 with newBalance -2 gives 0.
        /// </summary>
        public static void SaveCtu(long idUser, long idCreditType, int newBalance, int addBalance, long idOperator)
        {
            LogFile.Info("idOperator: " + idOperator + "|idUser: " + idUser + "|idCreditType: " + idCreditType + "|newBalance: " + newBalance + "|addBalance: " + addBalance);
            // A zero id on either side means nothing is selected, so the call is only logged.
            if(idUser == 0 || idCreditType == 0) return;

            var ctu = DAL.LoadWhere<CreditTypeUsers>("idUser = " + idUser + " and idCreditType = " + idCreditType);
            
            if (ctu != null)
            {
                if (addBalance > 0)
                {
                    ctu.balance += addBalance;
                }
                else
                {
                    ctu.balance = newBalance;
                }

                if (ctu.balance < 0)
                    ctu.balance = 0;

                DAL.Save(ctu, idOperator);
            }
            else
            {
                // A new row starts at balance 0, so adding addBalance leaves exactly addBalance.
                CreditTypeUsers item = new CreditTypeUsers();
                item.idUser = idUser;
                item.idCreditType = idCreditType;

                if (addBalance > 0)
                {
                    item.balance += addBalance;
                }
                else
                {
                    item.balance = newBalance;
                }

                if (item.balance < 0)
                    item.balance = 0;

                DAL.Save(item, idOperator);
            }
        }

        /// <summary>
        /// Applies SaveCtu to each listed user with the same credit type and amounts; a null or
        /// empty list does nothing.
        /// </summary>
        internal static void SaveCtuForUser(long[] usersList, SetCreditTypeUserData data, long idOperator)
        {
            if (usersList != null && usersList.Count() > 0)
            {
                foreach (var idUs in usersList)
                {
                    SaveCtu(idUs, data.idCreditType, data.newBalance, data.addBalance, idOperator);
                }
            }
        }
        /// <summary>
        /// For each group, first updates in one statement the existing rows of this credit type for
        /// members whose isVisitor is 0 or null, then creates rows for non-deleted members that
        /// have none yet. The update must run first: rows created afterwards already carry the
        /// amount, and updating after them would add addBalance a second time.
        /// </summary>
        private static void SaveCtuForGroup(long[] groupsList, SetCreditTypeUserData data, long idOperator)
        {
            if (groupsList != null && groupsList.Count() > 0)
            {
                foreach (var idGroup in groupsList)
                {
                    var select = "update creditTypeUsers set balance = ";
                    // Uses the same rule as SaveCtu: balance + addBalance when addBalance is
                    // positive, else newBalance; e.g. addBalance 10 gives "set balance =  balance
                    // + 10".
                    if (data.addBalance > 0)
                    {
                        select += " balance + " + data.addBalance;
                    }
                    else
                    {
                        select += data.newBalance;
                    }
                    select += " where idUser in (select idUser from userGroups where (isVisitor = 0 or isVisitor is null) and idGroup = " + idGroup + ") AND idCreditType=" + data.idCreditType;

                    DAL.ExecuteNonQuery(select);

                    // Picks non-deleted members of the group that have no row at all for this
                    // credit type.
                    select = @"select u.id from users u
                        inner join usergroups ug on ug.idUser = u.id
                        where ug.idGroup = " + idGroup + " and u.deleted = 0 and u.id not in (select distinct idUser from credittypeusers as ct where ct.idCreditType = " + data.idCreditType + ")";
                    var usersList = DAL.ToArray<long>(select);

                    if (usersList != null && usersList.Count() > 0)
                    {
                        foreach (var idUs in usersList)
                        {
                            CreditTypeUsers item = new CreditTypeUsers();
                            item.idUser = idUs;
                            item.idCreditType = data.idCreditType;

                            // New rows follow the same start-at-zero and clamp rule as SaveCtu.
                            if (data.addBalance > 0)
                            {
                                item.balance += data.addBalance;
                            }
                            else
                            {
                                item.balance = data.newBalance;
                            }

                            if (item.balance < 0)
                                item.balance = 0;

                            DAL.Save(item, idOperator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the group routine over people groups, visitor groups, departments and companies in
        /// that order, logging before each; a null list is skipped. A user in two selected groups
        /// is updated once per group, so a positive addBalance is added once for each of those
        /// groups.
        /// </summary>
        public static void SetCreditTypeUser2(SetCreditTypeUserData data, long idOperator)
        {
            LogFile.Info("idOperator: " + idOperator + "|" + "PeopleGroups");
            SaveCtuForGroup(data.selectedPeopleGroups, data, idOperator);

            LogFile.Info("idOperator: " + idOperator + "|" + "VisitorGroups");
            SaveCtuForGroup(data.selectedVisitorGroups, data, idOperator);

            LogFile.Info("idOperator: " + idOperator + "|" + "Departaments");
            SaveCtuForGroup(data.selectedDepartaments, data, idOperator);

            LogFile.Info("idOperator: " + idOperator + "|" + "Companies");
            SaveCtuForGroup(data.selectedCompanies, data, idOperator);

            LogFile.Info("idOperator: " + idOperator + "|" + "End");
        }
    }
}

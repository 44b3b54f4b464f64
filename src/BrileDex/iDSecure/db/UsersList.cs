/*
 * Runs the paged user search behind a grid and turns each row into a UsersList with localized
 * Yes/No flags. Search joins the caller's where fragment, the free-text value and filters from the
 * current web request's query string. It limits rows by the operator type's group rights and reads
 * them through DAL, with value bound as @value1. It needs WebOperationContext.Current, so it only
 * works inside a web request. It also rewrites where, searchTotal and value by reference: value
 * becomes the LIKE pattern, and where and searchTotal become COUNT queries.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe de Usuários.
    /// </summary>
    public class UsersList : IListResult<UsersList>
    {
        #region Properties

        /// <summary>
        /// ID do Usuário.
        /// </summary>
        public long id;

        /// <summary>
        /// Nome do Usuário.
        /// </summary>
        public string name;

        /// <summary>
        /// E-mail do Usuário.
        /// </summary>
        public string email;

        /// <summary>
        /// Matrícula do Usuário.
        /// </summary>
        public string registration;

        /// <summary>
        /// CPF do Usuário.
        /// </summary>
        public string cpf;

        /// <summary>
        /// ID do Dispositivo.
        /// </summary>
        public long idDevice;

        /// <summary>
        /// RG do Usuário.
        /// </summary>
        public string rg;

        /// <summary>
        /// Position text from u.cargo; the same column is one of the default free-text search
        /// fields.
        /// </summary>
        public string cargo;

        /// <summary>
        /// Telefone do Usuário.
        /// </summary>
        public string phone;

        /// <summary>
        /// Data limite de acesso.
        /// </summary>
		public DateTime? dateLimit;

        /// <summary>
        /// Se está na lista negra.
        /// </summary>
        public string blackList;

        /// <summary>
        /// Se está inativo.
        /// </summary>
        public string inativo;

        /// <summary>
        /// Se é administrador.
        /// </summary>
        public string admin;

        /// <summary>
        /// Tipo do Usuário.
        /// </summary>
        public long idType;
        #endregion
        #region Methods
        /// <summary>
        /// Parses a hex string and returns its four bytes in BitConverter order as uppercase
        /// two-digit hex. On a little-endian machine "1A2B" becomes 0x00001A2B, with bytes 2B 1A 00
        /// 00, so the result is "2B1A0000".
        /// </summary>
        private static string LittleEndian(string num)
        {
            // Throws FormatException on non-hex text and OverflowException on more than eight hex
            // digits; "FFFFFFFF" parses as -1.
            int number = Convert.ToInt32(num, 16);
            byte[] bytes = BitConverter.GetBytes(number);
            string retval = "";
            foreach (byte b in bytes)
                retval += b.ToString("X2");
            return retval;
        }

        /// <summary>
        /// Faz a busca para montar o Grid na página principal
        /// </summary>
        /// <param name="where">Parte em SQL da busca.</param>
        /// <param name="searchTotal">Parte em SQL da busca para calcular o total de registros.</param>
        /// <param name="value">Busca genérica.</param>
        /// <param name="limit">Número máximo de registros.</param>
        /// <param name="offset">Número de registros a serem pulados.</param>
        /// <returns>Array contendo o resultado da busca em SQL.</returns>
        public UsersList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            // Each query parameter is read from the current request, and a missing one is null.
            // OnlyIdList keeps only digits and commas, so "1, 2x" becomes "1,2".
            var idType = OnlyIdList(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"]);
            var inativo = OnlyIdList(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["inactive"]);
            var blacklist = OnlyIdList(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["blacklist"]);
            // statusFoto is not filtered because further down it is only compared with literals.
            var statusFoto = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["statusFoto"];

            /* Parâmetros para a nova implementação de busca */
            var groups = OnlyIdList(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["groups"]);
            var notSelect = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["notselect"];
            var paramSearch = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["paramSearch"];
            // filterCol chooses what is searched: one normal column, cards, custom fields, or all
            // of them for any other value, including null.
            var filterCol = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["filterCol"];

            where = string.IsNullOrEmpty(where) ? string.Empty : "u." + where.TrimStart();
            // Removing %, quotes and = keeps the term as plain text for the LIKE pattern built
            // below; "a%b'c" becomes "abc".
            value = string.IsNullOrEmpty(value) ? string.Empty : ClearInput(value, new[] { "%", "'", "=", "\"" });

            if (!string.IsNullOrEmpty(where))
                where += " AND ";

            // idType goes straight into an equality test. searchTotal is replaced with this
            // condition only when idType is given; otherwise the caller's value is kept.
            if (!string.IsNullOrEmpty(idType))
            {
                where += "u.idType=" + idType + " AND u.deleted=0";
                searchTotal = "u.idType=" + idType + " AND u.deleted=0";
            }
            else
                where += " u.deleted=0 ";

            // These flags decide whether the Cards and ConfigFieldsValues joins are added, so the
            // c and cgv aliases exist whenever the where text uses them.
            var customFields = false;
            var Cards = false;
            if (!string.IsNullOrEmpty(value))
            {
                // At this point where always holds a deleted test, so the search group is always
                // joined with AND.
                if (!string.IsNullOrEmpty(where))
                    where += " AND ";
                where += "(";

                var searchNormalFields = new List<string>(new string[] {
                    "name", "registration", "rg", "cpf", "cargo", "veiculo_placa"
                });

                // In custom document mode cpfReal is searched too. When it is the chosen column
                // only digits are kept, so "123.456.789-00" becomes "12345678900"; a value with no
                // digits is left unchanged.
                if (Users.IsCustomDocumentMode())
                {
                    searchNormalFields.Add("cpfReal");

                    //Remove os caracteres extras caso seja no formato de busca cpfReal
                    if (filterCol == "cpfReal")
                    {
                        string cpfClear = new string(value.Where(c => c >= '0' && c <= '9').ToArray());
                        if (cpfClear.Length > 0)
                            value = cpfClear;
                    }
                }

                // A known column name searches that single column through @value1.
                if (searchNormalFields.Contains(filterCol))
                    where += "u." + filterCol + " LIKE @value1";
                else if (filterCol == "cards")
                {
                    // Leading zeros are dropped and the term is written into the SQL text as a
                    // substring match, so "000123" matches card numbers containing "123".
                    var value2 = value.TrimStart(new[] { '0' });
                    where += "c.number LIKE '%" + value2 + "%'" + " OR c.numberStr LIKE '%" + value2 + "%'";
                    Cards = true;
                }
                else if (filterCol == "customFields")
                {
                    where += "cgv.FieldText LIKE @value1";
                    customFields = true;
                }
                else
                {
                    // For any other filterCol every normal column is ORed, followed by card
                    // numbers and custom field text, for example "u.name LIKE @value1 OR
                    // u.registration LIKE @value1 ... OR cgv.FieldText LIKE @value1".
                    var first = true;
                    foreach (var field in searchNormalFields)
                    {
                        if (!first)
                            where += " OR ";
                        else
                            first = false;

                        where += "u." + field + " LIKE @value1";
                    }

                    var value2 = value.TrimStart(new[] { '0' });
                    where += " OR c.number LIKE '%" + value2 + "%'" + " OR c.numberStr LIKE '%" + value2 + "%'";

                    where += " OR cgv.FieldText LIKE @value1";

                    Cards = true;
                    customFields = true;
                }

                // The term is wrapped for a contains match. Because value is passed by reference,
                // the caller gets "%abc%", the same text bound here as @value1.
                value = "%" + value + "%";
                where += ")";
            }

            // DISTINCT is needed because the group, card and custom field joins can return one
            // user several times.
            string queryCustom = " SELECT DISTINCT u.id, u.name, u.email, u.registration, u.cpf, u.idDevice, u.rg, u.cargo, u.phone, u.dateLimit, u.blackList, u.inativo, u.admin, u.idType "
                + " FROM Users u "
                + " LEFT JOIN UserGroups g ON u.id = g.idUser "
                + " LEFT JOIN Groups gs ON g.idGroup = gs.id ";
            if (Cards)
                queryCustom += " LEFT JOIN Cards c ON u.id = c.idUser ";
            if (customFields)
                queryCustom += " LEFT JOIN ConfigFieldsValues cgv ON u.id = cgv.IdRecord ";
            queryCustom += "WHERE ";

            // Loads the operator's type. The first element is read without a check, so an operator
            // id with no matching row fails here.
            var oListOper = DAL.Array<OperatorTypes>("SELECT ot.id, ot.name, ot.restrictGroups, ot.allowVisitors, ot.allowPersons " +
                                                        "FROM operators o " +
                                                        "INNER JOIN operatortypes ot ON o.idType = ot.id " +
                                                        "WHERE o.id = " + idOperator.ToString());
            bool oRestrictGroups = oListOper[0].restrictGroups;
            string groupParam = "";

            // groups came through OnlyIdList, so groupParam holds a plain id list from the query
            // string.
            if (groups != null && groups.Length > 0)
                groupParam = "g.idGroup in (" + groups + ")";

            // For a type with restrictGroups, an empty group request falls back to the groups
            // granted to that type. Users with no group are included only if the requested user
            // type is allowed.
            if (oRestrictGroups)
            {
                var lAllowGroupPerm = DAL.ToList<long>("SELECT idGroup FROM operatortypegroups WHERE idOperatorType = " + oListOper[0].id.ToString());
                if (groups == null || groups.Length == 0)
                    groups = string.Join(",", lAllowGroupPerm.ToArray());

                // These are exact string tests: "0" means persons, "1" visitors and "01" both. A
                // null idType, "1,0" or any other value gives false.
                var allowUserType = (idType == "1" && oListOper[0].allowVisitors) ||
                                    (idType == "0" && oListOper[0].allowPersons) ||
                                    (idType == "01" && oListOper[0].allowPersons && oListOper[0].allowVisitors);

                var hasGroupToSearch = (groups != null && groups.Length > 0);

                // Through the LEFT JOIN a user without groups has a NULL g.idGroup. The last case
                // combines two contradictory tests, so no row matches.
                if (hasGroupToSearch && allowUserType)
                    groupParam = "(g.idGroup in (" + groups + ") OR g.idGroup is NULL)";
                else if (hasGroupToSearch)
                    groupParam = "g.idGroup in (" + groups + ")";
                else if (allowUserType)
                    groupParam = "g.idGroup is NULL";
                else
                    groupParam = "g.idGroup is NULL AND g.idGroup is NOT NULL"; // Nãor retornar nada, caso o operador não tenha direito de consultar pessoas e visitantes.
            }

            // The inativo and blacklist lists filter with IN; for example, "0,1" keeps both
            // states.
            if (inativo != null)
            {
                CreateParam(ref where, "AND", new[] { "u.inativo in (" + inativo + ")" });
            }

            if (blacklist != null)
            {
                CreateParam(ref where, "AND", new[] { "u.blacklist in (" + blacklist + ")" });
            }

            // "0" keeps users with no face state and "1" keeps state 1. Any other value keeps
            // users whose state is set but is not 1.
            if (statusFoto != null)
            {
                if (statusFoto == "0")
                {
                    CreateParam(ref where, "AND", new[] { "u.photoIdFaceState is NULL" });
                }
                else if (statusFoto == "1")
                {
                    CreateParam(ref where, "AND", new[] { "u.photoIdFaceState = 1" });
                }
                else
                {
                    CreateParam(ref where, "AND", new[] { "u.photoIdFaceState is NOT NULL" });
                    CreateParam(ref where, "AND", new[] { "u.photoIdFaceState <> 1" });
                }
            }

            // A length above one means a group condition was built; the empty string leaves where
            // untouched.
            if (groupParam.Length > 1)
                CreateParam(ref where, "AND", new[] { groupParam });

            string order2 = "";
            // An order that passes IsSafeOrder is prefixed with the alias, so "name desc" gives "
            // ORDER BY u.name desc". Anything else sorts by name.
            if (!string.IsNullOrEmpty(order) && IsSafeOrder(order))
                CreateParam(ref order2, "ORDER BY", new[] { "u." + order });
            else
                CreateParam(ref order2, "ORDER BY", new[] { "u.name" });

            // The final SQL is the select text, then where, then order. value fills @value1, and
            // limit and offset go to DAL for paging.
            DataTable data = DAL.Select(limit, offset, queryCustom + where + order2, value);

            // When the MSSql2008 setting is true and limit is positive, the code slices the table
            // itself. Offset 20 and limit 10 copy rows 20 to 29, or fewer if the table ends
            // earlier.
            if (Convert.ToBoolean(Config.Values[Parameters.dbMSSql2008, false]) && limit > 0)
            {
                // Clone copies only the column schema, so temp starts empty with matching columns.
                DataTable temp = data.Clone();
                for (int i = offset; i < limit + offset && i < data.Rows.Count; i++)
                {
                    temp.Rows.Add(data.Rows[i].ItemArray);
                }
                data.Clear();
                data = temp.Copy();
            }

            // Flags become translated Yes or No text, and a DBNull dateLimit becomes null; other
            // columns go through the Util converters.
            var l = new List<UsersList>();
            for (int i = 0; i < data.Rows.Count; i++)
            {
                string blackList = Localization.Translate("No");
                if (Util.GetBool(data.Rows[i]["blackList"]))
                    blackList = Localization.Translate("Yes");

                string inativoStr = Localization.Translate("No");
                if (Util.GetBool(data.Rows[i]["inativo"]))
                    inativoStr = Localization.Translate("Yes");

                string admin = Localization.Translate("No");
                if (Util.GetBool(data.Rows[i]["admin"]))
                    admin = Localization.Translate("Yes");

                l.Add(new UsersList()
                {
                    id = Util.GetLong(data.Rows[i]["id"]),
                    name = Util.GetString(data.Rows[i]["name"]),
                    email = Util.GetString(data.Rows[i]["email"]),
                    registration = Util.GetString(data.Rows[i]["registration"]),
                    cpf = Util.GetString(data.Rows[i]["cpf"]),
                    idDevice = Util.GetLong(data.Rows[i]["idDevice"]),
                    rg = Util.GetString(data.Rows[i]["rg"]),
                    cargo = Util.GetString(data.Rows[i]["cargo"]),
                    phone = Util.GetString(data.Rows[i]["phone"]),
                    dateLimit = (data.Rows[i]["dateLimit"] != DBNull.Value) ? Util.GetDate(data.Rows[i]["dateLimit"]) : (DateTime?)null,
                    blackList = blackList,
                    inativo = inativoStr,
                    admin = admin,
                    idType = Util.GetLong(data.Rows[i]["idType"])
                });
            }

            // With a group condition, where becomes a distinct-user count over the same joins.
            // searchTotal becomes a count joined only to UserGroups.
            if (groupParam.Length > 1)
            {
                where = "SELECT Count(distinct(u.id)) " +
                        "FROM Users u " +
                        "left join UserGroups g on u.id = g.idUser " +
                        "left join Groups gs on g.idGroup = gs.id " +
                        "left join ConfigFieldsValues cgv on u.id = cgv.IdRecord " +
                        (Cards ? "left join Cards c on u.id = c.idUser " : "") +
                        "WHERE " + where;

                searchTotal = "SELECT Count(distinct(u.id)) " +
                              "FROM Users u " +
                              "left join UserGroups g on u.id = g.idUser " +
                              "WHERE " + searchTotal;
            }
            else
            {
                // Without one, users matched directly are UNIONed with users that own vehicles
                // under the same conditions. UNION removes duplicate ids before COUNT runs.
                string countQuery = "SELECT COUNT(*) FROM (SELECT distinct u.id " +
                          " FROM Users u " +
                          " LEFT JOIN UserGroups ug ON ug.idUser = u.id " +
                          " LEFT JOIN Groups gs ON gs.id = ug.idGroup " +
                          " LEFT JOIN ConfigFieldsValues cgv ON u.id = cgv.IdRecord ";
                if (Cards)
                    countQuery += " LEFT JOIN Cards c ON u.id = c.idUser ";
                countQuery += " WHERE " + where;
                countQuery += " union SELECT distinct u.id FROM Users u inner join vehicles vehic on u.id = vehic.iduser LEFT JOIN ConfigFieldsValues cgv ON u.id = cgv.IdRecord" + (Cards ? " LEFT JOIN Cards c ON u.id = c.idUser" : "") + " where " + where;
                // This extra idType test is appended after the second SELECT of the union.
                if (!string.IsNullOrEmpty(idType))
                    countQuery += " AND u.idType =" + idType;
                countQuery += ") e";
                where = countQuery;

                // A searchTotal of two or more characters is kept as the count filter; otherwise
                // the count covers every row of Users.
                if (searchTotal != null && searchTotal.Length > 1)
                {
                    searchTotal = "SELECT Count(distinct(u.id)) " +
                                  "FROM Users u WHERE " + searchTotal;
                }
                else
                {
                    searchTotal = "SELECT Count(distinct(u.id))" +
                                  " FROM Users u ";
                }
            }

            return l.ToArray();
        }

        private void CreateParam(ref string concat, String type, String[] fields, string compare = null, bool isFirst = false, string[] values = null, bool isValues = false)
        {
            foreach (var f in fields)
            {
                if (string.IsNullOrEmpty(compare))
                    concat += (isFirst) ? string.Format("{0}", f) : string.Format(" {0} {1}", type, f);
                else
                {
                    if (values != null)
                    {
                        foreach (var v in values)
                            if (!string.IsNullOrEmpty(v))
                                concat += (isFirst) ? string.Format(" {0} {1} '{2}%'", f, compare, v) : string.Format(" {0} {1} {2} '{3}%'", type, f, compare, v);
                    }
                    else
                        if (!isValues)
                        concat += (isFirst) ? string.Format("{0} {1} @value1", f, compare) : string.Format(" {0} {1} {2} @value1", type, f, compare);
                }
            }
        }

        /// <summary>
        /// Limpa alguns caracteres de uma string.
        /// </summary>
        /// <param name="input">String de entrada.</param>
        /// <param name="characters">Lista de caracteres que se deseja limpar.</param>
        /// <returns>String limpa.</returns>
        private string ClearInput(string input, string[] characters)
        {
            // Null or empty input is returned as it is; otherwise each listed string is removed
            // wherever it occurs.
            if (!string.IsNullOrEmpty(input))
            {
                foreach (string c in characters)
                {
                    input = input.Replace(c, string.Empty);
                }
            }

            return input;
        }

        /// <summary>
        /// Mantém apenas dígitos e vírgulas de uma lista de IDs.
        /// </summary>
        /// <param name="input">String de entrada.</param>
        /// <returns>String contendo apenas dígitos e vírgulas.</returns>
        private static string OnlyIdList(string input)
        {
            if (input == null)
                return null;
            // Returns null for null input, and an empty string when nothing remains, for example
            // from "abc".
            return new string(input.Where(c => (c >= '0' && c <= '9') || c == ',').ToArray());
        }

        /// <summary>
        /// Verifica se a ordenação contém apenas um nome de coluna e a direção.
        /// </summary>
        /// <param name="order">Ordenação solicitada.</param>
        /// <returns>True caso a ordenação seja válida.</returns>
        private static bool IsSafeOrder(string order)
        {
            // Accepts one word of letters, digits or underscores with an optional asc or desc,
            // ignoring case: "name DESC" passes, "name, id" does not.
            return Regex.IsMatch(order, @"^\s*\w+(\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase);
        }
        #endregion
    }
}

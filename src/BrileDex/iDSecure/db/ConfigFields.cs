/*
 * Defines the custom user fields stored in configfields: each row gives a label, a type, a length,
 * whether it is required, a language and the screen group it belongs to. Search turns free text
 * into a WHERE clause. The clause joins a label LIKE with IN filters on Required, Language and
 * TypeField, chosen by which translated option names contain the text. The static helpers list the
 * fields for a user type, or all of them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    [TableAttribute]
    public class ConfigFields : DALobject, IDALCheck, IListResult<ConfigFields>
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            // For databases below version 117, every ExpiresUser value other than 1 becomes 0.
            if (Versao < 117)
            {
                DAL.ExecuteNonQuery2(db,
                $"UPDATE configfields SET {nameof(ExpiresUser)} = 0 WHERE {nameof(ExpiresUser)} <> 1");
            }
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? Id { get; set; }

        [Column]
        public bool Required { get; set; }

        [Column]
        public bool ExpiresUser { get; set; }

        /// <summary>
        /// Search matches this against the values 'string', 'bool' and 'numeric'.
        /// </summary>
        [Column(4000)]
        public string TypeField { get; set; }

        [Column]
        public string LengthField { get; set; }

        /// <summary>
        /// The user-type helpers match this with LIKE on PESSOA or VISITANTE.
        /// </summary>
        [Column]
        public string GroupScreen { get; set; }

        [Column]
        public string Label { get; set; }

        [Column]
        public string Language { get; set; }


        public override string TAG => string.Format("{0}: {1}", nameof(db.ConfigFields), this.Label);

        public ConfigFields[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            // An empty search leaves where as the caller passed it.
            if (!String.IsNullOrEmpty(value))
            {

                // Every value ends with a comma so matches can be joined; e.g. if the translations
                // of enUS and esES both contain the text, filterLanguage becomes
                // "'en_US','es_ES'," and the last comma is cut off before it goes into IN (...).
                Dictionary<string, string> Language = new Dictionary<string, string>
                {
                    { "ptBR", "'pt_BR'," },
                    { "enUS", "'en_US'," },
                    { "esES", "'es_ES'," }
                };

                // Feeds filterRequired: the translated flag names map to Required values 0 and 1.
                Dictionary<string, string> ForbiddenOrAllwoedResources = new Dictionary<string, string>
                {
                    { "FlgDisabled", "0," },
                    { "FlgEnabled", "1," }
                };

                // Despite its name, this map feeds filterTypeField with TypeField values.
                Dictionary<string, string> Required = new Dictionary<string, string>
                {
                    { "TypeString", "'string'," },
                    { "TypeBool", "'bool'," },
                    { "TypeNumber", "'numeric'," }
                };

                string filterLanguage = String.Empty;
                string filterRequired = String.Empty;
                string filterTypeField = String.Empty;

                GetFilter(Language, value, ref filterLanguage);
                GetFilter(ForbiddenOrAllwoedResources, value, ref filterRequired);
                GetFilter(Required, value, ref filterTypeField);

                where = $"Label LIKE '%{(DAL.IsMySql ? value.Replace("\\", "\\\\") : value).Replace("'", "''")}%' ";

                // The extra clauses are joined with OR, so each match adds rows to the label
                // match.
                if (!String.IsNullOrEmpty(filterRequired))
                {
                    where += $"OR Required IN ({filterRequired.Substring(0, filterRequired.Length - 1)}) ";
                }

                if (!String.IsNullOrEmpty(filterLanguage))
                {
                    where += $"OR Language IN ({filterLanguage.Substring(0, filterLanguage.Length - 1)}) ";
                }

                if (!String.IsNullOrEmpty(filterTypeField))
                {
                    where += $"OR TypeField IN ({filterTypeField.Substring(0, filterTypeField.Length - 1)}) ";
                }
            }

            return DAL.Array<db.ConfigFields>(where, order, limit, offset, value);
        }

        /// <summary>
        /// Case-insensitive match: the option is taken if its translated name contains the search
        /// text, and its value is appended to filter.
        /// </summary>
        private void GetFilter(Dictionary<string, string> objects, string search, ref string filter)
        {
            foreach (var item in objects)
            {
                if (Localization.Translate(item.Key).ToUpper().Contains(search.ToUpper()))
                {
                    filter += item.Value;
                }
            }
        }

        public static  List<ConfigFields> GetConfigFieldsByUserType(UserTypeID userType)
        {
            // Padrao maps to PESSOA; every other user type maps to VISITANTE.
            var userTypeName = userType == UserTypeID.Padrao ? nameof(UserType.PESSOA) : nameof(UserType.VISITANTE);

            return DAL.List<ConfigFields>($"SELECT * FROM configfields cf WHERE cf.GroupScreen LIKE '%{userTypeName}%'");
        }

        public static List<ConfigFields> GetConfigFieldsByUserType(int userType)
        {
            // Same mapping as the overload above, done on the raw int.
            var userTypeName = userType == (int)UserTypeID.Padrao ? nameof(UserType.PESSOA) : nameof(UserType.VISITANTE);

            return DAL.List<ConfigFields>($"SELECT * FROM configfields cf WHERE cf.GroupScreen LIKE '%{userTypeName}%'");
        }

        //Obtém lista de todos os configfields
        public static List<ConfigFields> GetConfigFields()
        {
            return DAL.List<ConfigFields>($"SELECT * FROM configfields");
        }
    }
}

using BrileDex.Core.Resources;
using BrileDex.iDSecure.Tools;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe de associação entre Usuário e Regra de Identificação.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkUserIdentificationRules` " +
    "FOREIGN KEY (`idIdentificationRule`) " +
    "REFERENCES `identificationrules` (`id`) " +
    "ON DELETE CASCADE " +
    "ON UPDATE NO ACTION, " +
    "\r\nCONSTRAINT `fkUserIdentificationRules2` " +
    "FOREIGN KEY (`idUser`) " +
    "REFERENCES `users` (`id`) " +
    "ON DELETE CASCADE " +
    "ON UPDATE CASCADE")]
    public class UserIdentificationRules
    {
        #region Propriedades

        /// <summary>
        /// ID.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        /// <summary>
        /// ID da Regra de Identificação.
        /// </summary>
        [Column]
        public long idIdentificationRule { get; set; }

        /// <summary>
        /// ID do Usuário.
        /// </summary>
        [Column]
        public long idUser { get; set; }

        /// <summary>
        /// Regra de Identificação.
        /// </summary>
        public IdentificationRules IdentificationRule
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Usuário.
        /// </summary>
        public Users User
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Nome da regra de identificação
        /// </summary>
        public string name;
        
        #endregion

        #region Construtores
        /// <summary>
        /// Construtor default.
        /// </summary>
        public UserIdentificationRules()
        {

        }

        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="_idRule">ID da Regra de Identificação.</param>
        public UserIdentificationRules(long _idRule)
        {
            idIdentificationRule = _idRule;
        }
        #endregion

        #region Métodos Estáticos

        /// <summary>
        /// Método para salvar as regras de identificação para um usuário.
        /// </summary>
        /// <param name="_idUser">ID do Usuário.</param>
        /// <param name="idOperator">ID do operador.</param>
        /// <param name="values">Regras de identificação a ser salvos.</param>
        public static void Set(long? _idUser, long idOperator, UserIdentificationRules[] values)
        {
            // A missing user or a null array changes nothing. An empty array keeps no row, so
            // every rule of the user is deleted.
            if (_idUser.HasValue == false)
                return;
            if (values == null)
                return;
            string ids = "";

            if (values != null)
                for (int i = 0; i < values.Length; i++)
                {
                    // New entries and entries with idUser 0 take the given user. An entry that
                    // already has an id and a nonzero idUser keeps its own idUser.
                    if (!values[i].id.HasValue || values[i].idUser == 0)
                        values[i].idUser = _idUser.Value;
                    // Every entry is saved, and repeated rule IDs are not merged. Only entries
                    // whose save returns a positive value have their id kept, so the rest of this
                    // user's rows are deleted below.
                    if (DAL.Save<UserIdentificationRules>(values[i], idOperator, true, false) > 0)
                        ids += values[i].id.ToString() + ",";
                }

            // For kept ids 3 and 8 the filter is " AND NOT id IN(3,8)".
            if (ids.Length > 0)
                ids = " AND NOT id IN(" + ids.Substring(0, ids.Length - 1) + ")";

            DAL.ExecuteNonQuery("DELETE FROM UserIdentificationRules WHERE idUser=" + _idUser + ids);
        }

        /// <summary>
        /// Retorna as regas de identificação de um usuário.
        /// </summary>
        /// <param name="_idUser">ID do Usuário.</param>
        /// <returns></returns>
        public static UserIdentificationRules[] Get(long? _idUser)
        {
            // Gives null for a missing user, but an empty array for a user with no rules.
            if (_idUser.HasValue == false)
                return null;

            var l = new List<UserIdentificationRules>();
            // The inner join leaves out rows whose rule is absent from Identificationrules. A
            // DBNull name or a non-Int64 id column makes the casts below throw
            // InvalidCastException.
            DataTable data = DAL.Select("SELECT uar.*,a.name\r\nFROM userIdentificationrules uar\r\nINNER JOIN Identificationrules a ON a.id = uar.idIdentificationRule \r\nWHERE uar.idUser =" + _idUser);
            for (int i = 0; i < data.Rows.Count; i++)
            {
                l.Add(new UserIdentificationRules()
                {
                    id = (long)data.Rows[i]["id"],
                    idIdentificationRule = (long)data.Rows[i]["idIdentificationRule"],
                    idUser = (long)data.Rows[i]["idUser"],
                    name = (string)data.Rows[i]["name"]
                });
            }

            return l.ToArray();
        }

        /// <summary>
        /// "Converte" IDs para o objeto UserIdentificationRules.
        /// </summary>
        /// <param name="numbers">IDs de grupos.</param>
        /// <returns>Um array de UserIdentificationRules.</returns>
        public static UserIdentificationRules[] From(params long[] numbers)
        {
            var list = new List<UserIdentificationRules>();
            // Each entry has no id, so Set inserts it as a new row. A null array passed directly
            // throws NullReferenceException here.
            for (int i = 0; i < numbers.Length; i++)
            {
                list.Add(new UserIdentificationRules(numbers[i]));
            }
            return list.ToArray();
        }
        #endregion
    }
}

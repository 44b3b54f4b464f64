using System.Data.Common;
using System.Data.SqlClient;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe de Restrição por Grupo.
    /// </summary>
    public class GroupsRestriction : DALobject
    {
        /// <summary>
        /// ID do Grupo.
        /// </summary>
        [Column]
        public long idGroup { get; set; }

        /// <summary>
        /// Nome do Grupo.
        /// </summary>
        [Column]
        public string groupName { get; set; }

        /// <summary>
        /// Tipo do Grupo, 0-Pessoas, 1-Visitantes.
        /// </summary>
        [Column]
        public int groupType { get; set; }

        /// <summary>
        /// Permissão de Visualização de Grupo para operador.
        /// </summary>
        [Column]
        public bool isAllowedToView { get; set; }

        /// <summary>
        /// Identificador único do objeto.
        /// </summary>
        public override string TAG
        {
            get
            {
                // groupName must be set before TAG is read, because calling ToString on a null
                // groupName throws a NullReferenceException.
                return groupName.ToString();
            }
        }
    }
}

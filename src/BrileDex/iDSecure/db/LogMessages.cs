using System;
using System.Data.Common;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.db
{
	/// <summary>
	/// Classe de mensagens de log.
	/// </summary>
    [Table]
    public class LogMessages : DALobject, IDAL
    {
		/// <summary>
		/// ID do log.
		/// </summary>
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? id
		{
			get;
			set;
		}

		/// <summary>
		/// ID do Log 
		/// </summary>
		[Column]
		public long idLog
		{
			get;
			set;
		}

		/// <summary>
		/// ID do operador.
		/// </summary>
		[Column]
		public long idOperator
		{
			get;
			set;
		}

		/// <summary>
		/// Data do log.
		/// </summary>
		[Column]
		public DateTime time
		{
			get;
			set;
		}

		/// <summary>
		/// Informação da mensagem de log.
		/// </summary>
		[Column(100)]
		public string info
		{
			get;
			set;
		}

		/// <summary>
		/// Verifica se um registro pode ser apagado.
		/// </summary>
		/// <param name="id">ID do registro.</param>
		/// <param name="idOperator">ID do operador.</param>
		public void CanDelete(long id, long idOperator)
        {

        }

        /// <summary>
        /// Operações a serem realizadas após terminar de carregar o registro do banco de dados.
        /// </summary>
        public void LoadComplete(int level=0)
        {
        }

		/// <summary>
		/// Chamado imediatamente após acabar de salvar ou alterar um registro da classe.
		/// </summary>
		/// <param name="isPathUpdate">True caso seja uma atualização, false caso seja um registro novo.</param>
		/// <param name="idOperator">ID do operador.</param>
		public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

		/// <summary>
		/// Método para validar se os dados passados para a classe são válidos.
		/// </summary>
		/// <param name="db">Uma conexão com o banco a ser utilizada pelo objeto. Caso sej anula será criada uma nova conexão.</param>
		public void Validate(DbConnection db = null)
		{
		}

		/// <summary>
		/// Identificador único do objeto.
		/// </summary>
        public override string TAG
		{
			get
			{
				// Nullable<long>.ToString() returns an empty string when id has no value. A record
				// not yet given an id therefore yields an empty tag, and the ?? fallback is never
				// used. A saved record yields the digits of its id.
				return (id.ToString() ?? "");
			}
		}
    }
}

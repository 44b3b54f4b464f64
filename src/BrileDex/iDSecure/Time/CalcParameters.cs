using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Objeto de entrada para apuração de ponto.
    /// </summary>
    public class CalcParameters
    {
        /// <summary>
        /// Id do usuário para apuração
        /// </summary>
        public long idUser;
        /// <summary>
        /// Id do grupo de usuários para apuração
        /// </summary>
        public long idGroup;
        /// <summary>
        /// Período inicial para apuração
        /// </summary>
        public string initialDate;
        /// <summary>
        /// Período final para apuração
        /// </summary>
        public string finalDate;
    }
}

using System.Data.Common;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe de Módulos.
    /// </summary>
    public class Modules
    {
        /// <summary>
        /// ID do Módulo.
        /// </summary>
        public int id;

        /// <summary>
        /// Nome do Módulo.
        /// </summary>
        public string name;
    }

}

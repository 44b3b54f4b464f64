using BrileDex.Core.Model;
using BrileDex.Core.Resources;
using BrileDex.Core.Services;

namespace BrileDex.iDSecure.db
{
    public class PermissionModule
    {
        /// <summary>
        /// Id da Permissão.
        /// </summary>
        public string permission;

        /// <summary>
        /// ID do Módulo.
        /// </summary>
        public string module;
    }

}

using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Pairs a permission id with a module id, both held as strings.
    /// </summary>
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

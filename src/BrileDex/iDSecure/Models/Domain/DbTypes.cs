namespace BrileDex.iDSecure.Models.Domain
{
    /// <summary>
    /// Tipos de banco de dados suportados (SystemConfig.databaseType)
    /// </summary>
    public enum DbTypes
    {
        /// <summary>
        /// These numbers are what gets stored. Renumbering breaks existing configurations.
        /// </summary>
        SQLITE = 0,
        MYSQL = 1,
        SQLSERVER = 2
    }
}

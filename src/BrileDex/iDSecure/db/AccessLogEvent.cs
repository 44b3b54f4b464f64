namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Eventos dos logs de acesso (coluna Logs.event)
    /// </summary>
    public enum AccessLogEvent
    {
        /// <summary>
        /// These numbers are stored in the database, so changing them would misread existing rows.
        /// </summary>
        ObstructiveIdentification = 1,
        NotIdentified = 3,
        IdentifyPending = 4,
        TimeOut = 5,
        AccessDenied = 6,
        AccessGranted = 7,
        AccessPending = 8,
        Unprivileged = 9,
        Buttonhole = 11,
        Web = 12,
        Withdrawal = 13
    }
}

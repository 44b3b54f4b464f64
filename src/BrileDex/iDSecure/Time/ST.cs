#pragma warning disable 1591
namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Tipos de marcação de horário.
    /// </summary>
    public enum ST
    {
        /// <summary>
        /// OK is 0, so a default or unset ST reads as OK.
        /// </summary>
        OK = 0,
        TTEnd = 1,
        TTStart = 2,
        TTInvalid = 3,
        TTEB = 4,
        TTEA = 5,
        TTEC = 6,
        TTNotExist = 7,
        TSMAXCYCLE = 8,
        TSMAXWEEK = 9,
        TSMAXMONTH = 10,
        IND = 11,
        INT = 12,
        OUT = 13,
        LINV1 = 14,
        LINV2 = 15,
        LINV3 = 16,
        LINV4 = 17
    }
}
#pragma warning restore 1591

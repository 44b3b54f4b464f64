/*
 * Defines five identification modes numbered 1 to 5, so zero matches no mode.
 */
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    public enum enIdentificationModes
    {
        enIM_1N_All = 1,
        enIM_11_Card_Digital = 2,
        enIM_11_Code_Pass_Digital = 3,
        enIM_11_Card_Pass = 4,
        enIM_11_Card_Pass_Digital = 5
    }
}

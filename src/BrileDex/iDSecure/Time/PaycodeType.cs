/*
 * Numbers six paycode kinds from 1, so zero matches no member.
 */
namespace BrileDex.iDSecure.Time
{
    public enum PaycodeType
    {
        workDay = 1,
        attTime = 2,
        late = 3,
        early = 4,
        absent = 5,
        overtime = 6
    }
}

/*
 * Lists cycle kinds whose numeric values are 1, 7 and 31.
 */
namespace BrileDex.iDSecure.Time
{
    public enum CycleTypes
    {
        Day = 1,
        Week = 7,
        Month = 31
    }
}

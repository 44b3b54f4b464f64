/*
 * Defines sync states, a callback signature taking a TemplateItem and returning bool, and two
 * user-type enumerations.
 */
namespace BrileDex.iDSecure.db
{
    public enum SyncStatus
    {
        none = 0,
        PendingInsert = 1,
        PendingUpdate = 2,
        PendingDelete = 3,
        PendingForceInsert = 5,
        /// <summary>
        /// Each success and error code is its pending code plus 10 or 20; for example,
        /// PendingDelete 3 pairs with SuccessDelete 13 and ErrorDelete 23.
        /// </summary>
        SuccessInsert = 11,
        SuccessUpdate = 12,
        SuccessDelete = 13,
        SuccessAlloc = 14,
        SuccessForceInsert = 15,
        SuccessRemoveAlloc = 16,
        Cancel = 19,
        ErrorInsert = 21,
        ErrorUpdate = 22,
        ErrorDelete = 23,
        ErrorAlloc = 24,
        ErrorForceInsert = 25,
    }
    delegate bool TemplateInsert(TemplateItem item);
    public enum UserTypeID
    {
        Padrao = 0,
        Visitante = 1,
        Vehicle = 2
    }
    public enum UserType
    {
        PESSOA = 0,
        VISITANTE = 1
    }
}

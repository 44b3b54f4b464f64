/*
 * Numbered kinds of logged operation: insert 0, update 1, delete 2.
 */
namespace BrileDex.iDSecure.db {
    public enum LogTipo {
        Insert = 0,
        Update = 1,
        Delete = 2
    }

}

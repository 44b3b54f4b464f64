/*
 * Data row for a user to check during sync: device id and template, card number and type, and
 * group id, each mapped through [Column].
 */
using BrileDex.Core;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.NewSync
{
    public class UsersToCheck
    {
        [Column()]
        public long idDevice { get; set; }
        [Column]
        public string templateDevice { get; set; }
        [Column()]
        public long number { get; set; }
        [Column()]
        public int cardType { get; set; }
        [Column()]
        public long idGroup { get; set; }
    }
}

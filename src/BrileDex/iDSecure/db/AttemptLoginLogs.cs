/*
 * Table-mapped row for one login attempt: a database-generated key, the username, the attempt time
 * and the recorded reason text.
 */
using System;

namespace BrileDex.iDSecure.db
{
    [Table]
    public class LoginAttemptLogs
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public String username { get; set; }

        [Column]
        public DateTime attemptDate { get; set; }

        [Column]
        public String reason { get; set; }

    }
}

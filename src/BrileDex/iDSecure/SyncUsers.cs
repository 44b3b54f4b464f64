/*
 * Extends Users with two boolean flags and a string field.
 */
using BrileDex.iDAccess;

namespace BrileDex.iDSecure
{
    public class SyncUsers : Users
    {
        public bool conflict;
        public bool desconhecido;
        public string motivo;
    }
}

/*
 * Plain holder for a user's id, name and matricula.
 */
namespace BrileDex.iDSecure.Time
{
    internal class ObjUser
    {
        public long id;
        public string name;
        public string matricula;
    }
}

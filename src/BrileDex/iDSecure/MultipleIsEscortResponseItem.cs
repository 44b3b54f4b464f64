/*
 * Per-group result item carrying a group id, a type id and an integer escort flag.
 */
namespace BrileDex.iDSecure
{
    public class MultipleIsEscortResponseItem
    {
        public long idGroup;
        public long idType;
        public int isEscort;
    }
}

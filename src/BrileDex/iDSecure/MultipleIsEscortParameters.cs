/*
 * Request pairing one access rule id with a list of group ids.
 */
using System.Collections.Generic;

namespace BrileDex.iDSecure
{
    public class MultipleIsEscortParameters
    {
        public long idAccessRule;
        public List<long> idGroups;
    }    
}

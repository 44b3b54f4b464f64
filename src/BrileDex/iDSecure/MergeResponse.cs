/*
 * Merge outcome holding a code, error text, and PC and device merge results.
 */
using BrileDex.Core;


namespace BrileDex.iDSecure
{
    public class MergeResponse
    {
        public int code;
        public string error;
        public MergeResult templatePC;
        public MergeResult templateDevice;
    }
}

/*
 * Template outcome holding a code, error text, and PC and device template results.
 */
using BrileDex.iDAccess;

namespace BrileDex.iDSecure
{
    public class TemplateResponse
    {
        public int code;
        public string error;
        public TemplateResult templatePC;
        public TemplateResult templateDevice;
    }
}

/*
 * Plain data holder with public string fields host, port, number and name.
 */
namespace BrileDex.Core.Tools
{
    public class QrCodePrintableData
    {
        public string host;
        public string port;
        public string number;
        public string name;
    }
}

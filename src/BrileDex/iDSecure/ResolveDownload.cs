/*
 * Plain data holder with two long identifiers and two strings.
 */
namespace BrileDex.iDSecure
{
    public class ResolveDownload
    {
        public long device;
        public string conflicts;
        public string caminhoCompletoArquivo;
        public long idOperator;
    }
}

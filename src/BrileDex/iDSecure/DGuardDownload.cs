/*
 * Response type that adds a readable Stream to the fields inherited from DefaultResponse.
 */
using BrileDex.iDSecure.Tools;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure
{
    public class DGuardDownloadResponse : DefaultResponse
    {
        public Stream responseStream;
    }
}

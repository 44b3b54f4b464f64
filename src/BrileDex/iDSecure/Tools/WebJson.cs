using Newtonsoft.Json;

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Serialização JSON e tempo base das requisições aos equipamentos
    /// </summary>
    public static class WebJson
    {
        /// <summary>
        /// Timeout base (ms) das requisições HTTP; as operações longas usam múltiplos dele
        /// </summary>
        public static int TimeOut
        {
            // Used when BaseHttpTimeout is not configured: 5000 ms.
            get { return Config.Values[Parameters.BaseHttpTimeout, 5000]; }
        }

        public static T Parse<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Stringify(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}

using System;

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Erro na comunicação com o equipamento, com o JSON enviado e o recebido
    /// </summary>
    public class cidException : Exception
    {
        public string jsonRequest { get; private set; }
        public string jsonResult { get; private set; }

        /// <summary>
        /// Keeps the JSON sent and the JSON received with the message, so the failed exchange can
        /// be logged.
        /// </summary>
        public cidException(string message, string jsonRequest, string jsonResult, Exception innerException = null)
            : base(message, innerException)
        {
            this.jsonRequest = jsonRequest;
            this.jsonResult = jsonResult;
        }
    }
}

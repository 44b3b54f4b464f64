using System.Drawing;
using QRCoder;

namespace BrileDex.Core.Tools
{
    /// <summary>
    /// Gera a imagem do QR Code de um texto
    /// </summary>
    public class QRCodeManager
    {
        readonly string data;

        public QRCodeManager(string data)
        {
            this.data = data;
        }

        /// <summary>
        /// Imagem do QR Code (preto no branco, 10 pixels por módulo)
        /// </summary>
        public Bitmap EncoderQRCode()
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData qrData = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrData))
            {
                // ECC level Q recovers about 25% of damaged codewords. The caller owns the
                // returned Bitmap and must dispose it.
                return qrCode.GetGraphic(10);
            }
        }
    }
}

/*
 * Handles QR codes for users. It draws random card numbers until one is not in the Cards table,
 * and renders a code as a base64 BMP or as a bordered BMP mail attachment. It prints a ticket by
 * sending raw ESC/POS bytes over TCP to a network printer, and emails the code using the SMTP
 * settings in SystemConfig. CreateUserQRCode and PrintQRCode check the caller's permission through
 * ServerJWT, then write a change log before doing their work. Failures are turned into
 * StatusResult values by ServerError, which also sets the HTTP status of the current web response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using BrileDex.Core;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access
{
  /// <summary>
  /// Request body for PrintQRCode. host and port are strings parsed at print time. number is the
  /// text encoded in the QR code. fields and values are paired by position, and name is used only
  /// when fields is null or empty.
  /// </summary>
  public class QrCodePrintableData
  {
    public string host;
    public string port;
    public string number;
    public string name;
    public List<string> fields;
    public List<string> values;
  }

    class QRCodeServices : IQRCodeServices
    {
   
      public string GetUserId()
      {  
        // Retorna o maior ID da tabela de Users.
        return Util.GetString(DAL.ExecuteScalar("SELECT MAX(ID) FROM Users", new object[] { }), null);
      }
        
      /// <summary>
      /// Checks Create permission on Users before generating. Any failure, including a failed
      /// permission check, is logged and returned as a plain message string instead of a code, so
      /// this never throws to the caller.
      /// </summary>
      public string CreateUserQRCode(long id)
      {
        try
        {
                long idUserLogucCode = ServerJWT.Check(nameof(Users), Permission.Create);

                string qrcode = CreateQRCode(id);
                ChangeLogs.CreateQRChangeLog(idUserLogucCode, qrcode, true);

                return qrcode;
        }
        catch(Exception e)
        {
          LogFile.Error(e, "Error: ao gerar QR Code");
          return "Erro ao gerar QR Code";
        }
      }

      /// <summary>
      /// An empty string returns an empty string without encoding; any other text is encoded and
      /// returned as base64 of a BMP image.
      /// </summary>
      public string GetQRCode(string data)
      {
        if(data != ""){
          QRCodeManager qrManager = new QRCodeManager(data);
          using (Image qrcodeImage = qrManager.EncoderQRCode())
          {
            return Convert.ToBase64String(
              ImageToByte(qrcodeImage)
            );
          }
        }
        return "";
      }

      /// <summary>
      /// Steps run in order: permission check, change log, then connect and send. A bad host or
      /// port, or a refused connection, ends in the catch and is mapped by ServerError.
      /// </summary>
      public StatusResult PrintQRCode(QrCodePrintableData dt)
      {
        try
        {
            long idUserLogucCode = ServerJWT.Check(nameof(Users), Permission.Query);
            ChangeLogs.CreateQRChangeLog(idUserLogucCode, dt.number);
            EndPoint xx = new IPEndPoint(IPAddress.Parse(dt.host), int.Parse(dt.port));
            Socket dc = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            dc.Connect(xx);
            NetworkStream s = new NetworkStream(dc);
            // Code page 437 is a single-byte encoding, so each char built by AdjustEscPos,
            // including the control chars, goes out as one byte.
            byte[] dataToSend = Encoding.GetEncoding("IBM437").GetBytes(AdjustEscPos(dt)); 
            s.Write(dataToSend, 0, dataToSend.Length);
            dc.Disconnect(false);
            return new StatusResult(200, "OK");
        }
        catch(Exception ex)
        {
          Logger.AddLog("Error: erro ao imprimir QR Code.");
          LogFile.Error(ex, "Erro ao imprimir QR Code");
          return ServerError(ex);
        }
      }

      /// <summary>
      /// True when the user has a type 2 card whose number is above zero; GetQRCodeNumber gives 0
      /// when there is none.
      /// </summary>
      public bool GetStatus(long id)
      {
        return GetQRCodeNumber(id) > 0;
      }

      /// <summary>
      /// The argument is "address,content". Only the text between the first and second comma is
      /// encoded, and a missing comma makes args[1] throw, which is then mapped by ServerError.
      /// </summary>
      public StatusResult SendMail(string email)
      {
        try
        {
          // 0 = email, 1 = content
          string[] args = email.Split(',');
          SystemConfig sc = LoadSystemConfig();
          SmtpClient client = new SmtpClient();
          client.EnableSsl = sc.smtpEnableSsl;
          client.Port = sc.smtpPort;
          client.Host = sc.smtpServer;
          client.Credentials = new NetworkCredential(sc.smtpUser, sc.smtpPassword);

          string imageId = "test01@host";
          // The img source uses "cid:" with the same id set as the attachment's ContentId, so mail
          // clients show the QR image inline in the HTML body.
          string strBody = $"<html><body><p>{sc.QRcodeEmailBody}</p></br><img style=\"border: 30px solid white;\" src=\"cid:{imageId}\"></br></br><h3>{sc.QRcodeEmailSignature}</h3></body></html>";

          // Attachment
          Attachment qrcodeImgToMail = new Attachment(new MemoryStream(GetBufferQRCode(args[1])), "QRCode.bmp");
          qrcodeImgToMail.ContentId = imageId;

          MailMessage mail = new MailMessage();
          mail.From = new MailAddress(sc.smtpFromEmail, sc.smtpFromName);
          mail.To.Add(args[0]);
          mail.Subject = sc.QRcodeEmailTitle;
          mail.Attachments.Add(qrcodeImgToMail);

          AlternateView htmlView = AlternateView.CreateAlternateViewFromString(strBody, null, "text/html");
          mail.AlternateViews.Add(htmlView);
          mail.Body = string.Format(strBody);
          mail.IsBodyHtml = true;
          client.Send(mail);
          return new StatusResult(200, "Ok");
        }
        catch(Exception ex)
        {
          LogFile.Error(ex, "ERROR: ao enviar email com QR Code.");
          Logger.AddLog("ERROR: ao enviar email com QR Code.");
          return ServerError(ex);
        }
      }

      /// <summary>
      /// Returns a new bitmap that the caller must dispose. Example: a 100x100 image with border 30
      /// gives 160x160, all white, with the image drawn at (30,30).
      /// </summary>
      private static Bitmap DrawBitmapWithBorder(Bitmap bmp, int borderSize = 10)
      {
          int width = bmp.Width + (borderSize * 2);
          int height = bmp.Height + (borderSize * 2);

          var tmp = new Bitmap(width, height);

          using (var graphics = Graphics.FromImage(tmp))
          {
              using (Brush border = new SolidBrush(Color.White))
              {
                  graphics.FillRectangle(border, 0, 0, width, height);
              }

              graphics.DrawImage(bmp, new Rectangle(borderSize, borderSize, bmp.Width, bmp.Height));
          }

          return tmp;
      }

      public bool isSMTP()
      {
        // Only checks for null, so an empty server name still counts as configured.
        return LoadSystemConfig().smtpServer != null;
      }

      private SystemConfig LoadSystemConfig()
      {
        return SystemConfig.Load();
      }

      /// <summary>
      /// Cards rows with type 2 hold the QR number; 0 is returned when the user has none.
      /// </summary>
      public long GetQRCodeNumber(long idUser)
      {
        return Util.GetLong(DAL.ExecuteScalar(@"SELECT number FROM Cards WHERE idUser = @value1 and type = 2", idUser), 0);
      }

      /// <summary>
      /// Adds a 30-pixel white border around the code, which leaves a quiet zone in the mailed
      /// image.
      /// </summary>
      private byte[] GetBufferQRCode(string imgQr)
      {
        MemoryStream ms = new MemoryStream();
        QRCodeManager qrManager = new QRCodeManager(imgQr);
        using (Bitmap qrcodeImage = qrManager.EncoderQRCode())
        {
          using(Bitmap bit = DrawBitmapWithBorder(qrcodeImage, 30))
          {
            bit.Save(ms, ImageFormat.Bmp); 
          }
        }
        return ms.ToArray();
      }

      /// <summary>
      /// Draws again until a number is not found in Cards; there is no retry limit.
      /// </summary>
      private string CreateQRCode(long id){
        while(true)
        {
          long card = GenerateRandomLong();
          if(!CheckCardExist(card))
            return card.ToString();
        }
      }

      private byte[] ImageToByte(Image img)
      {
        using (var stream = new MemoryStream())
        {
            img.Save(stream,ImageFormat.Bmp);     
            return stream.ToArray();
        }
      }

      /// <summary>
      /// Clearing the sign bit keeps the result in 0..2147483647. Example: the bytes for -5
      /// (0xFFFFFFFB) become 0x7FFFFFFB, which is 2147483643.
      /// </summary>
      private int GenerateRandomLong()
      {
          using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
          {
              byte[] buffer = new byte[4];
              rng.GetBytes(buffer);
              return BitConverter.ToInt32(buffer, 0) & int.MaxValue;
          }
      }

      /// <summary>
      /// A failing query counts as "not found", so CreateQRCode accepts the number.
      /// </summary>
      private bool CheckCardExist(long card)
      {
        int cardId;
        try
        {
          cardId = Util.GetInt(DAL.ExecuteScalar(@"SELECT id FROM Cards WHERE number = @value", card), 0);
        }
        catch
        {
          cardId = 0;
        }

        return cardId > 0;
      }

      /// <summary>
      /// Builds the whole print job: reset and centre, text size, the greeting or field rows, the
      /// QR setup commands, storing the number, printing the symbol, then the paper cut.
      /// </summary>
      private string AdjustEscPos(QrCodePrintableData dt)
      {
            // preradando print padrão e alinhando ao meio.
        System.Text.StringBuilder dataToSend = new System.Text.StringBuilder();
        dataToSend.Append((char)27).Append('@');
        dataToSend.Append((char)27).Append('a').Append((char)1);

        //Settando o tamanho fonte e qrcode para 'Font A Double Size', 10 colunas, modo QR code 2
        dataToSend.Append((char)29).Append('!').Append((char)2);
        dataToSend.Append((char)27).Append('t').Append((char)2);

            // Printando os campos e valores
        if(dt.fields == null || dt.fields.Count == 0){
            if(dt.name == null){
                dataToSend.Append("Bem vindo!");
            }else{
                dataToSend.Append("Bem vindo,\n"+AdjustStringRowLength(dt.name));
            }
        }else{
            // Zip stops at the shorter list, so fields without a value are dropped; null or empty
            // values become "".
            List <Tuple<string, string>> fieldPair = dt.fields.Zip(dt.values, (x, y) => Tuple.Create(x, (y == null || y == "") ? "" : y)).ToList();
            foreach (var t in fieldPair)
            {
                dataToSend.Append(CreateRowFromFieldTuple(t));
            }
            // Drops the newline that CreateRowFromFieldTuple puts after the last row.
            dataToSend.Length--;
        }
        //Customiza o QR code, setando o tamanho do código para 11 modulos
        dataToSend.Append((char)29).Append('(').Append('k').Append((char)4).Append((char)0).Append((char)49).Append((char)65).Append((char)50).Append((char)0);
        dataToSend.Append((char)29).Append('(').Append('k').Append((char)3).Append((char)0).Append((char)49).Append((char)67).Append((char)11); // default: 3
        //Seta o nivel de correção de erro para 'P'
        dataToSend.Append((char)29).Append('(').Append('k').Append((char)3).Append((char)0).Append((char)49).Append((char)69).Append((char)80);

        //Seta o código 
        byte[] barcode = Encoding.ASCII.GetBytes(dt.number);
        // The length byte counts the three bytes 49, 80 and '0' plus the data, with the high byte
        // fixed at 0. Example: number "123456" gives 9.
        dataToSend.Append((char)29).Append('(').Append('k').Append((char)(barcode.Length + 3)).Append((char)0).Append((char)49).Append((char)80).Append('0');
        dataToSend.Append(dt.number).Append('\n');

        //Chama a função para printar o QR code
        dataToSend.Append((char)29).Append('(').Append('k').Append((char)3).Append((char)0).Append((char)49).Append((char)81).Append('0');

        //Manda a impressora cortar o papel
        dataToSend.Append((char)29).Append((char)86).Append((char)1);
        return dataToSend.ToString();
      }

      /// <summary>
      /// Names of 32 chars or fewer pass through unchanged. Longer ones are split at spaces; each
      /// word gets a trailing space, and a newline is started when the built length plus the word,
      /// less the row count, reaches 45 times the row count.
      /// </summary>
      private string AdjustStringRowLength(string s){
        if(s.Length > 32)
        {
            int rowCount = 1;
            string[] split = s.Split(' ');
            string formatedString = string.Empty;
            foreach (var part in split)
            {
                if(formatedString.Length + part.Length-rowCount < (32+13)*rowCount)
                {
                    formatedString += part + " ";
                }else{
                    formatedString += "\n" + part + " ";
                    rowCount++;
                }
            }
            return formatedString;
        }

        return s;
      }

      /// <summary>
      /// Lays out one 32-column row. The last field word gets ":", and the value is right-aligned
      /// by padding. Example: field "Name" and value "Ann Lee" give "Name:" (5), then 19 spaces,
      /// then " Ann Lee" (8), totalling exactly 32, then "\n".
      /// </summary>
      private string CreateRowFromFieldTuple(Tuple<string, string> t)
      {
        StringBuilder sb = new System.Text.StringBuilder();
        string[] field = t.Item1.Split(' ');
        string[] value = t.Item2.Split(' ');
        field[field.Length-1] = field.Last() + ":";
        
        int rowLenTemp = 0;
        foreach(string s in field)
        {
            if(rowLenTemp > 0)
            {
                // A word that would bring the row to 32 or more starts a new line instead of
                // getting a separating space.
                if(rowLenTemp + s.Length >= 32)
                {
                    sb.Append("\n");
                    rowLenTemp = 0;
                }else{
                    sb.Append(' ');
                    rowLenTemp++;
                }
            }
            sb.Append(s);
            rowLenTemp += s.Length;
        }
        
        int valueRowLen = rowLenTemp;
        // Counts each value word plus one space and stops at the first word that would push the
        // row to 32 or more; only the words that fit on the first row decide the padding.
        List<string> firstRowValues = value.TakeWhile(x => {valueRowLen += x.Length + 1; return valueRowLen < 32;}).ToList();
        valueRowLen = rowLenTemp + firstRowValues.Select(x => x.Length).Sum() + firstRowValues.Count;

        if(valueRowLen != 32){
          int rownDiff = 32-valueRowLen;
          sb.Append(new string(' ', rownDiff));
          rowLenTemp += rownDiff;
        }

        foreach(string s in value)
        {
            if(rowLenTemp > 0)
            {
                if(rowLenTemp + s.Length >= 32)
                {
                    sb.Append("\n");
                    rowLenTemp = 0;
                }else{
                    sb.Append(' ');
                    rowLenTemp++;
                }
            }
            sb.Append(s);
            rowLenTemp += s.Length;
        }

        sb.Append('\n');
        return sb.ToString();
      }

      /// <summary>
      /// Checks run in order: BidiException gives 400, a message containing "Authorization" or
      /// "Token" gives 401, and an inner message equal to "ACESSO NEGADO!" (any case) gives 500
      /// with NoPermission. Anything else is logged and returns 500 InternalError. Every result
      /// carries an empty stack trace, and the status is written to WebOperationContext.Current.
      /// </summary>
      public StatusResult ServerError(Exception ex)
      {
        string errorIntro = Localization.Translate("QRCodePrinterError")+$": {ex.Message}";
        if(ex == null)
        {
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
          return new StatusResult(400, errorIntro, stackTrace: string.Empty);
        }else if(ex is dxp01sdk.BidiException)
        {
          // Encontra erro no printer (deu "PAPER EMPTY")
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
          return new StatusResult(400, errorIntro, stackTrace: string.Empty);
        }
        else if (ex.Message.Contains("Authorization") || ex.Message.Contains("Token"))
        {
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
          return new StatusResult(401, errorIntro, stackTrace: string.Empty);
        }
        else if (ex.InnerException != null && ex.InnerException.Message.ToUpper() == "ACESSO NEGADO!")
        {
          Logger.AddLog("ACESSO NEGADO: Tentativa de execução de ação indisponível.");
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
          return new StatusResult(500, Localization.Translate("NoPermission"),
              stackTrace: string.Empty);
        }
        Logger.AddLog("ERRO: " + ex.Message + "\r\n" + ex.StackTrace);
        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
        return new StatusResult(500, Localization.Translate("InternalError"),
            stackTrace: string.Empty);
      }

      /// <summary>
      /// Allows any origin and the listed methods, and sets a new GUID ETag on each call so no two
      /// responses share one.
      /// </summary>
      public static void ValidateHeaders()
      {
        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods",
            "POST, GET, OPTIONS, PUT, DELETE");
        WebOperationContext.Current.OutgoingResponse.ETag = "\"" + Guid.NewGuid() + "\"";
      }
    }
}

/*
 * Minimal server side of a WebSocket over a TcpClient that is already accepted. Client must be set
 * before Connect, and Connect opens the stream that every other method uses. Connect reads the
 * opening HTTP request and answers either with a plain-text info reply for "GET /OI" or with the
 * upgrade handshake. After that, GetCommand reads masked text frames, while SendText and SendImage
 * write unmasked text and binary frames. Nothing throws to the caller: read failures come back as
 * strings starting with "error", and both read and write failures clear Connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrileDex.iDSecure
{
    class WebSocket
    {
        protected TcpClient client;
        protected bool connected = false;
        public TcpClient Client { get => client; set => client = value; }
        public bool Connected { get => connected; }
        /// <summary>
        /// wss and port are only echoed into responses: the info text and the WebSocket-Location
        /// header.
        /// </summary>
        public bool wss { get; protected set; }
        public int port { get; protected set; }

        private NetworkStream stream;

        public virtual bool Connect(bool lSSL, int nPort)
        {
            wss = lSSL;
            port = nPort;
            stream = client.GetStream();

            return DoHandshake();
        }

         /// <summary>
         /// Only clears the flag; the client and stream stay open.
         /// </summary>
         public virtual void Close()
         {    
            connected = false;
         }

        protected virtual bool DoHandshake() 
        {   
            List<byte> handShakeRequestBytes = new List<byte>();
            int iTimeOut = 0;

            // Keeps polling while bytes are waiting or fewer than 3 have arrived, for at most 10
            // rounds of 500 ms (about 5 s). It stops early once 3 or more bytes are in and nothing
            // is pending.
            while ((client.Available > 0 || handShakeRequestBytes.Count < 3) && iTimeOut < 10)
            {
                if (client.Available > 0)
                {
                  byte[] bytes = new byte[client.Available];
                  stream.Read(bytes, 0, bytes.Length);
                  handShakeRequestBytes.AddRange(bytes);
                }

                Thread.Sleep(500);
                ++iTimeOut;
            }

            string s = Encoding.UTF8.GetString(handShakeRequestBytes.ToArray());
            return CheckConnected(s);
        }

        protected bool CheckConnected(string data)
        {
            connected = false;
            // Upper-casing makes "/oi" match in any case. The request gets a text reply with the
            // assembly name, wss and port, and false is returned, so no WebSocket session starts.
            if (new Regex("^GET /OI").IsMatch(data.ToUpper()))
            { 
                // Request do plugin
                const string eol = "\r\n"; // HTTP/1.1 defines the sequence CR LF as the end-of-line marker

                string text = GetType().Assembly.FullName + $"\r\nwss:{wss} port:{port}";
                byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1" + eol
                    + "Status: 200 OK" + eol
                    + "Content-Type: text/plain"+ eol
                    + "Content-Length: "+ text.Length + eol
                    + eol
                    + text) ;
                stream.Write(response, 0, response.Length);     
                return false;
            }
            else if (new Regex("^GET").IsMatch(data))
            {
               using (SHA1 sha1 = SHA1.Create())
               {
                  // Response HandShake com o servidor web
                  const string eol = "\r\n"; // HTTP/1.1 defines the sequence CR LF as the end-of-line marker
                  string response = $"HTTP/1.1 101 Switching Protocols" + eol
                      + "Status: 200 OK" + eol
                      + "Connection: Upgrade" + eol
                      + "Upgrade: websocket" + eol
                      + "Sec-WebSocket-Accept: " + Convert.ToBase64String(
                          sha1.ComputeHash(Encoding.UTF8.GetBytes(
                              new Regex("Sec-WebSocket-Key: (.*)").Match(data).Groups[1].Value.Trim()
                              + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")
                              )
                      ) + eol
                     + "WebSocket-Location: " + (wss ? "wss" : "ws") + "://localhost:" + port + "/plugin" + eol
                      + "" + eol;
                  var responseBytes = Encoding.UTF8.GetBytes(response);
                  stream.Write(responseBytes, 0, responseBytes.Length);
               }  
               connected = true;
               return true;
            }

            return false;
        }

        public virtual string GetCommand()
        {
            int iTimeout = 0;
            // Returns "error timeout" after 11 sleeps of 500 ms (about 5.5 s) with no data.
            while (!stream.DataAvailable)
            {  
                if (iTimeout > 10)
                {
                    connected = false;
                    return "error timeout";
                } 
                Thread.Sleep(500);
                ++iTimeout;
            }

            byte[] bytes = new byte[client.Available];

            string sCommand="";
            if (stream.CanRead)
            {
               try
               {
                  bytes = ReadFrame();
                  sCommand = FrameToPlainText(bytes);
               }
               catch (System.Net.Sockets.SocketException se)
               {
                  connected = false;
                  sCommand = "error socket: "+ se.Message;
               }
               catch (System.IO.IOException ioe)
               {
                  connected = false;
                  sCommand = "error IO: " + ioe.Message;
               }
               catch (Exception e)
               {
                  connected = false;
                  sCommand = "error: " + e.Message;
               }
            }
            else
            {
                connected = false;
                return "error!";
            }
            return sCommand;
        }

        public virtual void SendText(string text)
        {
            byte[] bCommand = Encoding.UTF8.GetBytes(text);
            // The header is 2 bytes for payloads up to 125, 4 for up to 65535 (marker 126), and 10
            // otherwise (marker 127). 0x81 marks a final text frame.
            int hdr = bCommand.Length <= 125 ? 2 : (bCommand.Length <= 65535 ? 4 : 10);
            byte[] sbuffer = new byte[hdr + bCommand.Length];
            sbuffer[0] = 0x81;
            sbuffer[1] = (byte)(hdr == 2 ? bCommand.Length : (hdr == 4 ? 126 : 127));
            // Writes the extended length big-endian. Example: 300 bytes gives marker 126, then 1
            // and 44 (1*256 + 44 = 300).
            for (int i = 2; i < hdr; i++)
                sbuffer[i] = (byte)(((long)bCommand.Length >> (8 * (hdr - 1 - i))) & 0xFF);
            bCommand.CopyTo(sbuffer, hdr);
            if (stream.CanWrite)
            {
                try
                {
                    stream.Write(sbuffer, 0, sbuffer.Length);
                }
                catch (System.Net.Sockets.SocketException se)
                {
                   connected = false;
                }
                catch (System.IO.IOException ioe)
                {
                   connected = false;
                }
            }
        }

        /// <summary>
        /// A null frame or an unwritable stream sends nothing. Write errors only clear Connected.
        /// </summary>
        public virtual void SendImage(byte[] image, int width, int height) 
        {
            byte[] sbuffer = ImageToFrame(image, width, height);

            if (sbuffer != null & stream.CanWrite)
            {
                try
                {
                    stream.Write(sbuffer, 0, sbuffer.Length);
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    connected = false;
                }
                catch (System.IO.IOException ioe)
                {
                    connected = false;
                }
            }
        }

        /// <summary>
        /// Accepts only a first byte of 0x81 (final text frame), and reads the 4 mask bytes right
        /// after the length field. A frame_lenght of 0 means the whole array is used. Example: a
        /// 5-byte payload makes an 11-byte frame, with data from index 6 XORed with the masks in
        /// turn.
        /// </summary>
        protected string FrameToPlainText(byte[]frame, int frame_lenght=0)
        {
            if (frame[0] != 0x81)
                return "error";

            int iPayLoadLen = frame[1] & 0x7F;
            int pos = 2;
            if (iPayLoadLen == 126)
                pos = 4;
            else if (iPayLoadLen == 127)
                pos = 10;

            byte[] masks = SliceArray(frame, pos, pos + 4);

            int dataStartIndex = pos + 4;
            byte[] decoded = new byte[(frame_lenght == 0 ? frame.Length : frame_lenght) - dataStartIndex];
            
            for (int i = dataStartIndex, j = 0; i < (frame_lenght == 0 ? frame.Length : frame_lenght); i++, j++)
                decoded[j] = (byte)(frame[i] ^ masks[j % 4]);

            return Encoding.UTF8.GetString(decoded);
        }
            
        /// <summary>
        /// Builds a binary frame (0x82) whose payload is the height, then the width, each as 4
        /// bytes big-endian, then the raw bytes. Example: 100 raw bytes give a length of 108 and a
        /// 110-byte frame.
        /// </summary>
        protected byte[] ImageToFrame(byte[] bytesRaw, int width, int height)
        {           
            int iStart;
            int image_h = height;
            int image_w = width;

            byte[] frame;
            int length = bytesRaw.Length+8;
            if (length <= 125)
            {
              frame = new byte[2 + length];
              frame[0] = 0x82;
              frame[1] = (byte)length;
              iStart = 2;
            }
            else if (length >= 126 && length <= 65535)
            {
              frame = new byte[4 + length];
              frame[0] = 0x82;
              frame[1] = 0x7E;
              frame[2] = (byte)((length>>8) & 0xFF);
              frame[3] = (byte)(length & 0xFF);
              iStart = 4;
            }
            else
            {
              frame = new byte[10 + length];
              frame[0] = 0x82;
              frame[1] = 0x7F;
              frame[2] = (byte)(((long)length >> 56) & 0xFF);
              frame[3] = (byte)(((long)length >> 48) & 0xFF);
              frame[4] = (byte)(((long)length >> 40) & 0xFF);
              frame[5] = (byte)(((long)length >> 32) & 0xFF);
              frame[6] = (byte)((length >> 24) & 0xFF);
              frame[7] = (byte)((length >> 16) & 0xFF);
              frame[8] = (byte)((length >> 8) & 0xFF);
              frame[9] = (byte)(length & 0xFF);
              iStart = 10;
            }
            frame[iStart] = (byte)((image_h >> 24) & 0xFF);
            frame[iStart+1] = (byte)((image_h >> 16) & 0xFF);
            frame[iStart+2] = (byte)((image_h >> 8) & 0xFF);
            frame[iStart+3] = (byte)(image_h & 0xFF);

            iStart += 4;
            frame[iStart] = (byte)((image_w >> 24) & 0xFF);
            frame[iStart + 1] = (byte)((image_w >> 16) & 0xFF);
            frame[iStart + 2] = (byte)((image_w >> 8) & 0xFF);
            frame[iStart + 3] = (byte)(image_w & 0xFF);

            iStart +=4;
            for (int i = 0; i < bytesRaw.Length; i++) 
                frame[i + iStart] = bytesRaw[i];

             return frame;
        }

        /// <summary>
        /// Blocks until count bytes arrive. A count of 0 returns an empty array at once, and a read
        /// of 0 bytes throws because the peer closed.
        /// </summary>
        private byte[] ReadExact(int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n <= 0)
                    throw new IOException("Connection closed");
                read += n;
            }
            return buf;
        }

        /// <summary>
        /// Returns the raw frame: 2 header bytes, 0, 2 or 8 extended length bytes (for 126 or 127),
        /// the 4 mask bytes when bit 0x80 is set, then the payload. FrameToPlainText relies on this
        /// layout.
        /// </summary>
        private byte[] ReadFrame()
        {
            List<byte> frame = new List<byte>(ReadExact(2));
            int len = frame[1] & 0x7F;
            int extra = len == 126 ? 2 : (len == 127 ? 8 : 0);
            byte[] ext = ReadExact(extra);
            frame.AddRange(ext);
            long payload = len;
            if (extra > 0)
            {
                payload = 0;
                foreach (byte b in ext)
                    payload = (payload << 8) | b;
            }
            frame.AddRange(ReadExact(((frame[1] & 0x80) != 0 ? 4 : 0) + (int)payload));
            return frame.ToArray();
        }

        /// <summary>
        /// end is exclusive, so the result holds end - start bytes.
        /// </summary>
        protected byte[] SliceArray(byte[] array, int start, int end)
        {
            byte[] result = new byte[end - start];
            for (var i = 0; i < end - start; i++)
            {
                result[i] = array[start + i];
            }
            return result;
        }
    }
}

/*
 * Serves a WebSocket connection over TLS. Connect wraps the client's network stream in an
 * SslStream, authenticates as server with the certificate given to the constructor, and reads the
 * upgrade request for CheckConnected to validate. After that, GetCommand reads one incoming frame,
 * and SendText and SendImage write frames to the same stream. I/O errors clear connected instead
 * of throwing. Connect must run before any other member, because it creates stream.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrileDex.iDSecure
{
	internal class SecureWebSocket : WebSocket
	{
		SslStream stream;
		X509Certificate2 certificate;

		public SecureWebSocket()
			: base()
		{
		}
		public SecureWebSocket(X509Certificate2 cert)
		{
			this.certificate = cert;
		}

		/// <summary>
		/// Only clears the flag. The stream is left open.
		/// </summary>
		public override void Close()
		{
			this.connected = false;
		}

		/// <summary>
		/// lSSL and nPort are only recorded. TLS is used in every case.
		/// </summary>
		public override bool Connect(bool lSSL, int nPort)
		{
			wss = lSSL;
			port = nPort;
			stream = new SslStream(client.GetStream(), false);
			stream.ReadTimeout = 5000;
			stream.WriteTimeout = 5000;
			return DoHandshake();
		}

		protected override bool DoHandshake()
		{
			stream.AuthenticateAsServer(this.certificate);

			Byte[] bytes = new Byte[1024 * 2];
			String data = String.Empty;
			try
			{
				// Reads one byte at a time until the buffer starts with 'G'. End of stream fails
				// the handshake. The rest of the request is then read, up to what client.Available
				// reports and no more than the 2048-byte buffer.
				while (!new System.Text.RegularExpressions.Regex("^G").IsMatch(data))
				{
					if (stream.Read(bytes, 0, 1) == 0)
						return false;
					data = Encoding.UTF8.GetString(bytes);
				}

				stream.Read(bytes, 1, Math.Min(client.Available, bytes.Length - 1));
			}
			catch (IOException)
			{
				return false;
			}

			data = Encoding.UTF8.GetString(bytes);

			return CheckConnected(data);
		}

		public override string GetCommand()
		{
			if (stream.CanRead)
			{
				try
				{
					Byte[] bytes = new Byte[1024 * 2];

					// Returns "error" at once when no data is pending. It does not wait.
					if (client.Available > 0)
					{
						var n = 1;
						var name = 0x81;
						// Skips bytes until 0x81 (final fragment, text opcode) or end of stream.
						while (bytes[0] != name && n > 0)
						{
							n = stream.Read(bytes, 0, 1);
						}

						n = stream.Read(bytes, 1, Math.Min(client.Available, bytes.Length - 1));
						// n + 1 counts the 0x81 byte already held in bytes[0].
						return FrameToPlainText(bytes, n + 1);
					}
					else
					{
						return "error";
					}
				}
				catch (System.Net.Sockets.SocketException)
				{
					connected = false;
					return "error";
				}
				catch (System.IO.IOException e)
				{
					Console.WriteLine("Exception:" + e.Message);
					connected = false;
					return "error";
				}
			}
			else
			{
				connected = false;
				return "error";
			}
		}

		public override void SendText(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			// Header size follows the payload length. Under 126 bytes gives a 2-byte header with
			// the length in byte 1. Up to 65535 gives 4 bytes: the 126 marker plus a 16-bit
			// big-endian length. Anything larger gives 10 bytes: 127 plus a 64-bit length.
			// Example: 300 bytes gives off 4 and header 81 7E 01 2C.
			int off = data.Length < 126 ? 2 : (data.Length <= 0xFFFF ? 4 : 10);
			byte[] header =
				new byte[off + data.Length];
			header[0] = 0x81;
			header[1] = (byte)(off == 2 ? data.Length : (off == 4 ? 126 : 127));
			for (int i = 2; i < off; i++)
				header[i] = (byte)((long)data.Length >> (8 * (off - 1 - i)));
			data.CopyTo(header, off);

			// When the stream cannot write, the frame is dropped without any error.
			if (stream.CanWrite)
			{
				try
				{
					stream.Write(header, 0, header.Length);
				}
				catch (System.Net.Sockets.SocketException)
				{
					connected = false;
				}
				catch (System.IO.IOException ex)
				{
					Console.WriteLine("Exception:" + ex.Message);
					connected = false;
				}
			}
		}
		public override void SendImage(byte[] image, int width, int height)
		{
			// A null frame from ImageToFrame means nothing is sent.
			byte[] head = ImageToFrame(image, width, height);
			if (head != null)
			{
				if (stream.CanWrite)
				{
					try
					{
						stream.Write(head, 0, head.Length);
					}
					catch (System.Net.Sockets.SocketException)
					{
						connected = false;
					}
					catch (System.IO.IOException e)
					{
						Console.WriteLine("Exception:" + e.Message);
						connected = false;
					}
				}
			}
			return;
		}
	}
}

/*
 * A minimal SMTP server for tests. It listens on loopback port 0, so the system picks the port and
 * Port reads it back after Start. A background thread accepts connections and starts one thread
 * per client. Each session replies 250 to everything except DATA and QUIT, stores the DATA text
 * (headers and body) in a blocking collection, and Next takes from that collection with a timeout.
 * Dispose stops the listener, which makes the blocked accept throw and ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace iDSecure.Tests
{
    /// <summary>Servidor SMTP mínimo em 127.0.0.1 (porta livre) que guarda cada mensagem recebida (cabeçalhos e corpo).</summary>
    public sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly BlockingCollection<string> messages = new BlockingCollection<string>();
        public int Port { get; }

        public SmtpSink()
        {
            listener.Start();
            // The port is known only after Start has bound the socket.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>A próxima mensagem recebida, ou null se nenhuma chegar no prazo.</summary>
        public string Next(int timeoutMs = 20000) => messages.TryTake(out string m, timeoutMs) ? m : null;

        void Accept()
        {
            // Background threads do not keep the test process alive; the exceptions raised when
            // Dispose stops the listener end the loop quietly.
            try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first four characters are compared, upper-cased: "ehlo host"
                    // becomes "EHLO", and lines shorter than four characters are compared whole.
                    string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (cmd == "EHLO" || cmd == "HELO") writer.WriteLine("250 localhost");
                    else if (cmd == "DATA")
                    {
                        writer.WriteLine("354 fim com .");
                        var body = new System.Text.StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".") body.AppendLine(line);
                        messages.Add(body.ToString());
                        writer.WriteLine("250 OK");
                    }
                    else if (cmd == "QUIT") { writer.WriteLine("221 tchau"); break; }
                    else writer.WriteLine("250 OK");
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}

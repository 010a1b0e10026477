/*
 * Serves one SMTP client at a time on a background thread, answering each command with a fixed
 * reply and saving the text between DATA and the lone dot line into Messages. Serve keeps
 * accepting until Dispose stops the listener; the blocked accept then throws, and the swallowed
 * exception ends the thread. After STARTTLS the same conversation continues over an SslStream, and
 * UsedTls records that the upgrade happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DAO_BASE.Tests
{
    // A minimal SMTP server on a free loopback port that keeps each message as received; with a certificate it
    // offers STARTTLS.
    public sealed class SmtpTestServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate;
        /// <summary>
        /// Written on the server thread under a lock; tests read it after the mail calls have
        /// returned.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public bool UsedTls { get; private set; }

        /// <summary>
        /// The listener starts here so Port is valid as soon as the constructor returns; the thread
        /// is a background thread, so it does not keep the process alive.
        /// </summary>
        public SmtpTestServer(X509Certificate2 certificate = null)
        {
            this.certificate = certificate;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Converse(client.GetStream());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void Converse(Stream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Commands are matched on their first four characters, so STARTTLS is caught as
                // STAR; shorter lines are compared whole and get 250 OK.
                string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                if (command == "EHLO")
                {
                    // In a multiline reply, "250-" marks a line that continues and "250 " ends it.
                    // STARTTLS is offered only when a certificate was given, and only before the
                    // upgrade.
                    writer.WriteLine(certificate != null && !UsedTls ? "250-localhost\r\n250 STARTTLS" : "250 localhost");
                }
                else if (command == "STAR")
                {
                    writer.WriteLine("220 ready");
                    // The reader and writer are rebuilt over the SslStream because the old ones
                    // still wrap the plain network stream.
                    SslStream ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate);
                    UsedTls = true;
                    stream = ssl;
                    reader = new StreamReader(stream, Encoding.ASCII);
                    writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                }
                else if (command == "DATA")
                {
                    writer.WriteLine("354 go on");
                    StringBuilder message = new StringBuilder();
                    // Lines are kept exactly as received, up to the line holding a single dot.
                    while ((line = reader.ReadLine()) != ".")
                    {
                        message.AppendLine(line);
                    }
                    lock (Messages)
                    {
                        Messages.Add(message.ToString());
                    }
                    writer.WriteLine("250 queued");
                }
                else if (command == "QUIT")
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                else
                {
                    writer.WriteLine("250 OK");
                }
            }
        }
    }
}

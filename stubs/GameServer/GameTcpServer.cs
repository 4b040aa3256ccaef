// Stand-in for the game's TCP server (not the real server).
// Listens on 127.0.0.1 (a free port unless one is given), plain or TLS with a self-signed
// certificate made at start. Frame: id (int32), sequence (int16), body length (int32), big-endian,
// then the body. Each packet is answered with the same id and sequence and the body echoed.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace GameServer
{
    public sealed class GameTcpServer : IDisposable
    {
        public const int HeaderSize = 10;

        public sealed class Packet
        {
            public int id;
            public short sequence;
            public byte[] body;
        }

        public int Port { get; }
        /// <summary>Null when the server is plain TCP.</summary>
        public X509Certificate2 Certificate { get; }
        /// <summary>SHA-256 of the certificate's DER bytes, lowercase hex.</summary>
        public string PinSha256 { get; }
        public int Accepted => m_Accepted;
        public SslProtocols LastTlsProtocol { get; private set; }
        public readonly ConcurrentQueue<Packet> Received = new ConcurrentQueue<Packet>();
        public Action<string> Log;

        private readonly TcpListener m_Listener;
        private readonly List<TcpClient> m_Clients = new List<TcpClient>();
        private int m_Accepted;

        /// <summary>With a tlsName the server speaks TLS with a certificate for that name.</summary>
        public GameTcpServer(string tlsName = null, int port = 0)
        {
            if (tlsName != null)
            {
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    var request = new CertificateRequest("CN=" + tlsName, key, HashAlgorithmName.SHA256);
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddDnsName(tlsName);
                    request.CertificateExtensions.Add(san.Build());
                    using (var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                        Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
                PinSha256 = Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));
            }
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            _ = AcceptLoop();
        }

        /// <summary>The server closes every open connection.</summary>
        public void DropClients()
        {
            lock (m_Clients)
            {
                foreach (var c in m_Clients)
                    c.Dispose();
                m_Clients.Clear();
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            DropClients();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await m_Listener.AcceptTcpClientAsync(); }
                catch { return; }
                lock (m_Clients) m_Clients.Add(client);
                System.Threading.Interlocked.Increment(ref m_Accepted);
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            string who = client.Client.RemoteEndPoint?.ToString();
            try
            {
                Stream stream = client.GetStream();
                if (Certificate != null)
                {
                    var ssl = new SslStream(stream, false);
                    await ssl.AuthenticateAsServerAsync(Certificate, false, SslProtocols.None, false);
                    LastTlsProtocol = ssl.SslProtocol;
                    stream = ssl;
                }
                Log?.Invoke(who + " connected" + (Certificate != null ? " (" + LastTlsProtocol + ")" : ""));
                var header = new byte[HeaderSize];
                while (await ReadFull(stream, header))
                {
                    var packet = new Packet
                    {
                        id = BinaryPrimitives.ReadInt32BigEndian(header),
                        sequence = BinaryPrimitives.ReadInt16BigEndian(header.AsSpan(4)),
                        body = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(6))]
                    };
                    if (!await ReadFull(stream, packet.body))
                        break;
                    Received.Enqueue(packet);
                    Log?.Invoke(who + " id=" + packet.id + " seq=" + packet.sequence + " bytes=" + packet.body.Length);
                    var answer = new byte[HeaderSize + packet.body.Length];
                    header.CopyTo(answer, 0);
                    packet.body.CopyTo(answer, HeaderSize);
                    await stream.WriteAsync(answer);
                }
            }
            catch (Exception e)
            {
                Log?.Invoke(who + " " + e.Message);
            }
            finally
            {
                lock (m_Clients) m_Clients.Remove(client);
                client.Dispose();
                Log?.Invoke(who + " closed");
            }
        }

        private static async Task<bool> ReadFull(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer, offset, buffer.Length - offset);
                if (n <= 0)
                    return false;
                offset += n;
            }
            return true;
        }
    }
}

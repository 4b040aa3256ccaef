using System;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Framework
{
    /// <summary>
    /// Caminho do TCP do jogo: para onde o cliente conecta e em cima de que canal.
    /// Mesma forma do UDP (host + port por pedido); o TLS so acrescenta a confianca
    /// do certificado.
    /// </summary>
    public sealed class TcpRoute
    {
        public string host;
        public int port;
        public bool tls;
        /// <summary>Nome validado do certificado; usado tambem como SNI.</summary>
        public string serverName;
        /// <summary>SHA-256 do certificado folha em hex; com ele a cadeia do
        /// sistema nao entra.</summary>
        public string pinSha256;

        public override string ToString()
        {
            // Only the first 16 characters of the pin are shown.
            return host + ":" + port + (tls ? " tls name=" + (string.IsNullOrEmpty(serverName) ? host : serverName) + (string.IsNullOrEmpty(pinSha256) ? " cadeia do sistema" : " pin " + pinSha256.Substring(0, Math.Min(16, pinSha256.Length)) + "...") : "");
        }
    }

    /// <summary>
    /// Transporte do TCP do jogo com TLS. Com pin, compara o SHA-256 do
    /// certificado folha e NAO valida pela cadeia do sistema.
    /// </summary>
    public static class TcpTransport
    {
        /// <summary>
        /// Rota do TCP do jogo por host e porta pedidos.
        /// Null = TCP do jogo no claro, como sempre.
        /// </summary>
        public static Func<string, int, TcpRoute> route;

        public static TcpRoute Resolve(string host, int port)
        {
            // Returns null when no route is set, which callers take as unencrypted TCP.
            return route?.Invoke(host, port);
        }

        /// <summary>
        /// Le do formato do jogo: "host:porta", "porta" ou "0" (desligado). Sem
        /// host, vale o host da lista. serverName e o nome esperado no
        /// certificado; senao o host da lista.
        /// </summary>
        public static TcpRoute Parse(string option, string listHost, int listPort, string serverName, string pin)
        {
            if (string.IsNullOrEmpty(option) || option == "0")
            {
                return null;
            }
            var host = listHost;
            var port = option.Trim();
            // The last colon splits host from port. sep > 0 leaves ":9666" whole, so it fails to
            // parse.
            var sep = port.LastIndexOf(':');
            if (sep > 0)
            {
                host = port.Substring(0, sep);
                port = port.Substring(sep + 1);
            }
            // A bad or out-of-range port returns null, the same as "0".
            if (!int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) || p <= 0 || p > 65535)
            {
                return null;
            }
            return new TcpRoute
            {
                host = host,
                port = p,
                tls = true,
                serverName = string.IsNullOrEmpty(serverName) ? listHost : serverName,
                pinSha256 = NormalizePin(pin)
            };
        }

        /// <summary>
        /// Aperta o TLS por cima de um NetworkStream ja conectado. O timeout vale
        /// durante o aperto de TLS; depois voltam os timeouts anteriores.
        /// </summary>
        public static Stream OpenTls(TcpClient tcp, TcpRoute r, int timeoutMs)
        {
            var ssl = new SslStream(tcp.GetStream(), false,
                (sender, cert, chain, errors) => Validate(r, cert, errors));
            var receive = tcp.ReceiveTimeout;
            var send = tcp.SendTimeout;
            // The client's timeouts reach the socket, so a stalled handshake read or write fails
            // instead of hanging.
            if (timeoutMs > 0)
            {
                tcp.ReceiveTimeout = timeoutMs;
                tcp.SendTimeout = timeoutMs;
            }
            try
            {
                // Accepts TLS 1.3 only, with no revocation check.
                ssl.AuthenticateAsClient(string.IsNullOrEmpty(r.serverName) ? r.host : r.serverName, null, SslProtocols.Tls13, false);
            }
            catch
            {
                // leaveInnerStreamOpen is false, so disposing also closes the network stream. The
                // old timeouts are not restored on this path.
                ssl.Dispose();
                throw;
            }
            tcp.ReceiveTimeout = receive;
            tcp.SendTimeout = send;
            return ssl;
        }

        /// <summary>Pin ou cadeia do sistema. Guarda pura, testavel sem rede.</summary>
        public static bool Validate(TcpRoute r, X509Certificate cert, SslPolicyErrors errors)
        {
            if (cert == null)
            {
                return false;
            }
            // With a pin, policy errors are ignored, including a name mismatch or an untrusted
            // chain. Only the hash of the leaf's DER bytes counts.
            if (!string.IsNullOrEmpty(r.pinSha256))
            {
                return string.Equals(Sha256Hex(cert.GetRawCertData()), r.pinSha256, StringComparison.Ordinal);
            }
            // Without a pin, any chain or name error rejects the certificate.
            return errors == SslPolicyErrors.None;
        }

        public static string Sha256Hex(byte[] der)
        {
            using (var sha = SHA256.Create())
            {
                var d = sha.ComputeHash(der);
                var sb = new StringBuilder(d.Length * 2);
                foreach (var b in d)
                {
                    // Lowercase hex, 64 characters, the same form NormalizePin produces, so the
                    // ordinal compare matches.
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        public static string NormalizePin(string pin)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return null;
            }
            var sb = new StringBuilder();
            foreach (var c in pin)
            {
                // Drops separators and lowercases, so "AB:CD:..." becomes "abcd...". A string of
                // any other length returns null.
                if (Uri.IsHexDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.Length == 64 ? sb.ToString() : null;
        }
    }
}

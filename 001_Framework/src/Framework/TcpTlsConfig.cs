using System;
using System.Collections.Generic;
using System.Globalization;
using MiniJSON;

namespace Framework
{
    /// <summary>
    /// Roteamento do TCP do jogo lido do Version.json.
    ///
    /// O servidor do jogo pode anunciar um campo opcional no Version.json:
    /// <code>
    /// "tcpTls": { "port": 9666, "name": "jogo.example", "host": "203.0.113.8",
    ///             "pin": "64hex" }
    /// </code>
    /// Com ele o TCP do jogo vai por TLS 1.3 na rota anunciada. Sem o campo o
    /// TCP do jogo segue como era; com o campo invalido o TCP do jogo e recusado.
    /// </summary>
    public static class TcpTlsConfig
    {
        public enum State
        {
            /// <summary>
            /// Version.json sem tcpTls: servidor que ainda nao migrou. O jogo
            /// conecta como era.
            /// </summary>
            Absent,
            /// <summary>TCP do jogo por TLS na rota anunciada.</summary>
            Tls,
            /// <summary>tcpTls presente mas quebrado: o TCP do jogo e recusado.</summary>
            Invalid
        }

        public sealed class Result
        {
            public State state;
            public TcpRoute route;
            public string error;
        }

        public static Result Read(string versionJson, bool allowPin)
        {
            // JSON that doesn't parse, or isn't an object, counts as Absent rather than Invalid,
            // so game TCP stays unencrypted.
            if (!(Json.Deserialize(versionJson ?? "") is Dictionary<string, object> o))
            {
                return new Result { state = State.Absent };
            }
            // A key with a null value is treated the same as a missing key.
            if (!o.TryGetValue("tcpTls", out var raw) || raw == null)
            {
                return new Result { state = State.Absent };
            }
            if (!(raw is Dictionary<string, object> t))
            {
                return Invalid("tcpTls nao e um objeto");
            }

            var port = 0L;
            // MiniJSON returns whole numbers as long and fractional ones as double. 9666.0 and
            // "9666" are both accepted; 9666.5 is rejected. A failed parse leaves 0, which is then
            // rejected.
            if (t.TryGetValue("port", out var pv) && pv != null)
            {
                if (pv is long l)
                {
                    port = l;
                }
                else if (pv is double d && Math.Floor(d) == d)
                {
                    port = (long)d;
                }
                else if (pv is string s)
                {
                    long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
                }
            }
            if (port <= 0 || port > 65535)
            {
                return Invalid("tcpTls.port ausente ou fora de 1-65535");
            }

            // O nome e OBRIGATORIO: e o nome esperado no certificado.
            var name = Text(t, "name");
            if (string.IsNullOrEmpty(name))
            {
                return Invalid("tcpTls.name ausente (o nome do certificado e obrigatorio)");
            }
            // Without a host, the certificate name is also used as the address to connect to.
            var host = Text(t, "host");
            // Without allowPin, any pin is ignored and the system chain decides. A pin that
            // doesn't reduce to 64 hex digits also becomes null, with the same result.
            var pin = allowPin ? TcpTransport.NormalizePin(Text(t, "pin")) : null;

            return new Result
            {
                state = State.Tls,
                route = new TcpRoute
                {
                    host = string.IsNullOrEmpty(host) ? name : host,
                    port = (int)port,
                    tls = true,
                    serverName = name,
                    pinSha256 = pin
                }
            };
        }

        /// <summary>
        /// Le o Version.json e aplica: sem tcpTls deixa tudo como esta; com tcpTls
        /// valido faz toda conexao do jogo ir por TLS no endereco ANUNCIADO e SEM
        /// volta para o claro (se o TLS falhar, a conexao falha); com tcpTls
        /// invalido RECUSA o TCP do jogo.
        /// </summary>
        public static Result Apply(string versionJson, bool allowPin, Action<string> log)
        {
            // Absent changes nothing, so any earlier route or guard stays in effect.
            var result = Read(versionJson, allowPin);
            if (result.state == State.Tls)
            {
                var model = result.route;
                // The requested host and port are ignored; every game connection goes to the
                // announced address.
                TcpTransport.route = (host, port) =>
                {
                    // Copia por conexao.
                    var r = new TcpRoute
                    {
                        host = model.host,
                        port = model.port,
                        tls = true,
                        serverName = model.serverName,
                        pinSha256 = model.pinSha256
                    };
                    log?.Invoke("TCP do jogo " + host + ":" + port + " -> " + r + " (Version.json tcpTls; sem volta para o claro)");
                    return r;
                };
                log?.Invoke("Version.json com tcpTls: TCP do jogo por TLS em " + model + "; se o TLS falhar, a conexao falha (sem volta para o claro)");
            }
            else if (result.state == State.Invalid)
            {
                var previous = FrameworkSeams.tcpGuard;
                var error = result.error;
                // The previous guard is replaced, not chained. The new one returns false for every
                // host and port.
                FrameworkSeams.tcpGuard = (host, port) =>
                {
                    log?.Invoke("TCP do jogo " + host + ":" + port + " RECUSADO: " + error + " (o servidor pediu TLS; sem volta para o claro)");
                    return false;
                };
                if (previous != null)
                {
                    log?.Invoke("tcpTls invalido: a guarda anterior do TCP foi substituida pela recusa");
                }
                log?.Invoke("Version.json com tcpTls invalido: " + error + "; o TCP do jogo sera recusado");
            }
            return result;
        }

        private static Result Invalid(string error)
        {
            return new Result { state = State.Invalid, error = error };
        }

        private static string Text(Dictionary<string, object> o, string key)
        {
            if (!o.TryGetValue(key, out var v) || v == null)
            {
                return null;
            }
            // Convert, nao (string): o MiniJSON nao necessariamente entrega uma
            // string — um campo numerico chega como numero e o cast explicito
            // lancaria InvalidCastException.
            return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }
    }
}

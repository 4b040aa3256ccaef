using Framework;
using UnityEngine;

namespace MinoNo.Boot
{
    // Liga a rota TLS do TCP do jogo pela opcao TcpTls do BootConfig (nome e pin
    // opcionais); com a opcao invalida, o TCP do jogo e recusado.
    public static class TcpTlsOption
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (MinoNoBoot.instance == null) return;
            string option = BootConfig.Get("TcpTls", "");
            // An empty or "0" TcpTls sets neither tcpGuard nor route, so game TCP keeps its
            // default path.
            if (string.IsNullOrEmpty(option) || option == "0") return;
            string name = BootConfig.Get("TcpTlsName", "");
            string rawPin = BootConfig.Get("TcpTlsPin", "");
            bool prod = MinoNoBoot.instance.config != null && MinoNoBoot.instance.config.Prod;
            // NormalizePin returns null for a pin it rejects; per the log, a valid pin has 64 hex
            // digits.
            string pin = TcpTransport.NormalizePin(rawPin);
            if (!string.IsNullOrEmpty(rawPin) && prod)
            {
                // Em producao o pin nao vale: so a cadeia e o nome do sistema.
                BootLog.Write("tls", "TcpTlsPin ignorado no modo producao: vale a cadeia e o nome do sistema");
                pin = null;
            }
            else if (!string.IsNullOrEmpty(rawPin) && pin == null)
                BootLog.Write("tls", "TcpTlsPin invalido (precisa de 64 digitos hex): segue sem pin, pela validacao do sistema");
            // Opcao invalida: o TCP do jogo e recusado, sem volta para o claro.
            if (TcpTransport.Parse(option, "lista", 1, name, pin) == null)
            {
                // The option is checked once with the placeholder host "lista" and port 1. If it
                // fails, every game TCP connection is refused rather than sent in the clear.
                FrameworkSeams.tcpGuard = delegate (string host, int port)
                {
                    BootLog.Write("tls", "TCP do jogo " + host + ":" + port + " RECUSADO: TcpTls invalido ('" + option + "'); sem volta para o claro");
                    return false;
                };
                BootLog.Write("tls", "TcpTls invalido ('" + option + "'): o TCP do jogo sera recusado (sem volta para o claro)");
                return;
            }
            // Parse runs again for each connection with the real host and port, reusing the name
            // and pin captured above.
            TcpTransport.route = delegate (string host, int port)
            {
                TcpRoute route = TcpTransport.Parse(option, host, port, name, pin);
                BootLog.Write("tls", "TCP do jogo " + host + ":" + port + " -> " + route + " (sem volta para o claro)");
                return route;
            };
            BootLog.Write("tls", "rota TLS do TCP ligada (TcpTls=" + option
                + (string.IsNullOrEmpty(name) ? "" : ", nome " + name)
                + (pin == null ? ", cadeia do sistema" : ", com pin")
                + "); se o TLS falhar, a conexao falha");
        }
    }
}

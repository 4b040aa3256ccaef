using System;

namespace Framework
{
    // Backend FALSO do pedido de avaliacao: valida a maquina de estados sem
    // Google Play real. Cada pedido emite o resultado que a Play daria.
    // Modos: done (padrao: a Play mostrou ou nao a janela), refuse (a Play
    // recusa o pedido, codigo -1), launchfail (falha ao abrir o fluxo,
    // codigo -100), silent (a ponte nao responde, libera por timeout), throw
    // (a ponte lanca na chamada).
    public sealed class FakePlayReviewBackend : IPlayReviewBackend
    {
        readonly string m_Mode;
        readonly Action<string> m_Emit;

        public FakePlayReviewBackend(string mode, Action<string> emit)
        {
            // A null mode becomes "ok", which no case names, so it and any unknown mode take the
            // done branch.
            m_Mode = (mode ?? "ok").ToLowerInvariant();
            m_Emit = emit;
        }

        public string Mode { get { return m_Mode; } }
        public int Calls { get; private set; }

        /// <summary>
        /// Emits during the call, before Launch has returned.
        /// </summary>
        public void RequestAndLaunch()
        {
            Calls++;
            switch (m_Mode)
            {
                case "refuse":
                    m_Emit("{\"ev\":\"request\",\"code\":-1,\"msg\":\"Play Store ausente (falso)\"}");
                    break;
                case "launchfail":
                    m_Emit("{\"ev\":\"launch\",\"code\":-100,\"msg\":\"falha ao abrir (falso)\"}");
                    break;
                case "throw":
                    // Throws without emitting, so the core sees only the exception.
                    throw new InvalidOperationException("ponte ausente (falso)");
                case "silent":
                    // nao responde: libera pelo timeout do nucleo
                    break;
                default:
                    m_Emit("{\"ev\":\"done\",\"code\":0}");
                    break;
            }
        }

        public void OpenStorePage()
        {
            Calls++;
            // StoreCalls counts store-page calls only; Calls counts both kinds.
            StoreCalls++;
            switch (m_Mode)
            {
                // Both refusal modes map to storefail here.
                case "refuse":
                case "launchfail":
                    m_Emit("{\"ev\":\"storefail\",\"code\":-1,\"msg\":\"sem Play Store nem navegador (falso)\"}");
                    break;
                case "throw":
                    throw new InvalidOperationException("ponte ausente (falso)");
                case "silent":
                    break;
                default:
                    m_Emit("{\"ev\":\"store\",\"code\":0,\"msg\":\"app\"}");
                    break;
            }
        }

        public int StoreCalls { get; private set; }
    }
}

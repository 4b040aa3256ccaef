using System;
using System.Collections.Generic;

namespace Framework
{
    // =====================================================================
    // Pedido de avaliacao pela Google Play: a In-App Review ou a pagina do
    // app na Play Store. A Play decide sozinha se mostra a janela; este
    // modulo ignora o pedido se outro ainda esta aberto, nada grava e o jogo
    // segue sem interrupcao. A ponte nativa so CHAMA as APIs; nunca decide
    // nada.
    // =====================================================================

    // Constantes e regras puras, sem Unity.
    public static class PlayReviewContract
    {
        // Pacote do APK neste codigo de cliente.
        public const string PackageName = "com.mujalvelor.game";

        // Segundos para desistir de uma chamada que nao respondeu: libera o
        // botao.
        public const double LaunchTimeout = 60.0;

        // kind do pedido: "inapp" e a In-App Review da Play (dentro do jogo);
        // "store" abre a pagina do app na Play Store.
        public const string ModeInApp = "inapp";
        public const string ModeStore = "store";

        // Modo do pedido: vazio vale o default (inapp). Qualquer outro texto
        // e configuracao invalida e devolve null.
        public static string NormalizeMode(string mode)
        {
            // Input is trimmed and lowercased, so " Store " becomes "store", and null or blank
            // becomes inapp.
            var m = (mode ?? "").Trim().ToLowerInvariant();
            if (m.Length == 0 || m == ModeInApp) return ModeInApp;
            return m == ModeStore ? ModeStore : null;
        }

        // PlayCoreErrorCode: NO_ERROR, PLAY_STORE_NOT_FOUND,
        // INVALID_REQUEST, INTERNAL_ERROR.
        public static string ErrorName(int code)
        {
            // Any other code is logged as "codigo N".
            switch (code)
            {
                case 0: return "NO_ERROR";
                case -1: return "PLAY_STORE_NOT_FOUND";
                case -2: return "INVALID_REQUEST";
                case -100: return "INTERNAL_ERROR";
                default: return "codigo " + code;
            }
        }
    }

    // Maquina de estados do pedido: nunca chama UI por conta propria, nunca
    // toca socket; eventos da ponte entram pela fila e sao tratados em Tick().
    public sealed class PlayReviewCore
    {
        readonly IPlayReviewBackend m_Backend;
        readonly Action<string> m_Log;
        readonly Func<double> m_Clock;

        public PlayReviewCore(IPlayReviewBackend backend, Action<string> log, Func<double> clock,
            string mode = PlayReviewContract.ModeInApp)
        {
            // Only the backend is required. With a null clock every Busy check sees time 0.
            if (backend == null) throw new ArgumentNullException("backend");
            m_Backend = backend;
            m_Log = log ?? (s => { });
            m_Clock = clock ?? (() => 0.0);
            // An invalid mode falls back to inapp instead of failing construction.
            Mode = PlayReviewContract.NormalizeMode(mode) ?? PlayReviewContract.ModeInApp;
        }

        public string Mode { get; private set; }

        public int Requests { get; private set; }
        public int Finished { get; private set; }
        public int Failed { get; private set; }
        public int IgnoredTaps { get; private set; }

        readonly Queue<string> m_Events = new Queue<string>();
        /// <summary>
        /// -1 means no open request; otherwise this is the time it opened.
        /// </summary>
        double m_BusySince = -1;

        // Chamado pelo botao.
        public void Launch()
        {
            // Busy includes the timeout, so a request older than 60 s no longer blocks.
            if (Busy)
            {
                IgnoredTaps++;
                m_Log("avaliacao: pedido anterior ainda sem resposta da Play; toque ignorado");
                return;
            }
            // Reserva o pedido ANTES da ponte: o evento pode entrar na fila
            // antes do RequestAndLaunch() voltar. Libera de novo se a ponte
            // falhar.
            m_BusySince = m_Clock();
            // Requests counts every call that reached the bridge, including ones that throw.
            Requests++;
            var store = Mode == PlayReviewContract.ModeStore;
            m_Log(store
                ? "avaliacao: abre a pagina do app na Google Play Store"
                : "avaliacao: pedido a Google Play (In-App Review)");
            try
            {
                if (store) m_Backend.OpenStorePage(); else m_Backend.RequestAndLaunch();
            }
            catch (Exception e)
            {
                // A throwing bridge frees the button at once and counts as Failed, not as an open
                // request.
                m_BusySince = -1;
                Failed++;
                m_Log("avaliacao: a ponte falhou (" + e.GetType().Name + ": " + e.Message
                    + "); o jogo segue");
            }
        }

        // Eventos entram pela fila e so saem em Tick().
        public void Enqueue(string json)
        {
            lock (m_Events) m_Events.Enqueue(json);
        }

        public void Tick()
        {
            for (;;)
            {
                string json;
                lock (m_Events) { if (m_Events.Count == 0) break; json = m_Events.Dequeue(); }
                Handle(json);
            }
            // Still reserved but no longer Busy means the timeout passed without an answer; this
            // logs once and resets.
            if (m_BusySince >= 0 && !Busy)
            {
                m_BusySince = -1;
                m_Log("avaliacao: sem resposta da Play em "
                    + PlayReviewContract.LaunchTimeout + " s; novo toque liberado");
            }
        }

        void Handle(string json)
        {
            Dictionary<string, object> m = null;
            try { m = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>; }
            catch (Exception) { m = null; }
            if (m == null || !m.ContainsKey("ev"))
            {
                m_Log("avaliacao: evento invalido da ponte ignorado");
                return;
            }
            var ev = Convert.ToString(m["ev"]);
            var code = 0;
            object c;
            // A non-numeric code becomes 0, which ErrorName shows as NO_ERROR.
            if (m.TryGetValue("code", out c) && c != null)
                try { code = Convert.ToInt32(c); } catch (Exception) { code = 0; }
            object mm;
            var msg = m.TryGetValue("msg", out mm) && mm != null ? Convert.ToString(mm) : "";
            // Any well-formed event, even an unknown one, closes the open request.
            m_BusySince = -1;
            if (ev == "done")
            {
                Finished++;
                m_Log("avaliacao: fluxo da Play terminado (a Play decide se mostra a janela; o jogo segue)");
            }
            else if (ev == "store")
            {
                Finished++;
                m_Log("avaliacao: pagina do app aberta na Play Store ("
                    + (msg.Length > 0 ? msg : "app") + "); o jogo segue");
            }
            else if (ev == "request" || ev == "launch" || ev == "storefail")
            {
                Failed++;
                m_Log("avaliacao: a Play recusou (" + ev + ", "
                    + PlayReviewContract.ErrorName(code)
                    + (msg.Length > 0 ? ": " + msg : "") + "); o jogo segue");
            }
            else
            {
                m_Log("avaliacao: evento desconhecido da ponte: " + ev);
            }
        }

        // Pedido aberto ate a resposta da Play ou ate o timeout.
        public bool Busy
        {
            // For example, a request opened at t=10 stays busy while the clock is below 70.
            get { return m_BusySince >= 0 && m_Clock() - m_BusySince < PlayReviewContract.LaunchTimeout; }
        }
    }

    // Ponto de entrada do botao: sem nucleo montado, nao ha avaliacao.
    public static class PlayReview
    {
        public static PlayReviewCore core;

        /// <summary>
        /// This is true as soon as a core is assigned.
        /// </summary>
        public static bool IsStoreBuild { get { return core != null; } }

        public static bool TryLaunch()
        {
            var c = core;
            if (c == null) return false;
            c.Launch();
            return true;
        }
    }
}

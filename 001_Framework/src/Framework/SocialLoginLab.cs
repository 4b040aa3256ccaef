/*
 * Implements native social sign-in for two providers. SocialLoginRules decides per platform
 * whether login runs natively, through a browser or not at all, and builds and sanitizes the JSON
 * that callers receive. SocialLoginCore keeps at most one open request: SignIn hands it to a
 * backend, Enqueue accepts bridge events from any thread, and Tick drains them on the main thread,
 * matches them by request number, expires stale requests and invokes the callbacks. SocialLogin is
 * a static facade over an installed core, and FakeSocialBackend answers requests from a configured
 * fake mode and a mint transport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Framework;
using UnityEngine;

namespace Framework {

    /// <summary>
    /// Regras puras do login social (provedor Google/Apple).
    ///
    /// Contrato:
    ///  - modo decidido antes da UI: "" (desligado/indisponivel), "browser" ou "native".
    ///  - Native entrega JSON com o idToken (JWT); falha entrega JSON com a taxonomia de erro.
    /// </summary>
    public static class SocialLoginRules {
        /// <summary>
        /// Provider ids in lowercase; NormalizeProvider accepts only these two, after trimming and
        /// lowercasing.
        /// </summary>
        public const string Google = "google";
        public const string Apple = "apple";

        /// <summary>
        /// Values returned by Decide and Mode. Off means the UI should offer neither native nor
        /// browser login.
        /// </summary>
        public const string Native = "native";
        public const string Browser = "browser";
        public const string Off = "";

        /// <summary>Taxonomia de erro da ponte.</summary>
        public const string Cancel = "cancel";
        /// <summary>
        /// Error codes used in failure JSON; NormalizeError maps any other value to Failed.
        /// </summary>
        public const string NoAccount = "no_account";
        public const string Unavailable = "unavailable";
        public const string Failed = "failed";

        /// <summary>Unica app autorizada para o login nativo no Android (applicationId).</summary>
        public const string PackageName = "com.pelvinor.game";

        /// <summary>Teto de tempo do login nativo no cliente: passou disto sem resultado da
        /// ponte, o pedido expira e o SignIn volta a aceitar outro toque.</summary>
        public const double RequestTimeout = 120.0;

        public static string NormalizeProvider(string provider) {
            // Null becomes empty, so " Google " gives "google" and null or an unknown name gives
            // null.
            string p = (provider ?? "").Trim().ToLowerInvariant();
            return (p == Google || p == Apple) ? p : null;
        }

        public static string NormalizeFake(string fake) {
            string v = (fake ?? "").Trim().ToLowerInvariant();
            // Folds "no_account" into "noaccount", the spelling the fake backend switches on;
            // NormalizeError folds in the other direction.
            if (v == NoAccount) v = "noaccount";
            return (v == "ok" || v == Cancel || v == "error" || v == "noaccount") ? v : null;
        }

        /// <summary>Modo da ponte: fora de prod com fake valido => native; senao conforme a plataforma.</summary>
        public static string Decide(SocialLoginEnv env, string provider) {
            string p = NormalizeProvider(provider);
            // Rules are tried in order. An unknown provider or missing env is Off. Outside prod, a
            // valid fake mode makes every platform Native. Desktop is always Browser. Android and
            // iOS need prod plus both of their flags (Android also needs the package name to
            // match); there, the platform's own provider is Native, the other one is Browser, and
            // otherwise the result is Off. For example, a fully configured Android prod build
            // gives Browser for "apple".
            if (p == null || env == null) return Off;
            if (!env.prod && NormalizeFake(env.fake) != null) return Native;
            switch (env.platform) {
                case SocialPlatform.Desktop: return Browser;
                case SocialPlatform.Android:
                    return env.prod && env.googleSignIn && env.googleBridge && env.packageName == PackageName
                        ? (p == Google ? Native : Browser)
                        : Off;
                case SocialPlatform.IOS:
                    return env.prod && env.appleSignIn && env.appleBridge
                        ? (p == Apple ? Native : Browser)
                        : Off;
                default: return Off;
            }
        }

        /// <summary>Impressao segura de token de identidade: sha256 (8 hex). Nunca o token inteiro.</summary>
        public static string Hash8(string secret) {
            // Returns "-" for null or empty input; otherwise the first 4 bytes of the SHA-256
            // digest as 8 lowercase hex characters, so log lines can be matched without printing
            // the value.
            if (string.IsNullOrEmpty(secret)) return "-";
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
                var sb = new StringBuilder(8);
                for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Detalhe limpo e curto: sem segredo, sem quebra de linha, maximo 120 chars.</summary>
        public static string ShortDetail(string msg, params string[] secrets) {
            string d = msg ?? "";
            if (secrets != null) {
                foreach (string s in secrets) {
                    // Secrets shorter than 4 characters are skipped, so that tiny strings do not
                    // blank out ordinary words.
                    if (!string.IsNullOrEmpty(s) && s.Length >= 4) d = d.Replace(s, "<...>");
                }
            }
            // Also masks any run of 40 or more token-like characters, which catches secrets that
            // were not passed in.
            d = LongRun.Replace(d, "<...>");
            d = d.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // Text of 120 characters or fewer is kept; a 130-character detail becomes its first
            // 117 characters plus "...", exactly 120.
            return d.Length <= 120 ? d : d.Substring(0, 117) + "...";
        }

        /// <summary>Provedor ecoado no retorno: o normalizado, ou so [a-z0-9_-] ate 16 chars.</summary>
        public static string EchoProvider(string provider) {
            string p = NormalizeProvider(provider);
            // Known providers come back normalized. Anything else is reduced to lowercase letters,
            // digits, '_' and '-', capped at 16 characters, so "Face Book!" gives "facebook"; the
            // result can be empty.
            if (p != null) return p;
            var sb = new StringBuilder();
            string raw = (provider ?? "").Trim().ToLowerInvariant();
            foreach (char c in raw) {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
                if (sb.Length >= 16) break;
            }
            return sb.ToString();
        }

        public static string SuccessJson(string provider, string idToken, string code) {
            // The capacity is a size hint only. The code field is written only when it is
            // non-empty.
            var b = new StringBuilder(64 + (idToken ?? "").Length + (code ?? "").Length);
            b.Append("{\"ok\":true,\"provider\":").Append(Quote(provider)).Append(",\"idToken\":").Append(Quote(idToken));
            if (!string.IsNullOrEmpty(code)) b.Append(",\"code\":").Append(Quote(code));
            return b.Append('}').ToString();
        }

        public static string FailureJson(string provider, string error, string detail) {
            // The error is always one of the four codes. The detail passes through ShortDetail
            // without a secrets list, so only long token-like runs are masked.
            return "{\"ok\":false,\"provider\":" + Quote(provider) + ",\"error\":" + Quote(NormalizeError(error)) +
                ",\"detail\":" + Quote(ShortDetail(detail)) + "}";
        }

        public static string NormalizeError(string error) {
            string e = (error ?? "").Trim().ToLowerInvariant();
            if (e == "noaccount") e = NoAccount;
            return (e == Cancel || e == NoAccount || e == Unavailable || e == Failed) ? e : Failed;
        }

        public static string Quote(string s) {
            // Null quotes as an empty string.
            var sb = new StringBuilder((s ?? "").Length + 2);
            sb.Append('"');
            foreach (char c in (s ?? "")) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Matches 40 or more characters from a base64/URL-safe style alphabet.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LongRun =
            new System.Text.RegularExpressions.Regex(@"[A-Za-z0-9_\-+/=]{40,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Nucleo puro do login social: pedido -> espera assincrona de uma vez por tap -> resultado.
    ///
    /// Estado nunca fica preso: UM pedido aberto por vez; tap repetido com pedido pendente e
    /// IGNORADO (nunca duplica); resultado tardio (req errado) e DESCARTADO; sem resultado em
    /// <see cref="SocialLoginRules.RequestTimeout"/> o pedido expira e o usuario pode tentar de novo.
    /// Todo resultado sai em fila (Tick), nunca dentro de quem chamou SignIn.
    /// </summary>
    public sealed class SocialLoginCore {
        /// <summary>
        /// May be null; Mode then reports Off wherever Native would apply, so SignIn never reaches
        /// the backend call.
        /// </summary>
        private readonly ISocialSignInBackend m_Backend;
        private readonly SocialLoginEnv m_Env;
        private readonly Action<string> m_Log;
        private readonly Func<double> m_Clock;

        /// <summary>
        /// Filled by Enqueue from any thread under a lock on itself, and drained only by Tick.
        /// </summary>
        private readonly Queue<string> m_Events = new Queue<string>();
        /// <summary>
        /// Results waiting for Tick. Fail adds to it even from inside SignIn, so callbacks never
        /// run on SignIn's call stack.
        /// </summary>
        private readonly List<Ready> m_Ready = new List<Ready>();

        /// <summary>
        /// The single open request, or null; Handle, Expire and a throwing backend clear it.
        /// </summary>
        private Pending m_Pending;
        /// <summary>
        /// Request numbers start at 1 and only grow, so an event for an older request can never
        /// match the current one.
        /// </summary>
        private int m_Seq;

        public int Requests { get; private set; }
        public int Delivered { get; private set; }
        public int IgnoredTaps { get; private set; }
        public int TimedOut { get; private set; }
        public int LateEvents { get; private set; }

        public SocialLoginCore(ISocialSignInBackend backend, SocialLoginEnv env, Action<string> log, Func<double> clock) {
            m_Backend = backend;
            // A null env means default settings, a null log drops messages, and a null clock
            // always returns 0.
            m_Env = env ?? new SocialLoginEnv();
            m_Log = log ?? (_ => { });
            m_Clock = clock ?? (() => 0.0);
        }

        /// <summary>Modo vigente para a UI: nativo sem ponte cai em "".</summary>
        public string Mode(string provider) {
            string m = SocialLoginRules.Decide(m_Env, provider);
            return (m == SocialLoginRules.Native && m_Backend == null) ? SocialLoginRules.Off : m;
        }

        /// <summary>
        /// Open and not yet timed out: with since at 10 and a timeout of 120, the core is busy
        /// until the clock reaches 130.
        /// </summary>
        public bool Busy { get { return m_Pending != null && (m_Clock() - m_Pending.since) < SocialLoginRules.RequestTimeout; } }

        /// <summary>
        /// Pede o credential do provedor ao nativo. onResult recebe, pelo Tick, o JSON de
        /// sucesso (idToken) ou o de falha. Tap repetido com pedido pendente e ignorado.
        /// </summary>
        public void SignIn(string provider, string nonce, string clientId, Action<string> onResult) {
            // Computed before validation so that even an unknown provider is logged in a sanitized
            // form.
            string echo = SocialLoginRules.EchoProvider(provider);
            // Without a callback the tap is only logged; no counter changes.
            if (onResult == null) { m_Log("login social: SocialSignIn(" + echo + ") sem onResult; ignorado"); return; }
            if (m_Pending != null) {
                if (Busy) { IgnoredTaps++; m_Log("login social: pedido " + m_Pending.provider + " ainda sem resultado; SocialSignIn(" + echo + ") ignorado"); return; }
                // A stale open request is expired first, which queues a timeout failure to the old
                // callback before the new request proceeds.
                Expire();
            }
            string p = SocialLoginRules.NormalizeProvider(provider);
            if (p == null) { Fail(onResult, echo, SocialLoginRules.Unavailable, "provedor desconhecido"); return; }
            string mode = Mode(p);
            // Browser and Off modes fail at once as Unavailable, and the detail names the reason.
            if (mode != SocialLoginRules.Native) {
                Fail(onResult, p, SocialLoginRules.Unavailable, mode == SocialLoginRules.Browser ? "modo browser: o login e pelo navegador" : "login " + p + " indisponivel neste app");
                return;
            }
            if (string.IsNullOrEmpty(nonce)) { Fail(onResult, p, SocialLoginRules.Failed, "nonce ausente"); return; }
            // Only the google provider requires a clientId.
            if (p == SocialLoginRules.Google && string.IsNullOrEmpty(clientId)) { Fail(onResult, p, SocialLoginRules.Failed, "clientId ausente"); return; }
            int req = ++m_Seq;
            // The pending request is recorded before the backend call, so any event for this req
            // that is queued later finds it open.
            m_Pending = new Pending { req = req, provider = p, onResult = onResult, since = m_Clock() };
            Requests++;
            m_Log("login social: pedido " + p + " (native, req " + req + ", nonce sha256 " + SocialLoginRules.Hash8(nonce) + ")");
            // If the backend throws, the request is closed and a Failed result is queued; Requests
            // has already counted it.
            try { m_Backend.SignIn(req, p, nonce, clientId); }
            catch (Exception ex) { m_Pending = null; Fail(onResult, p, SocialLoginRules.Failed, "ponte falhou: " + ex.GetType().Name); }
        }

        /// <summary>Evento vindo do bridge (qualquer thread). Fica em fila ate o Tick.</summary>
        public void Enqueue(string json) {
            lock (m_Events) m_Events.Enqueue(json);
        }

        /// <summary>Dispara os prontos. Chamado na thread da Unity, de preferencia todo frame.</summary>
        public void Tick() {
            for (;;) {
                string json;
                lock (m_Events) {
                    if (m_Events.Count == 0) break;
                    json = m_Events.Dequeue();
                }
                Handle(json);
            }
            if (m_Pending != null && !Busy) Expire();
            if (m_Ready.Count == 0) return;
            Ready[] all = m_Ready.ToArray();
            m_Ready.Clear();
            foreach (Ready r in all) Deliver(r);
        }

        /// <summary>
        /// Counts the timeout and sends the expired request's callback a Failed result.
        /// </summary>
        private void Expire() {
            Pending p = m_Pending;
            m_Pending = null;
            TimedOut++;
            m_Log("login social: " + p.provider + " sem resultado da ponte em " + SocialLoginRules.RequestTimeout + " s (req " + p.req + "); pedido encerrado");
            Fail(p.onResult, p.provider, SocialLoginRules.Failed, "tempo esgotado (" + SocialLoginRules.RequestTimeout + " s)");
        }

        private void Fail(Action<string> onResult, string provider, string error, string detail) {
            string e = SocialLoginRules.NormalizeError(error);
            // Callers pass either a normalized or an echoed provider, never null; an empty one is
            // logged as "?".
            m_Log("login social: " + (provider.Length > 0 ? provider : "?") + " -> " + e + " (" + SocialLoginRules.ShortDetail(detail) + ")");
            m_Ready.Add(new Ready { onResult = onResult, json = SocialLoginRules.FailureJson(provider, e, detail), provider = provider });
        }

        private void Handle(string json) {
            Dictionary<string, object> ev = null;
            try { ev = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>; } catch (Exception) { ev = null; }
            // Events that do not parse, or lack "ev" or "req", are dropped without touching any
            // counter or the open request.
            if (ev == null || !ev.ContainsKey("ev") || !ev.ContainsKey("req")) { m_Log("login social: evento invalido da ponte ignorado"); return; }
            string evName = Convert.ToString(ev["ev"], System.Globalization.CultureInfo.InvariantCulture);
            int req;
            try { req = Convert.ToInt32(ev["req"], System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { req = -1; }
            if (m_Pending == null || req != m_Pending.req) {
                LateEvents++;
                m_Log("login social: resultado da ponte sem pedido aberto (req " + req + ", " + SocialLoginRules.ShortDetail(evName) + "); descartado");
                return;
            }
            Pending p = m_Pending;
            // A matching event always closes the request, even when it turns out to be a failure.
            m_Pending = null;
            string evProvider = Text(ev, "provider");
            // An event with no provider is accepted; a provider that differs from the request's
            // turns success into Failed.
            if (evProvider.Length > 0 && SocialLoginRules.NormalizeProvider(evProvider) != p.provider) {
                Fail(p.onResult, p.provider, SocialLoginRules.Failed, "ponte respondeu outro provedor");
                return;
            }
            if (evName == "ok") {
                string id = Text(ev, "idToken");
                string code = Text(ev, "code");
                if (id.Length == 0) { Fail(p.onResult, p.provider, SocialLoginRules.Failed, "ponte sem idToken"); return; }
                m_Log("login social: " + p.provider + " ok (req " + p.req + ", idToken sha256 " + SocialLoginRules.Hash8(id) + ", code " + (code.Length > 0 ? "sha256 " + SocialLoginRules.Hash8(code) : "-") + ")");
                // The idToken and code are kept as secrets so that Deliver can mask them if the
                // callback's exception message repeats them.
                m_Ready.Add(new Ready { onResult = p.onResult, json = SocialLoginRules.SuccessJson(p.provider, id, code), provider = p.provider, secrets = new[] { id, code } });
            } else if (evName == "error") {
                // The bridge's error code goes through NormalizeError, so an unknown code reaches
                // the caller as Failed.
                Fail(p.onResult, p.provider, Text(ev, "error"), Text(ev, "msg"));
            } else {
                Fail(p.onResult, p.provider, SocialLoginRules.Failed, "evento desconhecido da ponte: " + SocialLoginRules.ShortDetail(evName));
            }
        }

        private void Deliver(Ready r) {
            // Counted before the call, so a callback that throws is still counted as delivered.
            Delivered++;
            try { r.onResult(r.json); }
            catch (Exception ex) { m_Log("login social: onResult de " + r.provider + " falhou: " + ex.GetType().Name + ": " + SocialLoginRules.ShortDetail(ex.Message, r.secrets)); }
        }

        private static string Text(Dictionary<string, object> ev, string key) {
            // A missing key or a null value reads as an empty string.
            object v; if (!ev.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The open request: its number, normalized provider, callback and clock time when it was
        /// opened.
        /// </summary>
        private sealed class Pending { public int req; public string provider; public Action<string> onResult; public double since; }
        private struct Ready { public Action<string> onResult; public string json; public string provider; public string[] secrets; }
    }

    /// <summary>
    /// Fachada estatica do login social: delega ao SocialLoginCore instalado em core;
    /// sem ele, responde indisponivel.
    /// </summary>
    public static class SocialLogin {
        /// <summary>
        /// Read into a local by each method, so a reassignment mid-call cannot switch instances
        /// between the null check and the call.
        /// </summary>
        public static SocialLoginCore core;

        public static string Mode(string provider) {
            SocialLoginCore c = core;
            return c != null ? c.Mode(provider) : SocialLoginRules.Off;
        }

        public static void SignIn(string provider, string nonce, string clientId, Action<string> onResult) {
            SocialLoginCore c = core;
            if (c != null) c.SignIn(provider, nonce, clientId, onResult);
            else Unavailable(provider, onResult, "login social nao iniciado");
        }

        public static void Unavailable(string provider, Action<string> onResult, string detail) {
            if (onResult == null) return;
            onResult(SocialLoginRules.FailureJson(SocialLoginRules.EchoProvider(provider), SocialLoginRules.Unavailable, detail));
        }
    }

    /// <summary>Finge o nativo usando o IdP falso do laboratorio.</summary>
    public sealed class FakeSocialBackend : ISocialSignInBackend {
        private readonly string m_Mode;
        private readonly Action<string> m_Emit;
        private readonly ISocialMintTransport m_Mint;
        public int Calls { get; private set; }
        public string Mode { get { return m_Mode; } }

        public FakeSocialBackend(string mode, Action<string> emit, ISocialMintTransport mint) {
            // A fake mode that is not valid falls back to "error", so every request then fails.
            m_Mode = SocialLoginRules.NormalizeFake(mode) ?? "error";
            m_Emit = emit;
            m_Mint = mint;
        }

        /// <summary>Subject estavel do IdP falso: o mesmo provedor da sempre o mesmo subject.</summary>
        public static string Subject(string provider) { return "lab-fake-" + provider + "-1"; }
        public static string Email(string provider) { return "lab-fake-" + provider + "@example.invalid"; }

        public void SignIn(int req, string provider, string nonce, string clientId) {
            Calls++;
            switch (m_Mode) {
                // The non-ok modes emit their error event before SignIn returns.
                case "cancel": Error(req, provider, SocialLoginRules.Cancel, "cancelado (falso)"); return;
                case "noaccount": Error(req, provider, SocialLoginRules.NoAccount, "nenhuma conta no aparelho (falso)"); return;
                case "error": Error(req, provider, SocialLoginRules.Failed, "erro da ponte (falso)"); return;
            }
            // "ok": pede o idToken ao IdP falso; qualquer falha vira erro normal da ponte.
            if (m_Mint == null) { Error(req, provider, SocialLoginRules.Failed, "sem IdP falso do laboratorio"); return; }
            // The audience falls back to the package name when no clientId is given.
            string aud = string.IsNullOrEmpty(clientId) ? SocialLoginRules.PackageName : clientId;
            m_Mint.Mint(provider, aud, Subject(provider), Email(provider), nonce, delegate(int status, string body) {
                string idToken = null;
                // Only a 200 response whose body holds a non-empty idToken succeeds; a parse
                // failure or a missing token is reported with the HTTP status.
                if (status == 200) {
                    try {
                        Dictionary<string, object> ev = MiniJSON.Json.Deserialize(body ?? "") as Dictionary<string, object>;
                        object v;
                        if (ev != null && ev.TryGetValue("idToken", out v) && v != null)
                            idToken = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    } catch (Exception) { idToken = null; }
                }
                if (string.IsNullOrEmpty(idToken)) {
                    Error(req, provider, SocialLoginRules.Failed, "IdP falso do laboratorio: HTTP " + status.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return;
                }
                // The ok event carries no code field, so Handle builds success JSON without one.
                m_Emit("{\"ev\":\"ok\",\"req\":" + req.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ",\"provider\":" + SocialLoginRules.Quote(provider) + ",\"idToken\":" + SocialLoginRules.Quote(idToken) + "}");
            });
        }

        private void Error(int req, string provider, string error, string msg) {
            // Builds the event with ev, req, provider, error and msg, the fields that Handle reads
            // on the error path.
            m_Emit("{\"ev\":\"error\",\"req\":" + req.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ",\"provider\":" + SocialLoginRules.Quote(provider) + ",\"error\":" + SocialLoginRules.Quote(error) + ",\"msg\":" + SocialLoginRules.Quote(msg) + "}");
        }
    }
}

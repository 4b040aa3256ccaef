using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Framework
{
    // =====================================================================
    // Compra pela Google Play, no cliente do jogo.
    //
    // Monta o productId a partir do rechargeId do pedido, dispara a compra
    // pelo backend nativo e envia o purchaseToken ao verify do servidor.
    // =====================================================================

    // Constantes e regras puras, sem Unity.
    public static class PlayBillingContract
    {
        // Rota do verify no servidor.
        public const string VerifyPath = "/pay/play/verify";
        // Pacote do APK no codigo de cliente do jogo.
        public const string PackageName = "com.mujalvelor.game";
        // productId = productIdFormat % rechargeId.
        public static string productIdFormat = "jalvelor_{0}";
        public static string signPath = "LoginData.sign";
        public static string loginNamePath = "LoginData.userName";
        public static string timePath = "LoginData.time";
        public static string uidPath = "LoginData.sdkUserId";
        public static string roleIdPath = "LoginData.roleId";
        // account_id no /pay = sha256("mujalvelor-play:" + uid).
        public const string AccountSalt = "mujalvelor-play:";
        // Tamanho maximo do pedido de verify (8 KiB).
        public const int MaxVerifyBytes = 8192;

        // rechargeId do pedido do Lua. Ordem: product_Id numerico; depois
        // "<idPersonagem>:<rechargeId>:<timestamp>" no app_Ext1, checado
        // contra o papel do pedido; por fim o primeiro campo numerico do
        // app_Ext1.
        public static string RechargeIdFrom(PyParams p)
        {
            if (p == null) return null;
            // A numeric product_Id wins outright, and app_Ext1 is read only when product_Id is
            // missing or not all digits. For example, product_Id "100002" returns "100002".
            if (IsDigits(p.product_Id)) return p.product_Id;
            var f = (p.app_Ext1 ?? "").Split(':');
            // The three-field form counts only when its first field equals the order's role, so an
            // app_Ext1 written for another character falls through. For example, role "77" with
            // "77:100002:123" gives "100002".
            if (f.Length >= 3 && f[0] == (p.game_Role_Id ?? "") && IsDigits(f[1])) return f[1];
            // Split always yields at least one field, so this returns the first field when it is
            // all digits, and otherwise null.
            return f.Length >= 1 && IsDigits(f[0]) ? f[0] : null;
        }

        /// <summary>
        /// Invariant culture keeps the id the same on every device locale. With the default format,
        /// "100002" becomes "jalvelor_100002".
        /// </summary>
        public static string ProductIdFor(string rechargeId) =>
            string.Format(CultureInfo.InvariantCulture, productIdFormat, rechargeId);

        // JSON do verify: campos da sessao do jogo, o papel e a compra da Play.
        public static string VerifyJson(PlaySession s, PlayPurchase p, string packageName)
        {
            var doc = new Dictionary<string, object>();
            doc["sign"] = s.sign;
            doc["loginName"] = s.loginName;
            doc["time"] = s.time;
            // roleId do verify: o papel da compra (profileId); sem ele, o da
            // sessao corrente.
            doc["roleId"] = RoleIdForVerify(s, p);
            doc["productId"] = p.productId;
            doc["purchaseToken"] = p.purchaseToken;
            // orderId is left out rather than sent empty when the purchase has none.
            if (!string.IsNullOrEmpty(p.orderId)) doc["orderId"] = p.orderId;
            // The purchase's own package name wins, and the configured one fills in only when the
            // event carried none.
            doc["packageName"] = string.IsNullOrEmpty(p.packageName) ? packageName : p.packageName;
            return MiniJSON.Json.Serialize(doc);
        }

        // Papel do verify: o profileId da compra; a sessao do jogo e so
        // fallback, e zero quando nem ela serve.
        public static long RoleIdForVerify(PlaySession s, PlayPurchase p)
        {
            // NumberStyles.None accepts plain digits only, with no sign, spaces or separators, so
            // "-5" or " 5" falls through to the session. If both fail to parse, the result is 0.
            long role;
            if (p != null && long.TryParse(p.profileId, NumberStyles.None,
                CultureInfo.InvariantCulture, out role)) return role;
            return long.TryParse(s.roleId, NumberStyles.None,
                CultureInfo.InvariantCulture, out role) ? role : 0;
        }

        // Codigo do JSON do servidor + status HTTP -> o que o launcher faz.
        // Falha de rede (0), 408, 429 e 5xx: tenta de novo. 409 "pending":
        // pagamento ainda pendente na Play. 401: espera sessao nova. Demais:
        // resposta definitiva.
        public static PlayVerifyOutcome Classify(int status, string body, out string code)
        {
            code = null;
            var ok = false;
            try
            {
                // A null body is parsed as an empty string, so a missing body takes the same
                // no-JSON path.
                var d = MiniJSON.Json.Deserialize(body ?? "") as Dictionary<string, object>;
                if (d != null)
                {
                    object o;
                    if (d.TryGetValue("code", out o) && o != null)
                        code = Convert.ToString(o, CultureInfo.InvariantCulture);
                    // Only a real JSON boolean counts; the string "true" leaves ok false.
                    if (d.TryGetValue("ok", out o) && o is bool) ok = (bool)o;
                }
            }
            catch (Exception) { /* corpo sem JSON */ }
            // Without a JSON code the status stands in, so a 502 logs as "http_502" and a code is
            // always set.
            if (code == null) code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            // A 2xx with neither ok nor a delivered code is Final, never retried.
            if (status >= 200 && status < 300)
                return ok || code == "delivered" || code == "already_delivered"
                    ? PlayVerifyOutcome.Ok : PlayVerifyOutcome.Final;
            // Status 0 is the transport's value for no HTTP response at all.
            switch (status)
            {
                case 0:
                case 408:
                case 429:
                    return PlayVerifyOutcome.Retry;
            }
            // The 2xx branch has already returned, so only 5xx and above reach this check.
            if (status >= 500) return PlayVerifyOutcome.Retry;
            // A 409 with any other code falls through to Final.
            if (status == 409 && code == "pending") return PlayVerifyOutcome.Pending;
            if (status == 401) return PlayVerifyOutcome.NeedSession;
            return PlayVerifyOutcome.Final;
        }

        // account_id do /pay: uid salgado em sha256, nunca a conta crua.
        public static string AccountIdFor(string uid)
        {
            // The salt makes the hash differ from a plain sha256 of the uid.
            return Sha256Hex(AccountSalt + uid);
        }

        /// <summary>
        /// Returns the server's "reason" as text for the log. It returns null when the body is
        /// absent, is not a JSON object, or has no reason.
        /// </summary>
        public static string Reason(string body)
        {
            try
            {
                var d = MiniJSON.Json.Deserialize(body ?? "") as Dictionary<string, object>;
                object o;
                return d != null && d.TryGetValue("reason", out o) && o != null
                    ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
            }
            catch (Exception) { return null; }
        }

        // Espera antes da proxima tentativa: 3, 10, 30, 60 e 120 segundos,
        // depois 300.
        public static double RetryDelay(int attempts)
        {
            double[] delays = { 3, 10, 30, 60, 120 };
            // attempts 1 gives 3 s, 5 gives 120 s, and 6 or more gives 300 s; zero or less means
            // no wait. The core counts the attempt before posting, so the first failure waits 3 s.
            return attempts <= 0 ? 0 : attempts <= delays.Length ? delays[attempts - 1] : 300;
        }

        // Prefixo do sha256 hex usado em log: identifica pedidos (productId +
        // prefixo) sem vazar o purchaseToken no logcat.
        public static string Short(string secret)
        {
            // Eight hex characters are the first 32 bits of the hash. A null or empty secret logs
            // as "-".
            return string.IsNullOrEmpty(secret) ? "-" : Sha256Hex(secret).Substring(0, 8);
        }

        public static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                // The hash covers the UTF-8 bytes. It is written as lowercase two-digit hex, 64
                // characters in all.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Only ASCII '0' to '9' pass. Null and empty are not digits.
        /// </summary>
        static bool IsDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }

    // Maquina de estados da compra: nunca inventa sucesso; eventos da ponte
    // nativa entram por Enqueue, e o verify sai pelo transporte.
    public sealed class PlayBillingCore
    {
        // PlayBillingClient: BillingResponseCode.OK e USER_CANCELED.
        public const int CodeOk = 0;
        /// <summary>
        /// Codes arrive as plain ints in the bridge JSON and are compared against these.
        /// </summary>
        public const int CodeUserCanceled = 1;
        // ITEM_ALREADY_OWNED: o produto consumivel ainda nao foi consumido
        // (credito pendente na entrega) e o launch falha. Dispara a consulta
        // de purchases, e as compras pendentes viram verify.
        public const int CodeItemAlreadyOwned = 7;
        // Segundos para desistir de um launch que nao respondeu.
        const double LaunchTimeout = 120;
        // Apos "delivered", re-verifica o purchaseToken depois deste tempo:
        // timeout durante a chamada externa do backend nao pode perder a
        // compra para sempre.
        const double ReverifyAfter = 600;
        // Espera entre consultas de uma compra que a Play diz pendente.
        const double PendingRetry = 60;

        /// <summary>
        /// One Job per purchaseToken. Jobs are never removed from m_Jobs, so done and final stay
        /// set for the life of the core and stop repeat sends.
        /// </summary>
        sealed class Job
        {
            public PlayPurchase p;
            public int attempts;     // tentativas gastas
            public double nextAt;    // proxima tentativa nao antes deste tempo
            public bool busy;        // HTTP em andamento
            public bool done;        // "delivered"/"already_delivered": credito confirmado
            public bool final;       // resposta definitiva (reason na mensagem)
            public bool needSession; // 401: espera sessao nova antes de retentar
            public double doneAt;    // quando entrou em done (re-verify tardio)
            public string sessionKey;// sessao do ultimo envio (so retenta com sessao nova)
        }

        readonly IPlayBillingBackend m_Backend;
        readonly IPlayVerifyTransport m_Http;
        readonly Func<PlaySession> m_Session;
        readonly string m_Url;
        readonly string m_Package;
        readonly Action<string> m_Log;
        readonly Func<double> m_Clock;

        /// <summary>
        /// The lock guards only this queue: Enqueue can run off the game thread, while events and
        /// jobs are handled in Tick.
        /// </summary>
        readonly Queue<string> m_Events = new Queue<string>();
        readonly Dictionary<string, Job> m_Jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Pending tokens are logged once, however often queries repeat them.
        /// </summary>
        readonly HashSet<string> m_PendingSeen = new HashSet<string>();
        /// <summary>
        /// -1 means no launch is open; otherwise this is the time the launch started.
        /// </summary>
        double m_LaunchAt = -1;       // launch em andamento (tempo + timeout)
        /// <summary>
        /// This starts null, so the first valid session in Tick always triggers a query.
        /// </summary>
        string m_ResumedRole;         // papel em que a retomada ja consultou

        public PlayBillingCore(IPlayBillingBackend backend, IPlayVerifyTransport http,
            Func<PlaySession> session, string verifyUrl, string packageName,
            Action<string> log, Func<double> clock)
        {
            m_Backend = backend;
            m_Http = http;
            m_Session = session;
            m_Url = verifyUrl;
            m_Package = packageName;
            // A null log becomes a no-op. The clock has no default and must be non-null.
            m_Log = log ?? (s => { });
            m_Clock = clock;
        }

        /// <summary>
        /// Counts jobs with no verify outcome yet, including busy ones and those waiting for a new
        /// session.
        /// </summary>
        public int PendingVerifies
        {
            get
            {
                var n = 0;
                foreach (var j in m_Jobs.Values) if (!j.done && !j.final) n++;
                return n;
            }
        }

        // Intercepta o startOrder. Toda compra passa a ser da Play: sem
        // rechargeId ou sem sessao valida, a compra e recusada no cliente.
        public bool TryHandle(PyParams p)
        {
            var rechargeId = PlayBillingContract.RechargeIdFrom(p);
            if (rechargeId == null)
            {
                m_Log("compra recusada no cliente: rechargeId ausente no pedido do Lua" +
                      " (app_Ext1 '" + (p != null ? p.app_Ext1 : "") + "')");
                // Returns true even when refused, so the order is treated as handled here and goes
                // nowhere else.
                return true;
            }
            var s = SafeSession();
            if (s == null || !s.Valid)
            {
                m_Log("compra de " + rechargeId + " recusada no cliente: sessao do jogo" +
                      " incompleta (sem sign/loginName/time/uid/roleId)");
                return true;
            }
            var now = m_Clock();
            // Only one launch at a time. A launch started at t=10 blocks new ones until t=130.
            if (m_LaunchAt >= 0 && now - m_LaunchAt < LaunchTimeout)
            {
                m_Log("compra de " + rechargeId + " ignorada: outra compra da Play em andamento");
                return true;
            }
            var productId = PlayBillingContract.ProductIdFor(rechargeId);
            m_LaunchAt = now;
            m_Log("compra pela Play: rechargeId " + rechargeId + " -> " + productId
                + " (personagem " + s.roleId + ")");
            // The store receives the salted hash, not the uid, plus the role. The purchase's prof
            // is what RoleIdForVerify prefers later.
            m_Backend.Purchase(productId, PlayBillingContract.AccountIdFor(s.uid), s.roleId);
            return true;
        }

        // Eventos da ponte entram pela fila.
        public void Enqueue(string json)
        {
            lock (m_Events) m_Events.Enqueue(json);
        }

        // Primeiro plano com jogo rodando: consulta das compras, recuperacao
        // da compra perdida.
        public void OnResume()
        {
            var s = SafeSession();
            if (s != null && s.Valid)
            {
                m_Log("retomada: consulta das compras (primeiro plano)");
                m_Backend.QueryPurchases();
            }
        }

        // Drena eventos, ticka o backend, agenda verifys. Os verifys so saem
        // com sessao valida, e sessao nova religa um purchase preso em
        // needSession.
        public void Tick()
        {
            var now = m_Clock();
            for (;;)
            {
                string json;
                // Dequeue happens under the lock, but handling runs outside it. A bad event is
                // logged and skipped without stopping the drain.
                lock (m_Events) { if (m_Events.Count == 0) break; json = m_Events.Dequeue(); }
                try { HandleEvent(json, now); }
                catch (Exception e) { m_Log("evento da Play invalido: " + e.Message); }
            }
            m_Backend.Tick(now);
            // Clears a stale launch even if no event ever answered it.
            if (m_LaunchAt >= 0 && now - m_LaunchAt >= LaunchTimeout) m_LaunchAt = -1;

            var s = SafeSession();
            if (s == null || !s.Valid) return;
            if (s.roleId != m_ResumedRole)
            {
                // Toda entrada em jogo consulta: crash entre pagar e o token
                // chegar ao servidor conserta no reload.
                m_ResumedRole = s.roleId;
                m_Log("retomada: personagem " + s.roleId
                    + " no mundo; consulta das compras nao confirmadas");
                m_Backend.QueryPurchases();
            }
            // The session key is sign plus time. A job refused with 401 resends only when either
            // of them changes.
            var key = s.sign + "|" + s.time.ToString(CultureInfo.InvariantCulture);
            foreach (var j in m_Jobs.Values)
            {
                // Skipping busy jobs keeps each job to at most one post in flight.
                if (j.busy || j.done || j.final) continue;
                if (j.needSession)
                {
                    if (key == j.sessionKey) continue; // ainda a mesma sessao recusada
                    j.needSession = false;
                    // A new session makes the job due at once, ignoring any backoff still pending.
                    j.nextAt = now;
                }
                if (now < j.nextAt) continue;
                Verify(j, s, key);
            }
        }

        void Verify(Job j, PlaySession s, string key)
        {
            var json = PlayBillingContract.VerifyJson(s, j.p, m_Package);
            // The limit is on UTF-8 bytes, not characters. An oversize request is final, counts no
            // attempt and is never retried.
            if (System.Text.Encoding.UTF8.GetByteCount(json)
                > PlayBillingContract.MaxVerifyBytes)
            {
                j.final = true;
                m_Log("verify de " + j.p.productId + " nao enviado: pedido maior que 8 KiB");
                return;
            }
            j.busy = true;
            // Counting before the post makes attempts 1-based when RetryDelay reads it in the
            // result.
            j.attempts++;
            j.sessionKey = key;
            m_Log("verify " + j.p.productId + " token "
                + PlayBillingContract.Short(j.p.purchaseToken) + " (tentativa "
                + j.attempts + ")");
            // The callback holds the job, and busy keeps it out of scheduling until the result
            // arrives.
            m_Http.Post(m_Url, json, (st, body) => OnVerifyResult(j, st, body));
        }

        void OnVerifyResult(Job j, int status, string body)
        {
            var now = m_Clock();
            // busy is cleared first, so every outcome except Ok and Final leaves the job
            // schedulable again.
            j.busy = false;
            string code;
            var outcome = PlayBillingContract.Classify(status, body, out code);
            var reason = PlayBillingContract.Reason(body);
            var id = j.p.productId + " token " + PlayBillingContract.Short(j.p.purchaseToken)
                + ": HTTP " + status + " " + code
                + (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")");
            switch (outcome)
            {
                case PlayVerifyOutcome.Ok:
                    j.done = true;
                    j.doneAt = now;
                    m_Log("verify ok " + id + " (o credito chega pelo jogo;"
                        + " o servidor consome a compra)");
                    break;
                case PlayVerifyOutcome.Retry:
                    // For example, a first failure at t=100 sets nextAt to 103.
                    j.nextAt = now + PlayBillingContract.RetryDelay(j.attempts);
                    m_Log("verify sem sucesso " + id + "; nova tentativa em "
                        + PlayBillingContract.RetryDelay(j.attempts) + " s");
                    break;
                case PlayVerifyOutcome.Pending:
                    // Pending waits a flat 60 s, while attempts keeps growing with each send.
                    j.nextAt = now + PendingRetry;
                    m_Log("verify " + id + ": pagamento ainda pendente na Play;"
                        + " nova consulta em " + PendingRetry + " s");
                    break;
                case PlayVerifyOutcome.NeedSession:
                    j.needSession = true;
                    m_Log("verify " + id + ": sessao recusada; reenvia depois de um login novo");
                    break;
                default:
                    j.final = true;
                    m_Log("verify RECUSADO " + id + " (definitivo; a compra fica sem credito"
                        + " e a Play a reembolsa se nao for consumida)");
                    break;
            }
        }

        void HandleEvent(string json, double now)
        {
            // A non-object payload throws, and Tick logs it and drops it.
            var d = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
            if (d == null) throw new FormatException("JSON");
            var ev = Str(d, "ev");
            // A missing or unparsable code reads as 0, the same as CodeOk.
            var code = Int(d, "code");
            if (ev == "setup" || ev == "disconnected")
            {
                m_Log("Play Billing: " + ev + " code " + code + " " + Str(d, "msg"));
                return;
            }
            if (ev == "launch")
            {
                // A failed launch frees new purchases at once instead of waiting for the timeout.
                m_LaunchAt = -1;
                m_Log("compra pela Play nao abriu: " + Str(d, "productId") + " code "
                    + code + " " + Str(d, "msg"));
                return;
            }
            // Any other event name is ignored without a log.
            if (ev != "purchases") return;
            var src = Str(d, "src");
            // Only an update answers the launch; a query result leaves the lock alone.
            if (src == "update") m_LaunchAt = -1; // ok, cancelamento ou erro: desbloqueia
            // Cancel and owned return before the list is read, so they never create jobs.
            if (code == CodeUserCanceled) { m_Log("compra cancelada pelo jogador"); return; }
            if (code == CodeItemAlreadyOwned)
            {
                m_Log("a Play diz que o produto ainda nao foi consumido (credito pendente):"
                    + " consulta e reenvio ao verify");
                m_Backend.QueryPurchases();
                return;
            }
            if (code != CodeOk)
            {
                m_Log("Play Billing (" + src + "): code " + code + " sub " + Int(d, "sub") + " "
                    + Str(d, "msg"));
                return;
            }
            object op;
            // A missing or non-list "list" accepts nothing, and a query then logs 0.
            var list = d.TryGetValue("list", out op) ? op as List<object> : null;
            var n = 0;
            if (list != null)
                foreach (var o in list)
                {
                    var p = o as Dictionary<string, object>;
                    if (p == null) continue;
                    var pur = new PlayPurchase
                    {
                        productId = Str(p, "productId"),
                        purchaseToken = Str(p, "token"),
                        orderId = Str(p, "orderId"),
                        packageName = Str(p, "pkg"),
                        state = Int(p, "state"),
                        acknowledged = Bool(p, "ack"),
                        accountId = Str(p, "acct"),
                        profileId = Str(p, "prof"),
                    };
                    // Entries without a token or productId are skipped and not counted.
                    if (string.IsNullOrEmpty(pur.purchaseToken)
                        || string.IsNullOrEmpty(pur.productId)) continue;
                    n++;
                    Accept(pur, now);
                }
            if (src == "query") m_Log("consulta das compras: " + n + " compra(s) da Play sem consumo");
        }

        void Accept(PlayPurchase p, double now)
        {
            // State 2 never creates a job. The purchase is verified only after a later event shows
            // state 1.
            if (p.state == 2) // pendente
            {
                if (m_PendingSeen.Add(p.purchaseToken))
                    m_Log("compra " + p.productId + " PENDENTE na Play (token "
                        + PlayBillingContract.Short(p.purchaseToken)
                        + "): o verify espera o PURCHASED");
                return;
            }
            if (p.state != 1) return; // estado desconhecido: nunca entrega
            Job j;
            // A repeat token refreshes the purchase data but keeps the backoff and the final flag.
            if (m_Jobs.TryGetValue(p.purchaseToken, out j))
            {
                j.p = p;
                // Compra ja entregue ha tempo de sobra: re-verifica (recupera
                // timeout de borda durante a chamada externa do backend).
                if (j.done && now - j.doneAt >= ReverifyAfter)
                {
                    // For example, a job done at t=1000 that reappears at t=1600 or later is sent
                    // again with a fresh attempt count. Final jobs are never reopened.
                    j.done = false;
                    j.attempts = 0;
                    j.nextAt = now;
                }
                return;
            }
            // A new job is due immediately.
            m_Jobs[p.purchaseToken] = new Job { p = p, nextAt = now };
            m_Log("compra " + p.productId + " PURCHASED (pedido "
                + (string.IsNullOrEmpty(p.orderId) ? "-" : p.orderId) + ", token "
                + PlayBillingContract.Short(p.purchaseToken) + "): verify no servidor");
        }

        PlaySession SafeSession()
        {
            // A throwing session getter counts as no session.
            try { return m_Session != null ? m_Session() : null; }
            catch (Exception) { return null; }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return d.TryGetValue(k, out o) && o != null
                ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// A missing, null or non-numeric value reads as 0.
        /// </summary>
        static int Int(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || o == null) return 0;
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        static bool Bool(Dictionary<string, object> d, string k)
        {
            object o;
            // Only a real JSON boolean reads as true.
            return d.TryGetValue(k, out o) && o is bool && (bool)o;
        }
    }

    // Ponto de entrada do startOrder: sem nucleo montado, nao trata o pedido.
    public static class PlayBilling
    {
        /// <summary>
        /// While null, TryHandle returns false and the order is left unhandled here.
        /// </summary>
        public static PlayBillingCore core;

        public static bool TryHandle(PyParams p)
        {
            var c = core;
            return c != null && c.TryHandle(p);
        }
    }
}

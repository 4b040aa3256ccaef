/*
 * Simulates the Play billing bridge by emitting "purchases" JSON events through the emit callback,
 * choosing the outcome by mode. A purchase in "pending" mode is held in a timed list and released
 * by Tick. Each purchased item stays in an owned list, so QueryPurchases relists it. In "resume"
 * mode the first query also seeds one purchase, using the live session when there is one. Tick
 * must keep running for deferred events to be emitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Framework
{
    // Backend FALSO da compra pela Play: valida o caminho de dinheiro sem a
    // ponte real. Cada compra emite o que a ponte daria: um purchases com
    // purchaseToken falso (o modo resume semeia uma compra no
    // QueryPurchases).
    public sealed class FakePlayBillingBackend : IPlayBillingBackend
    {
        /// <summary>
        /// Modes not matched in Purchase, such as "ok" or "resume", fall through to a normal
        /// successful purchase.
        /// </summary>
        readonly string m_Mode; // ok | cancel | error | owned | pending | resume
        readonly string m_Package;
        readonly Action<string> m_Emit;
        /// <summary>
        /// The first 8 hex characters of a GUID keep order ids distinct across instances; with run
        /// "a1b2c3d4", the third purchase gets "GPA.FAKE-a1b2c3d4-0003".
        /// </summary>
        readonly string m_Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        int m_Seq;
        /// <summary>
        /// Only Tick updates this value, so the delay for a pending purchase is measured from the
        /// last Tick, not from the real clock.
        /// </summary>
        double m_Now;
        /// <summary>
        /// Pairs of due time and serialized event JSON.
        /// </summary>
        readonly List<KeyValuePair<double, string>> m_Later =
            new List<KeyValuePair<double, string>>();
        /// <summary>
        /// Nothing removes entries from this list, so every query lists every purchase made so far.
        /// </summary>
        readonly List<Dictionary<string, object>> m_Owned =
            new List<Dictionary<string, object>>();
        string m_LastAccount = "";
        string m_LastProfile = "";
        bool m_ResumeSeeded;

        // Sessao viva: no modo resume, a compra semeada usa a conta e o papel
        // dela.
        public Func<PlaySession> session;

        // rechargeId da compra semeada no modo resume.
        public string resumeRechargeId = "100002";

        public FakePlayBillingBackend(string mode, string packageName, Action<string> emit)
        {
            // A null mode means "ok", and lowercasing lets "Cancel" match "cancel".
            m_Mode = (mode ?? "ok").ToLowerInvariant();
            m_Package = packageName;
            m_Emit = emit;
        }

        public string Mode { get { return m_Mode; } }

        // Token falso: "fake." + base64url do JSON da compra.
        public static string FakeToken(string productId, string accountId,
            string profileId, string state, string orderId)
        {
            var doc = new Dictionary<string, object>();
            doc["productId"] = productId;
            doc["accountId"] = accountId;
            doc["profileId"] = profileId;
            doc["state"] = state;
            if (orderId != null) doc["orderId"] = orderId;
            var raw = Convert.ToBase64String(Encoding.UTF8.GetBytes(MiniJSON.Json.Serialize(doc)));
            // Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is
            // dropped.
            raw = raw.TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "fake." + raw;
        }

        public void Purchase(string productId, string accountId, string profileId)
        {
            m_LastAccount = accountId;
            m_LastProfile = profileId;
            // These modes return before an order id is built, so they do not advance m_Seq.
            switch (m_Mode)
            {
                case "cancel":
                    m_Emit(Event("update", 1, null));
                    return;
                case "error":
                    m_Emit(Event("update", 6, null));
                    return;
                case "owned":
                    m_Emit(Event("update", 7, null)); // nao consumido: o launch falha
                    return;
            }
            var order = "GPA.FAKE-" + m_Run + "-" + (++m_Seq).ToString("0000", CultureInfo.InvariantCulture);
            if (m_Mode == "pending")
            {
                // pendente agora, paga 3 s depois.
                m_Emit(Event("update", 0, Purchase1(productId, accountId, profileId, "pending", null, 2)));
                // The pending event carries state 2 and no orderId. The purchased copy is added to
                // the owned list at once, so a query made before the delayed event already returns
                // it.
                var p = Purchase1(productId, accountId, profileId, "purchased", order, 1);
                m_Owned.Add(p);
                // If the last Tick was at 10, this event goes out on the first Tick with now >=
                // 13.
                m_Later.Add(new KeyValuePair<double, string>(m_Now + 3, Event("update", 0, p)));
                return;
            }
            var pur = Purchase1(productId, accountId, profileId, "purchased", order, 1);
            m_Owned.Add(pur); // acknowledged=false: o query sempre relista
            m_Emit(Event("update", 0, pur));
        }

        public void QueryPurchases()
        {
            // The seed happens once per instance. Without a session, it reuses the account and
            // profile of the last Purchase, which start empty.
            if (m_Mode == "resume" && !m_ResumeSeeded)
            {
                m_ResumeSeeded = true;
                var s = session != null ? session() : null;
                if (s != null)
                {
                    m_LastAccount = PlayBillingContract.AccountIdFor(s.uid);
                    m_LastProfile = s.roleId;
                }
                m_Owned.Add(Purchase1(PlayBillingContract.ProductIdFor(resumeRechargeId),
                    m_LastAccount, m_LastProfile, "purchased", "GPA.FAKE-RESUME", 1));
            }
            var d = new Dictionary<string, object>();
            d["ev"] = "purchases";
            d["src"] = "query";
            d["code"] = 0;
            d["list"] = new List<object>(m_Owned.ConvertAll(x => (object)x));
            m_Emit(MiniJSON.Json.Serialize(d));
        }

        public void Tick(double now)
        {
            m_Now = now;
            // RemoveAt(i--) keeps the index on the same slot after a removal, so the next item is
            // not skipped.
            for (var i = 0; i < m_Later.Count; i++)
                if (m_Later[i].Key <= now)
                {
                    m_Emit(m_Later[i].Value);
                    m_Later.RemoveAt(i--);
                }
        }

        /// <summary>
        /// st is the numeric state (1 purchased, 2 pending), while the token embeds the state text.
        /// </summary>
        Dictionary<string, object> Purchase1(string productId, string acct, string prof,
            string state, string order, int st)
        {
            var m = new Dictionary<string, object>();
            m["productId"] = productId;
            m["token"] = FakeToken(productId, acct, prof, state, order);
            if (order != null) m["orderId"] = order;
            m["pkg"] = m_Package;
            m["state"] = st;
            m["ack"] = false;
            m["acct"] = acct;
            m["prof"] = prof;
            return m;
        }

        static string Event(string src, int code, Dictionary<string, object> purchase)
        {
            // The list holds a single purchase, or is empty when purchase is null.
            var d = new Dictionary<string, object> { { "ev", "purchases" }, { "src", src }, { "code", code } };
            var list = new List<object>();
            if (purchase != null) list.Add(purchase);
            d["list"] = list;
            return MiniJSON.Json.Serialize(d);
        }
    }
}

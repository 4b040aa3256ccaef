/*
 * Drives the billing, store review and social sign-in cores against scripted transports and a
 * manual clock, and also runs the player process with Lua bundles to check the same paths end to
 * end. InstallBilling wires a fake store backend, the ScriptedVerify transport, the shared session
 * and m_Now into a PlayBillingCore, publishes it through the static PlayBilling.core so
 * MuInterface.Py reaches it, and ticks once. Each test then calls Py or OnResume, advances m_Now,
 * calls Tick and answers the captured verify callback by hand, asserting on recorded URLs, JSON
 * bodies and counts of log lines. Dispose clears the statics after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Framework;
using Xunit;

namespace Tests
{
    public class BillingTests : IDisposable
    {
        /// <summary>
        /// ScriptedVerify only records this URL and never opens a connection, so the address
        /// matters only as the value each post is compared with.
        /// </summary>
        const string VerifyUrl = "http://127.0.0.1:9" + PlayBillingContract.VerifyPath;

        /// <summary>
        /// Verify transport that records every post and keeps the latest callback, so the test
        /// decides when, and with what status and body, the verify is answered.
        /// </summary>
        sealed class ScriptedVerify : IPlayVerifyTransport
        {
            public readonly List<string> urls = new List<string>();
            public readonly List<string> bodies = new List<string>();
            Action<int, string> m_Done;

            /// <summary>
            /// Keeps only the newest callback, so each Answer replies to the latest post.
            /// </summary>
            public void Post(string url, string json, Action<int, string> done)
            {
                urls.Add(url);
                bodies.Add(json);
                m_Done = done;
            }

            /// <summary>
            /// Must follow a Post: it fires the stored callback once. The field is cleared before
            /// the call, so a callback that posts again at once (a retry) keeps its new callback
            /// instead of having it wiped.
            /// </summary>
            public void Answer(int status, string body)
            {
                var d = m_Done;
                m_Done = null;
                d(status, body);
            }
        }

        /// <summary>
        /// Mint transport that never answers on its own; the test keeps the callback in done and
        /// fires it late, after the sign-in has already expired.
        /// </summary>
        sealed class SilentMint : ISocialMintTransport
        {
            public Action<int, string> done;
            public void Mint(string provider, string aud, string sub, string email, string nonce, Action<int, string> d) { done = d; }
        }

        readonly ScriptedVerify m_Http = new ScriptedVerify();
        readonly List<string> m_Log = new List<string>();
        /// <summary>
        /// Manual clock in seconds, read by every core here through a lambda; tests move it forward
        /// to cross retry, timeout and re-verify windows.
        /// </summary>
        double m_Now = 100;
        /// <summary>
        /// One session object shared by the backend and the core through lambdas, so a test that
        /// changes roleId or sign changes what the next check or verify body sees.
        /// </summary>
        readonly PlaySession m_Session = new PlaySession { sign = "s1", loginName = "lab", time = 1700000000, uid = "u1", roleId = "77" };

        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards; clearing the static
        /// cores keeps one test's billing or review core from answering MuInterface calls in the
        /// next test.
        /// </summary>
        public void Dispose()
        {
            PlayBilling.core = null;
            PlayReview.core = null;
        }

        PlayBillingCore InstallBilling(string mode)
        {
            PlayBillingCore core = null;
            // The lambda captures the variable core, not its value; core is still null here and is
            // assigned just below, before the backend can enqueue anything through it.
            var backend = new FakePlayBillingBackend(mode, PlayBillingContract.PackageName, json => core.Enqueue(json));
            backend.session = () => m_Session;
            // The core reads the session and the clock through lambdas on each use, so later
            // changes to m_Session and m_Now take effect without rebuilding it.
            core = new PlayBillingCore(backend, m_Http, () => m_Session, VerifyUrl, PlayBillingContract.PackageName, m_Log.Add, () => m_Now);
            PlayBilling.core = core;
            core.Tick(); // personagem no mundo: primeira consulta
            return core;
        }

        static void Py(string productId)
        {
            // Goes through the MuInterface singleton, as the game's Lua does; game_Role_Id 77
            // matches the session's roleId.
            MuInterface.Instance.Py(new PyParams { product_Id = productId, app_Ext1 = "", game_Role_Id = "77" });
        }

        static Dictionary<string, object> Json(string s)
        {
            return (Dictionary<string, object>)MiniJSON.Json.Deserialize(s);
        }

        int Count(string part)
        {
            // Counts log lines that contain the fragment, not occurrences, so a line holding it
            // twice counts once.
            return m_Log.FindAll(l => l.Contains(part)).Count;
        }

        // Job 1 with no store: Lua's Py is refused, nothing is credited; review and sign-in answer unavailable.
        [Fact]
        public void FromTheStartPyFromLuaIsRefusedAndNoStoreIsInstalled()
        {
            // Lua for the player process: it buys, logs the store-build flag, taps review and asks
            // for sign-in, quitting from the sign-in callback.
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
local mi = CS.MuInterface.Instance
local p = CS.PyParams()
p.product_Id = '100002'
p.game_Role_Id = '77'
mi:Py(p)
log('lua', 'store build ' .. tostring(CS.MuInterface.IsPlayStoreBuild))
mi:appReviewBtnClick()
mi:SocialSignIn('google', 'n-1', 'c-1', function(json)
  log('lua', 'signin result ' .. json)
  CS.UnityEngine.Application.Quit(0)
end)
",
            });
            // -mhSeconds 5 bounds the run if the sign-in callback never quits it.
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 5");
            // The refusal and verify checks search the log and the process output together; the
            // store-build and sign-in lines are Lua's own log writes, so those are looked for in
            // the log alone.
            string all = r.log + r.output;
            Assert.Contains("compra indisponivel nesta plataforma", all);
            Assert.DoesNotContain("compra pela Play", all);
            Assert.DoesNotContain("verify", all);
            Assert.Contains("store build false", r.log);
            Assert.DoesNotContain("avaliacao:", all);
            // Matched as a prefix, since the expected JSON has no closing brace: further fields
            // after error may follow.
            Assert.Contains("signin result {\"ok\":false,\"provider\":\"google\",\"error\":\"unavailable\"", r.log);
        }

        [Fact]
        public void PyThroughMuInterfaceBuysAndPostsTheVerify()
        {
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            // One Tick after Py sends exactly one verify, to VerifyUrl, with the session's sign,
            // login name and role, the store product id and a fake token.
            Assert.Equal(new[] { VerifyUrl }, m_Http.urls);
            var doc = Json(m_Http.bodies[0]);
            Assert.Equal("s1", doc["sign"]);
            Assert.Equal("lab", doc["loginName"]);
            // MiniJSON returns integers as long, hence 77L: the session's string roleId is sent as
            // a JSON number.
            Assert.Equal(77L, doc["roleId"]);
            // Py's product_Id 100002 is expected to reach the verify as jalvelor_100002.
            Assert.Equal("jalvelor_100002", doc["productId"]);
            Assert.StartsWith("fake.", (string)doc["purchaseToken"]);
            Assert.Equal(PlayBillingContract.PackageName, doc["packageName"]);
            // PendingVerifies stays 1 until the answer arrives, then drops to 0.
            Assert.Equal(1, core.PendingVerifies);

            m_Http.Answer(200, "{\"ok\":true,\"code\":\"delivered\"}");
            Assert.Equal(0, core.PendingVerifies);
            // Even 1000 s later, Tick alone does not post a delivered purchase again;
            // re-verification needs OnResume, as the ten-minute test shows.
            m_Now += 1000;
            core.Tick();
            Assert.Single(m_Http.urls);
        }

        [Fact]
        public void PyWithoutRechargeIdIsRefusedBeforeTheStore()
        {
            var core = InstallBilling("ok");
            // product_Id gold is refused before any store launch, with one log line, and no verify
            // is posted.
            MuInterface.Instance.Py(new PyParams { product_Id = "gold", app_Ext1 = "", game_Role_Id = "77" });
            core.Tick();
            Assert.Equal(1, Count("rechargeId ausente"));
            Assert.Equal(0, Count("compra pela Play"));
            Assert.Empty(m_Http.urls);
        }

        [Fact]
        public void PyWithoutAValidSessionIsRefused()
        {
            var core = InstallBilling("ok");
            // roleId 0 makes the session fail the core's check, so the purchase is refused before
            // the store.
            m_Session.roleId = "0";
            Py("100002");
            core.Tick();
            Assert.Equal(1, Count("sessao do jogo incompleta"));
            Assert.Equal(0, Count("compra pela Play"));
            Assert.Empty(m_Http.urls);
        }

        [Fact]
        public void OnlyOneLaunchIsOpenUntilTheStoreAnswers()
        {
            // In cancel mode the fake store answers the launch with a cancel, delivered on the
            // next Tick.
            var core = InstallBilling("cancel");
            Py("100002");
            // Second Py while the first launch waits for the store: refused and logged once, not
            // queued, since only two launches are counted after the third Py.
            Py("100003");
            Assert.Equal(1, Count("outra compra da Play em andamento"));
            core.Tick();
            Assert.Equal(1, Count("compra cancelada pelo jogador"));
            // Once the cancel is processed the launch slot is free again, so this Py reaches the
            // store: two launches in all, and a cancelled purchase leaves no verify pending.
            Py("100003");
            Assert.Equal(2, Count("compra pela Play"));
            Assert.Equal(0, core.PendingVerifies);
        }

        [Fact]
        public void PendingPurchaseIsVerifiedOnlyOncePaid()
        {
            var core = InstallBilling("pending");
            Py("100002");
            core.Tick();
            Assert.Equal(1, Count("PENDENTE na Play"));
            Assert.Empty(m_Http.urls);
            // In pending mode the first Tick only logs the purchase as pending and sends nothing;
            // three seconds and two more ticks later exactly one verify goes out.
            m_Now += 3;
            core.Tick(); // a Play conclui o pagamento
            core.Tick();
            Assert.Single(m_Http.urls);
            Assert.Equal("jalvelor_100002", Json(m_Http.bodies[0])["productId"]);
        }

        [Fact]
        public void EnteringTheWorldQueriesAndVerifiesALostPurchase()
        {
            // In resume mode the store already holds an unfinished purchase. InstallBilling's own
            // Tick is the world-entry query; the next Tick posts its verify with the current role.
            var core = InstallBilling("resume");
            core.Tick();
            Assert.Single(m_Http.urls);
            var doc = Json(m_Http.bodies[0]);
            Assert.Equal("jalvelor_100002", doc["productId"]);
            Assert.Equal(77L, doc["roleId"]);
        }

        [Fact]
        public void FailedVerifyIsRetriedWithGrowingBackOff()
        {
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            // Worked back-off: the 503 at t=100 sets the next try at 103, so 102.9 sends nothing
            // and 103.0 resends. The next failure (status 0, no body) waits 10 s, so 112.9 is
            // quiet and 113.0 sends the third post.
            m_Http.Answer(503, "");
            m_Now += 2.9;
            core.Tick();
            Assert.Single(m_Http.urls);
            m_Now += 0.1;
            core.Tick();
            Assert.Equal(2, m_Http.urls.Count);
            m_Http.Answer(0, null);
            m_Now += 9.9;
            core.Tick();
            Assert.Equal(2, m_Http.urls.Count);
            m_Now += 0.1;
            core.Tick();
            Assert.Equal(3, m_Http.urls.Count);
        }

        [Fact]
        public void StorePendingAnswerAsksAgainAfterAMinute()
        {
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            // A 409 with code pending is not final: the verify is asked again after 60 s, not at
            // 59 s.
            m_Http.Answer(409, "{\"code\":\"pending\"}");
            m_Now += 59;
            core.Tick();
            Assert.Single(m_Http.urls);
            m_Now += 1;
            core.Tick();
            Assert.Equal(2, m_Http.urls.Count);
        }

        [Fact]
        public void RefusedSessionResendsOnlyAfterANewLogin()
        {
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            // A 401 bad_sign parks the verify. Time alone never resends it (nothing 1000 s later);
            // only a change of session sign does, and the resend carries the new sign s2.
            m_Http.Answer(401, "{\"code\":\"bad_sign\"}");
            m_Now += 1000;
            core.Tick();
            Assert.Single(m_Http.urls);
            m_Session.sign = "s2";
            core.Tick();
            Assert.Equal(2, m_Http.urls.Count);
            Assert.Equal("s2", Json(m_Http.bodies[1])["sign"]);
        }

        [Theory]
        [InlineData(400, "{\"code\":\"bad_token\",\"reason\":\"token desconhecido\"}")]
        [InlineData(200, "{\"ok\":false,\"code\":\"wrong_product\"}")]
        public void FinalAnswerIsNeverResentNorCredited(int status, string body)
        {
            // Both a 400 and a 200 with ok false are final: logged once as refused, never
            // credited, dropped from PendingVerifies, and not sent again even after OnResume and
            // 10000 s.
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            m_Http.Answer(status, body);
            Assert.Equal(1, Count("verify RECUSADO"));
            Assert.Equal(0, Count("verify ok"));
            Assert.Equal(0, core.PendingVerifies);
            m_Now += 10000;
            core.OnResume();
            core.Tick();
            Assert.Single(m_Http.urls);
        }

        [Fact]
        public void DeliveredPurchaseSeenAgainAfterTenMinutesIsVerifiedAgain()
        {
            var core = InstallBilling("ok");
            Py("100002");
            core.Tick();
            m_Http.Answer(200, "{\"ok\":true}");
            // The answer came at t=100, so OnResume plus Tick at 699 sends nothing and at 700
            // posts again: the re-verify window is ten minutes counted from the delivery.
            m_Now += 599;
            core.OnResume();
            core.Tick();
            Assert.Single(m_Http.urls);
            m_Now += 1;
            core.OnResume();
            core.Tick();
            Assert.Equal(2, m_Http.urls.Count);
        }

        // Job 2: the review button through MuInterface reaches the backend; the answer comes on Tick.
        [Fact]
        public void ReviewButtonLaunchesTheStoreReview()
        {
            // Same capture pattern as InstallBilling: the fake backend enqueues into core once
            // core has been assigned.
            PlayReviewCore core = null;
            var backend = new FakePlayReviewBackend("done", json => core.Enqueue(json));
            core = new PlayReviewCore(backend, m_Log.Add, () => m_Now);
            PlayReview.core = core;
            // The button press launches the review at once (Calls 1) and marks the core busy; the
            // done answer is queued and clears Busy only when Tick drains it.
            MuInterface.Instance.appReviewBtnClick();
            Assert.Equal(1, backend.Calls);
            Assert.True(core.Busy);
            core.Tick();
            Assert.False(core.Busy);
            Assert.Equal(1, core.Finished);
        }

        [Fact]
        public void SilentReviewBridgeIgnoresTapsUntilTheTimeout()
        {
            PlayReviewCore core = null;
            // In silent mode the backend never answers, so the core frees itself after a 60 s
            // timeout; a tap at 59 s is counted as ignored and does not call the backend again.
            var backend = new FakePlayReviewBackend("silent", json => core.Enqueue(json));
            core = new PlayReviewCore(backend, m_Log.Add, () => m_Now);
            core.Launch();
            m_Now += 59;
            core.Tick();
            core.Launch();
            Assert.Equal(1, core.IgnoredTaps);
            Assert.Equal(1, backend.Calls);
            m_Now += 1;
            core.Tick();
            core.Launch();
            Assert.Equal(2, backend.Calls);
        }

        [Fact]
        public void ThrowingReviewBridgeFreesTheButtonAtOnce()
        {
            // In throw mode the launch throws. That counts as Failed and leaves the core not busy
            // at once, so the next tap calls the backend again without waiting for a timeout.
            var backend = new FakePlayReviewBackend("throw", json => { });
            var core = new PlayReviewCore(backend, m_Log.Add, () => m_Now);
            core.Launch();
            Assert.Equal(1, core.Failed);
            Assert.False(core.Busy);
            core.Launch();
            Assert.Equal(2, backend.Calls);
        }

        // Job 3: sign-in from Lua through the option, the fake backend and the edge's mint.
        [Fact]
        public void SocialSignInFromLuaGetsAMintedTokenFromTheEdge()
        {
            // Starts a local edge server in its own directory; the player's fake social backend
            // posts its mint request to it through -mhFakeSocialUrl.
            using (var edge = Edge.EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                var r = RunSignIn("ok", edge);
                Assert.Contains("mode google=native", r.log);
                string line = ResultLine(r.log);
                var doc = Json(line);
                Assert.Equal(true, doc["ok"]);
                Assert.Equal("google", doc["provider"]);
                // The idToken is a JWT whose middle segment is base64url: this maps it to standard
                // base64, and the next line pads it to a multiple of four. For example, a
                // 22-character segment gets (4 - 22 % 4) % 4 = 2 equals signs.
                string payload = ((string)doc["idToken"]).Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = Json(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                Assert.Equal("n-123", claims["nonce"]);
                Assert.Equal("client-9", claims["aud"]);
                // nonce and aud come from the Lua call's arguments n-123 and client-9; the subject
                // is the fake backend's one for google.
                Assert.Equal(FakeSocialBackend.Subject("google"), claims["sub"]);
                // edge.seen is read under a lock on the list itself. A POST to the mint path shows
                // that the token came from the edge.
                lock (edge.seen) Assert.Contains(edge.seen, s => s.StartsWith("POST /__host/lab.test/lab/oauth/mint", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void CancelledSocialSignInReportsCancelWithoutMinting()
        {
            using (var edge = Edge.EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                // In cancel mode the result reports the cancel, and no request reaches the mint
                // path.
                var r = RunSignIn("cancel", edge);
                var doc = Json(ResultLine(r.log));
                Assert.Equal(false, doc["ok"]);
                Assert.Equal("cancel", doc["error"]);
                lock (edge.seen) Assert.DoesNotContain(edge.seen, s => s.Contains("/lab/oauth/mint"));
            }
        }

        [Fact]
        public void RepeatedSignInTapIsIgnoredAndAStuckRequestExpires()
        {
            SocialLoginCore core = null;
            var mint = new SilentMint();
            var backend = new FakeSocialBackend("ok", json => core.Enqueue(json), mint);
            // Built directly with the Desktop platform and fake ok, outside the player process;
            // SilentMint leaves the mint callback unanswered.
            core = new SocialLoginCore(backend, new SocialLoginEnv { platform = SocialPlatform.Desktop, fake = "ok" }, m_Log.Add, () => m_Now);
            var results = new List<string>();
            core.SignIn("google", "n-1", "c-1", results.Add);
            // A second tap while the first sign-in waits is ignored: it is counted once and never
            // sent to the backend.
            core.SignIn("google", "n-2", "c-1", results.Add);
            Assert.Equal(1, core.IgnoredTaps);
            Assert.Equal(1, backend.Calls);
            // After 120 s, Tick expires the stuck request and answers the callback once, with
            // error failed.
            m_Now += 120;
            core.Tick();
            Assert.Single(results);
            Assert.Contains("\"error\":\"failed\"", results[0]);
            // The late mint answer is dropped: there is no second result, and it is counted in
            // LateEvents.
            mint.done(200, "{\"idToken\":\"late\"}");
            core.Tick();
            Assert.Single(results);
            Assert.Equal(1, core.LateEvents);
        }

        /// <summary>
        /// Runs the player with a Lua bundle that logs google's login mode and signs in, passing
        /// the fake social mode and the edge's mint URL on the command line; the callback quits,
        /// and -mhSeconds 10 bounds the run.
        /// </summary>
        static PlayerProcess.Result RunSignIn(string fake, Edge.EdgeServer edge)
        {
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
log('lua', 'mode google=' .. CS.MuInterface.SocialLoginMode('google'))
CS.MuInterface.Instance:SocialSignIn('google', 'n-123', 'client-9', function(json)
  log('lua', 'signin result ' .. json)
  CS.UnityEngine.Application.Quit(0)
end)
",
            });
            string url = "http://127.0.0.1:" + edge.port + "/__host/lab.test/lab/oauth/mint";
            return PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 10 -mhFakeSocial " + fake + " -mhFakeSocialUrl " + url);
        }

        static string ResultLine(string log)
        {
            // Takes the first result only: the text after the marker up to the next newline or the
            // end of the log, trimmed so a trailing carriage return drops off. The assertion
            // message carries the whole log when the marker is missing.
            int i = log.IndexOf("signin result ", StringComparison.Ordinal);
            Assert.True(i >= 0, "no sign-in result in the log:\n" + log);
            i += "signin result ".Length;
            int end = log.IndexOf('\n', i);
            return (end < 0 ? log.Substring(i) : log.Substring(i, end - i)).Trim();
        }
    }
}

/*
 * Tests the framework's TCP client (NetManager), the TLS routing read from Version.json, the TCP
 * guard hook, HttpManager and the internal NetSemaphore against local servers. Every test shares
 * the NetManager singleton and the static TcpTransport.route and FrameworkSeams.tcpGuard, so the
 * constructor and Dispose reset them around each test (xUnit builds one instance per test).
 * Connect and Pump call NetManager.Update on the test thread until a callback fires, which is why
 * received messages are expected on that thread. The TLS tests set the route through
 * TcpTlsConfig.Apply or directly, then connect to game.example port 1 and rely on the route to
 * reach the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Framework;
using GameServer;
using MinoNo.Engine;
using Xunit;

public class NetTests : IDisposable
{
    /// <summary>
    /// Caches the singleton; the per-connection state lives in the static NetManager.net that the
    /// constructor replaces.
    /// </summary>
    readonly NetManager net = NetManager.instance;

    public NetTests()
    {
        // A new NetAsset per test, plus cleared route and guard, keeps an earlier test's
        // connection or TLS setup from redirecting or blocking this test's connections.
        NetManager.net = new NetAsset();
        TcpTransport.route = null;
        FrameworkSeams.tcpGuard = null;
    }

    public void Dispose()
    {
        // Closes any connection a test left open before the statics are cleared again.
        NetManager.net.Close();
        TcpTransport.route = null;
        FrameworkSeams.tcpGuard = null;
    }

    // Runs the game's per-frame net update until done() or 10 s.
    void Pump(Func<bool> done)
    {
        // The 10 s cap turns a lost callback into a failed assert instead of a hang; Pump returns
        // quietly either way, so callers check the outcome themselves.
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < 10)
        {
            net.Update();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Returns null if the callback never fired within Pump's 10 s, otherwise the reported result;
    /// Assert.True and Assert.False both fail on null.
    /// </summary>
    bool? Connect(string host, int port, float timeout = 5)
    {
        bool? result = null;
        net.Connect(host, port, ok => result = ok, timeout);
        Pump(() => result != null);
        return result;
    }

    static string VersionJson(GameTcpServer server, string pin)
    {
        // "name" matches the TLS name GameTcpServer was created with, and "pin" is whatever pin
        // the test wants checked against the server certificate.
        return "{\"tcpTls\":{\"port\":" + server.Port + ",\"name\":\"jogo.test\",\"host\":\"127.0.0.1\",\"pin\":\"" + pin + "\"}}";
    }

    static int ClosedPort()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves a port with
        // nothing bound, used here for a refused connect and as the HttpListener port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void ConnectSendReceive_ThroughNetManager()
    {
        using (var server = new GameTcpServer())
        {
            var got = new List<(int id, short seq, byte[] bytes, int thread)>();
            net.SetOnReceiveAction((id, seq, ptr, size) =>
            {
                // The bytes are copied into a managed array; Marshal.Copy is skipped for size 0,
                // so the empty message yields an empty array.
                var copy = new byte[size];
                if (size > 0) Marshal.Copy(ptr, copy, 0, size);
                got.Add((id, seq, copy, Thread.CurrentThread.ManagedThreadId));
            });
            Assert.False(net.IsConnect());
            Assert.True(Connect("127.0.0.1", server.Port));
            Assert.True(net.IsConnect());

            // 70000 bytes is above 65535, and the fixed seed makes the payload the same on every
            // run.
            var big = new byte[70000];
            new System.Random(1).NextBytes(big);
            net.Send(1001, Encoding.UTF8.GetBytes("ola"));
            // A negative id, an empty body and an id near int.MaxValue check that ids and lengths
            // pass through unchanged.
            net.Send(-7, new byte[0]);
            net.Send(0x7fff0001, big);
            Pump(() => got.Count == 3);

            var sent = server.Received.ToArray();
            Assert.Equal(new[] { 1001, -7, 0x7fff0001 }, sent.Select(p => p.id));
            // Sequence numbers start at 1 on this connection and follow send order; the server
            // echoes each message with the same id and sequence.
            Assert.Equal(new short[] { 1, 2, 3 }, sent.Select(p => p.sequence));
            Assert.Equal("ola", Encoding.UTF8.GetString(sent[0].body));
            Assert.Empty(sent[1].body);
            Assert.Equal(big, sent[2].body);

            Assert.Equal(3, got.Count);
            Assert.Equal((1001, (short)1), (got[0].id, got[0].seq));
            Assert.Equal("ola", Encoding.UTF8.GetString(got[0].bytes));
            Assert.Equal((-7, (short)2, 0), (got[1].id, got[1].seq, got[1].bytes.Length));
            Assert.Equal(big, got[2].bytes);
            // Every callback runs on the test thread because it is raised from net.Update inside
            // Pump, not from the socket thread.
            Assert.All(got, g => Assert.Equal(Thread.CurrentThread.ManagedThreadId, g.thread));

            net.Close();
            Assert.False(net.IsConnect());
        }
    }

    [Fact]
    public void Lua_ConnectSendReceive_OnUpdateThread()
    {
        using (var server = new GameTcpServer())
        using (var env = new XLua.LuaEnv())
        {
            // Send runs inside the connect callback, and each receive stores "id,seq,size"; the
            // expected "9,1,3" is id 9, first sequence 1 and the 3 bytes of 'abc'.
            env.DoString(@"
                got = {}
                local net = CS.Framework.NetManager.instance
                net:SetOnReceiveAction(function(id, seq, ptr, size) got[#got + 1] = id .. ',' .. seq .. ',' .. size end)
                net:Connect('127.0.0.1', " + server.Port + @", function(ok)
                    connected = ok
                    net:Send(9, 'abc')
                end, 5)
            ");
            var got = env.Global.Get<XLua.LuaTable>("got");
            Pump(() => got.Get<int, string>(1) != null);
            Assert.True(env.Global.Get<bool>("connected"));
            Assert.Equal("9,1,3", got.Get<int, string>(1));
            Assert.Equal("abc", Encoding.UTF8.GetString(server.Received.Single().body));
            // Clears the Lua callback so the shared singleton holds no Lua function once the using
            // disposes the LuaEnv.
            net.SetOnReceiveAction(null);
        }
    }

    [Fact]
    public void ServerClosing_CallsDisconnectAction()
    {
        using (var server = new GameTcpServer())
        {
            int disconnects = 0;
            net.SetOnDisconnectAction(() => disconnects++);
            Assert.True(Connect("127.0.0.1", server.Port));
            // Waiting for the accept makes sure DropClients has a client to drop.
            Pump(() => server.Accepted == 1);
            server.DropClients();
            Pump(() => disconnects > 0);
            // One more Update after the first disconnect shows the action is raised once, not
            // again on later frames.
            net.Update();
            Assert.Equal(1, disconnects);
            Assert.False(net.IsConnect());
        }
    }

    [Fact]
    public void RefusedPort_CallsBackFalse()
    {
        // Nothing listens on the port, so the connect is refused and the callback reports false
        // rather than never firing.
        Assert.False(Connect("127.0.0.1", ClosedPort()));
        Assert.False(net.IsConnect());
    }

    [Fact]
    public void VersionJsonTcpTls_RightPin_EchoesOverTls13()
    {
        using (var server = new GameTcpServer("jogo.test"))
        {
            // The pin is the server's own SHA-256 pin, so the handshake succeeds and the echo
            // comes back over TLS 1.3.
            TcpTlsConfig.Apply(VersionJson(server, server.PinSha256), true, null);
            int? id = null;
            net.SetOnReceiveAction((i, seq, ptr, size) => id = i);
            // The route sends the game's host and port to the announced address.
            Assert.True(Connect("game.example", 1));
            net.Send(42, Encoding.UTF8.GetBytes("x"));
            Pump(() => id != null);
            Assert.Equal(42, id);
            Assert.Equal(SslProtocols.Tls13, server.LastTlsProtocol);
        }
    }

    [Fact]
    public void VersionJsonTcpTls_WrongPin_IsRefused()
    {
        using (var server = new GameTcpServer("jogo.test"))
        {
            // Sixty-four 'a' characters have the shape of a SHA-256 hex pin but do not match the
            // server, so the connect fails and the server receives no message.
            TcpTlsConfig.Apply(VersionJson(server, new string('a', 64)), true, null);
            Assert.False(Connect("game.example", 1));
            Assert.False(net.IsConnect());
            Assert.Empty(server.Received);
        }
    }

    [Fact]
    public void TlsWithoutPin_SelfSignedCertificate_IsRefusedBySystemChain()
    {
        using (var server = new GameTcpServer("jogo.test"))
        {
            // A route with a null pin leaves certificate checks to the system chain, which rejects
            // the server's self-signed certificate.
            TcpTransport.route = (h, p) => TcpTransport.Parse("127.0.0.1:" + server.Port, h, p, "jogo.test", null);
            Assert.False(Connect("game.example", 1));
        }
    }

    [Fact]
    public void InvalidTcpTls_InstallsGuard_RefusingBeforeAnySocket()
    {
        using (var server = new GameTcpServer())
        {
            // tcpTls with a port but no name is Invalid; Apply then installs a guard that refuses
            // connects, and the 100 ms wait gives any stray socket time to show up in Accepted.
            var result = TcpTlsConfig.Apply("{\"tcpTls\":{\"port\":" + server.Port + "}}", true, null);
            Assert.Equal(TcpTlsConfig.State.Invalid, result.state);
            Assert.False(Connect("127.0.0.1", server.Port));
            Thread.Sleep(100);
            Assert.Equal(0, server.Accepted);
        }
    }

    [Fact]
    public void TcpGuard_AllowsOnlyWhatItAccepts()
    {
        using (var server = new GameTcpServer())
        {
            var asked = new List<string>();
            // The guard sees the requested host and port before any socket opens; "localhost" is
            // refused even though it reaches the same server, and asked records one call per
            // Connect in order.
            FrameworkSeams.tcpGuard = (h, p) => { asked.Add(h + ":" + p); return h == "127.0.0.1"; };
            Assert.False(Connect("localhost", server.Port));
            Assert.Equal(0, server.Accepted);
            Assert.True(Connect("127.0.0.1", server.Port));
            Assert.Equal(new[] { "localhost:" + server.Port, "127.0.0.1:" + server.Port }, asked);
        }
    }

    [Fact]
    public void StalledTlsHandshake_CallsBackFalseAfterTimeout()
    {
        // The listener never accepts or answers, so the TLS handshake stalls; with a 0.5 s
        // timeout, the 0.4 to 5 s range shows the connect timeout failed it, not an immediate
        // error or Pump's 10 s cap.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            // A port-only spec keeps the host passed in, here 127.0.0.1.
            TcpTransport.route = (h, p) => TcpTransport.Parse(port.ToString(), "127.0.0.1", p, "jogo.test", new string('a', 64));
            var watch = Stopwatch.StartNew();
            Assert.False(Connect("127.0.0.1", port, 0.5f));
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.4, 5);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void TcpTlsConfig_Absent_WithoutFieldOrWithNull()
    {
        // A missing or null tcpTls field is Absent, and so is text that is not JSON; Apply then
        // installs neither a route nor a guard.
        Assert.Equal(TcpTlsConfig.State.Absent, TcpTlsConfig.Read("{\"version\":\"1\"}", true).state);
        Assert.Equal(TcpTlsConfig.State.Absent, TcpTlsConfig.Read("{\"tcpTls\":null}", true).state);
        Assert.Equal(TcpTlsConfig.State.Absent, TcpTlsConfig.Apply("not json", true, null).state);
        Assert.Null(TcpTransport.route);
        Assert.Null(FrameworkSeams.tcpGuard);
    }

    [Fact]
    public void TcpTlsConfig_Tls_RouteFromFields()
    {
        // A port given as a string is accepted and an uppercase pin comes back lowercase; with
        // false as the second argument the pin is dropped to null.
        var r = TcpTlsConfig.Read("{\"tcpTls\":{\"port\":\"9666\",\"name\":\"jogo.test\",\"pin\":\"" + new string('A', 64) + "\"}}", true);
        Assert.Equal(TcpTlsConfig.State.Tls, r.state);
        Assert.Equal("jogo.test", r.route.host);
        Assert.Equal(9666, r.route.port);
        Assert.True(r.route.tls);
        Assert.Equal(new string('a', 64), r.route.pinSha256);
        Assert.Null(TcpTlsConfig.Read("{\"tcpTls\":{\"port\":9666,\"name\":\"jogo.test\",\"pin\":\"" + new string('a', 64) + "\"}}", false).route.pinSha256);
    }

    [Fact]
    public void TcpTlsConfig_Invalid_MissingNameOrBadPort()
    {
        // A missing name, a fractional port or a tcpTls that is not an object all make the state
        // Invalid.
        Assert.Equal(TcpTlsConfig.State.Invalid, TcpTlsConfig.Read("{\"tcpTls\":{\"port\":9666}}", true).state);
        Assert.Equal(TcpTlsConfig.State.Invalid, TcpTlsConfig.Read("{\"tcpTls\":{\"port\":9666.5,\"name\":\"n\"}}", true).state);
        Assert.Equal(TcpTlsConfig.State.Invalid, TcpTlsConfig.Read("{\"tcpTls\":\"on\"}", true).state);
    }

    [Fact]
    public void TcpTransportParse_Rules()
    {
        // Port 0, an empty spec, a port above 65535 and a host:port spec with an empty host all
        // yield null.
        Assert.Null(TcpTransport.Parse("0", "lista", 1, null, null));
        Assert.Null(TcpTransport.Parse("", "lista", 1, null, null));
        Assert.Null(TcpTransport.Parse("70000", "lista", 1, null, null));
        Assert.Null(TcpTransport.Parse(":9666", "lista", 1, null, null));

        // A port-only spec uses the fallback host as both host and server name and drops the pin
        // ("zz"); a host:port spec keeps the given host, server name and pin.
        var own = TcpTransport.Parse("9666", "lista", 1, null, "zz");
        Assert.Equal(("lista", 9666, "lista"), (own.host, own.port, own.serverName));
        Assert.Null(own.pinSha256);

        var other = TcpTransport.Parse("10.0.0.1:443", "lista", 1, "jogo.test", new string('b', 64));
        Assert.Equal(("10.0.0.1", 443, "jogo.test"), (other.host, other.port, other.serverName));
        Assert.Equal(new string('b', 64), other.pinSha256);
    }

    /// <summary>
    /// Passes ICoroutineRunner calls to the MonoBehaviour coroutine methods, so EngineHost can run
    /// HttpManager's coroutines.
    /// </summary>
    sealed class CoroutineHost : UnityEngine.MonoBehaviour, ICoroutineRunner
    {
        UnityEngine.Coroutine ICoroutineRunner.StartCoroutine(IEnumerator routine) { return StartCoroutine(routine); }
        void ICoroutineRunner.StopCoroutine(UnityEngine.Coroutine routine) { StopCoroutine(routine); }
    }

    [Fact]
    public void HttpManager_GetAndPost_HandBackTheAnswer()
    {
        int port = ClosedPort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Echoes "METHOD path body", with status 201 for POST and 200 otherwise; listener.Stop
        // makes GetContext throw, and the catch ends the thread quietly; as a background thread it
        // cannot hold the process open.
        var serving = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    string body = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body);
                    ctx.Response.StatusCode = ctx.Request.HttpMethod == "POST" ? 201 : 200;
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        });
        serving.IsBackground = true;
        serving.Start();

        // These statics are saved here and restored in finally, so the next test sees them as they
        // were.
        var oldMain = Main.instance;
        var oldHost = Main.host;
        var oldRunner = EngineHost.coroutines;
        // Resetting the player loop before and after keeps coroutines from other tests out of this
        // one's frames.
        UnityEngine.PlayerLoop.Reset();
        try
        {
            EngineHost.coroutines = new UnityEngine.GameObject("host").AddComponent<CoroutineHost>();
            Main.host = new HeadlessMainBehaviourHost();
            Main.instance = new Main();
            var answers = new List<(long code, string text)>();
            HttpManager.instance.HttpRequest("http://127.0.0.1:" + port + "/ping", (code, text) => answers.Add((code, text)));
            var form = new UnityEngine.WWWForm();
            form.AddField("role", "7");
            HttpManager.instance.HttpPost("http://127.0.0.1:" + port + "/post", form, (code, text) => answers.Add((code, text)));

            var watch = Stopwatch.StartNew();
            while (answers.Count < 2 && watch.Elapsed.TotalSeconds < 10)
            {
                // Each RunFrame advances the coroutines that carry the two requests.
                UnityEngine.PlayerLoop.RunFrame();
                Thread.Sleep(2);
            }
            // The two answers can arrive in either order, so they are sorted by status code; the
            // GET has an empty body, so its text ends in a space, and the form is sent as role=7.
            answers.Sort((a, b) => a.code.CompareTo(b.code));
            Assert.Equal((200L, "GET /ping "), answers[0]);
            Assert.Equal((201L, "POST /post role=7"), answers[1]);
        }
        finally
        {
            Main.instance = oldMain;
            Main.host = oldHost;
            EngineHost.coroutines = oldRunner;
            UnityEngine.PlayerLoop.Reset();
            listener.Stop();
        }
    }

    [Fact]
    public void NetSemaphore_ProducingSeveralUnitsWakesAsManyWaiters()
    {
        // Three threads wait for one unit each; one produce of three units releases them all.
        var type = typeof(NetManager).Assembly.GetType("Framework.NetSemaphore");
        object sem = Activator.CreateInstance(type);
        var produce = type.GetMethod("ProduceResrouce", new[] { typeof(int) });
        var waiters = new List<Thread>();
        for (int i = 0; i < 3; i++)
        {
            var t = new Thread(() => type.GetMethod("WaitResource", Type.EmptyTypes).Invoke(sem, null)) { IsBackground = true };
            t.Start();
            waiters.Add(t);
        }
        // Waits until every thread is blocked; the extra 50 ms gives each one time to settle
        // inside WaitResource before the single produce of 3.
        while (waiters.Any(t => (t.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0))
            Thread.Sleep(5);
        Thread.Sleep(50);
        produce.Invoke(sem, new object[] { 3 });
        // Each Join waits up to 5 s, so woken counts the threads the first produce released.
        int woken = waiters.Count(t => t.Join(5000));
        // A second produce frees any thread still blocked, so none is left waiting; the assert
        // comes after it but uses the count taken before it.
        produce.Invoke(sem, new object[] { 3 });
        Assert.Equal(3, woken);
    }
}

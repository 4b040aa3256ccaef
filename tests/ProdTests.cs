/*
 * Runs the player as a separate process in production mode against a local HTTPS portal started by
 * EdgeServer, and checks the result through the boot log, the exit code and the portal's request
 * list. The first test writes Version.json, a PEM of the run's certificate, a Lua driver and a
 * bundle folder, then passes them to the player on its command line. Two more process runs cover a
 * portal that does not answer and a TLS probe against a GameTcpServer. ProdHost is also built
 * in-process to check which TCP hosts it lets through and how it rewrites URLs.
 */
using System.Collections.Generic;
using System.IO;
using Edge;
using GameServer;
using MinoNo.Boot;
using Xunit;

namespace Tests
{
    /// <summary>Production mode from the start against the portal stand-in (HTTPS, a certificate made for the run).</summary>
    public class ProdTests
    {
        const string ConfigPath = "/gameConfigs/win64/wuxianjindan_1201/Version.json";

        [Fact]
        public void ProdBootReadsVersionJsonFromThePortal()
        {
            var cert = EdgeServer.MakeCertificate();
            using (var portal = EdgeServer.Start(PlayerProcess.NewDir("portal"), cert))
            {
                // Under portal.root the config sits in a folder named after the host the player
                // asks for, followed by ConfigPath.
                string file = Path.Combine(portal.root, "127.0.0.1" + ConfigPath);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "{\"VersionList\":[]}");
                string pem = Path.Combine(portal.root, "portal.pem");
                File.WriteAllText(pem, cert.ExportCertificatePem());
                // Main.lua logs the config URL and the URL a UnityWebRequest gets for a portal
                // address, so the log shows both rewritten to the local host and port.
                string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
                {
                    ["Main.lua"] = @"Main = {}
local log = CS.MinoNo.Boot.BootLog.Write
log('test', 'config url ' .. CS.MuInterface.Instance:GetHotUpdateConfigUrl())
log('test', 'lua url ' .. CS.UnityEngine.Networking.UnityWebRequest.Get('https://game.portal.example/a.txt').url)",
                });
                string driver = Path.Combine(portal.root, "driver.lua");
                File.WriteAllText(driver, "return { start = function() CS.MinoNo.Boot.BootLog.Write('test', 'prod driver started') end }");
                string host = "127.0.0.1:" + portal.httpsPort;
                // SSL_CERT_FILE points the child process at the PEM of this run's certificate,
                // which the portal serves over HTTPS.
                var r = PlayerProcess.Run("-mhMode prod -mhProdHost " + host + " -mhDriver -mhDriverFile \"" + driver + "\" -mhSeconds 2 -mhBundles \"" + bundles + "\"",
                    new Dictionary<string, string> { ["SSL_CERT_FILE"] = pem });
                // This run is expected to end with code 3; the portal-down run below ends with 2.
                Assert.Equal(3, r.exitCode);
                Assert.Contains("Version.json baixado de https://" + host + ConfigPath, r.log);
                Assert.Contains("[test] config url https://" + host + ConfigPath, r.log);
                Assert.Contains("[test] lua url https://" + host + "/a.txt", r.log);
                Assert.Contains("[test] prod driver started", r.log);
                // Each entry in portal.seen carries the method, path and user agent, so the config
                // request must have sent ProdHost.UserAgent.
                Assert.Contains("GET " + ConfigPath + "  " + ProdHost.UserAgent, string.Join("\n", portal.seen));
            }
        }

        [Fact]
        public void PortalDownEndsWithCode2()
        {
            // The test expects nothing to answer on loopback port 1, so Version.json cannot be
            // fetched.
            var r = PlayerProcess.Run("-mhMode prod -mhProdHost 127.0.0.1:1 -mhSeconds 20");
            Assert.Equal(2, r.exitCode);
            Assert.Contains("producao: Version.json indisponivel", r.log);
        }

        [Fact]
        public void DryRunGuardLetsOnlyLocalConnectionsThroughAndMapPointsThePortalHome()
        {
            var prod = new ProdHost(new BootConfig { prodHost = "127.0.0.1:8443" }, null);
            Assert.True(prod.AllowTcp("127.0.0.1", 9000));
            Assert.True(prod.AllowTcp("localhost", 9000));
            // Only loopback names pass the guard; a public address and the portal's name are both
            // refused.
            Assert.False(prod.AllowTcp("203.0.113.8", 9000));
            Assert.False(prod.AllowTcp("game.portal.example", 9000));
            // The portal's host is replaced by prodHost with path and query kept; other hosts are
            // returned unchanged.
            Assert.Equal("https://127.0.0.1:8443/a/b?x=1", prod.Map("https://game.portal.example/a/b?x=1"));
            Assert.Equal("https://other.example/a", prod.Map("https://other.example/a"));
        }

        [Fact]
        public void TlsProbeReportsTheListenerAndRefusesAWrongPin()
        {
            using (var server = new GameTcpServer("probe.example"))
            {
                string target = "127.0.0.1:" + server.Port;
                var good = PlayerProcess.Run("-mhTlsProbe " + target + " -mhTcpTlsName probe.example -mhTcpTlsPin " + server.PinSha256);
                Assert.Equal(0, good.exitCode);
                Assert.Contains("Tls13", good.log);
                Assert.Contains("pin " + server.PinSha256, good.log);

                // This run leaves out -mhTcpTlsName and gives a pin other than the listener's, so
                // the probe must fail with code 2.
                var wrong = PlayerProcess.Run("-mhTlsProbe " + target + " -mhTcpTlsPin " + new string('0', 64));
                Assert.Equal(2, wrong.exitCode);
                Assert.Contains("falhou", wrong.log);
            }
        }
    }
}

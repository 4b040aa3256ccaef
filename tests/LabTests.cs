/*
 * Runs the player process in lab mode against a local EdgeServer and checks its exit code, its log
 * and the files it writes. Lab prepares both sides: an accounts file and a Version.json under a
 * per-host folder on the edge, and a lab folder whose lab.json points the player at the edge's
 * loopback port. MainLua turns a Lua body into the -mhBundles argument. Each test starts the edge,
 * builds the lab, runs the player with -mh flags and asserts on the result while the edge is still
 * up. The last test disposes the edge first, so the player finds nothing listening.
 */
using System.Collections.Generic;
using System.IO;
using Edge;
using Xunit;

namespace Tests
{
    /// <summary>Lab mode from the start against the edge stand-in.</summary>
    public class LabTests
    {
        /// <summary>
        /// The lab.json announces this host, and the edge keeps the host's files in a folder of the
        /// same name, so the path the player requests matches the file Lab writes.
        /// </summary>
        const string Host = "game.example";
        /// <summary>
        /// Path of Version.json below the host folder; the first test expects the edge to log a GET
        /// for /__host/, then Host, then this path.
        /// </summary>
        const string ConfigPath = "gameConfigs/android/wuxianjindan_1201/Version.json";

        // An edge folder with one account and the Version.json, and a lab folder pointing at the edge.
        static string Lab(EdgeServer edge, string password, string versionJson = "{}")
        {
            // The account line pairs tester with secret, while the player's password comes from
            // account.pw, so passing anything other than "secret" to Lab makes the login fail.
            File.WriteAllText(Path.Combine(edge.root, "accounts.txt"), "tester secret\n");
            string config = Path.Combine(edge.root, Host, ConfigPath);
            // File.WriteAllText does not create missing folders, so the nested host and config
            // folders must exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, versionJson);
            string lab = PlayerProcess.NewDir("lab");
            File.WriteAllText(Path.Combine(lab, "account.pw"), password);
            // The JSON is joined by hand without escaping, so Host, the account name and the file
            // name must contain no quote or backslash; password_file names the account.pw written
            // just above.
            File.WriteAllText(Path.Combine(lab, "lab.json"), "{\"edge_host\":\"127.0.0.1\",\"edge_port\":" + edge.port
                + ",\"host\":\"" + Host + "\",\"account\":\"tester\",\"password_file\":\"account.pw\"}");
            return lab;
        }

        /// <summary>
        /// Prepends a line that binds log to the boot log writer, so a body can call log(tag, text)
        /// and a test can then find "[tag] text" in r.log.
        /// </summary>
        static string MainLua(string body)
        {
            return PlayerProcess.Bundles(new Dictionary<string, string> { ["Main.lua"] = "local log = CS.MinoNo.Boot.BootLog.Write\n" + body });
        }

        /// <summary>
        /// Registers a success listener that logs the user id and name, then starts the login; with
        /// the right password the log matches "[test] login &lt;digits&gt; tester".
        /// </summary>
        const string LoginMain = @"
CS.MuInterface.Instance:BindLoginSucListener(function(info) log('test', 'login ' .. info.userId .. ' ' .. info.name) end)
CS.MuInterface.Instance:Login()
";

        [Fact]
        public void LabBootFetchesVersionAndLogsIn()
        {
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                string lab = Lab(edge, "secret", "{\"tcpTls\":\"0\"}");
                var r = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriver 0 -mhSeconds 3 -mhBundles \"" + MainLua(LoginMain) + "\"");
                // The tests expect exit code 3 whenever the run reaches its -mhSeconds limit.
                Assert.Equal(3, r.exitCode);
                Assert.Contains("Version.json baixado do edge", r.log);
                Assert.Matches(@"\[test\] login \d+ tester", r.log);
                // edge.seen holds the requests the edge received; joining them lets one Contains
                // check all of them.
                Assert.Contains("GET /__host/" + Host + "/" + ConfigPath, string.Join("\n", edge.seen));
            }
        }

        [Fact]
        public void WrongPasswordIsRejectedAndNoListenerRuns()
        {
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                // "wrong" differs from the account's password, so the listener never fires; this
                // test only checks the log, not the exit code.
                string lab = Lab(edge, "wrong");
                var r = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriver 0 -mhSeconds 3 -mhBundles \"" + MainLua(LoginMain) + "\"");
                Assert.Contains("rejeitado", r.log);
                Assert.DoesNotContain("[test] login", r.log);
            }
        }

        [Fact]
        public void DriverStartsTicksAndTimesOut()
        {
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                string lab = Lab(edge, "secret");
                string driver = Path.Combine(PlayerProcess.NewDir("driver"), "driver.lua");
                // The driver module logs the arguments M.start receives, and two globals count
                // ticks and report at timeout; more than 5 ticks in a 2 s run shows the tick hook
                // is called repeatedly.
                File.WriteAllText(driver, @"
local log = CS.MinoNo.Boot.BootLog.Write
local M = {}
local ticks = 0
function M.start(quitAfterLogin, stopAt, shotDelay, restarted)
  log('test', 'driver start ' .. tostring(quitAfterLogin) .. ' ' .. stopAt .. ' ' .. tostring(restarted))
end
function minono_lab_tick(t) ticks = ticks + 1 end
function minono_lab_timeout() log('test', 'timeout after ticks>5 ' .. tostring(ticks > 5)) end
return M
");
                // The driver comes from -mhDriverFile instead of -mhDriver 0; "Main = {}" gives
                // the bundle an empty Main so only the driver acts, and -mhStopAt Menu reaches
                // M.start as stopAt "Menu".
                var r = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriverFile \"" + driver + "\" -mhStopAt Menu -mhSeconds 2 -mhBundles \""
                    + MainLua("Main = {}") + "\"");
                Assert.Equal(3, r.exitCode);
                Assert.Contains("[test] driver start false Menu false", r.log);
                Assert.Contains("[test] timeout after ticks>5 true", r.log);
            }
        }

        [Fact]
        public void RequiredUpdateKeepsLuaFromStarting()
        {
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                // The one version entry asks for resVersion 1.2.0 with CanForceUpdate 1, and
                // newApk gives the address the gate would open.
                string lab = Lab(edge, "secret", "{\"VersionList\":[{\"version\":\"default\",\"resVersion\":\"1.2.0\",\"CanForceUpdate\":1}],\"newApk\":\"https://portal.example/new.apk\"}");
                string bundles = MainLua("log('test', 'lua started')");
                // The player claims 1.1.0, below 1.2.0, so the update gate must stop Lua; with
                // -mhDryRun 1 it logs the open instead of doing it, and exit code 0 inside the 20
                // s limit shows the gate ended the run.
                var gate = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriver 0 -mhPlayerVersion 1.1.0 -mhAutoUpdateClick 1 -mhDryRun 1 -mhSeconds 20 -mhBundles \"" + bundles + "\"");
                Assert.Equal(0, gate.exitCode);
                Assert.Contains("atualizacao obrigatoria", gate.log);
                Assert.Contains("DryRun: abriria https://portal.example/new.apk", gate.log);
                Assert.DoesNotContain("lua started", gate.log);

                // Same lab and bundles, but version 1.2.0 matches resVersion, so Lua starts and
                // the run ends on the time limit with code 3.
                var same = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriver 0 -mhPlayerVersion 1.2.0 -mhSeconds 2 -mhBundles \"" + bundles + "\"");
                Assert.Equal(3, same.exitCode);
                Assert.Contains("lua started", same.log);
            }
        }

        [Fact]
        public void LuaHooksMapUrlsStubMissingTypesTraceAssetsAndCapture()
        {
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge")))
            {
                string lab = Lab(edge, "secret");
                string shots = PlayerProcess.NewDir("shots");
                string bundles = MainLua(@"
log('test', 'mapped ' .. minono_lab_map('https://' .. 'game.example/res/a.txt'))
local stub = CS.Nope.Missing()
log('test', 'stub ' .. tostring(minono_is_stub(stub)))
CS.Framework.ResourceManager.LoadAsset('nothing/here', typeof(CS.UnityEngine.TextAsset))
");
                // -mhShot with -mhShotAfter 1 makes the player write auto.png, auto.ui.json and
                // auto.render.json into the shots folder.
                var r = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhDriver 0 -mhTraceAssets 1 -mhShot \"" + shots + "\" -mhShotAfter 1 -mhSeconds 3 -mhBundles \"" + bundles + "\"");
                Assert.Equal(3, r.exitCode);
                Assert.Contains("[test] mapped http://127.0.0.1:" + edge.port + "/__host/game.example/res/a.txt", r.log);
                Assert.Contains("[cs-missing] Nope.Missing", r.log);
                Assert.Contains("[test] stub true", r.log);
                Assert.Contains("[asset] LoadAsset nothing/here", r.log);
                Assert.True(File.Exists(Path.Combine(shots, "auto.png")));
                // The UI dump is expected to be a JSON array, so its text starts with "[".
                Assert.StartsWith("[", File.ReadAllText(Path.Combine(shots, "auto.ui.json")));
                Assert.True(File.Exists(Path.Combine(shots, "auto.render.json")));
            }
        }

        [Fact]
        public void EdgeDownEndsWithCode2()
        {
            string lab;
            // The using disposes the edge as soon as Lab has written its files, so the later run
            // finds the edge port closed.
            using (var edge = EdgeServer.Start(PlayerProcess.NewDir("edge"))) lab = Lab(edge, "secret");
            // The 90000 ms process timeout is longer than the 60 s run limit, so exit code 2 must
            // come from the player giving up on the edge, not from the run being killed.
            var r = PlayerProcess.Run("-mhLab \"" + lab + "\" -mhSeconds 60", timeoutMs: 90000);
            Assert.Equal(2, r.exitCode);
            Assert.Contains("laboratorio indisponivel", r.log);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class BootTests
    {
        [Fact]
        public void StartRunsMainFromShippedBundleAndEndsWithCode3()
        {
            var r = PlayerProcess.Run("-mhSeconds 1");
            Assert.Equal(3, r.exitCode);
            Assert.Contains("Main.Awake ok", r.log);
            Assert.Contains("Main ran (stand-in Lua)", r.log);
            Assert.Contains("Main.Start ok", r.log);
            Assert.Contains("encerrando com codigo 3", r.log);
        }

        [Fact]
        public void LuaMainUsesCsAndRestartsInANewLuaEnv()
        {
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
minono_runs = (minono_runs or 0) + 1
log('lua', 'runs in this env ' .. minono_runs .. ' version ' .. CS.MuInterface.Instance:GetVersion())
local frames = 0
CS.Main.instance.updateWithTime = function(t, u)
  frames = frames + 1
  if frames == 3 and not CS.Main.instance.restart then
    log('lua', 'restart asked')
    CS.Main.instance:Restart(nil)
  end
end
",
            });
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 2");
            Assert.Equal(3, r.exitCode);
            Assert.Contains("restart asked", r.log);
            // A fresh LuaEnv: the global set by the first run is gone, so the count starts again.
            Assert.Equal(2, CountOf(r.log, "runs in this env 1 version"));
            Assert.DoesNotContain("runs in this env 2", r.log);
        }

        [Fact]
        public void LuaErrorInMainIsLoggedAsFatal()
        {
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string> { ["Main.lua"] = "Main = {" });
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 1");
            Assert.Contains("[fatal] Main.Start:", r.log);
            Assert.DoesNotContain("Main.Start ok", r.log);
        }

        [Fact]
        public void HotDirLuaIsLoadedBeforeStreamingAssets()
        {
            string hot = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = "CS.MinoNo.Boot.BootLog.Write('lua', 'hot Main ran')",
            });
            var r = PlayerProcess.Run("-mhHot \"" + hot + "\" -mhSeconds 1");
            Assert.Contains("hot Main ran", r.log);
            Assert.DoesNotContain("Main ran (stand-in Lua)", r.log);
        }

        [Fact]
        public void FlagBeatsVariableBeatsBootTxtAndABareFlagReadsAsOne()
        {
            string player = Path.GetDirectoryName(typeof(UnityPlayer.Player).Assembly.Location);
            string bootTxt = Path.Combine(player, "StreamingAssets", "minono", "boot.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(bootTxt));
            File.WriteAllText(bootTxt, "# boot options\nSeconds=100\nResVersion=9.9.9\nStopAt=fromfile\n");
            try
            {
                var r = PlayerProcess.Run("-mhSeconds 1 -mhQuitAfterLogin",
                    new Dictionary<string, string> { ["MINONO_SECONDS"] = "50", ["MINONO_RESVERSION"] = "8.8.8" }, timeoutMs: 30000);
                Assert.Equal(3, r.exitCode);
                Assert.Contains("seconds=1 ", r.log);
                Assert.Contains("quitAfterLogin=True", r.log);
                Assert.Contains("resVersion=8.8.8", r.log);
                Assert.Contains("stopAt=fromfile", r.log);
            }
            finally
            {
                File.Delete(bootTxt);
            }
        }

        static int CountOf(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}

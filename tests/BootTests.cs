/*
 * Starts the player as a separate process with command-line options and optional Lua bundles, then
 * checks its exit code and boot log. The tests cover the shipped Main running, a Lua restart
 * building a fresh environment, Lua errors logged as fatal, and hot Lua preferred over the shipped
 * script. They also check option sources ranking flag over variable over boot.txt, the render
 * pipeline and graphics tier being applied and restored, and quitting running the Lua destroy
 * hooks once. CountOf counts occurrences in the log where the number of runs matters.
 */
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
            // With no bundles the player runs the shipped Main; after -mhSeconds 1 it stops by
            // itself with exit code 3, and logs that code.
            Assert.Equal(3, r.exitCode);
            Assert.Contains("Main.Awake ok", r.log);
            Assert.Contains("Main ran (stand-in Lua)", r.log);
            Assert.Contains("Main.Start ok", r.log);
            Assert.Contains("encerrando com codigo 3", r.log);
        }

        [Fact]
        public void LuaMainUsesCsAndRestartsInANewLuaEnv()
        {
            // Lua keeps a global run counter and asks for a restart on the third frame of the
            // first run; checking the restart flag stops the second run from asking again.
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
            // An unfinished table literal fails to compile, so Main.Start logs a fatal line and
            // never reports ok.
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
            // The hot directory's Main.lua is loaded in place of the shipped one, which never
            // runs.
            var r = PlayerProcess.Run("-mhHot \"" + hot + "\" -mhSeconds 1");
            Assert.Contains("hot Main ran", r.log);
            Assert.DoesNotContain("Main ran (stand-in Lua)", r.log);
        }

        [Fact]
        public void FlagBeatsVariableBeatsBootTxtAndABareFlagReadsAsOne()
        {
            string player = Path.GetDirectoryName(typeof(UnityPlayer.Player).Assembly.Location);
            // boot.txt sits in StreamingAssets/minono beside the player assembly; the finally
            // block deletes it so later runs do not read it.
            string bootTxt = Path.Combine(player, "StreamingAssets", "minono", "boot.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(bootTxt));
            File.WriteAllText(bootTxt, "# boot options\nSeconds=100\nResVersion=9.9.9\nStopAt=fromfile\n");
            try
            {
                // Worked ranking: Seconds is 100 in the file, 50 in MINONO_SECONDS and 1 on the
                // command line, and 1 wins. ResVersion is in the file and the variable, and 8.8.8
                // wins. StopAt comes from the file alone, and the bare -mhQuitAfterLogin reads as
                // on, logged True.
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

        [Fact]
        public void StartHasUrpActiveStacksUiCameraOnceAndGfxTierSetsAndRestoresTheAsset()
        {
            // The tier saved (and the crash guard set) by an earlier start would beat -mhGfx.
            string prefs = Path.Combine(Path.GetDirectoryName(typeof(UnityPlayer.Player).Assembly.Location), "PersistentData", "PlayerPrefs.json");
            File.Delete(prefs);
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
local urp = CS.UnityEngine.Rendering.Universal
local function report(tag)
  local a = CS.UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline
  local stack = urp.CameraExtensions.GetUniversalAdditionalCameraData(CS.UnityEngine.Camera.main).cameraStack
  local ui = CS.UnityEngine.GameObject.Find('UICamera'):GetComponent(typeof(urp.UniversalAdditionalCameraData))
  log('lua', tag .. ' stack=' .. stack.Count .. ':' .. stack[0].name .. ' ui=' .. tostring(ui.renderType)
    .. ' hdr=' .. tostring(a.supportsHDR) .. ' msaa=' .. a.msaaSampleCount .. ' depth=' .. tostring(a.supportsCameraDepthTexture))
end
report('start')
CS.Main.TestNewFunc(true)
CS.MinoNo.Render.GraphicsTier.SetLevel(0)
report('classic')
local asked = CS.Main.instance.restart
CS.Main.instance.updateWithTime = function() if not asked then asked = true CS.Main.instance:Restart(nil) end end
",
            });
            try
            {
                // The first run applies the ultra tier: the URP asset has MSAA 4 and no depth
                // texture, and UICamera is stacked once as an overlay.
                var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 2 -mhGfx ultra");
                Assert.Equal(3, r.exitCode);
                Assert.DoesNotContain("sem URP Asset", r.log);
                Assert.Contains("start stack=1:UICamera ui=Overlay: 1 hdr=true msaa=4 depth=false", r.log);
                // Classic puts back what the asset held before the first apply; the depth flag is Lua's.
                Assert.Contains("classic stack=1:UICamera ui=Overlay: 1 hdr=true msaa=1 depth=true", r.log);
                // There are two classic lines because Lua asks for one restart and Main runs
                // again; each run still stacks UICamera only once.
                Assert.Equal(2, CountOf(r.log, "classic stack=1:UICamera"));
            }
            finally
            {
                File.Delete(prefs);
            }
        }

        [Fact]
        public void QuitRunsMainOnDestroyAndTheRoleHeadReleaseHookOnce()
        {
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
CS.Main.instance.onDestroy = function() log('lua', 'onDestroy ran') end
CS.Framework.CSLifeTimeController.roleHeadRelease = function() log('lua', 'roleHeadRelease ran') end
CS.Main.instance.updateWithTime = function() CS.UnityEngine.Application.Quit(0) end
",
            });
            // Lua quits on the first frame, so the exit code is the 0 passed to Quit, and each
            // hook is logged exactly once.
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 5");
            Assert.Equal(0, r.exitCode);
            Assert.Equal(1, CountOf(r.log, "onDestroy ran"));
            Assert.Equal(1, CountOf(r.log, "roleHeadRelease ran"));
        }

        static int CountOf(string text, string part)
        {
            int n = 0;
            // The search restarts one character after each hit, so overlapping matches count: aa
            // in aaa counts 2.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}

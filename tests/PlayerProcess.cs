using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

// Tests share the engine stand-in's static player loop and clock, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs the program's start (the player stand-in) as its own process.</summary>
    public static class PlayerProcess
    {
        public sealed class Result
        {
            public int exitCode;
            public string log;
            public string output;
        }

        public static Result Run(string args, IDictionary<string, string> env = null, int timeoutMs = 60000)
        {
            string dir = NewDir("run");
            string log = Path.Combine(dir, "boot.log");
            string player = typeof(UnityPlayer.Player).Assembly.Location;
            var psi = new ProcessStartInfo("dotnet", "\"" + player + "\" -mhLog \"" + log + "\" -mhPersistent \"" + Path.Combine(dir, "persistent") + "\" " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = dir,
            };
            psi.Environment["HOME"] = dir;
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException("player still running: " + args); }
                return new Result
                {
                    exitCode = p.ExitCode,
                    log = File.Exists(log) ? File.ReadAllText(log) : "",
                    output = stdout.Result + stderr.Result,
                };
            }
        }

        public static string NewDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "minono-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A bundles folder (-mhBundles) with a manifest and a lua.u3d made of the given Lua files.</summary>
        public static string Bundles(IDictionary<string, string> luaFiles)
        {
            string dir = NewDir("bundles");
            Directory.CreateDirectory(Path.Combine(dir, "Bundles"));
            Zip(Path.Combine(dir, "Bundles", "Bundles"), new Dictionary<string, string> { ["assetbundlemanifest"] = "lua.u3d:\n" });
            Zip(Path.Combine(dir, "Bundles", "lua.u3d"), luaFiles);
            return dir;
        }

        public static void Zip(string path, IDictionary<string, string> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var kv in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key).Open()))
                        w.Write(kv.Value);
        }
    }

    /// <summary>Runs the engine stand-in's frames in-process, with a little real time between them.</summary>
    public static class Frames
    {
        public static void Run(int n)
        {
            for (int i = 0; i < n; i++)
            {
                System.Threading.Thread.Sleep(2);
                UnityEngine.PlayerLoop.RunFrame();
            }
        }

        /// <summary>Frames until done() (file and network work finishes on other threads), at most `seconds`.</summary>
        public static void Until(Func<bool> done, double seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                UnityEngine.PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(1);
            }
            Xunit.Assert.True(done(), "not done after " + seconds + " s");
        }

        /// <summary>Frames until at least `seconds` of scaled time were given; returns the time given (the sum of Time.deltaTime).</summary>
        public static float RunFor(float seconds)
        {
            float given = 0f;
            while (given < seconds)
            {
                System.Threading.Thread.Sleep(1);
                UnityEngine.PlayerLoop.RunFrame();
                given += UnityEngine.Time.deltaTime;
            }
            return given;
        }
    }
}

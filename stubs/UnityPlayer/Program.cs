// Stand-in for the Unity player (not the engine): the program's start. With a URP asset as the
// render pipeline it runs the [RuntimeInitializeOnLoadMethod] methods, makes the first scene (a
// root GameObject carrying MinoNoBoot), runs frames at Application.targetFrameRate until Application.Quit(code) and exits
// with that code.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Player
    {
        public static int Main(string[] args)
        {
            Assembly game = typeof(MinoNo.Boot.MinoNoBoot).Assembly;
            // As the game's project settings have it, URP is the render pipeline; its stand-in types live in the
            // UnityEngine stand-in, so the package's assembly name resolves to that.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "Unity.RenderPipelines.Universal.Runtime" ? typeof(Camera).Assembly : null;
            UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline =
                ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            new GameObject("Main").AddComponent<MinoNo.Boot.MinoNoBoot>();
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
            var clock = Stopwatch.StartNew();
            while (!PlayerLoop.quitRequested)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                PlayerLoop.RunFrame();
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
                double left = 1.0 / rate - (clock.Elapsed.TotalSeconds - frameStart);
                if (left > 0 && !PlayerLoop.quitRequested) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
            return PlayerLoop.exitCode;
        }

        static void RunInitializers(Assembly game, RuntimeInitializeLoadType when)
        {
            foreach (Type type in game.GetTypes())
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && attr.loadType == when) m.Invoke(null, null);
                }
        }
    }
}

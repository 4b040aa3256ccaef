// Stand-in for Unity's scene management (not the engine): scenes are empty containers of GameObjects.
// The player starts in an empty scene named "Main"; LoadScene opens an empty scene of the given name.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data => SceneManager.Find(m_Handle);

        public string name { get => Data?.name; set { var d = Data; if (d != null) d.name = value; } }
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => SceneManager.RootsOf(m_Handle).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(SceneManager.RootsOf(m_Handle)); }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name; public int buildIndex; public bool loaded = true; }

        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static int s_NextHandle;
        internal static SceneData s_Active;
        internal static SceneData s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        static SceneManager() => Reset();

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_NextHandle = 0;
            s_DontDestroy = new SceneData { handle = -1, name = "DontDestroyOnLoad", buildIndex = -1 };
            s_Active = NewScene("Main", 0);
            sceneLoaded = null; sceneUnloaded = null;
        }

        static SceneData NewScene(string name, int buildIndex)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, buildIndex = buildIndex };
            s_Scenes.Add(d);
            return d;
        }

        internal static SceneData Find(int handle)
        {
            if (handle == s_DontDestroy.handle) return s_DontDestroy;
            foreach (var d in s_Scenes) if (d.handle == handle) return d;
            return null;
        }
        internal static Scene SceneOf(int handle) => new Scene(handle);

        internal static List<GameObject> RootsOf(int handle)
        {
            var l = new List<GameObject>();
            foreach (var go in PlayerLoop.s_GameObjects)
                if (!go.m_Destroyed && go.m_SceneHandle == handle && go.m_Transform.m_Parent == null) l.Add(go);
            return l;
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            var roots = RootsOf(go.m_SceneHandle);
            var all = PlayerLoop.s_GameObjects;
            all.Remove(go);
            roots.Remove(go);
            if (index >= roots.Count) { all.Add(go); return; }
            all.Insert(all.IndexOf(roots[Math.Max(0, index)]), go);
        }

        public static Scene GetActiveScene() => new Scene(s_Active.handle);

        // Loading happens at the end of the frame, as the engine does it on the next frame.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, -1, mode, null);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(null, sceneBuildIndex, mode, null);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { var op = new AsyncOperation(); Queue(sceneName, -1, mode, op); return op; }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { var op = new AsyncOperation(); Queue(null, sceneBuildIndex, mode, op); return op; }

        static void Queue(string name, int index, LoadSceneMode mode, AsyncOperation op)
        {
            // The build index is never checked, and a name is made up from it; Unity reports an
            // error for an index that is not in its build settings.
            if (name == null) name = index == 0 ? "Main" : "Scene" + index;
            // An async load reports 0.9 at once and finishes at the end of a frame in which
            // activation is allowed; Unity raises progress over several frames before it stops at
            // 0.9.
            op?.SetProgress(0.9f);
            void Run()
            {
                if (op != null && !op.allowSceneActivation) { PlayerLoop.s_EndOfFrameActions.Add(Run); return; }
                Load(name, index, mode);
                op?.SetDone();
            }
            PlayerLoop.s_EndOfFrameActions.Add(Run);
        }

        static void Load(string name, int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var d in s_Scenes.ToArray()) Unload(d);
            }
            var scene = NewScene(name, index);
            var s = new Scene(scene.handle);
            if (mode == LoadSceneMode.Single || s_Active == null || !s_Scenes.Contains(s_Active)) s_Active = scene;
            sceneLoaded?.Invoke(s, mode);
        }

        static void Unload(SceneData d)
        {
            foreach (var go in RootsOf(d.handle)) ObjectOps.DestroyNow(go);
            d.loaded = false;
            s_Scenes.Remove(d);
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }

    }
}

/*
 * Caches asset load tasks by path and type, so that repeated loads of one asset share a single
 * AssetTask, and hands each caller a BaseRequest that wraps it. Load either reuses a task or
 * creates one, and it registers new tasks in both taskes and m_TaskMap, so the two must always
 * change together. Async loads start a coroutine that waits for a per-frame throttle before
 * calling task.Load. Update runs eviction at most once per updateCacheInterval seconds,
 * ClearMemory forces eviction, and Clear destroys every task.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 资产加载管理器
    /// </summary>
    public static class AssetMananger
    {
        /// <summary>
        /// Time.time of the last eviction pass that actually ran; UpdateTaskes compares it with
        /// updateCacheInterval to skip early calls.
        /// </summary>
        static float m_LastUpdateCache;
        /// <summary>
        /// Number of async loads allowed to start in m_CurrentFrame; CheckLoadBundleCount resets it
        /// to 1 whenever the frame changes.
        /// </summary>
        static int m_CurrentLoadAsync;

        public static float shortCacheTime = 60.0f;
        public static float longCacheTime = 60.0f * 10;
        public static float updateCacheInterval = 1f;
        public static int maxLoadAsyncPerFrame = 10;

        public static List<AssetTask> taskes = new List<AssetTask>();
        /// <summary>
        /// path+type -> AssetTask。与 taskes 列表保持严格一一对应。
        /// </summary>
        private struct TaskKey : System.IEquatable<TaskKey>
        {
            public string path;
            public System.Type type;
            public TaskKey(string path, System.Type type) { this.path = path; this.type = type; }
            public bool Equals(TaskKey other) { return path == other.path && type == other.type; }
            public override bool Equals(object obj) { return obj is TaskKey && Equals((TaskKey)obj); }
            /// <summary>
            /// The hash uses only path, but equality also compares type, so the same path loaded as
            /// two types gives two separate entries that share a hash bucket.
            /// </summary>
            public override int GetHashCode() { return path.GetHashCode(); }
        }
        static Dictionary<TaskKey, AssetTask> m_TaskMap = new Dictionary<TaskKey, AssetTask>();
        /// <summary>
        /// Starts at -1 so that the first throttle check always counts as a new frame.
        /// </summary>
        static int m_CurrentFrame = -1;

        public static void Update()
        {
            UpdateTaskes();
        }
        public static BaseRequest Load(string path, bool async, System.Type type, float cacheTime = -1)
        {
            AssetTask task = FindTask(path, type);
            if (task != null)
            {
                // A finished task, or any async request, just shares the existing task; only a
                // sync request for an unfinished task throws.
                if (!async && !task.isDone)
                {
                    // 同步请求碰上还没完成的异步任务：直接抛出异常。
                    throw new System.InvalidOperationException(
                        "AssetMananger.Load sincrono de tarefa assincrona pendente: " + path);
                }
            }
            else
            {
                task = AssetTask.Create(path, type);
                taskes.Add(task);
                // Dictionary.Add throws on a duplicate key; FindTask returned null just above, so
                // the key is absent here.
                m_TaskMap.Add(new TaskKey(path, type), task);
                if (async) MainShim.StartCoroutine(DoLoadAsync(task));
                else task.Load(false);
            }
            // Cache time only ever grows, so the default of -1 never shortens it: with a task at
            // 60, a request for 600 raises it to 600, and a later request for 60 leaves it at 600.
            if (task.cacheTime < cacheTime)
            {
                task.cacheTime = cacheTime;
            }
            return new BaseRequest(task);
        }

        static IEnumerator DoLoadAsync(AssetTask task)
        {
            // Polls once per frame until the throttle admits this load.
            while (!CheckLoadBundleCount())
            {
                yield return null;
            }
            task.Load(true);
        }
        static bool CheckLoadBundleCount()
        {
            if (!Application.isPlaying)
                return true;
            // Publishes the count as it stood before this call changes it.
            ResourceManager.instance.loadAssetCount = m_CurrentLoadAsync;
            // With maxLoadAsyncPerFrame at 10, the first call in frame 100 sets the count to 1,
            // calls two through ten raise it to 10, and the eleventh returns false, so that
            // coroutine retries next frame.
            if (m_CurrentFrame == Time.frameCount)
            {
                if (m_CurrentLoadAsync >= maxLoadAsyncPerFrame)
                {
                    return false;
                }
                m_CurrentLoadAsync++;return true;
            }
			m_CurrentFrame = Time.frameCount;
			m_CurrentLoadAsync = 1;
			return true;
        }

        private static AssetTask FindTask(string path, System.Type type)
        {
            AssetTask task;
            if (!m_TaskMap.TryGetValue(new TaskKey(path, type), out task))
                return null;
            return task;
        }
        private static void UpdateTaskes(bool force = false)
        {
            float time = Time.time;
            // With an interval of 1 and a last pass at 10.2, a call at 10.9 returns here and a
            // call at 11.3 runs.
            if (!force && m_LastUpdateCache + updateCacheInterval > time)
                return;
            m_LastUpdateCache = time;
            // Iterates backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = taskes.Count - 1; i >= 0; i--)
            {
                AssetTask task = taskes[i];
                if (task.refCount == 1)
                {
                    // A task with lastUseTime 5 and cacheTime 60 is released on the first pass
                    // after time passes 65; a forced pass releases it at once.
                    if (force || task.lastUseTime + task.cacheTime < time)
                    {
                        // The task is removed from both collections before Release so that the map
                        // never points at a released task.
                        taskes.RemoveAt(i);
                        m_TaskMap.Remove(new TaskKey(task.path, task.type));
                        task.Release();
                    }
                }
                else if (task.refCount <= 0)
                {
                    // A task whose count has already dropped to zero or below is only dropped from
                    // the cache, without calling Release.
                    taskes.RemoveAt(i);
                    m_TaskMap.Remove(new TaskKey(task.path, task.type));
                }
            }
        }
        public static void ClearMemory()
        {
            UpdateTaskes(true);
        }
        public static void Clear()
        {
            for (int i = 0; i < taskes.Count; i++)
            {
                AssetTask task = taskes[i];
                // Any count other than 1 means references other than the cache's own were still
                // held, so the warning reports refCount - 1.
                if (task.refCount - 1 != 0)
                {
                    Debug.LogWarning(string.Format("asset {0}'s ref is {1} on destroy!", task.path, task.refCount - 1));
                }
                taskes[i].Destroy();
            }
            taskes.Clear();
            m_TaskMap.Clear();
        }
        public static int taskCount {  get { return taskes.Count; } }

        /// <summary>测试用：把静态状态拉回初始（回归测试夹具跨用例复用进程内单例）。</summary>
        internal static void ResetForTests()
        {
            shortCacheTime = 60.0f;
            longCacheTime = 60.0f * 10;
            updateCacheInterval = 1f;
            m_LastUpdateCache = 0f;
            maxLoadAsyncPerFrame = 10;
            taskes.Clear();
            m_TaskMap.Clear();
            m_CurrentFrame = -1;
            m_CurrentLoadAsync = 0;
        }
    }
}

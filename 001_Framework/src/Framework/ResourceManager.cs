/*
 * Static facade over MainShim.resource: nearly every method forwards unchanged, so
 * MainShim.resource must be assigned before any call, and behaviour comes from whichever
 * AbstractResource is installed, such as ResourceAsset. Coroutine and MaxLoadOrInstanceCount are
 * the members with logic of their own, and the class otherwise keeps only a lazily created
 * instance.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using static UnityEngine.SceneManagement.SceneManager;
using UnityEngineSceneManager = UnityEngine.SceneManagement.SceneManager;
namespace Framework
{
    public class ResourceManager
    {

        static ResourceManager m_instace;
        public static ResourceManager instance
        {
            get
            {
                if (m_instace == null)
                    m_instace = new ResourceManager();
                return m_instace;
            }
        }

        /// <summary>
        /// Passed through untouched by the forwarding methods; ResourceAsset swaps -1 for its
        /// defaultAssetCacheTime.
        /// </summary>
        public const float ASSET_CACHE_TIME_USE_DEFAULT = -1;

        public int loadAssetCount;
        public int loadBundleCount;
        public int instanceCount;

        public static bool editorMode
        {
            // Asks the installed resource module on each read; nothing is cached.
            get { return MainShim.resource.IsEditorMode(); }
        }



        /// <summary>
        /// 每帧最大载入或者实例化数量
        /// </summary>
        public static int MaxLoadOrInstanceCount
        {
            // Write-only: one value becomes the per-frame cap for instantiation, async bundle
            // loads and async asset loads alike.
            set
            {
                FrameworkSeams.instatiateManager.maxInstantiatePerFrame = value;
                BundleManager.maxLoadAsyncPerFrame = value;
                AssetMananger.maxLoadAsyncPerFrame = value;
            }
        }

        /// <summary>
        /// For ResourceAsset this calls DestoryPool and the asset and bundle managers' ClearMemory.
        /// </summary>
        public static void ClearMemory()
        {
            MainShim.resource.ClearMemory();
        }

        /// <summary>
        /// 调用 StartCoroutine, 如果不在运行状态, 则直接执行协程
        /// </summary>
        public static Coroutine Coroutine(IEnumerator e)
        {
            // Outside play mode the routine is drained in this call by repeating MoveNext: only
            // the outer enumerator advances, yielded values such as nested enumerators or requests
            // are not waited on, and null is returned.
            if (Application.isPlaying && instance != null)
            {
                return MainShim.StartCoroutine(e);
            }
            else
            {
                while (e.MoveNext()) ;
                return null;
            }
        }

        /// <summary>
        /// 热更新
        /// </summary>
        public static bool HotUpdate(System.Action<HotUpdateManager.Message> onMessage)
        {
            return MainShim.resource.HotUpdate(onMessage);
        }

        /// <summary>
        /// 文件是否存在
        /// </summary>
        public static bool FileExists(string path)
        {
            return MainShim.resource.FileExists(path);
        }

        public static long GetFileSize(string path)
        {
            return MainShim.resource.GetFileSize(path);
        }

        /// <summary>
        /// 加载文件
        /// </summary>
        public static byte[] LoadFile(string path)
        {
            // LoadFile and LoadFileText return the data directly rather than a request.
            return MainShim.resource.LoadFile(path);
        }

        /// <summary>
        /// 加载文件文本
        /// </summary>
        public static string LoadFileText(string path, Encoding encoding)
        {
            return MainShim.resource.LoadFileText(path, encoding);
        }

        /// <summary>
        /// 存储文件
        /// </summary>
        public static void SaveFile(string path, byte[] bytes)
        {
            MainShim.resource.SaveFile(path, bytes);
        }

        /// <summary>
        /// 存储文件文本
        /// </summary>
        public static void SaveFile(string path, string text)
        {
            MainShim.resource.SaveFile(path, text);
        }

        /// <summary>
        /// 加载Bundle
        /// </summary>
        public static BaseRequest LoadBundle(string path)
        {
            // Each returned BaseRequest holds a retained task until the caller disposes it.
            return MainShim.resource.LoadBundle(path);
        }

        /// <summary>
        /// 异步加载Bundle
        /// </summary>
        public static BaseRequest LoadBundleAsync(string path)
        {
            return MainShim.resource.LoadBundleAsync(path);
        }

        /// <summary>
        /// 加载资源
        /// </summary>
        public static BaseRequest LoadAsset(string path, System.Type type, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            // cacheTime reaches the resource module unchanged, including the -1 default.
            return MainShim.resource.LoadAsset(path, type, cacheTime);
        }
        /// <summary>
        /// 异步加载资源
        /// </summary>
        public static BaseRequest LoadAssetAsync(string path, System.Type type, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return MainShim.resource.LoadAssetAsync(path, type, cacheTime);
        }

        /// <summary>
        /// 实例化物体
        /// </summary>
        public static GameObject Instantiate(string path, Transform parent, bool worldPositionStays = true, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return MainShim.resource.Instantiate(path, parent, worldPositionStays, cacheTime);
        }

        /// <summary>
        /// 实例化物体
        /// </summary>
        public static GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return MainShim.resource.Instantiate(path, position, rotation, parent, cacheTime);
        }

        /// <summary>
        /// 异步实例化物体
        /// </summary>
        public static InstantiateRequest InstantiateAsync(string path, Transform parent = null, bool worldPositionStays = true, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            // parent defaults to null here, so callers may omit it although ResourceAsset's
            // override takes it without a default.
            return MainShim.resource.InstantiateAsync(path, parent, worldPositionStays, cacheTime);
        }

        /// <summary>
        /// 异步实例化物体
        /// </summary>
        public static InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return MainShim.resource.InstantiateAsync(path, position, rotation, parent, cacheTime);
        }

        /// <summary>
        /// 回收物体
        /// </summary>
        public static void Recycle(GameObject gameObjcect)
        {
            MainShim.resource.Recycle(gameObjcect);
        }

        /// <summary>
        /// 加载场景
        /// </summary>
        public static BaseRequest LoadScene(string path, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return MainShim.resource.LoadScene(path, mode);
        }

        /// <summary>
        /// 异步加载场景
        /// </summary>
        public static BaseRequest LoadSceneAsync(string path, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return MainShim.resource.LoadSceneAsync(path, mode);
        }

        internal static void ResetForTests()
        {
            // Drops the singleton; the next read of instance builds a fresh one with zeroed
            // counters.
            m_instace = null;
        }
    }
}

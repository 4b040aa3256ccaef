/*
 * Declares contracts only: a host-side class supplies the Lua environment, coroutine scheduling,
 * frame and lifecycle settings, input with UI raycasts, persistent key-value preferences and
 * audio. Audio passes game objects, transforms and clips as plain object values and loads them
 * through BaseRequest, so only the IAudioBackend implementation touches the concrete types, while
 * IAudioSource wraps a single source behind the same untyped handles.
 */
using System;
using System.Collections;
using Framework;
using UnityEngine;

namespace MinoNo.Engine
{
    // ======================================================================
    // Portas do motor: o que o Main e o framework pedem ao host, sem amarrar
    // o codigo ao Unity (implementadas por MinoNoBoot, UnityPorts e afins).
    // ======================================================================

    /// <summary>Carrega o fonte de um modulo Lua; pode trocar o caminho pelo arquivo achado.</summary>
    public delegate byte[] CustomLoader(ref string filepath);

    public interface ILuaEnv : IDisposable
    {
        /// <summary>
        /// The ref path lets a loader report which file it actually read, in place of the requested
        /// module path.
        /// </summary>
        void AddLoader(CustomLoader loader);
        void AddBuildin(string name);
        /// <summary>
        /// Runs a chunk under the given name and hands back the values it returns.
        /// </summary>
        object[] DoString(string chunk, string chunkName);
        void Tick();
    }

    public interface ICoroutineRunner
    {
        Coroutine StartCoroutine(IEnumerator routine);
        void StopCoroutine(Coroutine routine);
    }

    /// <summary>O MonoBehaviour que hospeda o Main.</summary>
    public interface IMainBehaviourHost
    {
        float time { get; }
        float unscaledTime { get; }
        void DontDestroyOnLoad(object target);
        void AddLowMemory(Action callback);
        void AddSceneLoaded(Action<string, int> callback);
        void SetVSyncCount(int value);
        void SetRunInBackground(bool value);
        void SetTargetFrameRate(int value);
        void SetSleepTimeout(int value);
        /// <summary>
        /// Takes both a method name and the delegate to run after time seconds.
        /// </summary>
        void Invoke(string methodName, float time, Action call);
        void SetRequireDepthTexture(bool value);
        /// <summary>
        /// These repeat ICoroutineRunner's members, so one host object can serve both interfaces.
        /// </summary>
        Coroutine StartCoroutine(IEnumerator routine);
        void StopCoroutine(Coroutine routine);
    }

    public interface IInputSource
    {
        float GetAxis(string axisName);
        bool GetMouseButton(int button);
        Vector3 mousePosition { get; }
        int touchCount { get; }
        TouchInfo[] touches { get; }
        int screenWidth { get; }
        int screenHeight { get; }
        bool hasEventSystem { get; }
        int RaycastUI(float x, float y);
    }

    public interface IPlayerPrefs
    {
        bool HasKey(string key);
        int GetInt(string key, int defaultValue);
        void SetInt(string key, int value);
        float GetFloat(string key, float defaultValue);
        void SetFloat(string key, float value);
        string GetString(string key, string defaultValue);
        void SetString(string key, string value);
        void DeleteKey(string key);
        void Save();
    }

    public interface IAudioSource
    {
        bool alive { get; }
        bool loop { get; set; }
        float volume { get; set; }
        float spatialBlend { get; set; }
        /// <summary>
        /// Typed as object; IAudioBackend.AsAudioClip turns a loaded resource into a value that
        /// fits here.
        /// </summary>
        object clip { get; set; }
        bool isPlaying { get; }
        object gameObject { get; }
        void Play();
        void Pause();
        void UnPause();
        void Stop();
    }

    public interface IAudioBackend
    {
        bool IsAlive(object o);
        object CreateGroupObject(string name, object parentTransform);
        IAudioSource AddAudioSource(object gameObject);
        IAudioSource GetAudioSource(object gameObject);
        BaseRequest LoadClipAsync(string path);
        BaseRequest InstantiateAsync(string path, object targetGameObject);
        /// <summary>
        /// Takes the same request that InstantiateAsync returned, to reach the object it created.
        /// </summary>
        object GetInstance(BaseRequest instantiateRequest);
        void SetParent(object childGameObject, object parentGameObject);
        object AsAudioClip(object res);
    }
}

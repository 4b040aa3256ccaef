/*
 * Acts as the startup component. It records itself in instance, routes engine calls such as frame
 * rate, Invoke and coroutines through the static host, and drives the audio, resource, Lua and
 * network objects in a fixed order. Awake prepares the screen and calls resource and Lua Awake.
 * Start waits for resource.Init to call back before starting audio and Lua, and Restart repeats
 * the Lua start after a short delay. These subsystem fields are used without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
using Framework;
using MinoNo.Engine;

public class Main : MonoCallback
{
    public static Main instance;
    public static IMainBehaviourHost host = new HeadlessMainBehaviourHost();
    public enum LocalizationType : int
    {
        默认无 = -1,
        简体中文 = 0,
        英语 = 1,
        越南语 = 2,
        繁体中文 = 3,
        泰语 = 4,
    }

    public Transform uiRoot;
    public AbstractAudio audio;
    public AbstractResource resource;
    public AbstractLua lua;
    public AbstractNet net;
    public Action onLowMemory;
    public Action<string> onSceneLoaded;
    public Action<float, float> updateWithTime;
    public int serverConfigId = 0;
    public bool restart = false;
    public VariantTable restartArgs;
    public LocalizationType Localization = LocalizationType.默认无;
    private int coreVersion = 1;

    public int CoreVersion
    {
        get { return coreVersion; }
    }

    public string SdkSession = "";
    private readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
    private void Awake()
    {
        instance = this;
        // LogManager.instance must already exist; otherwise Awake throws before any subsystem
        // starts.
        LogManagerOrThrow().HttpPostActionSteps(1);
        host.DontDestroyOnLoad(this);
        host.AddLowMemory(OnLowMemory);
        host.AddSceneLoaded(OnSceneLoaded);
        InitScreen();
        LogManagerOrThrow().HttpPostActionSteps(3);
        resource.Awake();
        lua.Awake();
    }

    static LogManager LogManagerOrThrow()
    {

        LogManager logManager = LogManager.instance;
        if (logManager == null)
            throw new NullReferenceException("LogManager.instance == null");
        return logManager;
    }
    private void InitScreen()
    {
        // A vSyncCount of 0 lets the target of 30 frames per second take effect.
        host.SetVSyncCount(0);
        host.SetRunInBackground(true);
        host.SetTargetFrameRate(30);
        host.SetSleepTimeout(UnityEngine.SleepTimeout.NeverSleep);
    }
    protected override void Start()
    {
        resource.Init(OnStart);
    }

    private void OnStart()
    {
        restart = false;
        audio.Init();
        lua.Init();
        InitLua();
    }

    public void Restart(VariantTable args)
    {
        restartArgs = args;
        // DoRestart runs 0.1 seconds later rather than inside the caller's frame, and restartArgs
        // keeps args until the next Restart replaces them.
        host.Invoke(nameof(DoRestart), 0.1f, DoRestart);
        return;
    }

    public void DoRestart()
    {
        // restart stays true through the reload, and only OnStart sets it back to false.
        restart = true;
        resource.Restart();
        lua.Init();
        InitLua();
    }

    public void InitLua()
    {
        lua.LoadBundle();
        lua.Require("Main");
        LogManagerOrThrow().HttpPostActionSteps(4);
    }

    protected override void Update()
    {
        // Per-frame order is the lifetime controller, network, resources, Lua, then updateWithTime
        // with scaled and unscaled time, then the base class.
        CSLifeTimeController.Instance.Update();
        net.Update();
        resource.Update();
        lua.Update();
        if (updateWithTime != null)
            updateWithTime(host.time, host.unscaledTime);
        base.Update();
    }
    protected override void LateUpdate()
    {
        audio.LateUpdate();
    }
    protected override void OnDestroy()
    {
        CSLifeTimeController.Instance.OnDestory();
        base.OnDestroy();
    }

    public static void TestNewFunc(bool requireDepthTexture)
    {
        host.SetRequireDepthTexture(requireDepthTexture);
    }

    void OnSceneLoaded(string sceneName, int mode)
    {
        if (onSceneLoaded != null)
            onSceneLoaded(sceneName);
    }

    private void OnLowMemory()
    {
        if (onLowMemory != null)
            onLowMemory();
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // Only non-null coroutines are tracked, so StopAllCoroutines stops what this wrapper
        // started and has not already stopped.
        var coroutine = host.StartCoroutine(routine);
        if (coroutine != null)
            m_Coroutines.Add(coroutine);
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine)
    {
        if (routine == null)
            return;
        m_Coroutines.Remove(routine);
        host.StopCoroutine(routine);
    }

    public void StopAllCoroutines()
    {
        // The list is copied and cleared before stopping, so it is already empty even if a stop
        // call throws partway through.
        var active = m_Coroutines.ToArray();
        m_Coroutines.Clear();
        foreach (var coroutine in active)
            host.StopCoroutine(coroutine);
    }

    public void HostAwake()
    {
        // Public entry that runs the private Awake startup, including setting instance to this
        // object.
        Awake();
    }
}

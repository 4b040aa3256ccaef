/*
 * Defines the Lua host that Main drives: every lifecycle hook is a no-op, and the file loaders
 * return null, an empty string or false until a subclass overrides them. Main calls Awake once,
 * calls Init, LoadBundle and Require("Main") at start and on each restart, and calls Update every
 * frame.
 */
using UnityEngine;
using Framework;
public abstract class AbstractLua
{
    public virtual void Awake()
    {
    }

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void LateUpdate()
    {
    }

    public virtual void FixedUpdate()
    {
    }

    /// <summary>
    /// Returns null here, so code holding only the base type must cope with having no Lua
    /// environment.
    /// </summary>
    public virtual MinoNo.Engine.ILuaEnv GetLuaEnv()
    {
        return null;
    }

    public virtual void Init()
    {
    }

    public virtual void Dispose()
    {
    }

    public virtual byte[] LoadFile(string path)
    {
        return null;
    }

    public virtual byte[] LoadFile(string path, string extension)
    {
        return null;
    }

    public virtual string LoadFileText(string path)
    {
        return "";
    }

    public virtual string LoadFileText(string path, string extension)
    {
        return "";
    }

    public virtual bool Exists(string path)
    {
        return false;
    }

    public virtual bool Exists(string path, string extension)
    {
        return false;
    }

    public virtual void LoadBundle()
    {
    }

    public virtual void UnloadBundle()
    {
        
    }

    public virtual void Tick()
    {
    }

    /// <summary>
    /// The base does nothing, so Main's InitLua loads no script unless a subclass implements this.
    /// </summary>
    public virtual void Require(string filepath, bool reload = false)
    {
    }
}

using System.Collections.Generic;

/// <summary>Textos do launcher, lidos dos globais do Lua do jogo.</summary>
public static class LauncherStringTable
{
    /// <summary>Acesso aos globais do LuaEnv corrente.</summary>
    public interface ILuaGlobals
    {
        void Require(string module);
        bool CallGlobalAction(string path);
        Dictionary<string, string> GetStringTable(string globalName);
    }

    public static ILuaGlobals lua;
}

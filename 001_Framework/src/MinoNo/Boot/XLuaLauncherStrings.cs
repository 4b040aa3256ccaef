using System;
using System.Collections.Generic;
using XLua;

namespace MinoNo.Boot
{
    // Acesso do LauncherStringTable aos globais do LuaEnv corrente do jogo,
    // pela superficie publica de LuaEnv/LuaTable.
    public sealed class XLuaLauncherStrings : LauncherStringTable.ILuaGlobals
    {
        /// <summary>
        /// Throws until an XLuaEnvAdapter exists, and again after the current one is disposed.
        /// </summary>
        static LuaEnv Env()
        {
            LuaEnv env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            if (env == null) throw new InvalidOperationException("LuaEnv ainda nao existe");
            return env;
        }

        public void Require(string module)
        {
            // The module name sits between double quotes in Lua source, so it must not contain a
            // quote or backslash.
            Env().DoString("require(\"" + module + "\")", "LauncherStringTable");
        }

        // Chama a funcao global no caminho dado; false se ela nao existir.
        public bool CallGlobalAction(string path)
        {
            LuaFunction action = Env().Global.GetInPath<LuaFunction>(path);
            if (action == null) return false;
            try { action.Call(); }
            finally { action.Dispose(); }
            return true;
        }

        // Lua table do stringtable: chave = id, valor = texto.
        public Dictionary<string, string> GetStringTable(string globalName)
        {
            LuaTable table = Env().Global.Get<LuaTable>(globalName);
            // Null means the global is missing.
            if (table == null) return null;
            var view = new Dictionary<string, string>();
            try
            {
                table.ForEach<object, object>((k, v) =>
                {
                    // Entries whose key or value is not a string, such as numbers or tables, are
                    // skipped.
                    string id = k as string, text = v as string;
                    if (id != null && text != null) view[id] = text;
                });
            }
            finally { table.Dispose(); }
            return view;
        }
    }
}

/*
 * Holds the process-wide resource and Lua modules, which callers assign before use, and runs
 * coroutines on Main.instance, so starting or stopping one needs that object to exist.
 */
using UnityEngine;

namespace Framework
{
    public static class MainShim
    {
        /// <summary>
        /// 资源模块
        /// </summary>
        public static AbstractResource resource;

        /// <summary>
        /// Lua模块
        /// </summary>
        public static AbstractLua lua;

        /// <summary>
        /// 开启协同
        /// </summary>
        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            return Main.instance.StartCoroutine(routine);
        }

        /// <summary>
        /// 停止协同
        /// </summary>
        public static void StopCoroutine(Coroutine routine)
        {
            Main.instance.StopCoroutine(routine);
        }
    }
}

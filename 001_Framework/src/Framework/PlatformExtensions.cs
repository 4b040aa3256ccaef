/*
 * Helpers for Unity objects. Destroy uses deferred destruction in play mode and immediate
 * destruction otherwise. The LuaProfiler sample calls do nothing.
 */
using UnityEngine;

namespace Framework
{
    public static class ObjectEx
    {
        public static void Destroy(Object obj)
        {
            if (Application.isPlaying) {
                Object.Destroy(obj);

                return;
            }
            Object.DestroyImmediate(obj);
        }

        public static bool IsNull(Object obj)
        {
            return obj == null;
        }
    }

    public static class LuaProfiler
    {
        public static void BeginSample(int nameID) { }

        public static void EndSample() { }
    }
}

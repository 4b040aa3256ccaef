using UnityEngine;

namespace Framework
{
    /// <summary>
    /// GameObject helpers, also registered for Lua (XLuaReflectionConfig).
    /// </summary>
    public static class GameObjectEx
    {
        /// <summary>
        /// Deferred Destroy in play mode, DestroyImmediate outside it (ObjectEx.Destroy).
        /// </summary>
        public static void Destroy(this GameObject gameObject)
        {
            ObjectEx.Destroy(gameObject);
        }

        /// <summary>
        /// Sets the layer of the object and of everything under it.
        /// </summary>
        public static void SetLayer(this GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            Transform transform = gameObject.transform;
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.SetLayer(layer);
        }
    }
}

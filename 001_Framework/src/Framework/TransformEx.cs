using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Transform helpers, also registered for Lua (XLuaReflectionConfig).
    /// </summary>
    public static class TransformEx
    {
        /// <summary>
        /// The first transform called name in the hierarchy, depth first, the transform itself
        /// included; null when there is none. Unlike Transform.Find, name is not a path.
        /// </summary>
        public static Transform FindByName(this Transform transform, string name)
        {
            if (transform.name == name)
                return transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform found = transform.GetChild(i).FindByName(name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}

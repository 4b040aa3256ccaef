// Stand-in for Unity's ScriptableObject (not the engine): Awake/OnEnable run on CreateInstance.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Builds the instance by reflection, then calls any Awake it finds, then any OnEnable.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            foreach (var msg in new[] { "Awake", "OnEnable" })
            {
                var m = MessageCache.FindMethodIn(type, typeof(ScriptableObject), msg);
                if (m != null) MessageCache.Call(so, m, null);
            }
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}

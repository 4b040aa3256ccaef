// Stand-in for Unity's UnityEngine.Object (not the engine): identity, Unity's null, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed;
        string m_Name;
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Object, object> s_All = new System.Runtime.CompilerServices.ConditionalWeakTable<Object, object>();

        public Object() { s_All.AddOrUpdate(this, null); }

        // Every live object, assets included (Resources.FindObjectsOfTypeAll).
        internal static List<T> AllLive<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var kv in s_All) if (kv.Key is T t && !t.m_Destroyed) l.Add(t);
            l.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return l;
        }

        public virtual string name { get => m_Name; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => Compare(this, other as Object) && (other == null || other is Object);
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";


        static bool Compare(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Compare(a, b);
        public static bool operator !=(Object a, Object b) => !Compare(a, b);
        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;

        // Called on a copy made by Instantiate for objects that are neither GameObjects nor Components.
        internal virtual void AfterClone() { }

        internal Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = Interlocked.Increment(ref s_NextId);
            c.m_Destroyed = false;
            s_All.AddOrUpdate(c, null);
            c.AfterClone();
            return c;
        }

        // Instantiate
        public static Object Instantiate(Object original) => ObjectOps.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => ObjectOps.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => ObjectOps.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => ObjectOps.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => ObjectOps.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)ObjectOps.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)ObjectOps.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)ObjectOps.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)ObjectOps.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)ObjectOps.Instantiate(original, parent, true, position, rotation);

        // Destroy
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) PlayerLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => ObjectOps.DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so assets are destroyed either
        /// way. Unity refuses to destroy an asset with an error unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => ObjectOps.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => ObjectOps.DontDestroyOnLoad(target);

        // Find
        public static T FindObjectOfType<T>() where T : Object => (T)ObjectOps.FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)ObjectOps.FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => ObjectOps.FindFirst(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => ObjectOps.FindFirst(type, includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => ObjectOps.FindAll<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => ObjectOps.FindAll<T>(includeInactive);
        public static Object[] FindObjectsOfType(Type type) => ObjectOps.FindAll(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => ObjectOps.FindAll(type, includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => (T)ObjectOps.FindFirst(typeof(T), false);
        /// <summary>
        /// The sort mode is ignored here and in the next overload. Results come in the order
        /// GameObjects were registered, each followed by its components. Unity sorts by instance ID
        /// when InstanceID is asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => ObjectOps.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => ObjectOps.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
    }
}

// Stand-in internals (not the engine): Instantiate, Destroy, DontDestroyOnLoad and FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class ObjectOps
    {
        // Destroy

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var parent = go.m_Transform.m_Parent;
                    DestroyGameObject(go);
                    parent?.m_Children.Remove(go.m_Transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.Internal_Destroy();
                    c.m_Destroyed = true;
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || go.m_Destroying) return;
            go.m_Destroying = true;
            foreach (var c in go.m_Components.ToArray()) if (!c.m_Destroyed) c.Internal_Destroy();
            foreach (var child in go.m_Transform.m_Children.ToArray()) DestroyGameObject(child.m_GameObject);
            foreach (var c in go.m_Components) c.m_Destroyed = true;
            go.m_Destroyed = true;
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go == null || go.m_IsPrefab) return;
            // For a child object this stub moves the child's whole root into the DontDestroyOnLoad
            // scene. Unity instead warns that DontDestroyOnLoad only works for root GameObjects or
            // components on root GameObjects.
            go.m_Transform.root.m_GameObject.MoveToScene(SceneManager.s_DontDestroy.handle);
        }

        // Find

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            foreach (var o in Enumerate(type, includeInactive)) return o;
            return null;
        }
        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var l = new List<T>();
            foreach (var o in Enumerate(typeof(T), includeInactive)) l.Add((T)o);
            return l.ToArray();
        }
        internal static Object[] FindAll(Type type, bool includeInactive)
        {
            var l = new List<Object>();
            foreach (var o in Enumerate(type, includeInactive)) l.Add(o);
            return l.ToArray();
        }
        static IEnumerable<Object> Enumerate(Type type, bool includeInactive)
        {
            foreach (var go in PlayerLoop.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                // Asking for Object or GameObject yields only GameObjects here and skips their
                // components, while Unity's find calls for Object also return the components.
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // Instantiate

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(srcGo, map);
            foreach (var pair in map)
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            root.name = srcGo.name + "(Clone)";

            // Put the copy into the scene, then place it.
            var st = srcGo.m_Transform;
            var rt = root.m_Transform;
            Register(root, SceneManager.s_Active.handle);
            if (position.HasValue)
            {
                rt.m_LocalScale = st.m_LocalScale;
                if (parent != null) rt.SetParent(parent, false);
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (parent != null && worldStays)
            {
                rt.m_LocalPosition = st.position; rt.m_LocalRotation = st.rotation; rt.m_LocalScale = st.lossyScale;
                rt.SetParent(parent, true);
            }
            else if (parent != null) rt.SetParent(parent, false);

            if (root.activeInHierarchy) root.ActivationChanged(true);
            return map[original];
        }

        static void Register(GameObject go, int scene)
        {
            go.m_IsPrefab = false;
            go.m_SceneHandle = scene;
            PlayerLoop.s_GameObjects.Add(go);
            foreach (var c in go.m_Transform.m_Children) Register(c.m_GameObject, scene);
        }

        // Builds the copy's GameObjects and components (kept out of the scene until placed).
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                if (c is Transform t)
                {
                    if (t.GetType() != typeof(Transform)) go.AttachComponent((Component)Activator.CreateInstance(t.GetType(), true));
                    var nt = go.m_Transform;
                    nt.m_LocalPosition = t.m_LocalPosition; nt.m_LocalRotation = t.m_LocalRotation; nt.m_LocalScale = t.m_LocalScale;
                    map[t] = nt;
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                var cc = CloneTree(child.m_GameObject, map);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        // Fields Instantiate copies: engine types copy all their own fields; project types copy
        // what Unity serializes (public or [SerializeField], not [NonSerialized], not readonly).
        // Delegates are never copied.
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Transform) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (f.IsNotSerialized && !engine) continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    l.Add(f);
                }
            }
            return s_Fields[type] = l.ToArray();
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case UnityEventBase e: return e.CloneForInstantiate();
                case Array a:
                    {
                        var na = (Array)a.Clone();
                        if (!a.GetType().GetElementType().IsValueType)
                            for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                        return na;
                    }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType(), list.Count);
                        foreach (var item in list) nl.Add(CopyValue(item, map));
                        return nl;
                    }
                // Plain class instances, dictionaries and other unhandled reference types are
                // shared between the original and the copy. Unity serializes and deserializes the
                // fields, so the copy gets its own serializable class instances. Types Unity
                // cannot serialize keep the new component's own initial value in Unity, not the
                // original's object.
                default: return v;
            }
        }
    }
}

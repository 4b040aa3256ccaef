/*
 * Gives each MonoBehaviour subclass T one shared instance. The instance getter first looks for an
 * existing T in the scene; otherwise it builds a GameObject named after T that survives scene
 * loads and adds the component to it. Awake registers the first instance and removes the component
 * from any later duplicate.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 普通单例类，继承泛型
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        protected static T m_Instance;

        public static T instance
        {
            get
            {
                CheckInstance();
                return m_Instance;
            }
        }

        public static bool hasInstance
        {
            get
            {
                return m_Instance != null;
            }
        }

        public static void CheckInstance()
        {
            if (m_Instance == null)
            {
                m_Instance = FindFirstObjectByType<T>();
                if (m_Instance == null)
                {
                    GameObject singletonObj = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(singletonObj);
                    // AddComponent runs Awake immediately, and Awake already sets m_Instance
                    // before the assignment here.
                    m_Instance = singletonObj.AddComponent<T>();
                }
            }
        }

        protected virtual void Awake()
        {
            if (m_Instance)
            {
                if (m_Instance != this)
                {
                    Debug.LogErrorFormat("Instance of {0} already exist, this destroyed!", name);
                    // Destroy(this) removes only the duplicate component, not its GameObject.
                    Destroy(this);
                }
                return;
            }
            m_Instance = (T)this;
            // Only root objects are marked to survive scene loads, since Unity applies
            // DontDestroyOnLoad to root GameObjects.
            if (transform.parent == null)
            {
                DontDestroyOnLoad(this);
            }
        }
    }
}

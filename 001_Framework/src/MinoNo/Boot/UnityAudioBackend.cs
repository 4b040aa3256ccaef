/*
 * Bridges the engine-neutral audio ports to Unity. UnityAudioSource wraps one AudioSource and
 * forwards each property and call to it. UnityAudioBackend creates group GameObjects, adds or
 * finds AudioSources and wraps them, and starts clip loads and instantiations through
 * ResourceManager. Values cross the port boundary typed as object, so the methods that cast
 * require GameObjects; any other type throws InvalidCastException.
 */
using UnityEngine;
using Framework;
using Object = UnityEngine.Object;

namespace MinoNo.Boot
{
    /// <summary>Implementacao concreta do port IAudioSource sobre UnityEngine.AudioSource.</summary>
    public sealed class UnityAudioSource : MinoNo.Engine.IAudioSource
    {
        private readonly AudioSource m_Source;

        public UnityAudioSource(AudioSource s) { m_Source = s; }

        /// <summary>
        /// Uses Unity's overloaded comparison, so a destroyed AudioSource reports false. The other
        /// members do not check this.
        /// </summary>
        public bool alive => m_Source != null;
        public bool loop { get => m_Source.loop; set => m_Source.loop = value; }
        public float volume { get => m_Source.volume; set => m_Source.volume = value; }
        public float spatialBlend { get => m_Source.spatialBlend; set => m_Source.spatialBlend = value; }
        /// <summary>
        /// Assigning a value that is not an AudioClip stores null, which clears the clip.
        /// </summary>
        public object clip { get => m_Source.clip; set => m_Source.clip = value as AudioClip; }
        public bool isPlaying => m_Source.isPlaying;
        public object gameObject => m_Source.gameObject;

        public void Play() => m_Source.Play();
        public void Pause() => m_Source.Pause();
        public void UnPause() => m_Source.UnPause();
        public void Stop() => m_Source.Stop();
    }

    /// <summary>Implementacao concreta do port IAudioBackend: cria GameObject/AudioSource
    /// nativos do Unity e carrega clips e instancias pelo ResourceManager.</summary>
    public sealed class UnityAudioBackend : MinoNo.Engine.IAudioBackend
    {
        public bool IsAlive(object o)
        {
            var obj = o as Object;
            // Casting to object skips Unity's overloaded comparison and tests only for a real
            // reference. The bool operator then also rejects destroyed Unity objects. Values that
            // are not Unity objects count as alive whenever they are non-null.
            return (object)obj != null ? (bool)obj : o != null;
        }

        public object CreateGroupObject(string name, object parentTransform)
        {
            var go = new GameObject(name);
            // A GameObject parent (a SoundGroup's own object) stands for its transform; null or
            // anything else leaves the object at the scene root.
            var parentGo = parentTransform as GameObject;
            go.transform.SetParent(parentGo != null ? parentGo.transform : parentTransform as Transform, false);
            return go;
        }

        public MinoNo.Engine.IAudioSource AddAudioSource(object gameObject)
        {
            // Direct cast: an argument that is not a GameObject throws instead of yielding null.
            AudioSource s = ((GameObject)gameObject).AddComponent<AudioSource>();
            return new UnityAudioSource(s);
        }

        public MinoNo.Engine.IAudioSource GetAudioSource(object gameObject)
        {
            AudioSource s = ((GameObject)gameObject).GetComponent<AudioSource>();
            // Builds a fresh wrapper on every call and returns null when the object has no
            // AudioSource.
            return s != null ? new UnityAudioSource(s) : null;
        }

        public BaseRequest LoadClipAsync(string path) =>
            ResourceManager.LoadAssetAsync(path, typeof(AudioClip), -1f);

        public BaseRequest InstantiateAsync(string path, object targetGameObject) =>
            ResourceManager.InstantiateAsync(path, ((GameObject)targetGameObject).transform, false, -1f);

        public object GetInstance(BaseRequest instantiateRequest)
        {
            var ir = instantiateRequest as InstantiateRequest;
            // Returns null for any request that is not an InstantiateRequest or that has no
            // gameObject.
            return (ir != null && ir.gameObject != null) ? ir.gameObject : null;
        }

        public void SetParent(object childGameObject, object parentGameObject) =>
            ((GameObject)childGameObject).transform.SetParent(((GameObject)parentGameObject).transform, false);

        /// <summary>
        /// Returns null for anything that is not an AudioClip, including a null load result.
        /// </summary>
        public object AsAudioClip(object res) => res as AudioClip;
    }
}

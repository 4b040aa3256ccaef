/*
 * Each sound is an AudioObject that its SoundGroup keeps in a list until it ends. Play creates a
 * new object under the target, or under the group's own root, adds an audio source and loads the
 * clip asynchronously. PlaySource instantiates a prefab asynchronously and later uses that
 * prefab's own audio source. Update, called once per frame, advances each sound's elapsed time. It
 * starts a sound once its request is done and its delay has passed, keeps the fade-in volume
 * current, and releases sounds that stopped, failed or finished.
 */
using System.Collections.Generic;
using MinoNo.Engine;

namespace Framework
{
    /// <summary>
    /// Um som tocando (ou esperando o clip, o atraso ou a instancia): volume proprio vezes o do
    /// grupo, com fade-in.
    /// </summary>
    public class AudioObject
    {
        internal IAudioSource source;
        internal BaseRequest request;
        internal object gameObject;
        internal bool fromSource;
        /// <summary>
        /// The sound's own volume. For a PlaySource sound it is replaced in Begin by the volume the
        /// prefab's source was set to.
        /// </summary>
        internal float volumn;
        internal float fadeIn;
        internal float delay;
        /// <summary>
        /// Counts from the moment of Play, delay included; the fade-in is measured from elapsed
        /// minus delay.
        /// </summary>
        internal float elapsed;
        internal bool started;
        internal bool stopped;

        public bool isPlaying
        {
            get { return source != null && source.alive && source.isPlaying; }
        }

        public void Stop()
        {
            stopped = true;
            if (source != null && source.alive) source.Stop();
        }
    }

    /// <summary>Grupo de sons (musica, efeitos...): um objeto de audio por som, volume do grupo.</summary>
    public class SoundGroup
    {
        public readonly int id;
        public readonly string name;
        readonly List<AudioObject> m_Playing = new List<AudioObject>();
        object m_Root;
        float m_Volumn = 1f;

        public SoundGroup(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public float volumn
        {
            get { return m_Volumn; }
            set
            {
                m_Volumn = value;
                foreach (var o in m_Playing)
                    if (o.started && o.source != null && o.source.alive) o.source.volume = Volume(o);
            }
        }

        static IAudioBackend Backend { get { return EngineServices.audio; } }

        object Parent(object target)
        {
            if (target != null) return target;
            // The shared root is created lazily under AudioManager's transform, and created again
            // if the backend reports the old one dead.
            if (m_Root == null || !Backend.IsAlive(m_Root))
                m_Root = Backend.CreateGroupObject(name, AudioManager.instance.GetTransform());
            return m_Root;
        }

        /// <summary>Toca o clip do caminho (carregado pelo ResourceManager) num AudioSource novo.</summary>
        public AudioObject Play(string clip, bool loop, float volumn, object target, float fadeIn, float delay)
        {
            var go = Backend.CreateGroupObject(clip, Parent(target));
            var o = new AudioObject { gameObject = go, volumn = volumn, fadeIn = fadeIn, delay = delay };
            o.source = Backend.AddAudioSource(go);
            o.source.loop = loop;
            o.request = Backend.LoadClipAsync(clip);
            m_Playing.Add(o);
            return o;
        }

        /// <summary>Toca o AudioSource de um prefab instanciado sob o alvo.</summary>
        public AudioObject PlaySource(string src, object target, float fadeIn, float delay)
        {
            var go = Parent(target);
            var o = new AudioObject { fromSource = true, volumn = 1f, fadeIn = fadeIn, delay = delay };
            o.request = Backend.InstantiateAsync(src, target != null ? target : go);
            m_Playing.Add(o);
            return o;
        }

        public void StopAll()
        {
            // Each sound is stopped, its request disposed and its object destroyed before the list
            // is emptied.
            foreach (var o in m_Playing) Release(o);
            m_Playing.Clear();
        }

        float Volume(AudioObject o)
        {
            // Example: fadeIn 2, delay 0.5, elapsed 1.5 gives fade min(1, 1.0/2) = 0.5. With
            // volumn 0.8 and group volume 0.5 the result is 0.8 × 0.5 × 0.5 = 0.2. Before the
            // delay has passed the fade is negative, and Max clamps it to 0.
            float fade = o.fadeIn > 0f ? System.Math.Min(1f, (o.elapsed - o.delay) / o.fadeIn) : 1f;
            return o.volumn * m_Volumn * System.Math.Max(0f, fade);
        }

        /// <summary>Por frame: espera o clip e o atraso, aplica o fade-in e solta o que terminou.</summary>
        public void Update()
        {
            // Runs backwards so that RemoveAt does not skip the element after a removed one.
            for (int i = m_Playing.Count - 1; i >= 0; i--)
            {
                var o = m_Playing[i];
                o.elapsed += EngineServices.deltaTime;
                // A sound starts at most once. A failed load marks it stopped, and the check below
                // releases it in the same pass.
                if (!o.stopped && !o.started && o.request.isDone && o.elapsed >= o.delay)
                {
                    if (o.request.isError) o.stopped = true;
                    else Begin(o);
                }
                else if (o.started && o.source != null && o.source.alive)
                    o.source.volume = Volume(o);
                // A started sound that no longer plays, because a clip that does not loop ended or
                // its source died, is released here.
                if (o.stopped || (o.started && !o.isPlaying))
                {
                    Release(o);
                    m_Playing.RemoveAt(i);
                }
            }
        }

        void Begin(AudioObject o)
        {
            if (o.fromSource)
            {
                o.gameObject = Backend.GetInstance(o.request);
                o.source = o.gameObject != null ? Backend.GetAudioSource(o.gameObject) : null;
                // With no instance or no audio source on it, the sound is dropped and released in
                // this same Update.
                if (o.source == null) { o.stopped = true; return; }
                // Keeps the prefab's configured volume so that the group volume and the fade scale
                // it rather than replace it.
                o.volumn = o.source.volume;
            }
            else o.source.clip = Backend.AsAudioClip(o.request.res);
            o.started = true;
            o.source.volume = Volume(o);
            o.source.Play();
        }

        void Release(AudioObject o)
        {
            o.Stop();
            if (o.request != null) { o.request.Dispose(); o.request = null; }
            // Only a real GameObject is destroyed; the group root and the target are never stored
            // here, so they survive.
            if (o.gameObject is UnityEngine.GameObject go) UnityEngine.Object.Destroy(go);
        }
    }
}

// Stand-in for Unity's audio classes (not the engine): data holders, nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing, m_Paused;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        /// <summary>
        /// Stays true past a non-looping clip's end, where Unity turns it false.
        /// </summary>
        public bool isPlaying => m_Playing && !m_Paused && clip != null;

        public void Play() { m_Playing = true; m_Paused = false; }
        public void Pause() => m_Paused = true;
        public void UnPause() => m_Paused = false;
        public void Stop() { m_Playing = false; m_Paused = false; }
    }
}

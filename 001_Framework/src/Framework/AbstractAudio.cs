/*
 * Routes audio calls through AudioManager, a lazily created singleton whose methods each forward
 * to an AbstractAudio backend. The backend is looked up again on every call. The static mainAudio
 * field is used first, then Main.instance.audio, and the call throws if neither is set.
 * AbstractAudio gives empty lifecycle hooks and audio operations that return null or 0, so a
 * backend overrides only what it supports.
 */
namespace Framework
{
    /// <summary>
    /// Base for audio backends; the lifecycle methods match the IMonoBehaviour hooks and do nothing
    /// unless overridden.
    /// </summary>
    public abstract class AbstractAudio : IMonoBehaviour
    {
        public virtual void Awake()
        {

        }

        public virtual void Start()
        {

        }

        public virtual void Update()
        {
        }

        public virtual void LateUpdate()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        /// <summary>
        /// Internal, so only code in the same assembly can call it; empty by default.
        /// </summary>
        internal virtual void Init()
        {
        }

        public virtual object GetTransform() { return null; }

        public virtual SoundGroup CreateGroup(int id, string name) { return null; }

        public virtual SoundGroup GetGroup(int groupID) { return null; }

        /// <summary>
        /// The default returns null, so a backend that does not override this hands callers no
        /// AudioObject.
        /// </summary>
        public virtual AudioObject Play(int groupID, string audioClip, bool loop = false, float volumn = 1, object target = null, float fadeIn = 0f, float delay = 0f) { return null; }

        public virtual AudioObject PlayClip(int groupID, object audioClip, bool loop = false, float volumn = 1, object target = null, float fadeIn = 0f, float delay = 0f) { return null; }

        public virtual AudioObject PlaySource(int groupID, string audioSource, object target = null, float fadeIn = 0f, float delay = 0f) { return null; }

        public virtual void StopAll(int groupID) { }

        /// <summary>
        /// The default reports 0 for every group.
        /// </summary>
        public virtual float GetVolume(int groupID) { return 0; }

        public virtual void SetVolume(int groupID, float volume) { }

        public virtual void AttachAudioListener(object target, UnityEngine.Vector3 pos) { }
    }

    public class AudioManager
    {
        protected static AudioManager m_Instance;
        /// <summary>
        /// Created on first access and then reused; creating it does not bind any backend.
        /// </summary>
        public static AudioManager instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new AudioManager();
                }
                return m_Instance;
            }
        }
        /// <summary>
        /// Assign this to pick a backend explicitly; it takes priority over Main.instance.audio.
        /// </summary>
        public static AbstractAudio mainAudio;
        /// <summary>
        /// Resolved on every access, so assigning mainAudio later redirects all following calls.
        /// Example: with mainAudio null and Main.instance null, any AudioManager method throws
        /// NullReferenceException.
        /// </summary>
        static AbstractAudio audio
        {
            get
            {
                var audio = mainAudio;
                if (audio == null && Main.instance != null)
                {
                    audio = Main.instance.audio;
                }
                if (audio == null)
                {
                    throw new System.NullReferenceException("Main.instance.audio nulo ou nao e AbstractAudio");
                }
                return audio;
            }
        }

        public object GetTransform() => audio.GetTransform();
        public SoundGroup CreateGroup(int id, string name) => audio.CreateGroup(id, name);

        public SoundGroup GetGroup(int groupID) => audio.GetGroup(groupID);

        public AudioObject Play(int groupID, string audioClip, bool loop = false, float volumn = 1, object target = null, float fadeIn = 0f, float delay = 0f) => audio.Play(groupID, audioClip, loop, volumn, target, fadeIn, delay);

        public AudioObject PlayClip(int groupID, object audioClip, bool loop = false, float volumn = 1, object target = null, float fadeIn = 0f, float delay = 0)
            => audio.PlayClip(groupID, audioClip, loop, volumn, target, fadeIn, delay);

        public AudioObject PlaySource(int groupID, string audioSource, object target = null, float fadeIn = 0f, float delay = 0f) => audio.PlaySource(groupID, audioSource, target, fadeIn, delay);

        public void StopAll(int groupID) { audio.StopAll(groupID); }

        public float GetVolume(int groupID) => audio.GetVolume(groupID);

        public void SetVolume(int groupID, float volume) => audio.SetVolume(groupID, volume);

        public void AttachAudioListener(object target, UnityEngine.Vector3 pos) => audio.AttachAudioListener(target, pos);
    }
}

/*
 * Concrete audio manager. Init builds a persistent "Audio" root and a listener object. Every group
 * operation looks up a SoundGroup by id in a list and forwards the call to it. Operations on an
 * unknown id do nothing, return null, or report zero volume. Group updates run only when
 * LateUpdate is called, once per group per call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Framework;

namespace MinoNo.Boot
{
    /// <summary>Subclasse concreta de AbstractAudio: raiz "Audio" persistente, um
    /// AudioListener reposicionavel e os grupos de som por id.</summary>
    public sealed class BootAudioAsset : AbstractAudio
    {
        private Transform m_Root;
        private Transform m_AudioListener;
        private readonly List<SoundGroup> m_Groups = new List<SoundGroup>();

        internal override void Init()
        {
            // Makes Init idempotent: a second call keeps the existing root and listener instead of
            // creating duplicates.
            if (m_Root != null) return;
            var root = new GameObject("Audio");
            UnityEngine.Object.DontDestroyOnLoad(root);
            m_Root = root.transform;
            InitAudioListener();
        }

        private void InitAudioListener()
        {
            var go = new GameObject("AudioListener");
            go.AddComponent<AudioListener>();
            m_AudioListener = go.transform;
            // Starts the new listener under the root at the origin. When called from
            // AttachAudioListener, the outer call then re-parents it to the requested target.
            AttachAudioListener(null, Vector3.zero);
        }

        public override void AttachAudioListener(object target, Vector3 pos)
        {
            // Recreates the listener if it was destroyed, for example together with a former
            // target parent. Before Init has run there is no root, so the call is ignored.
            if (m_AudioListener == null)
            {
                if (m_Root == null) return;
                InitAudioListener();
            }
            Transform t = target as Transform;
            // A target that is not a Transform, including null, falls back to the root. With
            // worldPositionStays false, pos becomes an offset in the new parent's local space.
            m_AudioListener.SetParent(t != null ? t : m_Root, false);
            m_AudioListener.localPosition = pos;
        }

        public override object GetTransform() => m_Root;

        public override SoundGroup CreateGroup(int id, string name)
        {
            var g = new SoundGroup(id, name);
            m_Groups.Add(g);
            return g;
        }

        /// <summary>
        /// Linear search that returns the first group with a matching id. CreateGroup does not
        /// reject duplicate ids, so a later group with the same id is never found here.
        /// </summary>
        public override SoundGroup GetGroup(int groupID) =>
            m_Groups.Find(g => g.id == groupID);

        public override AudioObject Play(int groupID, string clip, bool loop = false, float volumn = 1, object target = null, float fadeIn = 0, float delay = 0)
        {
            var g = GetGroup(groupID);
            return g != null ? g.Play(clip, loop, volumn, target, fadeIn, delay) : null;
        }

        public override AudioObject PlaySource(int groupID, string src, object target = null, float fadeIn = 0, float delay = 0)
        {
            var g = GetGroup(groupID);
            return g != null ? g.PlaySource(src, target, fadeIn, delay) : null;
        }

        public override void StopAll(int groupID)
        {
            var g = GetGroup(groupID);
            if (g != null) g.StopAll();
        }

        public override float GetVolume(int groupID)
        {
            var g = GetGroup(groupID);
            // An unknown group id reports a volume of 0.
            return g != null ? g.volumn : 0f;
        }

        public override void SetVolume(int groupID, float v)
        {
            var g = GetGroup(groupID);
            if (g != null) g.volumn = v;
        }

        public override void LateUpdate()
        {
            for (int i = 0; i < m_Groups.Count; i++) m_Groups[i].Update();
        }
    }
}

// Stand-in for Unity's animation classes (not the engine): AnimationCurve evaluates for real (Hermite);
// Animation, Animator, clips and states are data holders that keep what is set. Nothing is played.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    [Serializable]
    public struct Keyframe
    {
        float m_Time, m_Value, m_InTangent, m_OutTangent;
        public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; }
        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = Sorted(keys ?? new Keyframe[0]); }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = Sorted(value ?? new Keyframe[0]); }
        public int length => m_Keys.Length;

        static Keyframe[] Sorted(Keyframe[] k)
        {
            var c = (Keyframe[])k.Clone();
            Array.Sort(c, (a, b) => a.time.CompareTo(b.time));
            return c;
        }


        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }

        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time, span = end - start;
            if (time < start) time = Wrap(time, start, span, preWrapMode);
            else if (time > end) time = Wrap(time, start, span, postWrapMode);
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time >= m_Keys[i + 1].time) i++;
            var k0 = m_Keys[i]; var k1 = m_Keys[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
        }

        static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, span);
                default: return time;
            }
        }

    }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public Object objectReferenceParameter { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        AnimationEvent[] m_Events = new AnimationEvent[0];
        public float length { get; set; } = 1f;
        public AnimationEvent[] events { get => (AnimationEvent[])m_Events.Clone(); set => m_Events = value == null ? new AnimationEvent[0] : Copy(value); }
        // Events are stored by value, as the engine does: a later change to the passed object does not reach the clip.
        public void AddEvent(AnimationEvent evt) { var l = new List<AnimationEvent>(m_Events) { Copy(evt) }; m_Events = l.ToArray(); }
        static AnimationEvent[] Copy(AnimationEvent[] a) => Array.ConvertAll(a, Copy);
        static AnimationEvent Copy(AnimationEvent e) => new AnimationEvent
        {
            time = e.time, functionName = e.functionName, objectReferenceParameter = e.objectReferenceParameter
        };
    }

    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length => clip != null ? clip.length : 0f;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool isPlaying => m_States.Exists(s => s.enabled);

        public AnimationState this[string name] => m_States.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => ((IEnumerable)m_States).GetEnumerator();
        public void AddClip(AnimationClip clip, string newName)
        {
            m_States.RemoveAll(s => s.name == newName);
            m_States.Add(new AnimationState(clip, newName));
        }

        public bool Play() => clip != null && Play(clip.name);
        public bool Play(string animation)
        {
            var st = this[animation];
            if (st == null) return false;
            foreach (var s in m_States) s.enabled = false;
            st.enabled = true; st.time = 0f;
            return true;
        }
        /// <summary>
        /// The fadeLength argument is ignored and the named state takes over at once, as Play does,
        /// whereas Unity blends from the current animation to the new one over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void Stop() { foreach (var s in m_States) { s.enabled = false; s.time = 0f; } }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        internal int m_Hash;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash;
        /// <summary>
        /// This is always 0 in this stub, whereas Unity reports how far the current state has
        /// played, with whole loops counted in the integer part.
        /// </summary>
        public float normalizedTime => 0f;
    }

    public class Animator : Behaviour
    {
        readonly HashSet<int> m_Triggers = new HashSet<int>();
        int m_State;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void SetTrigger(string name) => m_Triggers.Add(StringToHash(name));
        /// <summary>
        /// This answers whether SetTrigger was ever called with that name, and nothing clears the
        /// set, whereas Unity reads a bool parameter of the controller and resets a trigger once a
        /// transition uses it.
        /// </summary>
        public bool GetBool(string name) => m_Triggers.Contains(StringToHash(name));
        public void Play(string stateName) => m_State = StringToHash(stateName);
        /// <summary>
        /// The layerIndex argument is ignored, and the state comes only from the last Play call,
        /// whereas Unity reports the state of the given layer of the running controller.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Hash = m_State };
        public void Rebind() { }
    }
}

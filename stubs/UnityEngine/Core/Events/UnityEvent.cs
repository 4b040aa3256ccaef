// Stand-in for Unity's UnityEvent family (not the engine): runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();
        List<Delegate> m_Prepared;

        public void RemoveAllListeners() { m_Calls.Clear(); m_Prepared = null; }
        /// <summary>
        /// Always 0 in this stub, which keeps only runtime listeners, whereas Unity counts the
        /// persistent listeners set up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;

        // Snapshot of the listeners an Invoke goes through.
        internal List<Delegate> PrepareInvoke()
        {
            if (m_Prepared == null) m_Prepared = new List<Delegate>(m_Calls);
            return m_Prepared;
        }

        internal void Add(Delegate d) { m_Calls.Add(d); m_Prepared = null; }
        internal void Remove(Delegate d) { m_Calls.Remove(d); m_Prepared = null; }

        // Instantiate's copy: runtime listeners are not serialized, so the copy starts without them.
        internal UnityEventBase CloneForInstantiate() => (UnityEventBase)Activator.CreateInstance(GetType(), true);

        internal void Call(Action<Delegate> invoke)
        {
            foreach (var d in PrepareInvoke())
            {
                try { invoke(d); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Call(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Call(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }
}

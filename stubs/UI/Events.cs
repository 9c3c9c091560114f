// Stand-in for Unity's UnityEngine.Events (not the real UnityEngine): the UnityAction delegates and
// UnityEvent with runtime listeners only (no persistent, inspector-set calls).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        private readonly List<Delegate> m_calls = new List<Delegate>();

        protected void Add(Delegate call) { if (call != null) m_calls.Add(call); }

        // A snapshot, so a listener may add listeners while the event runs.
        protected Delegate[] Calls => m_calls.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() { foreach (UnityAction c in Calls) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls) c(arg0); }
    }
}

// Stand-in for Unity's engine: UnityEvent and UnityAction, listeners called in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only listeners added in code are kept, unlike Unity, which also calls persistent
        /// listeners set up in the Inspector.
        /// </summary>
        internal List<Delegate> calls = new List<Delegate>();
        protected void Add(Delegate d) { if (d != null) calls.Add(d); }
        protected void Remove(Delegate d) { int i = calls.LastIndexOf(d); if (i >= 0) calls.RemoveAt(i); }
        public void RemoveAllListeners() => calls.Clear();
        protected void Raise(params object[] args)
        {
            foreach (var d in calls.ToArray())
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
    [Serializable] public class UnityEvent : UnityEventBase { public void AddListener(UnityAction call) => Add(call); public void RemoveListener(UnityAction call) => Remove(call); public void Invoke() => Raise(); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase { public void AddListener(UnityAction<T0> call) => Add(call); public void RemoveListener(UnityAction<T0> call) => Remove(call); public void Invoke(T0 a) => Raise(a); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase { public void AddListener(UnityAction<T0, T1> call) => Add(call); public void RemoveListener(UnityAction<T0, T1> call) => Remove(call); public void Invoke(T0 a, T1 b) => Raise(a, b); }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventBase { public void AddListener(UnityAction<T0, T1, T2> call) => Add(call); public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call); public void Invoke(T0 a, T1 b, T2 c) => Raise(a, b, c); }
}

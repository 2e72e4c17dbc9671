// Stand-in for Unity's engine: coroutines, yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string methodName;
        internal bool done;
        internal Coroutines.Kind kind;
        internal double until;
        internal int frame;
        internal object waitOn;
        internal Coroutine child;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double end = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // Realtime here is the simulated unscaled clock, which grows by 1/60 second per
                // frame, so this waits a number of frames rather than wall-clock time as in Unity.
                if (end < 0) end = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < end) return true;
                end = -1; return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> onDone;
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else onDone += value; }
            remove { onDone -= value; }
        }
        internal void Complete()
        {
            if (isDone) return;
            isDone = true; progress = 1f;
            var d = onDone; onDone = null;
            try { d?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    static class Coroutines
    {
        internal enum Kind { Frame, Seconds, Fixed, EndOfFrame, Child, Async }
        static readonly List<Coroutine> active = new List<Coroutine>();

        internal static void Clear() => active.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            owner.routines.Add(co);
            active.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                bool more;
                try { more = co.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.owner); Finish(co); return; }
                if (!more) { Finish(co); return; }
                if (co.done) return;
                var y = co.routine.Current;
                co.frame = Time.frameCount + 1;
                switch (y)
                {
                    case WaitForSeconds w: co.kind = Kind.Seconds; co.until = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: co.kind = Kind.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.kind = Kind.Fixed; return;
                    case Coroutine c: if (c.done) continue; co.kind = Kind.Child; c.waiters.Add(co); return;
                    case AsyncOperation op: if (op.isDone) continue; co.kind = Kind.Async; co.waitOn = op; return;
                    case IEnumerator e:
                        var child = new Coroutine { owner = co.owner, routine = e };
                        co.owner.routines.Add(child); active.Add(child);
                        co.child = child; co.kind = Kind.Child; child.waiters.Add(co);
                        Step(child);
                        if (!child.done || co.done) return;
                        continue;
                    default: co.kind = Kind.Frame; if (Time.inFixed) co.frame = Time.frameCount; return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            if (co.done) return;
            Remove(co);
            var w = co.waiters.ToList(); co.waiters.Clear();
            foreach (var x in w) if (!x.done) { x.child = null; Step(x); }
        }
        static void Remove(Coroutine co)
        {
            co.done = true;
            active.Remove(co);
            co.owner.routines.Remove(co);
        }
        internal static void Stop(Coroutine co)
        {
            if (co.done) return;
            Remove(co);
            if (co.child != null) Stop(co.child);
        }

        internal static void Phase(Kind kind)
        {
            foreach (var co in active.ToArray())
            {
                if (co.done) continue;
                bool go = false;
                switch (co.kind)
                {
                    case Kind.Frame: go = kind == Kind.Frame && Time.frameCount >= co.frame; break;
                    case Kind.Seconds: go = kind == Kind.Frame && Time.frameCount >= co.frame && Time.timeAsDouble >= co.until - 1e-5; break;
                    case Kind.Async: go = kind == Kind.Frame && ((AsyncOperation)co.waitOn).isDone; break;
                    case Kind.Fixed: case Kind.EndOfFrame: go = kind == co.kind; break;
                }
                if (go) Step(co);
            }
        }
    }
}

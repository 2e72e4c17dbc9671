// Stand-in for the RSG promise library bundled with RestClient: promises resolved or rejected once, callbacks chained.
using System;
using System.Collections.Generic;

namespace RSG
{
    public interface IRejectable { void Reject(Exception ex); }
    public interface IPromise { IPromise Catch(Action<Exception> onRejected); }
    public interface IPromise<PromisedT> { IPromise Then(Action<PromisedT> onResolved); }

    public abstract class PromiseBase : IRejectable
    {
        protected int state;
        protected Exception error;
        readonly List<Action> waiting = new List<Action>();

        protected void Settle(int s)
        {
            // A second settle is silently ignored in this stub, whereas RSG's Resolve and Reject
            // throw when the promise is no longer pending.
            if (state != 0) return;
            state = s;
            foreach (var a in waiting) a();
            waiting.Clear();
        }

        protected void OnSettled(Action a) { if (state == 0) waiting.Add(a); else a(); }
        public void Reject(Exception ex) { error = ex; Settle(2); }
    }

    public class Promise : PromiseBase, IPromise
    {
        public void Resolve() => Settle(1);

        public IPromise Catch(Action<Exception> onRejected)
        {
            var p = new Promise();
            OnSettled(() =>
            {
                if (state == 1) { p.Resolve(); return; }
                try { onRejected(error); p.Resolve(); } catch (Exception e) { p.Reject(e); }
            });
            return p;
        }
    }

    public class Promise<PromisedT> : PromiseBase, IPromise<PromisedT>
    {
        PromisedT value;
        public void Resolve(PromisedT v) { if (state == 0) value = v; Settle(1); }

        public IPromise Then(Action<PromisedT> onResolved)
        {
            var p = new Promise();
            OnSettled(() =>
            {
                if (state == 2) { p.Reject(error); return; }
                try { onResolved(value); p.Resolve(); } catch (Exception e) { p.Reject(e); }
            });
            return p;
        }
    }
}

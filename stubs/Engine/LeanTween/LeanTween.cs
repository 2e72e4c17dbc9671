// Stand-in for LeanTween: tweens advanced each frame along their ease by a hidden runner, ending on their end value.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Only nine of LeanTween's ease types exist here. The library's enum also has cubic, quart,
/// elastic, bounce and other curves.
/// </summary>
public enum LeanTweenType { linear, easeInQuad, easeOutQuad, easeInOutQuad, easeOutCubic, easeInOutSine, easeInBack, easeOutBack, easeShake }

public class LTDescr
{
    public int id { get; internal set; }
    internal GameObject target;
    internal bool hasTarget, done, rotZ;
    internal float time, delay, passed;
    internal Vector3 from, to;
    internal Func<Vector3> get;
    internal Action<Vector3> set;
    bool fromSet, started, ignoreTimeScale, pingPong;
    int loopCount;
    LeanTweenType ease = LeanTweenType.linear;
    Action onComplete;
    Action<float> onUpdate;

    public LTDescr setEase(LeanTweenType easeType) { ease = easeType; return this; }
    public LTDescr setEaseOutQuad() => setEase(LeanTweenType.easeOutQuad);
    public LTDescr setEaseInOutQuad() => setEase(LeanTweenType.easeInOutQuad);
    public LTDescr setEaseInOutSine() => setEase(LeanTweenType.easeInOutSine);
    public LTDescr setEaseOutBack() => setEase(LeanTweenType.easeOutBack);
    public LTDescr setEaseShake() => setEase(LeanTweenType.easeShake);
    public LTDescr setIgnoreTimeScale(bool useUnScaledTime) { ignoreTimeScale = useUnScaledTime; return this; }
    public LTDescr setDelay(float delay) { this.delay = delay; return this; }
    public LTDescr setOnComplete(Action onComplete) { this.onComplete = onComplete; return this; }
    public LTDescr setOnUpdate(Action<float> onUpdate) { this.onUpdate = onUpdate; return this; }
    public LTDescr setLoopPingPong() { pingPong = true; if (loopCount == 0) loopCount = -1; return this; }
    public LTDescr setLoopClamp() { pingPong = false; if (loopCount == 0) loopCount = -1; return this; }
    public LTDescr setRepeat(int repeat) { loopCount = repeat; return this; }
    public LTDescr setFrom(float from) => setFrom(new Vector3(from, 0f, 0f));
    public LTDescr setFrom(Vector3 from) { this.from = from; fromSet = true; return this; }

    internal void Step()
    {
        if (hasTarget && target == null) { done = true; return; }
        float dt = ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
        if (delay > 0f) { delay -= dt; if (delay > 0f) return; dt = -delay; delay = 0f; }
        if (!started)
        {
            started = true;
            if (!fromSet && get != null)
            {
                from = get();
                if (rotZ) to.x = from.x + Mathf.DeltaAngle(from.x, to.x);
            }
        }
        passed += dt;
        float r = time > 0f ? Mathf.Min(passed / time, 1f) : 1f;
        Vector3 v = from + (to - from) * Ease(ease, r);
        set?.Invoke(v);
        onUpdate?.Invoke(v.x);
        if (r < 1f) return;
        if (loopCount < 0 || loopCount > 1)
        {
            if (loopCount > 0) loopCount--;
            passed = 0f;
            if (pingPong) { var f = from; from = to; to = f; }
            return;
        }
        done = true;
        onComplete?.Invoke();
    }

    static float Ease(LeanTweenType e, float t)
    {
        const float s = 1.70158f;
        switch (e)
        {
            case LeanTweenType.easeInQuad: return t * t;
            case LeanTweenType.easeOutQuad: return t * (2f - t);
            case LeanTweenType.easeInOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
            case LeanTweenType.easeOutCubic: { float u = t - 1f; return u * u * u + 1f; }
            case LeanTweenType.easeInOutSine: return -0.5f * (Mathf.Cos(Mathf.PI * t) - 1f);
            case LeanTweenType.easeInBack: return t * t * ((s + 1f) * t - s);
            case LeanTweenType.easeOutBack: { float u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
            case LeanTweenType.easeShake: return Mathf.Sin(2f * Mathf.PI * t);
            default: return t;
        }
    }
}

public static class LeanTween
{
    class Runner : MonoBehaviour { void Update() => LeanTween.Update(); }
    static Runner runner;
    static int nextId;
    /// <summary>
    /// Tweens are kept in an unbounded list here. The library instead keeps a fixed-size pool,
    /// sized by LeanTween.init, and reports an error when that pool is full.
    /// </summary>
    static readonly List<LTDescr> tweens = new List<LTDescr>();

    static LeanTween() { EngineRuntime.OnReset += () => tweens.Clear(); }

    static void Update()
    {
        foreach (var t in tweens.ToArray()) if (!t.done) t.Step();
        tweens.RemoveAll(t => t.done);
    }

    static LTDescr Add(GameObject target, float time, Vector3 to, Func<Vector3> get, Action<Vector3> set)
    {
        if (runner == null)
        {
            var go = new GameObject("~LeanTween");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
        var d = new LTDescr { id = ++nextId, target = target, hasTarget = target != null, time = time, to = to, get = get, set = set };
        tweens.Add(d);
        return d;
    }

    static LTDescr Add(GameObject target, float time, float to, Func<float> get, Action<float> set) =>
        Add(target, time, new Vector3(to, 0f, 0f), () => new Vector3(get(), 0f, 0f), v => set(v.x));

    public static LTDescr scale(GameObject gameObject, Vector3 to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.localScale, v => gameObject.transform.localScale = v);
    public static LTDescr scale(RectTransform rectTrans, Vector3 to, float time) => scale(rectTrans.gameObject, to, time);
    public static LTDescr scaleX(GameObject gameObject, float to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.localScale.x, x => { var s = gameObject.transform.localScale; s.x = x; gameObject.transform.localScale = s; });
    public static LTDescr scaleY(GameObject gameObject, float to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.localScale.y, y => { var s = gameObject.transform.localScale; s.y = y; gameObject.transform.localScale = s; });

    public static LTDescr move(GameObject gameObject, Vector3 to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.position, v => gameObject.transform.position = v);
    public static LTDescr move(RectTransform rectTrans, Vector3 to, float time) =>
        Add(rectTrans.gameObject, time, to, () => rectTrans.anchoredPosition3D, v => rectTrans.anchoredPosition3D = v);
    public static LTDescr moveLocalX(GameObject gameObject, float to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.localPosition.x, x => { var p = gameObject.transform.localPosition; p.x = x; gameObject.transform.localPosition = p; });
    public static LTDescr moveLocalY(GameObject gameObject, float to, float time) =>
        Add(gameObject, time, to, () => gameObject.transform.localPosition.y, y => { var p = gameObject.transform.localPosition; p.y = y; gameObject.transform.localPosition = p; });

    public static LTDescr rotateZ(GameObject gameObject, float to, float time)
    {
        var d = Add(gameObject, time, to, () => gameObject.transform.eulerAngles.z, z => { var e = gameObject.transform.eulerAngles; e.z = z; gameObject.transform.eulerAngles = e; });
        d.rotZ = true;
        return d;
    }

    public static LTDescr alphaCanvas(CanvasGroup canvasGroup, float to, float time) =>
        Add(canvasGroup.gameObject, time, to, () => canvasGroup.alpha, a => canvasGroup.alpha = a);

    public static LTDescr alpha(RectTransform rectTrans, float to, float time)
    {
        var g = rectTrans.GetComponent<Graphic>();
        return Add(rectTrans.gameObject, time, to, () => g != null ? g.color.a : 1f, a => { if (g != null) { var c = g.color; c.a = a; g.color = c; } });
    }

    public static LTDescr value(GameObject gameObject, float from, float to, float time) =>
        Add(gameObject, time, new Vector3(to, 0f, 0f), null, null).setFrom(from);

    public static LTDescr delayedCall(float delayTime, Action callback) => Add(null, delayTime, Vector3.zero, null, null).setOnComplete(callback);
    public static LTDescr delayedCall(GameObject gameObject, float delayTime, Action callback) => Add(gameObject, delayTime, Vector3.zero, null, null).setOnComplete(callback);

    public static void cancel(GameObject gameObject) { foreach (var t in tweens) if (ReferenceEquals(t.target, gameObject)) t.done = true; }
    public static void cancel(int uniqueId) { foreach (var t in tweens) if (t.id == uniqueId) t.done = true; }
}

public static class LeanTweenExtensions
{
    public static LTDescr LeanScale(this RectTransform rectTrans, Vector3 to, float time) => LeanTween.scale(rectTrans, to, time);
    public static LTDescr LeanScaleY(this RectTransform rectTrans, float to, float time) => LeanTween.scaleY(rectTrans.gameObject, to, time);
}

// Stand-in for Unity's engine: animator, audio, particles and line renderers that keep what they are given and play nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int hash; internal float len, t;
        public int shortNameHash => hash;
        public int nameHash => hash;
        public float normalizedTime => len > 0f ? t / len : 0f;
        public float length => len;
        public bool IsName(string n) => Animator.StringToHash(n) == hash || Animator.StringToHash("Base Layer." + n) == hash;
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, AnimatorControllerParameter> declared = new Dictionary<int, AnimatorControllerParameter>();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        int state; float stateStart;
        RuntimeAnimatorController ctrl;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => ctrl;
            set { ctrl = value; declared.Clear(); if (value != null) foreach (var p in value.parameters) declared[p.nameHash] = p; }
        }
        public float speed { get; set; } = 1f;
        public bool isInitialized => ctrl != null && gameObject.activeInHierarchy;
        /// <summary>
        /// Always one layer in this stub, whereas Unity reports the number of layers in the
        /// assigned controller.
        /// </summary>
        public int layerCount => 1;
        public string GetLayerName(int i) => i == 0 ? "Base Layer" : "";
        public void SetLayerWeight(int i, float w) => layerWeights[i] = w;
        public AnimatorControllerParameter[] parameters => declared.Values.ToArray();

        public static int StringToHash(string name) => (int)~Crc32.Of(System.Text.Encoding.UTF8.GetBytes(name ?? ""));
        void Set(int h, string n, AnimatorControllerParameterType t, object v)
        {
            if (!declared.ContainsKey(h)) declared[h] = new AnimatorControllerParameter { name = n ?? h.ToString(), type = t };
            values[h] = v;
        }
        T Get<T>(int h) => values.TryGetValue(h, out var v) && v is T t ? t : default;
        public void SetBool(string n, bool v) => Set(StringToHash(n), n, AnimatorControllerParameterType.Bool, v);
        public void SetBool(int h, bool v) => Set(h, null, AnimatorControllerParameterType.Bool, v);
        public void SetFloat(string n, float v) => Set(StringToHash(n), n, AnimatorControllerParameterType.Float, v);
        public void SetFloat(int h, float v) => Set(h, null, AnimatorControllerParameterType.Float, v);
        public float GetFloat(string n) => Get<float>(StringToHash(n));
        public float GetFloat(int h) => Get<float>(h);
        public void SetInteger(string n, int v) => Set(StringToHash(n), n, AnimatorControllerParameterType.Int, v);
        public void SetInteger(int h, int v) => Set(h, null, AnimatorControllerParameterType.Int, v);
        public void SetTrigger(string n) => Set(StringToHash(n), n, AnimatorControllerParameterType.Trigger, true);
        public void SetTrigger(int h) => Set(h, null, AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string n) => ResetTrigger(StringToHash(n));
        public void ResetTrigger(int h) { if (values.ContainsKey(h)) values[h] = false; }

        AnimationClip Clip(int h) => ctrl?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == h);
        public bool HasState(int layer, int hash) => ctrl != null && (Clip(hash) != null || hash == state);
        public void Play(string n, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(n), layer, normalizedTime);
        public void Play(int hash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var len = Clip(hash)?.length ?? 1f;
            if (hash != state || !float.IsNegativeInfinity(normalizedTime)) stateStart = Time.time - (float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime) * len / Mathf.Max(speed, 1E-04f);
            state = hash;
        }
        /// <summary>
        /// Both overloads jump to the state at once through Play and ignore duration, unlike Unity,
        /// which blends from the current state over that time.
        /// </summary>
        public void CrossFade(string n, float duration, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(n, layer, normalizedTime);
        public void CrossFade(int hash, float duration, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(hash, layer, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { hash = state, len = Clip(state)?.length ?? 1f, t = (Time.time - stateStart) * speed };
        /// <summary>
        /// Empty here, so nothing advances; Unity's Animator.Update evaluates the animator forward
        /// by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        public void Rebind() { values.Clear(); }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        float startedAt = float.NaN, pausedAt = float.NaN, oneShotEnd = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        float Now => Time.time;
        float Rate => Mathf.Max(Mathf.Abs(pitch), 1E-04f);
        public bool isPlaying => (!float.IsNaN(startedAt) && float.IsNaN(pausedAt) && Now >= startedAt && (loop || clip != null && Now - startedAt < clip.length / Rate)) || Now < oneShotEnd;
        public float time
        {
            get { if (float.IsNaN(startedAt) || clip == null) return 0f; float t = ((float.IsNaN(pausedAt) ? Now : pausedAt) - startedAt) * pitch; return loop ? Mathf.Repeat(t, clip.length) : Mathf.Clamp(t, 0f, clip.length); }
            set { if (!float.IsNaN(startedAt)) startedAt = (float.IsNaN(pausedAt) ? Now : pausedAt) - value / Rate; }
        }
        public void Play() { startedAt = Now; pausedAt = float.NaN; }
        public void Stop() { startedAt = float.NaN; pausedAt = float.NaN; oneShotEnd = float.NegativeInfinity; }
        public void Pause() { if (!float.IsNaN(startedAt) && float.IsNaN(pausedAt)) pausedAt = Now; }
        public void UnPause() { if (!float.IsNaN(pausedAt)) { startedAt += Now - pausedAt; pausedAt = float.NaN; } }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// volumeScale is ignored here and only the one-shot's end time is tracked, while Unity
        /// plays the clip at volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) oneShotEnd = Mathf.Max(oneShotEnd, Now + c.length / Rate); }
        /// <summary>
        /// Both overloads do nothing here, whereas Unity creates a temporary object with an
        /// AudioSource that plays the clip at the position and is destroyed afterwards.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
        void OnEnable() { if (playOnAwake && clip != null && float.IsNaN(startedAt)) Play(); }
        void OnDisable() => Stop();
    }

    public class AudioListener : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12, Rectangle = 18 }

    public class ParticleSystem : Component
    {
        readonly Dictionary<string, object> p = new Dictionary<string, object>();
        T G<T>(string n, T d) => p.TryGetValue(n, out var v) && v is T t ? t : d;
        void S(string n, object v) => p[n] = v;
        bool playing, paused; float playStart; int emitted;

        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float c) { constant = constantMax = c; constantMin = 0f; }
            public MinMaxCurve(float min, float max) : this(max) { constantMin = min; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color c) { color = c; gradient = null; }
            public MinMaxGradient(Gradient g) : this(Color.white) { gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct Burst
        {
            public float time; public MinMaxCurve count;
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, float count) { this.time = time; this.count = count; }
            public Burst(float time, short min, short max) { this.time = time; count = new MinMaxCurve(min, max); }
        }
        public struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.G("duration", 5f); set => s.S("duration", value); }
            public bool loop { get => s.G("loop", true); set => s.S("loop", value); }
            public bool playOnAwake { get => s.G("playOnAwake", true); set => s.S("playOnAwake", value); }
            public bool prewarm { get => s.G("prewarm", false); set => s.S("prewarm", value); }
            public ParticleSystemStopAction stopAction { get => s.G("stopAction", ParticleSystemStopAction.None); set => s.S("stopAction", value); }
            public MinMaxCurve startLifetime { get => s.G("startLifetime", new MinMaxCurve(5f)); set => s.S("startLifetime", value); }
            public MinMaxCurve startSpeed { get => s.G("startSpeed", new MinMaxCurve(5f)); set => s.S("startSpeed", value); }
            public MinMaxCurve startSize { get => s.G("startSize", new MinMaxCurve(1f)); set => s.S("startSize", value); }
            public float startRotationZMultiplier { get => s.G("startRotationZ", 0f); set => s.S("startRotationZ", value); }
            public MinMaxGradient startColor { get => s.G("startColor", new MinMaxGradient(Color.white)); set => s.S("startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.G("simulationSpace", ParticleSystemSimulationSpace.Local); set => s.S("simulationSpace", value); }
        }
        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("emission.enabled", true); set => s.S("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.G("rateOverTime", new MinMaxCurve(10f)); set => s.S("rateOverTime", value); }
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => s.G("rateOverDistance", 0f); set => s.S("rateOverDistance", value); }
            public void SetBursts(Burst[] b) => s.S("bursts", (Burst[])b.Clone());
        }
        public struct ShapeModule
        {
            internal ParticleSystem s;
            public ParticleSystemShapeType shapeType { get => s.G("shapeType", ParticleSystemShapeType.Cone); set => s.S("shapeType", value); }
            public float radius { get => s.G("radius", 1f); set => s.S("radius", value); }
            public float arc { get => s.G("arc", 360f); set => s.S("arc", value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.G("col.enabled", false); set => s.S("col.enabled", value); }
            public MinMaxGradient color { get => s.G("col.color", new MinMaxGradient(Color.white)); set => s.S("col.color", value); }
        }
        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public bool isPlaying { get { if (playing && !main.loop && Time.time - playStart > main.duration + main.startLifetime.constantMax) playing = false; return playing && !paused; } }
        /// <summary>
        /// withChildren is ignored and only this system's flags and Emit count are read, unlike
        /// Unity, which also checks child systems when it is true and looks at live particles.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => isPlaying || playing && emitted > 0;
        IEnumerable<ParticleSystem> Tree(bool kids) => kids ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var x in Tree(withChildren)) { if (!x.playing) x.playStart = Time.time; x.playing = true; x.paused = false; } }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior b = ParticleSystemStopBehavior.StopEmitting) { foreach (var x in Tree(withChildren)) { x.playing = x.paused = false; if (b == ParticleSystemStopBehavior.StopEmittingAndClear) x.emitted = 0; } }
        public void Pause(bool withChildren = true) { foreach (var x in Tree(withChildren)) if (x.playing) x.paused = true; }
        public void Clear(bool withChildren = true) { foreach (var x in Tree(withChildren)) x.emitted = 0; }
        /// <summary>
        /// Only adds to a counter read by IsAlive and reset by Clear or by Stop with clear; Unity
        /// spawns count particles immediately.
        /// </summary>
        public void Emit(int count) { emitted += count; }
        void OnEnable() { if (main.playOnAwake) Play(false); }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => pts[i] = p;
        /// <summary>
        /// Resizes the line to the array's length, unlike Unity, where SetPositions leaves
        /// positionCount unchanged and it must be set first.
        /// </summary>
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, pts, p.Length); }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Accepts any name and always returns true, whereas Unity returns false when the mixer has
        /// no exposed parameter of that name.
        /// </summary>
        public bool SetFloat(string n, float v) { values[n] = v; return true; }
        /// <summary>
        /// Returns false for any name not set through SetFloat, while Unity reads exposed
        /// parameters at their current value even if never set.
        /// </summary>
        public bool GetFloat(string n, out float v) => values.TryGetValue(n, out v);
    }
}

// Stand-in for Unity's engine: screen, quality, gizmos, grids and tilemaps, lights, volumes and timelines that keep their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps screen and quality settings, tilemap tiles, volume parameters and timeline state as
    /// plain values in memory, and nothing is drawn. Screen goes back to 1920 x 1080 landscape on
    /// each engine reset. PlayableDirector advances its time from an end-of-frame action that adds
    /// itself again while any director is still playing.
    /// </summary>
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        static Screen() { EngineRuntime.OnReset += () => { width = 1920; height = 1080; orientation = ScreenOrientation.LandscapeLeft; }; }
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        /// <summary>
        /// Takes effect at once and ignores fullscreen, whereas Unity applies a resolution change
        /// when the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline { get; set; }
        /// <summary>
        /// Does nothing here, so the quality level never changes; Unity switches to the level at
        /// index.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// These draw calls are all empty and draw nothing, unlike Unity, which draws them in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawSphere(Vector3 c, float r) { }
        public static void DrawWireSphere(Vector3 c, float r) { }
        public static void DrawCube(Vector3 c, Vector3 s) { }
        public static void DrawWireCube(Vector3 c, Vector3 s) { }
    }

    public class GridLayout : Behaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;
        public Vector3Int WorldToCell(Vector3 w) { var l = transform.InverseTransformPoint(w); return new Vector3Int(Mathf.FloorToInt(l.x / cellSize.x), Mathf.FloorToInt(l.y / cellSize.y), 0); }
        public Vector3 CellToWorld(Vector3Int c) => transform.TransformPoint(Vector3.Scale(c, cellSize));
        public Vector3 GetCellCenterWorld(Vector3Int c) => transform.TransformPoint(Vector3.Scale(c, cellSize) + new Vector3(cellSize.x * 0.5f, cellSize.y * 0.5f, 0f));
    }

    public sealed class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    public class TileBase : ScriptableObject { }

    public class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Color> colors = new Dictionary<Vector3Int, Color>();
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Always fits the cells that hold tiles now, so it shrinks as tiles are removed; Unity's
        /// bounds shrink only after CompressBounds.
        /// </summary>
        public BoundsInt cellBounds
        {
            get
            {
                if (tiles.Count == 0) return new BoundsInt(Vector3Int.zero, Vector3Int.zero);
                int x0 = tiles.Keys.Min(k => k.x), y0 = tiles.Keys.Min(k => k.y), z0 = tiles.Keys.Min(k => k.z);
                return new BoundsInt(x0, y0, z0, tiles.Keys.Max(k => k.x) - x0 + 1, tiles.Keys.Max(k => k.y) - y0 + 1, tiles.Keys.Max(k => k.z) - z0 + 1);
            }
        }
        public TileBase GetTile(Vector3Int p) => tiles.TryGetValue(p, out var t) ? t : null;
        public void SetTile(Vector3Int p, TileBase t) { if (t == null) tiles.Remove(p); else tiles[p] = t; }
        public void SetColor(Vector3Int p, Color c) => colors[p] = c;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline;
    }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
    }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value) { this.value = value; }
        public virtual T value { get; set; }
    }
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        readonly float min, max;
        public ClampedFloatParameter(float v, float min, float max = float.MaxValue) : base(v) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }
    public class MinFloatParameter : ClampedFloatParameter { public MinFloatParameter(float v, float min) : base(v, min) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T c) where T : VolumeComponent { c = components.OfType<T>().FirstOrDefault(); return c != null; }
    }

    public class Volume : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f), intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows { get; set; } = true;
    }

    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU { get; set; } = 100;
    }

    public class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric, Freeform, Sprite, Point, Global }
        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerRadius { get; set; }
        public bool shadowsEnabled { get; set; }
        public float shadowIntensity { get; set; } = 0.75f;
        public bool volumetricEnabled { get; set; }
        public float volumeIntensity { get; set; }
        public bool volumetricShadowsEnabled { get; set; }
        public float shadowVolumeIntensity { get; set; } = 0.75f;
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public struct PlayableBinding
    {
        public Object sourceObject { get; set; }
    }

    public struct PlayableGraph
    {
        internal bool valid;
        public bool IsValid() => valid;
    }

    public class PlayableAsset : ScriptableObject
    {
        public virtual double duration { get; set; }
        public virtual IEnumerable<PlayableBinding> outputs => new PlayableBinding[0];
    }

    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> running = new List<PlayableDirector>();
        static readonly Action tick = Tick;
        readonly Dictionary<Object, Object> links = new Dictionary<Object, Object>();
        public PlayableAsset playableAsset { get; set; }
        public PlayState state { get; private set; }
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public bool playOnAwake { get; set; } = true;
        public PlayableGraph playableGraph => new PlayableGraph { valid = playableAsset != null && state == PlayState.Playing };
        public event Action<PlayableDirector> played, stopped;
        public void Play()
        {
            if (playableAsset == null || state == PlayState.Playing) return;
            state = PlayState.Playing; running.Add(this);
            if (!EngineRuntime.EndOfFrameActions.Contains(tick)) EngineRuntime.EndOfFrameActions.Add(tick);
            played?.Invoke(this);
        }
        public void Stop() { if (state != PlayState.Playing) return; state = PlayState.Paused; time = 0; running.Remove(this); stopped?.Invoke(this); }
        public Object GetGenericBinding(Object key) => key != null && links.TryGetValue(key, out var v) ? v : null;
        public void SetGenericBinding(Object key, Object value) { if (key != null) links[key] = value; }
        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();
        static void Tick()
        {
            foreach (var d in running.ToArray())
            {
                if (Object.Dead(d)) { running.Remove(d); continue; }
                d.time += Time.deltaTime;
                if (d.time >= d.duration) d.Stop();
            }
            if (running.Count > 0 && !EngineRuntime.EndOfFrameActions.Contains(tick)) EngineRuntime.EndOfFrameActions.Add(tick);
        }
    }
}

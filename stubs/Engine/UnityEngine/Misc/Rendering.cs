// Stand-in for Unity's engine: renderers, sprites, textures, materials, shaders and cameras that keep their values and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds textures, render textures and material values in managed memory so that pixel work
    /// runs on the CPU. Texture2D keeps a row-major Color array with row 0 at the bottom.
    /// EncodeToPNG writes that array top row first as an 8-bit RGBA PNG, using ZLibStream and the
    /// Crc32 table, and LoadImage reverses the process. Graphics.Blit and ReadPixels copy between
    /// the Texture2D and RenderTexture arrays, and ReadPixels takes RenderTexture.active as its
    /// source.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Default = 7 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    static class Crc32
    {
        static uint[] table;
        public static uint Of(byte[] data)
        {
            if (table == null) { table = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; table[n] = c; } }
            uint crc = 0xFFFFFFFF;
            foreach (var b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] px;
        /// <summary>
        /// Ignores format and mipChain, so every texture stores one Color per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Reinitialize(width, height);
        internal void Reinitialize(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); px = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = c; }
        /// <summary>
        /// Always clamps out-of-range coordinates and ignores wrapMode, while Unity repeats them
        /// for Repeat textures.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => Array.Copy(c, px, Math.Min(c.Length, px.Length));
        /// <summary>
        /// Empty, because pixels set above are already readable, so nothing is uploaded as it is in
        /// Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            // With no active render texture this writes black, whereas Unity reads from the
            // screen.
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++)
                SetPixel(destX + x, destY + y, src != null && src.px != null ? src.Get((int)source.x + x, (int)source.y + y) : Color.black);
        }
    }

    public static class ImageConversion
    {
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length };
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = ~Crc32.Of(body);
            s.Write(head, 0, 4); s.Write(body, 0, body.Length); s.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
        }
        public static byte[] EncodeToPNG(this Texture2D t)
        {
            int w = t.width, h = t.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { Color32 c = t.GetPixel(x, y); z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a); }
                }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(o, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0 });
            Chunk(o, "IDAT", raw.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        /// <summary>
        /// Decodes only 8-bit PNGs of color type 2 or 6 and returns false for anything else; Unity
        /// also loads JPG files.
        /// </summary>
        public static bool LoadImage(this Texture2D t, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80) return false;
            int Be(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            int w = Be(16), h = Be(20), type = data[25], bpp = type == 6 ? 4 : type == 2 ? 3 : 0;
            if (data[24] != 8 || bpp == 0) return false;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;) { int len = Be(p); if (System.Text.Encoding.ASCII.GetString(data, p + 4, 4) == "IDAT") idat.Write(data, p + 8, len); p += len + 12; }
            idat.Position = 0; var rows = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(rows);
            byte[] r = rows.ToArray(); int stride = w * bpp; var prev = new byte[stride]; var cur = new byte[stride];
            if (r.Length < (stride + 1) * h) return false;
            t.Reinitialize(w, h);
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = r[y * (stride + 1) + 1 + i];
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    cur[i] = (byte)(x + (f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0));
                }
                for (int i = 0; i < w; i++) t.SetPixel(i, h - 1 - y, new Color32(cur[i * bpp], cur[i * bpp + 1], cur[i * bpp + 2], bpp == 4 ? cur[i * bpp + 3] : (byte)255));
                var tmp = prev; prev = cur; cur = tmp;
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] px;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; this.depth = depth; }
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) { var r = new RenderTexture(width, height, depth, format); r.Create(); return r; }
        public static void ReleaseTemporary(RenderTexture r) => r?.Release();
        public bool Create() { px = px ?? new Color[Math.Max(1, width * height)]; return true; }
        public void Release() { px = null; }
        public bool IsCreated() => px != null;
        internal Color Get(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return; dest.Create();
            for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++)
            {
                // Picks the nearest source pixel by integer scaling and ignores filterMode, where
                // Unity samples on the GPU.
                int sx = x * Math.Max(1, source?.width ?? 1) / Math.Max(1, dest.width), sy = y * Math.Max(1, source?.height ?? 1) / Math.Max(1, dest.height);
                dest.px[y * dest.width + x] = source is Texture2D t ? t.GetPixel(sx, sy) : source is RenderTexture r && r.px != null ? r.Get(sx, sy) : Color.black;
            }
        }
    }

    public struct Matrix4x4
    {
        public static Matrix4x4 identity => new Matrix4x4();
    }

    public static class GL
    {
        public const int LINES = 1, QUADS = 7;
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// These GL calls are empty and draw nothing.
        /// </summary>
        public static void LoadProjectionMatrix(Matrix4x4 m) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        /// <summary>
        /// Always returns a new shader, even for an unknown name; Unity returns null when no shader
        /// is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) { ids[name] = id = ids.Count + 1; names[id] = name; } return id; }
        internal static string Name(int id) => names.TryGetValue(id, out var n) ? n : id.ToString();
        public static void SetGlobalVector(int id, Vector4 v) => globals[Name(id)] = v;
        public static void SetGlobalFloat(int id, float v) => globals[Name(id)] = v;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string n, T d) => values.TryGetValue(n, out var v) && v is T t ? t : d;
        public void Clear() => values.Clear();
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetFloat(int id, float v) => values[Shader.Name(id)] = v;
        public void SetInt(string n, int v) => values[n] = (float)v;
        public void SetInt(int id, int v) => values[Shader.Name(id)] = (float)v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetColor(int id, Color v) => values[Shader.Name(id)] = v;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetVector(int id, Vector4 v) => values[Shader.Name(id)] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public void SetTexture(int id, Texture v) => values[Shader.Name(id)] = v;
        public void SetVectorArray(string n, Vector4[] v) => values[n] = (Vector4[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => values[Shader.Name(id)] = (Vector4[])v.Clone();
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => Get(Shader.Name(id), 0f);
        public int GetInt(string n) => (int)Get(n, 0f);
        public int GetInt(int id) => (int)Get(Shader.Name(id), 0f);
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock store = new MaterialPropertyBlock();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Shader shader { get; set; }
        public Texture mainTexture { get => store.Get<Texture>("_MainTex", null); set => store.SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => store.Get("_MainTex_ST", new Vector4(1, 1, 0, 0)); set { var o = mainTextureOffset; store.SetVector("_MainTex_ST", new Vector4(value.x, value.y, o.x, o.y)); } }
        public Vector2 mainTextureOffset { get { var v = store.Get("_MainTex_ST", new Vector4(1, 1, 0, 0)); return new Vector2(v.z, v.w); } set { var s = mainTextureScale; store.SetVector("_MainTex_ST", new Vector4(s.x, s.y, value.x, value.y)); } }
        public bool SetPass(int pass) => true;
        public void SetFloat(string n, float v) => store.SetFloat(n, v);
        public void SetFloat(int id, float v) => store.SetFloat(id, v);
        public void SetInt(string n, int v) => store.SetInt(n, v);
        public void SetInt(int id, int v) => store.SetInt(id, v);
        public void SetColor(string n, Color v) => store.SetColor(n, v);
        public void SetColor(int id, Color v) => store.SetColor(id, v);
        public float GetFloat(string n) => store.GetFloat(n);
        public float GetFloat(int id) => store.GetFloat(id);
        public int GetInt(string n) => store.GetInt(n);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Vector2[] uv { get { float w = texture != null ? texture.width : Mathf.Max(1f, rect.xMax), h = texture != null ? texture.height : Mathf.Max(1f, rect.yMax); return new[] { new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMin / h) }; } }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool generateLightingData { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>
        /// Creates a material only when none is set and otherwise returns the shared one itself,
        /// whereas Unity's material gives a per-renderer copy.
        /// </summary>
        public Material material { get { if (mats.Length == 0 || mats[0] == null) mats = new[] { new Material(null) }; return mats[0]; } set => sharedMaterial = value; }
        public Material[] materials { get => (Material[])mats.Clone(); set => mats = value ?? new Material[0]; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Checks only enabled and active state; Unity reports whether any camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); if (block != null) foreach (var kv in block.values) b.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = new MaterialPropertyBlock(); if (b != null) foreach (var kv in b.values) block.values[kv.Key] = kv.Value; }
    }

    public static class SortingLayer
    {
        static readonly List<string> names = new List<string> { "Default" };
        /// <summary>
        /// Adds a name it has not seen as a new layer, whereas Unity's sorting layers come only
        /// from project settings.
        /// </summary>
        public static int NameToID(string n) { if (string.IsNullOrEmpty(n)) return 0; int i = names.IndexOf(n); if (i < 0) { names.Add(n); i = names.Count - 1; } return i; }
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "";
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var b = sprite.bounds; var s = transform.lossyScale;
                // Size follows scale only and ignores rotation, unlike Unity's world-space bounds.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), 1f)));
            }
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => AllLive().FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Returns the main camera even outside rendering; Unity gives null there.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => AllLive().ToArray();
        static IEnumerable<Camera> AllLive() => GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.OfType<Camera>()).Where(c => c.enabled && !c.destroyed);
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.identity;
        public Matrix4x4 projectionMatrix => Matrix4x4.identity;
        /// <summary>
        /// Treats the camera as orthographic and unrotated; Unity applies the camera's full
        /// projection and rotation.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var p = transform.position; float aspect = pixelWidth / (float)Mathf.Max(1, pixelHeight);
            return new Vector3((w.x - p.x) / (2f * orthographicSize * aspect) + 0.5f, (w.y - p.y) / (2f * orthographicSize) + 0.5f, w.z - p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 w) { var v = WorldToViewportPoint(w); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var p = transform.position; float aspect = pixelWidth / (float)Mathf.Max(1, pixelHeight);
            return new Vector3(p.x + (s.x / pixelWidth - 0.5f) * 2f * orthographicSize * aspect, p.y + (s.y / pixelHeight - 0.5f) * 2f * orthographicSize, p.z + s.z);
        }
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance) { this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance; }
    }
    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

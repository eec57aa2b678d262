// Stand-in for the Unity engine's rendering types (materials, shaders, textures, meshes, renderers,
// lines, trails, particles, lights, animators, sprites). Nothing is drawn: each keeps the plain
// data the code writes, so it can be read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Shader : Object
    {
        internal HashSet<string> properties = new HashSet<string>();
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>Stand-in only: declares a shader and the properties it has.</summary>
        public static Shader Declare(string name, params string[] properties)
        {
            var s = new Shader { name = name }; s.properties.UnionWith(properties); known[name] = s; return s;
        }
        /// <summary>
        /// Finds only shaders made through Declare and gives null for any other name; Unity also
        /// finds built-in shaders and those included in the build.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : "Material"; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        internal override Object CloneAsset() => new Material(this);
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color GetColor(string p) => colors.TryGetValue(p, out var c) ? c : Color.white;
        public void SetColor(string p, Color c) => colors[p] = c;
        public float GetFloat(string p) => floats.TryGetValue(p, out var f) ? f : 0f;
        public void SetFloat(string p, float f) => floats[p] = f;
        public Texture GetTexture(string p) => textures.TryGetValue(p, out var t) ? t : null;
        public void SetTexture(string p, Texture t) => textures[p] = t;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format;
        static Texture2D white, black;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format; pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture => white ?? (white = Filled("UnityWhite", Color.white));
        public static Texture2D blackTexture => black ?? (black = Filled("UnityBlack", Color.black));
        static Texture2D Filled(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; for (int i = 0; i < 16; i++) t.pixels[i] = c; return t; }
        public void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        /// <summary>
        /// Always clamps out-of-range coordinates; Unity clamps or repeats them according to the
        /// texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Both Apply overloads do nothing, since pixels are read straight from the array; in Unity
        /// they upload the changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this returns without reading anything; Unity reads from
            // the screen in that case.
            var rt = RenderTexture.active; if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x]);
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture and ignores depth and format, and ReleaseTemporary does
        /// nothing; Unity pools these textures and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, pixels = new Color[width * height] };
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies by nearest pixel, and only from a Texture2D; Unity draws the source through a
        /// shader into the target and uses its filter mode.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is Texture2D t && dest != null)
                for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++)
                        dest.pixels[y * dest.width + x] = t.GetPixel(x * t.width / dest.width, y * t.height / dest.height);
        }
    }

    /// <summary>PNG decoding for LoadImage (8-bit greyscale, grey+alpha, RGB, RGBA and palette images).</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Reads only 8-bit, non-interlaced PNG and returns false for anything else, and
        /// markNonReadable is ignored; Unity also loads JPG and other PNG depths and drops the
        /// readable copy when asked.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
                int pos = 8, width = 0, height = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, alpha = null; var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (kind == "IHDR")
                    {
                        width = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                        height = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                        depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                    }
                    else if (kind == "PLTE") palette = data.Skip(body).Take(len).ToArray();
                    else if (kind == "tRNS") alpha = data.Skip(body).Take(len).ToArray();
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                if (width <= 0 || height <= 0 || depth != 8 || interlace != 0) return false;
                int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (channels == 0) return false;
                byte[] raw;
                idat.Position = 2; // zlib header
                using (var z = new DeflateStream(idat, CompressionMode.Decompress)) using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
                int stride = width * channels; var prev = new byte[stride]; var line = new byte[stride];
                tex.Resize(width, height);
                for (int y = 0; y < height; y++)
                {
                    int filter = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        line[i] = (byte)(line[i] + add);
                    }
                    for (int x = 0; x < width; x++)
                    {
                        int o = x * channels; Color col;
                        if (type == 0) col = new Color(line[o] / 255f, line[o] / 255f, line[o] / 255f);
                        else if (type == 4) col = new Color(line[o] / 255f, line[o] / 255f, line[o] / 255f, line[o + 1] / 255f);
                        else if (type == 2) col = new Color(line[o] / 255f, line[o + 1] / 255f, line[o + 2] / 255f);
                        else if (type == 6) col = new Color(line[o] / 255f, line[o + 1] / 255f, line[o + 2] / 255f, line[o + 3] / 255f);
                        else { int k = line[o]; col = new Color(palette[k * 3] / 255f, palette[k * 3 + 1] / 255f, palette[k * 3 + 2] / 255f, alpha != null && k < alpha.Length ? alpha[k] / 255f : 1f); }
                        tex.SetPixel(x, height - 1 - y, col);
                    }
                    var swap = prev; prev = line; line = swap;
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        List<int[]> submeshes = new List<int[]> { new int[0] };
        internal override Object CloneAsset()
        {
            var m = (Mesh)Engine.CopyObject(this);
            m.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
        public int subMeshCount => submeshes.Count;
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set { Check(value); submeshes = new List<int[]> { (int[])value.Clone() }; }
        }
        public int[] GetTriangles(int sub) => (int[])submeshes[sub].Clone();
        public void SetTriangles(List<int> tris, int sub) => SetTriangles(tris.ToArray(), sub);
        public void SetTriangles(int[] tris, int sub) { Check(tris); while (submeshes.Count <= sub) submeshes.Add(new int[0]); submeshes[sub] = (int[])tris.Clone(); }
        void Check(int[] tris) { foreach (int i in tris) if (i < 0 || i >= vertices.Length) throw new ArgumentException("Mesh.triangles: index " + i + " out of bounds in mesh " + name); }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(vertices[s[i + 1]] - vertices[s[i]], vertices[s[i + 2]] - vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z)); max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z)); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>
        /// Only sizes the tangents to the vertex count and leaves them all zero; Unity computes
        /// them from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { tangents = new Vector4[vertices.Length]; }
        /// <summary>
        /// Does nothing, so the mesh stays readable; Unity frees the CPU copy when
        /// markNoLongerReadable is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        [SerializeField] bool on = true;
        [SerializeField] Material[] materials = new Material[0];
        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get { if (materials.Length == 0 || !materials[0]) return null; if (!owned) { materials[0] = new Material(materials[0]); owned = true; } return materials[0]; }
            set { materials = new[] { value }; owned = true; }
        }
        bool owned;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
    }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class SpriteRenderer : Renderer
    {
        static Shader spriteShader;
        public SpriteRenderer() { sharedMaterial = new Material(spriteShader ?? (spriteShader = Shader.Find("Sprites/Default") ?? Shader.Declare("Sprites/Default", "_MainTex", "_Color"))) { name = "Sprites-Default" }; }
        public Sprite sprite;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true, loop;
        public float startWidth = 1, endWidth = 1, widthMultiplier = 1;
        public AnimationCurve widthCurve;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] ps) { for (int i = 0; i < ps.Length && i < points.Length; i++) points[i] = ps[i]; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, minVertexDistance = 0.1f;
        public bool emitting = true;
        public Gradient colorGradient = new Gradient();
        public Color startColor = Color.white, endColor = Color.white;
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode; public Color colorMin, colorMax; public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMin = gradientMax = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMin = gradientMax = value; }
            public Color Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerp);
                    case ParticleSystemGradientMode.Gradient: return gradientMax.Evaluate(time);
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin.Evaluate(time), gradientMax.Evaluate(time), lerp);
                    default: return colorMax;
                }
            }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        [Serializable] internal sealed class Data
        {
            public bool playOnAwake = true; public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, gravityModifier = 0, rateOverTime = 10, sizeOverLifetime = 1;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white; public ParticleSystemSimulationSpace simulationSpace; public int maxParticles = 1000;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25, radius = 1; public bool sizeEnabled, colorEnabled, emissionEnabled = true;
        }
        [SerializeField] internal Data data = new Data();
        [SerializeField] bool playing = true, emittingNow = true;
        public bool isPlaying => playing;
        public bool isEmitting => playing && emittingNow;
        public void Play() { playing = true; emittingNow = true; }
        /// <summary>
        /// withChildren is ignored, and StopEmitting leaves isPlaying true for good because no
        /// particles exist to die out; Unity stops child systems too and clears isPlaying once the
        /// last particle is gone.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { emittingNow = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) playing = false; }
        public MainModule main => new MainModule(data);
        public EmissionModule emission => new EmissionModule(data);
        public ShapeModule shape => new ShapeModule(data);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(data);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(data);
        public struct MainModule
        {
            readonly Data d; internal MainModule(Data d) { this.d = d; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }
        public struct EmissionModule
        {
            readonly Data d; internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get => d.emissionEnabled; set => d.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly Data d; internal ShapeModule(Data d) { this.d = d; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly Data d; internal SizeOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.sizeEnabled; set => d.sizeEnabled = value; }
            public MinMaxCurve size { get => d.sizeOverLifetime; set => d.sizeOverLifetime = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Data d; internal ColorOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.colorEnabled; set => d.colorEnabled = value; }
            public MinMaxGradient color { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10, intensity = 1;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }

    public class RuntimeAnimatorController : Object
    {
        public string[] parameterNames = new string[0];
    }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1;
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        /// <summary>The last state each layer was told to play (layer name to state name), as plain data.</summary>
        public readonly Dictionary<string, string> Playing = new Dictionary<string, string>();
        /// <summary>
        /// Each parameter keeps type 0, which no listed type uses, and names come only from
        /// parameterNames; Unity reports each parameter's declared type.
        /// </summary>
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController
            ? runtimeAnimatorController.parameterNames.Select(n => new AnimatorControllerParameter { name = n }).ToArray() : new AnimatorControllerParameter[0];
        public bool GetBool(string n) => bools.TryGetValue(n, out var b) && b;
        public void SetBool(string n, bool v) => bools[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : 0f;
        public void SetFloat(string n, float v) => floats[n] = v;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { public Color color = Color.white; public Sprite sprite; }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour { public string text = ""; }
}

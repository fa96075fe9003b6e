// Stand-in for Unity's rendering types. Nothing is drawn: each stores what is set and returns it.
// Mesh bounds and blend shapes, renderer bounds and the camera's lookup are computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds what callers set on rendering types and returns it unchanged. Shaders resolve names
    /// against a fixed table. Materials and property blocks store colours by property id. Mesh and
    /// renderer bounds, animation curves and camera projection are computed.
    /// </summary>
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; }
    public class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// This stub ignores format and mipChain and always stores width times height 32-bit
        /// colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] c) { pixels = (Color32[])c.Clone(); }
        public void SetPixels(Color[] c) { for (int i = 0; i < c.Length && i < pixels.Length; i++) pixels[i] = c[i]; }
        public void Apply() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        // The built-in shaders and the colour properties each declares.
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]> {
            ["Standard"] = new[] { "_Color", "_EmissionColor", "_MainTex" }, ["Unlit/Color"] = new[] { "_Color" }, ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Transparent"] = new[] { "_MainTex" }, ["Sprites/Default"] = new[] { "_Color", "_MainTex" }, ["UI/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" }, ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_EmissionColor", "_MainTex" }, ["Hidden/Internal-Colored"] = new[] { "_Color" } };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] Properties = new string[0];
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the current graphics device can
        /// run the shader.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            // Only names in BuiltIn are found, and any other name gives null here. Unity also
            // finds other shaders included in the build.
            if (name == null || !BuiltIn.TryGetValue(name, out string[] properties)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || !s) Loaded[name] = s = new Shader { name = name, Properties = properties };
            return s;
        }
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; } }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly HashSet<int> declared = new HashSet<int>();
        public Shader shader; public int renderQueue = 2000; public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; if (shader) foreach (string p in shader.Properties) declared.Add(Shader.PropertyToID(p)); }
        public Material(Material source) : this(source.shader) { foreach (var c in source.colors) colors[c.Key] = c.Value; renderQueue = source.renderQueue; mainTexture = source.mainTexture; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public bool HasProperty(int id) => declared.Contains(id);
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : id == Shader.PropertyToID("_EmissionColor") ? Color.black : Color.white;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetColor(int id, Color c) { colors[id] = c; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public bool isEmpty => colors.Count == 0;
        public void Clear() => colors.Clear();
        public void SetColor(int id, Color c) { colors[id] = c; }
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : new Color(0, 0, 0, 0);
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        internal void CopyFrom(MaterialPropertyBlock b) { colors.Clear(); foreach (var c in b.colors) colors[c.Key] = c.Value; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Reading vertices returns the stored array itself, so writing into it changes the mesh.
        /// Unity returns a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Bounds bounds;
        public bool isReadable = true;
        readonly List<string> blendShapes = new List<string>();
        public int vertexCount => vertices.Length;
        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int i) => blendShapes[i];
        /// <summary>
        /// Only the name is kept, and the weight and delta arrays are ignored. A later frame for an
        /// existing name adds nothing, whereas Unity stores every frame.
        /// </summary>
        public void AddBlendShapeFrame(string n, float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt) { if (!blendShapes.Contains(n)) blendShapes.Add(n); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) b.Encapsulate(v); bounds = b;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } } }

    public class Renderer : Component
    {
        public bool enabled = true; public Material[] sharedMaterials = new Material[0];
        [NonSerialized] readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public Material sharedMaterial { get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; } set { sharedMaterials = new[] { value }; } }
        /// <summary>
        /// Each read replaces the first slot with a fresh copy, whereas Unity copies once and then
        /// returns that same instance.
        /// </summary>
        public Material material { get { if (sharedMaterials.Length > 0 && sharedMaterials[0]) sharedMaterials[0] = new Material(sharedMaterials[0]); return sharedMaterial; } set { sharedMaterial = value; } }
        internal virtual Bounds LocalBoundsOf() { MeshFilter f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds(); }
        /// <summary>
        /// Setting localBounds does nothing in this stub, whereas in Unity it overrides the
        /// computed bounds.
        /// </summary>
        public Bounds localBounds { get { return LocalBoundsOf(); } set { } }
        public Bounds bounds => transform.WorldBounds(LocalBoundsOf());
        public bool HasPropertyBlock() => blocks.ContainsKey(-1);
        public void GetPropertyBlock(MaterialPropertyBlock into) => GetPropertyBlock(into, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void GetPropertyBlock(MaterialPropertyBlock into, int index) { if (blocks.TryGetValue(index, out var b)) into.CopyFrom(b); else into.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock b, int index) { if (b == null) { blocks.Remove(index); return; } var c = new MaterialPropertyBlock(); c.CopyFrom(b); blocks[index] = c; }
        public bool HasPropertyBlock(int index) => blocks.ContainsKey(index);
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh; public bool updateWhenOffscreen;
        public float[] weights = new float[0];
        internal override Bounds LocalBoundsOf() => sharedMesh ? sharedMesh.bounds : new Bounds();
        public void SetBlendShapeWeight(int index, float value) { if (weights.Length <= index) Array.Resize(ref weights, index + 1); weights[index] = value; }
        /// <summary>
        /// Only the shared mesh's vertices are copied, with no blend shape or bone deformation.
        /// Unity bakes the deformed pose.
        /// </summary>
        public void BakeMesh(Mesh into) { into.vertices = sharedMesh ? (Vector3[])sharedMesh.vertices.Clone() : new Vector3[0]; into.RecalculateBounds(); }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point; public Color color = Color.white; public float intensity = 1, range = 10, spotAngle = 30;
        public LightShadows shadows; public LightRenderMode renderMode;
    }

    public class LineRenderer : Renderer
    {
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        [SerializeField] Vector3[] points = new Vector3[0];
        public float startWidth = 1, endWidth = 1; public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, minVertexDistance = 0.1f; public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
        public void Clear() { }
    }

    public struct Keyframe { public float time, value, inTangent, outTangent; public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; } public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; } }
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>
        /// Keys are joined by straight lines and their tangents are ignored, whereas Unity
        /// interpolates using the tangents. The scan expects keys in ascending time.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0; if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++) if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0]; public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor = new Color(0.2f, 0.2f, 0.2f), ambientEquatorColor = new Color(0.1f, 0.1f, 0.1f), ambientGroundColor = new Color(0.05f, 0.05f, 0.05f);
        public static float ambientIntensity = 1f;
    }

    public class Camera : Behaviour
    {
        public float depth, fieldOfView = 60, aspect = 16f / 9f;
        public Texture targetTexture;
        public static Camera main { get { foreach (Camera c in allCameras) if (c.CompareTag("MainCamera")) return c; return null; } }
        public static Camera[] allCameras { get { var r = new List<Camera>(); foreach (Object o in Object.Live.ToArray()) if (o is Camera c && c.isActiveAndEnabled && c.gameObject.scene.isLoaded) r.Add(c); return r.ToArray(); } }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p); float f = (float)(1 / Math.Tan(fieldOfView * Mathf.Deg2Rad / 2));
            return new Vector3(Screen.width * (0.5f + 0.5f * f * l.x / (aspect * Math.Max(1e-5f, l.z))), Screen.height * (0.5f + 0.5f * f * l.y / Math.Max(1e-5f, l.z)), l.z);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode; public float minParticleSize, maxParticleSize = 0.5f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constant, constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float c) { mode = ParticleSystemCurveMode.Constant; constant = constantMin = constantMax = c; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve c) { mode = ParticleSystemCurveMode.Curve; constant = constantMin = constantMax = 0; curveMultiplier = multiplier; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) { color = colorMin = colorMax = c; gradient = null; }
            public MinMaxGradient(Color a, Color b) { color = colorMax = b; colorMin = a; gradient = null; }
            public MinMaxGradient(Gradient g) { color = colorMin = colorMax = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct Burst
        {
            public float time; public MinMaxCurve count; public int cycleCount; public float repeatInterval, probability;
            public Burst(float time, short count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
            public Burst(float time, float count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
        }
        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D, angularVelocity3D; public float startSize, startLifetime, rotation, angularVelocity; public Color32 startColor; public Vector3 startSize3D;
            public bool applyShapeToPosition;
        }
        public sealed class MainModule
        {
            public float duration = 5, startDelay, simulationSpeed = 1; public bool loop = true, playOnAwake = true, prewarm;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation, gravityModifier; public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace; public int maxParticles = 1000;
        }
        public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10, rateOverDistance; internal Burst[] bursts = new Burst[0]; public void SetBursts(Burst[] b) { bursts = (Burst[])b.Clone(); } public void SetBursts(Burst[] b, int count) { bursts = new Burst[count]; Array.Copy(b, bursts, count); } }
        public sealed class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25, radius = 1, arc = 360, radiusThickness = 1, randomDirectionAmount; public Vector3 scale = Vector3.one, position, rotation; }
        public sealed class NoiseModule { public bool enabled; public MinMaxCurve strength = 1, scrollSpeed; public float frequency = 0.5f; public int octaveCount = 1; public bool separateAxes; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public sealed class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z, x, y; }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        [NonSerialized] bool playing; [NonSerialized] float playedAt;
        public bool isPlaying => playing && gameObject.activeInHierarchy && (main.loop || Time.time - playedAt < main.duration + Lifetime(main.startLifetime));
        static float Lifetime(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.Curve ? c.curveMultiplier : c.constantMax;
        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; playedAt = Time.time; if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) if (p != this) p.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// behavior and withChildren are ignored, so only this system stops. Unity also stops child
        /// systems when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; }
        public void Emit(int count) { }
        public void Emit(EmitParams p, int count) { }
        public void Simulate(float t) => Simulate(t, true, true);
        /// <summary>
        /// Only the play start time moves back by t; withChildren and restart are ignored here.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart) { playedAt = Time.time - t; }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) => Simulate(t, withChildren, restart);
    }
}

// The plugin imports this namespace; one of its types keeps it present.
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

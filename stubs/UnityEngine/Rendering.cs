// Stand-in for Unity's rendering types (Shader, Material, renderers, Light, Camera, RenderSettings, TextMesh, particles): data holders, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum TextAlignment { Left, Center, Right }

    public class Shader : Object
    {
        // the engine's built-in shaders and the properties the game asks about; the project's own are the .shader files under Resources
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["GUI/Text Shader"] = new[] { "_Color", "_MainTex" },
        };
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal string[] properties;
        public static Shader Find(string name) => builtIn.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : Project(name);

        // a project shader by the name its `Shader "..."` line declares, with the property names of its Properties block
        static Shader Project(string name)
        {
            if (!Directory.Exists(Resources.Root)) return null;
            foreach (var f in Directory.GetFiles(Resources.Root, "*.shader", SearchOption.AllDirectories))
            {
                var text = File.ReadAllText(f);
                var m = Regex.Match(text, @"^\s*Shader\s+""([^""]*)""", RegexOptions.Multiline);
                if (!m.Success || m.Groups[1].Value != name) continue;
                var props = new List<string>();
                int at = text.IndexOf("Properties", m.Index, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // to the block's own closing brace: a texture's default ("white" {}) holds braces too
                    int open = text.IndexOf('{', at), close = open, depth = 0;
                    do { if (text[close] == '{') depth++; else if (text[close] == '}') depth--; } while (depth > 0 && ++close < text.Length);
                    foreach (Match p in Regex.Matches(text.Substring(open, close - open), @"^\s*(?:\[[^\]]*\]\s*)*(\w+)\s*\(", RegexOptions.Multiline))
                        props.Add(p.Groups[1].Value);
                }
                return new Shader { name = name, properties = props.ToArray() };
            }
            return null;
        }
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            props = new Dictionary<int, object>(source.props); keywords = new HashSet<string>(source.keywords);
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);
        public int renderQueue { get; set; } = -1;

        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public void SetFloat(string name, float v) => props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => props[id] = v;
        public void SetColor(string name, Color c) => props[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => props[id] = c;
        Color GetColor(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture t) => props[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => props[id] = t;
        Texture GetTexture(string name) => props.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public class Renderer : Component
    {
        Material shared;
        bool instanced;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => shared; set { shared = value; instanced = false; } }
        // the first use of .material gives this renderer its own copy, as Unity does
        public Material material
        {
            get
            {
                if (!instanced && shared != null) { shared = new Material(shared) { name = shared.name + " (Instance)" }; instanced = true; }
                return shared;
            }
            set => sharedMaterial = value;
        }
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix; var lb = mesh.bounds;
                var b = new Bounds(m.MultiplyPoint3x4(lb.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? lb.max.x : lb.min.x, (i & 2) != 0 ? lb.max.y : lb.min.y, (i & 4) != 0 ? lb.max.z : lb.min.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        /// <summary>
        /// This copies the rest mesh and ignores the bones and useScale, unlike Unity, which bakes
        /// the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh target, bool useScale)
        {
            target.Clear();
            if (sharedMesh == null) return;
            target.vertices = sharedMesh.vertices; target.normals = sharedMesh.normals; target.triangles = sharedMesh.triangles;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c.destroyed);
                foreach (var c in all) if (c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera") return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;

        // perspective projection from fieldOfView (vertical) and the screen's aspect; screen y grows upward, z is depth along forward
        float Focal => 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = Focal, z = v.z == 0 ? 1e-6f : v.z;
            return new Vector3((v.x * f / aspect / z + 1f) * 0.5f * Screen.width, (v.y * f / z + 1f) * 0.5f * Screen.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float f = Focal, nx = s.x / Screen.width * 2f - 1f, ny = s.y / Screen.height * 2f - 1f;
            return transform.position + transform.rotation * new Vector3(nx * aspect * s.z / f, ny * s.z / f, s.z);
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// An empty body: no meshes are combined, unlike Unity, which merges the static children
        /// for batching.
        /// </summary>
        public static void Combine(GameObject root) { }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // no physics world: nothing is ever hit
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) { hit = default; return false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum IndexFormat { UInt16, UInt32 }
}

// Stand-in for the engine (UnityEngine): materials, shaders and property blocks as plain property bags.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        // Properties this shader declares (Material.HasProperty answers them as well as what was set).
        public List<string> propertyNames = new List<string>();
        public int renderQueue = 2000;
        /// <summary>
        /// This is always true here; Unity answers false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        public Shader() { }
        // A named shader is known to Find from its creation on (the game's own shaders are created when it boots).
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            propertyNames.AddRange(properties);
            if (name != null && !byName.ContainsKey(name)) byName[name] = this;
        }

        // The engine's built-in shaders, always loaded.
        static readonly string[] builtIns = { "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Sprites/Default", "UI/Default", "Standard" };
        public static void LoadBuiltIns() { foreach (string n in builtIns) Find(n); }

        static Shader() { StubEngine.OnReset += () => byName.Clear(); }

        // A plain named shader, the same object for the same name; common particle/sprite shaders declare their usual properties.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out var s) && s != null) return s;
            // Any non-empty name makes a new shader, so Find never gives null for an unknown name;
            // Unity returns null when no shader of that name exists.
            s = new Shader(name);
            if (name.StartsWith("Legacy Shaders/Particles/")) { s.propertyNames.AddRange(new[] { "_MainTex", "_TintColor", "_InvFade" }); s.renderQueue = 3000; }
            else if (name == "Sprites/Default" || name == "UI/Default") { s.propertyNames.AddRange(new[] { "_MainTex", "_Color" }); s.renderQueue = 3000; }
            else if (name == "Standard" || name == "Unlit/Texture" || name == "Unlit/Color") s.propertyNames.AddRange(new[] { "_MainTex", "_Color" });
            return byName[name] = s;
        }

    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Shader shader { get; set; }

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.values) values[kv.Key] = kv.Value;
            foreach (var k in mat.keywords) keywords.Add(k);
        }

        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(string n, T fallback) => values.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.propertyNames.Contains(name));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Vector4 q ? new Color(q.x, q.y, q.z, q.w) : Get(name, name == "_Color" || name == "_TintColor" ? Color.white : default(Color));
        public Texture GetTexture(string name) { var t = Get<Texture>(name, null); return t != null ? t : null; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }
}

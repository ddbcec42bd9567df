// Stand-in for the engine (UnityEngine): plain replacement so ShivMod runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    // Unity's JsonUtility: public fields and [SerializeField] private fields, through Newtonsoft.Json.
    public static partial class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Fields of engine-object or delegate type are left out entirely here, whereas Unity
            /// writes engine-object references as instance IDs.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var r = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Public readonly fields are still read and written here, because only
                        // non-public readonly fields are skipped and every property is forced
                        // writable, whereas Unity's serializer leaves readonly fields out.
                        if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly && !f.IsPublic) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (typeof(Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        r.Add(f);
                    }
                return r;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
        };
        /// <summary>
        /// Null, empty or whitespace JSON gives the type's default here, whereas Unity's
        /// JsonUtility throws a parse error for an empty document.
        /// </summary>
        public static T FromJson<T>(string json) => string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json, s_Settings);
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
        }
    }

    // Asset bundles in the stand-in's JSON format (see BRIEF): named assets, GameObject trees built as prefab templates.
    public partial class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> s_Loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        sealed class Entry { public string name; public string type; public JObject json; public Object loaded; }
        readonly List<Entry> m_Entries = new List<Entry>();

        internal static void StubReset() => s_Loaded.Clear();

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file gives null here with nothing logged, whereas Unity logs an error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string full = Path.GetFullPath(path);
            // Loading the same full path again, in any letter case, hands back the bundle already
            // loaded, whereas Unity refuses a second load of an open bundle, logs an error and
            // returns null.
            if (s_Loaded.TryGetValue(full, out var existing)) return existing;
            var bundle = Parse(File.ReadAllText(full), Path.GetFileName(full));
            if (bundle == null) return null;
            s_Loaded[full] = bundle;
            return bundle;
        }
        static AssetBundle Parse(string text, string name)
        {
            JObject root;
            try { root = JObject.Parse(text); }
            catch (JsonException e) { Debug.LogError("AssetBundle " + name + " is not a stand-in bundle: " + e.Message); return null; }
            var bundle = new AssetBundle { name = name };
            if (root["assets"] is JArray assets)
                foreach (var a in assets)
                    if (a is JObject o)
                        bundle.m_Entries.Add(new Entry { name = (string)o["name"] ?? "", type = (string)o["type"] ?? "Object", json = o });
            return bundle;
        }

        static bool NameMatches(string entry, string query)
        {
            // Besides an exact case-insensitive match, names also match on their last path segment
            // without its extension, so an entry "Assets/Foo/Bar.prefab" answers "bar",
            // "Bar.prefab" or even "other/bar.png", whereas Unity takes only an asset's name or
            // its full path.
            if (string.Equals(entry, query, StringComparison.OrdinalIgnoreCase)) return true;
            string Last(string s) { s = s.Replace('\\', '/'); int i = s.LastIndexOf('/'); s = i >= 0 ? s.Substring(i + 1) : s; int dot = s.LastIndexOf('.'); return dot > 0 ? s.Substring(0, dot) : s; }
            return string.Equals(Last(entry), Last(query), StringComparison.OrdinalIgnoreCase);
        }

        Entry Find(string name, Type type)
        {
            if (name == null) return null;
            foreach (var e in m_Entries)
                if (NameMatches(e.name, name) && TypeFits(e.type, type)) return e;
            return null;
        }
        static bool TypeFits(string typeName, Type wanted)
        {
            if (wanted == typeof(Object) || wanted == typeof(object)) return true;
            var t = ResolveType(typeName, typeof(Object));
            return t != null && wanted.IsAssignableFrom(t);
        }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            var e = Find(name, type ?? typeof(Object));
            return e == null ? null : Load(e);
        }

        Object Load(Entry e)
        {
            if (e.loaded != null) return e.loaded;
            try { e.loaded = Build(e); }
            catch (Exception ex) { Debug.LogError("AssetBundle " + name + ": asset " + e.name + " could not be built: " + ex.Message); e.loaded = null; }
            return e.loaded;
        }

        Object Build(Entry e)
        {
            switch (e.type)
            {
                case "GameObject":
                    return BuildPrefab(e.name, e.json["root"] as JObject ?? new JObject());
                case "TextAsset":
                    return new TextAsset((string)e.json["text"] ?? "") { name = e.name };
            }
            Type type = ResolveType(e.type, typeof(Object));
            if (type == null) { Debug.LogWarning("AssetBundle " + name + ": unknown asset type " + e.type); return null; }
            Object obj = CreatePlain(type, e.json);
            if (obj != null) obj.name = e.name;
            return obj;
        }

        // A plain asset: the constructor whose parameter names all appear in the JSON (most first), then members by name.
        Object CreatePlain(Type type, JObject json)
        {
            var used = new HashSet<string> { "name", "type" };
            object obj = null;
            var ctors = type.GetConstructors();
            Array.Sort(ctors, (a, b) => b.GetParameters().Length.CompareTo(a.GetParameters().Length));
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length == 0 || !Array.TrueForAll(ps, p => json[p.Name] != null)) continue;
                try
                {
                    obj = c.Invoke(Array.ConvertAll(ps, p => Convert(json[p.Name], p.ParameterType, null)));
                    foreach (var p in ps) used.Add(p.Name);
                    break;
                }
                catch (Exception) { obj = null; }
            }
            if (obj == null && (json["width"] != null || json["height"] != null) && type.GetMethod("Create", new[] { ResolveType("Texture2D", typeof(Object)) ?? typeof(void), typeof(Rect), typeof(Vector2) }) is MethodInfo create)
            {
                // A sprite: a blank texture of the size, the whole of it.
                int w = json["width"]?.Value<int>() ?? 1, h = json["height"]?.Value<int>() ?? 1;
                var tex = Activator.CreateInstance(create.GetParameters()[0].ParameterType, w, h);
                obj = create.Invoke(null, new object[] { tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f) });
                used.Add("width"); used.Add("height");
            }
            if (obj == null)
            {
                if (typeof(ScriptableObject).IsAssignableFrom(type)) obj = ScriptableObject.CreateInstance(type);
                else obj = Activator.CreateInstance(type, true);
            }
            foreach (var prop in json.Properties())
                if (!used.Contains(prop.Name)) SetMember(obj, prop.Name, prop.Value, null);
            return (Object)obj;
        }

        // ---- prefab trees ----
        sealed class Built { public GameObject go; public JObject node; public List<(Component, JObject)> fields = new List<(Component, JObject)>(); }

        GameObject BuildPrefab(string assetName, JObject rootNode)
        {
            var all = new List<Built>();
            var root = new GameObject(assetName, typeof(Transform), true) { m_IsAsset = true };
            BuildNode(root, rootNode, all);
            root.name = assetName;
            foreach (var b in all)
                foreach (var (c, f) in b.fields)
                    foreach (var prop in f.Properties()) SetMember(c, prop.Name, prop.Value, root);
            root.m_Dormant = false;
            return root;
        }

        void BuildNode(GameObject go, JObject node, List<Built> all)
        {
            var b = new Built { go = go, node = node };
            all.Add(b);
            if (node["name"] != null) go.name = (string)node["name"];
            if (node["active"] != null) go.m_ActiveSelf = (bool)node["active"];
            if (node["layer"] != null) go.layer = (int)node["layer"];
            if (node["tag"] != null) go.tag = (string)node["tag"];
            if (node["components"] is JArray comps)
                foreach (var c in comps)
                {
                    string typeName = c.Type == JTokenType.String ? (string)c : (string)c["type"];
                    Type t = ResolveType(typeName, typeof(Component));
                    if (t == null) { Debug.LogWarning("AssetBundle " + name + ": unknown component type " + typeName); continue; }
                    Component comp = typeof(Transform).IsAssignableFrom(t) ? go.AddComponent(t) : go.CreateComponentRaw(t);
                    if (comp != null && c is JObject co && co["fields"] is JObject fields) b.fields.Add((comp, fields));
                }
            var tr = go.transform;
            if (node["position"] is JArray pos) tr.localPosition = (Vector3)Convert(pos, typeof(Vector3), null);
            if (node["rotation"] is JArray rot) tr.localRotation = rot.Count == 4 ? (Quaternion)Convert(rot, typeof(Quaternion), null) : Quaternion.Euler((Vector3)Convert(rot, typeof(Vector3), null));
            if (node["scale"] is JArray scale) tr.localScale = (Vector3)Convert(scale, typeof(Vector3), null);
            if (node["children"] is JArray children)
                foreach (var ch in children)
                {
                    if (!(ch is JObject cn)) continue;
                    var child = new GameObject((string)cn["name"] ?? "GameObject", typeof(Transform), false);
                    child.transform.SetParentRaw(tr);
                    BuildNode(child, cn, all);
                }
        }

        void SetMember(object target, string memberName, JToken value, GameObject root)
        {
            var t = target.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
            try
            {
                var f = t.GetField(memberName, flags);
                if (f != null) { f.SetValue(target, Convert(value, f.FieldType, root)); return; }
                var p = t.GetProperty(memberName, flags);
                if (p != null && p.CanWrite) { p.SetValue(target, Convert(value, p.PropertyType, root)); return; }
            }
            catch (Exception e) { Debug.LogWarning("AssetBundle " + name + ": " + t.Name + "." + memberName + " not set: " + e.Message); }
        }

        object Convert(JToken value, Type type, GameObject root)
        {
            if (value == null || value.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) return value.Type == JTokenType.String ? ResolveReference((string)value, type, root) : null;
            if (value is JArray arr)
            {
                float F(int i) => i < arr.Count ? (float)arr[i] : 0f;
                if (type == typeof(Vector3)) return new Vector3(F(0), F(1), F(2));
                if (type == typeof(Vector2)) return new Vector2(F(0), F(1));
                if (type == typeof(Vector4)) return new Vector4(F(0), F(1), F(2), F(3));
                if (type == typeof(Quaternion)) return new Quaternion(F(0), F(1), F(2), F(3));
                if (type == typeof(Color)) return new Color(F(0), F(1), F(2), arr.Count > 3 ? F(3) : 1f);
                Type elem = type.IsArray ? type.GetElementType() : type.IsGenericType && typeof(IList).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : null;
                if (elem != null)
                {
                    var items = Array.CreateInstance(elem, arr.Count);
                    for (int i = 0; i < arr.Count; i++) items.SetValue(Convert(arr[i], elem, root), i);
                    if (type.IsArray) return items;
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
            }
            if (value is JObject obj && !type.IsPrimitive && type != typeof(string) && !typeof(IDictionary).IsAssignableFrom(type)
                && (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null))
            {
                // Member by member, so references inside nested values resolve too.
                object boxed = Activator.CreateInstance(type, true);
                foreach (var prop in obj.Properties()) SetMember(boxed, prop.Name, prop.Value, root);
                return boxed;
            }
            return value.ToObject(type);
        }

        Object ResolveReference(string path, Type type, GameObject root)
        {
            if (root != null && (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)))
            {
                Transform t = path.Length == 0 ? root.transform : root.transform.Find(path);
                if (t == null) return null;
                if (type == typeof(GameObject)) return t.gameObject;
                return t.gameObject.GetComponent(type);
            }
            var e = Find(path, type);
            if (e != null) return Load(e);
            var find = type.GetMethod("Find", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            return find?.Invoke(null, new object[] { path }) as Object;
        }

        // Simple (or full) type names of engine-object types in every loaded assembly (UnityEngine first).
        static Dictionary<string, Type> s_Types;
        static int s_IndexedAssemblies;
        internal static Type ResolveType(string typeName, Type baseType)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            if (s_Types == null || !s_Types.ContainsKey(typeName) && asms.Length != s_IndexedAssemblies)
            {
                s_Types = new Dictionary<string, Type>();
                s_IndexedAssemblies = asms.Length;
                foreach (var asm in asms)
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = Array.FindAll(ex.Types, x => x != null); }
                    catch (Exception) { continue; }
                    foreach (var t in types)
                    {
                        if (!typeof(Object).IsAssignableFrom(t)) continue;
                        foreach (var key in new[] { t.Name, t.FullName })
                            if (key != null && (!s_Types.ContainsKey(key) || t.Namespace == "UnityEngine")) s_Types[key] = t;
                    }
                }
            }
            return s_Types.TryGetValue(typeName, out var found) && baseType.IsAssignableFrom(found) ? found : null;
        }
    }

    // Resources answer from the stock asset registry (StubEngine.Assets).
    public static partial class Resources
    {
        // A built-in resource: from the registry if registered, else a plain named instance.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (StubEngine.LoadAsset(path) is T t) return t;
            // An unknown built-in path gets a new plain instance here, named after the file name
            // without its extension, which is registered under "builtin:" plus the path and reused
            // on later calls, whereas Unity has no object for a path it does not ship.
            string key = "builtin:" + path;
            if (!StubEngine.Assets.ContainsKey(key))
                StubEngine.Assets[key] = () => { var o = (Object)Activator.CreateInstance(typeof(T), true); o.name = Path.GetFileNameWithoutExtension(path); return o; };
            return StubEngine.LoadAsset(key) as T;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(T).IsAssignableFrom(typeof(Shader))) Shader.LoadBuiltIns();
            var r = new List<T>();
            foreach (var o in new List<Object>(Object.s_Live.Values)) if (o is T t && !o.m_Destroyed) r.Add(t);
            return r.ToArray();
        }
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only the single-type constructor exists here, so m_Type1 and m_Type2 stay null, whereas
        /// Unity's attribute also takes two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}

namespace UnityEngine.SceneManagement
{

    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        public string name { get => m_Name ?? ""; set => m_Name = value; }
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // One active scene; LoadScene replaces it (objects not kept by DontDestroyOnLoad are destroyed).
    public static partial class SceneManager
    {
        static Scene s_Active = new Scene { m_Handle = 1, m_Name = "StubScene" };
        static int s_NextHandle = 2;

        public static Scene GetActiveScene() => s_Active;
        internal static void StubReset()
        {
            s_Active = new Scene { m_Handle = 1, m_Name = "StubScene" };
            s_NextHandle = 2;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{

    public partial struct AsyncOperationHandle<TObject>
    {
        internal TObject m_Result;
        internal bool m_Valid;
        public TObject WaitForCompletion() => m_Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // Addressables answer from the stock asset registry (StubEngine.Assets).
    public static partial class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            // The asset is looked up at once by the key's string form, and the handle is always
            // marked valid; when nothing of TObject is found, the result is default and
            // WaitForCompletion returns it, whereas Addressables would report a failed operation.
            var o = StubEngine.LoadAsset(key?.ToString());
            return new AsyncOperationHandle<TObject> { m_Result = o is TObject t ? t : default, m_Valid = true };
        }
    }
}

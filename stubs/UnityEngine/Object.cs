// Stand-in for the engine (UnityEngine): plain replacement so ShivMod runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// This stub defines only HideAndDontSave, while Unity's HideFlags also names None and the
    /// separate flags that HideAndDontSave is built from.
    /// </summary>
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public partial class Object
    {
        static int s_NextId;
        // Every live object by instance id (cleared by StubEngine.Reset).
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();

        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_Live[m_InstanceID] = this;
        }

        public string name { get => GetNameImpl(); set => SetNameImpl(value); }
        internal virtual string GetNameImpl() => m_Name;
        internal virtual void SetNameImpl(string value) { m_Name = value ?? ""; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Compare(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.m_Destroyed;
            if (an) return b.m_Destroyed;
            return a.m_InstanceID == b.m_InstanceID;
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_Destroyed;
        public override bool Equals(object other)
        {
            if (other is Object o) return Compare(this, o);
            return other == null && m_Destroyed;
        }

        // ---- destroy ----
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            StubEngine.QueueDestroy(obj, t);
        }
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is GameObject go) Lifecycle.DestroyGameObject(go);
            else if (obj is Component c) Lifecycle.DestroyComponent(c);
            else
            {
                Lifecycle.Call(obj, "OnDisable");
                Lifecycle.Call(obj, "OnDestroy");
                obj.MarkDestroyed();
            }
        }
        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Live.Remove(m_InstanceID);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- find ----
        static bool IsFindable(Object o)
        {
            if (o.m_Destroyed) return false;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in new List<Object>(s_Live.Values)) if (o is T t && IsFindable(o)) return t;
            return null;
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation);

        internal Object StubShallowClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            copy.m_Destroyed = false;
            s_Live[copy.m_InstanceID] = copy;
            return copy;
        }
    }

    // Deep copy used by Instantiate: hierarchy, components, fields with references into the copy remapped.
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Deep = new Dictionary<Type, bool>();

        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, position, rotation, out _);
            if (original is Component c)
            {
                CloneTree(c.gameObject, parent, position, rotation, out var map);
                return (Object)map[c];
            }
            var copy = original.StubShallowClone();
            var m = new Dictionary<object, object>(new RefEq()) { [original] = copy };
            CopyFields(original, copy, original.GetType(), typeof(Object), m);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(new RefEq());
            var pairs = new List<(Component, Component)>();
            GameObject root = CopyNode(source, null, map, pairs, true);
            foreach (var (s, d) in pairs)
            {
                if (s is Transform st) CopyTransform(st, (Transform)d, map);
                else CopyFields(s, d, s.GetType(), typeof(Component), map);
            }
            foreach (var (s, d) in pairs)
                if (!(s is Transform)) { try { d.StubOnInstantiated(s); } catch (Exception e) { Debug.LogException(e); } }
            root.name = source.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null) rt.SetParentRaw(parent);
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            root.m_Dormant = false;
            Lifecycle.Sync(root);
            return root;
        }

        static GameObject CopyNode(GameObject s, GameObject parent, Dictionary<object, object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            var d = new GameObject(s.name, s.transform.GetType(), isRoot);
            d.m_ActiveSelf = s.m_ActiveSelf;
            d.layer = s.layer;
            d.tag = s.tag;
            d.hideFlags = s.hideFlags;
            map[s] = d;
            map[s.transform] = d.transform;
            pairs.Add((s.transform, d.transform));
            if (parent != null) d.transform.SetParentRaw(parent.transform);
            foreach (var c in s.m_Components.ToArray())
            {
                if (c is Transform || c is null || c.m_Destroyed) continue;
                Component copy = d.CreateComponentRaw(c.GetType());
                if (copy == null) continue;
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in s.transform.m_Children.ToArray())
                CopyNode(child.gameObject, d, map, pairs, false);
            return d;
        }

        static void CopyTransform(Transform s, Transform d, Dictionary<object, object> map)
        {
            d.m_LocalPosition = s.m_LocalPosition;
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            if (s.GetType() != typeof(Transform)) CopyFields(s, d, s.GetType(), typeof(Transform), map);
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (!s_Fields.TryGetValue(t, out var f)) s_Fields[t] = f = t.GetFields(Inst);
            return f;
        }

        // Copies the fields declared by type and its bases up to (not including) stop.
        internal static void CopyFields(object s, object d, Type type, Type stop, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in FieldsOf(t))
                {
                    // Delegates (events, callbacks) are not part of the copy, as in Unity.
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Every instance field is copied here, private and non-serialized ones
                    // included. Unity's Instantiate copies only serialized fields, so in Unity the
                    // other fields of the clone start at their field initializer values.
                    try { f.SetValue(d, CopyValue(f.GetValue(s), map, 0)); }
                    catch (Exception) { }
                }
        }

        static bool NeedsDeep(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return false;
            if (typeof(Object).IsAssignableFrom(t) || t.IsArray || typeof(Delegate).IsAssignableFrom(t)) return !typeof(Delegate).IsAssignableFrom(t);
            if (!t.IsValueType) return true;
            if (s_Deep.TryGetValue(t, out bool r)) return r;
            s_Deep[t] = false;
            r = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType != t && NeedsDeep(f.FieldType)) { r = true; break; }
            return s_Deep[t] = r;
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (!NeedsDeep(t) || v is Delegate || v is Type || depth > 10) return v;
            if (!t.IsValueType && map.TryGetValue(v, out var seen)) return seen;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsValueType)
            {
                object boxed = v;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (NeedsDeep(f.FieldType)) f.SetValue(boxed, CopyValue(f.GetValue(boxed), map, depth + 1));
                return boxed;
            }
            // Generic collection types from System.Collections namespaces, such as dictionaries,
            // queues, stacks and sets, are copied item by item here. Unity does not serialize
            // those types, so its Instantiate does not carry their contents into the clone.
            if (t.IsGenericType && v is IEnumerable e && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var ns = t.Namespace ?? "";
                if (ns.StartsWith("System.Collections"))
                {
                    object n = Activator.CreateInstance(t);
                    map[v] = n;
                    if (v is IDictionary dict)
                    {
                        var nd = (IDictionary)n;
                        foreach (DictionaryEntry de in dict) nd[CopyValue(de.Key, map, depth + 1)] = CopyValue(de.Value, map, depth + 1);
                        return n;
                    }
                    var add = t.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public, null, t.GetGenericArguments().Length == 1 ? t.GetGenericArguments() : Type.EmptyTypes, null)
                              ?? t.GetMethod("Enqueue") ?? t.GetMethod("Push");
                    if (add == null || add.GetParameters().Length != 1) return v;
                    var items = new List<object>();
                    foreach (var item in e) items.Add(CopyValue(item, map, depth + 1));
                    if (add.Name == "Push") items.Reverse();
                    foreach (var item in items) add.Invoke(n, new[] { item });
                    return n;
                }
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System") && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object n = Activator.CreateInstance(t, true);
                // The map gives every field that pointed at one serializable object the same
                // single copy. Unity's serializer, without SerializeReference, gives each field
                // its own separate copy.
                map[v] = n;
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in FieldsOf(bt))
                        if (!f.IsLiteral) f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            // Instances of any other class are shared with the original rather than copied. Unity
            // does not copy such a field at all.
            return v;
        }
    }
}

// Stand-in for the engine (UnityEngine): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;     // prefab template: never active in the scene
        internal bool m_Dormant;     // being built by Instantiate / loaders
        internal bool m_DontDestroyOnLoad, m_Destroying;
        string m_Name;

        /// <summary>
        /// Any int is accepted here, while Unity allows only layers 0 to 31 and reports an error
        /// for others.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), false) { }
        public GameObject(string name, params Type[] components) : this(name, FindTransformType(components), false)
        {
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool dormant)
        {
            m_Name = name ?? "";
            m_Dormant = dormant;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            StubEngine.s_GameObjects.Add(this);
        }
        static Type FindTransformType(Type[] components)
        {
            foreach (var t in components) if (typeof(Transform).IsAssignableFrom(t)) return t;
            return typeof(Transform);
        }

        internal override string GetNameImpl() => m_Name;
        internal override void SetNameImpl(string value) { m_Name = value ?? ""; }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf || m_Dormant) return false;
                var p = m_Transform.m_Parent;
                return p != null ? p.gameObject.activeInHierarchy : !m_IsAsset;
            }
        }
        // True when this object belongs to a prefab template (asset) tree.
        public bool StubIsAssetTree
        {
            get { for (var t = m_Transform; t != null; t = t.m_Parent) if (t.gameObject.m_IsAsset) return true; return false; }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Lifecycle.Sync(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                return m_Transform.ReplaceWith(componentType);
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = CreateComponentRaw(componentType);
            if (c != null && activeInHierarchy) Lifecycle.SyncComponent(c);
            return c;
        }
        internal Component CreateComponentRaw(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent: cannot add a component of type " + type.Name);
                return null;
            }
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (Exception e) { Debug.LogException(e); return null; }
            c.m_GameObject = this;
            m_Components.Add(c);
            StubEngine.RegisterComponent(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        // Depth-first over this object and its children; inactive children are skipped unless asked.
        internal static void Walk(GameObject go, bool includeInactive, bool isRoot, List<GameObject> into)
        {
            // The starting object is always listed, even when inactive, and children are judged
            // only by their own activeSelf; Unity returns components only from objects that are
            // active in the hierarchy.
            if (!isRoot && !includeInactive && !go.m_ActiveSelf) return;
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children) Walk(child.gameObject, includeInactive, false, into);
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<GameObject>();
            Walk(this, includeInactive, true, list);
            foreach (var g in list) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            var list = new List<GameObject>();
            Walk(this, includeInactive, true, list);
            foreach (var g in list) foreach (var c in g.m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                // The object itself is always searched and ancestors are judged only by
                // activeSelf, whereas Unity skips any object that is not active in the hierarchy
                // when includeInactive is false.
                if (t != m_Transform && !includeInactive && !t.gameObject.m_ActiveSelf) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_Started, m_OnEnableCalled, m_Destroying;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetNameImpl() => m_GameObject != null ? m_GameObject.name : "";
        internal override void SetNameImpl(string value) { if (m_GameObject != null) m_GameObject.name = value; }
        /// <summary>
        /// Any string is compared as it stands; Unity reports an error when the tag is not defined
        /// in the project.
        /// </summary>
        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        // Whether life-cycle messages (OnEnable, Update...) apply; Behaviour and Collider answer their enabled flag.
        internal virtual bool StubEnabledState => true;
        // Called on the copy after Instantiate copied the fields (stand-ins may fix up private state).
        protected internal virtual void StubOnInstantiated(Component original) { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Lifecycle.SyncComponent(this); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal override bool StubEnabledState => m_Enabled;
    }
}

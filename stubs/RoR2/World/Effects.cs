// Stand-in for the host game's effect system (RoR2 EffectManager and friends): plain replacement so ShivMod runs here.
using System.Collections.Generic;
using UnityEngine;
using RoR2.Audio;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public partial class EffectDef
    {
        GameObject _prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;
        public string spawnSoundEventName;

        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }

        public GameObject prefab
        {
            get => _prefab;
            set
            {
                _prefab = value;
                prefabEffectComponent = value != null ? value.GetComponent<EffectComponent>() : null;
                prefabVfxAttributes = value != null ? value.GetComponent<VFXAttributes>() : null;
                prefabName = value != null ? value.name : null;
            }
        }
    }

    // The registered effects; content loading hands every pack's effect defs to SetEntries.
    public static partial class EffectCatalog
    {
        static readonly List<EffectDef> entries = new List<EffectDef>();
        static EffectCatalog() { StubEngine.OnReset += entries.Clear; }

        public static void SetEntries(EffectDef[] defs)
        {
            entries.Clear();
            if (defs != null)
                foreach (var def in defs)
                    if (def != null && def.prefab != null) AddEntry(def);
        }

        public static void AddEntry(EffectDef def)
        {
            if (def == null || entries.Contains(def)) return;
            def.index = (EffectIndex)entries.Count;
            entries.Add(def);
            var component = def.prefab != null ? def.prefab.GetComponent<EffectComponent>() : null;
            if (component != null) { component.effectIndex = def.index; def.prefabEffectComponent = component; }
        }

        public static EffectDef GetEffectDef(EffectIndex index)
        {
            return index >= 0 && (int)index < entries.Count ? entries[(int)index] : null;
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            if (prefab == null) return EffectIndex.Invalid;
            for (int i = 0; i < entries.Count; i++) if (entries[i].prefab == prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public int modelChildIndex = -1;
        public NetworkSoundEventIndex networkSoundEventIndex = NetworkSoundEventIndex.Invalid;
        GameObject _root;

        public void SetNetworkedObjectReference(GameObject networkedObject) { _root = networkedObject; }
        public GameObject ResolveNetworkedObjectReference() => _root;

        // The referenced object's child (by ChildLocator index when modelChildIndex is set), or its transform.
        public Transform ResolveChildLocatorTransformReference()
        {
            if (_root == null) return null;
            if (modelChildIndex < 0) return _root.transform;
            var locator = _root.GetComponent<ModelLocator>();
            var model = locator != null && locator.modelTransform != null ? locator.modelTransform : _root.transform;
            var children = model.GetComponent<ChildLocator>();
            return children != null ? children.FindChild(modelChildIndex) : _root.transform;
        }

        public EffectData Clone() => (EffectData)MemberwiseClone();

        public void Reset()
        {
            origin = start = Vector3.zero; rotation = Quaternion.identity; scale = 1f; color = new Color32(255, 255, 255, 255);
            genericFloat = 0f; genericUInt = 0; genericBool = false; modelChildIndex = -1; _root = null;
            networkSoundEventIndex = NetworkSoundEventIndex.Invalid;
        }
    }

    // Placed on effect prefabs; receives its EffectData before Start and applies position, parent, scale and sound.
    public partial class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public bool disregardZScale;
        public string soundName;

        void Start()
        {
            if (effectData == null) return;
            Transform referenced = effectData.ResolveChildLocatorTransformReference();
            if (referenced != null)
            {
                if (positionAtReferencedTransform) { transform.position = referenced.position; transform.rotation = referenced.rotation; }
                if (parentToReferencedTransform) transform.SetParent(referenced, true);
            }
            if (applyScale)
            {
                float s = effectData.scale;
                transform.localScale = new Vector3(s, s, disregardZScale ? transform.localScale.z : s);
            }
            if (!string.IsNullOrEmpty(soundName)) AkSoundEngine.PostEvent(soundName, gameObject);
        }
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        /// <summary>
        /// Only Always exists in this stub, unlike the game, which also has lower priorities that
        /// let effects be skipped when too many are playing.
        /// </summary>
        public enum VFXPriority { Always }
        public VFXPriority vfxPriority;
    }

    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public bool resetAgeOnDisable;
        public float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }

        void OnDisable() { if (resetAgeOnDisable) age = 0f; }
    }

    public static partial class EffectManager
    {
        // One spawned effect, kept for the host to read (what the game showed).
        public partial class StubSpawn
        {
            public string name;
            public EffectIndex index;
            public Vector3 origin;
            public float time;
            public GameObject instance;
            public override string ToString() => name + " at " + origin;
        }

        public static readonly List<StubSpawn> StubSpawned = new List<StubSpawn>();
        static EffectManager() { StubEngine.OnReset += () => StubSpawned.Clear(); }

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null || effectData == null) return;
            EffectIndex index = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (index == EffectIndex.Invalid)
            {
                // Not registered: the host game warns, the effect is still shown locally.
                Debug.LogWarning("EffectManager: " + effectPrefab.name + " is not a registered effect.");
                Spawn(effectPrefab, index, effectData);
                return;
            }
            SpawnEffect(index, effectData, transmit);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || def.prefab == null || effectData == null) return;
            // One host: transmitting to clients and spawning locally both end in this one spawn.
            Spawn(def.prefab, effectIndex, effectData);
            if (!string.IsNullOrEmpty(def.spawnSoundEventName))
                AkSoundEngine.PostEvent(def.spawnSoundEventName, PointSoundObject(effectData.origin));
            if (effectData.networkSoundEventIndex != NetworkSoundEventIndex.Invalid)
                EntitySoundManager.EmitSoundLocal(effectData.networkSoundEventIndex, PointSoundObject(effectData.origin));
        }

        static GameObject Spawn(GameObject prefab, EffectIndex index, EffectData data)
        {
            GameObject instance = Object.Instantiate(prefab, data.origin, data.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component != null) component.effectData = data.Clone();
            StubSpawned.Add(new StubSpawn { name = prefab.name, index = index, origin = data.origin, time = Time.time, instance = instance });
            return instance;
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);

        /// <summary>
        /// transmit is ignored and the sound only plays locally, unlike the game, where a server
        /// call with transmit set also sends the sound to clients.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit) =>
            EntitySoundManager.EmitSoundLocal(soundEventIndex, PointSoundObject(soundPosition));

        // A short-lived object at a point for point sounds.
        static GameObject PointSoundObject(Vector3 position)
        {
            var go = new GameObject("SoundEffect");
            go.transform.position = position;
            go.AddComponent<DestroyOnTimer>().duration = 2f;
            return go;
        }
    }
}

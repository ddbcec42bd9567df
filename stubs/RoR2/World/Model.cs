// Stand-in for the host game's character model, skins, overlays and ragdoll (RoR2 CharacterModel and friends): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Only two levels exist in this stub, unlike the game's VisibilityLevel, which also has
    /// Cloaked and Revealed between Invisible and Visible, so no cloaked or revealed state can
    /// occur here.
    /// </summary>
    public enum VisibilityLevel { Invisible, Visible }

    // A body's model: its renderers get their default material plus the active overlays each frame.
    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        [Serializable]
        public partial struct LightInfo
        {
            public Light light;
            public Color defaultColor;
            public LightInfo(Light light) { this.light = light; defaultColor = light != null ? light.color : Color.white; }
        }

        static Material _fullCrit;
        // The stock red overlay shown at full crit (copied by mods for their own overlays).
        public static Material fullCritMaterial
        {
            get
            {
                if (_fullCrit == null) _fullCrit = LegacyResourcesAPI.Load<Material>("Materials/matFullCrit");
                if (_fullCrit == null) _fullCrit = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matFullCrit" };
                return _fullCrit;
            }
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public LightInfo[] baseLightInfos = new LightInfo[0];
        public bool autoPopulateLightInfos = true;
        public int invisibilityCount;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        public VisibilityLevel visibility => invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;

        void Start()
        {
            if (autoPopulateLightInfos && baseLightInfos.Length == 0)
            {
                var lights = GetComponentsInChildren<Light>();
                baseLightInfos = new LightInfo[lights.Length];
                for (int i = 0; i < lights.Length; i++) baseLightInfos[i] = new LightInfo(lights[i]);
            }
        }

        void LateUpdate() { UpdateMaterials(); }

        public void UpdateMaterials()
        {
            bool visible = visibility != VisibilityLevel.Invisible;
            bool dead = body != null && body.healthComponent != null && !body.healthComponent.alive;
            temporaryOverlays.RemoveAll(o => o == null || o.assignedCharacterModel != this);
            foreach (var info in baseRendererInfos)
            {
                if (info.renderer == null) continue;
                info.renderer.enabled = visible && !(dead && info.hideOnDeath);
                info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
                int overlays = info.ignoreOverlays ? 0 : temporaryOverlays.Count;
                var materials = new Material[1 + overlays];
                materials[0] = info.defaultMaterial != null ? info.defaultMaterial : info.renderer.sharedMaterial;
                for (int i = 0; i < overlays; i++) materials[1 + i] = temporaryOverlays[i].materialInstance;
                info.renderer.sharedMaterials = materials;
            }
        }
    }

    // A timed material layered over a character model (the game's pooled overlay).
    public partial class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration = 1f;
        public float stopwatch;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        public Material originalMaterial;
        public Material materialInstance;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public CharacterModel assignedCharacterModel;
        public int managerIndex = -1;

        public TemporaryOverlayInstance(GameObject owner) { gameObject = owner; }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (characterModel == null) return;
            if (materialInstance == null && originalMaterial != null) materialInstance = new Material(originalMaterial);
            assignedCharacterModel = characterModel;
            if (!characterModel.temporaryOverlays.Contains(this)) characterModel.temporaryOverlays.Add(this);
        }

        public void RemoveFromCharacterModel()
        {
            if (assignedCharacterModel != null) assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
        }

        public void Update(float deltaTime)
        {
            stopwatch += deltaTime;
            if (animateShaderAlpha && materialInstance != null && duration > 0f)
                materialInstance.SetFloat("_ExternalAlpha", alphaCurve.Evaluate(stopwatch / duration));
            if (stopwatch >= duration && (destroyComponentOnEnd || destroyObjectOnEnd))
            {
                if (destroyObjectOnEnd && gameObject != null) UnityEngine.Object.Destroy(gameObject);
                TemporaryOverlayManager.RemoveOverlay(managerIndex);
            }
        }

        public void CleanupEffect()
        {
            RemoveFromCharacterModel();
            materialInstance = null;
        }
    }

    // Owns and ticks every temporary overlay; managerIndex is an overlay's place in the list.
    public static partial class TemporaryOverlayManager
    {
        static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        static Ticker ticker;
        static TemporaryOverlayManager() { StubEngine.OnReset += () => { overlays.Clear(); ticker = null; }; }

        public partial class Ticker : MonoBehaviour
        {
            void Update()
            {
                float dt = Time.deltaTime;
                foreach (var overlay in overlays.ToArray()) if (overlay.managerIndex >= 0) overlay.Update(dt);
            }
        }

        public static TemporaryOverlayInstance AddOverlay(GameObject owner)
        {
            if (ticker == null)
            {
                var go = new GameObject("TemporaryOverlayManager");
                UnityEngine.Object.DontDestroyOnLoad(go);
                ticker = go.AddComponent<Ticker>();
            }
            var instance = new TemporaryOverlayInstance(owner) { managerIndex = overlays.Count };
            overlays.Add(instance);
            return instance;
        }

        public static void RemoveOverlay(int managerIndex)
        {
            if (managerIndex < 0 || managerIndex >= overlays.Count) return;
            var instance = overlays[managerIndex];
            overlays.RemoveAt(managerIndex);
            instance.CleanupEffect();
            instance.managerIndex = -1;
            for (int i = managerIndex; i < overlays.Count; i++) overlays[i].managerIndex = i;
        }
    }

    // Turns the model's bones into a limp physics body when the character dies.
    public partial class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0];
        public Animator animator;
        public bool isRagdolled { get; private set; }

        void Start() { if (animator == null) animator = GetComponent<Animator>(); }

        public void BeginRagdoll(Vector3 force)
        {
            if (isRagdolled) return;
            isRagdolled = true;
            if (animator == null) animator = GetComponent<Animator>();
            if (animator != null) animator.enabled = false;
            foreach (var component in componentsToDisableOnRagdoll) if (component != null) component.enabled = false;
            foreach (var bone in bones)
            {
                if (bone == null) continue;
                bone.gameObject.layer = LayerIndex.ragdoll.intVal;
                var collider = bone.GetComponent<Collider>();
                if (collider != null) collider.enabled = true;
                var rigidbody = bone.GetComponent<Rigidbody>();
                if (rigidbody == null) continue;
                rigidbody.isKinematic = false;
                rigidbody.velocity += force / Mathf.Max(0.01f, rigidbody.mass);
            }
        }
    }

    public partial class SkinDef : ScriptableObject
    {
        [Serializable] public partial struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public partial struct MeshReplacement { public Renderer renderer; public Mesh mesh; }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public SkinDefParams skinDefParams;

        // Applies base skins, then this skin's renderers, activations and meshes to a model
        // instance, finding each object by its path under rootObject.
        public void Apply(GameObject modelObject)
        {
            if (modelObject == null) return;
            foreach (var baseSkin in baseSkins) if (baseSkin != null && baseSkin != this) baseSkin.Apply(modelObject);
            var renderers = skinDefParams != null ? skinDefParams.rendererInfos : rendererInfos;
            var activations = skinDefParams != null ? skinDefParams.gameObjectActivations : gameObjectActivations;
            var meshes = skinDefParams != null ? skinDefParams.meshReplacements : meshReplacements;

            var model = modelObject.GetComponent<CharacterModel>();
            if (renderers != null && renderers.Length > 0 && model != null)
            {
                var mapped = new CharacterModel.RendererInfo[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    mapped[i] = renderers[i];
                    mapped[i].renderer = Map(modelObject, renderers[i].renderer);
                }
                model.baseRendererInfos = mapped;
            }
            if (activations != null)
                foreach (var activation in activations)
                {
                    var target = Map(modelObject, activation.gameObject);
                    if (target != null) target.SetActive(activation.shouldActivate);
                }
            if (meshes != null)
                foreach (var replacement in meshes)
                {
                    var renderer = Map(modelObject, replacement.renderer);
                    if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                    else if (renderer != null)
                    {
                        var filter = renderer.GetComponent<MeshFilter>();
                        if (filter != null) filter.sharedMesh = replacement.mesh;
                    }
                }
        }

        // The object at the same path under modelObject as the given one has under rootObject.
        GameObject Map(GameObject modelObject, GameObject source)
        {
            if (source == null) return null;
            string path = PathUnder(rootObject != null ? rootObject.transform : null, source.transform);
            if (path == null) return source;
            var found = path.Length == 0 ? modelObject.transform : modelObject.transform.Find(path);
            return found != null ? found.gameObject : null;
        }

        T Map<T>(GameObject modelObject, T source) where T : Component
        {
            if (source == null) return null;
            var go = Map(modelObject, source.gameObject);
            return go != null ? go.GetComponent<T>() : null;
        }

        static string PathUnder(Transform root, Transform t)
        {
            if (root == null) return null;
            var parts = new List<string>();
            for (var walk = t; walk != null; walk = walk.parent)
            {
                if (walk == root) { parts.Reverse(); return string.Join("/", parts); }
                parts.Add(walk.name);
            }
            return null;
        }
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public SkinDef.GameObjectActivation[] gameObjectActivations = new SkinDef.GameObjectActivation[0];
        public SkinDef.MeshReplacement[] meshReplacements = new SkinDef.MeshReplacement[0];

        public static SkinDefParams FromSkinDef(SkinDef skinDef)
        {
            var p = CreateInstance<SkinDefParams>();
            if (skinDef == null) return p;
            p.name = skinDef.name + "Params";
            p.rendererInfos = (CharacterModel.RendererInfo[])(skinDef.rendererInfos ?? new CharacterModel.RendererInfo[0]).Clone();
            p.gameObjectActivations = (SkinDef.GameObjectActivation[])(skinDef.gameObjectActivations ?? new SkinDef.GameObjectActivation[0]).Clone();
            p.meshReplacements = (SkinDef.MeshReplacement[])(skinDef.meshReplacements ?? new SkinDef.MeshReplacement[0]).Clone();
            return p;
        }
    }

    // The model's skins; the body's skin index is applied when the model starts.
    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public CharacterModel characterModel;
        public int currentSkinIndex = -1;

        void Awake() { if (characterModel == null) characterModel = GetComponent<CharacterModel>(); }

        void Start()
        {
            if (currentSkinIndex >= 0) return;
            var body = characterModel != null ? characterModel.body : null;
            ApplySkin(body != null ? (int)body.skinIndex : 0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || skins[skinIndex] == null) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}

// src only imports this namespace (using RoR2.HudOverlay); its overlay manager holds it in the assembly.
namespace RoR2.HudOverlay
{
    public static partial class HudOverlayManager { }
}

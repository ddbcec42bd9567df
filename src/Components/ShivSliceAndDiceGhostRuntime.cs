/*
 * Drives the short-lived afterimage ghosts and the thrown-knife visuals for this survivor. A
 * ghost's Begin readies its renderers, animator and an optional stacked RoR2 overlay, then the
 * owner calls Sample with the ghost's age to fade it through an entry and exit envelope. Begin
 * reads the look from ShivSliceAndDiceDashRuntime.DeadlockTrails, and the envelope timings come
 * from a settings object parsed and checked from JSON. The knife side builds disabled runtime
 * templates with converted material copies once at load. Later impacts spawn a burst and, where
 * there is an anchor, a stuck knife, and the server shows each impact locally on a host before
 * broadcasting it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using R2API;
using RoR2;
using ShivMod.Modules;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Must be started with Begin before Sample, because Sample reads settings and the renderer
    /// array that Begin fills. Begin can run again on the same object: renderers and the property
    /// block are cached, and the overlay is stacked only on the first call.
    /// </summary>
    public sealed class ShivSliceAndDiceGhostRuntime : MonoBehaviour
    {
        /// <summary>
        /// Final opacity computed by the last Sample call, for callers to read; this class does not
        /// apply it to any renderer itself.
        /// </summary>
        public float Alpha { get; private set; }
        private Renderer[] renderers;
        private MaterialPropertyBlock properties;
        private ShivSliceAndDiceVisualSettings settings;
        /// <summary>
        /// Peak opacity for non-melee ghosts in the deadlockLook case. The stock echo instead uses
        /// the settings' shadowOpacity, and melee uses a fixed 0.5.
        /// </summary>
        private const float ShadowOpacity = 0.8f;
        /// <summary>
        /// Default non-melee lifetime in seconds when deadlockLook is set and no lifetimeOverride
        /// was given.
        /// </summary>
        private const float ShadowLife = 0.35f;
        private bool melee;
        /// <summary>
        /// A positive value replaces the settings lifetime in Sample. A value of zero or less means
        /// no override.
        /// </summary>
        public float lifetimeOverride;

        // Deadlock look: when the dash publishes Deadlock trails, the ghost
        // material's _Tint/_EdgeColor are recoloured to blue shard tones;
        // otherwise the stock echo colours stay.
        private static readonly Color DeadlockTint = new Color(0.28f, 0.52f, 1f, 1f);
        private static readonly Color DeadlockEdge = new Color(0.8f, 0.95f, 1f, 1f);
        /// <summary>
        /// Exposes the deadlockLook recolour values to other classes so they can match the ghost.
        /// </summary>
        public static Color LookTint
        {
            get { return DeadlockTint; }
        }
        public static Color LookEdge
        {
            get { return DeadlockEdge; }
        }
        private const float DeadlockOpacity = 1f;
        private const float DeadlockMeleeLife = 0.6f;
        private bool deadlockLook;

        // RoR2's Mercenary blue energy overlay (matMercEnergized) stacked on
        // the ghost's mesh renderers. Can be switched off in the config.
        public static ConfigEntry<bool> ror2GlowConfig;
        /// <summary>
        /// Cached once per process by Overlay(), shared by every ghost, and never modified. Each
        /// ghost tints its own copy instead.
        /// </summary>
        private static Material overlay;
        private static bool overlaySearched;
        private Material overlayInstance;
        /// <summary>
        /// Original _TintColor of the instance copy, kept so each Sample can rescale the alpha from
        /// it rather than from an already faded value.
        /// </summary>
        private Color overlayTint;

        /// <summary>
        /// Treated as on when InitConfig has not bound the entry yet, so the glow defaults on
        /// before config setup.
        /// </summary>
        public static bool Ror2Glow
        {
            get { return ror2GlowConfig == null || ror2GlowConfig.Value; }
        }

        /// <summary>
        /// Safe to call more than once: the entry is bound only on the first call.
        /// </summary>
        public static void InitConfig()
        {
            if (ror2GlowConfig != null)
                return;
            ror2GlowConfig = ShivMod.Modules.Config.MyConfig.Bind(
                "Shiv Visuals",
                "Slice and Dice ghost RoR2 glow",
                true,
                "Adds RoR2's Mercenary blue energy overlay to the Full Rage melee " +
                "ghost and Mercenary's blue slash on the enemy it hits (off: Deadlock ghost only).");
        }

        // Only the instance-owned overlay material is destroyed.
        private void OnDestroy()
        {
            if (overlayInstance != null)
                Object.Destroy(overlayInstance);
        }

        /// <summary>
        /// Loads the Mercenary energized material on first call only. overlaySearched is set before
        /// the load, so a failed lookup or exception is logged once and later calls return null
        /// without retrying.
        /// </summary>
        public static Material Overlay()
        {
            if (!overlaySearched)
            {
                overlaySearched = true;
                try
                {
                    overlay = LegacyResourcesAPI.Load<Material>("Materials/matMercEnergized");
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[Shiv Slice and Dice] Mercenary overlay lookup failed: " + e.Message);
                }
                if (overlay == null)
                    Debug.LogWarning("[Shiv Slice and Dice] matMercEnergized not found; ghost keeps the Deadlock material only.");
            }
            return overlay;
        }

        /// <summary>
        /// Order matters: the look and lifetime are settled before the overlay decision, and the
        /// pose is set before Sample(0). At age 0 the entry SmoothStep is 0, so the ghost starts
        /// fully transparent.
        /// </summary>
        public void Begin(ShivSliceAndDiceVisualSettings source, bool playMelee)
        {
            settings = source; melee = playMelee;
            // True when Begin has run on this object before, which stops the overlay from being
            // stacked again on the same renderers.
            bool initialized = renderers != null;
            if (!initialized)
            {
                renderers = GetComponentsInChildren<Renderer>(true);
                properties = new MaterialPropertyBlock();
            }
            // The dash runtime publishes the look for this dash.
            deadlockLook = ShivSliceAndDiceDashRuntime.DeadlockTrails;
            // The same signal sets the lifetime when none is overridden.
            if (deadlockLook && lifetimeOverride <= 0f)
                lifetimeOverride = melee ? DeadlockMeleeLife : ShadowLife;
            // The overlay is added only for the deadlockLook case with the glow config on, and
            // only on the first Begin.
            if (!initialized && deadlockLook && Ror2Glow)
            {
                var shared = Overlay();
                if (shared != null)
                {
                    // Instance: the tint fade below must never touch the shared
                    // overlay material.
                    overlayInstance = new Material(overlay) { name = "Shiv echo ghost Mercenary overlay" };
                    overlayTint = overlayInstance.HasProperty("_TintColor")
                        ? overlayInstance.GetColor("_TintColor")
                        : Color.white;
                }
            }
            // Appends the overlay instance as an extra material slot on mesh and skinned mesh
            // renderers. Example: a renderer with 2 materials ends with 3, the overlay last.
            // Particle, trail and other renderers are skipped.
            if (!initialized && overlayInstance != null)
            {
                foreach (var renderer in renderers)
                {
                    if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                    var shared = renderer.sharedMaterials;
                    var stacked = new Material[shared.Length + 1];
                    shared.CopyTo(stacked, 0);
                    stacked[shared.Length] = overlayInstance;
                    renderer.sharedMaterials = stacked;
                }
            }
            // The ghost is visual only: colliders are disabled, shadows are removed, and trails
            // are cleared so a reused ghost does not draw a streak from its previous position.
            foreach (var collider in GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var renderer in renderers) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
            foreach (var trail in GetComponentsInChildren<TrailRenderer>(true)) trail.Clear();
            var animator = GetComponentInChildren<Animator>(true);
            // A melee ghost needs an Animator with a "FullBody, Override" layer and throws
            // otherwise. A non-melee ghost disables every child animator so its pose stays frozen.
            if (melee)
            {
                if (animator == null) throw new System.InvalidOperationException("Melee ghost Animator missing.");
                animator.enabled = true; animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                int layer = animator.GetLayerIndex("FullBody, Override");
                if (layer < 0) throw new System.InvalidOperationException("Melee ghost override layer missing.");
                animator.CrossFadeInFixedTime("EchoingSlashTest", settings.meleeBlend, layer, 0f);
                // Evaluates the crossfade immediately so the first rendered frame already shows
                // the slash pose, not the pose before it.
                animator.Update(0f);
            }
            else foreach (var childAnimator in GetComponentsInChildren<Animator>(true)) childAnimator.enabled = false;
            Sample(0f);
        }

        /// <summary>
        /// Age is in seconds since Begin. Envelope = SmoothStep(age/entry) × (1 −
        /// SmoothStep((age−exit)/(life−exit))), and it is 0 before 0 or at or after life. With
        /// deadlockLook on a melee ghost, life is 0.6 and exit is 0.3; at age 0.45 the exit term is
        /// SmoothStep(0.5) = 0.5, so Alpha = 1 × 0.5.
        /// </summary>
        public void Sample(float age)
        {
            float life = lifetimeOverride > 0f ? lifetimeOverride : melee ? settings.meleeLifetime : settings.shadowLifetime;
            float entry = melee ? settings.meleeEntry : settings.shadowEntry;
            // Deadlock's envelope: fully opaque for a beat, then vanish.
            float exit = deadlockLook ? life - (melee ? 0.3f : life * 0.75f)
                : melee ? life - settings.meleeExit : settings.shadowExitStart;
            // Stock shadow example with default settings: life 0.14, entry 0.03, exit 0.05. At age
            // 0.095 the exit ratio is 0.045/0.09 = 0.5, so envelope = 0.5 and Alpha = 0.22 × 0.5 =
            // 0.11. Non-melee deadlockLook ghosts start fading at a quarter of life, e.g. 0.0875
            // of 0.35.
            float envelope = age < 0f || age >= life ? 0f
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / entry)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - exit) / (life - exit))));
            // Peak only feeds Alpha and material opacity when deadlockLook is set.
            float peak = melee ? 1f : ShadowOpacity;
            Alpha = (deadlockLook ? peak : melee ? 0.5f : settings.shadowOpacity) * envelope;
            // Overlay opacity rides the same envelope through its tint alpha;
            // the tint is restored from the original value every sample.
            if (overlayInstance != null && overlayInstance.HasProperty("_TintColor"))
            {
                // Example: an original tint alpha of 0.8 at envelope 0.5 is written as 0.4, and
                // the next sample starts again from 0.8.
                var tint = overlayTint;
                tint.a *= envelope;
                overlayInstance.SetColor("_TintColor", tint);
            }
            foreach (var renderer in renderers)
            {
                var material = renderer.sharedMaterial;
                // Melee ghosts keep each material's own _Opacity as their peak. Otherwise, or when
                // the property is absent, the settings' shadowOpacity is used, and deadlockLook
                // overrides both.
                float materialOpacity = melee && material != null && material.HasProperty("_Opacity") ? material.GetFloat("_Opacity") : settings.shadowOpacity;
                if (deadlockLook) materialOpacity = peak;
                // The block is cleared on every renderer so recolour values set for one material
                // never carry over to another renderer. The shared materials themselves are left
                // unchanged.
                properties.Clear(); properties.SetFloat("_Opacity", materialOpacity * envelope);
                if (deadlockLook && material != null)
                {
                    if (material.HasProperty("_Tint")) properties.SetColor("_Tint", DeadlockTint);
                    if (material.HasProperty("_EdgeColor")) properties.SetColor("_EdgeColor", DeadlockEdge);
                }
                renderer.SetPropertyBlock(properties);
            }
        }
    }

    // Slice and Dice visual settings, read from JSON. Version identity and
    // pass counts are checked on parse.
    [System.Serializable]
    public sealed class ShivSliceAndDiceVisualSettings
    {
        [System.Serializable] public struct AlphaKey { public float alpha, time; }
        [System.Serializable] public struct ColorKey { public Color color; public float time; }

        public int version = 1;
        public string bodyBurst;
        public string streaks;
        public string slashMain;
        public string slashDetail;
        public string[] dust;
        public string[] contactSystems;
        /// <summary>
        /// Timings are in seconds and opacities are 0 to 1. Sample reads shadowLifetime,
        /// shadowOpacity, shadowEntry, shadowExitStart and the melee lifetime, entry and exit.
        /// </summary>
        public float shadowLifetime = 0.14f, shadowOpacity = 0.22f, shadowEntry = .03f, shadowExitStart = .05f;
        public float firstShadowDelay = .02f, secondShadowDelay = .28f;
        public float meleeLifetime = .32f, meleeEntry = .05f, meleeExit = .12f, meleeBlend = .04f, echoContactDelay = .12f;
        public float ribbonLifetime, groundLifetime, sourceUnit, groundWidth;
        public float groundTextureSize, offsetMin, offsetMax, radiusMin, radiusMax;
        public float slashLifetime, slashRadius, mainTextureSize, detailTextureSize;
        public Color ribbonEndColor;
        public ShivKillingBlowImpactSettings.Curve ribbonAlpha, ribbonBirthAlpha;
        public ShivKillingBlowImpactSettings.Curve groundSize, groundBirthSize, groundBirthAlpha;
        public ShivKillingBlowImpactSettings.Curve spatialAlpha, spatialSize, slashSize;
        public ColorKey[] slashColors;
        public AlphaKey[] slashAlphas;
        /// <summary>
        /// Throws instead of returning partial settings. The version must be 1, dust and
        /// contactSystems must each hold exactly 6 entries, all eight curves must exist, both slash
        /// key arrays must exist, and both lifetimes must be positive.
        /// </summary>
        public static ShivSliceAndDiceVisualSettings Parse(string json)
        {
            var value = JsonUtility.FromJson<ShivSliceAndDiceVisualSettings>(json);
            if (value == null || value.version != 1 || value.dust == null || value.dust.Length != 6 || value.contactSystems == null || value.contactSystems.Length != 6)
                throw new System.InvalidOperationException("Slice and Dice visual settings identity/pass count differs.");
            // Each curve is built here, once, so later users get curves already prepared by Parse.
            foreach (var curve in new[] { value.ribbonAlpha, value.ribbonBirthAlpha, value.groundSize, value.groundBirthSize, value.groundBirthAlpha, value.spatialAlpha, value.spatialSize, value.slashSize })
            {
                if (curve == null)
                    throw new System.InvalidOperationException("Slice and Dice visual curve missing.");
                curve.Build();
            }
            if (value.slashColors == null || value.slashAlphas == null || value.shadowLifetime <= 0f || value.meleeLifetime <= 0f)
                throw new System.InvalidOperationException("Slice and Dice visual envelope missing.");
            return value;
        }
        /// <summary>
        /// Builds a new Gradient on each call from the colour and alpha key arrays, which Parse has
        /// already checked are present.
        /// </summary>
        public Gradient BuildSlashColor()
        {
            var gradient = new Gradient();
            gradient.SetKeys(System.Array.ConvertAll(slashColors, k => new GradientColorKey(k.color, k.time)),
                System.Array.ConvertAll(slashAlphas, k => new GradientAlphaKey(k.alpha, k.time)));
            return gradient;
        }
    }

    /// <summary>
    /// Keeps its renderer hidden: the flag is set on Awake and OnEnable, and in every LateUpdate it
    /// is set again if anything has cleared it.
    /// </summary>
    public sealed class ShivHiddenRenderer : MonoBehaviour { Renderer hidden; void Awake() { Hide(); } void OnEnable() { Hide(); } void LateUpdate() { if (hidden != null && !hidden.forceRenderingOff) hidden.forceRenderingOff = true; } void Hide() { if (hidden == null) hidden = GetComponent<Renderer>(); if (hidden != null) hidden.forceRenderingOff = true; } }
    public static class ShivTeleportFx
    {
        public const string ProxyName = "Shiv effect mesh proxy";
        /// <summary>
        /// Adds one hidden skinned mesh renderer named ProxyName that shares the animated body's
        /// mesh, bones and materials, and puts it first in baseRendererInfos with overlays ignored.
        /// Returns false for a null model, when the proxy already exists so repeat calls add
        /// nothing, or when no body mesh is found.
        /// </summary>
        public static bool AddProxy(CharacterModel model)
        {
            if (model == null || model.transform.Find(ProxyName) != null) return false;
            var body = ShivModelBones.FindAnimatedBodyMesh(model.transform);
            if (body == null || body.sharedMesh == null) { Debug.LogWarning("[Shiv Teleport] Body renderer not found; RoR2 body effects keep the x100 bones."); return false; }
            var go = new GameObject(ProxyName) { layer = body.gameObject.layer }; go.transform.SetParent(model.transform, false);
            // The proxy uses the body's bone array, so it deforms with the body's bones, while its
            // rootBone is the proxy object itself.
            var proxy = go.AddComponent<SkinnedMeshRenderer>(); proxy.sharedMesh = body.sharedMesh; proxy.bones = body.bones; proxy.rootBone = go.transform;
            proxy.sharedMaterials = body.sharedMaterials; proxy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; proxy.receiveShadows = false;
            proxy.updateWhenOffscreen = false; proxy.forceRenderingOff = true; go.AddComponent<ShivHiddenRenderer>();
            // The proxy entry is placed before the model's existing renderer infos, not after
            // them.
            var list = new System.Collections.Generic.List<CharacterModel.RendererInfo> { new CharacterModel.RendererInfo { renderer = proxy, defaultMaterial = body.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, ignoreOverlays = true } };
            list.AddRange(model.baseRendererInfos); model.baseRendererInfos = list.ToArray();
            return true;
        }
    }
    public static class ShivTemplateLeftovers
    {
        // Identified model-template leftovers are renamed and disabled.
        public static int Rename(GameObject root)
        {
            if (root == null) return 0;
            int count = 0;
            // Walks every transform, including inactive ones, and compares exact names. A match
            // gets a prefix and is deactivated, so a second call no longer matches it and returns
            // 0 for it. Example: a root with meshHenry and meshHenrySword returns 2.
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                foreach (var unused in Names)
                {
                    if (transform.name != unused) continue;
                    transform.name = "ShivUnusedTemplate_" + unused;
                    transform.gameObject.SetActive(false);
                    count++;
                    break;
                }
            }
            return count;
        }
        private static readonly string[] Names = { "meshHenry", "MeshHenryGun", "meshHenrySword" };
    }

    /// <summary>
    /// Runs late in the frame (order 200) so LateUpdate copies the owner's pose after lower-ordered
    /// scripts, including ShivKnifeGhost at 100, have run.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class ShivDetachedParticles : MonoBehaviour
    {
        GameObject carrier;
        ParticleSystem[] emitters;
        /// <summary>
        /// True whenever no trail is running, so StopTrail does nothing before the first Begin.
        /// </summary>
        bool stopped = true;

        /// <summary>
        /// Deactivates the template in place and plays an unparented copy that follows this object,
        /// so the particles live in world space and can outlive this object. A call is ignored
        /// while a copy is still running.
        /// </summary>
        public void Begin(GameObject template)
        {
            if (template == null || (carrier != null && !stopped)) return;
            template.SetActive(false);
            carrier = Object.Instantiate(template, transform.position, transform.rotation);
            carrier.name = template.name + "_Active"; stopped = false;
            emitters = carrier.GetComponentsInChildren<ParticleSystem>(true);
            carrier.SetActive(true);
            // Each emitter is cleared and restarted one by one, without its children, because the
            // array already holds every emitter under the copy.
            foreach (var emitter in emitters) { emitter.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); emitter.Play(false); }
        }
        void LateUpdate()
        {
            if (carrier != null && !stopped) carrier.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
        void OnDisable() => StopTrail();
        void OnDestroy() => StopTrail();
        /// <summary>
        /// Runs from both OnDisable and OnDestroy, and the stopped flag makes it act once. After
        /// it, carrier is null, so a later Begin can start a new trail.
        /// </summary>
        void StopTrail()
        {
            if (carrier == null || stopped) return;
            // Snaps the copy to the owner's final pose, then stops emission but keeps live
            // particles, which can fade for up to 1.35 seconds before the copy is destroyed.
            LateUpdate(); stopped = true;
            foreach (var emitter in emitters) if (emitter != null) emitter.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(carrier, 1.35f);
            carrier = null; emitters = null;
        }
    }

    /// <summary>
    /// LoadGhost must succeed before the other members act, because ready gates PrepareGhost and
    /// Show.
    /// </summary>
    public static class ShivKnifeVisuals
    {
        static GameObject impactTemplate, stuckTemplate;
        /// <summary>
        /// Maps each original material to its single prepared copy across all roots, so a material
        /// shared by the templates and the ghost is copied and converted once.
        /// </summary>
        static readonly Dictionary<Material,Material> materials = new Dictionary<Material,Material>();
        static bool ready, loggedEnemy, loggedWorld;

        /// <summary>
        /// Returns the new ghost when all three assets load. The impact and stuck prefabs become
        /// disabled runtime templates with prepared materials, collision-free layers and an
        /// attachment component. On a missing asset or an exception, ready stays false and the
        /// legacy KnifeGhost is returned. A null bundle returns null.
        /// </summary>
        public static GameObject LoadGhost(AssetBundle bundle)
        {
            if (bundle == null) return null;
            try
            {
                var ghost  = bundle.LoadAsset<GameObject>("ShivV69GameKnifeGhost");
                var impact = bundle.LoadAsset<GameObject>("ShivV69GameKnifeImpact");
                var stuck  = bundle.LoadAsset<GameObject>("ShivV69GameStuckKnife");
                if (ghost != null && impact != null && stuck != null)
                {
                    impactTemplate = PrefabAPI.InstantiateClone(impact, "ShivKnifeImpactRuntimeTemplate", false);
                    stuckTemplate  = PrefabAPI.InstantiateClone(stuck, "ShivStuckKnifeRuntimeTemplate", false);
                    impactTemplate.SetActive(false); stuckTemplate.SetActive(false);
                    PrepareMaterials(impactTemplate); PrepareMaterials(stuckTemplate);
                    SetVisualLayers(impactTemplate); SetVisualLayers(stuckTemplate);
                    stuckTemplate.AddComponent<ShivKnifeAttachment>();
                    ready = true;
                    ShivDebug.Log("[Shiv] Knife visuals loaded from shivassets.");
                    return ghost;
                }
            }
            catch (System.Exception e) { Debug.LogError("[Shiv] Visual setup failed: " + e); }
            ready = false;
            Debug.LogWarning("[Shiv] Knife visual assets missing/unavailable. Build and deploy the new shivassets bundle; the legacy KnifeGhost is retained.");
            return bundle.LoadAsset<GameObject>("KnifeGhost");
        }

        /// <summary>
        /// Called on the ghost after LoadGhost, and does nothing unless LoadGhost set ready. The
        /// ghost component is added only when it is missing, so repeat calls do not stack it.
        /// </summary>
        public static void PrepareGhost(GameObject ghost)
        {
            if (!ready || ghost == null) return;
            PrepareMaterials(ghost);
            ShivKnifeFx.ApplySpiral(ghost);
            if (ghost.GetComponent<ShivKnifeGhost>() == null)
                ghost.AddComponent<ShivKnifeGhost>();
        }

        static void SetVisualLayers(GameObject root)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = LayerIndex.noCollision.intVal;
        }

        /// <summary>
        /// Swaps every material slot for its cached copy. Non-particle renderers whose material has
        /// a Standard-family shader, or whose name marks the source glow, have the copy moved to
        /// HGStandard, keeping albedo, tint and emission.
        /// </summary>
        static void PrepareMaterials(GameObject root)
        {
            var opaque = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    var original = shared[i];
                    if (original == null) continue;
                    if (!materials.TryGetValue(original, out Material copy))
                    {
                        copy = new Material(original) { name = original.name };
                        bool convertKnife = !(renderer is ParticleSystemRenderer);
                        bool sourceGlow = original.name.IndexOf("V69_StuckDaggerSourceGlow", System.StringComparison.Ordinal) >= 0;
                        // Particle renderers keep their own materials; the source glow
                        // and Standard-shader materials move to HGStandard.
                        if (convertKnife && opaque != null && (sourceGlow || (copy.shader != null && copy.shader.name.StartsWith("Standard", System.StringComparison.OrdinalIgnoreCase))))
                        {
                            var albedo = copy.HasProperty("_MainTex") ? copy.GetTexture("_MainTex") : null;
                            var tint = copy.HasProperty("_Color") ? copy.GetColor("_Color") : Color.white;
                            var emission = copy.HasProperty("_EmissionMap") ? copy.GetTexture("_EmissionMap") : null;
                            var emissive = copy.HasProperty("_EmissionColor") ? copy.GetColor("_EmissionColor") : Color.black;
                            copy.shader = opaque; copy.DisableKeyword("DITHER");
                            if (copy.HasProperty("_MainTex")) copy.SetTexture("_MainTex", sourceGlow ? Texture2D.whiteTexture : albedo);
                            if (copy.HasProperty("_Color")) copy.SetColor("_Color", sourceGlow ? new Color(0.14509805f, 0.31764707f, 1f, 1f) : tint);
                            if (copy.HasProperty("_EmTex")) copy.SetTexture("_EmTex", emission != null ? emission : Texture2D.whiteTexture);
                            if (copy.HasProperty("_EmColor")) copy.SetColor("_EmColor", sourceGlow ? new Color(0.11764706f, 0.28235295f, 1f, 1f) : emissive);
                            // Emission stays on only for the source glow or when the original had
                            // the _EMISSION keyword enabled.
                            if (copy.HasProperty("_EmPower")) copy.SetFloat("_EmPower", sourceGlow || original.IsKeywordEnabled("_EMISSION") ? 1f : 0f);
                            if (copy.HasProperty("_DitherOn")) copy.SetFloat("_DitherOn", 0f);
                            if (copy.HasProperty("_Fade")) copy.SetFloat("_Fade", 1f);
                            // 2000 is Unity's opaque Geometry queue, matching the dither-free,
                            // fully faded-in settings above.
                            copy.renderQueue = 2000;
                        }
                        // An unsupported shader is only logged; the copy is still cached and used.
                        if (copy.shader == null || !copy.shader.isSupported)
                            Debug.LogWarning("[Shiv] Material shader unavailable: " + copy.name);
                        materials.Add(original, copy);
                    }
                    shared[i] = copy;
                }
                renderer.sharedMaterials = shared;
                // A trail material is replaced only if the same material was already copied for
                // some slot; it is never copied by itself.
                if (renderer is ParticleSystemRenderer particles && particles.trailMaterial != null && materials.TryGetValue(particles.trailMaterial, out Material trailCopy))
                    particles.trailMaterial = trailCopy;
            }
        }

        // Server side: shows the impact locally on a host, then broadcasts it
        // to the clients.
        public static void ShowImpact(Vector3 point, Vector3 normal, Vector3 incoming, Transform anchor, HurtBox hurtBox, bool hitBody, GameObject shownBy)
        {
            // Does nothing off the server. On a host the impact is shown directly, using the
            // remote path's hurtbox or raycast anchor when none is given, and is then broadcast
            // with the same normal and enemy flag.
            if (!NetworkServer.active) return;
            // A near-zero normal falls back to the reverse of the incoming direction, or to
            // Vector3.back when that is also near zero.
            if (normal.sqrMagnitude < .0001f) normal = incoming.sqrMagnitude > .0001f ? -incoming.normalized : Vector3.back;
            bool enemy = hurtBox != null && hurtBox.healthComponent != null && hurtBox.healthComponent.alive;
            if (NetworkClient.active)
            {
                if (anchor != null) Show(point, normal, incoming, anchor, hitBody, enemy);
                else ShowRemoteImpact(point, normal, incoming, hurtBox, hitBody, enemy);
            }
            ShivNetwork.BroadcastKnifeImpact(point, normal, incoming, hurtBox, hitBody, enemy, shownBy);
        }

        // Local hit: shows the impact on this client only.
        public static void ShowLocal(RaycastHit hit, HurtBox hurtBox, Vector3 incoming)
        {
            if (hit.collider == null) return;
            // The struck collider becomes the anchor, and any hurtbox counts as a body hit even if
            // its owner is dead.
            Vector3 normal = hit.normal.sqrMagnitude > .0001f ? hit.normal.normalized : -incoming.normalized;
            if (normal.sqrMagnitude < .0001f) normal = Vector3.back;
            bool enemy = hurtBox != null && hurtBox.healthComponent != null && hurtBox.healthComponent.alive;
            Show(hit.point, normal, incoming, hit.collider.transform, hurtBox != null, enemy);
        }

        // Client: the server's broadcast. A victim hurtbox anchors the stuck
        // knife directly; a world hit re-raycasts locally at the reported point
        // so the knife attaches to the struck surface.
        public static void ShowRemoteImpact(Vector3 point, Vector3 normal, Vector3 incoming, HurtBox hurtBox, bool hitBody, bool enemy)
        {
            var anchor = hurtBox != null ? hurtBox.transform : null;
            if (anchor == null && !hitBody)
            {
                Vector3 dir = incoming.sqrMagnitude > .0001f ? incoming.normalized : -normal;
                // Casts 1 unit starting 0.5 behind the point, so it covers 0.5 on each side of the
                // reported point, against world geometry only and ignoring triggers. A miss leaves
                // no anchor and therefore no stuck knife.
                if (Physics.Raycast(point - dir * .5f, dir, out var hit, 1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    anchor = hit.collider.transform;
            }
            Show(point, normal, incoming, anchor, hitBody, enemy);
        }

        /// <summary>
        /// Requires ready, and catches every exception so a visual failure never interrupts
        /// gameplay.
        /// </summary>
        static void Show(Vector3 point, Vector3 normal, Vector3 incoming, Transform anchor, bool hitBody, bool enemy)
        {
            if (!ready) return;
            try
            {
                Vector3 direction = incoming.sqrMagnitude > .0001f ? incoming.normalized : -normal;
                // Falls back to right as the up hint when the direction is within about 11 degrees
                // of vertical, keeping LookRotation from getting a nearly parallel up vector.
                Vector3 side = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .98f ? Vector3.right : Vector3.up;
                // A hierarchy-independent burst at the impact point.
                var go = Object.Instantiate(impactTemplate, point + normal * .02f, Quaternion.LookRotation(direction, side));
                go.SetActive(true); Object.Destroy(go, 3f);
                ShivKnifeFx.Impact(point, normal);
                // A stuck knife appears on world hits and on living enemies, never on a dead body,
                // and only when an anchor exists.
                if ((!hitBody || enemy) && anchor != null)
                {
                    var stuck = Object.Instantiate(stuckTemplate);
                    stuck.GetComponent<ShivKnifeAttachment>().Initialize(anchor, point, normal, enemy);
                    stuck.SetActive(true);
                }
                // The first enemy and the first world impact are logged once each.
                if ((enemy && !loggedEnemy) || (!enemy && !loggedWorld))
                {
                    ShivDebug.Log("[Shiv] Knife impact: " + (enemy ? "enemy; blood enabled" : "world/dead target"));
                    if (enemy) loggedEnemy = true; else loggedWorld = true;
                }
            }
            catch (System.Exception e) { Debug.LogError("[Shiv] Visual impact failed; gameplay continues: " + e); }
        }
    }

    [DefaultExecutionOrder(100)]
    public sealed class ShivKnifeGhost : MonoBehaviour
    {
        ShivDetachedParticles trail;

        void OnEnable() => BeginTrail();
        void Start() => BeginTrail();

        void BeginTrail()
        {
            // Outside a run, or without the source child, no trail is started. OnEnable and Start
            // can both reach Begin, and Begin ignores the second call while its trail is running.
            if (RoR2.Run.instance == null) return;
            var source = transform.Find("V69_FlyingRopes_SourceDATA");
            if (source == null) return;
            if (trail == null) trail = GetComponent<ShivDetachedParticles>();
            if (trail == null) trail = gameObject.AddComponent<ShivDetachedParticles>();
            trail.Begin(source.gameObject);
        }
    }
}

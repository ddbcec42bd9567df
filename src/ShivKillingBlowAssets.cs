/*
 * Loads the killing-blow trail, cast, swing and impact effect prefabs from an asset bundle and
 * stores them in static fields. The trail prefab is stored as loaded. Cast, swing and impact each
 * get their settings parsed, their objects moved to the no-collision layer, and networking,
 * lifetime, priority and effect components attached before they are registered as effect defs.
 * Each of these three is set up on its own: if its assets are missing, a warning is logged, its
 * field stays null and the others still load. Init returns at once when the trail prefab is
 * already set or the bundle is null.
 */
using RoR2;
using ShivMod.Modules;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivKillingBlowAssets
    {
        public static GameObject killingBlowTrailPrefab;
        public static GameObject killingBlowImpactPrefab;
        public static GameObject killingBlowCastPrefab;
        public static GameObject killingBlowSwingPrefab;

        public static void Init(AssetBundle assetBundle)
        {
            // The trail prefab being set marks that Init has already loaded the effects.
            if (killingBlowTrailPrefab != null)
                return;
            if (assetBundle == null)
                return;

            // The trail prefab gets no added components or effect def here; it is only stored.
            killingBlowTrailPrefab = assetBundle.LoadAsset<GameObject>("ShivKillingBlowTrail");
            InitCastEffect(assetBundle);
            InitSwingEffect(assetBundle);

            GameObject impactPrefab = assetBundle.LoadAsset<GameObject>("ShivKillingBlowImpactGame1");
            TextAsset asset = assetBundle.LoadAsset<TextAsset>("ShivKillingBlowImpactSettings");
            // When either asset is missing, killingBlowImpactPrefab stays null and the method
            // returns after the cast and swing setup has already run.
            if (impactPrefab == null || asset == null)
            {
                Debug.LogWarning("[ShivKillingBlow Impact] Impact assets missing; using the existing hit effect.");
                return;
            }

            ShivKillingBlowImpactSettings.Parse(asset.text);
            // Passing true includes inactive children, and the root's own Transform is also
            // returned, so every object in the prefab ends up on the no-collision layer.
            foreach (Transform descendant in impactPrefab.GetComponentsInChildren<Transform>(true))
                descendant.gameObject.layer = LayerIndex.noCollision.intVal;

            // NetworkIdentity together with EffectComponent lets RoR2's effect system spawn this
            // prefab as a networked effect.
            impactPrefab.AddComponent<NetworkIdentity>();
            // The impact instance destroys itself 2.2 seconds after it spawns.
            impactPrefab.AddComponent<DestroyOnTimer>().duration = 2.2f;
            // Always priority keeps the game's effect limiting from skipping this burst.
            impactPrefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            EffectComponent effect = impactPrefab.AddComponent<EffectComponent>();
            // Only the impact applies the scale passed in its effect data; the cast and swing set
            // this to false.
            effect.applyScale = true;
            // Left Invalid here, because the effect catalog assigns the index once the def is
            // registered.
            effect.effectIndex = EffectIndex.Invalid;
            // With both flags false, the effect stays where it was spawned and does not follow a
            // referenced transform.
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = false;

            // The runtime gets the raw settings text and the world layer mask, which it can use
            // for ground queries.
            ShivKillingBlowImpactRuntime runtime = impactPrefab.AddComponent<ShivKillingBlowImpactRuntime>();
            runtime.settingsAsset = asset;
            runtime.groundMask = LayerIndex.world.mask;

            // The def is registered before the prefab is published in the static field, so a
            // non-null field means registration has already happened.
            Content.CreateAndAddEffectDef(impactPrefab);
            killingBlowImpactPrefab = impactPrefab;
            ShivDebug.Log("[ShivKillingBlow Impact] Impact burst loaded and registered from shivassets.");
        }

        private static void InitCastEffect(AssetBundle assetBundle)
        {
            GameObject castPrefab = assetBundle.LoadAsset<GameObject>("ShivKillingBlowCastGame1");
            TextAsset asset = assetBundle.LoadAsset<TextAsset>("ShivKillingBlowCastGameSettings");
            if (castPrefab == null || asset == null)
            {
                Debug.LogWarning("[ShivKillingBlow Cast] Cast assets missing; existing lunge remains available.");
                return;
            }

            // The cast settings are parsed before the prefab is set up, the same order the impact
            // uses.
            ShivKillingBlowCastSettings.Parse(asset.text);
            foreach (Transform descendant in castPrefab.GetComponentsInChildren<Transform>(true))
                descendant.gameObject.layer = LayerIndex.noCollision.intVal;

            castPrefab.AddComponent<NetworkIdentity>();
            // The cast rings last 0.65 seconds, much shorter than the 2.2-second impact.
            castPrefab.AddComponent<DestroyOnTimer>().duration = 0.65f;
            castPrefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            EffectComponent effect = castPrefab.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.effectIndex = EffectIndex.Invalid;
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = false;

            ShivKillingBlowCastRuntime runtime = castPrefab.AddComponent<ShivKillingBlowCastRuntime>();
            runtime.settingsAsset = asset;
            runtime.groundMask = LayerIndex.world.mask;

            Content.CreateAndAddEffectDef(castPrefab);
            killingBlowCastPrefab = castPrefab;
            ShivDebug.Log("[ShivKillingBlow Cast] Cast rings and red light loaded and registered from shivassets.");
        }

        private static void InitSwingEffect(AssetBundle assetBundle)
        {
            GameObject swingPrefab = assetBundle.LoadAsset<GameObject>("ShivKillingBlowSwingGame1");
            TextAsset asset = assetBundle.LoadAsset<TextAsset>("ShivKillingBlowSwingSettings");
            Material dark = assetBundle.LoadAsset<Material>("ShivKillingBlowSwingDark");
            Material bright = assetBundle.LoadAsset<Material>("ShivKillingBlowSwingBright");
            Material glow = assetBundle.LoadAsset<Material>("ShivKillingBlowSwingGlow");
            // All five assets are required; if any one is missing, the swing prefab and the
            // effect's static settings and materials are left unset.
            if (swingPrefab == null || asset == null || dark == null || bright == null || glow == null)
            {
                Debug.LogWarning("[ShivKillingBlow Swing] Execute swing assets missing; execute Slash plays without it.");
                return;
            }

            // Unlike cast and impact, the swing keeps its settings and materials in static fields
            // on the effect class, where every spawned instance reads them.
            ShivKillingBlowSwingEffect.settings = JsonUtility.FromJson<ShivKillingBlowSwingSettings>(asset.text);
            ShivKillingBlowSwingEffect.darkMaterial = dark;
            ShivKillingBlowSwingEffect.brightMaterial = bright;
            ShivKillingBlowSwingEffect.glowMaterial = glow;
            // Only the root object's layer is changed for the swing, while cast and impact move
            // every descendant.
            swingPrefab.layer = LayerIndex.noCollision.intVal;
            swingPrefab.AddComponent<NetworkIdentity>();
            // Each swing instance is destroyed after one second.
            swingPrefab.AddComponent<DestroyOnTimer>().duration = 1f;
            swingPrefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            EffectComponent effect = swingPrefab.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.effectIndex = EffectIndex.Invalid;
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = false;
            swingPrefab.AddComponent<ShivKillingBlowSwingEffect>();

            Content.CreateAndAddEffectDef(swingPrefab);
            killingBlowSwingPrefab = swingPrefab;
            ShivDebug.Log("[ShivKillingBlow Swing] Execute swing loaded and registered from shivassets.");
        }
    }
}

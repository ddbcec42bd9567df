/*
 * Builds the Bloodletting effect prefabs from an asset bundle and keeps them in static fields.
 * Init loads the full Rage aura and relic prefabs as they are. It then turns the cast prefab into
 * a registered effect: it parses the cast's JSON settings, wires the rope LineRenderers and copies
 * the scaled settings into ShivBloodlettingCastVisual. The purge prefab, when present, gets the
 * same effect setup but no cast visual. If the cast prefab or its settings are missing, Init logs
 * a warning and returns, leaving castPrefab and purgePrefab null.
 */
using RoR2;
using ShivMod.Modules;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivBloodlettingAssets
    {
        public static GameObject castPrefab;
        public static GameObject purgePrefab;
        public static GameObject fullRagePrefab;
        public static GameObject fullRageRelicPrefab;

        public static void Init(AssetBundle bundle)
        {
            // A set castPrefab marks a finished Init, so later calls do nothing; a failed run
            // leaves it null, so a later call tries again.
            if (bundle == null || castPrefab != null) return;
            fullRagePrefab = bundle.LoadAsset<GameObject>("ShivFullRageAuraGame1");
            fullRageRelicPrefab = bundle.LoadAsset<GameObject>("ShivFullRageRelicGame1");
            // The Game2 purge visual is preferred, and Game1 is the fallback.
            GameObject purgeVisual = bundle.LoadAsset<GameObject>("ShivBloodlettingPurgeGame2");
            if (purgeVisual == null) purgeVisual = bundle.LoadAsset<GameObject>("ShivBloodlettingPurgeGame1");
            GameObject prefab = bundle.LoadAsset<GameObject>("ShivBloodlettingCastGame1");
            var settings = bundle.LoadAsset<TextAsset>("ShivBloodlettingCastGameSettings");
            if (prefab == null || settings == null)
            {
                Debug.LogWarning("[Shiv Bloodletting] Visual assets unavailable; Bloodletting gameplay remains active.");
                return;
            }
            // Parse throws on incomplete settings, which ends Init before any effect is
            // registered.
            var config = ShivBloodlettingCastSettings.Parse(settings.text);
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = LayerIndex.noCollision.intVal;
            prefab.AddComponent<NetworkIdentity>();
            prefab.AddComponent<DestroyOnTimer>().duration = 1.05f;
            prefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            EffectComponent effect = prefab.AddComponent<EffectComponent>();
            effect.applyScale = false; effect.effectIndex = EffectIndex.Invalid;
            effect.parentToReferencedTransform = false; effect.positionAtReferencedTransform = false;
            prefab.AddComponent<ShivBloodlettingFollowVisual>();
            ShivBloodlettingCastVisual cast = prefab.AddComponent<ShivBloodlettingCastVisual>();
            // Parse fixes count at 30, so children named Native radial rope 1 to 30, each with a
            // LineRenderer, must exist, or Init throws.
            cast.ropes = new LineRenderer[config.count];
            for (int index = 0; index < cast.ropes.Length; index++)
            {
                Transform child = prefab.transform.Find("Native radial rope " + (index + 1));
                if (child == null || (cast.ropes[index] = child.GetComponent<LineRenderer>()) == null) throw new System.InvalidOperationException("Bloodletting cast rope is missing: " + (index + 1));
            }
            var keys = new Keyframe[config.alphaKeys.Length];
            for (int index = 0; index < keys.Length; index++) keys[index] = new Keyframe(config.alphaKeys[index].time, config.alphaKeys[index].value);
            cast.alpha = new AnimationCurve(keys); cast.lifetime = config.lifetime;
            // Distances come in source units and are scaled by sourceUnit: radius 4 with
            // sourceUnit 0.25 becomes 1. Rotation rate and particle count stay unscaled.
            cast.radius = config.radius * config.sourceUnit; cast.speed = config.speed * config.sourceUnit;
            cast.height = config.offsetZ * config.sourceUnit; cast.warpHeight = config.warpZ * config.sourceUnit;
            cast.rotationRate = config.rotationRate; cast.particlesPerOrbit = config.particlesPerOrbit;
            // Colors are stored as 0–255 channels, so [255, 51, 0] becomes (1, 0.2, 0).
            cast.startColor = new Color(config.startColor[0] / 255f, config.startColor[1] / 255f, config.startColor[2] / 255f);
            cast.endColor = new Color(config.endColor[0] / 255f, config.endColor[1] / 255f, config.endColor[2] / 255f);
            Content.CreateAndAddEffectDef(prefab);
            // Set only after the effect is registered, because this field is the guard Init
            // checks.
            castPrefab = prefab;
            if (purgeVisual != null)
            {
                foreach (Transform transform in purgeVisual.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = LayerIndex.noCollision.intVal;
                purgeVisual.AddComponent<NetworkIdentity>();
                purgeVisual.AddComponent<DestroyOnTimer>().duration = 2.15f;
                purgeVisual.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
                EffectComponent purgeEffect = purgeVisual.AddComponent<EffectComponent>();
                purgeEffect.applyScale = false; purgeEffect.effectIndex = EffectIndex.Invalid;
                purgeEffect.parentToReferencedTransform = false; purgeEffect.positionAtReferencedTransform = false;
                purgeVisual.AddComponent<ShivBloodlettingFollowVisual>();
                Content.CreateAndAddEffectDef(purgeVisual); purgePrefab = purgeVisual;
            }
            ShivDebug.Log("[Shiv Bloodletting] Radial cast visual registered.");
        }
    }
}

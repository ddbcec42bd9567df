/*
 * Builds the tracer, alt tracer and impact prefabs once at setup. Each carries an EffectComponent,
 * a DestroyOnTimer and a ShivGunFxEffect flagged for its kind, and is registered as an effect def
 * so that ShivGunFxEffect can replay ShivGunFx.Tracer or Impact from the effect data.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace ShivMod.Survivors.Shiv.Components
{
    // runtime prefabs for ShivGunFx visual-only EffectComponents
    public static class ShivGunFxAssets
    {
        public static GameObject tracer, tracerAlt, impact;

        public static void Init()
        {
            // Returning when tracer exists keeps repeated calls from creating and registering
            // duplicate prefabs.
            if (tracer != null) return;
            tracer = Make("ShivGunTracer", isTracer: true, alt: false);
            tracerAlt = Make("ShivGunTracerAlt", isTracer: true, alt: true);
            impact = Make("ShivGunImpact", isTracer: false, alt: false);
        }

        static GameObject Make(string name, bool isTracer, bool alt)
        {
            // prefab cloned without network registration
            var proto = new GameObject(name);
            // The prefab is cloned without network registration, and the prototype is then
            // destroyed so only the clone remains.
            var prefab = PrefabAPI.InstantiateClone(proto, name, registerNetwork: false);
            Object.Destroy(proto);
            prefab.layer = LayerIndex.noCollision.intVal;

            var ec = prefab.AddComponent<EffectComponent>();
            ec.applyScale = false;
            ec.parentToReferencedTransform = false;
            ec.positionAtReferencedTransform = false;
            ec.soundName = "";
            var attr = prefab.AddComponent<VFXAttributes>();
            attr.vfxPriority = VFXAttributes.VFXPriority.Always;
            var timer = prefab.AddComponent<DestroyOnTimer>();
            timer.duration = 1f; // EffectManager fallback, ShivGunFxEffect.Update destroys first

            var fxEffect = prefab.AddComponent<ShivGunFxEffect>();
            fxEffect.tracer = isTracer;
            fxEffect.alt = alt;

            // Registers the prefab as an effect def so it can be spawned as an effect.
            ShivMod.Modules.Content.CreateAndAddEffectDef(prefab);
            return prefab;
        }
    }
}

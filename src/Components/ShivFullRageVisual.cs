/*
 * Shows the Full Rage effects while the body carries the full-rage visual buff, and acts only when
 * that buff appears or goes. When it appears, the aura prefab (unless the Deadlock look is on) and
 * the relic prefab are parented to the model, or to this object if there is no model, and the rage
 * effect starts from the relic bone. When it goes, the aura is destroyed at once, while the relic
 * stops emitting and is destroyed after a fade. Every LateUpdate, after animation, the relic and
 * each found aura emitter are moved to their bones' positions.
 */
using ShivMod.Survivors.Shiv;
using RoR2;
using RoR2.HudOverlay;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    // Full Rage adornments: the aura prefab's torso glow, red sparks and shoulder glow pinned to
    // their bones (skipped with the Deadlock look), plus the relic glow on the reliquary_end bone.
    public sealed class ShivFullRageVisual : MonoBehaviour
    {
        /// <summary>
        /// Slot i holds the aura child named auraEmitters[i] and the bone named auraBones[i]. If
        /// either is null, that emitter stays where the prefab put it.
        /// </summary>
        readonly Transform[] emitters = new Transform[3];
        readonly Transform[] emitterBones = new Transform[3];
        static readonly string[] auraEmitters =
        {
            "Full Rage torso glow",
            "Full Rage red sparks",
            "Full Rage shoulder glow",
        };
        static readonly string[] auraBones = { "reliquary_end", "spine_0", "spine_2" };
        RoR2.CharacterBody body;
        GameObject aura;
        GameObject relic;
        Transform relicBone;
        /// <summary>
        /// Limits the missing-bone warning to one per component, however many times Rage starts.
        /// </summary>
        bool relicMissingReported;
        /// <summary>
        /// Last applied state, so setup and teardown run once per buff change instead of every
        /// frame.
        /// </summary>
        bool shown;
        ShivRageFx rageFx;
        const float relicFadeSeconds = 2f;

        void Awake()
        {
            body = GetComponent<RoR2.CharacterBody>();
        }

        void LateUpdate()
        {
            bool shouldShow = body != null && ShivBuffs.fullRageVisualBuff != null && body.HasBuff(ShivBuffs.fullRageVisualBuff)
                && ShivBloodlettingAssets.fullRagePrefab != null;
            if (shouldShow && !shown)
            {
                shown = true;
                Transform parent = body.modelLocator != null ? body.modelLocator.modelTransform : transform;
                // A locator can exist while its modelTransform is still null.
                if (parent == null) parent = transform;
                if (!ShivRageFx.DeadlockLook)
                {
                    aura = Instantiate(ShivBloodlettingAssets.fullRagePrefab, parent);
                    aura.transform.localPosition = Vector3.zero;
                    aura.transform.localRotation = Quaternion.identity;
                    aura.name = "Shiv full Rage visual";
                    for (int i = 0; i < auraEmitters.Length; i++)
                    {
                        emitters[i] = aura.transform.Find(auraEmitters[i]);
                        emitterBones[i] = auraBones[i] == "reliquary_end"
                            ? ShivModelBones.FindRelicFx(parent)
                            : ShivModelBones.FindAnimated(parent, auraBones[i]);
                    }
                }
                SpawnRelic(parent);
                // The rage effect needs the relic bone. Without it, only the aura shows, if it was
                // spawned. The model's x scale is passed as the effect's size.
                if (relicBone != null) rageFx = ShivRageFx.Begin(relicBone, parent.localScale.x);
            }
            else if (!shouldShow && shown)
            {
                shown = false;
                if (aura != null) Destroy(aura);
                aura = null;
                ReleaseRelic();
                if (rageFx != null) rageFx.End();
                rageFx = null;
            }
            // Relic rides by position only: rotating its emitter with the head would swing the
            // live particles around with it.
            if (relic != null && relicBone != null)
                relic.transform.position = relicBone.position;
            if (aura != null)
                for (int i = 0; i < emitters.Length; i++)
                    if (emitters[i] != null && emitterBones[i] != null)
                        emitters[i].position = emitterBones[i].position;
        }

        void SpawnRelic(Transform model)
        {
            if (ShivBloodlettingAssets.fullRageRelicPrefab == null) return;
            Transform bone = ShivModelBones.FindRelicFx(model);
            if (bone == null)
            {
                if (!relicMissingReported)
                    Debug.LogWarning("[Shiv Rage Relic] reliquary_end bone not found; relic glow skipped.");
                relicMissingReported = true;
                return;
            }
            relicBone = bone;
            relic = Instantiate(ShivBloodlettingAssets.fullRageRelicPrefab, model);
            relic.transform.position = bone.position;
            relic.transform.localRotation = Quaternion.identity;
            relic.name = "Shiv full Rage relic";
        }

        void ReleaseRelic()
        {
            if (relic == null) return;
            // StopEmitting lets live particles finish, and the include-inactive flag also reaches
            // disabled children. The particles get relicFadeSeconds to die out, and clearing relic
            // stops the per-frame pinning and keeps OnDestroy from destroying it a second time.
            foreach (ParticleSystem particles in relic.GetComponentsInChildren<ParticleSystem>(true))
                particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Destroy(relic, relicFadeSeconds);
            relic = null;
        }

        void OnDestroy()
        {
            // Teardown here is immediate, with no fade, because the component itself is going
            // away.
            if (aura != null) Destroy(aura);
            if (relic != null) Destroy(relic);
            if (rageFx != null) rageFx.End();
        }
    }
}

/*
 * A spawned effect waits until its EffectData resolves to a networked object with a CharacterBody.
 * It then finds its named child transforms, looks up the relic bone through ShivModelBones, and
 * starts its purge particle bursts once. After that, Update keeps the effect root at the body's
 * feet, and LateUpdate snaps the glow, ring, pulse and flare children onto the bone. The
 * DefaultExecutionOrder of -100 makes these callbacks run ahead of scripts with the default order.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Keeps the marked relic attached to her, moving every visual effect
    /// onto the relic bone in LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ShivBloodlettingFollowVisual : MonoBehaviour
    {
        EffectComponent effect;
        CharacterBody body;
        Transform relicBone;
        Transform relicGlow;
        Transform relicRing;
        Transform warpPulse;
        Transform relicFlare;

        void Update()
        {
            // Setup is retried on every Update until a body resolves. If the body is later
            // destroyed, this check passes again and setup runs again.
            if (!body)
            {
                if (!effect)
                {
                    effect = GetComponent<EffectComponent>();
                }

                if (!effect || effect.effectData == null)
                {
                    return;
                }

                GameObject targetObject = effect.effectData.ResolveNetworkedObjectReference();
                if (!targetObject)
                {
                    return;
                }

                body = targetObject.GetComponent<CharacterBody>();
                if (!body)
                {
                    return;
                }

                // transform.Find with a plain name searches only direct children. Any child that
                // is absent stays null, and LateUpdate skips it.
                relicGlow = transform.Find("Deferred damage relic glow");
                relicRing = transform.Find("Deferred damage relic ring");
                warpPulse = transform.Find("Deferred damage warp pulse");
                relicFlare = transform.Find("Deferred damage relic flare");

                Transform model = body.modelLocator != null
                    ? body.modelLocator.modelTransform
                    : null;
                // If no bone is found, LateUpdate returns early and the four children stay where
                // the prefab placed them.
                relicBone = ShivModelBones.FindRelicFx(model);
                StartModelPurge(model);
            }

            // Keep the attached effect at foot level.
            if (body)
            {
                transform.position = body.footPosition;
            }
        }

        /// <summary>
        /// Runs in LateUpdate so the children follow the bone in the pose the animation has just
        /// set.
        /// </summary>
        void LateUpdate()
        {
            if (!relicBone)
            {
                return;
            }

            if (relicGlow)
            {
                relicGlow.position = relicBone.position;
            }

            if (relicRing)
            {
                relicRing.position = relicBone.position;
            }

            if (warpPulse)
            {
                warpPulse.position = relicBone.position;
            }

            if (relicFlare)
            {
                relicFlare.position = relicBone.position;
            }
        }

        /// <summary>
        /// Handles up to four children named with the suffixes 0 to 3. When a skinned body mesh is
        /// found, each burst emits from that mesh's surface. Otherwise the burst is lifted 1.4
        /// units and emits from a sphere of radius 0.45.
        /// </summary>
        void StartModelPurge(Transform model)
        {
            SkinnedMeshRenderer bodyMesh = ShivModelBones.FindAnimatedBodyMesh(model);
            for (int i = 0; i < 4; i++)
            {
                Transform purgeObject = transform.Find(
                    "Deferred damage model purge " + i);
                if (!purgeObject)
                {
                    continue;
                }

                ParticleSystem burst = purgeObject.GetComponent<ParticleSystem>();
                if (!burst)
                {
                    continue;
                }

                ParticleSystem.ShapeModule shape = burst.shape;
                if (bodyMesh)
                {
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = bodyMesh;
                }
                else
                {
                    purgeObject.localPosition = Vector3.up * 1.4f;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.45f;
                }

                shape.enabled = true;
                burst.Play();
            }
        }
    }
}

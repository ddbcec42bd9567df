/*
 * Delays a single extra hit on one enemy and can show a ghost of the attacker beside it. The
 * creator adds the component, sets showGhost, then calls Initialize, which stores the hit data and
 * clamps the timings. FixedUpdate waits out the delay, checks the target once, spawns the ghost,
 * deals the damage through ApplyEchoDamage, and keeps the ghost tracking the target until the
 * visual time runs out. Elapsed time, the started and applied flags and the last known target
 * position carry state from tick to tick. The component destroys itself when it finishes or is
 * cancelled, and OnDestroy takes the ghost with it.
 */
using UnityEngine;
using RoR2;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    public class ShivSliceAndDiceEcho : MonoBehaviour
    {
        /// <summary>
        /// Read only inside SpawnGhostVisual, so it must be set before the delay ends. SliceAndDice
        /// turns it on for one chosen target per cast, so several echoes do not each show a ghost.
        /// </summary>
        public bool showGhost = true;

        private GameObject attacker;
        private TeamIndex attackerTeam;
        private HealthComponent target;

        private Vector3 echoDirection;
        private float damage;
        private float procCoefficient;
        private bool crit;

        private float delay;
        private float visualDuration;
        private float elapsed;

        private bool echoStarted;
        private bool echoDamageApplied;

        private GameObject ghostVisual;
        /// <summary>
        /// Difference between the attacker's root and its core position. It is added to every ghost
        /// placement, so the ghost's root sits relative to the target's core the way the attacker's
        /// root sits relative to its own core.
        /// </summary>
        private Vector3 ghostPositionOffset;
        private float ghostDistance;
        /// <summary>
        /// Kept between ticks so the ghost stays at the last known spot once the target dies or its
        /// position cannot be read.
        /// </summary>
        private Vector3 lastTargetPosition;

        /// <summary>
        /// Must run before the first FixedUpdate, because a zero delay lets the echo fire on that
        /// tick. It also resets the timers and flags.
        /// </summary>
        public void Initialize(
            GameObject attackerObject,
            TeamIndex team,
            HealthComponent echoTarget,
            Vector3 direction,
            float echoDamage,
            float echoProcCoefficient,
            bool isCrit,
            float startDelay,
            float ghostVisualDuration,
            float distanceFromTarget)
        {
            attacker = attackerObject;
            attackerTeam = team;
            target = echoTarget;

            echoDirection = direction;
            // The vertical part is dropped so the ghost offset and facing stay on the horizontal
            // plane, even for a dash aimed up or down.
            echoDirection.y = 0f;

            if (echoDirection.sqrMagnitude > 0.001f)
            {
                echoDirection.Normalize();
            }
            else
            {
                // A direction that is vertical or zero has nothing left after flattening, so world
                // forward is used to keep the later LookRotation calls valid.
                echoDirection = Vector3.forward;
            }

            damage = echoDamage;
            procCoefficient = echoProcCoefficient;
            crit = isCrit;

            // Inputs are clamped. A delay of -1 becomes 0 and fires on the first tick. A visual
            // duration of 0.01 becomes 0.05, so the ghost lasts at least that long. A negative
            // distance becomes 0, which places the ghost at the target's core plus the offset.
            delay = Mathf.Max(0f, startDelay);
            visualDuration = Mathf.Max(0.05f, ghostVisualDuration);
            ghostDistance = Mathf.Max(0f, distanceFromTarget);

            elapsed = 0f;
            echoStarted = false;
            echoDamageApplied = false;
            ghostPositionOffset = Vector3.zero;

            if (attacker != null)
            {
                CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();

                if (attackerBody != null)
                {
                    // With no body the offset stays zero, and the ghost is placed from the
                    // target's core alone.
                    ghostPositionOffset = attacker.transform.position - attackerBody.corePosition;
                }
            }
        }

        private void FixedUpdate()
        {
            using (ShivPerf.Scope _ = ShivPerf.Time("echo hits"))
                FixedUpdateTimed();
        }

        private void FixedUpdateTimed()
        {
            // Time counts from the first tick after the component is added, so the delay is
            // measured in physics steps. With a 0.02 step and a 0.25 delay, the echo starts on the
            // 13th tick, at 0.26.
            elapsed += Time.fixedDeltaTime;

            if (!echoStarted)
            {
                if (elapsed < delay)
                {
                    return;
                }

                // The target is checked only once, when the delay ends. A target that has died or
                // shares the attacker's team by then cancels the echo, with no damage and no
                // ghost.
                if (!IsTargetValidAndAlive())
                {
                    if (SliceAndDice.debugEcho)
                    {
                        ShivDebug.Log("[Shiv Echoing Slash] Ghost cancelled: target died before echo appeared.");
                    }

                    Destroy(this);
                    return;
                }

                if (!TryGetTargetPosition(out lastTargetPosition))
                {
                    Destroy(this);
                    return;
                }

                // The flag is set before spawning and damaging. This lets the tracking code below
                // run on this same tick and every later tick, and it keeps this block from running
                // twice.
                echoStarted = true;

                SpawnGhostVisual(lastTargetPosition);
                ApplyEchoDamage(lastTargetPosition);
                // Set after the call, so ApplyEchoDamage's own guard only blocks repeat calls and
                // not this first one.
                echoDamageApplied = true;

                ShivDashSfx.OnHitEnemy(attacker);

                if (SliceAndDice.debugEcho)
                {
                    ShivDebug.Log("[Shiv Echoing Slash] Ghost appeared at target: " + target.gameObject.name);
                }
            }

            if (!echoStarted)
            {
                return;
            }

            // While the target lives, the ghost follows it. After death, the last read position is
            // kept so the ghost finishes in place.
            if (target != null && target.alive && TryGetTargetPosition(out Vector3 updatedTargetPosition))
            {
                lastTargetPosition = updatedTargetPosition;
            }

            UpdateGhostTransform(lastTargetPosition);

            // Visual time is counted from the end of the delay. With a delay of 0.25 and a visual
            // duration of 0.32, the component is removed on the first tick where elapsed reaches
            // 0.57.
            if (elapsed - delay >= visualDuration)
            {
                DestroyGhostVisual();

                if (SliceAndDice.debugEcho)
                {
                    ShivDebug.Log("[Shiv Echoing Slash] Target echo completed.");
                }

                Destroy(this);
            }
        }

        private bool IsTargetValidAndAlive()
        {
            if (target == null || !target.alive)
            {
                return false;
            }

            CharacterBody targetBody = target.body;

            // A body without a team component counts as hostile; only a matching team index
            // rejects the target.
            if (targetBody != null &&
                targetBody.teamComponent != null &&
                targetBody.teamComponent.teamIndex == attackerTeam)
            {
                return false;
            }

            return true;
        }

        private bool TryGetTargetPosition(out Vector3 targetPosition)
        {
            targetPosition = Vector3.zero;

            if (target == null)
            {
                return false;
            }

            CharacterBody targetBody = target.body;

            // The core position is preferred so the ghost and the hit aim at the body's centre
            // rather than its root.
            if (targetBody != null)
            {
                targetPosition = targetBody.corePosition;
                return true;
            }

            targetPosition = target.transform.position;
            return true;
        }

        private void SpawnGhostVisual(Vector3 targetPosition)
        {
            if (!showGhost)
            {
                return;
            }

            if (ghostVisual != null)
            {
                return;
            }

            GameObject ghostPrefab = ShivEchoingSlashAssets.ghostPrefab;

            if (ghostPrefab == null)
            {
                Debug.LogError("[Shiv Echoing Slash] Ghost prefab is null.");
                return;
            }

            // Example: target core (0, 1, 10), echo direction (0, 0, 1), distance 1.5 and offset
            // (0, -1, 0) give a spawn point of (0, 0, 8.5). The flattened vector to the target is
            // (0, 0, 1.5), so the ghost faces +z.
            Vector3 spawnPosition = targetPosition - echoDirection * ghostDistance + ghostPositionOffset;

            Vector3 toTarget = targetPosition - spawnPosition;
            toTarget.y = 0f;

            Quaternion spawnRotation = Quaternion.identity;

            if (toTarget.sqrMagnitude > 0.001f)
            {
                spawnRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            }
            else
            {
                spawnRotation = Quaternion.LookRotation(echoDirection, Vector3.up);
            }

            // When the melee prefab is loaded, the visual is handed to SpawnMelee and ghostVisual
            // stays null. UpdateGhostTransform and DestroyGhostVisual then do nothing for that
            // visual.
            if (ShivSliceAndDiceAssets.meleePrefab != null)
            {
                ShivSliceAndDiceAssets.SpawnMelee(target.gameObject, spawnPosition, spawnRotation);
                return;
            }

            ghostVisual = Instantiate(ghostPrefab, spawnPosition, spawnRotation);
            ghostVisual.SetActive(true);

            // Colliders are turned off, including those on inactive children, so the ghost takes
            // no part in physics or hit detection.
            Collider[] ghostColliders = ghostVisual.GetComponentsInChildren<Collider>(true);

            foreach (Collider ghostCollider in ghostColliders)
            {
                ghostCollider.enabled = false;
            }

            Animator ghostAnimator = ghostVisual.GetComponentInChildren<Animator>(true);

            if (ghostAnimator != null)
            {
                ghostAnimator.enabled = true;

                int layerIndex = ghostAnimator.GetLayerIndex("FullBody, Override");

                if (layerIndex >= 0)
                {
                    ghostAnimator.Play("EchoingSlashTest", layerIndex, 0f);
                    // Update(0) applies the first frame of the clip at once, so the ghost does not
                    // show its default pose for a frame.
                    ghostAnimator.Update(0f);
                }
                else
                {
                    Debug.LogError("[Shiv Echoing Slash] Animator layer 'FullBody, Override' was not found.");
                }
            }
            else
            {
                Debug.LogError("[Shiv Echoing Slash] Ghost prefab has no Animator.");
            }
        }

        private void UpdateGhostTransform(Vector3 targetPosition)
        {
            if (ghostVisual == null)
            {
                return;
            }

            // Uses the same formula as the spawn point, so the ghost keeps its place behind the
            // target as it moves.
            Vector3 ghostPosition = targetPosition - echoDirection * ghostDistance + ghostPositionOffset;
            ghostVisual.transform.position = ghostPosition;

            Vector3 toTarget = targetPosition - ghostPosition;
            toTarget.y = 0f;

            // If the target is directly above or below the ghost, the flat vector is near zero and
            // the previous rotation is kept.
            if (toTarget.sqrMagnitude > 0.001f)
            {
                ghostVisual.transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            }
        }

        private void ApplyEchoDamage(Vector3 hitPosition)
        {
            if (echoDamageApplied)
            {
                return;
            }

            if (attacker == null || target == null || !target.alive)
            {
                return;
            }

            // Damage goes straight to the HealthComponent rather than through an attack query, so
            // range and line of sight play no part. Force is zero, so the echo adds no knockback.
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = damage,
                crit = crit,
                procCoefficient = procCoefficient,
                position = hitPosition,
                force = Vector3.zero,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.Generic
            };

            target.TakeDamage(damageInfo);

            // The hit is also reported through GlobalEventManager.OnHitEnemy, so on-hit handlers
            // run for the echo.
            if (GlobalEventManager.instance != null)
            {
                GlobalEventManager.instance.OnHitEnemy(
                    damageInfo,
                    target.gameObject
                );
            }

            // The echo contact effect is preferred. The generic sword impact, sent to clients, is
            // used only when that prefab is missing.
            if (ShivSliceAndDiceAssets.echoContactPrefab != null)
            {
                ShivSliceAndDiceAssets.SpawnContact(target.gameObject, hitPosition, echoDirection, true);
            }
            else if (ShivAssets.swordHitImpactEffect != null)
            {
                EffectData hitEffectData = new EffectData
                {
                    origin = hitPosition,
                    rotation = Util.QuaternionSafeLookRotation(echoDirection),
                    scale = 1f
                };

                EffectManager.SpawnEffect(ShivAssets.swordHitImpactEffect, hitEffectData, true);
            }

            if (SliceAndDice.debugEcho)
            {
                ShivDebug.Log("[Shiv Echoing Slash] Echo hit target | Target=" +
                    target.gameObject.name +
                    " | Damage=" +
                    damage.ToString("F2"));
            }
        }

        private void DestroyGhostVisual()
        {
            if (ghostVisual == null)
            {
                return;
            }

            Destroy(ghostVisual);
            ghostVisual = null;
        }

        /// <summary>
        /// Runs both when the echo finishes or cancels and when the host object is destroyed early,
        /// so a ghost made from ghostPrefab does not outlive the component.
        /// </summary>
        private void OnDestroy()
        {
            DestroyGhostVisual();
        }
    }
}

/*
 * Runs a short dash attack. The body moves along the aim direction at a fixed speed on a team fake
 * layer and lands one area hit partway through. OnEnter records the start point, the direction and
 * whether full rage was active. FixedUpdate drives the velocity, the exit animation blend, the
 * single hit and the return to the main state. OnExit restores the layer and stops the body. The
 * hit picks the nearest enemy on the server, fires the damaging blast on the authority and refunds
 * cooldown per hit. A full-rage cast that reached its hit also adds a delayed ShivSliceAndDiceEcho
 * to the caster for each enemy along the dash path.
 */
using System.Collections.Generic;
using EntityStates;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    public class SliceAndDice : BaseSkillState
    {
        public static float damageCoefficient = 8f;
        public static float procCoefficient = 1f;
        /// <summary>
        /// With the defaults, the hit lands at 0.21 s (35% of 0.6), the exit blend starts at 0.45
        /// s, and the dash covers 20 units at about 33.3 units per second.
        /// </summary>
        public static float baseDuration = 0.6f;
        public static float exitBlendDuration = 0.15f;
        public static float dashDistance = 20f;
        public static float hitRadius = 8f;
        public static float hitForwardOffset = 2.5f;
        public static float hitForce = 0f;

        /// <summary>
        /// Passed through to each ShivSliceAndDiceEcho. The hit lands after echoDelay, the ghost
        /// stays for echoVisualDuration and sits echoGhostDistance behind its target.
        /// echoPathRadius is the radius of the capsule that picks echo targets.
        /// </summary>
        public static float echoDelay = 0.25f;
        public static float echoVisualDuration = 0.32f;
        public static float echoDamageMultiplier = 1f;
        public static float echoGhostDistance = 1.5f;
        public static float echoPathRadius = 4f;

        /// <summary>
        /// Also read by ShivSliceAndDiceEcho to gate its log messages.
        /// </summary>
        public static bool debugEcho => ShivDebug.Enabled;

        private bool exitBlendStarted;
        private float duration;
        private float fireTime;

        private ShivSliceAndDiceDashDriver dashVisual;
        private Vector3 visualDashStart;
        private Vector3 dashDirection;
        private Vector3 dashStartPosition;

        private bool hasFired;
        private bool fullRageAtCast;
        /// <summary>
        /// Makes ScheduleEcho run its body at most once per cast.
        /// </summary>
        private bool echoScheduled;
        /// <summary>
        /// Nearest enemy found by the server when the hit fires. It stays null on clients and when
        /// nothing valid was in range.
        /// </summary>
        private HealthComponent originalHitTarget;
        private int originalLayer;
        private bool fakeLayerApplied;

        public override void OnEnter()
        {
            // Timing covers the whole of OnEnterTimed. The full-rage label is added afterwards
            // because fullRageAtCast is only set inside that method.
            ShivPerf.MarkCast("Slice and Dice");

            using (ShivPerf.Scope _ = ShivPerf.Time("slice cast"))
                OnEnterTimed();

            if (fullRageAtCast)
            {
                ShivPerf.Label(" (Full Rage)");
            }
        }

        private void OnEnterTimed()
        {
            base.OnEnter();
            ShivDashVoice.OnDashStarted(characterBody);
            ShivDashSfx.OnDashStarted(characterBody);

            originalHitTarget = null;
            echoScheduled = false;

            duration = baseDuration;
            fireTime = duration * 0.35f;

            PlayAnimation(
                "FullBody, Override",
                "Slice and Dice",
                "SliceAndDice.playbackRate",
                duration,
                0f
            );

            if (characterBody != null)
            {
                dashStartPosition = characterBody.corePosition;
            }
            else
            {
                dashStartPosition = transform.position;
            }

            ShivRageController ragePassive = GetComponent<ShivRageController>();
            // Rage is sampled once at cast. The echo, trail ghost and echo ghost all follow the
            // state at cast time, even if rage changes mid-dash.
            fullRageAtCast = ragePassive != null && ragePassive.IsEnraged;

            // The full aim direction is kept, including its vertical part, so the dash can travel
            // up or down; only the facing below is flattened.
            dashDirection = GetAimRay().direction;

            if (dashDirection.sqrMagnitude <= 0.001f)
            {
                // A zero aim direction falls back to the character's facing, then to world
                // forward, so the Normalize below has a usable vector.
                dashDirection = characterDirection != null
                    ? characterDirection.forward
                    : Vector3.forward;
            }

            dashDirection.Normalize();

            if (characterDirection != null)
            {
                Vector3 flatDirection = dashDirection;
                flatDirection.y = 0f;

                if (flatDirection.sqrMagnitude > 0.001f)
                {
                    characterDirection.forward = flatDirection.normalized;
                }
            }

            if (characterBody != null)
            {
                characterBody.SetAimTimer(1.5f);
                characterBody.isSprinting = false;
            }

            // Phasing starts before movement, so the body is on the fake layer from the first dash
            // tick.
            EnableCharacterPhase();

            if (characterBody != null)
            {
                // The foot position at the start is kept for the echo capsule, the shadow beats
                // and the echo sound in OnExit.
                visualDashStart = characterBody.footPosition;
                dashVisual = ShivSliceAndDiceAssets.StartDash(characterBody, dashDirection, duration);
                ShivSliceAndDiceFx.DashLine(characterBody.corePosition, characterBody.coreTransform != null ? characterBody.coreTransform : characterBody.transform);

                if (fullRageAtCast)
                {
                    ShivSliceAndDiceTrailGhost.Begin(characterBody, visualDashStart, dashDirection, dashDistance, duration);
                }

                if (fullRageAtCast)
                {
                    ShivSliceAndDiceEchoGhost.Begin(
                        characterBody,
                        visualDashStart,
                        dashDirection,
                        dashDistance,
                        duration,
                        echoDelay);
                }
            }

            // Fallback swing effect, spawned only by the authority and only when the dash prefab
            // is not loaded.
            if (isAuthority && ShivSliceAndDiceAssets.dashPrefab == null && ShivAssets.swordSwingEffect != null && characterBody != null)
            {
                EffectData effectData = new EffectData
                {
                    origin = characterBody.corePosition,
                    rotation = Util.QuaternionSafeLookRotation(dashDirection),
                    scale = 1.2f
                };

                EffectManager.SpawnEffect(ShivAssets.swordSwingEffect, effectData, true);
            }
        }

        private void EnableCharacterPhase()
        {
            if (characterMotor == null || characterMotor.Motor == null)
            {
                return;
            }

            // Prevent double-applying the fake layer.
            if (fakeLayerApplied)
            {
                return;
            }

            // Recording the layer a second time would save the fake layer as the original, which
            // is why the guard above comes first.
            originalLayer = gameObject.layer;
            gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(GetTeam()).intVal;
            // The motor keeps its own set of collidable layers, so it is rebuilt after the layer
            // change for the new layer to take effect.
            characterMotor.Motor.RebuildCollidableLayers();
            fakeLayerApplied = true;
        }

        private void DisableCharacterPhase()
        {
            if (!fakeLayerApplied)
            {
                return;
            }

            gameObject.layer = originalLayer;

            if (characterMotor != null && characterMotor.Motor != null)
            {
                characterMotor.Motor.RebuildCollidableLayers();
            }

            fakeLayerApplied = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The cross-fade to Empty starts exitBlendDuration before the end (0.45 s with
            // defaults), so the override layer has faded out when the state ends.
            if (!exitBlendStarted && fixedAge >= duration - exitBlendDuration)
            {
                exitBlendStarted = true;

                Animator modelAnimator = GetModelAnimator();

                int layerIndex = modelAnimator != null
                    ? modelAnimator.GetLayerIndex("FullBody, Override")
                    : -1;

                if (layerIndex >= 0)
                {
                    modelAnimator.CrossFadeInFixedTime(
                        "Empty",
                        exitBlendDuration,
                        layerIndex
                    );
                }
            }

            if (characterMotor != null)
            {
                // Velocity is overwritten every tick for the whole dash. 20 / 0.6 gives about 33.3
                // units per second, and the Max keeps a zero duration from dividing by zero.
                float dashSpeed = dashDistance / Mathf.Max(duration, 0.01f);
                characterMotor.velocity = dashDirection * dashSpeed;
            }

            // FireSliceAttack runs on every instance of the state. Inside it, the server picks the
            // target for effects and echoes, while only the authority fires the damaging blast.
            if (!hasFired && fixedAge >= fireTime)
            {
                hasFired = true;
                FireSliceAttack();
            }

            // Only the authority moves to the main state; OnExit then runs the cleanup and echo
            // scheduling.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void FireSliceAttack()
        {
            if (characterBody == null)
            {
                return;
            }

            // The hit centre is pushed hitForwardOffset along the dash (2.5 units with defaults),
            // so the 8 unit radius mostly covers what lies ahead.
            Vector3 attackOrigin = characterBody.corePosition +
                                   dashDirection * hitForwardOffset;

            if (NetworkServer.active)
            {
                originalHitTarget = FindOriginalSlashTarget(attackOrigin);

                if (debugEcho && fullRageAtCast)
                {
                    if (originalHitTarget != null)
                    {
                        ShivDebug.Log("[Shiv Slice and Dice] Original slash target = " + originalHitTarget.gameObject.name);
                    }
                    else
                    {
                        ShivDebug.Log("[Shiv Slice and Dice] Original slash hit no valid enemy.");
                    }
                }
            }

            // When the contact prefab is loaded, it is spawned only on the server and only on a
            // found target. Otherwise the authority shows the sword impact at the hit centre,
            // scaled to hitRadius.
            if (ShivSliceAndDiceAssets.contactPrefab != null)
            {
                if (NetworkServer.active && originalHitTarget != null)
                {
                    CharacterBody targetBody = originalHitTarget.body;
                    ShivSliceAndDiceAssets.SpawnContact(
                        originalHitTarget.gameObject,
                        targetBody != null ? targetBody.corePosition : originalHitTarget.transform.position,
                        dashDirection,
                        false);
                }
            }
            else if (isAuthority && ShivAssets.swordHitImpactEffect != null)
            {
                EffectData hitEffectData = new EffectData
                {
                    origin = attackOrigin,
                    rotation = Util.QuaternionSafeLookRotation(dashDirection),
                    scale = hitRadius
                };

                EffectManager.SpawnEffect(ShivAssets.swordHitImpactEffect, hitEffectData, true);
            }

            if (NetworkServer.active && originalHitTarget != null)
            {
                ShivDashSfx.OnHitEnemy(gameObject);
            }

            if (!isAuthority)
            {
                return;
            }

            // Damage is the damage stat times ShivSkillScaling.Slice with no falloff, so every
            // enemy in the radius takes full damage. The blast runs its own search and can hit
            // enemies that FindOriginalSlashTarget did not pick.
            BlastAttack blastAttack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = attackOrigin,
                baseDamage = damageStat * ShivSkillScaling.Slice(characterBody),
                baseForce = hitForce,
                bonusForce = Vector3.zero,
                radius = hitRadius,
                crit = RollCrit(),
                procCoefficient = procCoefficient,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = DamageType.Generic
            };

            BlastAttack.Result blastResult = blastAttack.Fire();
            RefundCooldown(blastResult.hitCount);
        }

        private void RefundCooldown(int hitCount)
        {
            // The refund goes to the slot that started this state, or to the utility slot when
            // none is recorded.
            GenericSkill utilitySlot = activatorSkillSlot != null
                ? activatorSkillSlot
                : skillLocator != null
                    ? skillLocator.utility
                    : null;

            if (hitCount <= 0 || utilitySlot == null)
            {
                return;
            }

            // Each connected hit refunds half a second of cooldown, capped at 2s.
            float refundSeconds = Mathf.Min(hitCount * 0.5f, 2f);
            // Example: 3 hits give 1.5 s, while 5 hits give 2.5 s, which is capped to 2 s.
            utilitySlot.RunRecharge(refundSeconds);
        }

        private HealthComponent FindOriginalSlashTarget(Vector3 attackOrigin)
        {
            // Trigger colliders are included in the query, so hurt boxes set up as triggers are
            // found.
            Collider[] colliders = Physics.OverlapSphere(
                attackOrigin,
                hitRadius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide
            );

            HealthComponent closestTarget = null;
            float closestDistanceSqr = float.PositiveInfinity;
            TeamIndex attackerTeam = GetTeam();

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                HurtBox hurtBox = collider.GetComponent<HurtBox>();

                if (hurtBox == null)
                {
                    hurtBox = collider.GetComponentInParent<HurtBox>();
                }

                if (hurtBox == null || hurtBox.healthComponent == null)
                {
                    continue;
                }

                HealthComponent target = hurtBox.healthComponent;

                if (!target.alive || target.gameObject == gameObject)
                {
                    continue;
                }

                CharacterBody targetBody = target.body;

                // Enemies are filtered by team only when they have a body with a team component;
                // anything else in range counts as hostile.
                if (targetBody != null &&
                    targetBody.teamComponent != null &&
                    targetBody.teamComponent.teamIndex == attackerTeam)
                {
                    continue;
                }

                Vector3 targetPosition = targetBody != null
                    ? targetBody.corePosition
                    : hurtBox.transform.position;

                float distanceSqr = (targetPosition - attackOrigin).sqrMagnitude;

                // The nearest candidate by squared distance from the hit centre wins. With no
                // valid candidate, the result is null.
                if (distanceSqr < closestDistanceSqr)
                {
                    closestDistanceSqr = distanceSqr;
                    closestTarget = target;
                }
            }

            return closestTarget;
        }

        private void ScheduleEcho()
        {
            if (echoScheduled)
            {
                return;
            }

            // The flag is set before the server check, so on clients the call marks the echo as
            // scheduled and then does nothing.
            echoScheduled = true;

            if (!NetworkServer.active)
            {
                return;
            }

            if (characterBody == null)
            {
                return;
            }

            if (characterBody.healthComponent == null || !characterBody.healthComponent.alive)
            {
                return;
            }

            // The start was stored at foot height, and adding the current core-to-foot offset
            // lifts it to core height. Example: start foot (0, 0, 0), offset (0, 1, 0) and end
            // core (0, 1, 20) give a 20 unit segment at height 1.
            Vector3 coreOffset = characterBody.corePosition - characterBody.footPosition;

            // Echoes appear backwards along the same projected dash line.
            List<HealthComponent> echoTargets = FindEchoPathTargets(
                visualDashStart + coreOffset,
                characterBody.corePosition
            );

            // Preserve the original slash target in the list.
            // FindEchoPathTargets only checks a capsule along the dash path, so the
            // target of the original slash can lie outside it and be missed.
            if (originalHitTarget != null)
            {
                bool containsOriginalTarget = false;

                for (int i = 0; i < echoTargets.Count; i++)
                {
                    if (echoTargets[i] == originalHitTarget)
                    {
                        containsOriginalTarget = true;
                        break;
                    }
                }

                // A target that has died since the hit is not added, so no echo is created for it
                // here.
                if (!containsOriginalTarget && originalHitTarget.alive)
                {
                    echoTargets.Add(originalHitTarget);
                }
            }

            // Prefer the enemy from the original slash as the visual ghost target.
            HealthComponent echoGhostTarget = originalHitTarget != null && originalHitTarget.alive
                ? originalHitTarget
                : null;

            // Fallback only if the original slash target could not be used for the ghost.
            if (echoGhostTarget == null)
            {
                // Falls back to the path target nearest the caster's current core. With an empty
                // list, echoGhostTarget stays null and no echo shows a ghost.
                float closestTargetDistanceSqr = float.PositiveInfinity;

                foreach (HealthComponent target in echoTargets)
                {
                    Vector3 targetPosition = target.body != null
                        ? target.body.corePosition
                        : target.transform.position;

                    float distanceSqr = (targetPosition - characterBody.corePosition).sqrMagnitude;

                    if (distanceSqr < closestTargetDistanceSqr)
                    {
                        closestTargetDistanceSqr = distanceSqr;
                        echoGhostTarget = target;
                    }
                }
            }

            foreach (HealthComponent target in echoTargets)
            {
                // Each echo is a separate component on the caster, so it keeps running after this
                // state ends and removes itself on its own timer. Several targets mean several
                // components at once.
                ShivSliceAndDiceEcho echo = gameObject.AddComponent<ShivSliceAndDiceEcho>();
                echo.showGhost = target == echoGhostTarget;

                // Damage uses the same scaling as the blast times echoDamageMultiplier, and crit
                // is rolled separately for each target.
                echo.Initialize(
                    gameObject,
                    GetTeam(),
                    target,
                    dashDirection,
                    damageStat * ShivSkillScaling.Slice(characterBody) * echoDamageMultiplier,
                    procCoefficient,
                    RollCrit(),
                    echoDelay,
                    echoVisualDuration,
                    echoGhostDistance
                );
            }

            if (debugEcho)
            {
                ShivDebug.Log(
                    "[Shiv Slice and Dice] FULL RAGE path echo scheduled | Targets=" +
                    echoTargets.Count + " | Delay=" + echoDelay.ToString("F2") + "s");
            }
        }

        private List<HealthComponent> FindEchoPathTargets(Vector3 from, Vector3 to)
        {
            List<HealthComponent> targets = new List<HealthComponent>();
            TeamIndex attackerTeam = GetTeam();

            // The capsule spans from the dash start to the current core with echoPathRadius around
            // it, so enemies passed along the whole dash are found, not only those near the hit.
            Collider[] colliders = Physics.OverlapCapsule(
                from,
                to,
                echoPathRadius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide
            );

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                HurtBox hurtBox = collider.GetComponent<HurtBox>();

                if (hurtBox == null)
                {
                    hurtBox = collider.GetComponentInParent<HurtBox>();
                }

                HealthComponent target = hurtBox == null
                    ? null
                    : hurtBox.healthComponent;

                if (target == null || !target.alive || target.gameObject == gameObject)
                {
                    continue;
                }

                // An enemy with several hurt boxes in the capsule is added once, so it gets one
                // echo.
                if (targets.Contains(target))
                {
                    continue;
                }

                CharacterBody targetBody = target.body;

                if (targetBody != null &&
                    targetBody.teamComponent != null &&
                    targetBody.teamComponent.teamIndex == attackerTeam)
                {
                    continue;
                }

                targets.Add(target);
            }

            return targets;
        }

        public override void OnExit()
        {
            if (dashVisual != null)
            {
                dashVisual.Stop();
            }

            // The shadow beats, the echo sound and the echo all need the hit to have fired. A
            // full-rage dash interrupted before 0.21 s shows none of them.
            if (NetworkServer.active && fullRageAtCast && hasFired && characterBody != null)
            {
                ShivSliceAndDiceAssets.SpawnShadowBeats(
                    visualDashStart,
                    characterBody.footPosition,
                    dashDirection,
                    characterBody.transform.position - characterBody.footPosition);
            }

            if (NetworkServer.active && fullRageAtCast && hasFired && characterBody != null)
            {
                ShivDashSfx.OnEchoStarted(gameObject, visualDashStart);
            }

            DisableCharacterPhase();

            // Zeroing the velocity keeps the last dash velocity from carrying over into the next
            // state.
            if (characterMotor != null)
            {
                characterMotor.velocity = Vector3.zero;
            }

            if (fullRageAtCast && hasFired)
            {
                ScheduleEcho();
            }

            base.OnExit();
        }

        /// <summary>
        /// Only states with at least PrioritySkill interrupt priority can cut the dash short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}

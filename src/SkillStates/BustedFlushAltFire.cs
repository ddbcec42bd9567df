/*
 * Fires a spread of pellets and pushes the character away from the aim, scaled by a configurable
 * knockback multiplier. OnEnter scales the state's duration by attack speed and starts the
 * animation. The first FixedUpdate calls Fire: every instance plays the sound and muzzle effect,
 * but only the authority consumes ammo, fires the bullets and starts the recoil. StartRecoil picks
 * a push direction and either hands the push to a forced slide or adds an impulse to the velocity.
 * After that, MaintainRecoil holds the velocity along that direction near a target that shrinks
 * over recoilDuration.
 */
using BepInEx.Configuration;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using ShivMod.Modules.Config;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.SkillStates {
    public class BustedFlushAltFire : BaseSkillState {
        public static float baseDuration = 0.35f;

        public static float recoilDuration = 0.35f;
        public static int pelletCount = 6;
        public static float damageCoefficient = 0.55f;
        public static float procCoefficient = 0.6f;
        public static float pelletForce = 120f;
        public static float range = 80f;
        public static float minSpread = 0f;
        public static float maxSpread = 4f;

        public static float cameraRecoil = 2.5f;
        public static float recoilSpeed = 32f;
        public static float groundedUpwardSpeed = 6f;

        public static float momentumPreservation = 1f;

        public static GameObject tracerEffectPrefab = LegacyResourcesAPI.Load<GameObject>(
            "Prefabs/Effects/Tracers/TracerGoldGat");
        public static GameObject hitEffectPrefab = LegacyResourcesAPI.Load<GameObject>(
            "Prefabs/Effects/ImpactEffects/ImpactBlood");

        public static ConfigEntry<float> selfKnockback;

        /// <summary>Scales alt-fire jump and momentum. 1 = default, 0.5 = half, 0 = no jump or slide.</summary>
        public static void InitConfig() {
            // Repeated calls keep the first binding and do nothing.
            if (selfKnockback != null) return;
            selfKnockback = MyConfig.Bind(
                "Shiv Balance",
                "Busted Flush alt fire knockback",
                1f,
                new ConfigDescription(
                    "How strongly the alt fire (M2) pushes Shiv back. 1 = default, 0.5 = half, 0 = no push (no launch or slide).",
                    new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>
        /// Returns 1 until InitConfig has run, and clamps to 0..2 whatever value the entry holds.
        /// </summary>
        private static float KnockbackMultiplier {
            get {
                if (selfKnockback == null) return 1f;
                return Mathf.Clamp(selfKnockback.Value, 0f, 2f);
            }
        }

        /// <summary>
        /// Stays 1 for airborne shots; grounded shots replace it with the magnitude from
        /// GroundRecoil before the config multiplier is applied.
        /// </summary>
        private float recoilScale = 1f;

        private float duration;
        private bool hasFired;

        private Vector3 recoilDirection;
        /// <summary>
        /// Velocity along recoilDirection at the moment of the shot. MaintainRecoil adds the
        /// decaying push on top of it, so momentum the character already had in that direction is
        /// kept.
        /// </summary>
        private float initialVelocityAlongRecoil;

        private float recoilStartTime;

        public override void OnEnter() {
            base.OnEnter();
            // For example, attack speed 1.4 gives 0.35 / 1.4 = 0.25 s.
            duration = baseDuration / this.attackSpeedStat;

            base.characterBody.SetAimTimer(2f);

            ShivCombatRunPose.Mark(GetModelAnimator());
            PlayAnimation("Gesture, Override", "Shoot Gun Alt", "ShootGun.playbackRate", duration, minAnimationTime: 0f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();

            // Both calls run in the same first tick. At that point elapsed is 0, so
            // MaintainRecoil's target equals the velocity ApplyInitialRecoil just set, and it adds
            // almost nothing.
            if (!hasFired) Fire();
            if (hasFired) MaintainRecoil();

            // recoilDuration does not scale with attack speed, so at high attack speed the state
            // can end before the recoil curve finishes.
            if (fixedAge >= duration && isAuthority) {
                outer.SetNextStateToMain();
                return;
            }
        }

        private void Fire() {
            hasFired = true;
            ShivBustedFlushAudio.OnShotFired(characterBody, true);

            ShivGunFx.Muzzle(
                FindModelChild("Muzzle"),
                GetAimRay().direction,
                true);

            // Non-authority instances leave recoilDirection at zero, so their MaintainRecoil calls
            // return at once.
            if (!isAuthority) return;

            ShivWeaponClip clip = ShivWeaponClip.Of(characterBody);
            if (clip != null) clip.Consume(4);

            Ray aimRay = GetAimRay();
            FireShotgun(aimRay);
            StartRecoil(aimRay);
        }

        private void FireShotgun(Ray aimRay) {
            characterBody.AddSpreadBloom(1f);
            base.AddRecoil(-cameraRecoil, -2f * cameraRecoil, -0.5f * cameraRecoil, 0.5f * cameraRecoil);

            // Read once, so the tracer, the impact effect and the hit callback all come from the
            // same set.
            bool useGunFx = ShivGunFx.Enabled;
            new BulletAttack {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                bulletCount = (uint)pelletCount,
                damage = damageStat * damageCoefficient,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericPrimary,
                procCoefficient = procCoefficient,
                force = pelletForce,
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                maxDistance = range,
                minSpread = minSpread,
                maxSpread = maxSpread,
                isCrit = base.RollCrit(),
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                smartCollision = true,
                tracerEffectPrefab = useGunFx
                    ? ShivGunFxAssets.tracerAlt
                    : tracerEffectPrefab,
                hitEffectPrefab = useGunFx
                    ? ShivGunFxAssets.impact
                    : hitEffectPrefab,
                hitCallback = useGunFx
                    ? new BulletAttack.HitCallback(BustedFlush.BloodOnFlesh)
                    : BulletAttack.defaultHitCallback,
                muzzleName = "Muzzle",
                radius = 0.2f,
                sniper = false,
                spreadPitchScale = 1f,
                spreadYawScale = 1f,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            }.Fire();
        }

        private void StartRecoil(Ray aimRay) {
            if (characterMotor == null) return;

            Vector3 backwardKnockback = -aimRay.direction;

            // On the ground, GroundRecoil turns the aim components into a flat direction and a
            // strength; if it returns false, there is no push.
            if (characterMotor.isGrounded) {
                if (ShivMovementMath.GroundRecoil(
                         aimRay.direction.x,
                         aimRay.direction.y,
                         aimRay.direction.z,
                         out float gx,
                         out float gz,
                         out float mag)) {
                    recoilDirection = new Vector3(gx, 0f, gz);
                    recoilScale = mag;
                }
                else {
                    recoilDirection = Vector3.zero;
                }
            }
            else if (backwardKnockback.sqrMagnitude > 0.001f) {
                // In the air the full reversed aim is used, so aiming downward launches the
                // character upward.
                recoilDirection = backwardKnockback.normalized;
            }
            else {
                recoilDirection = Vector3.zero;
            }

            recoilStartTime = fixedAge;
            // For example, an airborne scale of 1 with config 0.5 gives 0.5, which makes a push of
            // 32 × 0.5 = 16.
            recoilScale *= KnockbackMultiplier;
            // A config value of 0 ends here: both ApplyInitialRecoil and MaintainRecoil return
            // early on a zero direction.
            if (recoilScale <= 0.001f) recoilDirection = Vector3.zero;

            ShivDeadlockMovement deadlock = GetComponent<ShivDeadlockMovement>();
            // Any dash is cancelled before the velocity along the recoil is sampled on the next
            // line.
            if (deadlock != null) deadlock.CancelDash();

            initialVelocityAlongRecoil = Vector3.Dot(characterMotor.velocity, recoilDirection);

            // On the ground the push is first offered as a slide: current flat velocity plus the
            // push. If the slide is accepted, the direction is cleared, so no impulse is added and
            // no recoil is maintained.
            if (characterMotor.isGrounded && recoilDirection.sqrMagnitude > 0.001f) {
                Vector3 horizVel = new Vector3(characterMotor.velocity.x, 0f, characterMotor.velocity.z);
                Vector3 minSlideVel = horizVel +
                                      recoilDirection * (recoilSpeed * recoilScale * momentumPreservation);
                if (deadlock != null && deadlock.TryForceSlide(minSlideVel)) {
                    recoilDirection = Vector3.zero;
                    return;
                }
            }

            ApplyInitialRecoil();
        }

        private void ApplyInitialRecoil() {
            if (characterMotor == null) return;
            if (recoilDirection.sqrMagnitude <= 0.001f) return;

            Vector3 vel = characterMotor.velocity;
            Vector3 push = recoilDirection * (recoilSpeed * recoilScale * momentumPreservation);
            vel += push;

            if (characterMotor.isGrounded) {
                // The upward speed is capped at its base value. Config 2 gives 6, config 0.5 gives
                // 3. It only raises vel.y, never lowers it. ForceUnground lets the motor leave the
                // ground this tick.
                float up = groundedUpwardSpeed * Mathf.Min(1f, KnockbackMultiplier);
                if (vel.y < up) vel.y = up;
                characterMotor.Motor.ForceUnground();
            }

            characterMotor.velocity = vel;
        }

        private void MaintainRecoil() {
            if (characterMotor == null) return;
            if (recoilDirection.sqrMagnitude <= 0.001f) return;

            float elapsed = fixedAge - recoilStartTime;
            if (elapsed < 0f) return;
            // After recoilDuration the velocity is no longer corrected.
            if (elapsed >= recoilDuration) return;

            float t = elapsed / recoilDuration;
            float normTime = Mathf.Clamp01(t);
            // The decay is quadratic. At t = 0.5 it is 0.75, so at full scale the target is the
            // initial speed plus 24.
            float decay = 1f - normTime * normTime;

            float target = initialVelocityAlongRecoil + (recoilSpeed * recoilScale * momentumPreservation * decay);
            float current = Vector3.Dot(characterMotor.velocity, recoilDirection);
            // Only the component along recoilDirection changes. A negative addSpeed slows the
            // character down to the target, so the push fades smoothly rather than stacking.
            float addSpeed = target - current;

            characterMotor.velocity += recoilDirection * addSpeed;
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            // Skills of lower priority cannot interrupt the shot.
            return InterruptPriority.PrioritySkill;
        }
    }
}

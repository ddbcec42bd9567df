/*
 * Throws one knife projectile, timed to the hand's release in the throw animation. OnEnter scales
 * the state length and the animation length by attack speed, finds the right-hand bones and
 * crossfades the throw clip on the full-body override layer. FixedUpdate calls FireKnife once,
 * when both a time gate and an animator pose check pass. After the state duration, the authority
 * returns to the main state. FireKnife spawns the projectile only on the authority, from the hand
 * toward the nearest hit under the crosshair that is not this body. OnExit fades the clip out if
 * the throw ends early.
 */
using EntityStates;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    public class SerratedKnives : BaseSkillState
    {
        /// <summary>
        /// At attack speed 1 the state lasts 0.35 s while the throw clip is given 0.625 s, so the
        /// state ends well before the clip does.
        /// </summary>
        public static float baseDuration = 0.35f;
        public static float recoil = 0.5f;
        public static float projectileSpeed = 110f;

        private float duration;
        private float animationDuration;
        private bool hasFired;
        private Transform throwingHand;
        private Transform handEnd;
        private Animator throwAnimator;
        private int throwLayer = -1;
        /// <summary>
        /// Static, so the release log in FireKnife is written for the first four throws of the
        /// session across every instance, not four per state.
        /// </summary>
        private static int releaseReports;
        private const string ThrowHandPath =
            "models\\heroes_staging\\shiv\\shiv.vmdl_c/pelvis/spine_0/spine_1/spine_2/spine_3/clavicle_R/arm_upper_R/arm_lower_R/hand_R";
        /// <summary>
        /// Fraction of the scaled animation length that must pass before release; at attack speed 1
        /// that is 0.625 × 0.160 = 0.1 s.
        /// </summary>
        private const float ReleaseFraction = 0.160f;
        /// <summary>
        /// Normalized time in the throw clip that HasReachedReleasePose accepts as the release
        /// pose.
        /// </summary>
        private const float NativeReleasePhase = 0.125f;
        private const float ThrowAnimationDuration = 0.625f;

        public override void OnEnter()
        {
            base.OnEnter();
            ShivKnifeSfx.OnThrowStarted(characterBody);
            // Both lengths shrink together: attack speed 2 gives duration 0.175 s and
            // animationDuration 0.3125 s.
            duration = baseDuration / attackSpeedStat;
            // The state's authored simulation duration matches this native clip; keep that mapping when scaling.
            animationDuration = ThrowAnimationDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            var modelTransform = GetModelTransform();
            // Either bone can be missing; FireKnife then uses the hand alone or a point ahead of
            // the aim ray.
            throwingHand = modelTransform != null ? modelTransform.Find(ThrowHandPath) : null;
            handEnd = throwingHand != null ? throwingHand.Find("hand_end_R") : null;
            throwAnimator = GetModelAnimator();
            if (throwAnimator) throwLayer = throwAnimator.GetLayerIndex("FullBody, Override");
            // Without the animator or the layer no clip is played, and HasReachedReleasePose lets
            // the knife go on the time gate alone.
            if (throwAnimator && throwLayer >= 0)
            {
                // Wind-up playback rate; FireKnife raises it to attack speed × 8/9 at release, so
                // at speed 1 the clip runs at about 0.667 and then about 0.889.
                throwAnimator.SetFloat("SerratedKnives.playbackRate", attackSpeedStat * 2f / 3f);
                // The fade is capped at three quarters of the time before release, so at speed 1
                // it is min(0.06, 0.625 × 0.16 × 0.75 = 0.075) = 0.06 s, and the clip is fully in
                // before the gate opens.
                throwAnimator.CrossFadeInFixedTime(
                    "SerratedKnives",
                    Mathf.Min(0.06f / attackSpeedStat, animationDuration * ReleaseFraction * 0.75f),
                    throwLayer);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Fire after the hand visibly releases while preserving the original state duration.
            if (!hasFired && fixedAge >= animationDuration * ReleaseFraction && HasReachedReleasePose())
            {
                FireKnife();
            }

            // This check comes after the fire check, so on the tick that reaches duration the
            // knife still leaves before the state changes. Only the authority moves the state
            // machine on.
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        /// <summary>
        /// Of all bullet-mask hits within 1000 units, keeps the nearest one whose hurt box does not
        /// belong to this body. With no such hit it returns the point 1000 units down the ray.
        /// FireKnife aims from the hand at this point, so the knife meets what the crosshair shows
        /// even though it leaves from an offset origin.
        /// </summary>
        private Vector3 AimPoint(Ray aimRay)
        {
            RaycastHit[] hits = Physics.RaycastAll(
                aimRay,
                1000f,
                LayerIndex.CommonMasks.bullet,
                QueryTriggerInteraction.UseGlobal);
            float nearest = float.MaxValue;
            Vector3 aimPoint = aimRay.GetPoint(1000f);
            for (int i = 0; i < hits.Length; i++)
            {
                // RaycastAll returns hits unsorted, so each hit is compared with the nearest
                // distance found so far.
                if (hits[i].collider == null || hits[i].distance >= nearest) continue;
                HurtBox hurtBox = hits[i].collider.GetComponent<HurtBox>();
                if (hurtBox != null && hurtBox.healthComponent != null &&
                    hurtBox.healthComponent.body == characterBody) continue;
                nearest = hits[i].distance;
                aimPoint = hits[i].point;
            }
            return aimPoint;
        }

        private void FireKnife()
        {
            // Set first so the state fires at most once. The voice line and the playback speed-up
            // run on every instance; the spawn happens only on the authority.
            hasFired = true;
            if (ShivProjectiles.knifeProjectilePrefab != null)
                ShivKnifeVoice.OnKnifeReleased(characterBody);

            if (throwAnimator && throwLayer >= 0)
            {
                throwAnimator.SetFloat("SerratedKnives.playbackRate", attackSpeedStat * 8f / 9f);
            }

            if (!isAuthority) return;

            if (ShivProjectiles.knifeProjectilePrefab == null)
            {
                Debug.LogError("[Shiv] Knife projectile prefab is null.");
                return;
            }

            Ray aimRay = GetAimRay();
            // Fallback origin 0.8 units along the aim ray, used when the hand bone was not found.
            Vector3 origin = aimRay.origin + aimRay.direction * 0.8f;
            if (throwingHand != null)
            {
                origin = handEnd != null
                    ? Vector3.Lerp(throwingHand.position, handEnd.position, 0.5f)
                    : throwingHand.position;
            }
            Vector3 direction = AimPoint(aimRay) - origin;
            // If the origin lies within 0.01 units of the aim point, the difference has no usable
            // direction, so the raw aim direction is used.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = aimRay.direction;
            }

            // Post-increment: the log is written while the counter reads 0 to 3.
            if (releaseReports++ < 4)
            {
                string animationState = "unavailable";
                if (throwAnimator && throwLayer >= 0)
                {
                    // During a crossfade the next state's info is read, so the log shows the throw
                    // clip rather than the clip fading out.
                    AnimatorStateInfo stateInfo = throwAnimator.IsInTransition(throwLayer)
                        ? throwAnimator.GetNextAnimatorStateInfo(throwLayer)
                        : throwAnimator.GetCurrentAnimatorStateInfo(throwLayer);
                    animationState = stateInfo.shortNameHash + "; phase="
                        + stateInfo.normalizedTime.ToString("F4");
                }
                ShivDebug.Log("[Shiv] Release hand=" +
                    (throwingHand != null ? throwingHand.name : "MISSING; aim fallback") +
                    "; origin=" + origin.ToString("F4") +
                    "; age=" + fixedAge.ToString("F4") +
                    "; duration=" + duration.ToString("F4") +
                    "; animationDuration=" + animationDuration.ToString("F4") +
                    "; animationHash=" + animationState);
            }

            // With recoil 0.5 this passes -0.5, -0.5, -0.125 and 0.125.
            AddRecoil(-recoil, -recoil, -0.25f * recoil, 0.25f * recoil);

            // The speed override fixes the knife at projectileSpeed, 110 units/s, whatever the
            // prefab sets and regardless of attack speed.
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = ShivProjectiles.knifeProjectilePrefab,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = damageStat * ShivSkillScaling.Knife(characterBody),
                force = 0f,
                crit = RollCrit(),
                damageColorIndex = DamageColorIndex.Default,
                procChainMask = default,
                speedOverride = projectileSpeed,
                useSpeedOverride = true
            };

            ProjectileManager.instance.FireProjectile(info);
        }

        // Avoid accepting a transition's old clip time as the throw's release pose.
        private bool HasReachedReleasePose()
        {
            // With no animator to check, or once the state time is up, the pose gate is waived so
            // the knife still fires.
            if (!throwAnimator || throwLayer < 0) return true;
            if (fixedAge >= duration) return true;

            AnimatorStateInfo stateInfo = throwAnimator.IsInTransition(throwLayer)
                ? throwAnimator.GetNextAnimatorStateInfo(throwLayer)
                : throwAnimator.GetCurrentAnimatorStateInfo(throwLayer);
            // Both conditions must hold: the layer must be on the throw clip, and at least 0.125
            // of the way through it.
            return stateInfo.shortNameHash == Animator.StringToHash("SerratedKnives") &&
                stateInfo.normalizedTime >= NativeReleasePhase;
        }

        public override void OnExit()
        {
            // An interrupted throw fades out instead of leaving the throw pose on the layer.
            if (fixedAge < duration && throwAnimator && throwLayer >= 0)
            {
                int throwHash = Animator.StringToHash("SerratedKnives");
                AnimatorStateInfo stateInfo = throwAnimator.IsInTransition(throwLayer)
                    ? throwAnimator.GetNextAnimatorStateInfo(throwLayer)
                    : throwAnimator.GetCurrentAnimatorStateInfo(throwLayer);
                // Fades only while the layer is still on the throw clip or heading to it, so an
                // animation another state has already started is left alone.
                if (stateInfo.shortNameHash == throwHash)
                {
                    throwAnimator.CrossFadeInFixedTime("Empty", 0.04f, throwLayer);
                }
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // A new state needs at least PrioritySkill to cut the throw short, even before the
            // knife has fired.
            return InterruptPriority.PrioritySkill;
        }
    }
}

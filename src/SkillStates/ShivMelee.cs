/*
 * Splits one melee button into tap and hold attacks, as a chain of entity states that play
 * segments of a single animation clip. ShivMeleeEntry watches the key: a release within 0.18 s
 * gives ShivMeleeLight, which alternates two segments, and holding gives ShivMeleeHeavyCharge,
 * which scrubs a 0.6 s wind-up and then enters ShivMeleeHeavy. Both swings share ShivMeleeSwing,
 * which on the authority picks an aim-assist target, drives the heavy lunge, fires one blast and
 * relays impact effects. ShivMeleeTimeline holds the clip offsets, config entries and play, seek
 * and fade helpers. A fresh press during a swing queues a return to ShivMeleeEntry.
 */
using EntityStates;
using System.Collections.Generic;
using System.Linq;
using ShivMod.Survivors.Shiv.Components;
using BepInEx.Configuration;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    // Native (inverted) Deadlock clips on the crossfade layer.
    public static class ShivMeleeTimeline
    {
        /// <summary>
        /// One animator state holds every melee segment. Each pair below is a start time in seconds
        /// into that clip and the length played from it.
        /// </summary>
        public const string State = "KillingBlowFull";
        public const string Layer = "FullBody, Override";
        public const float LightA = 0f;
        public const float LightALength = 0.5f;   // 12->24 of 48fps
        /// <summary>
        /// LightB runs from 0.6 to about 1.033 s, HeavyStart from 1.2 to 1.6 s, and HeavyHit from
        /// 1.62 to about 2.187 s.
        /// </summary>
        public const float LightB = 0.6f;
        public const float LightBLength = 0.4333f;
        public const float HeavyStart = 1.2f;
        public const float HeavyStartLength = 0.4f;
        public const float HeavyHit = 1.62f;
        public const float HeavyHitLength = 0.5667f;
        public const float FadeIn = 0.06f;
        public const float FadeOut = 0.10f;
        /// <summary>
        /// Length of the heavy charge in seconds: ShivMeleeHeavyCharge scrubs its wind-up over this
        /// time and moves on to the heavy at this age.
        /// </summary>
        public const float HeavyWindup = 0.60f;
        public static ConfigEntry<float> lightDamage;
        public static ConfigEntry<float> heavyDamage;
        public static ConfigEntry<float> lungeScale;
        public static ConfigEntry<bool> upperBody;
        public static ConfigEntry<bool> aimAssist;

        public static void InitConfig()
        {
            // Returns early once the entries are bound, so repeated calls do not bind them twice.
            if (lightDamage != null) return;
            lightDamage = Modules.Config.MyConfig.Bind("Shiv Balance",
                "Melee light damage", 3f, new ConfigDescription(
                    "Light melee (tap Q) damage coefficient. 3 = 300%.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            heavyDamage = Modules.Config.MyConfig.Bind("Shiv Balance",
                "Melee heavy damage", 7f, new ConfigDescription(
                    "Heavy melee (hold Q) damage coefficient. 7 = 700%.",
                    new AcceptableValueRange<float>(1f, 20f)));
            lungeScale = Modules.Config.MyConfig.Bind("Shiv Balance",
                "Melee heavy lunge scale", 1.4f, new ConfigDescription(
                    "Heavy melee forward lunge speed. 1 = Deadlock's MovementSpeedCurve.",
                    new AcceptableValueRange<float>(0f, 3f)));
            aimAssist = Modules.Config.MyConfig.Bind("Shiv Balance",
                "Melee lunge aim assist", true,
                "Bend the melee lunge toward an enemy within 30 degrees of the crosshair (RoR2 addition; Deadlock has none).");
            upperBody = Modules.Config.MyConfig.Bind("Shiv Visuals",
                "Melee upper-body animation (experimental)", false,
                "Layer the light swing and heavy wind-up over the upper body so the legs keep running. Off = full-body animation like the first melee.");
        }

        /// <summary>
        /// Both accessors fall back to the defaults, 1.4 and on, while InitConfig has not run.
        /// </summary>
        public static float LungeScale =>
            lungeScale == null ? 1.4f : lungeScale.Value;

        public static bool AimAssist => aimAssist == null || aimAssist.Value;

        static ShivMeleeOverlay Overlay(Animator animator)
        {
            // Returns null whenever the upper-body option is off or unbound, which sends Play and
            // Seek to the full-body layer.
            if (upperBody == null || !upperBody.Value) return null;
            return ShivMeleeOverlay.For(animator);
        }

        // Heavy windups and both lights ride the upper-body overlay (world-space, so
        // the legs still bunny-hop). The hit's forward step stays full-body so the
        // shove doesn't smear onto the machete arm.
        public static void Play(Animator animator, float clipTime, float length, bool fullBody = false)
        {
            if (animator == null) return;
            var overlay = Overlay(animator);
            if (overlay != null && !fullBody)
            {
                overlay.Play(clipTime, length, -1f);
                return;
            }
            if (overlay != null) overlay.Stop();   // hand off to full-body, never both
            int layer = animator.GetLayerIndex(Layer);
            if (layer < 0) return;
            // Full-body playback starts at clipTime with a 0.06 s crossfade; the calling state
            // ends it with FadeOutNow.
            animator.CrossFadeInFixedTime(State, FadeIn, layer, clipTime);
        }

        public static void Seek(Animator animator, float clipTime)
        {
            if (animator == null) return;
            var overlay = Overlay(animator);
            if (overlay != null) { overlay.Hold(clipTime); return; }
            int layer = animator.GetLayerIndex(Layer);
            // Jumps straight to clipTime without a fade, which suits the per-frame scrubbing of
            // the heavy charge.
            if (layer >= 0) animator.PlayInFixedTime(State, layer, clipTime);
        }

        public static void FadeOutNow(Animator animator)
        {
            if (animator == null) return;
            // Looks the overlay up directly instead of through Overlay, so an overlay left running
            // is stopped even if the option has been switched off.
            var overlay = animator.GetComponent<ShivMeleeOverlay>();
            if (overlay != null) overlay.Stop();
            int layer = animator.GetLayerIndex(Layer);
            if (layer < 0) return;
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
            // Leaves the layer alone when it is on another state or mid-transition, so a clip
            // another skill has started is not cut off.
            if (!current.IsName(State) || animator.IsInTransition(layer)) return;
            animator.CrossFadeInFixedTime("Empty", FadeOut, layer);
        }

        public static bool KeyDown(EntityStates.EntityState state)
        {
            // When the melee uses the shift keybind, that reading decides. Otherwise the third
            // extra skill slot is read, and a missing input component counts as not pressed.
            bool keyDown = ShivDeadlockMovement.MeleeKeyDown(state.outer.gameObject, out bool usesShiftKeybind);
            if (usesShiftKeybind)
                return keyDown;

            ExtraSkillSlots.ExtraInputBankTest extraInput =
                state.outer.GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            return extraInput != null && extraInput.extraSkill3.down;
        }
    }

    /// <summary>
    /// Shared body of both swings; subclasses supply timing, clip segment, damage and lunge curve.
    /// Every instance plays and fades the animation. Only the authority picks the target, moves the
    /// body, strikes and chooses the next state.
    /// </summary>
    public abstract class ShivMeleeSwing : BaseSkillState
    {
        public static float assistAngle = 30f;
        public static float assistRange = 9f;
        /// <summary>
        /// Distance kept from the target's surface when the lunge stops.
        /// </summary>
        public static float stopGap = 1.2f;
        public static float heavyAssistAngle = 35f;
        public static float heavyAssistRange = 12f;
        /// <summary>
        /// When the lunge ends, horizontal speed is clamped to moveSpeed × 1.4.
        /// </summary>
        public static float exitSpeedScale = 1.4f;

        RoR2.HurtBox target;
        bool fired, fadeStarted, hit, lungeDone, queued;
        /// <summary>
        /// Starting true means the press that began the melee is not counted as a new press; Q must
        /// be released and pressed again to queue another swing.
        /// </summary>
        bool keyWasDown = true;   // entering melee implies Q was held

        protected abstract float Duration { get; }
        protected abstract float LungeEnd { get; }
        protected abstract float HitTime { get; }
        protected abstract float DamageCoefficient { get; }
        protected abstract float LungeSpeed(float t);  // Deadlock units/s
        protected abstract float ClipStart { get; }
        protected abstract float ClipLength { get; }
        protected abstract bool Heavy { get; }
        /// <summary>
        /// ShivMeleeLight keeps this default, so only the heavy lunges.
        /// </summary>
        protected virtual bool Lunges => Heavy;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(Duration + 0.5f);
            // Heavy is passed as fullBody, so the heavy hit always plays on the full-body layer,
            // while lights may use the overlay.
            ShivMeleeTimeline.Play(GetModelAnimator(), ClipStart, ClipLength, Heavy);
            ShivMeleeSfx.PlaySwing(gameObject, Heavy);
            if (Heavy) ShivMeleeFx.HeavySwing(characterBody);
            else ShivMeleeFx.LightSwing(characterBody);
            // The target is chosen once, at entry, and reused by the lunge and the strike;
            // non-authority instances keep null.
            if (isAuthority && ShivMeleeTimeline.AimAssist)
                target = FindTarget();
        }

        /// <summary>
        /// Searches enemy hurt boxes in line of sight, sorted by angle from the crosshair, so the
        /// first result is the one closest to the aim. A light searches within 9 units and 30
        /// degrees, a heavy within 12 units and 35 degrees.
        /// </summary>
        RoR2.HurtBox FindTarget()
        {
            var aimRay = GetAimRay();
            var search = new RoR2.BullseyeSearch
            {
                teamMaskFilter = RoR2.TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                sortMode = RoR2.BullseyeSearch.SortMode.Angle
            };
            search.maxDistanceFilter = Heavy ? heavyAssistRange : assistRange;
            search.maxAngleFilter = Heavy ? heavyAssistAngle : assistAngle;
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            return search.GetResults().FirstOrDefault();
        }

        /// <summary>
        /// Returns a unit lunge direction, and in remaining how far the body may still travel
        /// before it stops stopGap short of the target's radius. For example, a target 6 units away
        /// with radius 1 gives remaining 6 − 1 − 1.2 = 3.8. With no live target the aim direction
        /// is used and remaining stays at float.MaxValue, so only LungeEnd ends the lunge.
        /// </summary>
        Vector3 LungeDirection(out float remaining)
        {
            remaining = float.MaxValue;
            Vector3 direction;
            if (target != null && target.healthComponent != null && target.healthComponent.alive)
            {
                direction = target.transform.position - characterBody.corePosition;
                var targetBody = target.healthComponent.body;
                // Uses a 0.5 radius when the hurt box has no body.
                float targetRadius = targetBody != null ? targetBody.radius : 0.5f;
                if (isGrounded) direction.y = 0f;   // never launch at an uphill target
                remaining = direction.magnitude - targetRadius - stopGap;
            }
            else
            {
                direction = GetAimRay().direction;
            }
            // Grounded lunges stay horizontal whatever the aim pitch.
            if (isGrounded)
                direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            // A zero aim ray, or a target straight overhead while grounded, flattens to nothing,
            // so the facing direction is used instead.
            if (direction.sqrMagnitude < 0.0001f)
                direction = characterDirection != null ? characterDirection.forward : transform.forward;
            return direction.normalized;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // On every instance, the fade begins 0.1 s before the shorter of state length and clip
            // length: at 0.4 s for light A, about 0.333 s for light B and 0.45 s for the heavy.
            if (!fadeStarted && fixedAge >= Mathf.Min(Duration, ClipLength) - 0.1f)
            {
                fadeStarted = true;
                ShivMeleeTimeline.FadeOutNow(GetModelAnimator());
            }
            if (!isAuthority) return;
            if (characterMotor != null && Lunges && !lungeDone)
            {
                float remaining;
                Vector3 direction = LungeDirection(out remaining);
                // The lunge runs until LungeEnd or until the remaining gap reaches zero, whichever
                // comes first.
                if (fixedAge < LungeEnd && remaining > 0f)
                {
                    // Cap the step by the remaining gap so the lunge stops at the target instead of overshooting.
                    float speed = Mathf.Min(LungeSpeed(fixedAge) * ShivKbFx.Unit * ShivMeleeTimeline.LungeScale,
                        remaining / Time.fixedDeltaTime);
                    // With 0.3 units left at a 0.02 s step the cap is 15 units/s, which covers
                    // exactly the gap in one tick.
                    Vector3 v = characterMotor.velocity;
                    Vector3 lunge = direction * speed;
                    // On the ground the current vertical speed is kept. In the air the larger of
                    // current and lunge vertical speed is taken, so the lunge can lift the body
                    // but never drags it down.
                    characterMotor.velocity = isGrounded
                        ? new Vector3(lunge.x, v.y, lunge.z)
                        : new Vector3(lunge.x, Mathf.Max(v.y, lunge.y), lunge.z);
                }
                else
                {
                    // Setting lungeDone makes this exit branch run once, so the speed clamp below
                    // is not repeated on later ticks.
                    lungeDone = true;
                    if (Heavy && !fired)   // strike as soon as the lunge closes the gap
                    {
                        fired = true;
                        Strike();
                    }
                    Vector3 v = characterMotor.velocity;
                    Vector3 horizontal = Vector3.ClampMagnitude(
                        new Vector3(v.x, 0f, v.z), characterBody.moveSpeed * exitSpeedScale);
                    characterMotor.velocity = new Vector3(horizontal.x, v.y, horizontal.z);   // carry, then release to run
                }
            }
            // The light always strikes here, at 0.20 s. For the heavy, HitTime equals LungeEnd and
            // the lunge branch strikes first, so this mainly covers a body without a motor.
            if (!fired && fixedAge >= HitTime)
            {
                fired = true;
                Strike();
            }
            bool keyDown = ShivMeleeTimeline.KeyDown(this);
            // Only a rising edge queues, so holding Q through a swing does not chain another
            // swing.
            if (keyDown && !keyWasDown)
                queued = true;
            keyWasDown = keyDown;

            if (fixedAge >= Duration)
            {
                // The queue takes effect only at Duration and never cuts the swing short.
                if (queued)
                    outer.SetNextState(new ShivMeleeEntry());   // re-read Q: tap again = next swing
                else
                    outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Aims at the live target if there is one, otherwise along the aim ray, and centres a
        /// blast with no falloff 2.5 units ahead of the body core.
        /// </summary>
        void Strike()
        {
            var aimRay = GetAimRay();
            Vector3 direction = aimRay.direction.sqrMagnitude > 0.0001f
                ? aimRay.direction.normalized : transform.forward;
            if (target != null && target.healthComponent != null && target.healthComponent.alive)
                direction = (target.transform.position - characterBody.corePosition).normalized;
            // Heavy uses 400 force plus the same amount upward and radius 3; light uses 150 force,
            // no lift and radius 2.5.
            float force = Heavy ? 400f : 150f;
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = characterBody.corePosition + direction * 2.5f,
                baseDamage = damageStat * DamageCoefficient,
                baseForce = force,
                bonusForce = Heavy ? Vector3.up * force : Vector3.zero,
                radius = Heavy ? 3f : 2.5f,
                crit = RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = DamageType.Generic
            };
            var result = attack.Fire();
            hit = result.hitCount > 0;
            var points = ImpactPoints(result);
            PlayImpact(gameObject, Heavy, points);
            // With no hit points, neither the local effects nor the network message fire.
            if (points.Length > 0)
                ShivNetwork.SendMeleeImpact(characterBody, Heavy, points);
        }

        // One impact shower per target struck, capped.
        static Vector3[] ImpactPoints(BlastAttack.Result result)
        {
            var points = new List<Vector3>(4);
            if (result.hitPoints == null) return points.ToArray();
            var seen = new HashSet<HealthComponent>();
            foreach (var hitPoint in result.hitPoints)
            {
                if (hitPoint.hurtBox == null || hitPoint.hurtBox.healthComponent == null) continue;
                // Hurt boxes that share one HealthComponent count as a single target.
                if (!seen.Add(hitPoint.hurtBox.healthComponent)) continue;
                // The check runs after adding, so the fifth distinct target breaks out before a
                // point is added, leaving at most four points.
                if (seen.Count > 4) break;
                // A zero hitPosition is treated as unset, and the hurt box's position is used
                // instead.
                points.Add(hitPoint.hitPosition != Vector3.zero
                    ? hitPoint.hitPosition : hitPoint.hurtBox.transform.position);
            }
            return points.ToArray();
        }

        // Shared by the local strike and the network relay.
        public static void PlayImpact(GameObject source, bool heavy, Vector3[] points)
        {
            if (points == null || points.Length == 0) return;
            foreach (var point in points)
            {
                if (heavy) ShivMeleeFx.HeavyImpact(point);
                else ShivMeleeFx.LightImpact(point);
            }
            ShivMeleeSfx.PlayImpact(source, heavy);   // one impact gush even with several targets
        }

        public override void OnExit()
        {
            // Runs only when FixedUpdate has not started the fade, that is, when the swing was cut
            // short.
            if (!fadeStarted)
                ShivMeleeTimeline.FadeOutNow(GetModelAnimator());
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Any interrupt of Pain priority or higher can cut a swing short.
            return InterruptPriority.Pain;
        }
    }

    /// <summary>
    /// Decides light or heavy on the authority by watching the key; it plays no animation of its
    /// own.
    /// </summary>
    public class ShivMeleeEntry : BaseSkillState
    {
        public static float holdThreshold = 0.18f;
        /// <summary>
        /// Static, so the A/B alternation is shared by every instance and does not reset between
        /// streaks. For example, 0 gives A and becomes 1, then 1 gives B.
        /// </summary>
        static int lightCount;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // A release before 0.18 s, even on the first tick, gives a light; a key still held at
            // 0.18 s gives the charge.
            if (!ShivMeleeTimeline.KeyDown(this))
            {
                var light = new ShivMeleeLight();
                light.second = (lightCount++ & 1) == 1;
                outer.SetNextState(light);   // quick tap = light, and a streak alternates A/B
            }
            else if (fixedAge >= holdThreshold)
                outer.SetNextState(new ShivMeleeHeavyCharge());
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }

    public class ShivMeleeLight : ShivMeleeSwing
    {
        /// <summary>
        /// Selects the light segment; it is serialized below so other clients play the same segment
        /// as the authority.
        /// </summary>
        public bool second;

        protected override float Duration => 0.5f;
        protected override float LungeEnd => 0.22f;
        protected override float HitTime => 0.20f;
        protected override float DamageCoefficient =>
            ShivMeleeTimeline.lightDamage?.Value ?? 3f;
        protected override float ClipStart => second
            ? ShivMeleeTimeline.LightB
            : ShivMeleeTimeline.LightA;
        protected override float ClipLength => second
            ? ShivMeleeTimeline.LightBLength
            : ShivMeleeTimeline.LightALength;
        protected override bool Heavy => false;
        /// <summary>
        /// Ramps from 128.5 to 500 over the first 0.14 s and then holds; at t = 0.07 it is 314.25.
        /// </summary>
        protected override float LungeSpeed(float t) => t < 0.14f
            ? Mathf.Lerp(128.5f, 500f, t / 0.14f)
            : 500f;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(second);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            second = reader.ReadBoolean();
        }
    }

    public class ShivMeleeHeavyCharge : BaseSkillState
    {
        /// <summary>
        /// While grounded, horizontal speed is clamped to moveSpeed × 0.6.
        /// </summary>
        public static float chargeMoveScale = 0.6f;
        /// <summary>
        /// Set when the charge hands over to the heavy, so OnExit skips the fade and the heavy's
        /// own crossfade takes over.
        /// </summary>
        bool released;
        ShivMeleeFx chargeFx;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            // No fullBody flag is passed, so the wind-up uses the overlay when the upper-body
            // option is on.
            ShivMeleeTimeline.Play(GetModelAnimator(),
                ShivMeleeTimeline.HeavyStart, ShivMeleeTimeline.HeavyStartLength);
            ShivMeleeSfx.PlayHold(gameObject);
            chargeFx = ShivMeleeFx.HeavyCharge(characterBody);
        }

        public override void Update()
        {
            base.Update();
            // Let the crossfade-in finish before scrubbing the wind-up.
            if (age < ShivMeleeTimeline.FadeIn)
                return;
            // Scrubs 0.37 s of the wind-up clip over the 0.6 s charge, holding the final pose once
            // progress reaches 1.
            float progress = Mathf.Clamp01(age / ShivMeleeTimeline.HeavyWindup);
            ShivMeleeTimeline.Seek(GetModelAnimator(),
                ShivMeleeTimeline.HeavyStart + progress * 0.37f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (characterMotor != null)
            {
                // Slow ground movement while charging; falling keeps its vertical speed.
                Vector3 v = characterMotor.velocity;
                Vector3 horizontal = Vector3.ClampMagnitude(
                    new Vector3(v.x, 0f, v.z), characterBody.moveSpeed * chargeMoveScale);
                if (isGrounded)
                    characterMotor.velocity = new Vector3(horizontal.x, v.y, horizontal.z);
            }
            // The key is not read here, so once the charge starts, the heavy follows at 0.6 s even
            // if Q is released.
            if (fixedAge >= ShivMeleeTimeline.HeavyWindup)
            {
                released = true;
                outer.SetNextState(new ShivMeleeHeavy());
            }
        }

        public override void OnExit()
        {
            // The sound and effect stop on every exit; only the fade depends on how the charge
            // ended.
            ShivMeleeSfx.StopHold(gameObject);
            if (chargeFx != null) chargeFx.Stop();
            if (!released)
                ShivMeleeTimeline.FadeOutNow(GetModelAnimator());
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }

    public class ShivMeleeHeavy : ShivMeleeSwing
    {
        protected override float Duration => 0.55f;
        protected override float LungeEnd => 0.32f;
        protected override float HitTime => 0.32f;
        protected override float DamageCoefficient =>
            ShivMeleeTimeline.heavyDamage?.Value ?? 7f;
        protected override float ClipStart => ShivMeleeTimeline.HeavyHit;
        protected override float ClipLength => ShivMeleeTimeline.HeavyHitLength;
        protected override bool Heavy => true;
        /// <summary>
        /// Ramps from 470 to 800 over the first 0.179 s, then holds; ShivMeleeSwing scales it by
        /// ShivKbFx.Unit and the lunge scale. At t = 0.0895 it is 635.
        /// </summary>
        protected override float LungeSpeed(float t) => t < 0.179f
            ? Mathf.Lerp(470f, 800f, t / 0.179f)
            : 800f;
    }
}

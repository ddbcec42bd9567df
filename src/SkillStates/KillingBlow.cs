/*
 * Implements a leap-and-slash special in which, after a short cast delay, the authoritative client
 * launches the character along its aim or toward a locked enemy, re-steers every physics tick and
 * sweeps a sphere around its core to strike enemies. Touching an enemy at or below the health
 * threshold triggers an execute: the server re-checks the threshold in ServerApplyHit and, on a
 * kill, fills rage and grants a timed recast that ShivKillingBlowRecastController enforces. Hits
 * and slashes are sent through ShivNetwork, and ServerApplyHit, GrantRecastLocal and
 * PlayRemoteSlash are static so they run without a state instance. Unless interrupted, the leap
 * ends in BeginRecovery, which plays the slash, and FinishState returns to the main state once a
 * short control lock has passed. ShivKillingBlowAnimationRelease then hands the override animation
 * layer back to locomotion, and non-authority copies of the state only draw the lunge trail.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ShivMod.Survivors.Shiv.Components;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    /// <summary>
    /// Progresses through three flags in order: launched once castDelay has passed, recovering once
    /// a hit, distance cap or time cap ends the leap, and ending once FinishState has queued the
    /// main state.
    /// </summary>
    public class KillingBlow : BaseSkillState
    {
        /// <summary>
        /// Public static tunables are shared by every instance, so changing one affects all casters
        /// at once.
        /// </summary>
        public static float maxTravelDistance = 14f;
        public static float lungeSpeed = 40f;
        public static float steeringDegreesPerSecond = 220f;
        /// <summary>
        /// At lungeSpeed 40 a 0.6 s leap could cover 24 units, so without a lock the 14-unit
        /// distance cap usually ends the leap first, after about 0.35 s.
        /// </summary>
        public static float maxLeapDuration = 0.6f;
        public static float castDelay = 0.05f;
        public static float missRecoveryDuration = 0.05f;
        public static float executeControlLockDuration = 0.1f;
        /// <summary>
        /// Slash clip length in seconds; 29/30 is about 0.967 s, used as the release timer for the
        /// override layer.
        /// </summary>
        public static float slashVisualDuration = 29f / 30f;
        public static float normalSlashBlendDuration = 0.1f;
        public static float hitRadius = 3.2f;
        public static float damageCoefficient = 10f;
        public static float procCoefficient = 1f;
        public static float hitForce = 800f;
        /// <summary>
        /// Compared against combinedHealthFraction, so shields count towards the fraction.
        /// </summary>
        public static float executeThreshold = 0.25f;
        public static float executeRecastWindow = 16f;
        /// <summary>
        /// Extra travel allowed while a lock target is held, raising the distance cap from 14 to 17
        /// units.
        /// </summary>
        public static float lockChaseAllowance = 3f;
        /// <summary>
        /// Added to executeThreshold on the server only, so an execute request is still honoured up
        /// to 0.30 combined health.
        /// </summary>
        private const float executeServerTolerance = 0.05f;

        /// <summary>
        /// Records each health component already struck this leap so overlap and sweep checks in
        /// later ticks never damage the same enemy twice.
        /// </summary>
        private readonly HashSet<HealthComponent> hitVictims = new HashSet<HealthComponent>();
        private Vector3 leapDirection;
        private Vector3 previousPosition;
        /// <summary>
        /// Core position at the end of the previous hit check, used as the start of the swept
        /// sphere cast.
        /// </summary>
        private Vector3 previousHitPosition;
        private Vector3 launchPosition;
        private float distanceTravelled;
        private float leapTimer;
        private float recoveryTimer;
        /// <summary>
        /// Absolute fixedAge at which recovery ends; set only by BeginRecovery.
        /// </summary>
        private float finishAtFixedAge;
        private bool slashTriggered;
        private bool launched;
        private bool recovering;
        private bool ending;
        /// <summary>
        /// Static counter, so the sequence log is limited to six lines in total across all casts,
        /// not per cast.
        /// </summary>
        private static int sequenceReports;
        private ShivKillingBlowTrailController lungeTrailController;
        /// <summary>
        /// Enemy the leap homes on; cleared when it dies or once contact with it has been
        /// attempted.
        /// </summary>
        private HurtBox lockTarget;

        public override void OnEnter()
        {
            base.OnEnter();
            ShivKillingBlowVoice.OnCastStarted(characterBody);
            ShivKillingBlowSfx.OnLeap(characterBody);
            // The charge effect is given castDelay as its length, matching the wait before Launch.
            ShivKbChargeFx.Spawn(characterBody, castDelay);
            // Only the authority tells the aim component the leap started, since only the
            // authority drives movement.
            if (isAuthority)
            {
                var aim = GetComponent<ShivKillingBlowAim>();
                if (aim != null) aim.OnLeapStarted();
            }
            PlayAnimation("FullBody, Override", "KillingBlowLeap");
            finishAtFixedAge = 0f;
            slashTriggered = false;
            // Keeps the body in aim mode for two seconds so it faces the aim instead of its
            // movement.
            characterBody.SetAimTimer(2.0f);
            characterBody.isSprinting = false;
            launched = false;
            recovering = false;
            ending = false;
            leapTimer = 0f;
            recoveryTimer = 0f;
            distanceTravelled = 0f;
            // The direction is set and the character turned before any movement so the cast pose
            // already faces where the leap will go.
            GetInitialDirection();
            FaceLeapDirection();
            // Both trackers start at the core so the first distance and sweep deltas measure only
            // movement made during the leap.
            previousPosition = characterBody.corePosition;
            previousHitPosition = characterBody.corePosition;
        }

        /// <summary>
        /// Falls back to world forward when the aim gives a near-zero vector, so leapDirection is
        /// never zero at launch.
        /// </summary>
        private void GetInitialDirection()
        {
            leapDirection = GetDesiredLungeDirection();
            if (leapDirection.sqrMagnitude <= 0.001f)
                leapDirection = Vector3.forward;
        }

        /// <summary>
        /// Returns the normalized aim direction, or the character's facing (or world forward) when
        /// the aim ray is degenerate.
        /// </summary>
        private Vector3 GetDesiredLungeDirection()
        {
            Ray aimRay = GetAimRay();
            Vector3 direction = aimRay.direction;
            if (direction.sqrMagnitude <= 0.001f)
            {
                if (characterDirection != null)
                    direction = characterDirection.forward;
                else
                    direction = Vector3.forward;
            }

            direction.Normalize();
            return direction;
        }

        /// <summary>
        /// Authority runs the whole leap; other clients only keep the trail pointed, because
        /// movement and hits are decided by the authority.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority)
            {
                UpdateRemoteTrail();
                return;
            }

            // Once FinishState has run, nothing more is done while the state machine switches.
            if (ending)
                return;

            // During the cast delay the character is not moved; Launch fires on the first tick at
            // or after castDelay.
            if (!launched)
            {
                if (fixedAge >= castDelay)
                    Launch();

                return;
            }

            // Recovery only waits for finishAtFixedAge; steering, movement and hit checks have
            // stopped.
            if (recovering)
            {
                recoveryTimer += Time.fixedDeltaTime;
                if (fixedAge >= finishAtFixedAge)
                    FinishState();
                return;
            }

            leapTimer += Time.fixedDeltaTime;
            UpdateSteering();
            MaintainLungeMovement();
            // Hit checks run before the distance cap so an enemy reached on the last tick is still
            // struck.
            CheckForEnemies();
            // An execute inside CheckForEnemies starts recovery, which must not be overwritten by
            // the miss-recovery calls below.
            if (recovering || ending)
                return;
            UpdateDistance();

            // Without a lock the cap is 14 units; with a lock it is 17, giving the homing leap
            // room to reach a target at the edge of range.
            if (distanceTravelled >= maxTravelDistance + (lockTarget != null ? lockChaseAllowance : 0f))
            {
                BeginRecovery(missRecoveryDuration);
                return;
            }

            // The time cap covers leaps that stall against geometry and never reach the distance
            // cap.
            if (leapTimer >= maxLeapDuration)
                BeginRecovery(missRecoveryDuration);
        }

        /// <summary>
        /// Resets the trackers at the real launch point, so the cast delay does not count towards
        /// travel distance or leap time.
        /// </summary>
        private void Launch()
        {
            launched = true;
            launchPosition = characterBody.corePosition;
            leapTimer = 0f;
            distanceTravelled = 0f;
            previousPosition = characterBody.corePosition;
            previousHitPosition = characterBody.corePosition;
            var aimRay = GetAimRay();
            // The lock is chosen only once, at launch; if it returns null the leap steers freely
            // by aim.
            lockTarget = FindLockTarget(characterBody, aimRay.origin, aimRay.direction);
            if (lockTarget != null)
                leapDirection = (LockPoint(lockTarget) - characterBody.corePosition).normalized;
            FaceLeapDirection();

            // Without a motor the state still runs its timers but no effects, trail or velocity
            // are applied.
            if (characterMotor == null)
                return;

            SpawnCastEffect();
            StartLungeTrail();

            // Releases the motor from the ground for 0.35 s so the new velocity is not pulled back
            // to walking along the floor.
            if (characterMotor.Motor != null)
                characterMotor.Motor.ForceUnground(0.35f);

            characterMotor.velocity = leapDirection * lungeSpeed;
        }

        /// <summary>
        /// A live lock target overrides the aim completely and snaps leapDirection to it each tick;
        /// only without a lock does the direction turn gradually toward the aim.
        /// </summary>
        private void UpdateSteering()
        {
            if (lockTarget != null)
            {
                var healthComponent = lockTarget.healthComponent;
                // A target that died or lost its health component is dropped, and steering falls
                // back to the aim from this tick on.
                if (healthComponent == null || !healthComponent.alive)
                    lockTarget = null;
            }
            if (lockTarget != null)
            {
                Vector3 lockDirection = LockPoint(lockTarget) - characterBody.corePosition;
                // If the core is already at the lock point the previous direction is kept, since
                // normalizing a near-zero vector would not give a usable direction.
                if (lockDirection.sqrMagnitude > 0.001f)
                {
                    leapDirection = lockDirection.normalized;
                    FaceLeapDirection();
                    if (lungeTrailController != null)
                        lungeTrailController.SetDirection(leapDirection);
                }
                return;
            }
            Vector3 desiredDirection = GetDesiredLungeDirection();
            if (desiredDirection.sqrMagnitude <= 0.001f)
                return;

            // Constant maximum turn rate towards the current aim direction.
            float maxRadians = steeringDegreesPerSecond * Mathf.Deg2Rad * Time.fixedDeltaTime;
            // With a 0.02 s physics step, 220 degrees per second allows a turn of 4.4 degrees per
            // tick; a max magnitude delta of 0 keeps the length unchanged.
            leapDirection = Vector3.RotateTowards(leapDirection, desiredDirection, maxRadians, 0f);

            if (leapDirection.sqrMagnitude > 0.001f)
                leapDirection.Normalize();

            FaceLeapDirection();
            if (lungeTrailController != null)
                lungeTrailController.SetDirection(leapDirection);
        }

        /// <summary>
        /// Turns the character only around the vertical axis; a straight up or down leap leaves the
        /// facing as it was.
        /// </summary>
        private void FaceLeapDirection()
        {
            if (characterDirection == null)
                return;

            Vector3 flatDirection = leapDirection;
            flatDirection.y = 0f;

            if (flatDirection.sqrMagnitude > 0.001f)
                characterDirection.forward = flatDirection.normalized;
        }

        /// <summary>
        /// Velocity is rewritten every tick, so gravity, drag and knockback cannot bend the leap
        /// away from leapDirection.
        /// </summary>
        private void MaintainLungeMovement()
        {
            if (characterMotor == null)
                return;

            characterMotor.velocity = leapDirection * lungeSpeed;
        }

        /// <summary>
        /// Sums real core movement rather than speed times time, so a leap blocked by a wall gains
        /// little distance and ends on the time cap.
        /// </summary>
        private void UpdateDistance()
        {
            Vector3 currentPosition = characterBody.corePosition;
            Vector3 delta = currentPosition - previousPosition;
            distanceTravelled += delta.magnitude;
            previousPosition = currentPosition;
        }

        /// <summary>
        /// Checks in order the lock target's contact distance, an overlap sphere at the current
        /// core, then a sphere swept from the last check position; the first execute stops the
        /// scan, while normal hits let it continue so several enemies can be damaged in one tick.
        /// </summary>
        private void CheckForEnemies()
        {
            Vector3 currentPosition = characterBody.corePosition;
            Vector3 motionDelta = currentPosition - previousHitPosition;
            float motionDistance = motionDelta.magnitude;

            // The lock target is cleared before the hit so it is tried only once; if that turns
            // out to be a normal hit, the scans below skip it through hitVictims.
            if (lockTarget != null && ContactDistance(lockTarget, currentPosition) <= hitRadius)
            {
                var target = lockTarget;
                lockTarget = null;
                if (TryHitTarget(target))
                {
                    previousHitPosition = currentPosition;
                    return;
                }
            }

            Collider[] overlaps = Physics.OverlapSphere(
                currentPosition,
                hitRadius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide);

            foreach (var collider in overlaps)
            {
                if (TryHitCollider(collider))
                {
                    previousHitPosition = currentPosition;
                    return;
                }
            }

            // SphereCast catches enemies crossed between physics frames.
            if (motionDistance > 0.001f)
            {
                Vector3 direction = motionDelta / motionDistance;
                RaycastHit[] hits = Physics.SphereCastAll(
                    previousHitPosition,
                    hitRadius,
                    direction,
                    motionDistance + (lungeSpeed * Time.fixedDeltaTime),
                    LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide);

                foreach (var hit in hits)
                {
                    if (hit.collider == null)
                        continue;

                    if (TryHitCollider(hit.collider))
                    {
                        previousHitPosition = currentPosition;
                        return;
                    }
                }
            }

            // The start point always moves to the current core, so the next sweep covers only new
            // ground.
            previousHitPosition = currentPosition;
        }

        /// <summary>
        /// Looks on the collider first and then its parents, so a child collider of an enemy model
        /// still finds its HurtBox.
        /// </summary>
        private bool TryHitCollider(Collider collider)
        {
            if (collider == null)
                return false;

            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            if (hurtBox == null)
                hurtBox = collider.GetComponentInParent<HurtBox>();

            if (hurtBox == null)
                return false;

            return TryHitTarget(hurtBox);
        }

        /// <summary>
        /// Returns true only for an execute, which tells CheckForEnemies to stop scanning; normal
        /// damage returns false so other enemies in range can still be hit.
        /// </summary>
        private bool TryHitTarget(HurtBox hurtBox)
        {
            if (hurtBox == null)
                return false;

            HealthComponent healthComponent = hurtBox.healthComponent;
            if (healthComponent == null || !healthComponent.alive)
                return false;

            if (healthComponent == characterBody.healthComponent)
                return false;

            // The victim is recorded before damage is sent, so any later overlap with it this leap
            // is ignored.
            if (hitVictims.Contains(healthComponent))
                return false;

            TeamComponent teamComponent = healthComponent.GetComponent<TeamComponent>();
            // Bodies with no TeamComponent are not treated as allies and can be hit.
            if (teamComponent != null && teamComponent.teamIndex == GetTeam())
                return false;

            hitVictims.Add(healthComponent);

            // An execute plays the slash without blending, sends the execute hit and ends the leap
            // with the longer control lock.
            if (healthComponent.combinedHealthFraction <= executeThreshold)
            {
                TriggerSlash(false);
                ExecuteTarget(hurtBox, healthComponent);
                BeginRecovery(executeControlLockDuration);
                return true;
            }

            DamageTarget(hurtBox, healthComponent);
            return false;
        }

        /// <summary>
        /// Picks the visible enemy with the lowest non-negative score from
        /// ShivKillingBlowLock.Score, given its angle from the aim, its contact distance and
        /// whether it is under the execute threshold.
        /// </summary>
        public static HurtBox FindLockTarget(CharacterBody owner, Vector3 aimOrigin, Vector3 aimDirection)
        {
            // When the aim component's lockConeDegrees is null, a 20-degree cone is used; a cone
            // of zero or less disables locking.
            float coneDegrees = ShivKillingBlowAim.lockConeDegrees != null
                ? ShivKillingBlowAim.lockConeDegrees.Value
                : 20f;
            if (owner == null || coneDegrees <= 0f || aimDirection.sqrMagnitude < 0.001f)
                return null;

            aimDirection.Normalize();
            // A caster without a TeamComponent compares against TeamIndex.None.
            TeamIndex ownerTeam = owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.None;
            // Candidates may sit up to one hit radius beyond the travel cap, 14 + 3.2 = 17.2
            // units, because contact is reached at hitRadius.
            float maxDistance = maxTravelDistance + hitRadius;
            HurtBox best = null;
            float bestScore = float.MaxValue;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body == owner || body.mainHurtBox == null)
                    continue;
                var health = body.healthComponent;
                if (health == null || !health.alive)
                    continue;
                if (body.teamComponent != null && body.teamComponent.teamIndex == ownerTeam)
                    continue;

                Vector3 point = LockPoint(body.mainHurtBox);
                float angle = Vector3.Angle(aimDirection, point - aimOrigin);
                float distance = ContactDistance(body.mainHurtBox, owner.corePosition);
                float score = ShivKillingBlowLock.Score(
                    angle,
                    distance,
                    health.combinedHealthFraction <= executeThreshold,
                    coneDegrees,
                    maxDistance);
                // The cheaper score test runs before the line of sight cast, so the Linecast is
                // only paid for candidates that would become the new best.
                if (score < 0f || score >= bestScore)
                    continue;
                // Any world geometry between the aim origin and the target's core rejects that
                // target.
                if (Physics.Linecast(aimOrigin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;

                best = body.mainHurtBox;
                bestScore = score;
            }
            return best;
        }

        /// <summary>
        /// Falls back to the hurtbox transform position when there is no health component or body.
        /// </summary>
        public static Vector3 LockPoint(HurtBox hurtBox)
        {
            // Anchor the lock on the body's core rather than on the hurtbox itself.
            if (hurtBox.healthComponent != null && hurtBox.healthComponent.body != null)
                return hurtBox.healthComponent.body.corePosition;
            return hurtBox.transform.position;
        }

        /// <summary>
        /// Measures from a point to the nearest point on the hurtbox collider; a missing or
        /// disabled collider falls back to the distance to the lock point.
        /// </summary>
        private static float ContactDistance(HurtBox hurtBox, Vector3 from)
        {
            Collider collider = hurtBox.collider;
            if (collider == null || !collider.enabled)
                return Vector3.Distance(LockPoint(hurtBox), from);
            // Collider.ClosestPoint does not support non-convex mesh colliders, so their bounding
            // box is used instead, which can give a shorter distance than the real surface.
            Vector3 point = collider is MeshCollider mesh && !mesh.convex
                ? collider.bounds.ClosestPoint(from)
                : collider.ClosestPoint(from);
            return Vector3.Distance(point, from);
        }

        /// <summary>
        /// Guarded by slashTriggered so the slash animation, network message and swing effect
        /// happen at most once per cast.
        /// </summary>
        private void TriggerSlash(bool blendFromLeap = false)
        {
            if (slashTriggered)
                return;

            slashTriggered = true;
            ShivNetwork.SendKillingBlowSlash(characterBody, blendFromLeap);
            if (!blendFromLeap)
                SpawnSwingEffect();
            PlaySlashAnimation(gameObject, GetModelAnimator(), blendFromLeap);
        }

        /// <summary>
        /// Shared by the local state and PlayRemoteSlash, so every machine plays the slash the same
        /// way and registers the same layer release.
        /// </summary>
        private static void PlaySlashAnimation(GameObject owner, Animator animator, bool blendFromLeap)
        {
            if (animator != null)
            {
                int layerIndex = animator.GetLayerIndex("FullBody, Override");
                if (layerIndex >= 0)
                {
                    // Missed leaps blend; executes restart the animation from the start.
                    if (blendFromLeap)
                        animator.CrossFadeInFixedTime("KillingBlowSlash", normalSlashBlendDuration, layerIndex);
                    else
                        animator.Play("KillingBlowSlash", layerIndex, 0f);
                    // Evaluating the animator at zero time applies the new state at once, so the
                    // release component reads the slash state on its first check.
                    animator.Update(0f);

                    // An existing release component is reused, and Begin restarts its timer.
                    var release = owner.GetComponent<ShivKillingBlowAnimationRelease>();
                    if (release == null)
                        release = owner.AddComponent<ShivKillingBlowAnimationRelease>();
                    // The release timer is the clip length plus any blend time, about 1.07 s when
                    // blending and about 0.97 s otherwise.
                    release.Begin(animator, layerIndex,
                        slashVisualDuration + (blendFromLeap ? normalSlashBlendDuration : 0f));
                }
            }
        }

        /// <summary>
        /// Sends a normal hit with damage equal to damageStat times 10 and a rolled crit, pushing
        /// the target along the leap.
        /// </summary>
        private void DamageTarget(HurtBox hurtBox, HealthComponent healthComponent)
        {
            ShivNetwork.SendKillingBlowHit(
                characterBody,
                hurtBox,
                false,
                damageStat * damageCoefficient,
                RollCrit(),
                hurtBox.transform.position,
                leapDirection * hitForce);
            SpawnHitEffect(hurtBox.transform.position, 1f);
        }

        /// <summary>
        /// Sends the execute flag with crit forced off; the server decides the final damage and can
        /// turn the execute back into a normal hit.
        /// </summary>
        private void ExecuteTarget(HurtBox hurtBox, HealthComponent healthComponent)
        {
            ShivNetwork.SendKillingBlowHit(
                characterBody,
                hurtBox,
                true,
                damageStat * damageCoefficient,
                false,
                hurtBox.transform.position,
                leapDirection * hitForce);
            SpawnHitEffect(hurtBox.transform.position, 2f);
        }

        /// <summary>
        /// Runs only on the server; exits without effect for a missing attacker or target, a dead
        /// target or a self-hit.
        /// </summary>
        public static void ServerApplyHit(CharacterBody attacker, HealthComponent target, bool execute, float damage, bool crit, Vector3 position, Vector3 force)
        {
            if (!NetworkServer.active || attacker == null || target == null || !target.alive || target == attacker.healthComponent)
                return;

            // The server re-checks the execute threshold, with a small tolerance
            // for health that changed while the request was in flight.
            if (execute && target.combinedHealthFraction > executeThreshold + executeServerTolerance)
                execute = false;

            DamageInfo attack = new DamageInfo();
            attack.attacker = attacker.gameObject;
            attack.inflictor = attacker.gameObject;
            // An execute deals the larger of 100 times the target's full combined health and the
            // normal damage, so a 500-health target takes 50000.
            attack.damage = execute ? Mathf.Max(target.fullCombinedHealth * 100f, damage) : damage;
            attack.crit = execute ? false : crit;
            attack.procCoefficient = procCoefficient;
            attack.position = position;
            attack.force = force;
            attack.damageColorIndex = execute ? DamageColorIndex.DeathMark : DamageColorIndex.Default;
            attack.damageType = DamageTypeCombo.GenericSpecial;

            target.TakeDamage(attack);
            // Both checks are used so a target left at zero health still counts as killed even if
            // alive has not yet been updated.
            bool killed = !target.alive || target.combinedHealth <= 0f;
            // Rage and the recast are granted only for a confirmed execute kill, not for a normal
            // hit that happens to kill.
            if (execute && killed)
            {
                var rage = attacker.GetComponent<ShivRageController>();
                if (rage != null)
                    rage.FillRage();
                ShivNetwork.GrantKillingBlowRecastServer(attacker);
            }

            // Forwards the hit to the global on-hit handler so on-hit item effects run for this
            // damage as well.
            if (GlobalEventManager.instance != null)
                GlobalEventManager.instance.OnHitEnemy(attack, target.gameObject);

            ShivKillingBlowSfx.OnContact(attacker, killed);
        }

        /// <summary>
        /// Creates the recast controller on demand and opens a 16-second recast window on the body.
        /// </summary>
        public static void GrantRecastLocal(CharacterBody body)
        {
            if (body == null)
                return;
            var recast = body.GetComponent<ShivKillingBlowRecastController>();
            if (recast == null)
                recast = body.gameObject.AddComponent<ShivKillingBlowRecastController>();
            recast.GrantRecast(executeRecastWindow);
        }

        /// <summary>
        /// Plays the slash for a body without a running state, looking the animator up on its
        /// model; it does nothing when there is no model.
        /// </summary>
        public static void PlayRemoteSlash(CharacterBody body, bool blendFromLeap)
        {
            Transform model = body != null && body.modelLocator != null
                ? body.modelLocator.modelTransform
                : null;
            if (model == null)
                return;
            PlaySlashAnimation(body.gameObject, model.GetComponent<Animator>(), blendFromLeap);
        }

        /// <summary>
        /// On non-authority copies the trail starts after castDelay and then follows this copy's
        /// aim direction each tick.
        /// </summary>
        private void UpdateRemoteTrail()
        {
            if (!launched)
            {
                if (fixedAge >= castDelay)
                {
                    launched = true;
                    leapDirection = GetDesiredLungeDirection();
                    StartLungeTrail();
                }
                return;
            }

            if (lungeTrailController != null)
            {
                leapDirection = GetDesiredLungeDirection();
                lungeTrailController.SetDirection(leapDirection);
            }
        }

        /// <summary>
        /// Prefers the killing-blow impact prefab and falls back to the generic sword hit; executes
        /// spawn it at double scale.
        /// </summary>
        private void SpawnHitEffect(Vector3 position, float scale)
        {
            GameObject effectPrefab = ShivKillingBlowAssets.killingBlowImpactPrefab != null
                ? ShivKillingBlowAssets.killingBlowImpactPrefab
                : ShivAssets.swordHitImpactEffect;
            if (effectPrefab == null)
                return;

            EffectData data = new EffectData();
            data.origin = position;
            data.rotation = Util.QuaternionSafeLookRotation(leapDirection);
            data.scale = scale;
            EffectManager.SpawnEffect(effectPrefab, data, true);
        }

        private void SpawnSwingEffect()
        {
            if (ShivKillingBlowAssets.killingBlowSwingPrefab == null)
                return;
            EffectData data = new EffectData();
            data.origin = characterBody.footPosition;
            data.rotation = Quaternion.identity;
            data.scale = 1f;
            // Linking the effect to this object lets each client attach the swing to the caster.
            data.SetNetworkedObjectReference(gameObject);
            EffectManager.SpawnEffect(ShivKillingBlowAssets.killingBlowSwingPrefab, data, true);
        }

        private void SpawnCastEffect()
        {
            if (ShivKillingBlowAssets.killingBlowCastPrefab == null)
                return;

            EffectData data = new EffectData();
            data.origin = characterBody.footPosition;
            data.rotation = Quaternion.identity;
            data.scale = 1f;
            EffectManager.SpawnEffect(ShivKillingBlowAssets.killingBlowCastPrefab, data, true);
        }

        /// <summary>
        /// Any existing trail is faded first, so a repeated call never leaves two trails running.
        /// </summary>
        private void StartLungeTrail()
        {
            StopLungeTrail();

            if (ShivKillingBlowAssets.killingBlowTrailPrefab == null)
                return;

            Transform attachTransform = null;
            // Attaches to the body's core transform when available, otherwise to this object's
            // transform.
            if (characterBody != null)
                attachTransform = characterBody.coreTransform;
            if (attachTransform == null)
                attachTransform = transform;

            GameObject trailObject = Object.Instantiate(
                ShivKillingBlowAssets.killingBlowTrailPrefab,
                attachTransform.position,
                Util.QuaternionSafeLookRotation(leapDirection));

            if (trailObject == null)
                return;

            lungeTrailController = trailObject.GetComponent<ShivKillingBlowTrailController>();
            if (lungeTrailController == null)
                lungeTrailController = trailObject.AddComponent<ShivKillingBlowTrailController>();

            lungeTrailController.Begin(attachTransform, leapDirection);
        }

        /// <summary>
        /// Clearing the reference after StopAndFade stops later steering calls from turning a trail
        /// that is fading out.
        /// </summary>
        private void StopLungeTrail()
        {
            if (lungeTrailController == null)
                return;

            lungeTrailController.StopAndFade(0.55f);
            lungeTrailController = null;
        }

        /// <summary>
        /// The first call wins; later calls from the distance, time or hit checks are ignored, so
        /// the control lock duration is fixed by whichever ended the leap.
        /// </summary>
        private void BeginRecovery(float controlLockDuration)
        {
            if (recovering || ending)
                return;

            recovering = true;
            // slashTriggered is set at this point only by an execute, so it marks an execute
            // before the slash below is played.
            bool executed = slashTriggered;
            StopLungeTrail();
            recoveryTimer = 0f;
            // The state ends this many seconds later; 0.05 s after a miss or normal hit and 0.1 s
            // after an execute.
            finishAtFixedAge = fixedAge + Mathf.Max(0f, controlLockDuration);

            if (characterMotor != null)
            {
                Vector3 currentVelocity = characterMotor.velocity;

                // An execute stops the character; otherwise horizontal momentum is damped.
                if (slashTriggered)
                    currentVelocity = Vector3.zero;
                else
                {
                    // Keeping 15% of horizontal speed turns a 40-speed leap into about 6 units per
                    // second of slide, while vertical speed is kept for a natural fall.
                    currentVelocity.x *= 0.15f;
                    currentVelocity.z *= 0.15f;
                }

                characterMotor.velocity = currentVelocity;
            }

            // Spawn miss effects only on the casting owner's authority, and
            // only for a genuine miss.
            if (!executed && hitVictims.Count == 0 && isAuthority && characterBody != null)
                ShivKbMissFx.Spawn(launchPosition, characterBody.corePosition);

            // After a miss or normal hit the slash is played with a blend from the leap pose; an
            // execute already played it.
            if (!slashTriggered)
                TriggerSlash(blendFromLeap: true);
            if (sequenceReports++ < 6)
                ShivDebug.Log("[ShivKillingBlow Sequence] Outcome=" + (executed ? "execute" : (hitVictims.Count > 0 ? "normal hit" : "miss")) + "; slash=" + slashTriggered + "; blend=" + (executed ? 0f : normalSlashBlendDuration) + "; controlLock=" + controlLockDuration + "; age=" + fixedAge);
        }

        /// <summary>
        /// Guarded so the next state is requested only once even if FixedUpdate ticks again before
        /// the switch.
        /// </summary>
        private void FinishState()
        {
            if (ending)
                return;

            ending = true;
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            StopLungeTrail();

            // This is reached only when the state ends before BeginRecovery, for example when
            // interrupted, so the leap pose is cleared manually.
            if (!slashTriggered)
            {
                // On non-authority copies the layer is left alone if a release component is still
                // managing the slash on this object.
                if (isAuthority || GetComponent<ShivKillingBlowAnimationRelease>() == null)
                    PlayAnimation("FullBody, Override", "Empty");
            }

            base.OnExit();
        }

        /// <summary>
        /// Only skills of PrioritySkill or higher can interrupt the leap.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Added to the animated object for one slash; it crossfades the override layer back to Empty
    /// once the slash is far enough along, then removes itself.
    /// </summary>
    public class ShivKillingBlowAnimationRelease : MonoBehaviour
    {
        // Cross-fade duration when returning the override layer to its empty state.
        public float locomotionBlendDuration = 0.2f;
        // Normalized slash time after which the layer may be released.
        public float locomotionReleasePhase = 0.75f;

        private Animator animator;
        private int layerIndex = -1;
        private float remaining;
        private bool active;
        private static int releaseReports;

        /// <summary>
        /// Called again for each slash, restarting the timer on the same component.
        /// </summary>
        public void Begin(Animator targetAnimator, int targetLayerIndex, float duration)
        {
            animator = targetAnimator;
            layerIndex = targetLayerIndex;
            remaining = Mathf.Max(0f, duration);
            active = true;
        }

        /// <summary>
        /// The slash is released when it reaches 75% of its normalized time or when the timer runs
        /// out, whichever is first; if another state took the layer, the component removes itself
        /// without touching it.
        /// </summary>
        private void Update()
        {
            if (!active)
                return;

            remaining -= Time.deltaTime;
            AnimatorStateInfo stateInfo = default(AnimatorStateInfo);
            if (animator != null && layerIndex >= 0)
            {
                stateInfo = animator.GetCurrentAnimatorStateInfo(layerIndex);
                // During a transition the target state decides: into the slash it keeps waiting,
                // into anything else the layer is left alone.
                if (animator.IsInTransition(layerIndex))
                {
                    AnimatorStateInfo nextInfo = animator.GetNextAnimatorStateInfo(layerIndex);
                    if (nextInfo.IsName("KillingBlowSlash"))
                        stateInfo = nextInfo;
                    else
                    {
                        active = false;
                        Destroy(this);
                        return;
                    }
                }

                if (!stateInfo.IsName("KillingBlowSlash"))
                {
                    active = false;
                    Destroy(this);
                    return;
                }

                // Wait until the slash reaches the release phase or the timer runs out.
                if (stateInfo.normalizedTime < locomotionReleasePhase && remaining > 0f)
                    return;
            }
            else if (remaining > 0f)
            {
                return;
            }

            active = false;
            // Only release the layer while the slash still owns it.
            if (animator != null && layerIndex >= 0 && stateInfo.IsName("KillingBlowSlash")
                && (!animator.IsInTransition(layerIndex)
                    || animator.GetNextAnimatorStateInfo(layerIndex).IsName("KillingBlowSlash")))
            {
                animator.CrossFadeInFixedTime("Empty", locomotionBlendDuration, layerIndex, 0f);
                // Static counter, so at most six release logs are written in total.
                if (releaseReports++ < 6)
                    ShivDebug.Log("[ShivKillingBlow Return] Blend=" + locomotionBlendDuration + "; phase=" + stateInfo.normalizedTime + "; moving=" + animator.GetBool("isMoving") + "; sprinting=" + animator.GetBool("isSprinting") + "; baseState=" + animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Holds a granted special charge open for a limited window: the stock is set to one, natural
    /// recharge is frozen while waiting, and any unused charge is removed on expiry.
    /// </summary>
    public class ShivKillingBlowRecastController : MonoBehaviour
    {
        private CharacterBody characterBody;
        private GenericSkill specialSkill;
        private bool recastActive;
        private float recastRemaining;
        private bool waitingForSkillConsumption;

        public bool RecastActive
        {
            get { return recastActive; }
        }

        public float RecastRemaining
        {
            get { return Mathf.Max(0f, recastRemaining); }
        }

         /// <summary>
         /// The special skill is looked up on creation and again on each grant, in case the skill
         /// locator was not ready earlier.
         /// </summary>
         private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            FindSpecialSkill();
        }

        private void FindSpecialSkill()
        {
            if (characterBody == null)
                characterBody = GetComponent<CharacterBody>();
            if (characterBody == null || characterBody.skillLocator == null)
                return;
            specialSkill = characterBody.skillLocator.special;
        }

        /// <summary>
        /// Durations of zero or less become 0.01 s, so a grant always lasts at least one check.
        /// </summary>
        public void GrantRecast(float duration)
        {
            FindSpecialSkill();
            if (specialSkill == null)
                return;

            recastActive = true;
            recastRemaining = Mathf.Max(0.01f, duration);
            specialSkill.stock = 1;
            // Resetting the stopwatch makes recharge progress start from zero rather than carrying
            // over.
            specialSkill.rechargeStopwatch = 0f;
            waitingForSkillConsumption = true;
        }

        private void FixedUpdate()
        {
            if (!recastActive)
                return;

            if (specialSkill == null)
            {
                FindSpecialSkill();
                if (specialSkill == null)
                {
                    CancelRecast();
                    return;
                }
            }

            // A stock of zero while waiting means the recast was used; the window closes and
            // recharge starts from zero.
            if (waitingForSkillConsumption && specialSkill.stock <= 0)
            {
                recastActive = false;
                waitingForSkillConsumption = false;
                recastRemaining = 0f;
                specialSkill.rechargeStopwatch = 0f;
                return;
            }

            // With a 16-second grant and a 0.02 s step, the window closes after 800 ticks if the
            // charge is not used.
            recastRemaining -= Time.fixedDeltaTime;

            if (recastRemaining > 0f)
            {
                // This FixedUpdate lifecycle can run before the active skill's own
                // recharge tick; clearing it here prevents the original stock from
                // regenerating before the recast is consumed.
                specialSkill.rechargeStopwatch = 0f;
                return;
            }

            ExpireRecast();
        }

        /// <summary>
        /// Removes any unused charge and restarts recharge from zero, so the special does not keep
        /// the extra stock after the window.
        /// </summary>
        private void ExpireRecast()
        {
            if (!recastActive)
                return;

            recastActive = false;
            recastRemaining = 0f;
            waitingForSkillConsumption = false;

            if (specialSkill != null)
            {
                if (specialSkill.stock > 0)
                    specialSkill.stock = 0;
                specialSkill.rechargeStopwatch = 0f;
            }
        }

        /// <summary>
        /// Only clears the recast flags and leaves the skill's stock and stopwatch as they are,
        /// since there is no skill to change.
        /// </summary>
        private void CancelRecast()
        {
            recastActive = false;
            recastRemaining = 0f;
            waitingForSkillConsumption = false;
        }
    }
}

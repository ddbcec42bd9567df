/*
 * Each knife copy keeps its previous position and, in FixedUpdate, sweeps from there to its
 * current position, first against entity hurtboxes and then against world geometry, and passes the
 * nearer hit to HandleHit. A predicting client marks the hit, shows it locally and sends a report;
 * the host copy of a knife with no prediction applies damage, bleed, rage effects and visuals
 * itself and is destroyed. Three static collections are shared by all instances: landed prediction
 * ids on the client, and, on the server, the list of live host copies that have a prediction plus
 * the early-report table. Start registers host copies, OnDestroy unregisters them, and
 * ServerReceiveClientHit matches reports against both.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace ShivMod.Survivors.Shiv.Components {
    // Thrown knives travel as predicted projectiles. The judging copy sweeps spheres along its path
    // for enemies and terrain. A client's prediction sends a hit report to the host, which applies
    // the hit once, whether or not its own copy of the knife has spawned yet.
    [RequireComponent(typeof(ProjectileController))]
    public class ShivKnifeImpact : MonoBehaviour {
        /// <summary>
        /// Gates the full-rage log lines below; reads ShivDebug.Enabled on every access.
        /// </summary>
        public static bool debugLogging => ShivDebug.Enabled;
        /// <summary>
        /// Used for the direct hit only; the full-rage bonus damage is dealt with a proc
        /// coefficient of 0.
        /// </summary>
        public float directProcCoefficient = 1f;
        /// <summary>
        /// Sets both the bleed DOT's duration and the full-rage slow buff's duration.
        /// </summary>
        public float bleedDuration = 5f;
        public float bleedDamageMultiplier = 1f;
        /// <summary>
        /// Radius of the entity sweep, and also how far the first sweep reaches back behind the
        /// spawn point.
        /// </summary>
        public float enemyRadius = 0.58419997f;
        public float worldRadius = 0.127f;
        /// <summary>
        /// Share of the victim's combined health dealt as bonus damage at full rage, e.g. 1000
        /// health gives 35 bonus.
        /// </summary>
        public float fullRageCurrentHealthFraction = 0.035f;
        public float fullRageSlowFraction = 0.28f;

        private ProjectileController projectileController;
        private ProjectileDamage projectileDamage;
        private Vector3 previousPosition;
        /// <summary>
        /// Latch set before any damage is applied, so later sweeps and a second matching report
        /// apply nothing more.
        /// </summary>
        private bool hasHit;
        // A hit can beat the knife's own spawn message (small projectile plus packet jitter):
        // the report lands first and waits here, SERVER-ONLY, for this many seconds.
        private const float earlyHitLifetime = 2f;
        // prediction ids whose local knife has landed
        private static readonly HashSet<ushort> landedPredictions = new HashSet<ushort>();
        /// <summary>
        /// Server copies of knives that a client predicts, kept so a client's report can find and
        /// resolve its matching copy.
        /// </summary>
        private static readonly List<ShivKnifeImpact> serverClientKnives = new List<ShivKnifeImpact>();
        // Server-only, owner + prediction id -> local Time.time
        private static readonly Dictionary<long, float> earlyHits = new Dictionary<long, float>();
        /// <summary>
        /// Only the first sweep is extended backwards, so an enemy already overlapping the spawn
        /// point is still found.
        /// </summary>
        private bool firstSweep = true;
        private CharacterBody ownerCache;

        private void Awake() {
            projectileController = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            // Starting from the spawn position makes the first sweep cover the knife's first step
            // of movement.
            previousPosition = transform.position;
        }

        private void Start() {
            // Only the server's own copy of a client-predicted knife goes on; every other copy
            // keeps no server bookkeeping.
            if (!NetworkServer.active || projectileController == null || projectileController.isPrediction || projectileController.predictionId == 0) return;
            long key = Key(projectileController.owner, projectileController.predictionId);
            // Remove both checks for and consumes an early report, so a copy spawned after its hit
            // was applied disappears without hitting again.
            if (earlyHits.Remove(key)) { hasHit = true; DestroyProjectile(); return; }
            serverClientKnives.Add(this);
        }

        private void OnDestroy() {
            // Clears the knife's entries in the static collections so they do not outlive it; each
            // call simply finds nothing where there is no entry.
            serverClientKnives.Remove(this);
            if (projectileController != null && projectileController.isPrediction) landedPredictions.Remove(projectileController.predictionId);
        }

        private void FixedUpdate() {
            if (hasHit) return;
            // Copies that do not judge hits still track their position and may release their
            // ghost.
            if (!JudgesHits()) { HideIfLanded(); previousPosition = transform.position; return; }

            Vector3 current = transform.position;
            Vector3 delta = current - previousPosition;
            float distance = delta.magnitude;
            // A step this small casts nothing; the new position is still stored.
            if (distance <= 0.0001f) { previousPosition = current; return; }

            Vector3 direction = delta / distance;
            // Example: a first step of 2 m gives sweep 0.584, an origin 0.584 m behind the
            // previous position and a cast length of 2.584 m; later steps cast exactly the
            // distance moved.
            float sweep = firstSweep ? enemyRadius : 0f;
            firstSweep = false;
            Vector3 origin = previousPosition - direction * sweep;
            float sweepDistance = distance + sweep;
            previousPosition = current;

            RaycastHit enemyHit;
            bool hitEnemy = SweepEnemies(origin, direction, sweepDistance, out enemyHit);
            RaycastHit worldHit;
            bool hitWorld = Physics.SphereCast(origin, worldRadius, direction, out worldHit,
                                               sweepDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // World hits inside the backward extension are dropped, so terrain behind the spawn
            // point cannot stop the knife at once.
            if (hitWorld && worldHit.distance < sweep) hitWorld = false;

            // The nearer hit wins; when enemy and world are at equal distance, the enemy wins.
            if (hitEnemy && (!hitWorld || enemyHit.distance <= worldHit.distance)) HandleHit(enemyHit);
            else if (hitWorld) HandleHit(worldHit);
        }

        /// <summary>
        /// Casts with triggers included and keeps the nearest living body that is neither the owner
        /// nor on the owner's team.
        /// </summary>
        private bool SweepEnemies(Vector3 origin, Vector3 direction, float sweep, out RaycastHit best) {
            best = default;
            var hits = Physics.SphereCastAll(origin, enemyRadius, direction, sweep,
                                             LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            float bestDistance = float.MaxValue;
            bool found = false;
            CharacterBody owner = OwnerBody();
            for (int i = 0; i < hits.Length; i++) {
                Collider collider = hits[i].collider;
                if (collider == null) continue;
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                if (hurtBox == null) hurtBox = collider.GetComponentInParent<HurtBox>();
                HealthComponent health = hurtBox != null ? hurtBox.healthComponent : null;
                if (health == null || !health.alive || health.body == null) continue;
                if (owner != null && (health.body == owner ||
                    (health.body.teamComponent != null && owner.teamComponent != null && health.body.teamComponent.teamIndex == owner.teamComponent.teamIndex))) continue;

                RaycastHit candidate = hits[i];
                // Unity reports a collider that already overlaps the sphere's start with distance
                // 0 and point zero, so a closest point and a normal facing back along the path are
                // filled in.
                if (candidate.distance <= 0f && candidate.point == Vector3.zero) {
                    candidate.point = collider.ClosestPoint(origin);
                    candidate.normal = -direction;
                }
                if (candidate.distance < bestDistance) { bestDistance = candidate.distance; best = candidate; found = true; }
            }
            return found;
        }

        private CharacterBody OwnerBody() {
            // A missing CharacterBody leaves the cache null, so the lookup runs again on the next
            // call.
            if (ownerCache != null || projectileController == null || projectileController.owner == null) return ownerCache;
            ownerCache = projectileController.owner.GetComponent<CharacterBody>();
            return ownerCache;
        }

        // A client's prediction judges its own hits; the host judges only knives without a client prediction.
        private bool JudgesHits() {
            if (projectileController == null) return false;
            if (projectileController.isPrediction) return true;
            // A non-zero prediction id on the host means a client is predicting this knife and
            // will report its hit.
            return NetworkServer.active && projectileController.predictionId == 0;
        }

        // On the owning client, once its predicted knife has landed, the authoritative copy
        // lets go of its ghost instead of showing it flying on.
        private void HideIfLanded() {
            // Applies only on the owning, non-host client, after its predicted copy has landed,
            // and only while the ghost is still attached.
            if (NetworkServer.active || projectileController == null || !projectileController.hasAuthority ||
                projectileController.ghost == null || projectileController.predictionId == 0 || !landedPredictions.Contains(projectileController.predictionId)) return;
            projectileController.DisconnectFromGhost();
        }

        private void HandleHit(RaycastHit hit) {
            if (hasHit) return;
            GameObject owner = projectileController.owner;
            // Without an owner the hit is consumed and the knife removed without damage or
            // effects.
            if (owner == null) { hasHit = true; DestroyProjectile(); return; }

            HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
            if (hurtBox == null) hurtBox = hit.collider.GetComponentInParent<HurtBox>();
            bool hitEnemy = hurtBox != null && hurtBox.healthComponent != null && hurtBox.healthComponent.body != null;
            if (hitEnemy) {
                CharacterBody ownerBody = owner.GetComponent<CharacterBody>();
                if (ownerBody == null) ownerBody = owner.GetComponentInParent<CharacterBody>();
                if (ownerBody != null) {
                    CharacterBody victimBody = hurtBox.healthComponent.body;
                    // A friendly body returns before hasHit is set, so the knife keeps flying on
                    // the next step.
                    if (victimBody == ownerBody || (victimBody.teamComponent != null && ownerBody.teamComponent != null && victimBody.teamComponent.teamIndex == ownerBody.teamComponent.teamIndex)) return;
                }
            } else hurtBox = null;

            hasHit = true;
            // The knife's facing, not its last step, gives the incoming direction.
            Vector3 incoming = transform.forward;
            // A zero normal, as from an overlap hit, falls back to the reverse of the incoming
            // direction.
            Vector3 normal = hit.normal.sqrMagnitude > 0.0001f ? hit.normal.normalized : -incoming.normalized;
            float hitDamage = projectileDamage != null ? projectileDamage.damage : 0f;
            bool hitCrit = projectileDamage != null && projectileDamage.crit;

            if (projectileController.isPrediction) {
                // Recording the id lets the authoritative copy on this client release its ghost
                // through HideIfLanded.
                landedPredictions.Add(projectileController.predictionId);
                projectileController.DisconnectFromGhost();
                ShivKnifeVisuals.ShowLocal(hit, hurtBox, incoming);
                // Report the hit to the host, which applies it.
                ShivNetwork.SendKnifeHit(owner, projectileController.predictionId, hurtBox, hitEnemy, hit.point, normal, incoming, hitDamage, hitCrit);
            } else {
                // The server path anchors the visuals to the hit collider's transform and passes
                // no shownBy object.
                ApplyHitServer(owner, gameObject, hurtBox, hitEnemy, hit.point, normal, incoming,
                               hit.collider.transform, hitDamage, hitCrit, null);
                DestroyProjectile();
            }
        }

        // Apply a client's hit report once. A report that beats the knife's own spawn message
        // (small projectile plus packet jitter) is remembered briefly, so the late copy is dropped on spawn.
        public static bool ServerReceiveClientHit(GameObject attacker, ushort predictionId, HurtBox hurtBox,
                                                  bool hitBody, Vector3 point, Vector3 normal, Vector3 incoming,
                                                  float damage, bool crit) {
            // The prefab's component is needed because ApplyHitServer is an instance method
            // reading tuning fields, and the matching server copy may not exist yet.
            if (!NetworkServer.active || attacker == null || predictionId == 0 || ShivProjectiles.knifeProjectilePrefab == null) return false;
            ShivKnifeImpact prefabImpact = ShivProjectiles.knifeProjectilePrefab.GetComponent<ShivKnifeImpact>();
            if (prefabImpact == null) return false;

            // A matching server copy may already have hit a wall. Only resolve it once.
            ShivKnifeImpact serverKnife = null;
            // Linear search matching on both owner and prediction id.
            for (int i = 0; i < serverClientKnives.Count; i++) {
                ShivKnifeImpact knife = serverClientKnives[i];
                if (knife != null && knife.projectileController.owner == attacker && knife.projectileController.predictionId == predictionId) {
                    serverKnife = knife; break;
                }
            }
            if (serverKnife != null) {
                // A copy that already hit, for example a wall, rejects the report so the hit is
                // resolved once.
                if (serverKnife.hasHit) return false;
                serverKnife.hasHit = true;
            } else {
                PruneEarlyHits();
                long key = Key(attacker, predictionId);
                // A duplicate report for the same knife inside the window is rejected.
                if (earlyHits.ContainsKey(key)) return false;
                // The stored time lets Start drop the late copy and lets pruning expire the entry.
                earlyHits[key] = Time.time;
            }

            // Without a server copy the attacker stands in as inflictor; shownBy is the attacker
            // here.
            prefabImpact.ApplyHitServer(attacker, serverKnife != null ? serverKnife.gameObject : attacker, hurtBox, hitBody,
                                        point, normal, incoming, null, damage, crit, attacker);
            if (serverKnife != null) serverKnife.DestroyProjectile();
            return true;
        }

        // owner's netId + prediction id: both exist on every machine, unlike any object reference.
        private static long Key(GameObject owner, ushort predictionId) {
            NetworkIdentity identity = owner != null ? owner.GetComponent<NetworkIdentity>() : null;
            // netId in the upper bits, prediction id in the low 16, e.g. netId 5 and id 3 give
            // 327683; an owner without a NetworkIdentity contributes 0.
            return ((long)(identity != null ? identity.netId.Value : 0)) << 16 | predictionId;
        }

        private static void PruneEarlyHits() {
            if (earlyHits.Count == 0) return;
            List<long> stale = null;
            // Stale keys are gathered first because removing entries while enumerating the
            // dictionary would throw.
            foreach (var pair in earlyHits)
                if (Time.time - pair.Value > earlyHitLifetime) { if (stale == null) stale = new List<long>(); stale.Add(pair.Key); }
            if (stale != null) foreach (long key in stale) earlyHits.Remove(key);
        }

        private void ApplyHitServer(GameObject attacker, GameObject inflictor, HurtBox hurtBox, bool hitBody,
                                    Vector3 point, Vector3 normal, Vector3 incoming, Transform anchor,
                                    float damage, bool crit, GameObject shownBy) {
            HealthComponent health = hurtBox != null ? hurtBox.healthComponent : null;
            if (health != null && health.body != null) {
                ShivRageController rage = attacker.GetComponent<ShivRageController>();
                if (rage == null) rage = attacker.GetComponentInParent<ShivRageController>();
                bool fullRage = rage != null && rage.IsEnraged;
                // The rage bonus runs before the direct hit, so it is based on health before the
                // hit lands.
                if (fullRage) ApplyFullRageImpactDamage(health, attacker, inflictor, point);
                ApplyDirectDamage(health, attacker, inflictor, point, damage, crit);
                // Bleed and slow go only to a victim that survived both hits; sound and visuals
                // follow in every case.
                if (health.alive) {
                    ApplyBleed(health, attacker);
                    if (fullRage) ApplyFullRageSlow(health);
                }
            }
            ShivKnifeSfx.OnImpact(attacker, point, hitBody);
            ShivKnifeVisuals.ShowImpact(point, normal, incoming, anchor, hurtBox, hitBody, shownBy);
        }

        private void ApplyDirectDamage(HealthComponent victim, GameObject attacker, GameObject inflictor, Vector3 hitPosition, float damage, bool crit) {
            // Zero damage, as from a missing ProjectileDamage, deals nothing.
            if (damage <= 0f || !victim.alive) return;
            DamageInfo damageInfo = new DamageInfo {
                attacker = attacker, inflictor = inflictor, damage = damage, crit = crit,
                procCoefficient = directProcCoefficient, position = hitPosition, force = Vector3.zero,
                damageColorIndex = DamageColorIndex.Default, damageType = DamageTypeCombo.GenericSecondary
            };
            victim.TakeDamage(damageInfo);
            if (GlobalEventManager.instance != null) {
                // OnHitEnemy runs only when the damage was not rejected; OnHitAll runs regardless.
                if (!damageInfo.rejected) GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
            }
        }

        private void ApplyFullRageImpactDamage(HealthComponent victim, GameObject attacker, GameObject inflictor, Vector3 hitPosition) {
            if (victim == null || attacker == null) return;
            float currentHealth = Mathf.Max(0f, victim.combinedHealth);
            if (currentHealth <= 0f) return;
            float bonusDamage = currentHealth * fullRageCurrentHealthFraction;
            if (bonusDamage <= 0f) return;

            DamageInfo fullRageDamageInfo = new DamageInfo {
                attacker = attacker, inflictor = inflictor, damage = bonusDamage, crit = false,
                procCoefficient = 0f, position = hitPosition, force = Vector3.zero,
                damageColorIndex = DamageColorIndex.Default, damageType = DamageTypeCombo.GenericSecondary
            };
            // The bonus is not a crit and triggers no global hit events.
            victim.TakeDamage(fullRageDamageInfo);

            if (debugLogging) {
                ShivDebug.Log($"[Shiv Serrated Knives] FULL RAGE impact | CurrentHP={currentHealth:F2} | Bonus={bonusDamage:F2}");
            }
        }

        private void ApplyFullRageSlow(HealthComponent victim) {
            if (victim == null || victim.body == null) return;

            // Uses the dedicated shared slow buff, not the knife's bleed DOT buff.
            if (ShivBuffs.serratedKnifeSlowBuff == null) return;

            // Adds the buff for bleedDuration seconds each time it is applied.
            victim.body.AddTimedBuff(ShivBuffs.serratedKnifeSlowBuff, bleedDuration);

            if (debugLogging) {
                ShivDebug.Log($"[Shiv Serrated Knives] FULL RAGE slow | Slow={fullRageSlowFraction * 100f:F0}% | Duration={bleedDuration:F2}s");
            }
        }

        private void ApplyBleed(HealthComponent victim, GameObject attacker) {
            InflictDotInfo inflictDotInfo = new InflictDotInfo {
                victimObject = victim.gameObject, attackerObject = attacker, dotIndex = DotController.DotIndex.Bleed,
                duration = bleedDuration, damageMultiplier = bleedDamageMultiplier, maxStacksFromAttacker = uint.MaxValue
            };
            DotController.InflictDot(ref inflictDotInfo);
        }

        private void DestroyProjectile() {
            // On the server NetworkServer.Destroy removes the object across the network; a client
            // destroys only its local object.
            if (NetworkServer.active) { NetworkServer.Destroy(gameObject); return; }
            Destroy(gameObject);
        }
    }
}

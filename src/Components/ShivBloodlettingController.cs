/*
 * For bodies that carry this controller, a server-only hook on HealthComponent.TakeDamageProcess
 * measures how much health, shield and barrier a hit removed. It gives back a share of that loss
 * at once and queues the same amount as a deferred damage entry. FixedUpdate drains every entry
 * linearly out of health over six seconds, in ticks of about 0.1 seconds, and ClearDeferredDamage
 * cuts each pending entry by a fraction. Hits that would empty the pool while combined health is
 * below 90% take a separate path: the hit is shrunk before RoR2 resolves it, and the rest is
 * marked. The pending total is copied into buff stacks so that clients can rebuild it through
 * CurrentDeferredDamage. Init must run once before any of this happens.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Shiv's bloodletting mark follows the pool actually taken by Risk of Rain 2.
    /// A private hook captures that exact loss the same frame, then defers a share of it.
    /// </summary>
    public class ShivBloodlettingController : MonoBehaviour
    {
        /// <summary>
        /// Share of each measured loss that is given back and deferred. GetDeferredFraction adds
        /// 0.15 while enraged, so the share becomes 0.40.
        /// </summary>
        public const float baseDeferredFraction = 0.25f;
        /// <summary>
        /// Every new entry drains over this many seconds, starting from the moment it is queued.
        /// </summary>
        public const float deferredDamageDuration = 6f;
        /// <summary>
        /// The controller never reads this value itself; Bloodletting starts its clear fraction from
        /// it and passes that to ClearDeferredDamage.
        /// </summary>
        public const float baseClearFraction = 0.30f;
        /// <summary>
        /// FixedUpdate collects fixed delta time until the total reaches this value, then ticks
        /// once using the whole collected time.
        /// </summary>
        public const float deferredTickInterval = 0.1f;

        /// <summary>
        /// Static, so the hook is added once per process no matter how many controllers exist.
        /// </summary>
        private static bool hooksInstalled = false;
        /// <summary>
        /// One sync stack stands for a thousandth of full health. For example, 50 pending damage
        /// with 200 full health gives ceil(0.25 × 1000) = 250 stacks.
        /// </summary>
        private const float deferredSyncStacks = 1000f;

        private HealthComponent healthComponent;
        /// <summary>
        /// Server-side sum of every entry's remaining damage. AddDeferredDamage, TickDeferredDamage
        /// and ClearDeferredDamage keep it in step with the list.
        /// </summary>
        private float totalDeferredDamage = 0f;
        private float deferredTickTimer = 0f;
        /// <summary>
        /// Starts at -1, which no real stack count can equal, so the first SyncDeferredStacks call
        /// writes the buff even when the count is 0.
        /// </summary>
        private int syncedDeferredStacks = -1;
        private CharacterBody characterBody;
        private readonly List<DeferredDamageEntry> deferredDamageEntries = new List<DeferredDamageEntry>();

        public static bool debugLogging => ShivDebug.Enabled;

        /// <summary>
        /// The server reads the exact total. Clients rebuild it from the buff count, for example
        /// 250 stacks / 1000 × 200 full health = 50. That is accurate to 0.1% of full health,
        /// rounded up by the server.
        /// </summary>
        public float CurrentDeferredDamage => UnityEngine.Networking.NetworkServer.active
            || characterBody == null
            || healthComponent == null
            || ShivBuffs.deferredDamageSyncBuff == null
            ? totalDeferredDamage
            : characterBody.GetBuffCount(ShivBuffs.deferredDamageSyncBuff)
                / deferredSyncStacks
                * healthComponent.fullHealth;

        public bool HasDeferredDamage => CurrentDeferredDamage > 0.01f;

        /// <summary>
        /// Calls after the first return early, so the hook is never added twice.
        /// </summary>
        public static void Init()
        {
            if (hooksInstalled)
            {
                return;
            }

            hooksInstalled = true;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
        }

        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (self == null)
            {
                return;
            }

            ShivBloodlettingController controller = self.GetComponent<ShivBloodlettingController>();
            // Bodies without this controller resolve the hit unchanged.
            if (controller == null)
            {
                orig(self, damageInfo);
                return;
            }

            // RoR2 applies damage, shield, and barrier inside its network authority.
            // Clients must simply predict its normal damage path; rewriting health or
            // compensating barrier from a client can disappear when replication lands.
            if (!NetworkServer.active)
            {
                orig(self, damageInfo);
                return;
            }

            // Zero, negative or rejected hits leave nothing to defer.
            if (damageInfo.damage <= 0f || damageInfo.rejected)
            {
                orig(self, damageInfo);
                return;
            }

            float deferredFraction = Mathf.Clamp01(controller.GetDeferredFraction());
            if (deferredFraction <= 0.001f)
            {
                orig(self, damageInfo);
                return;
            }

            // The pool is recorded before orig runs because the loss is measured later as the drop
            // from these values.
            float healthBefore = self.health;
            float shieldBefore = self.shield;
            float barrierBefore = self.barrier;
            float protectionBefore = healthBefore + shieldBefore + barrierBefore;
            float rawDamage = damageInfo.damage;

            // Never reduce the incoming hit below its lethal amount. Otherwise Shiv can
            // enter her low-health transition with RoR2 damage still unresolved and then
            // be stopped or revived by her chosen bloodletting fraction.
            if (ShouldUseLethalSafetyPath(self, rawDamage, protectionBefore))
            {
                ProcessLethalSafetyHit(
                    orig,
                    self,
                    damageInfo,
                    controller,
                    rawDamage,
                    deferredFraction,
                    healthBefore,
                    shieldBefore,
                    barrierBefore,
                    protectionBefore);
                return;
            }

            // On the ordinary path RoR2 resolves the full hit first. The refund is then taken out
            // of what it actually removed.
            orig(self, damageInfo);

            // orig can destroy the object while resolving the hit; a hit that killed her gets no
            // refund.
            if (self == null || !self.alive)
            {
                return;
            }

            float healthAfter = self.health;
            float shieldAfter = self.shield;
            float barrierAfter = self.barrier;
            float protectionLost = GetProtectionLost(
                healthBefore,
                shieldBefore,
                barrierBefore,
                healthAfter,
                shieldAfter,
                barrierAfter);

            if (protectionLost <= 0.001f)
            {
                return;
            }

            // Example: 40 lost at a 0.25 fraction gives 10 back. The body keeps a net loss of 30
            // now, and 10 drains over six seconds.
            float refundAmount = protectionLost * deferredFraction;
            if (refundAmount <= 0.001f)
            {
                return;
            }

            // RefundDamage can restore less than requested, since each layer is capped by its own
            // loss. Only the amount actually restored is queued, so pending damage matches what
            // was given back.
            float actualRefund = RefundDamage(
                self,
                refundAmount,
                healthBefore,
                shieldBefore,
                barrierBefore,
                healthAfter,
                shieldAfter,
                barrierAfter);

            if (actualRefund > 0.001f)
            {
                controller.AddDeferredDamage(actualRefund);
            }

            if (debugLogging)
            {
	                ShivDebug.Log(
                    $"[Shiv Bloodletting] Raw={rawDamage:F2} | RoR2Taken={protectionLost:F2} | Refunded={actualRefund:F2} | Pending={controller.totalDeferredDamage:F2} | HP={self.health:F2}");
            }
        }

        /// <summary>
        /// Returns true only below 90% combined health, and only when the hit after armor reaches
        /// the whole pool. Example: armor 20 gives a multiplier of 100/120 ≈ 0.833, so a raw hit of
        /// 120 becomes 100 and triggers the path against a pool of 100.
        /// </summary>
        private static bool ShouldUseLethalSafetyPath(HealthComponent self, float rawDamage, float protectionBefore)
        {
            if (self == null || rawDamage <= 0f || protectionBefore <= 0.001f)
            {
                return false;
            }

            // At ninety percent combined health or more, use the ordinary
            // deferral path even when this single hit is numerically lethal.
            if (self.combinedHealthFraction >= 0.9f)
            {
                return false;
            }

            float armor = 0f;
            if (self.body != null)
            {
                armor = self.body.armor;
            }

            // Only hits whose post-armor damage reaches the whole
            // health+shield+barrier pool take the safe path.
            float armorMultiplier = GetArmorDamageMultiplier(armor);
            return rawDamage * armorMultiplier >= protectionBefore - 0.001f;
        }

        /// <summary>
        /// Shrinks the hit so that RoR2 takes only the immediate share of the pool, then queues the
        /// deferred share. Unlike the ordinary path, it restores nothing afterwards.
        /// </summary>
        private static void ProcessLethalSafetyHit(
            On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
            HealthComponent self,
            DamageInfo damageInfo,
            ShivBloodlettingController controller,
            float rawDamage,
            float deferredFraction,
            float healthBefore,
            float shieldBefore,
            float barrierBefore,
            float protectionBefore)
        {
            float immediateFraction = Mathf.Clamp01(1f - deferredFraction);
            // With a deferral fraction of 1, orig is not called at all. Up to the whole pre-hit
            // pool is queued, and the hit itself changes no health.
            if (immediateFraction <= 0.001f)
            {
                // With a complete deferral setting, no hit can resolve immediately,
                // so the entire pre-hit health+shield+barrier pool becomes the bounded mark.
                float markedDamage = Mathf.Min(rawDamage, protectionBefore);
                controller.AddDeferredDamage(markedDamage);

                if (debugLogging)
                {
                    ShivDebug.Log(
                        $"[Shiv Bloodletting] LETHAL GUARD | Raw={rawDamage:F2} | Immediate=0.00 | Deferred={markedDamage:F2} | Pending={controller.totalDeferredDamage:F2} | HP={self.health:F2}");
                }

                return;
            }

            float armor = 0f;
            if (self.body != null)
            {
                armor = self.body.armor;
            }

            // The floor of 0.001 keeps the division below from reaching zero.
            float armorMultiplier = Mathf.Max(0.001f, GetArmorDamageMultiplier(armor));

            // Ask RoR2 to resolve only the immediate share of the raw hit. Armor is
            // cancelled before the call so the stated fraction is the post-armor
            // amount that leaves health/shield/barrier.
            float requestedRawDamage = protectionBefore * immediateFraction / armorMultiplier;
            damageInfo.damage = Mathf.Min(rawDamage * immediateFraction, requestedRawDamage);

            orig(self, damageInfo);

            // If RoR2 killed her anyway, do not issue a second removal.
            if (self == null)
            {
                return;
            }

            if (!self.alive)
            {
                if (debugLogging)
                {
	                    Debug.LogWarning($"[Shiv Bloodletting] LETHAL GUARD FAILED | Raw={rawDamage:F2}");
                }

                return;
            }

            // Measured from the snapshot, so anything RoR2 removed beyond the requested share is
            // counted too.
            float protectionLostImmediately = GetProtectionLost(
                healthBefore,
                shieldBefore,
                barrierBefore,
                self.health,
                self.shield,
                self.barrier);

            if (protectionLostImmediately <= 0.001f)
            {
                return;
            }

            // Convert the immediate loss back into the equivalent full hit,
            // then apply Shiv's Bloodletting fraction.
            float immediateRawEquivalent = Mathf.Min(
                protectionLostImmediately / immediateFraction,
                protectionBefore);

            // Example: 100 × 0.25 = 25, then capped at pool minus immediate loss (100 − 75 = 25),
            // so immediate plus deferred never exceeds the pre-hit pool.
            float deferredDamage = immediateRawEquivalent * deferredFraction;
            deferredDamage = Mathf.Min(
                deferredDamage,
                Mathf.Max(0f, protectionBefore - protectionLostImmediately));

            if (deferredDamage > 0.001f)
            {
                controller.AddDeferredDamage(deferredDamage);
            }

            if (debugLogging)
            {
                ShivDebug.Log(
                    $"[Shiv Bloodletting] LETHAL GUARD | Raw={rawDamage:F2} | Immediate={protectionLostImmediately:F2} | Deferred={deferredDamage:F2} | Pending={controller.totalDeferredDamage:F2} | HP={self.health:F2}");
            }
        }

        /// <summary>
        /// Positive armor reduces damage, for example 100/(100+50) ≈ 0.667. Negative armor
        /// increases it, for example 2 − 100/(100+50) ≈ 1.333. Zero armor gives 1.
        /// </summary>
        private static float GetArmorDamageMultiplier(float armor)
        {
            if (armor >= 0f)
            {
                return 100f / (100f + armor);
            }

            return 2f - 100f / (100f - armor);
        }

        /// <summary>
        /// Each layer's drop is clamped at zero, so a layer that grew during the hit cannot cancel
        /// losses in another layer.
        /// </summary>
        private static float GetProtectionLost(
            float healthBefore,
            float shieldBefore,
            float barrierBefore,
            float healthAfter,
            float shieldAfter,
            float barrierAfter)
        {
            float healthLost = Mathf.Max(0f, healthBefore - healthAfter);
            float shieldLost = Mathf.Max(0f, shieldBefore - shieldAfter);
            float barrierLost = Mathf.Max(0f, barrierBefore - barrierAfter);

            return healthLost + shieldLost + barrierLost;
        }

        /// <summary>
        /// Restores health first, then shield, then barrier, each capped by that layer's own loss.
        /// Example: refunding 10 with 6 health and 8 shield lost gives health +6 and shield +4, and
        /// returns 10. The returned amount is what was actually restored.
        /// </summary>
        private static float RefundDamage(
            HealthComponent self,
            float refundAmount,
            float healthBefore,
            float shieldBefore,
            float barrierBefore,
            float healthAfter,
            float shieldAfter,
            float barrierAfter)
        {
            float remaining = refundAmount;

            float healthLost = Mathf.Max(0f, healthBefore - healthAfter);
            if (remaining > 0f && healthLost > 0f)
            {
                float amount = Mathf.Min(remaining, healthLost);
                // Health is never raised past its value before the hit.
                self.Networkhealth = Mathf.Min(healthBefore, self.health + amount);
                remaining -= amount;
            }

            float shieldLost = Mathf.Max(0f, shieldBefore - shieldAfter);
            if (remaining > 0f && shieldLost > 0f)
            {
                float amount = Mathf.Min(remaining, shieldLost);
                self.Networkshield = Mathf.Min(shieldBefore, self.shield + amount);
                remaining -= amount;
            }

            float barrierLost = Mathf.Max(0f, barrierBefore - barrierAfter);
            if (remaining > 0f && barrierLost > 0f)
            {
                float amount = Mathf.Min(remaining, barrierLost);
                self.Networkbarrier = Mathf.Min(barrierBefore, self.barrier + amount);
                remaining -= amount;
            }

            float restored = refundAmount - remaining;
            return restored;
        }

        /// <summary>
        /// Both components are looked up on this same GameObject. If either is missing, syncing and
        /// ticking do nothing.
        /// </summary>
        private void Awake()
        {
            healthComponent = this.GetComponent<HealthComponent>();
            characterBody = this.GetComponent<CharacterBody>();
            deferredTickTimer = 0f;
        }

        private void SyncDeferredStacks()
        {
            if (characterBody == null || healthComponent == null || ShivBuffs.deferredDamageSyncBuff == null)
            {
                return;
            }

            float fullHealth = healthComponent.fullHealth;
            // Any pending damage above 0.01 shows as at least one stack, and the count is capped
            // at 1000. Example: 0.05 pending with 500 full health gives ceil(0.1) = 1.
            int desiredStacks = fullHealth > 0f && totalDeferredDamage > 0.01f
                ? Mathf.Clamp(
                    Mathf.CeilToInt(totalDeferredDamage / fullHealth * deferredSyncStacks),
                    1,
                    (int)deferredSyncStacks)
                : 0;

            // SetBuffCount is called only when the count changes, not on every fixed step.
            if (desiredStacks == syncedDeferredStacks)
            {
                return;
            }

            syncedDeferredStacks = desiredStacks;
            characterBody.SetBuffCount(ShivBuffs.deferredDamageSyncBuff.buffIndex, desiredStacks);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Sync runs before the alive check, so the buff still matches the pending total on a
            // dead body.
            SyncDeferredStacks();

            if (healthComponent == null || !healthComponent.alive)
            {
                return;
            }

            // The timer resets while the list is empty, so a new entry waits a full interval
            // before its first tick.
            if (deferredDamageEntries.Count == 0)
            {
                deferredTickTimer = 0f;
                return;
            }

            deferredTickTimer += Time.fixedDeltaTime;
            if (deferredTickTimer < deferredTickInterval)
            {
                return;
            }

            float elapsedTime = deferredTickTimer;
            deferredTickTimer = 0f;
            TickDeferredDamage(elapsedTime);
        }

        public float GetDeferredFraction()
        {
            float fraction = baseDeferredFraction;

            // The rage component is looked up on every call, so a change in rage state takes
            // effect on the next hit.
            ShivRageController rageController = this.GetComponent<ShivRageController>();
            if (rageController != null && rageController.IsEnraged)
            {
                fraction += 0.15f;
            }

            return Mathf.Clamp01(fraction);
        }

        private void AddDeferredDamage(float damage)
        {
            if (damage <= 0f)
            {
                return;
            }

            // Each hit gets its own entry with the full duration, so overlapping hits drain side
            // by side instead of extending one timer.
            DeferredDamageEntry entry = new DeferredDamageEntry(damage, deferredDamageDuration);
            deferredDamageEntries.Add(entry);
            totalDeferredDamage += damage;
        }

        private void TickDeferredDamage(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            float actualDamageToApply = 0f;

            // The loop walks backwards so that RemoveAt does not skip the entry after a removed
            // one.
            for (int i = deferredDamageEntries.Count - 1; i >= 0; i--)
            {
                DeferredDamageEntry entry = deferredDamageEntries[i];
                if (entry == null || entry.remainingDamage <= 0.001f)
                {
                    deferredDamageEntries.RemoveAt(i);
                    continue;
                }

                float slice;
                // Once the remaining time fits inside this tick, everything left is released, so
                // no remainder is carried past the duration.
                if (entry.remainingTime <= deltaTime)
                {
                    slice = entry.remainingDamage;
                }
                else
                {
                    // The drain is linear. An entry of 12 over 6 seconds releases 0.2 per
                    // 0.1-second tick. Because each tick recomputes from what remains, a cleared
                    // entry keeps draining evenly over its remaining time.
                    slice = entry.remainingDamage / entry.remainingTime * deltaTime;
                }

                slice = Mathf.Clamp(slice, 0f, entry.remainingDamage);
                entry.remainingDamage -= slice;
                entry.remainingTime -= deltaTime;
                totalDeferredDamage -= slice;
                actualDamageToApply += slice;

                if (entry.remainingDamage <= 0.001f || entry.remainingTime <= 0f)
                {
                    deferredDamageEntries.RemoveAt(i);
                }
            }

            // Clamped so that float rounding across slices cannot push the total below zero.
            totalDeferredDamage = Mathf.Max(0f, totalDeferredDamage);
            ApplyDeferredDamage(actualDamageToApply);
        }

        /// <summary>
        /// The slices are subtracted straight from health, without going through TakeDamage.
        /// Shield, barrier and armor are untouched, and the hook does not run again.
        /// </summary>
        private void ApplyDeferredDamage(float damage)
        {
            if (damage <= 0f || healthComponent == null || !healthComponent.alive)
            {
                return;
            }

            if (!NetworkServer.active)
            {
                return;
            }

            float before = healthComponent.health;
            float after = before - damage;

            // Deferred damage that would reach zero health kills the body through Suicide rather
            // than writing a non-positive health value.
            if (after <= 0f)
            {
                healthComponent.Suicide();
                return;
            }

            healthComponent.Networkhealth = after;

            if (debugLogging)
            {
                ShivDebug.Log($"[Shiv Bloodletting Tick] Damage={damage:F3} | HP={before:F2} -> {after:F2} | Pending={totalDeferredDamage:F2}");
            }
        }

        /// <summary>
        /// Each entry's remaining damage is multiplied by 1 − clearFraction, and its remaining time
        /// is left as it was. Example: 0.30 turns an entry of 10 into 7, which then drains more
        /// slowly. The method returns the total amount removed.
        /// </summary>
        public float ClearDeferredDamage(float clearFraction)
        {
            if (!NetworkServer.active)
            {
                return 0f;
            }

            clearFraction = Mathf.Clamp01(clearFraction);
            if (clearFraction <= 0f || deferredDamageEntries.Count == 0)
            {
                return 0f;
            }

            float previousTotal = totalDeferredDamage;
            float clearedTotal = 0f;

            foreach (DeferredDamageEntry entry in deferredDamageEntries)
            {
                if (entry == null || entry.remainingDamage <= 0f)
                {
                    continue;
                }

                float clearedAmount = entry.remainingDamage * clearFraction;
                entry.remainingDamage -= clearedAmount;
                clearedTotal += clearedAmount;
            }

            totalDeferredDamage -= clearedTotal;
            totalDeferredDamage = Mathf.Max(0f, totalDeferredDamage);

            // Entries pushed below 0.001 are dropped, so a fraction of 1 empties the list.
            RemoveEmptyEntries();

            if (debugLogging)
            {
                ShivDebug.Log($"[Shiv Bloodletting] CLEARED {clearedTotal:F2} | Pending {previousTotal:F2} -> {totalDeferredDamage:F2}");
            }

            return clearedTotal;
        }

        private void RemoveEmptyEntries()
        {
            for (int i = deferredDamageEntries.Count - 1; i >= 0; i--)
            {
                DeferredDamageEntry entry = deferredDamageEntries[i];
                if (entry == null || entry.remainingDamage <= 0.001f)
                {
                    deferredDamageEntries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A class rather than a struct, so changes made to an entry inside the foreach and the
        /// tick loop reach the stored object.
        /// </summary>
        private class DeferredDamageEntry
        {
            public float remainingDamage;
            public float remainingTime;

            public DeferredDamageEntry(float damage, float duration)
            {
                this.remainingDamage = damage;
                this.remainingTime = duration;
            }
        }
    }
}

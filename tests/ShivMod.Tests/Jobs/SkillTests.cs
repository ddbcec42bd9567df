/*
 * Drives Shiv's skills end to end through simulated key presses and fixed-time steps, then checks
 * damage, ammo, skill stocks, movement and posted sounds. Most tests start a fresh run, place
 * monsters and aim with Target or directly, and open a DamageLog before pressing anything so that
 * no hit is missed. Direct then narrows the log to Shiv's own non-DoT hits on one victim, and
 * TimeOf gives when each hit landed. Config entries and the input source that a test changes are
 * put back in finally blocks, so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using UnityEngine;
using Xunit;

namespace ShivMod.Tests.Jobs
{
    // Shiv's skills, started from their keys (the mod's Deadlock key map, on by default).
    public class SkillTests
    {
        // Every damage the server deals while it is open.
        sealed class DamageLog : IDisposable
        {
            /// <summary>
            /// Reports and times are appended together, so the same index in both lists describes
            /// one damage event; TimeOf depends on that pairing.
            /// </summary>
            public readonly List<DamageReport> reports = new List<DamageReport>();
            public readonly List<float> times = new List<float>();
            public DamageLog() { GlobalEventManager.onServerDamageDealt += Add; }
            void Add(DamageReport r) { reports.Add(r); times.Add(Time.fixedTime); }
            /// <summary>
            /// The event is global, so a log left subscribed would keep collecting hits from later
            /// tests.
            /// </summary>
            public void Dispose() => GlobalEventManager.onServerDamageDealt -= Add;
            /// <summary>
            /// A report that is not in the log gives index -1, and the list access then throws.
            /// </summary>
            public float TimeOf(DamageReport r) => times[reports.IndexOf(r)];
            /// <summary>
            /// Requiring DotIndex.None leaves out bleed ticks, so a knife's bleed is not counted as
            /// an extra direct hit.
            /// </summary>
            public List<DamageReport> Direct(CharacterBody victim) =>
                reports.Where(r => r.victimBody == victim && r.attackerBody == Host.Shiv && r.dotType == DotController.DotIndex.None).ToList();
        }

        /// <summary>
        /// Sound events come in numbered variants; for example, prefix "Play_Shiv_Reload_Start"
        /// with 3 checks _01, _02 and _03 and returns true if any of them was posted.
        /// </summary>
        static bool PostedAny(string prefix, int variants) =>
            Enumerable.Range(1, variants).Any(i => Host.Posted(Host.EventId(prefix + "_" + i.ToString("00"))));

        // A key pressed and released, then the game let run a moment.
        static void Tap(KeyCode key)
        {
            Host.Press(key);
            // Callers assert right after Tap, so this step is the only time the key gets to take
            // effect.
            Host.Step(0.05f);
        }

        /// <summary>
        /// Spawns the monster (a Lemurian by default), aims at its core and steps once so the aim
        /// is in place before the caller presses a skill.
        /// </summary>
        static CharacterBody Target(Vector3 at, string body = "LemurianBody")
        {
            CharacterBody monster = Host.Monster(at, body);
            Host.AimAt(monster.corePosition);
            Host.Step(0.05f);
            return monster;
        }

        [Fact]
        public void Job05_BustedFlushFiresSixPelletsAt55PercentAndSpendsOneRound()
        {
            Host.NewRun();
            CharacterBody monster = Target(new Vector3(0f, 0f, 4f));
            using var log = new DamageLog();
            Host.Press(KeyCode.Mouse0);
            // 0.7 s lets all six pellets land on the target 4 m ahead; each must deal 55% of
            // Shiv's damage to three decimals.
            Host.Step(0.7f);
            var hits = log.Direct(monster);
            Assert.Equal(6, hits.Count);
            Assert.All(hits, h => Assert.Equal(Host.Shiv.damage * 0.55f, h.damageInfo.damage, 3));
            // One shot spends one round of the 10-round clip, leaving 9.
            Assert.Equal(9, ShivWeaponClip.Of(Host.Shiv).Ammo);
        }

        [Fact]
        public void Job06_AltFireSpendsFourRoundsAndPushesShivBackScaledByItsSetting()
        {
            Host.Boot();
            // selfKnockback is a shared config entry; the finally block puts it back to 1 so other
            // tests keep the full push.
            var setting = BustedFlushAltFire.selfKnockback;
            var speeds = new List<float>();
            try
            {
                // Three runs with full, half and no push; their velocities are compared after the
                // loop.
                foreach (float knockback in new[] { 1f, 0.5f, 0f })
                {
                    setting.Value = knockback;
                    Host.NewRun();
                    CharacterBody monster = Target(new Vector3(0f, 0f, 4f));
                    using var log = new DamageLog();
                    Host.Press(KeyCode.Mouse1);
                    Host.Step(0.1f);
                    Assert.Equal(6, log.Direct(monster).Count);
                    // The alt fire also lands six pellets but spends four rounds, 10 down to 6.
                    Assert.Equal(6, ShivWeaponClip.Of(Host.Shiv).Ammo);
                    Vector3 v = Host.Shiv.characterMotor.velocity;
                    // Only z is kept: the target is straight ahead on +z, so a push away from the
                    // aim shows as a negative z velocity.
                    speeds.Add(v.z);
                    // Any nonzero setting puts Shiv into a forced slide; a zero setting leaves
                    // Shiv not sliding.
                    Assert.Equal(knockback > 0f, Host.Shiv.GetComponent<ShivDeadlockMovement>().Sliding);
                }
            }
            finally { setting.Value = 1f; }
            // Pushed straight back from the aim (on the ground as a forced slide), in proportion to the setting.
            Assert.True(speeds[0] < -20f);
            // Half the setting must give about half the speed: a ratio of 0.5 within 0.05.
            Assert.InRange(speeds[1] / speeds[0], 0.45f, 0.55f);
            Assert.Equal(0f, speeds[2], 3);
        }

        [Fact]
        public void Job07_EmptyClipOrRReloadsTheClipIn2Point8SecondsWithStartMidAndEndSounds()
        {
            Host.NewRun();
            ShivWeaponClip clip = ShivWeaponClip.Of(Host.Shiv);
            // Ten shots empty the clip; the reload then starts by itself.
            Host.Key(KeyCode.Mouse0, true);
            // The 200 steps of 0.05 s (10 s) are only a bound; the loop stops as soon as the clip
            // is empty.
            for (int i = 0; i < 200 && clip.Ammo > 0; i++) Host.Step(0.05f);
            Host.Key(KeyCode.Mouse0, false);
            // Up to 100 steps of 0.02 s (2 s) for the automatic reload to begin.
            for (int i = 0; i < 100 && !clip.Reloading; i++) Host.Step(0.02f);
            Assert.True(clip.Reloading);
            Assert.True(PostedAny("Play_Shiv_Reload_Start", 3));
            // The reload lasts 2.8 s: at 2.7 s the clip is still at 0 and the mid sound has
            // played, and 0.15 s later (2.85 s) it holds 10 with the end sound posted.
            Host.Step(2.7f);
            Assert.Equal(0, clip.Ammo);
            Assert.True(PostedAny("Play_Shiv_Reload_Mid", 3));
            Host.Step(0.15f);
            Assert.Equal(10, clip.Ammo);
            Assert.True(PostedAny("Play_Shiv_Reload_End", 3));
            // R reloads a clip that is not empty.
            Tap(KeyCode.Mouse0);
            Host.Step(0.7f);
            // One shot leaves 9 rounds, so R is pressed on a clip that is only partly spent.
            Assert.Equal(9, clip.Ammo);
            Tap(KeyCode.R);
            Assert.True(clip.Reloading);
            // The manual reload takes the same 2.8 s and refills to 10.
            Host.Step(2.8f);
            Assert.Equal(10, clip.Ammo);
        }

        [Fact]
        public void Job08_KnifeHitsForKnifeScalingAndBleedsAndAtFullRageAddsCurrentHealthAndSlow()
        {
            Host.NewRun();
            CharacterBody first = Target(new Vector3(0f, 0f, 8f));
            using var log = new DamageLog();
            // The throw time is kept so that the stock recharge can later be timed from this first
            // throw.
            float thrown = Time.fixedTime;
            Host.Press(KeyCode.Alpha1);
            Host.Step(0.5f);
            var hits = log.Direct(first);
            Assert.Single(hits);
            // The expected damage comes from Shiv's damage times the Knife coefficient, not from a
            // fixed number.
            Assert.Equal(Host.Shiv.damage * ShivSkillScaling.Knife(Host.Shiv), hits[0].damageInfo.damage, 3);
            Assert.True(first.HasBuff(StubGame.bleeding));
            // Of two starting stocks, the throw spends one.
            Assert.Equal(1, Host.Shiv.skillLocator.secondary.stock);

            Host.Shiv.GetComponent<ShivRageController>().FillRage();
            CharacterBody second = Target(new Vector3(3f, 0f, 8f));
            // Health is read before the throw because the first hit at full Rage deals 3.5% of
            // current combined health; for example, 200 health gives a 7-damage hit.
            float health = second.healthComponent.combinedHealth;
            Host.Press(KeyCode.Alpha1);
            Host.Step(0.5f);
            hits = log.Direct(second);
            // At full Rage the knife lands two direct hits on the new target, and the target is
            // slowed.
            Assert.Equal(2, hits.Count);
            Assert.Equal(health * 0.035f, hits[0].damageInfo.damage, 3);
            Assert.True(second.HasBuff(ShivBuffs.serratedKnifeSlowBuff));
            // Two stocks, one back every 2 s.
            Assert.Equal(0, Host.Shiv.skillLocator.secondary.stock);
            // Recharge counts from the first throw, so stepping to 1.9 s after it still shows no
            // stock, and 0.2 s more (2.1 s) shows one.
            Host.Step(thrown + 1.9f - Time.fixedTime);
            Assert.Equal(0, Host.Shiv.skillLocator.secondary.stock);
            Host.Step(0.2f);
            Assert.Equal(1, Host.Shiv.skillLocator.secondary.stock);
        }

        [Fact]
        public void Job09_SliceAndDiceDashesThroughEnemiesBlastsThemRefundsCooldownAndEchoesAtFullRage()
        {
            Host.NewRun();
            Host.Shiv.baseCrit = 0f;   // a crit would kill a target before its echo
            // Marking the stats dirty makes the body recompute them, so the zero crit chance takes
            // effect.
            Host.Shiv.statsDirty = true;
            CharacterBody a = Host.Monster(new Vector3(0f, 0f, 5f), "CommandoBody");
            CharacterBody b = Host.Monster(new Vector3(2f, 0f, 8f), "CommandoBody");
            // The aim point is 30 m ahead at eye height, so the dash runs level along +z past both
            // monsters.
            Host.AimAt(new Vector3(0f, Host.Shiv.inputBank.aimOrigin.y, 30f));
            Host.Shiv.GetComponent<ShivRageController>().FillRage();
            Host.Step(0.05f);
            // Per-hit damage is taken before the cast, so the check uses the values that applied
            // at cast time.
            float coefficient = Host.Shiv.damage * ShivSkillScaling.Slice(Host.Shiv);
            using var log = new DamageLog();
            float start = Time.fixedTime;
            Host.Press(KeyCode.Alpha2);
            Host.Step(0.7f);
            // The dash ends about 20 m out, past the monsters at z 5 and z 8.
            Assert.InRange(Host.Shiv.transform.position.z, 19f, 21f);
            GenericSkill utility = Host.Shiv.skillLocator.utility;
            // Remaining cooldown plus the time since the press must total about 3 s, the cooldown
            // counted from the cast.
            Assert.InRange(utility.cooldownRemaining + (Time.fixedTime - start), 2.95f, 3.05f);
            Host.Step(0.5f);
            foreach (CharacterBody m in new[] { a, b })
            {
                var hits = log.Direct(m);
                // Each monster takes two equal hits, the second landing 0.8 to 0.95 s after the
                // press.
                Assert.Equal(2, hits.Count);
                Assert.All(hits, h => Assert.Equal(coefficient, h.damageInfo.damage, 3));
                Assert.InRange(log.TimeOf(hits[1]) - start, 0.8f, 0.95f);
            }
        }

        [Fact]
        public void Job10_KillingBlowHitsInThePathForTenTimesDamageAndExecutesForRageAndARecast()
        {
            Host.NewRun();
            CharacterBody healthy = Host.Monster(new Vector3(0f, 0f, 4f));
            CharacterBody wounded = Host.Monster(new Vector3(0f, 0f, 9f), "CommandoBody");
            // A hit of 80% of full health leaves the Commando at 20%, while the Lemurian at 4 m
            // stays healthy and lies in the path.
            wounded.healthComponent.TakeDamage(new DamageInfo { damage = wounded.healthComponent.fullCombinedHealth * 0.8f, position = wounded.corePosition });
            Host.AimAt(wounded.corePosition);
            Host.Step(0.05f);
            float damage = Host.Shiv.damage;
            using var log = new DamageLog();
            Host.Press(KeyCode.Alpha4);
            Host.Step(1f);
            var hit = Assert.Single(log.Direct(healthy));
            // The healthy monster in the path takes ten times Shiv's damage, tagged as coming from
            // the special skill.
            Assert.Equal(damage * 10f, hit.damageInfo.damage, 3);
            Assert.Equal(DamageSource.Special, hit.damageInfo.damageType.damageSource);
            var execute = Assert.Single(log.Direct(wounded));
            // The execute shows up as a single hit with the DeathMark damage color, and it kills.
            Assert.Equal(DamageColorIndex.DeathMark, execute.damageInfo.damageColorIndex);
            Assert.False(wounded.healthComponent.alive);
            // The execute leaves Shiv enraged and opens a recast of about 15 s, with the special's
            // stock back at 1.
            Assert.True(Host.Shiv.GetComponent<ShivRageController>().IsEnraged);
            var recast = Host.Shiv.GetComponent<ShivKillingBlowRecastController>();
            Assert.True(recast.RecastActive);
            Assert.InRange(recast.RecastRemaining, 14.5f, 16f);
            Assert.Equal(1, Host.Shiv.skillLocator.special.stock);
        }

        [Fact]
        public void Job12_BloodlettingClearsThirtyPercentOfDeferredDamageWithCastAndPurgeEffects()
        {
            Host.NewRun();
            // An 80-damage hit on Shiv must leave more than 10 damage pending as deferred.
            Host.Shiv.healthComponent.TakeDamage(new DamageInfo { damage = 80f, position = Host.Shiv.corePosition });
            Host.Step(0.05f);
            var controller = Host.Shiv.GetComponent<ShivBloodlettingController>();
            float before = controller.CurrentDeferredDamage;
            Assert.True(before > 10f);
            // The key is held for one 0.03 s step, long enough to cast Bloodletting once.
            Host.Key(KeyCode.Alpha3, true);
            Host.Step(0.03f);
            // 30% cleared (less at most one 0.1 s drain tick).
            Assert.InRange(controller.CurrentDeferredDamage / before, 0.66f, 0.705f);
            // Both the cast and the purge effect prefabs must have spawned, matched by prefab
            // name.
            Assert.True(Host.Spawned(ShivBloodlettingAssets.castPrefab.name));
            Assert.True(Host.Spawned(ShivBloodlettingAssets.purgePrefab.name));
        }

        [Fact]
        public void Job13_MeleeTapSwingsLightAndHoldLungesHeavyAndRelaysImpacts()
        {
            Host.NewRun();
            CharacterBody monster = Target(new Vector3(0f, 0f, 4f), "CommandoBody");
            using var log = new DamageLog();
            // A plain press is a tap, giving the light swing at 3x damage.
            Host.Press(KeyCode.Q);
            Host.Step(0.8f);
            var light = Assert.Single(log.Direct(monster));
            Assert.Equal(Host.Shiv.damage * 3f, light.damageInfo.damage, 3);
            // The impact is also relayed as a MeleeImpactMessage, which the networking stub
            // records together with whether it was delivered.
            Assert.Contains(R2API.Networking.NetworkingAPI.StubSent, m => m.type.Name == "MeleeImpactMessage" && m.delivered);
            // The position is saved to show that the heavy lunges Shiv more than 1 m forward.
            float z = Host.Shiv.transform.position.z;
            // Holding Q for 1 s gives the heavy, which is the second hit, at 7x damage.
            Host.Press(KeyCode.Q, 1f);
            Host.Step(0.6f);
            var hits = log.Direct(monster);
            Assert.Equal(2, hits.Count);
            Assert.Equal(Host.Shiv.damage * 7f, hits[1].damageInfo.damage, 3);
            Assert.True(Host.Shiv.transform.position.z > z + 1f);
        }

        [Fact]
        public void Job16_DeadlockKeysFireTheirMappedSkillsOnKeyboardOnlyAndAHeldKeyFiresAMustPressSkillOnce()
        {
            Host.NewRun();
            SkillLocator skills = Host.Shiv.skillLocator;
            var extra = Host.Shiv.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
            EquipmentSlot equipment = Host.Shiv.equipmentSlot;
            // Equipment index 0 with 2 charges, so using it shows as one charge spent.
            equipment.equipmentIndex = (EquipmentIndex)0;
            equipment.stock = 2;
            // Mouse1 is the alt fire and Q the melee; the game's own M2, Shift, R and Q binds fire nothing of theirs.
            Tap(KeyCode.Mouse1);
            // Mouse1 leaves the extra first slot with no stock, which shows that it fired that
            // slot.
            Assert.Equal(0, extra.extraFirst.stock);
            Host.Step(0.5f);
            Tap(KeyCode.R);
            Tap(KeyCode.LeftShift);
            Host.Step(0.5f);
            // R and Shift leave the secondary, utility and special at their full stocks.
            Assert.Equal(2, skills.secondary.stock);
            Assert.Equal(1, skills.utility.stock);
            Assert.Equal(1, skills.special.stock);
            Tap(KeyCode.Q);
            // Q puts the Weapon state machine into the light melee and leaves the equipment
            // charges alone.
            Assert.IsType<ShivMeleeLight>(EntityStateMachine.FindByCustomName(Host.Shiv.gameObject, "Weapon").state);
            Assert.Equal(2, equipment.stock);
            Host.Step(0.6f);
            Tap(KeyCode.Z);
            // Z uses the equipment, spending one of its two charges.
            Assert.Equal(1, equipment.stock);
            // 1-4: Serrated Knives, Slice and Dice, Bloodletting, Killing Blow.
            Tap(KeyCode.Alpha1);
            // Each number key spends one stock of its skill; the waits between them let the
            // previous skill finish.
            Assert.Equal(1, skills.secondary.stock);
            Host.Step(0.5f);
            Tap(KeyCode.Alpha2);
            Assert.Equal(0, skills.utility.stock);
            Host.Step(0.8f);
            Tap(KeyCode.Alpha3);
            // Alpha3 spends the stock of the extra second slot.
            Assert.Equal(0, extra.extraSecond.stock);
            Host.Step(0.3f);
            Tap(KeyCode.Alpha4);
            Assert.Equal(0, skills.special.stock);
            Host.Step(1.5f);

            // Held for 3 s, the must-press melee swings once (one heavy).
            uint[] heavy = Enumerable.Range(1, 5).Select(i => Host.EventId("Play_Shiv_Melee_SwingCharged_0" + i)).ToArray();
            AkSoundEngine.StubPosted.Clear();
            Host.Press(KeyCode.Q, 3f);
            // Exactly one heavy sound over the 3 s hold means the held key did not trigger the
            // swing again.
            Assert.Equal(1, AkSoundEngine.StubPosted.Count(p => heavy.Contains(p.eventId)));

            // On a gamepad the game's own binds stay: Mouse1 is the secondary, Alpha1 is not.
            Host.NewRun();
            skills = Host.Shiv.skillLocator;
            // The input source is a shared stub setting, put back to Keyboard in finally.
            StubGame.localUser.eventSystem.currentInputSource = RoR2.UI.MPEventSystem.InputSource.Gamepad;
            try
            {
                Tap(KeyCode.Alpha1);
                // On a gamepad Alpha1 spends nothing, so both secondary stocks remain; Mouse1 then
                // spends one.
                Assert.Equal(2, skills.secondary.stock);
                Host.Step(0.5f);
                Tap(KeyCode.Mouse1);
                Assert.Equal(1, skills.secondary.stock);
            }
            finally { StubGame.localUser.eventSystem.currentInputSource = RoR2.UI.MPEventSystem.InputSource.Keyboard; }
        }

        // The end of the Killing Blow aim arc, if it is drawn.
        static Vector3? ArcEnd()
        {
            // Only an enabled renderer named Arc under the aim arc object counts, so an arc that
            // is hidden or gone gives null.
            MeshRenderer arc = Host.Live<MeshRenderer>()
                .FirstOrDefault(r => r.enabled && r.name == "Arc" && r.transform.parent != null && r.transform.parent.name == "Shiv Killing Blow aim arc");
            if (arc == null) return null;
            Vector3[] v = arc.GetComponent<MeshFilter>().sharedMesh.vertices;
            // The end point is the midpoint of the mesh's last two vertices, moved to world space
            // by the arc's transform.
            return arc.transform.TransformPoint((v[v.Length - 1] + v[v.Length - 2]) * 0.5f);
        }

        [Fact]
        public void Job17_HoldingKillingBlowDrawsTheArcToTheLockTargetWithinTheConeAndReleaseLeaps()
        {
            Host.NewRun();
            CharacterBody monster = Host.Monster(new Vector3(0f, 0f, 10f));
            Vector3 origin = Host.Shiv.inputBank.aimOrigin;
            // The monster is straight ahead at 10 m and the aim is 12 degrees to the right of it,
            // so a lock needs a cone wider than 12 degrees.
            Vector3 aim = Quaternion.Euler(0f, 12f, 0f) * Vector3.forward;
            Host.AimAt(origin + aim * 10f);
            Host.Key(KeyCode.Alpha4, true);
            // Holding the key only aims: the stock stays at 1 while the arc ends on the monster's
            // core, so the default 20-degree cone locks.
            Host.Step(0.3f);
            Assert.Equal(1, Host.Shiv.skillLocator.special.stock);
            Assert.True(Vector3.Distance(monster.corePosition, ArcEnd().Value) < 0.05f);
            // A cone narrower than the 12 degrees off: no lock, the path runs 14 m straight ahead.
            var cone = ShivKillingBlowAim.lockConeDegrees;
            try
            {
                cone.Value = 8f;
                Host.Step(0.05f);
                Assert.True(Vector3.Distance(Host.Shiv.corePosition + aim * 14f, ArcEnd().Value) < 0.05f);
            }
            finally { cone.Value = 20f; }
            // Releasing the key spends the stock, puts the Body state machine into KillingBlow and
            // removes the arc.
            Host.Key(KeyCode.Alpha4, false);
            Host.Step(0.05f);
            Assert.Equal(0, Host.Shiv.skillLocator.special.stock);
            Assert.IsType<KillingBlow>(EntityStateMachine.FindByCustomName(Host.Shiv.gameObject, "Body").state);
            Assert.Null(ArcEnd());
        }
    }
}

/*
 * Exercises Shiv's body in the game host: each test calls Host.NewRun for a fresh run, places
 * monsters, steps simulated time and holds keys, then checks the components, buffs, HUD, camera,
 * sounds and effects that result. Hit, Dummy and ManifestEvent are helpers the tests share. The
 * plug-in is booted once per process and tests run one at a time, so a test sees only its own
 * run's bodies plus whatever earlier runs left behind. Private fields are read by reflection where
 * a test needs state that has no public accessor.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Audio;
using RoR2.CharacterAI;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ShivMod.Tests.Jobs
{
    // Shiv's body: Bloodletting, Rage, Deadlock movement, execute marks, camera, ragdoll, AI master.
    public class BodyTests
    {
        /// <summary>
        /// Attacker and inflictor are both the attacker's object, and procCoefficient is 1, so the
        /// damage counts as a full hit by that body.
        /// </summary>
        internal static void Hit(CharacterBody victim, CharacterBody attacker, float damage)
        {
            victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker.gameObject, inflictor = attacker.gameObject, position = victim.corePosition, procCoefficient = 1f });
            // One short step lets frame-driven reactions such as Bloodletting, Rage and the sync
            // buffs run before the caller asserts.
            Host.Step(0.02f);
        }

        // A standing monster that lives through the test's hits.
        internal static CharacterBody Dummy(Vector3 position)
        {
            CharacterBody monster = Host.Monster(position);
            // The raised base only reaches maxHealth once RecalculateStats runs on the next line.
            monster.baseMaxHealth = 100000f;
            monster.RecalculateStats();
            return monster;
        }

        // The event id that a sound module's embedded manifest gives its only clip.
        internal static uint ManifestEvent(string manifest)
        {
            var assembly = typeof(ShivPlugin).Assembly;
            // Single throws unless exactly one embedded resource name ends with the given manifest
            // name.
            using var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith(manifest))));
            // Takes the first "eventId" number in the JSON text; with no match the group is empty
            // and uint.Parse throws.
            return uint.Parse(System.Text.RegularExpressions.Regex.Match(reader.ReadToEnd(), "\"eventId\"\\s*:\\s*(\\d+)").Groups[1].Value);
        }

        [Fact]
        public void Job11_BloodlettingDefersAQuarterOfEachHitDrainsItOverSixSecondsAndShowsItOnTheHud()
        {
            CharacterBody shiv = Host.NewRun();
            // With regen at zero, health changes only through hits and the Bloodletting drain, so
            // the exact values below hold.
            shiv.baseRegen = 0f;
            shiv.RecalculateStats();
            HealthComponent hc = shiv.healthComponent;
            var bloodletting = shiv.GetComponent<ShivBloodlettingController>();
            CharacterBody lemurian = Host.Monster(new Vector3(0f, 0f, 6f));

            // A 40 hit splits into 30 taken now (110 → 80) and 10 deferred, which is the quarter.
            Hit(shiv, lemurian, 40f);
            Assert.Equal(80f, hc.health, 2);
            Assert.Equal(10f, bloodletting.CurrentDeferredDamage, 2);
            // The buff stack count carries the pool as per-mille of full health, rounded up.
            Assert.Equal(91, shiv.GetBuffCount(ShivBuffs.deferredDamageSyncBuff));   // ceil(10 / 110 x 1000)
            Image[] bar = StubGame.localHud.mainContainer.GetComponentsInChildren<Image>(true)
                .Where(i => i.transform.parent.name == "Bar" && (i.name == "Deferred damage" || i.name == "Health")).ToArray();
            Assert.True(bar[0].fillAmount > bar[1].fillAmount + 0.05f);   // the deferred slice shows beyond the cream

            // The pool drains evenly: after 3 of the 6 seconds, 5 of the 10 is left.
            Host.Step(3f);
            Assert.Equal(5f, bloodletting.CurrentDeferredDamage, 0);
            // By 6.2 seconds the rest has drained, so health is 80 − 10 = 70.
            Host.Step(3.2f);
            Assert.Equal(0f, bloodletting.CurrentDeferredDamage, 2);
            Assert.Equal(70f, hc.health, 1);
            Assert.Equal(0, shiv.GetBuffCount(ShivBuffs.deferredDamageSyncBuff));

            // Full Rage raises the share to 40%.
            shiv.GetComponent<ShivRageController>().FillRage();
            // At 40%, a 20 hit defers 8 and takes 12 now (70 → 58).
            Hit(shiv, lemurian, 20f);
            Assert.Equal(8f, bloodletting.CurrentDeferredDamage, 2);
            Assert.Equal(58f, hc.health, 1);

            // Lethal guard: below 90% health a lethal hit only takes the immediate share of the pool.
            Hit(shiv, lemurian, 1000f);
            Assert.True(hc.alive);
            // The 1000 hit counts as if it equalled the current 58 health: 60% (34.8) comes off
            // now, leaving 23.2, and 40% (23.2) joins the pool, 8 → 31.2.
            Assert.Equal(0.4f * 58f, hc.health, 1);
            Assert.Equal(8f + 0.4f * 58f, bloodletting.CurrentDeferredDamage, 1);
        }

        [Fact]
        public void Job14_RageFillsFromDamageDealtEmpowersAtFullAndDecaysTwelveSecondsAfterTheLastHit()
        {
            CharacterBody shiv = Host.NewRun();
            var rage = shiv.GetComponent<ShivRageController>();
            CharacterBody dummy = Dummy(new Vector3(0f, 0f, 6f));
            // Event ids are the FNV-1 hashes that Host.EventId computes from the lower-cased
            // names.
            uint start = Host.EventId("Play_Shiv_Rage_Full_Start"), end = Host.EventId("Play_Shiv_Rage_Full_End");

            // Damage stat 12, so 24 is 2× and gives 10 of the 100 points.
            Hit(dummy, shiv, 24f);   // 2 x damage stat: 10 Rage
            Assert.Equal(0.1f, rage.RageFraction, 3);
            // The buff stack count mirrors the Rage points, 0 to 100.
            Assert.Equal(10, shiv.GetBuffCount(ShivBuffs.rageSyncBuff));
            // 48 is 4× the damage stat, which would give 20 anyway, so 10 + 5 × 20 reaches 100.
            for (int i = 0; i < 5; i++) Hit(dummy, shiv, 48f);   // capped at 20 a hit
            Assert.True(rage.IsEnraged);
            Assert.Equal(100, shiv.GetBuffCount(ShivBuffs.rageSyncBuff));
            Assert.True(shiv.HasBuff(ShivBuffs.fullRageVisualBuff));
            // Full Rage multiplies the base damage of 12 by 1.08.
            Assert.Equal(12f * 1.08f, shiv.damage, 3);
            Assert.True(Host.Posted(start));
            Assert.NotNull(shiv.modelLocator.modelTransform.Find("Shiv full Rage relic"));

            // 11.7 s after the last hit Rage still holds, and by 12.2 s it is gone.
            Host.Step(11.7f);
            Assert.True(rage.IsEnraged);
            Host.Step(0.5f);
            Assert.False(rage.IsEnraged);
            Assert.True(Host.Posted(end));
            Assert.Equal(12f, shiv.damage, 3);
            Assert.False(shiv.HasBuff(ShivBuffs.fullRageVisualBuff));
            // Five more seconds empty the meter and remove the relic from the model.
            Host.Step(5f);
            Assert.Null(shiv.modelLocator.modelTransform.Find("Shiv full Rage relic"));
            Assert.Equal(0f, rage.RageFraction);
            Assert.Equal(0, shiv.GetBuffCount(ShivBuffs.rageSyncBuff));

            // A Killing Blow execute fills it at once.
            CharacterBody weak = Host.Monster(new Vector3(2f, 0f, 8f));
            // 15 health is far below a quarter, so this monster is an execute target.
            weak.healthComponent.health = 15f;
            Host.AimAt(weak.corePosition);
            // Alpha4 is held for 0.3 s, then 1.5 s lets the strike land.
            Host.Press(KeyCode.Alpha4, 0.3f);
            Host.Step(1.5f);
            Assert.False(weak.healthComponent.alive);
            Assert.True(rage.IsEnraged);
        }

        [Fact]
        public void Job15_DeadlockMovementDashesOnStaminaSlidesDashJumpsAirJumpsMantlesCrouchesAndSprints()
        {
            CharacterBody shiv = Host.NewRun();
            var move = shiv.GetComponent<ShivDeadlockMovement>();
            CharacterMotor motor = shiv.characterMotor;
            // Aiming along +z sends dashes and jumps along z, which the velocity checks read.
            Host.AimAt(shiv.transform.position + new Vector3(0f, 0f, 10f));

            // Three dashes, then none until a charge is back (1 per 6 s).
            for (int i = 0; i < 3; i++)
            {
                Host.Press(KeyCode.LeftShift);
                Assert.True(move.IsDashing);
                Assert.True(motor.velocity.z > 15f);
                Host.Step(0.75f);
            }
            // Three dashes leave under one charge, so a fourth press starts nothing.
            Assert.True(move.Stamina < 1f);
            Host.Press(KeyCode.LeftShift);
            Assert.False(move.IsDashing);
            float before = move.Stamina;
            // One charge comes back every 6 s.
            Host.Step(6f);
            Assert.Equal(before + 1f, move.Stamina, 1);

            // Crouch: the slide key held standing still, then walking crouched without sprint; auto-sprint: moving.
            Host.Key(KeyCode.LeftControl, true);
            Host.Step(0.1f);
            Assert.True(move.Crouching);
            Host.Key(KeyCode.W, true);
            Host.Step(0.3f);
            Assert.False(shiv.isSprinting);
            Host.Key(KeyCode.LeftControl, false);
            Host.Step(0.3f);
            Assert.True(shiv.isSprinting);
            Host.Key(KeyCode.W, false);
            // 18 s covers three charges at 6 s each.
            Host.Step(18f);   // stamina full again

            // Slide out of a dash.
            Host.Press(KeyCode.LeftShift);
            Host.Key(KeyCode.LeftControl, true);
            Host.Step(0.1f);
            Assert.True(move.Sliding);
            Host.Key(KeyCode.LeftControl, false);
            Host.Step(12f);

            // Dash-jump: a jump early in a grounded dash costs a charge and launches far and high.
            Host.Press(KeyCode.LeftShift);
            float stamina = move.Stamina;
            Host.Press(KeyCode.Space);
            Assert.Equal(stamina - 1f, move.Stamina, 1);
            Assert.True(motor.velocity.y > 11.6f && motor.velocity.z > 20f);
            Assert.True(Host.Spawned("FeatherEffect"));
            Assert.True(Host.Posted(ManifestEvent("ShivDashJumpSfxManifest.json")));
            Host.Step(12f);

            // Air jump: a second press in the air costs a charge.
            Host.Press(KeyCode.Space);
            Host.Step(0.2f);
            stamina = move.Stamina;
            Host.Press(KeyCode.Space);
            Assert.Equal(stamina - 1f, move.Stamina, 1);
            Assert.True(motor.velocity.y > 10f);
            Host.Step(3f);

            // Mantle: a jump at a 4 m wall (higher than a jump reaches) climbs onto it.
            Vector3 foot = shiv.footPosition;
            // The wall is on the world layer, so movement collides with it and mantling can treat
            // it as terrain.
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            // Centre 2 m up with a 4 m height puts the top face at y 4; with a 10 m depth, the
            // near face is 1 m in front of Shiv.
            wall.transform.position = new Vector3(foot.x, 2f, foot.z + 6f);
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 10f);
            Host.Key(KeyCode.W, true);
            Host.Step(0.6f);
            Host.Press(KeyCode.Space);
            Host.Step(0.8f);
            Host.Key(KeyCode.W, false);
            Host.Step(0.2f);
            // The wall is removed before the asserts, so it cannot affect later steps of the run.
            Object.Destroy(wall);
            // The wall is gone by this point, so a foot height of 4 shows that Shiv climbed to the
            // top face.
            Assert.Equal(4f, shiv.footPosition.y, 1);
            Assert.True(motor.isGrounded);
        }
    

        [Fact]
        public void Job18_ExecuteMarksShowOnEnemiesInRangeAtOrBelowAQuarterWhileSpecialHasStock()
        {
            CharacterBody shiv = Host.NewRun();
            // The weak monster sits exactly on the quarter boundary. The healthy one is at full
            // health, and the far one is low on health but 40 m away, so only the weak one should
            // be marked.
            CharacterBody weak = Host.Monster(new Vector3(0f, 0f, 8f));
            CharacterBody healthy = Host.Monster(new Vector3(4f, 0f, 8f));
            CharacterBody far = Host.Monster(new Vector3(0f, 0f, 40f));
            weak.healthComponent.health = 0.25f * weak.healthComponent.fullHealth;
            far.healthComponent.health = 1f;
            Host.Step(0.1f);

            // The overlay is attached to the marked body's model object, and nothing else is
            // marked.
            var overlay = Assert.Single(weak.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays);
            Assert.Same(weak.modelLocator.modelTransform.gameObject, overlay.gameObject);
            Assert.Equal("matShivExecuteMark", overlay.originalMaterial.name);
            Assert.Single(Host.Live<ShivKbKillableMark>());
            Assert.Single(Host.Live<ShivKbKillableBurst>());
            // The "ASSASSINATE!" label is drawn over each marked body.
            var indicator = shiv.GetComponent<ShivExecuteIndicator>();
            // marks is a private dictionary keyed by the marked bodies.
            var marks = (IDictionary)typeof(ShivExecuteIndicator).GetField("marks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(indicator);
            Assert.Equal(new object[] { weak }, marks.Keys.Cast<object>().ToArray());
            Assert.Contains(GUI.StubDrawn, d => d.text == "ASSASSINATE!");
            // Reads the heartbeat's private static event id by reflection.
            uint heartbeat = (uint)typeof(ShivKillingBlowHeartbeat).GetField("eventId", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The heartbeat is posted on Shiv's own object, not on the target.
            Assert.Contains(AkSoundEngine.StubPosted, p => p.eventId == heartbeat && p.gameObject == shiv.gameObject);

            // No special stock: marks, overlay and heartbeat go.
            shiv.skillLocator.special.stock = 0;
            Host.Step(0.05f);
            Assert.Empty(weak.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays);
            Assert.Empty(marks);
            Assert.Contains(AkSoundEngine.StubStopped, p => p.eventId == heartbeat);
            // The mark components stay live for one more step before they are gone.
            Host.Step(0.05f);
            Assert.Empty(Host.Live<ShivKbKillableMark>());
        }

        [Fact]
        public void Job29_CameraOverridesForSpawnCrouchSlideAndDashTakeTheirPriorities()
        {
            CharacterBody shiv = Host.NewRun();
            var camera = shiv.GetComponent<CameraTargetParams>();
            // Right after the run starts, only the spawn override exists, at priority 1.
            var spawn = Assert.Single(camera.cameraParamsOverrides);
            Assert.Equal(1f, spawn.priority);
            Assert.Equal(new Vector3(1.25f, 1.2f, -9.5f), spawn.cameraParamsData.idealLocalCameraPos.value);
            Assert.Equal(72f, StubGame.localUser.cameraRigController.sceneCam.fieldOfView, 2);

            Host.Key(KeyCode.LeftControl, true);
            Host.Step(0.1f);
            var crouch = camera.cameraParamsOverrides.Single(o => o.priority == 2f);
            // Crouching lowers the camera by 0.55 m from the spawn height of 1.2.
            Assert.Equal(1.2f - 0.55f, crouch.cameraParamsData.idealLocalCameraPos.value.y, 3);
            Host.Key(KeyCode.LeftControl, false);
            Host.Step(0.5f);
            // Half a second after the key is released, the crouch override has left the list.
            Assert.DoesNotContain(camera.cameraParamsOverrides, o => o.priority == 2f);

            Host.AimAt(shiv.transform.position + new Vector3(0f, 0f, 10f));
            Host.Press(KeyCode.LeftShift);
            var dash = camera.cameraParamsOverrides.Single(o => o.priority == 4f);
            Assert.Equal(80f, dash.cameraParamsData.fov.value);
            Host.Key(KeyCode.LeftControl, true);
            Host.Step(0.1f);
            var slide = camera.cameraParamsOverrides.Single(o => o.priority == 3f);
            Assert.Equal(78f, slide.cameraParamsData.fov.value);
            Assert.Equal(1.2f - 0.7f, slide.cameraParamsData.idealLocalCameraPos.value.y, 3);
            // The dash override is flagged as removing but is still listed, as the next assert
            // shows.
            Assert.True(dash.removing);   // the slide ended the dash
            Assert.Equal(new[] { 1f, 3f, 4f }, camera.cameraParamsOverrides.Select(o => o.priority).ToArray());
            Host.Key(KeyCode.LeftControl, false);
            Host.Step(1f);
            // After one second, only the spawn override remains.
            Assert.Equal(new[] { 1f }, camera.cameraParamsOverrides.Select(o => o.priority).ToArray());
        }

        [Fact]
        public void Job32_RagdollBonesGetCollidersAndJointsAndGoLimpWhenShivDies()
        {
            CharacterBody shiv = Host.NewRun();
            var ragdoll = shiv.modelLocator.modelTransform.GetComponent<RagdollController>();
            // Twelve bones, all kinematic with their colliders off while Shiv is alive.
            Assert.Equal(12, ragdoll.bones.Length);
            Assert.All(ragdoll.bones, b => Assert.True(b.GetComponent<Rigidbody>().isKinematic && !b.GetComponent<CapsuleCollider>().enabled));
            // Eleven bones carry joints, and each joint connects to another bone in the same set.
            Assert.Equal(11, ragdoll.bones.Count(b => b.GetComponent<CharacterJoint>() != null));
            Assert.All(ragdoll.bones.Where(b => b.GetComponent<CharacterJoint>() != null),
                b => Assert.Contains(b.GetComponent<CharacterJoint>().connectedBody.transform, ragdoll.bones));

            // Shiv is at full health, above the 90% line under which Job11's lethal guard holds,
            // so this hit kills.
            Hit(shiv, Host.Monster(new Vector3(0f, 0f, 6f)), 5000f);
            Assert.True(ragdoll.isRagdolled);
            Assert.All(ragdoll.bones, b => Assert.True(!b.GetComponent<Rigidbody>().isKinematic && b.GetComponent<CapsuleCollider>().enabled));
        }

        [Fact]
        public void Job36_AiMasterDrivesShivAsAMonsterWithItsSkillDrivers()
        {
            CharacterBody shiv = Host.NewRun();
            // The same body spawned as a monster gets the AI master.
            CharacterBody monster = StubGame.SpawnMonster("DeadlockShivBody", new Vector3(0f, 0f, 30f), false);
            Assert.Equal("DeadlockShivMonsterMaster", monster.master.name);
            var ai = monster.master.GetComponent<BaseAI>();
            // The drivers are in this order, and the checks match them by customName.
            Assert.Equal(new[] { "Killing Blow", "Slice and Dice", "Serrated Knives", "Busted Flush", "Chase" }, ai.skillDrivers.Select(d => d.customName).ToArray());

            Host.Step(1f);
            // At 30 m only the knives' driver applies: it throws them at Shiv.
            Assert.Equal("Serrated Knives", ai.skillDrivers.First(d => d.timesSelected > 0).customName);
            // Secondary stock below its maximum of 2 means at least one knife was thrown.
            Assert.True(monster.skillLocator.secondary.stock < 2);
            Assert.True(shiv.healthComponent.health < shiv.healthComponent.fullHealth);
        }
    }
}

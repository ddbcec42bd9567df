/*
 * Checks the rules under Shiv's body behavior, partly as pure math and partly on a live run. The
 * ShivMovementMath functions take fixed inputs, and their exact outputs are compared. The live
 * tests start a run, set health or deal hits directly, then step the game and look at deaths,
 * deferred damage, buffs, posted sounds and bone positions.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Tests.Jobs;
using UnityEngine;
using Xunit;
using Move = ShivMod.Survivors.Shiv.Components.ShivMovementMath;

namespace ShivMod.Tests.Rules
{
    // The rules under Shiv's body jobs: movement math, the Bloodletting lethal path, Rage sync, the heartbeat loop, the relic pin.
    public class BodyRulesTests
    {
        [Fact]
        public void GroundRecoilPushesAwayFromTheAimAlongTheGroundMostWhenAimingDown()
        {
            // The push lies on the ground opposite the aim, as a unit direction: (0, 0, 2) gives
            // (0, -1) at magnitude 1. Aiming 0.6 down raises the magnitude to 1.76 and aiming 0.6
            // up lowers it to 0.8; straight down or a zero vector has no ground direction and
            // returns false.
            Assert.True(Move.GroundRecoil(0f, 0f, 2f, out float x, out float z, out float magnitude));
            Assert.Equal((0f, -1f, 1f), (x, z, magnitude));
            Assert.True(Move.GroundRecoil(0.8f, -0.6f, 0f, out x, out z, out magnitude));
            Assert.Equal((-1f, 0f, 1.76f), (x, z, (float)System.Math.Round(magnitude, 3)));
            Assert.True(Move.GroundRecoil(0f, 0.6f, 0.8f, out _, out _, out magnitude));
            Assert.Equal(0.8f, magnitude, 3);
            Assert.False(Move.GroundRecoil(0f, -1f, 0f, out _, out _, out magnitude));
            Assert.Equal(0f, magnitude);
            Assert.False(Move.GroundRecoil(0f, 0f, 0f, out _, out _, out _));
        }

        [Fact]
        public void AirJumpAndDashJumpNeedAStaminaAndTheDashJumpItsWindow()
        {
            // An air jump needs a count of 0 and a stamina of at least 1; a count of 1 is refused
            // even with 3 stamina.
            Assert.True(Move.CanAirJump(0, 1f));
            Assert.False(Move.CanAirJump(1, 3f));
            Assert.False(Move.CanAirJump(0, 0.99f));
            // 0.55 against a 0.55 window is still allowed, and lateness is reported before
            // stamina, since 0.56 with 0 stamina gives TooLate, not NoStamina.
            Assert.Equal(Move.DashJump.Allowed, Move.GetDashJump(0.55f, 0.55f, 1f));
            Assert.Equal(Move.DashJump.TooLate, Move.GetDashJump(0.56f, 0.55f, 0f));
            Assert.Equal(Move.DashJump.NoStamina, Move.GetDashJump(0.1f, 0.55f, 0.9f));
            // 28 m over a 2 x 12 / 30 s flight is 35 m/s; never below run speed, nor with no flight.
            Assert.Equal(35f, Move.DashJumpSpeedForDistance(28f, 12f, 30f, 7f), 3);
            Assert.Equal(7f, Move.DashJumpSpeedForDistance(2f, 12f, 30f, 7f));
            Assert.Equal(7f, Move.DashJumpSpeedForDistance(28f, 0f, 30f, 7f));
            Assert.Equal(40f, Move.DashJumpSpeed(40f, 35f));
        }

        [Fact]
        public void SlideSteersAtMostItsLimitKeepingSpeedAndAForcedSlideIgnoresInputBehindIt()
        {
            float vx = 10f, vz = 0f;
            // A 0.1 rad turn limit turns 10 m/s toward +z input by exactly 0.1 rad, and the speed
            // stays 10.
            Move.SteerSlide(ref vx, ref vz, 0f, 1f, 0.1f, false);
            Assert.Equal(10f * Mathf.Cos(0.1f), vx, 4);
            Assert.Equal(10f * Mathf.Sin(0.1f), vz, 4);
            vx = 10f; vz = 0f;
            // In a forced slide, input of -1 behind the +x motion leaves the velocity unchanged.
            Move.SteerSlide(ref vx, ref vz, -1f, 0.2f, 0.1f, true);
            Assert.Equal((10f, 0f), (vx, vz));
            // The same rear input in an unforced slide turns the velocity; 0.1 rad at 10 m/s gives
            // about 1 in z.
            Move.SteerSlide(ref vx, ref vz, -1f, 0.2f, 0.1f, false);
            Assert.True(vz > 0.9f);
            // Along a slope: 10 m/s on flatness 0.8 is 12.5; flatness under 0.5 counts as 0.5.
            Assert.Equal(12.5f, Move.AlongSlopeSpeed(10f, 0.8f), 4);
            Assert.Equal(20f, Move.AlongSlopeSpeed(10f, 0.1f), 4);
            // NaN flatness leaves the speed as given.
            Assert.Equal(10f, Move.AlongSlopeSpeed(10f, float.NaN));
        }

        [Fact]
        public void LethalHitFromNinetyPercentHealthKillsOutright()
        {
            int deaths = 0;
            System.Action<DamageReport> count = r => { if (r.victimBody == Host.Shiv) deaths++; };
            // Deaths are counted through the global death event, and finally unhooks the counter
            // so that other tests are not affected.
            GlobalEventManager.onCharacterDeathGlobal += count;
            try
            {
                CharacterBody shiv = Host.NewRun();
                shiv.healthComponent.health = 99f;   // 90% of 110
                // 1000 damage from a monster 6 m away is far past the 99 health.
                BodyTests.Hit(shiv, Host.Monster(new Vector3(0f, 0f, 6f)), 1000f);
                float deferred = shiv.GetComponent<ShivBloodlettingController>().CurrentDeferredDamage;
                // The ordinary path: she dies and nothing is refunded or deferred.
                Assert.Equal((1, false, 0f, 0f), (deaths, shiv.healthComponent.alive, shiv.healthComponent.health, deferred));
            }
            finally { GlobalEventManager.onCharacterDeathGlobal -= count; }
        }

        [Fact]
        public void RageNeverSyncsFullShortOfFull()
        {
            CharacterBody shiv = Host.NewRun();
            var rage = shiv.GetComponent<ShivRageController>();
            CharacterBody dummy = BodyTests.Dummy(new Vector3(0f, 0f, 6f));
            // At 48 damage for 20 Rage (46.8 for 19.5), four hits plus one make 99.5.
            for (int i = 0; i < 4; i++) BodyTests.Hit(dummy, shiv, 48f);
            BodyTests.Hit(dummy, shiv, 46.8f);   // 19.5: 99.5 in all
            Assert.Equal(0.995f, rage.RageFraction, 4);
            // The sync buff stack count is 99 for 99.5 Rage, not 100, so clients never see full
            // Rage.
            Assert.Equal(99, shiv.GetBuffCount(ShivBuffs.rageSyncBuff));
            Assert.False(rage.IsEnraged);
            Assert.False(shiv.HasBuff(ShivBuffs.fullRageVisualBuff));
            // Damage stays at 12, with no enraged bonus below full.
            Assert.Equal(12f, shiv.damage, 3);
        }

        [Fact]
        public void HeartbeatRepostsEachEightSecondLoopWhileAMarkStays()
        {
            CharacterBody shiv = Host.NewRun();
            CharacterBody weak = Host.Monster(new Vector3(0f, 0f, 8f));
            // A monster left at 1 health is what makes the heartbeat play.
            weak.healthComponent.health = 1f;
            // The event id is read from a private static field by reflection.
            uint heartbeat = (uint)typeof(ShivKillingBlowHeartbeat).GetField("eventId", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            AkSoundEngine.StubStopped.Clear();
            Host.Step(0.1f);
            // Posted once in the first 0.1 s, still once at 7.9 s, twice by 8.2 s: one repost per
            // 8 s loop, and never stopped in between.
            Assert.Equal(1, AkSoundEngine.StubPosted.Count(p => p.eventId == heartbeat));
            Host.Step(7.8f);
            Assert.Equal(1, AkSoundEngine.StubPosted.Count(p => p.eventId == heartbeat));
            Host.Step(0.3f);
            Assert.Equal(2, AkSoundEngine.StubPosted.Count(p => p.eventId == heartbeat));
            Assert.DoesNotContain(AkSoundEngine.StubStopped, p => p.eventId == heartbeat);
        }

        [Fact]
        public void RelicPinHoldsTheReliquaryAtItsRestPoseWhileAliveAndFreesItOnDeath()
        {
            CharacterBody shiv = Host.NewRun();
            Transform relic = shiv.modelLocator.modelTransform.Find(ShivModelBones.AnimatedSkeleton + "/pelvis/reliquary_0");
            Vector3 rest = relic.localPosition;
            // Moving the bone up 1 m is undone by the next step while Shiv is alive.
            relic.localPosition = rest + Vector3.up;
            Host.Step(0.05f);
            Assert.Equal(rest, relic.localPosition);
            shiv.healthComponent.Suicide();
            Host.Step(0.05f);
            // After death the same offset stays in place.
            relic.localPosition = rest + Vector3.up;
            Host.Step(0.05f);
            Assert.Equal(rest + Vector3.up, relic.localPosition);
        }
    }
}

/*
 * Drives a booted run with simulated key presses and fixed steps to check Shiv's skill limits.
 * These are the alt fire's four-round minimum, a reload that blocks every shot, Slice and Dice's
 * capped cooldown refund, and damage coefficients read from live config values. Each test starts
 * from Host.NewRun, and the scaling test restores the config values it changes.
 */
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using ShivMod;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using Xunit;

namespace ShivMod.Tests.Rules
{
    // The limits and refusals Shiv's skills rest on.
    public class SkillRulesTests
    {
        /// <summary>
        /// The 0.05 s step after the press lets the simulation take the input before the next
        /// assertion.
        /// </summary>
        static void Tap(KeyCode key)
        {
            Host.Press(key);
            Host.Step(0.05f);
        }

        [Fact]
        public void AltFireRefusesWithFewerThanFourRoundsAndNoShotCutsAReload()
        {
            Host.NewRun();
            ShivWeaponClip clip = ShivWeaponClip.Of(Host.Shiv);
            var altFire = Host.Shiv.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst;
            // Consuming seven leaves three rounds, one short of the alt fire's minimum.
            clip.Consume(7);
            Tap(KeyCode.Mouse1);
            // The refusal leaves both the ammo and the skill's stock unchanged.
            Assert.Equal(3, clip.Ammo);
            Assert.Equal(1, altFire.stock);
            // With three rounds the primary still fires; during the reload nothing does.
            Tap(KeyCode.Mouse0);
            Host.Step(0.7f);
            Assert.Equal(2, clip.Ammo);
            Tap(KeyCode.R);
            Tap(KeyCode.Mouse0);
            Tap(KeyCode.Mouse1);
            Assert.True(clip.Reloading);
            Assert.Equal(2, clip.Ammo);
            Assert.Equal(1, altFire.stock);
        }

        [Fact]
        public void SliceAndDiceRefundsHalfASecondAHitButNoMoreThanTwo()
        {
            Host.NewRun();
            // These are five targets 2 units apart, 9 units ahead, which is one more hit than the
            // two-second cap needs.
            for (int i = 0; i < 5; i++) Host.Monster(new Vector3(-4f + 2f * i, 0f, 9f), "CommandoBody");
            Host.AimAt(new Vector3(0f, Host.Shiv.inputBank.aimOrigin.y, 30f));
            Host.Step(0.05f);
            // The cooldown keeps ticking during the 0.7 s step, so the elapsed time is added back
            // in the check.
            float start = Time.fixedTime;
            Host.Press(KeyCode.Alpha2);
            Host.Step(0.7f);
            // 4 s cooldown less a 2 s refund (five hits would be 2.5 s).
            Assert.InRange(Host.Shiv.skillLocator.utility.cooldownRemaining + (Time.fixedTime - start), 1.95f, 2.05f);
        }

        [Fact]
        public void SkillScalingReadsItsOwnSettingsGrowsWithLevelAndTreatsNegativesAsZero()
        {
            Host.NewRun();
            CharacterBody shiv = Host.Shiv;
            shiv.level = 10f;
            Assert.Equal(2.2f * (1f + 0.12f * 3f), ShivSkillScaling.Knife(shiv), 4);
            Assert.Equal(7.2f * (1f + 0.06f * 3f), ShivSkillScaling.Slice(shiv), 4);
            // Binding an existing section and key returns the live entry, so these writes change
            // what the scaling reads.
            ConfigEntry<float> knife = Modules.Config.MyConfig.Bind("Shiv Balance", "Serrated Knives damage", 0f, "");
            ConfigEntry<float> slice = Modules.Config.MyConfig.Bind("Shiv Balance", "Slice and Dice damage", 0f, "");
            try
            {
                knife.Value = -1f;
                slice.Value = 5f;
                Assert.Equal(0f, ShivSkillScaling.Knife(shiv));
                Assert.Equal(5f * (1f + 0.06f * 3f), ShivSkillScaling.Slice(shiv), 4);
            }
            finally
            {
                // Restores the defaults the first two assertions expect, so later tests see them.
                knife.Value = 2.2f;
                slice.Value = 7.2f;
            }
        }
    }
}

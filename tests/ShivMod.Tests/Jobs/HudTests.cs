/*
 * Each test starts a run through Host, advances simulated time with Step and drives input through
 * the stub key and press helpers. It then reads the mod's HUD back by transform path under the
 * local HUD's main container and compares it with values worked out from the live game components.
 * Checked values include image fill amounts, colors, anchors, sizes, active flags, and the private
 * "shown" text of the mod's text widgets. Damage goes through the real TakeDamage path with a
 * credited attacker, so rage, deferred damage and kill counts build up as in play. Two tests
 * change a plugin config entry and restore it in a finally block, so the next test sees the
 * default again.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ShivMod.Tests.Jobs
{
    // Jobs 19-24 and 26: the mod's HUD pieces under the local player's HUD, read back as the player would see them.
    public class HudTests
    {
        /// <summary>
        /// Find returns null for a missing path, which the stock-HUD test relies on; the other
        /// helpers call GetComponent on the result and would throw instead.
        /// </summary>
        static Transform Ui(string path) => StubGame.localHud.mainContainer.transform.Find(path);
        /// <summary>
        /// Reads Image.fillAmount, the quantity every bar and arc test compares, so a node without
        /// an Image throws rather than reading as zero.
        /// </summary>
        static float FillOf(string path) => Ui(path).GetComponent<Image>().fillAmount;

        // What a ShivDeadlockDigits or ShivTopBarText under the path shows (both keep it in "shown").
        static string Shown(string path)
        {
            // First throws if no widget matches; ShivTopBarText is matched by type name rather
            // than by a type test.
            Component c = Ui(path).GetComponents<MonoBehaviour>().First(m => m is ShivDeadlockDigits || m.GetType().Name == "ShivTopBarText");
            // The text is read from the private instance field by reflection; if the field is
            // missing or renamed, GetField returns null and GetValue throws.
            return (string)c.GetType().GetField("shown", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
        }

        // The health bar maps a fraction past the frame's transparent top rows (11 of 425).
        static float BarFill(float f) => f <= 0.0005f ? 0f : 11f / 425f + Mathf.Clamp01(f) * 414f / 425f;

        /// <summary>
        /// Attacker and inflictor are both the dealer's GameObject, so the damage is credited to
        /// it; rage, deferred damage and kill counts all depend on that credit.
        /// </summary>
        static void Hurt(CharacterBody victim, float amount, CharacterBody attacker)
        {
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                damage = amount, attacker = attacker.gameObject, inflictor = attacker.gameObject,
                position = victim.corePosition, procCoefficient = 1f,
            });
        }

        /// <summary>
        /// Binding an already-bound section and key returns the entry the plugin reads, so setting
        /// Value changes the live setting; the default and empty description only matter if the key
        /// is new.
        /// </summary>
        static ConfigEntry<T> Entry<T>(string section, string key)
        {
            return ShivPlugin.instance.Config.Bind(section, key, default(T), "");
        }

        [Fact]
        public void Job19_HealthBarShowsFillsDigitsRageAndOneLowHealthAlertPerDip()
        {
            CharacterBody shiv = Host.NewRun();
            HealthComponent hc = shiv.healthComponent;
            Host.Step(0.1f);
            // Alpha 0 on the stock health bar's CanvasGroup shows it is hidden while the mod's bar
            // is in use.
            Assert.Equal(0f, StubGame.localHud.healthBar.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(Mathf.CeilToInt(hc.health).ToString(), Shown("Shiv health bar HUD/Health/Current"));
            Assert.Equal("/ " + Mathf.CeilToInt(hc.fullHealth), Shown("Shiv health bar HUD/Health/Total"));
            // Regen is rounded to one decimal, e.g. 2.54 becomes 25.4, rounds to 25 and shows
            // "2.5".
            Assert.Equal((Mathf.RoundToInt(shiv.regen * 10f) / 10f).ToString("0.0"), Shown("Shiv health bar HUD/Health/Bar/Regen"));

            // A hit: part of it is deferred and drawn between the cream and the hole.
            CharacterBody lemurian = Host.Monster(new Vector3(0f, 0f, 8f));
            Hurt(shiv, 30f, lemurian);
            // Barrier is added before the counter-hit so the barrier layer has a nonzero fill to
            // check.
            hc.barrier += 20f;
            Hurt(lemurian, 20f, shiv);
            Host.Step(0.2f);
            // Health plus shield capacity is the denominator for every layer of this bar.
            float max = hc.fullHealth + hc.fullShield;
            float deferred = shiv.GetComponent<ShivBloodlettingController>().CurrentDeferredDamage;
            Assert.True(deferred > 0f);
            // Worked numbers: health 80, max 110, deferred 10 gives BarFill(0.727) ≈ 0.734 for
            // this layer and BarFill(0.636) ≈ 0.646 for the health layer, so the deferred strip
            // shows between them.
            Assert.Equal(BarFill(hc.health / max), FillOf("Shiv health bar HUD/Health/Bar/Deferred damage"), 3);
            Assert.Equal(BarFill((hc.health - deferred) / max), FillOf("Shiv health bar HUD/Health/Bar/Health"), 3);
            Assert.Equal(BarFill(hc.health / max), FillOf("Shiv health bar HUD/Health/Bar/Shield"), 3);
            Assert.Equal(BarFill(hc.barrier / max), FillOf("Shiv health bar HUD/Health/Bar/Barrier"), 3);
            Assert.True(FillOf("Shiv health bar HUD/Health/Bar/Barrier") > 0f);
            // The current-health text adds shield to health and rounds up.
            Assert.Equal(Mathf.CeilToInt(hc.health + hc.shield).ToString(), Shown("Shiv health bar HUD/Health/Current"));

            // Rage from the damage dealt fills the meter.
            float rage = shiv.GetComponent<ShivRageController>().RageFraction;
            Assert.True(rage > 0f);
            // The rage fill is the raw fraction, with none of BarFill's offset.
            Assert.Equal(rage, FillOf("Shiv health bar HUD/Health/Rage/Fill"), 3);

            // Below 30%: red frame and one alert, however long the dip lasts.
            uint alert = Host.EventId("Play_Shiv_LowHealth_Alert");
            // Up to 40 hits of 5% of max, each followed by a 0.05 s step, stop once health plus
            // shield falls under 30%; the extra 2% hit and the half-second step keep the dip going
            // over many frames.
            for (int i = 0; i < 40 && (hc.health + hc.shield) / max >= 0.3f; i++) { Hurt(shiv, 0.05f * max, lemurian); Host.Step(0.05f); }
            Hurt(shiv, 0.02f * max, lemurian);
            Host.Step(0.5f);
            Assert.True(hc.alive);
            // The frame turns to the red tint, and the low-health edge overlay becomes visible.
            Assert.Equal((Color)new Color32(204, 52, 10, 255), Ui("Shiv health bar HUD/Health/Bar/Frame").GetComponent<Image>().color);
            Assert.True(StubGame.localHud.mainContainer.transform.Find("Shiv low health edges").GetComponent<Image>().color.a > 0f);
            // The stub records every posted sound event, so counting by event id proves the alert
            // fired once for the whole dip.
            Assert.Equal(1, AkSoundEngine.StubPosted.Count(p => p.eventId == alert));

            // Healed back up, the alert re-arms; the next dip plays it again.
            hc.Heal(max, default);
            Host.Step(0.2f);
            Assert.Equal((Color)new Color32(20, 35, 4, 255), Ui("Shiv health bar HUD/Health/Bar/Frame").GetComponent<Image>().color);
            for (int i = 0; i < 40 && (hc.health + hc.shield) / max >= 0.3f; i++) { Hurt(shiv, 0.05f * max, lemurian); Host.Step(0.05f); }
            Host.Step(0.2f);
            // The second dip adds exactly one more alert, two in total.
            Assert.Equal(2, AkSoundEngine.StubPosted.Count(p => p.eventId == alert));
        }

        [Fact]
        public void Job20_StaminaArcsFollowStaminaAndBlinkRedOnADashWithoutStamina()
        {
            Host.NewRun();
            Host.Step(0.1f);
            // Each full stamina charge fills 28 degrees of the ring, about 0.078 of a full turn.
            float arc = 28f / 360f;
            for (int i = 0; i < 3; i++) Assert.Equal(arc, FillOf("Shiv stamina HUD/Charges/Charge " + i), 4);
            // The arcs fill from the top of the ring, so the middle one straddles it.
            Assert.Equal((int)Image.Origin360.Top, Ui("Shiv stamina HUD/Charges/Charge 1").GetComponent<Image>().fillOrigin);

            Host.Press(KeyCode.LeftShift);
            Host.Step(0.1f);
            // After one dash, charge 2 is nearly empty (under a tenth of an arc) while charge 1
            // stays full, so charges are spent from the highest index down.
            Assert.Equal(arc, FillOf("Shiv stamina HUD/Charges/Charge 1"), 4);
            Assert.True(FillOf("Shiv stamina HUD/Charges/Charge 2") < arc * 0.1f);
            // The spent charge's drained overlay turns translucent red.
            Assert.Equal(new Color(1f, 0f, 0f, 0.4f), Ui("Shiv stamina HUD/Charges/Drained 2").GetComponent<Image>().color);

            Host.Step(0.7f); Host.Press(KeyCode.LeftShift); Host.Step(0.8f); Host.Press(KeyCode.LeftShift); Host.Step(0.8f);
            // After the further dashes, charge 0 is below full, so no charge is ready yet.
            Assert.True(FillOf("Shiv stamina HUD/Charges/Charge 0") < arc);
            Assert.Equal(0f, Ui("Shiv stamina HUD/Charges/Back 0").GetComponent<Image>().color.r);
            Host.Press(KeyCode.LeftShift);
            // This is checked with no Step after the press: a dash without stamina turns the back
            // of charge 0 red at once.
            Assert.True(Ui("Shiv stamina HUD/Charges/Back 0").GetComponent<Image>().color.r > 0.5f);
            Host.Step(1f);
            // A second later the red blink has faded back to a zero red channel.
            Assert.Equal(0f, Ui("Shiv stamina HUD/Charges/Back 0").GetComponent<Image>().color.r);
        }

        [Fact]
        public void Job21_AbilityBarShowsFourSlotsKeyLabelsChargesAndCooldown()
        {
            CharacterBody shiv = Host.NewRun();
            Host.Step(0.1f);
            for (int i = 1; i <= 4; i++)
                Assert.Equal(i.ToString(), Ui("Shiv ability bar HUD/Row/Ability " + i + "/Key tab/Text").GetComponent<Text>().text);
            Transform charges = Ui("Shiv ability bar HUD/Row/Ability 1/Charges");
            Assert.True(charges.gameObject.activeSelf);
            // Only the first slot shows a charges strip.
            Assert.False(Ui("Shiv ability bar HUD/Row/Ability 2/Charges").gameObject.activeSelf);
            // The Ready strip's right anchor is the ready share of charges: 1 when full and 0.5
            // after one cast.
            Assert.Equal(1f, ((RectTransform)charges.Find("Ready")).anchorMax.x);

            Host.AimAt(new Vector3(0f, 1f, 10f));
            Host.Press(KeyCode.Alpha1);
            Host.Step(0.1f);
            Assert.Equal(0.5f, ((RectTransform)charges.Find("Ready")).anchorMax.x, 3);
            // No cooldown sweep shows while a charge is still in stock.
            Assert.Equal(0f, FillOf("Shiv ability bar HUD/Row/Ability 1/Cooldown"));
            Host.Step(0.4f);
            Host.Press(KeyCode.Alpha1);
            Host.Step(0.1f);
            GenericSkill knives = shiv.skillLocator.secondary;
            Assert.Equal(0, knives.stock);
            // With stock at zero, the sweep is remaining cooldown over the recharge interval, and
            // the timer rounds up, e.g. 3.2 s shows "4".
            Assert.Equal(knives.cooldownRemaining / knives.finalRechargeInterval, FillOf("Shiv ability bar HUD/Row/Ability 1/Cooldown"), 2);
            Assert.Equal(Mathf.CeilToInt(knives.cooldownRemaining).ToString(), Shown("Shiv ability bar HUD/Row/Ability 1/Cooldown timer"));
            // Two intervals plus a margin let the charges recharge, after which the sweep is empty
            // and the timer text is the empty string.
            Host.Step(knives.finalRechargeInterval * 2f + 0.2f);
            Assert.Equal(0f, FillOf("Shiv ability bar HUD/Row/Ability 1/Cooldown"));
            Assert.Equal("", Shown("Shiv ability bar HUD/Row/Ability 1/Cooldown timer"));
        }

        [Fact]
        public void Job22_AmmoShowsCountRedBelowFourReloadBarAndInfinityWhileSliding()
        {
            CharacterBody shiv = Host.NewRun();
            Host.Step(0.1f);
            ShivWeaponClip clip = ShivWeaponClip.Of(shiv);
            Assert.Equal("10", Shown("Shiv ammo HUD/Count"));
            Assert.Equal("/ 10", Shown("Shiv ammo HUD/Max"));

            Host.AimAt(new Vector3(0f, 1f, 10f));
            Input.StubSetKey(KeyCode.Mouse0, true);
            // Fire is held in 0.02 s steps, at most 200 of them, until the clip drops below four
            // rounds.
            for (int i = 0; i < 200 && clip.Ammo >= 4; i++) Host.Step(0.02f);
            Input.StubSetKey(KeyCode.Mouse0, false);
            Host.Step(1f);
            Assert.Equal(clip.Ammo.ToString(), Shown("Shiv ammo HUD/Count"));
            // Below four rounds, the last image under the count takes the red tint.
            Assert.Equal(new Color(1f, 0.35f, 0.3f), Ui("Shiv ammo HUD/Count").GetComponentsInChildren<Image>().Last().color);

            Host.Press(KeyCode.R);
            Host.Step(0.5f);
            Assert.True(clip.Reloading);
            // The search includes inactive children; the second "Bar" is the reload fill whose
            // width tracks progress, e.g. progress 0.25 gives 11.
            Image[] bars = Ui("Shiv ammo HUD").GetComponentsInChildren<Image>(true).Where(b => b.name == "Bar").ToArray();
            Assert.True(bars.All(b => b.enabled));
            Assert.Equal(44f * clip.ReloadProgress, bars[1].rectTransform.sizeDelta.x, 1);
            Assert.True(bars[1].rectTransform.sizeDelta.x > 0f);
            Host.Step(3f);
            Assert.Equal("10", Shown("Shiv ammo HUD/Count"));
            // Once the reload ends, the count is back to 10 and the fill image is disabled.
            Assert.False(bars[1].enabled);

            // Holding LeftControl while pressing dash starts the slide, during which the clip is
            // infinite, the infinity icon shows and the count is hidden.
            Input.StubSetKey(KeyCode.LeftControl, true);
            Host.Press(KeyCode.LeftShift);
            Host.Step(0.1f);
            Assert.True(clip.Infinite);
            Assert.True(Ui("Shiv ammo HUD/Infinite").GetComponent<Image>().enabled);
            Assert.False(Ui("Shiv ammo HUD/Count").gameObject.activeSelf);
            Input.StubSetKey(KeyCode.LeftControl, false);
        }

        [Fact]
        public void Job23_KillingBlowRecastRowDrainsOverTheWindow()
        {
            CharacterBody shiv = Host.NewRun();
            CharacterBody target = Host.Monster(new Vector3(0f, 0f, 5f));
            // The target is left at 20% health so the ability can finish it and open the recast
            // window.
            target.healthComponent.health = target.healthComponent.fullHealth * 0.2f;
            Host.AimAt(target.corePosition);
            Host.Step(0.1f);
            Host.Press(KeyCode.Alpha4, 0.3f);
            Host.Step(1.5f);
            var recast = shiv.GetComponent<ShivKillingBlowRecastController>();
            Assert.True(recast != null && recast.RecastActive);

            Transform row = Ui("Shiv Killing Blow recast window");
            Assert.Equal(1f, row.GetComponent<CanvasGroup>().alpha);
            Transform drained = row.Find("Drained");
            // The Drained row has one child per letter, and the last characters of their names
            // spell KILLINGBLOW.
            Assert.Equal("KILLINGBLOW", string.Concat(Enumerable.Range(0, drained.childCount).Select(i => drained.GetChild(i).name.Last())));
            float width = ((RectTransform)row).sizeDelta.x;
            float full = ((RectTransform)row.Find("Recast")).sizeDelta.x;
            // At the start, the Recast bar spans more than 85% of the row.
            Assert.True(full > 0.85f * width);
            Host.Step(4f);
            float later = ((RectTransform)row.Find("Recast")).sizeDelta.x;
            Assert.True(later < full);
            // A linear drain makes the width proportional to the time left, e.g. with 6 s left
            // now, the bar is full × 6 / 10, compared to whole units.
            Assert.Equal(full * recast.RecastRemaining / (recast.RecastRemaining + 4f), later, 0);
            Host.Step(20f);
            // After the window has expired, the row is fully transparent.
            Assert.Equal(0f, row.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void Job24_TopBarShowsStageLevelClockKillsDifficultySlotsStreakAndItems()
        {
            ConfigEntry<bool> items = Entry<bool>("Shiv HUD", "Item strip");
            // The item strip is switched on here, and the finally block switches it back off.
            items.Value = true;
            try
            {
                CharacterBody shiv = Host.NewRun();
                shiv.master.inventory.GiveItem((ItemIndex)0);
                // This non-boss monster stays alive, so living enemies and the enemy tag both read
                // 1.
                Host.Monster(new Vector3(6f, 0f, 15f));
                for (int i = 0; i < 3; i++)
                {
                    CharacterBody boss = Host.Monster(new Vector3(0f, 0f, 20f), boss: true);
                    // Three bosses killed by shiv drive the boss kill count, the team tag and the
                    // kill streak to 3.
                    Hurt(boss, 100000f, shiv);
                    Host.Step(0.1f);
                }
                Host.Step(0.5f);

                const string bar = "Shiv top bar HUD/Bar/";
                Run run = Run.instance;
                Assert.Equal("STAGE 1", Shown(bar + "Centre/Clock row/Stage"));
                Assert.Equal("LV " + Mathf.FloorToInt(run.ambientLevel), Shown(bar + "Centre/Clock row/Level"));
                int seconds = Mathf.FloorToInt(run.GetRunStopwatch());
                // The clock is minutes and seconds, zero-padded; e.g. 75 s shows "01:15".
                Assert.Equal((seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"), Shown(bar + "Centre/Clock row/Clock"));
                Assert.Equal("3", Shown(bar + "Centre/Team boss kills/Kills"));
                Assert.Equal("EASY", Shown(bar + "Centre/Difficulty strip/Tier"));
                // The difficulty fill is ambient level minus one over three; e.g. level 1.6 gives
                // 0.2.
                Assert.Equal((run.ambientLevel - 1f) / 3f, FillOf(bar + "Centre/Difficulty strip/Fill"), 3);
                Assert.Equal("1", Shown(bar + "Centre/Living enemies/Count"));

                Assert.True(Ui(bar + "Team 0").gameObject.activeSelf);
                Assert.False(Ui(bar + "Team 1").gameObject.activeSelf);
                Assert.Equal("3", Shown(bar + "Team 0/Tag/Tag text"));
                Assert.True(Ui(bar + "Enemy 0").gameObject.activeSelf);
                Assert.Equal("1", Shown(bar + "Enemy 0/Tag/Tag text"));
                Assert.True(Ui(bar + "Team 0/Hero/Kill streak fire").gameObject.activeSelf);
                Assert.Equal("3", Shown(bar + "Kill streak text/Count"));

                Transform strip = Ui(bar + "Shiv item strip");
                Assert.Equal(1f, strip.GetComponent<CanvasGroup>().alpha);
                // The stock item display is reparented into the strip, and the stock run timer is
                // made transparent.
                Assert.Same(strip, StubGame.localHud.itemInventoryDisplay.transform.parent);
                Assert.Equal("ITEMS", Shown(bar + "Shiv item strip/Items label"));
                Assert.Equal(0f, StubGame.localHud.GetComponentInChildren<RunTimerUIController>(true).GetComponent<CanvasGroup>().alpha);
            }
            finally { items.Value = false; }
        }

        [Fact]
        public void Job26_StockHealthBarShowsDeferredSegmentAndRageWithDeadlockHudOff()
        {
            ConfigEntry<bool> deadlockHud = Entry<bool>("Shiv HUD", "Use Deadlock HUD");
            // The Deadlock HUD is turned off for this test and turned back on in the finally
            // block.
            deadlockHud.Value = false;
            try
            {
                CharacterBody shiv = Host.NewRun();
                CharacterBody lemurian = Host.Monster(new Vector3(0f, 0f, 8f));
                Hurt(shiv, 30f, lemurian);
                Hurt(lemurian, 20f, shiv);
                Host.Step(0.2f);
                // With this setting off, the mod's custom bars are not built, so the lookups
                // return null.
                Assert.Null(Ui("Shiv health bar HUD"));
                Assert.Null(Ui("Shiv top bar HUD"));

                HealthBar stock = StubGame.localHud.healthBar;
                HealthComponent hc = shiv.healthComponent;
                float deferred = shiv.GetComponent<ShivBloodlettingController>().CurrentDeferredDamage;
                var segment = (RectTransform)stock.barContainer.Find("ShivBloodlettingDeferredSegment");
                Assert.True(segment.gameObject.activeSelf);
                // Unlike the custom bar, these anchors divide by full health alone and have no
                // BarFill offset; e.g. full 110, health 80, deferred 10 spans 0.636 to 0.727.
                Assert.Equal((hc.health - deferred) / hc.fullHealth, segment.anchorMin.x, 3);
                Assert.Equal(hc.health / hc.fullHealth, segment.anchorMax.x, 3);

                var rage = (RectTransform)stock.barContainer.Find("ShivRageMeterStrip");
                Assert.True(rage.gameObject.activeSelf);
                Assert.Equal(shiv.GetComponent<ShivRageController>().RageFraction, rage.anchorMax.x, 3);
                // The rage strip's width follows the rage fraction, and it covers the bottom
                // quarter of the bar container.
                Assert.Equal(0.25f, rage.anchorMax.y);
            }
            finally { deadlockHud.Value = true; }
        }
    }
}

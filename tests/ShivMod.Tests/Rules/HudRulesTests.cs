using System.Linq;
using RoR2;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ShivMod.Tests.Rules
{
    // The rules the HUD jobs rest on: digit layout, top-bar clock and difficulty strip.
    public class HudRulesTests
    {
        static Image[] Glyphs(ShivDeadlockDigits digits) => digits.GetComponentsInChildren<Image>();

        [Fact]
        public void DeadlockDigitsLayOutByMeasureAndAlignmentOutlinesFirstAndReuseGlyphs()
        {
            Host.Boot();
            Transform parent = new GameObject("Digits test", typeof(RectTransform)).transform;

            // Centred and outlined at size 48 (half the atlas size): "10 /" is (40 + 55 + 24 + 46) / 2 = 82.5 wide,
            // the space only advances; every cell is pulled back by its 18-pixel pad.
            var centred = ShivDeadlockDigits.Create(parent, "Centred", 48f, true, Color.white, 0.5f);
            Assert.Equal(82.5f, ShivDeadlockDigits.Measure("10 /", 48f), 3);
            centred.SetText("10 /");
            Image[] images = Glyphs(centred);
            Assert.Equal(6, images.Length);
            float[] x = { -50.25f, -30.25f, 9.25f };
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(x[i], images[i].rectTransform.anchoredPosition.x, 3);
                Assert.Equal(x[i], images[i + 3].rectTransform.anchoredPosition.x, 3);
                Assert.Equal(new Color(0f, 0f, 0f, 1f), images[i].color);
                Assert.Equal(Color.white, images[i + 3].color);
                Assert.NotSame(images[i].sprite, images[i + 3].sprite);
                Assert.Equal(new Vector2(50f, 65f), images[i].rectTransform.sizeDelta);
            }

            // Shorter text hides the spare glyphs; a new style redraws the same text at the new size and tint.
            centred.SetText("7");
            Assert.Equal(2, Glyphs(centred).Length);
            Assert.Equal(-11.75f - 9f, Glyphs(centred)[1].rectTransform.anchoredPosition.x, 3);
            centred.SetStyle(96f, new Color(1f, 0f, 0f));
            Assert.Equal(-23.5f - 18f, Glyphs(centred)[1].rectTransform.anchoredPosition.x, 3);
            Assert.Equal(new Color(1f, 0f, 0f), Glyphs(centred)[1].color);
            Assert.Equal(new Vector2(100f, 130f), Glyphs(centred)[1].rectTransform.sizeDelta);

            // Right-aligned: the line ends at the origin.
            var right = ShivDeadlockDigits.Create(parent, "Right", 48f, false, Color.white, 1f);
            right.SetText("10");
            Assert.Equal(new[] { -56.5f, -36.5f }, Glyphs(right).Select(g => g.rectTransform.anchoredPosition.x).ToArray());
            Object.Destroy(parent.gameObject);
        }

        [Fact]
        public void TopBarClockDifficultyStripAndPendingShareRules()
        {
            Assert.Equal("00:00", ShivTopBarLogic.FormatClock(-5f));
            Assert.Equal("02:05", ShivTopBarLogic.FormatClock(125.9f));
            Assert.Equal("1:02:05", ShivTopBarLogic.FormatClock(3725f));

            // Level 8 at 5 levels a segment: segment 1, 40% through; the last segment holds full; no segments, nothing.
            ShivTopBarLogic.TierProgress(8f, 5f, 9, out int index, out float fraction);
            Assert.Equal(1, index);
            Assert.Equal(0.4f, fraction, 4);
            ShivTopBarLogic.TierProgress(200f, 5f, 9, out index, out fraction);
            Assert.Equal((8, 1f), (index, fraction));
            ShivTopBarLogic.TierProgress(8f, 0f, 9, out index, out fraction);
            Assert.Equal((0, 0f), (index, fraction));
            Assert.Equal(20f, ShivTopBarLogic.SecondsToNextTier(9f, 5f, 1, 9, 0.1f), 3);
            Assert.Equal(-1f, ShivTopBarLogic.SecondsToNextTier(9f, 5f, 8, 9, 0.1f));
            Assert.Equal(-1f, ShivTopBarLogic.SecondsToNextTier(9f, 5f, 1, 9, 0f));

            // Deferred damage counts only up to current health; an empty pool never divides by zero.
            Assert.Equal(0.25f, ShivTopBarLogic.PendingFraction(80f, 50f, 150f, 50f), 4);
            Assert.Equal(0f, ShivTopBarLogic.PendingFraction(30f, -10f, 100f, 0f));
            Assert.Equal(0.5f, ShivTopBarLogic.HealthFraction(50f, 25f, 100f, 50f), 4);
            Assert.Equal(0.5f, ShivTopBarLogic.HealthFraction(0.5f, 0f, 0f, 0f), 4);
        }
    }
}

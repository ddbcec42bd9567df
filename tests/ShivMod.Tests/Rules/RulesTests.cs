/*
 * Checks the reload playback, Killing Blow target scoring, boss-kill ledger and level scaling
 * rules by calling each static helper, or a fresh ledger, with fixed inputs and comparing exact
 * results. The tests share no state.
 */
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.TopBar;
using Xunit;

namespace ShivMod.Tests.Rules
{
    // The pure rules that the jobs rest on: reload timing, Killing Blow lock-on, boss-kill ledger, damage scaling.
    public class RulesTests
    {
        [Fact]
        public void ReloadTimingScalesEvenlyWhenShortAndStretchesCalmSpansWhenLong()
        {
            // 1.0 s reload: everything plays at 0.75 wall seconds per clip second.
            Assert.Equal(0.48f * 0.75f, ShivReloadTiming.RealTime(ShivReloadTiming.midClipTime, 1f), 3);
            Assert.Equal(1f, ShivReloadTiming.RealTime(ShivReloadTiming.clipLength, 1f), 3);
            // 2.0 s reload: action spans at normal pace, the whole clip still ends at 2.0 s.
            Assert.Equal(0.4f, ShivReloadTiming.RealTime(0.4f, 2f), 3);
            Assert.Equal(2f, ShivReloadTiming.RealTime(ShivReloadTiming.clipLength, 2f), 3);
            // ClipTime inverts RealTime and clamps past the end.
            foreach (float clip in new[] { 0.2f, 0.45f, 0.8f, 1.2f })
                Assert.Equal(clip, ShivReloadTiming.ClipTime(ShivReloadTiming.RealTime(clip, 2.8f), 2.8f), 3);
            // 10 s is past a 2.8 s reload, so the result is capped at the clip's end.
            Assert.Equal(ShivReloadTiming.clipLength, ShivReloadTiming.ClipTime(10f, 2.8f), 3);
        }

        [Fact]
        public void LockOnPrefersKillableTargetsThenSmallerAngles()
        {
            // In each -1 case the first argument is above the fourth or the second is above the
            // fifth.
            Assert.Equal(-1f, ShivKillingBlowLock.Score(10f, 5f, true, 0f, 30f));
            Assert.Equal(-1f, ShivKillingBlowLock.Score(20f, 5f, true, 15f, 30f));
            Assert.Equal(-1f, ShivKillingBlowLock.Score(5f, 31f, true, 15f, 30f));
            // A killable target near both limits must score below a non-killable one at 1 and 1,
            // so a lower score is the preferred one and the killable flag outweighs the other
            // inputs here.
            float killableWide = ShivKillingBlowLock.Score(14f, 29f, true, 15f, 30f);
            float plainNarrow = ShivKillingBlowLock.Score(1f, 1f, false, 15f, 30f);
            Assert.True(killableWide < plainNarrow);
            Assert.True(ShivKillingBlowLock.Score(2f, 20f, false, 15f, 30f) < ShivKillingBlowLock.Score(3f, 1f, false, 15f, 30f));
        }

        [Fact]
        public void BossKillLedgerCountsTeamAndStreaksAndResetsOnDeath()
        {
            var ledger = new BossKillLedger();
            ledger.RecordBossKill(7);
            ledger.RecordBossKill(7);
            ledger.RecordBossKill(0);
            // Player 9 has no kills, so this death adds nothing to Players.
            ledger.RecordPlayerDeath(9);
            Assert.Equal(3, ledger.TeamTotal);
            Assert.Equal(2, ledger.Kills(7));
            Assert.Equal(2, ledger.Streak(7));
            Assert.Equal(new uint[] { 7 }, ledger.Players);
            // A death clears only the streak, and the kill count stays at 2.
            ledger.RecordPlayerDeath(7);
            Assert.Equal(0, ledger.Streak(7));
            Assert.Equal(2, ledger.Kills(7));
            ledger.Reset();
            Assert.Equal(0, ledger.TeamTotal);
            Assert.Empty(ledger.Players);
        }

        [Fact]
        public void ScalingFollowsTheSquareRootLevelCurve()
        {
            Assert.Equal(1f, ShivScalingMath.LevelFactor(1f, 0.12f));
            Assert.Equal(1f, ShivScalingMath.LevelFactor(5f, 0f));
            // At level 10 the factor is 1 + 0.12 × √9 = 1.36, and 2.2 × 1.36 = 2.992.
            Assert.Equal(2.992f, ShivScalingMath.Coefficient(2.2f, 10f, 0.12f), 3);
            // A negative base comes back as 0 rather than as a negative multiplier.
            Assert.Equal(0f, ShivScalingMath.Coefficient(-1f, 10f, 0.12f));
            // Level 11 triples a base of 12, and level 0 leaves it unchanged.
            Assert.Equal(36f, ShivScalingMath.DamageStat(12f, 11f), 3);
            Assert.Equal(12f, ShivScalingMath.DamageStat(12f, 0f), 3);
        }
    }
}

using System.Collections.Generic;

namespace ShivMod.Survivors.Shiv.TopBar
{
    /// <summary>
    /// Run-scoped boss-kill numbers: the team total and each player's consecutive-kill streak.
    /// The streak resets on that player's own death.
    /// </summary>
    public sealed class BossKillLedger
    {
        public int TeamTotal { get; private set; }

        readonly Dictionary<uint, int> kills = new Dictionary<uint, int>();
        readonly Dictionary<uint, int> streaks = new Dictionary<uint, int>();

        /// <summary>
        /// Only players with at least one recorded kill appear here.
        /// </summary>
        public IEnumerable<uint> Players { get { return kills.Keys; } }

        public int Kills(uint player) { return kills.TryGetValue(player, out int n) ? n : 0; }
        public int Streak(uint player) { return streaks.TryGetValue(player, out int n) ? n : 0; }

        // Killer 0 still counts for the team total.
        public void RecordBossKill(uint killer)
        {
            TeamTotal++;
            // A killer id of 0 raises the team total but never gets a kill count or streak.
            if (killer == 0) return;
            kills[killer] = Kills(killer) + 1;
            streaks[killer] = Streak(killer) + 1;
        }

        public void RecordPlayerDeath(uint player)
        {
            // Resets only existing entries, so a death never adds a player.
            if (streaks.ContainsKey(player)) streaks[player] = 0;
        }

        public void Reset()
        {
            TeamTotal = 0;
            kills.Clear();
            streaks.Clear();
        }
    }
}

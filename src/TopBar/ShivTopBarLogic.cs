using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ShivMod.Survivors.Shiv.TopBar
{
    /// <summary>
    /// Unity-free rules for the top bar.
    /// </summary>
    public static class ShivTopBarLogic
    {
        /// <summary>
        /// Enemies at or above this base max health rank Mid even when they are not elite.
        /// </summary>
        public const float MidTierBaseHealth = 300f;

        public const float LowHealthFraction   = 0.3f;
        /// <summary>
        /// Used as e^(-rate*dt): one 0.016 s frame closes about 15% of the remaining gap, and 0.1 s
        /// closes about 63%.
        /// </summary>
        public const float SliverRate          = 10f;               // per second, exponential

        public const int   StreakStart = 3;
        public const float UltPopSeconds = 0.3f;

        const string mithrixKey      = "BrotherBody";
        const string mithrixFinalBody = "BrotherHurtBody";

        // Health and shield share one green bar: the shield is part of the pool in RoR2's damage
        // model, so a shielded player must not read as lower than they can survive.
        public static float HealthFraction(float health, float shield, float fullHealth, float fullShield)
        {
            // The Max(1, ...) keeps a zero full pool from dividing by zero. Health 50 and shield
            // 25 out of 100 + 50 gives 0.5.
            return Clamp01((health + shield) / System.Math.Max(1f, fullHealth + fullShield));
        }

        // Deferred damage is drawn behind the bar rather than shrinking it. Only the part that
        // still fits in Health counts.
        public static float PendingFraction(float deferred, float health, float fullHealth, float fullShield)
        {
            // Deferred damage is capped at current health, and negative health counts as 0.
            // Deferred 80, health 50 and a 200 pool give 0.25, not 0.4.
            return Clamp01(System.Math.Min(deferred, System.Math.Max(0f, health))
                           / System.Math.Max(1f, fullHealth + fullShield));
        }

        // Exponential sliver: fast when heavily changed, slow as it converges, and the same at
        // any frame rate because it is driven by deltaTime rather than a per-frame fraction.
        public static float EaseSliver(float shown, float target, float deltaTime)
        {
            // A negative deltaTime is treated as 0, so the sliver never moves away from its
            // target.
            float eased = shown + (target - shown) * (1f - (float)System.Math.Exp(-SliverRate * System.Math.Max(0f, deltaTime)));
            // Snaps to the target within 0.001, so the sliver ends exactly equal instead of
            // approaching forever.
            return System.Math.Abs(target - eased) < 0.001f ? target : eased;
        }

        public static bool OnStreak(int streak)
        {
            return streak >= StreakStart;
        }

        public static int ShivStreakTier(int streak)
        {
            if (!OnStreak(streak)) return -1;
            // Streak 3 gives tier 0, 4 to 5 give tier 1, 6 and above give tier 2. Below 3 gives
            // -1.
            return streak == StreakStart ? 0 : (streak > StreakStart + 2 ? 2 : 1);
        }

        // FNV-1a style mix of each 32-bit value into the seed.
        public static uint StreakVoiceSeed(uint master, int teamTotal, int streak)
        {
            // Depends only on its inputs, so the same master, team total and streak always give
            // the same seed.
            return Mix(Mix(Mix(2166136261u, master), (uint)teamTotal), (uint)streak);
        }

        public static bool VoiceRoll(uint seed, int salt, float chance)
        {
            // The low 16 bits map to [0, 1). A chance of 0 never passes and a chance of 1 or more
            // always passes.
            return (Mix(seed, (uint)salt) & 0xffff) / 65536f < chance;
        }

        public static int VoicePick(uint seed, int salt, int count)
        {
            // A count of 0 or less returns 0, which is not a valid index; callers must check count
            // themselves.
            return count > 0 ? (int)(Mix(seed, (uint)salt) % (uint)count) : 0;
        }

        static uint Mix(uint h, uint value)
        {
            // Folds the value in one byte at a time, low byte first, with the FNV prime.
            for (int i = 0; i < 4; i++) { h ^= (value >> (i * 8)) & 0xff; h *= 16777619u; }
            // Extra shift-multiply mixing so that small input changes spread into the low bits
            // that VoiceRoll and VoicePick read.
            h ^= h >> 15; h *= 0x2c1b3c6dU; h ^= h >> 12;
            return h;
        }

        // Over 0.3s: the first half eases scale 2 -> 0.85 while moving 12 -> -4 px, the second
        // half settles back to scale 1 and 0 px.
        public static void UltPop(float t, out float scale, out float up)
        {
            // Outside the 0.3 s window the icon rests at scale 1 and 0 px.
            if (t < 0f || t >= UltPopSeconds) { scale = 1f; up = 0f; return; }

            float v = t / UltPopSeconds;
            if (v < 0.5f)
            {
                float a = v / 0.5f;
                // At t = 0.075 s, v = 0.25 and a = 0.5, so the scale is 1.425 and the offset is 4
                // px.
                scale = 2f + (0.85f - 2f) * a; up = 12f + (-4f - 12f) * a;
            }
            else
            {
                float a = (v - 0.5f) / 0.5f;
                scale = 0.85f + (1f - 0.85f) * a; up = -4f + 4f * a;
            }
        }

        static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        public static EnemyTier Classify(EnemySample sample)
        {
            // Boss-group members, champions and horde groups are Boss tier whatever their elite status.
            if (sample.inBossGroup || sample.isChampion || sample.hordeGroupId != 0) return EnemyTier.Boss;

            // Elite status only matters here; it never lifts an enemy to Boss.
            return sample.isElite || sample.baseMaxHealth >= MidTierBaseHealth ? EnemyTier.Mid : EnemyTier.Normal;
        }

        // Groups with the same slot key share one icon. Each horde group gets its own key, so two
        // packs still count as two warnings; Mithrix's final body shares Mithrix's key.
        public static string SlotKey(EnemySample sample)
        {
            if (sample.hordeGroupId != 0)
            {
                // Keys are cached per horde id so the per-frame path does not build a new string
                // each time. The cache is never cleared.
                if (!hordeKeys.TryGetValue(sample.hordeGroupId, out string key))
                {
                    key = "horde:" + sample.hordeGroupId;
                    hordeKeys[sample.hordeGroupId] = key;
                }
                return key;
            }

            return sample.bodyKey == mithrixFinalBody ? mithrixKey : sample.bodyKey;
        }

        /// <summary>
        /// Static scratch buffers shared by every call; BuildEnemySlots must not run on two threads
        /// or re-enter itself.
        /// </summary>
        static readonly Dictionary<string, int> slotIndex = new Dictionary<string, int>(System.StringComparer.Ordinal);
        static readonly Dictionary<int, string> hordeKeys = new Dictionary<int, string>();
        static readonly List<EnemySlot> grouped = new List<EnemySlot>();
        static readonly SlotOrder slotOrder = new SlotOrder();

        sealed class SlotOrder : IComparer<EnemySlot>
        {
            public int Compare(EnemySlot a, EnemySlot b)
            {
                // Higher tier value first, then larger count, then the key in ordinal order, so
                // the ranking does not shuffle between frames.
                if (a.tier != b.tier) return b.tier.CompareTo(a.tier);
                if (a.count != b.count) return b.count.CompareTo(a.count);
                return string.CompareOrdinal(a.bodyKey, b.bodyKey);
            }
        }

        public static void BuildEnemySlots(IList<EnemySample> enemies, int capacity, List<EnemySlot> result)
        {
            result.Clear();
            grouped.Clear();
            slotIndex.Clear();

            for (int i = 0; i < enemies.Count; i++)
            {
                var sample = enemies[i];
                var tier = Classify(sample);
                string key = SlotKey(sample);

                // Champions outside a horde never enter slotIndex, so two of the same champion
                // make two icons.
                if (sample.isChampion && sample.hordeGroupId == 0)
                {
                    // A champion is always its own icon, never folded into matching normals.
                    grouped.Add(new EnemySlot { tier = tier, bodyKey = key, count = 1 });
                    continue;
                }

                if (slotIndex.TryGetValue(key, out int index))
                {
                    var slot = grouped[index];
                    slot.count++;
                    // A merged slot keeps the highest tier among its members.
                    if (tier > slot.tier) slot.tier = tier;
                    grouped[index] = slot;
                }
                else
                {
                    slotIndex[key] = grouped.Count;
                    grouped.Add(new EnemySlot { tier = tier, bodyKey = key, count = 1 });
                }
            }

            SortSlots();

            // A capacity of 0 or less leaves the result empty, although grouped is still built.
            if (capacity <= 0) return;

            if (grouped.Count <= capacity)
            {
                result.AddRange(grouped);
                return;
            }

            // With 7 slots and capacity 5, 4 slots are shown and the marker carries 3. The marker
            // counts hidden slots, not enemies.
            for (int i = 0; i < capacity - 1; i++) result.Add(grouped[i]);
            result.Add(new EnemySlot
            {
                tier = EnemyTier.Normal,
                isMore = true,
                count = grouped.Count - (capacity - 1)
            });
        }

        // Insertion sort keeps the hot path allocation-free and is stable for equal rankings.
        static void SortSlots()
        {
            for (int i = 1; i < grouped.Count; i++)
            {
                var current = grouped[i];
                int j = i - 1;
                while (j >= 0 && slotOrder.Compare(grouped[j], current) > 0)
                {
                    grouped[j + 1] = grouped[j];
                    j--;
                }
                grouped[j + 1] = current;
            }
        }

        // Reserves the final team icon for a +N overflow marker.
        public static int VisibleTeamCount(int players, int capacity, out int hidden)
        {
            // A capacity of 0 or less shows every player. With 6 players and capacity 4, 3 are
            // shown and 3 are hidden.
            if (players <= capacity || capacity <= 0)
            {
                hidden = 0;
                return players;
            }

            hidden = players - (capacity - 1);
            return capacity - 1;
        }

        public static void TierProgress(float ambientLevel, float levelsPerSegment, int segmentCount,
            out int index, out float fraction)
        {
            if (levelsPerSegment <= 0f || segmentCount <= 0)
            {
                index = 0;
                fraction = 0f;
                return;
            }

            // The last segment holds full once it is reached.
            float progress = (ambientLevel - 1f) / levelsPerSegment;
            // Level 1 is the start. With 5 levels per segment, level 8 gives progress 1.4, so
            // index 1 and fraction 0.4.
            index = System.Math.Max(0, System.Math.Min(segmentCount - 1, (int)System.Math.Floor(progress)));
            fraction = index == segmentCount - 1 ? 1f : System.Math.Max(0f, System.Math.Min(1f, progress - index));
        }

        public static float SecondsToNextTier(float ambientLevel, float levelsPerSegment, int index, int segmentCount, float levelsPerSecond)
        {
            if (index >= segmentCount - 1 || levelsPerSecond <= 0f) return -1f;
            // Segment index + 1 begins at level 1 + (index + 1) * levelsPerSegment. A result of -1
            // means no next tier or no level growth.
            return System.Math.Max(0f, (1f + (index + 1) * levelsPerSegment - ambientLevel) / levelsPerSecond);
        }

        public static string FormatClock(float seconds)
        {
            // Negative time shows as 00:00. 3725 s reads 1:02:05, and 125 s reads 02:05.
            int total = System.Math.Max(0, (int)System.Math.Floor(seconds));
            int hours = total / 3600;
            int minutes = (total / 60) % 60;
            int secs = total % 60;

            return hours > 0
                ? hours + ":" + minutes.ToString("00") + ":" + secs.ToString("00")
                : minutes.ToString("00") + ":" + secs.ToString("00");
        }

        // Parses one glyph set out of the shared atlas description: for each "c" the source rect
        // (x, y from the top-left of the sheet), pixel width, and advance in pixels.
        public static Dictionary<char, float[]> ParseGlyphSet(string json, string set)
        {
            var result = new Dictionary<char, float[]>();
            var header = Regex.Match(json, "\"" + Regex.Escape(set) + "\"\\s*:\\s*\\{");
            if (!header.Success) return result;

            // The set ends at the first '}' after its header, so a set's object must hold no
            // nested braces.
            int end = json.IndexOf('}', header.Index + header.Length);
            if (end < 0) return result;

            // Keys are single characters; an escaped key such as \" does not match and is skipped.
            var entries = Regex.Matches(json.Substring(header.Index, end - header.Index),
                @"""(.)""\s*:\s*\[\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*([\d.]+)\s*\]");
            foreach (Match entry in entries)
                result[entry.Groups[1].Value[0]] = new[]
                {
                    Num(entry.Groups[2].Value), Num(entry.Groups[3].Value),
                    Num(entry.Groups[4].Value), Num(entry.Groups[5].Value)
                };

            return result;
        }

        // Reads a top-level numeric entry out of the atlas description.
        public static float ParseJsonNumber(string json, string key, float fallback)
        {
            // Only digits are captured, so 84.5 reads as 84 and a negative value falls back.
            var match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)");
            return match.Success ? Num(match.Groups[1].Value) : fallback;
        }

        static float Num(string text)
        {
            // Parsing with the invariant culture keeps '.' as the decimal point in any locale.
            return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        // The line's own set wins; otherwise the symbol set, and an Oracle line falls back to Pulp.
        public static GlyphFont GlyphSource(char c, bool pulp, ICollection<char> pulpSet, ICollection<char> oracleSet, ICollection<char> symbolSet)
        {
            if (pulp ? pulpSet.Contains(c) : oracleSet.Contains(c)) return pulp ? GlyphFont.Pulp : GlyphFont.Oracle;
            if (symbolSet.Contains(c)) return GlyphFont.Symbol;
            return !pulp && pulpSet.Contains(c) ? GlyphFont.Pulp : GlyphFont.None;
        }

        // Mithrix's earlier body does not count; a horde group counts on the defeat that empties it.
        public static bool CountsAsBossKill(string bodyKey, bool isChampion, bool inBossGroup,
            int hordeGroupId, bool hordeGroupNowDefeated)
        {
            // The first Mithrix body never counts; only the final body scores.
            if (bodyKey == mithrixKey) return false;
            // A horde member counts only on the defeat that empties its group.
            if (hordeGroupId != 0) return hordeGroupNowDefeated;
            return inBossGroup || isChampion;
        }
    }
}

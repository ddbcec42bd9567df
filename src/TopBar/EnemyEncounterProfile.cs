using RoR2;
using ShivMod.Modules;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.TopBar
{
    /// <summary>Everything the enemy read needs from the game, in one place.</summary>
    public struct EnemySample
    {
        public string bodyKey;
        public bool isChampion;
        public bool inBossGroup;
        /// <summary>
        /// Kept as an int so enemies from the same horde can be grouped.
        /// </summary>
        public int hordeGroupId;
        public bool isElite;
        public float baseMaxHealth;
    }

    /// <summary>One icon on the strip.</summary>
    public struct EnemySlot
    {
        public string bodyKey;
        public EnemyTier tier;
        public int count;
        /// <summary>
        /// Marks a slot that stands for enemies past the ones the strip can show.
        /// </summary>
        public bool isMore;
    }

    public enum EnemyTier { Normal, Mid, Boss }
}

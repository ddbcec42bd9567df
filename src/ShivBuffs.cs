using R2API;
using RoR2;
using UnityEngine;
using ShivMod.Modules;
using System.Linq;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Creates Shiv's buffs and hooks the stat pass that turns the serrated knife slow buff into an
    /// actual slow.
    /// </summary>
    public static class ShivBuffs
    {
        public static BuffDef armorBuff;
        public static BuffDef serratedKnifeSlowBuff;
        public static BuffDef fullRageVisualBuff;
        // Hidden sync buffs: their ordinary BuffDef count carries the state to clients.
        public static BuffDef rageSyncBuff;
        public static BuffDef deferredDamageSyncBuff; // >0 stacks = target has deferred damage

        // Serrated Knives' move speed slow, applied through RecalculateStats via a static hook.
        public const float serratedKnifeSlowFraction = 0.28f;
        /// <summary>
        /// Keeps a repeated Init from subscribing the hook twice, which would subtract the slow
        /// twice.
        /// </summary>
        private static bool statHookInstalled;

        // Shiv-owned state buffs are hidden and kept away from items.
        private static BuffDef CreateSyncBuff(string name)
        {
            BuffDef buff = Content.CreateAndAddBuff(name, null, UnityEngine.Color.white, canStack: true, isDebuff: false);
            ExcludeFromItems(buff);
            return buff;
        }

        /// <summary>
        /// Hidden from the buff bar, ignored by Growth Nectar, and skipped by item rolls and
        /// Noxious Thorns.
        /// </summary>
        private static void ExcludeFromItems(BuffDef buff)
        {
            buff.isHidden = true;
            buff.ignoreGrowthNectar = true;
            buff.flags |= BuffDef.Flags.DisabledForItemRoll | BuffDef.Flags.ExcludeFromNoxiousThorns;
        }
        public static void Init(AssetBundle assetBundle)
        {
            armorBuff = Content.CreateAndAddBuff("ShivArmorBuff",
                LegacyResourcesAPI.Load<BuffDef>("BuffDefs/HiddenInvincibility").iconSprite,
                Color.white,
                false, false);

            var slowBase = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Slow50");
            // If Slow50 fails to load, the slow buff is created without an icon instead of
            // throwing.
            var slowIcon = slowBase != null ? slowBase.iconSprite : null;
            serratedKnifeSlowBuff = Content.CreateAndAddBuff("ShivSerratedKnifeSlow",
                slowIcon,
                new Color(0.75f, 0.08f, 0.05f, 1f),  // reddish-crimson, reads as "bleed slow", not grey vanilla slow
                false,
                true);
            fullRageVisualBuff = Content.CreateAndAddBuff("ShivFullRageVisual",
                null,
                new Color(1f, 0.2f, 0.25f),
                false, false);
            ExcludeFromItems(fullRageVisualBuff);

            // Sync buffs carry state as stack counts, so they are created stackable.
            rageSyncBuff = CreateSyncBuff("ShivRageSync");
            deferredDamageSyncBuff = CreateSyncBuff("ShivDeferredDamageSync");

            if (!statHookInstalled)
            {
                statHookInstalled = true;
                RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            }
        }

        private static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender == null || serratedKnifeSlowBuff == null)
            {
                return;
            }
            // Every body, client and server: the buff is replicated, so the slow always reflects the current target.
            if (sender.HasBuff(serratedKnifeSlowBuff))
            {
                // Stacks don't deepen the slow, because HasBuff only checks presence. Alone it
                // takes the multiplier from 1.0 to 0.72.
                args.moveSpeedMultAdd -= serratedKnifeSlowFraction;
            }
        }
    }
}

// Stand-in for the helper library R2API (stat hook): plain replacement so ShivMod runs here.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    // Subscribers add to the coefficients of a body's stats; the game's stat math (CharacterBody.RecalculateStats)
    // asks for them with StubCollect(body) and applies them in the library's formulas:
    //   stat = (base + level * (perLevel + levelXAdd) + baseXAdd) * (1 + xMultAdd)   (health, shield, regen, damage, speeds, jump)
    //   moveSpeed also / (1 + moveSpeedReductionMultAdd), attackSpeed / (1 + attackSpeedReductionMultAdd),
    //   armor += armorAdd, crit += critAdd, critMultiplier += critDamageMultAdd,
    //   cooldowns * (1 + cooldownMultAdd) (and the per-slot ones) minus cooldownReductionAdd seconds.
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        public static StatHookEventArgs StubCollect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            var handlers = GetStatCoefficients;
            if (handlers == null) return args;
            foreach (StatHookEventHandler handler in handlers.GetInvocationList())
            {
                try { handler(body, args); }
                catch (Exception e) { Debug.LogError("[R2API] A GetStatCoefficients handler failed: " + e); }
            }
            return args;
        }

        public partial class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, levelHealthAdd;
            public float baseShieldAdd, shieldMultAdd, levelShieldAdd;
            public float baseRegenAdd, regenMultAdd, levelRegenAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, levelMoveSpeedAdd, sprintSpeedAdd;
            public int moveSpeedRootCount;
            public float baseJumpPowerAdd, jumpPowerMultAdd, levelJumpPowerAdd;
            public float baseDamageAdd, damageMultAdd, levelDamageAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd, levelAttackSpeedAdd;
            public float critAdd, levelCritAdd, critDamageMultAdd;
            public float armorAdd, levelArmorAdd;
            public float cooldownMultAdd, cooldownReductionAdd;
            public float primaryCooldownMultAdd, secondaryCooldownMultAdd, utilityCooldownMultAdd, specialCooldownMultAdd;
            public float barrierDecayMultAdd, baseCurseAdd;
        }
    }
}

/*
 * Exposes Shiv's Serrated Knives and Slice and Dice damage coefficients as config values that grow
 * with the attacker's level. The four config entries are bound on the first read of any property.
 * Each property clamps negative values to zero. Knife and Slice pass the base, the level and the
 * strength to ShivScalingMath.Coefficient.
 */
using BepInEx.Configuration;
using RoR2;
using ShivMod.Modules;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivSkillScaling
    {
        private static ConfigEntry<float> knifeBase;
        private static ConfigEntry<float> sliceBase;
        private static ConfigEntry<float> strength;
        private static ConfigEntry<float> sliceStrength;

        // Bound lazily on first read so the values only appear once Shiv's skills are actually in use.
        private static void Bind()
        {
            // strength is bound last, so once it is non-null all four entries exist and every
            // later read returns at once.
            if (strength != null)
            {
                return;
            }
            // Both skills scale with level (strength x sqrt(level - 1)).
            sliceStrength = Config.MyConfig.Bind(
                "Shiv Balance",
                "Slice and Dice level scaling",
                ShivScalingMath.DefaultSliceStrength,
                "Extra Slice and Dice damage as Shiv levels, on top of his normal damage growth: x (1 + this x square root of levels gained). 0.06: +6% at level 2, +18% at level 10, +26% at level 20. 0 = off."
            );
            knifeBase = Config.MyConfig.Bind(
                "Shiv Balance",
                "Serrated Knives damage",
                ShivScalingMath.DefaultKnifeBase,
                "Knife damage coefficient at level 1 (2.2 = 220%). Grows with the level scaling below."
            );
            sliceBase = Config.MyConfig.Bind(
                "Shiv Balance",
                "Slice and Dice damage",
                ShivScalingMath.DefaultSliceBase,
                "Slice and Dice damage coefficient at level 1 (7.2 = 720%). Grows with the level scaling below."
            );
            strength = Config.MyConfig.Bind(
                "Shiv Balance",
                "Serrated Knives level scaling",
                ShivScalingMath.DefaultStrength,
                "Extra Serrated Knives damage as Shiv levels, on top of his normal damage growth: x (1 + this x square root of levels gained). 0.12: +12% at level 2, +36% at level 10, +52% at level 20. 0 = off."
            );
        }

        /// <summary>
        /// A configured -1 reads as 0 and gives a zero coefficient, and Coefficient clamps the base
        /// again.
        /// </summary>
        public static float KnifeBase { get { Bind(); return Mathf.Max(0f, knifeBase.Value); } }
        public static float SliceBase { get { Bind(); return Mathf.Max(0f, sliceBase.Value); } }
        public static float Strength { get { Bind(); return Mathf.Max(0f, strength.Value); } }
        public static float SliceStrength { get { Bind(); return Mathf.Max(0f, sliceStrength.Value); } }

        private static float Level(CharacterBody body)
        {
            // A null body counts as level 1, so LevelFactor returns 1 and the base coefficient is
            // used unscaled.
            return body != null ? body.level : 1f;
        }

        // Coefficients scale with the attacker's own level via RoR2's vanilla sqrt curve
        // (ShivScalingMath.LevelFactor).
        public static float Knife(CharacterBody body)
        {
            // With the defaults at level 10: sqrt(9) = 3, so the factor is 1 + 0.12 × 3 = 1.36 and
            // the coefficient is 2.2 × 1.36 = 2.992.
            return ShivScalingMath.Coefficient(KnifeBase, Level(body), Strength);
        }

        // Slice and Dice: configurable base (default 7.2) grown by its own level curve.
        public static float Slice(CharacterBody body)
        {
            // With the defaults at level 5: sqrt(4) = 2, so the factor is 1.12 and the coefficient
            // is 7.2 × 1.12 = 8.064.
            return ShivScalingMath.Coefficient(SliceBase, Level(body), SliceStrength);
        }
    }
}

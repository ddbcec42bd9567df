using System;

namespace ShivMod.Survivors.Shiv
{
    // Shiv's damage scaling as pure math, so it can be used without the game.
    public static class ShivScalingMath
    {
        public const float DefaultKnifeBase = 2.2f;
        public const float DefaultSliceBase = 7.20f;
        public const float DefaultStrength = 0.12f;
        // 6% of sqrt(level-1): +6% at level 2 ... +26% at level 20.
        public const float DefaultSliceStrength = 0.06f;

        // Shiv levels with the same vanilla curve RoR2 uses for enemies and allies:
        // multiplier = 1 + strength * sqrt(level - 1). It depends only on the in-run level.
        public static float LevelFactor(float level, float strength)
        {
            float above = level - 1f;
            // Levels at or below 1, or a non-positive strength, give exactly 1. The curve never
            // shrinks damage and never takes the root of a negative.
            if (above <= 0f || strength <= 0f)
            {
                return 1f;
            }
            return 1f + strength * (float)Math.Sqrt(above);
        }

        public static float Coefficient(float baseCoefficient, float level, float strength)
        {
            // A negative base clamps to 0. Example: base 2.2, level 10, strength 0.12 gives 2.2 *
            // 1.36 = 2.992.
            return Math.Max(0f, baseCoefficient) * LevelFactor(level, strength);
        }

        // RoR2 projectile damage also inherits the attacker's level stat: baseDamage * (1 + 0.2 * (level - 1)).
        public static float DamageStat(float baseDamage, float level)
        {
            // Level 11: 1 + 0.2 * 10 = 3 times base. Levels below 1 count as 1.
            return baseDamage * (1f + 0.2f * Math.Max(0f, level - 1f));
        }
    }
}

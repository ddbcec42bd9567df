using System;

namespace ShivMod.Survivors.Shiv.Components
{
    public static class ShivKillingBlowLock
    {
        private const float killableBonus = 1000f;

        /// <summary>Returns -1 when the candidate sits outside the cone or range; lower scores are preferred.</summary>
        public static float Score(float angleDegrees, float distance, bool killable,
            float coneDegrees, float range)
        {
            // A zero or negative cone rejects every candidate.
            if (coneDegrees <= 0f || angleDegrees > coneDegrees || distance > range) return -1f;
            // An angle in degrees outweighs the range-normalised distance, which adds at most 1,
            // so the angle mostly decides the order.
            float score = angleDegrees + distance / Math.Max(range, 0.01f);
            // The 1000 penalty ranks every killable target within the cone ahead of any
            // non-killable one.
            return killable ? score : score + killableBonus;
        }
    }
}

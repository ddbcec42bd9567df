/*
 * Holds the Shiv's skill tuning numbers, grouped by skill. They are const values, which the
 * compiler writes straight into every place that reads them.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivStaticValues
    {
        public const int bustedFlushPelletCount = 6;
        public const float bustedFlushDamageCoefficient = 0.55f;
        public const float bustedFlushProcCoefficient = 0.6f;
        public const float bustedFlushMaxSpread = 4f;

        public const float knifeDamageCoefficient = 2.5f;

        public const float sliceAndDiceDamageCoefficient = 8f;
        public const float sliceAndDiceCooldownRefundPerHit = 0.5f;
        public const float sliceAndDiceMaxCooldownRefund = 2f;

        public const float killingBlowDamageCoefficient = 10f;
        public const float killingBlowExecuteThreshold = 0.25f;

    }
}

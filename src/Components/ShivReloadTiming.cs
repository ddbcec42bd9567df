/*
 * Converts between positions in a fixed-length reload clip and real elapsed time for a requested
 * reload duration. Rates gives each segment a rate in real seconds per clip second. RealTime walks
 * the segments forward to turn clip time into real time, and ClipTime runs the same walk in
 * reverse.
 */
using System;

namespace ShivMod.Survivors.Shiv.Components
{
    public static class ShivReloadTiming
    {
        public const float clipLength = 1.3333f;
        public const float midClipTime = 0.48f;
        public const float endClipTime = 0.9f;

        /// <summary>
        /// Segment i runs from bounds[i] to bounds[i + 1], so bounds holds one more entry than
        /// action; action marks segments kept at normal speed in long reloads.
        /// </summary>
        static readonly float[] bounds = { 0f, 0.4f, 0.48f, 0.75f, 0.9f, 1.05f, clipLength };
        static readonly bool[] action = { true, false, true, false, true, true };

        static void Rates(float duration, out float actionRate, out float calmRate)
        {
            float actionSpan = 0f, calmSpan = 0f;
            for (int i = 0; i < action.Length; i++)
            {
                float span = bounds[i + 1] - bounds[i];
                if (action[i]) actionSpan += span;
                else calmSpan += span;
            }
            // Short reloads scale every segment evenly. Longer ones keep action segments (about
            // 1.103 s) at rate 1 and stretch only the 0.23 s of calm segments, so a 2 s reload
            // gives a calmRate of about 3.9.
            if (duration <= clipLength) actionRate = calmRate = duration / clipLength;
            else
            {
                actionRate = 1f;
                calmRate = (duration - actionSpan) / calmSpan;
            }
        }

        public static float RealTime(float clipTime, float duration)
        {
            Rates(duration, out float actionRate, out float calmRate);
            float wall = 0f;
            for (int i = 0; i < action.Length; i++)
            {
                float from = bounds[i], to = bounds[i + 1];
                if (clipTime <= from) break;
                wall += (Math.Min(clipTime, to) - from) * (action[i] ? actionRate : calmRate);
            }
            return wall;
        }

        public static float ClipTime(float realTime, float duration)
        {
            Rates(duration, out float actionRate, out float calmRate);
            float wall = 0f;
            for (int i = 0; i < action.Length; i++)
            {
                float rate = action[i] ? actionRate : calmRate;
                float segmentWall = (bounds[i + 1] - bounds[i]) * rate;
                if (realTime <= wall + segmentWall) return bounds[i] + (realTime - wall) / rate;
                wall += segmentWall;
            }
            // Real times past the whole scaled clip clamp to the clip's end.
            return clipLength;
        }
    }
}

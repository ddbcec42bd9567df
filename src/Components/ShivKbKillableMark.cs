/*
 * Draws a floating marker on a living CharacterBody: a flat ring of pulsing segments at its feet,
 * and above its body a vertical beam with a fainter haze. Spawn creates a standalone GameObject,
 * sizes the effect from the target's bestFitRadius and builds up to four ribbons. Every LateUpdate
 * then rebuilds the ring and beam geometry from the target's current position. The point, width
 * and colour lists are shared scratch buffers, refilled before each ribbon's Build call. The mark
 * destroys itself and its ribbons once the target is gone or dead.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public sealed class ShivKbKillableMark : MonoBehaviour
    {
        private const int ringPoints = 30;
        private const float ringLife = 2f;
        private const float ringRate = 30f;
        private const float beamLength = 250f;

        private CharacterBody target;
        private float scale;
        private float age;
        private ShivKbRibbon ringBase, ringGlow, beam, beamHaze;
        private float[] ringWidth;
        private readonly List<Vector3> points = new List<Vector3>(), sides = new List<Vector3>();
        private readonly List<float> widths = new List<float>();
        private readonly List<Color> colors = new List<Color>();
        private readonly float[] alphas = new float[ringPoints + 1];
        private static readonly float[] ringAlpha = { 0f, 0f, 212f / 1000f, 1f, 538f / 1000f,
            234f / 1000f, 857f / 1000f, 0f, 1f, 0f };

        public static ShivKbKillableMark Spawn(CharacterBody target)
        {
            if (target == null) return null;
            var host = new GameObject("Shiv Killing Blow killable mark");
            var mark = host.AddComponent<ShivKbKillableMark>();
            mark.target = target;
            // Scale follows body size within 0.5 to 5: a bestFitRadius of 3 gives 2.5, and a
            // radius of 0.3 is raised to 0.5.
            mark.scale = Mathf.Clamp(target.bestFitRadius / 1.2f, 0.5f, 5f);
            mark.Build();
            return mark;
        }

        private void Build()
        {
            var solid = ShivKbFx.Material("shiv_kb_beam_jagged.png", false, 1f);
            var glow = ShivKbFx.Material("shiv_kb_beam_jagged.png", true, 1.8000001f);
            var noise = ShivKbFx.Material("shiv_kb_noise_ethereal.png", true, 1.8000001f);
            var haze = ShivKbFx.Material("shiv_kb_noise_ethereal.png", true, 1f);
            if (solid != null) ringBase = new ShivKbRibbon(transform, "Ring base", solid);
            if (glow != null) ringGlow = new ShivKbRibbon(transform, "Ring glow", glow);
            if (noise != null) beam = new ShivKbRibbon(transform, "Beam", noise);
            if (haze != null) beamHaze = new ShivKbRibbon(transform, "Beam haze", haze);
            // One random width per ring point, fixed for the mark's life, gives the ring a ragged
            // outline that does not flicker.
            ringWidth = new float[ringPoints];
            for (int i = 0; i < ringPoints; i++)
                ringWidth[i] = Random.Range(5f, 7f) * 2f * ShivKbFx.Unit * scale;
        }

        private void LateUpdate()
        {
            // Checked before any geometry is built, so a destroyed or dead target never feeds
            // positions into the ribbons.
            if (target == null || target.healthComponent == null || !target.healthComponent.alive)
            {
                Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            Ring();
            Beam();
        }

        private void Ring()
        {
            Vector3 center = target.footPosition + Vector3.up * (4f * ShivKbFx.Unit);
            float radius = 25f * ShivKbFx.Unit * scale;
            points.Clear(); widths.Clear(); colors.Clear(); sides.Clear();
            // Runs ringPoints + 1 times; the modulo makes the last pass reuse point 0, so the ring
            // closes on itself.
            for (int i = 0; i <= ringPoints; i++)
            {
                int point = i % ringPoints;
                float angle = point / ringRate * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                points.Add(center + outward * radius);
                sides.Add(outward);
                // Point p lags point 0 by p/30 seconds, so a pulse travels once round the ring
                // each second. The loop sums pulses still within ringLife, so up to two overlap,
                // and skips any whose t exceeds age because it has not started yet. At age 0.5,
                // point 0 adds one sample at t/ringLife = 0.25, and point 15 adds one at 0.
                float pulseAge = Mathf.Repeat(age - point / ringRate, 1f);
                float sum = 0f;
                for (float t = pulseAge; t < ringLife; t += 1f)
                    if (t <= age) sum += ShivKbFx.Curve(ringAlpha, t / ringLife);
                alphas[i] = Mathf.Clamp01(sum);
                widths.Add(ringWidth[point] * 1.2f);
            }
            if (ringBase != null)
            {
                for (int i = 0; i <= ringPoints; i++)
                    colors.Add(ShivKbFx.Rgb(173f, 30f, 17f, alphas[i]));
                ringBase.Build(points, widths, colors, 150f * ShivKbFx.Unit * scale, 0f, sides);
            }
            if (ringGlow != null)
            {
                colors.Clear();
                for (int i = 0; i <= ringPoints; i++)
                {
                    // The glow reuses the base widths scaled down: ringWidth × 1.2 × 5/12 comes to
                    // half the stored width.
                    widths[i] *= 5f / 12f;
                    colors.Add(ShivKbFx.Rgb(255f, 30f, 30f, alphas[i]));
                }
                ringGlow.Build(points, widths, colors, 150f * ShivKbFx.Unit * scale, 0f, sides);
            }
        }

        private void Beam()
        {
            Vector3 bottom = target.corePosition + Vector3.up * (target.bestFitRadius * 0.5f);
            // Length is capped at twice bestFitRadius and grows from zero to full over the first
            // 0.05 seconds of age; width is at most half the length, then doubled.
            float length = Mathf.Min(beamLength * ShivKbFx.Unit * scale, 2f * target.bestFitRadius) * Mathf.Clamp01(age / 0.05f);
            float width = Mathf.Min(45f * ShivKbFx.Unit * scale, length * 0.5f) * 2f;
            if (beam != null)
            {
                Trail(bottom, length, width, ShivKbFx.Rgb(172f, 7f, 7f, 1f), alpha: 1f, tailAlpha: 1f, 8);
                // Trail has just overwritten the lists that Ring filled, so Ring must run before
                // Beam each frame.
                beam.Build(points, widths, colors, length, -age, null);
            }
            if (beamHaze != null)
            {
                Trail(bottom, length, width, ShivKbFx.Rgb(144f, 140f, 137f, 1f), alpha: 0.5f, tailAlpha: 0f, 8);
                beamHaze.Build(points, widths, colors, length, -age * 0.5f, null);
            }
        }

        /// <summary>
        /// Fills the shared lists with segments + 1 evenly spaced points going straight up from
        /// bottom. Width grows from 60% at the bottom to full at the top. Alpha blends from alpha
        /// to alpha × tailAlpha and fades in over the lowest quarter, so the bottom point is
        /// transparent; for the haze at fraction 0.5 this gives 0.5 × 0.5 × 1 = 0.25.
        /// </summary>
        private void Trail(Vector3 bottom, float length, float width, Color color, float alpha, float tailAlpha, int segments)
        {
            points.Clear(); widths.Clear(); colors.Clear();
            for (int i = 0; i <= segments; i++)
            {
                float fraction = i / (float)segments;
                points.Add(bottom + Vector3.up * (length * fraction));
                widths.Add(width * Mathf.Lerp(0.6f, 1f, fraction));
                Color c = color;
                c.a = alpha * Mathf.Lerp(1f, tailAlpha, fraction) * Mathf.Clamp01(fraction * 4f);
                colors.Add(c);
            }
        }

        /// <summary>
        /// Ribbons whose material failed to load were never created and are skipped.
        /// </summary>
        private void OnDestroy()
        {
            if (ringBase != null) ringBase.Destroy();
            if (ringGlow != null) ringGlow.Destroy();
            if (beam != null) beam.Destroy();
            if (beamHaze != null) beamHaze.Destroy();
        }
    }
}

/*
 * Two target effects built from ribbons and sprites. ShivKbAimArc is a long-lived object that,
 * each frame Show is called, lays a straight ribbon between two positions with a brightness pulse
 * repeating every second from the first Show; Hide disables it and restarts the pulse.
 * ShivKbKillableBurst is spawned on a target, follows its core transform, and for about 0.79 s
 * draws red flares twice, a faint glow copy behind a brighter front copy, plus a horizontal ring
 * that shrinks and rises above the target's feet. Each type releases its meshes through Destroy or
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // One straight player-to-target beam, white dashes creeping toward the target.
    public sealed class ShivKbAimArc
    {
        /// <summary>
        /// Both tables are sampled through ShivKbFx.Curve with inputs from 0 to 1: alongAlpha by
        /// position along the beam, pulse by the phase within each second.
        /// </summary>
        private static readonly float[] alongAlpha = { 0f, 0f, 0.033f, 0.113f, 0.137f, 1f, 0.854f, 1f, 0.965f, 0.057f, 1f, 0f };
        private static readonly float[] pulse = { 0f, 0.35f, 0.103f, 0.403f, 0.506f, 1f, 0.907f, 0.382f, 1f, 0.35f };
        private const int count = 32;
        private readonly ShivKbRibbon ribbon;
        private readonly GameObject root;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<float> widths = new List<float>();
        private readonly List<Color> colors = new List<Color>();
        /// <summary>
        /// A negative value means hidden; the first Show after Hide records a new start time, so
        /// the pulse begins again from phase 0.
        /// </summary>
        private float shownAt = -1f;

        public ShivKbAimArc()
        {
            root = new GameObject("Shiv Killing Blow aim arc");
            // The root survives scene loads, so the owner has to call Destroy to remove it.
            Object.DontDestroyOnLoad(root);
            var material = ShivKbFx.Material("shiv_kb_beam_generic2.png", true, 1.2f);
            if (material != null) ribbon = new ShivKbRibbon(root.transform, "Arc", material);
        }

        public void Show(Vector3 from, Vector3 to)
        {
            if (ribbon == null) return;
            if (shownAt < 0f) shownAt = Time.time;
            // Repeat turns the time since the first Show into a phase from 0 to 1 that wraps every
            // second.
            float pulseAlpha = ShivKbFx.Curve(pulse, Mathf.Repeat(Time.time - shownAt, 1f));
            points.Clear();
            widths.Clear();
            colors.Clear();
            for (int i = 0; i < count; i++)
            {
                // Dividing by count − 1 makes the first and last of the 32 points land exactly on
                // from and to.
                float t = i / (float)(count - 1);
                points.Add(Vector3.Lerp(from, to, t));
                widths.Add(0.1524f);
                colors.Add(new Color(1f, 1f, 1f, ShivKbFx.Curve(alongAlpha, t) * pulseAlpha));
            }
            ribbon.renderer.enabled = true;
            ribbon.Build(points, widths, colors, 5.08f, -Time.time * 0.5f, null);
        }

        /// <summary>
        /// Keeps the object and mesh for reuse and only stops rendering.
        /// </summary>
        public void Hide()
        {
            shownAt = -1f;
            if (ribbon != null) ribbon.renderer.enabled = false;
        }

        public void Destroy()
        {
            if (ribbon != null) ribbon.Destroy();
            if (root != null) Object.Destroy(root);
        }
    }

    // Stuck on the target; lasts as long as the tube above it.
    public sealed class ShivKbKillableBurst : MonoBehaviour
    {
        private static readonly float[] flareSize = { 0f, 0f, 0.132f, 1.875f, 0.448f, 2f, 1f, 0f };
        private static readonly float[] flareAlpha = { 0f, 1f, 0.118f, 1f, 0.459f, 0f, 1f, 0f };

        private static readonly float[] tubeAlongAlpha = { 0f, 0f, 0.107f, 1f, 0.895f, 1f, 1f, 0f };
        private static readonly float[] tubeAgeAlpha = { 0f, 0f, 0.036f, 1f, 0.264f, 1f, 0.75f, 0.186f, 1f, 0f };
        private static readonly float[] tubeWidth = { 0f, 1f, 0.097f, 2.131f, 0.319f, 2.858f, 0.71f, 3f, 1f, 3f };
        /// <summary>
        /// These static brightness values are passed to ShivKbFx.Material when a burst is built.
        /// </summary>
        public static float burstGlowBrightness = 0.6f;
        public static float burstFlareBrightness = 1.2f;

        public static float burstTubeBrightness = 1f;
        private const int flareCount = 16;
        private const int tubeCount = 33;
        private const float tubeLife = 0.7875f;
        private Transform anchor;
        private float scale;
        private float age;
        private float footOffset;
        private float bodyHeight;
        private Flare[] flares;
        private ShivKbSprites glow;
        private ShivKbSprites flare;
        private ShivKbRibbon tube;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<float> widths = new List<float>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector3> sides = new List<Vector3>();

        public static void Spawn(RoR2.CharacterBody target)
        {
            if (target == null) return;
            var host = new GameObject("Shiv Killing Blow killable");
            var fx = host.AddComponent<ShivKbKillableBurst>();
            fx.anchor = target.coreTransform != null ? target.coreTransform : target.transform;
            // Size factor from the target's radius, clamped to 0.5 to 5, e.g. radius 3 gives 2.5,
            // and radius 0.3 gives 0.25, which is raised to 0.5.
            fx.scale = Mathf.Clamp(target.bestFitRadius / 1.2f, 0.5f, 5f);
            // Height of the feet relative to the anchor at spawn, negative when the feet are below
            // it; later frames add this to the moving anchor to find the feet again.
            fx.footOffset = target.footPosition.y - fx.anchor.position.y;
            // Caps the ring's thickness and height in UpdateTube so small targets aren't dwarfed.
            fx.bodyHeight = 2f * target.bestFitRadius;
            host.transform.position = fx.anchor.position;
            fx.Build(target.bestFitRadius);
        }

        private void Build(float bodyRadius)
        {
            var glowMat = ShivKbFx.Material("shiv_execute_glow.png", true, burstGlowBrightness);
            var flareMat = ShivKbFx.Material("shiv_kb_flare_plasma.png", true, burstFlareBrightness);
            var tubeMat = ShivKbFx.Material("shiv_kb_tube_voronoi.png", true, burstTubeBrightness);
            // Glow and flares fade out once a sprite spans 20% to 30% of the screen height, as
            // happens when the camera is close.
            if (glowMat != null) glow = new ShivKbSprites(transform, "Body glow", glowMat) { startFadeSize = 0.2f, endFadeSize = 0.3f };
            if (flareMat != null) flare = new ShivKbSprites(transform, "Body flares", flareMat) { startFadeSize = 0.2f, endFadeSize = 0.3f };
            if (tubeMat != null) tube = new ShivKbRibbon(transform, "Tube", tubeMat);
            flares = new Flare[flareCount];
            for (int i = 0; i < flareCount; i++)
            {
                flares[i] = new Flare
                {
                    offset = Random.insideUnitSphere * (bodyRadius * 0.6f),
                    life = Random.Range(0.5f, 0.75f),
                    radius = Mathf.Min(Random.Range(15f, 20f) * 0.5f * 2f * ShivKbFx.Unit * scale, bodyRadius / 3f),
                    alpha = Random.Range(127.5f, 255f) / 255f,
                    roll = Random.Range(0f, 360f),
                    color = ShivKbFx.Rgb(Random.Range(242f, 250f), Random.Range(37f, 70f), Random.Range(37f, 70f), 1f)
                };
            }
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // Lifetime is max(0.75, 0.7875) = 0.7875 s, which outlasts every flare (at most 0.75
            // s); the burst also ends as soon as the target's transform is destroyed.
            if (anchor == null || age >= Mathf.Max(0.75f, tubeLife))
            {
                Destroy(gameObject);
                return;
            }
            Vector3 center = anchor.position;
            if (glow != null) glow.Begin();
            if (flare != null) flare.Begin();
            Color blood = ShivKbFx.Rgb(97f, 85f, 68f, 1f);
            for (int i = 0; i < flares.Length; i++)
            {
                Flare particle = flares[i];
                float life = age / particle.life;
                if (life >= 1f) continue;
                // Flares rise along a quadratic curve in age, so they drift upward faster as they
                // age.
                Vector3 position = center + particle.offset + Vector3.up * (0.0635f * scale * age * age);
                float size = particle.radius * 2f * ShivKbFx.Curve(flareSize, life);
                // Colour moves toward the darker tone over the second half of life while alpha
                // falls linearly to zero over the same half.
                Color color = Color.Lerp(particle.color, blood, Mathf.Clamp01((life - 0.5f) / 0.5f));
                color.a = particle.alpha * Mathf.Clamp01((1f - life) / 0.5f);
                if (glow != null)
                {
                    var background = color;
                    // The glow copy is drawn at 20% alpha; only the front copy is shaped by the
                    // flareAlpha curve.
                    background.a *= 0.2f;
                    glow.Add(position, size, particle.roll, background, new Rect(0f, 0f, 1f, 1f));
                }
                if (flare != null)
                {
                    var front = color;
                    front.a *= ShivKbFx.Curve(flareAlpha, life);
                    flare.Add(position, size, particle.roll, front, new Rect(0f, 0f, 1f, 1f));
                }
            }
            if (glow != null) glow.End();
            if (flare != null) flare.End();
            if (tube != null) UpdateTube(center);
        }

        private void UpdateTube(Vector3 centre)
        {
            float life = age / tubeLife;
            if (life >= 1f)
            {
                tube.Clear();
                return;
            }
            // The ring radius shrinks linearly from 35 units at age 0 to 3.5 units at 0.7875 s,
            // before scaling; it would reach zero only at 0.875 s.
            float radius = Mathf.Max(0f, 35f - 40f * age) * ShivKbFx.Unit * scale;
            // Height above the feet grows with the square of age.
            float height = (60f + 25f * age * age) * ShivKbFx.Unit * scale;
            float thickness = 1.27f * scale * ShivKbFx.Curve(tubeWidth, life);
            thickness = Mathf.Min(thickness, bodyHeight);
            // Keeps the top edge of the band, height plus half thickness, at or below 1.1 ×
            // bodyHeight.
            height = Mathf.Min(height, bodyHeight * 1.1f - thickness * 0.5f);
            float alpha = ShivKbFx.Curve(tubeAgeAlpha, life);
            // Measured from the feet, so the ring tracks a moving target vertically.
            Vector3 ringCentre = new Vector3(centre.x, centre.y + footOffset + height, centre.z);
            points.Clear();
            widths.Clear();
            colors.Clear();
            sides.Clear();
            for (int i = 0; i < tubeCount; i++)
            {
                // Angles wrap at i = 29, so points 29 to 32 repeat the start of the circle and
                // close the loop, while the along-alpha runs over all 33 points through i / 32.
                float angle = i / 29f * Mathf.PI * 2f;
                points.Add(ringCentre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
                widths.Add(thickness);
                colors.Add(new Color(243f / 255f, 79f / 255f, 95f / 255f, ShivKbFx.Curve(tubeAlongAlpha, i / 32f) * alpha));
                sides.Add(Vector3.up);
            }
            // age is passed as the fifth argument, which changes every frame.
            tube.Build(points, widths, colors, 2.54f * scale, age, null);
        }

        private void OnDestroy()
        {
            if (glow != null) glow.Destroy();
            if (flare != null) flare.Destroy();
            if (tube != null) tube.Destroy();
        }

        private struct Flare
        {
            public Vector3 offset;
            public float life;
            public float radius;
            public float alpha;
            public float roll;
            public Color color;
        }
    }
}

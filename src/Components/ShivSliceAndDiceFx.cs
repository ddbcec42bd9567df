/*
 * Spawns a short flare at the chest when a dash starts, only when DashRuntime.DeadlockTrails is
 * on. It has two ring and two glow sprite particles sharing one size curve and one fading alpha
 * curve, and a point light driven by the same curves each frame.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    public sealed class ShivSliceAndDiceFx : ShivParticleFx {
        private static readonly Color Start = ShivKbFx.Rgb(113f, 189f, 255f, 1f);
        private static readonly Color End = ShivKbFx.Rgb(50f, 88f, 135f, 1f);
        private static readonly float[] SizeX = {0f, 0.096f, 0.411f, 0.968f, 1f};
        private static readonly float[] SizeY = {0f, 0.283f, 0.784f, 1f, 1f};
        private static readonly float[] AlphaX = {0f, 0.142f, 0.376f, 0.814f, 0.961f, 1f};
        private static readonly float[] AlphaY = {1f, 1f, 0.792f, 0.154f, 0f, 0f};
        private const float U = 0.0254f;

        /// <summary>
        /// Piecewise smoothstep between keys. Example for t = 0.5 on the alpha keys: it falls in
        /// 0.376–0.814, InverseLerp gives 0.283, smoothstep gives 0.195, and the result is 0.792 −
        /// 0.638 × 0.195 ≈ 0.668.
        /// </summary>
        private static float Curve(float t, float[] x, float[] y) {
            if (t <= x[0]) return y[0];
            for (int i = 1; i < x.Length; ++i) if (t <= x[i]) return Mathf.Lerp(y[i - 1], y[i], Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(x[i - 1], x[i], t)));
            return y[y.Length - 1];
        }

        public static void DashLine(Vector3 chest, Transform follow) {
            if (!ShivSliceAndDiceDashRuntime.DeadlockTrails) return;
            var fx = Create<ShivSliceAndDiceFx>("Shiv Slice and Dice Dash Line", chest, follow);
            fx.lifetime = 1.05f;
            var ring = fx.AddLayer(Kind.Sprite, "shiv_dash_flare_ring.png", true, 2f, true);
            var glow = fx.AddLayer(Kind.Sprite, "shiv_dash_flare_glow.png", true, 1f, true);
            var glowTint = ShivKbFx.Rgb(135f, 170f, 201f, 1f);
            for (int i = 0; i < 2; ++i) {
                // Random radius of 100–110 U; the glow particle is twice as large and shares the
                // same roll.
                float r = Range(100f, 110f) * U;
                float roll = Range(0f, 360f);
                if (ring != null) {
                    ring.particles.Add(new Particle { position = chest, life = 1f, radius = r, roll = roll, color = Start });
                }
                if (glow != null) {
                    glow.particles.Add(new Particle { position = chest, life = 1f, radius = r * 2f, roll = roll, color = Start * glowTint });
                }
            }

            System.Func<float, Particle, float> sizeFn = (t, p) => Curve(t, SizeX, SizeY);
            if (ring != null) { ring.locked = true; ring.size = sizeFn; ring.color = (t, p) => { var c = Color.Lerp(Start, End, t); c.a = Curve(t, AlphaX, AlphaY); return c; }; }
            if (glow != null) { glow.locked = true; glow.size = sizeFn; glow.color = (t, p) => { var c = Color.Lerp(Start, End, t) * glowTint; c.a = Curve(t, AlphaX, AlphaY) * 0.3f; return c; }; }

            var light = fx.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            float age = 0f;
            // The light's age adds up frame time and clamps at 1, so the light turns off after one
            // second, before the 1.05 lifetime ends; intensity is also scaled by stopFade.
            fx.extras.Add(stopFade => { age += Time.deltaTime; float t = Mathf.Clamp01(age); light.color = Color.Lerp(Start, End, t); light.range = 5.334f * Mathf.Max(0.1f, Curve(t, SizeX, SizeY)); light.intensity = 2f * Curve(t, AlphaX, AlphaY) * stopFade; light.enabled = t < 1f; });
        }
    }
}

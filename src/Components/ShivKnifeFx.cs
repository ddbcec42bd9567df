using System;
using UnityEngine;
using BepInEx.Configuration;

namespace ShivMod.Survivors.Shiv.Components {
    /// <summary>Deadlock-style effects for the serrated knives: the impact streaks, flecks, rings,
    /// endcap sparks and point light, and the baked HDR spiral rope on the knife's ghost.</summary>
    public sealed class ShivKnifeFx : ShivParticleFx {
        /// <summary>
        /// One Deadlock unit, used to turn every unit value below into metres: 150 units/s × 0.0254
        /// = 3.81 m/s.
        /// </summary>
        private const float U = 0.0254f; // one Deadlock unit (an inch) in metres

        public static ConfigEntry<bool> enabledConfig;
        /// <summary>
        /// Reads as on until InitConfig has bound the entry, so Impact still plays effects if it is
        /// called before ApplySpiral.
        /// </summary>
        public static bool Enabled => enabledConfig == null || enabledConfig.Value;

        public static void InitConfig() {
            // Returns early on later calls, so the entry is bound only once and the first binding
            // is kept.
            if (enabledConfig != null) return;
            enabledConfig = ShivMod.Modules.Config.MyConfig.Bind(
                "Shiv Visuals",
                "Serrated Knives Deadlock effects",
                true,
                "Serrated Knives as in Deadlock: the bright blue spiral rope and the impact streaks, flecks, light and endcap sparks (off: the 13 Oct knife)."
            );
        }

        // Deadlock is Z-up, RoR2 is Y-up: a Deadlock (x,y,z) is Unity (x,z,y) -- exactly.
        private static Vector3 Up(float x, float y, float z) => new Vector3(x, z, y);

        public static void Impact(Vector3 point, Vector3 normal) {
            if (!Enabled) return; // config switch
            // A zero or near-zero normal cannot be normalised. Without a fallback to world up, the
            // Reflect and FromToRotation calls below would get a zero vector.
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;
            normal.Normalize();

            var fx = Create<ShivKnifeFx>("Shiv Knife Fx Impact", point + normal * 0.02f,
                                         null);
            fx.lifetime = 1.1f;
            // The same 2 cm lift off the surface as the effect's own position, so particles do not
            // start inside the hit surface.
            Vector3 origin = point + normal * 0.02f;

            // ---- the streaks: 12 sparks on the outer hemisphere, start 1..5 units out,
            //      life 0.2..0.8 s, size 1..2, speed 150..500 units/s,
            //      9-frame atlas, fading to (16,33,80) at end-of-life.
            var streaks = fx.AddLayer(Kind.Streak, "shiv_melee_sparks_atlas.png",
                                      true, 10f, true);
            if (streaks != null) {
                streaks.frames = 9;
                streaks.drag = 0.10f;
                streaks.maxTrail = 0.381f;
                for (int i = 0; i < 12; i++) {
                    Vector3 dir = OnSphere();
                    // Directions that point into the surface are mirrored across it, so all spawn
                    // directions lie on the outer hemisphere.
                    if (Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);
                    // Size is a diameter in units. Size 2 gives a radius of 2 × 0.5 × 0.0254 =
                    // 0.0254 m.
                    streaks.particles.Add(new Particle {
                        position = origin + dir * Range(1f, 5f) * U,
                        velocity = dir * Range(150f, 500f) * U,
                        life = Range(0.2f, 0.8f),
                        radius = Range(1f, 2f) * 0.5f * U,
                        trail = Range(0.2f, 0.5f),
                        frame = random.Next(9),
                        color = Color.Lerp(ShivKbFx.Rgb(135, 175, 244, 1f), ShivKbFx.Rgb(123, 128, 230, 1f), Range(0f, 1f))
                    });
                }
                Color fade = ShivKbFx.Rgb(16, 33, 80, 1f);
                // Size multiplier goes from 2 at birth to 0 at death, with the curve shaped by
                // Bias at 0.7.
                streaks.size = (t, p) => Mathf.Lerp(2f, 0f, Bias(t, 0.7f));
                streaks.color = (t, p) => Color.Lerp(p.color, fade, t);
            }

            // ---- the flecks and the rings: 6 each on the outer hemisphere,
            //      life 0.4..1 s, size 1..4 units, random roll, 64-frame sprite sheet,
            //      alpha fading out over the life, under gravity.
            var flecks = fx.AddLayer(Kind.Sprite, "shiv_gun_fleks_atlas.png",
                                     true, 3f, true);
            var rings  = fx.AddLayer(Kind.Sprite, "shiv_knife_glow04.png",
                                     true, 3f, true);
            Color ringTint = ShivKbFx.Rgb(35, 68, 118, 1f);
            for (int i = 0; i < 6; ++i) {
                Vector3 dir = OnSphere();
                if (Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);
                var p = new Particle {
                    position = origin + dir * Range(1f, 5f) * U,
                    velocity = dir * Range(150f, 450f) * U,
                    life = Range(0.4f, 1.0f),
                    radius = Range(1f, 4f) * U,
                    roll = Range(0f, 360f),
                    frame = random.Next(64),
                    color = Color.Lerp(ShivKbFx.Rgb(147, 189, 245, 1f), ShivKbFx.Rgb(117, 175, 241, 1f), Range(0f, 1f))
                };
                if (flecks != null) flecks.particles.Add(p);
                if (rings != null) {
                    p.radius *= 8f; // the ring is drawn eight times the fleck's size
                    p.color *= ringTint;
                    p.color.a = 0.1f;
                    p.frame = 0;
                    rings.particles.Add(p);
                }
            }
            foreach (var layer in new[] { flecks, rings }) {
                if (layer == null) continue;
                layer.drag = 0.1f;
                // Deadlock z maps to Unity y, so this is (0, -900, 0) units/s², about -22.9 m/s²
                // on Unity y.
                layer.gravity = Up(0f, 0f, -900f) * U;
                // Alpha scales by 1 - t². At half life it keeps 75%, and it reaches 0 at the end.
                layer.color = (t, p) => { var c = p.color; c.a *= 1f - t * t; return c; };
            }
            if (flecks != null) flecks.frames = 64;

            // ---- endcap sparks: 10 sparks, life 0.5..1 s, drag 0.1, gravity z -800,
            //      velocity (-100..100, -100..100, -50..200) turned onto the normal, 9-frame atlas.
            var endcaps = fx.AddLayer(Kind.Streak, "shiv_melee_sparks_atlas.png",
                                      true, 8f, true);
            if (endcaps != null) {
                endcaps.frames = 9;
                endcaps.drag = 0.10f;
                endcaps.gravity = Up(0f, 0f, -800f) * U;
                endcaps.maxTrail = 1.27f;
                // Turns Unity up onto the normal, so the -50..200 z range pushes sparks mostly
                // away from the surface.
                var rot = Quaternion.FromToRotation(Vector3.up, normal);
                for (int i = 0; i < 10; i++) {
                    Vector3 v = rot * Up(Range(-100f, 100f), Range(-100f, 100f), Range(-50f, 200f));
                    endcaps.particles.Add(new Particle {
                        position = origin + OnSphere() * Range(0f, 5f) * U,
                        velocity = v * U,
                        life = Range(0.5f, 1f),
                        radius = Range(2f, 8f) * 0.1f * U,
                        trail = Range(0.05f, 0.1f),
                        frame = random.Next(9),
                        color = Color.Lerp(ShivKbFx.Rgb(98, 174, 255, 1f), ShivKbFx.Rgb(28, 126, 255, 1f), Range(0f, 1f))
                    });
                }
                Color fade = ShivKbFx.Rgb(113, 7, 15, 1f);
                endcaps.size = (t, p) => Mathf.Lerp(2f, 0.2f, t);
                // Alpha stays 1 until the last 0.2 s of a particle's life, then falls to 0. With
                // life 1 s the fade starts at t = 0.8; with life 0.5 s it starts at t = 0.6.
                endcaps.color = (t, p) => { var c = Color.Lerp(p.color, fade, t); c.a = Mathf.Clamp01((1f - t) * p.life / 0.2f); return c; };
            }

            // the point light on the impact, #4789ff
            // look: life 0.15..0.25 s, range (15..20) * 5 units, intensity 2 -> 0
            var light = fx.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = ShivKbFx.Rgb(71, 139, 255, 1f);
            float lightLife = Range(0.15f, 0.25f);
            // (15..20) × 5 = 75..100 units, which is 1.905..2.54 m.
            float lightRange = Range(15f, 20f) * 5f * U;
            float age = 0f;
            // Runs once per frame with the effect's stopFade factor. The light switches off once
            // its own life is over, even while the effect lives on.
            fx.extras.Add(stopFade => {
                age += Time.deltaTime;
                float t = Mathf.Clamp01(age / lightLife);
                light.range = lightRange;
                light.intensity = 2f * (1f - t) * stopFade;
                light.enabled = t < 1f;
            });
        }

        // ---- skin, per Deadlock: the rope's particle system gets the baked HDR spiral texture,
        //      white colour keys and its own alpha fade.
        public static void ApplySpiral(GameObject ghost) {
            // Binds the config first, so the Enabled check reads the user's setting and not the
            // unbound default.
            InitConfig();
            if (!Enabled || ghost == null) return; // the ghost's own spiral, as is
            // Clone the rope's materials with the baked HDR spiral as main texture;
            // the shared originals stay untouched.
            Transform rope = null;
            foreach (var t in ghost.GetComponentsInChildren<Transform>(true))
                if (t.name == "V69_BrightRope_40Hz_0p75sec") rope = t;
            if (rope == null) { Debug.LogWarning("[Shiv Knife Fx] Spiral rope not found; kept the ghost's own spiral."); return; }
            var hdr = ShivKbFx.Texture("shiv_knife_spiral_hdr.png");
            var rps = rope.GetComponent<ParticleSystem>();
            var psr = rope.GetComponent<ParticleSystemRenderer>();
            if (hdr == null || rps == null || psr == null) return;
            // Works on copies, so other ghosts that share the source materials keep their look.
            System.Func<Material, Material> imprint = (source) => {
                if (source == null) return null;
                var copy = new Material(source) { name = source.name + "_Deadlock" }; // with every property (the emission etc.)
                copy.mainTexture = hdr; // the baked HDR spiral, in its own colour
                if (copy.HasProperty("_TintColor")) copy.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                return copy;
            };
            var originalMaterial = psr.sharedMaterial;
            var originalTrail = psr.trailMaterial;
            var cloned = imprint(originalMaterial);
            psr.sharedMaterial = cloned;
            // When the trail uses the same material as the particles, it gets the same clone, so
            // the two do not split into separate copies.
            if (originalTrail != null) psr.trailMaterial = ReferenceEquals(originalTrail, originalMaterial) ? cloned : imprint(originalTrail);
            // White colour keys; the gradient's alpha keys stay.
            var colorOverLifetime = rps.colorOverLifetime; var keepGradient = colorOverLifetime.color.gradient;
            if (keepGradient != null) {
                var gradient = new Gradient();
                // White colour keys let the HDR texture show its own colour. Only the alpha keys
                // of the old gradient are carried over.
                gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, keepGradient.alphaKeys);
                colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
            }
            // The trail's own colour-over-lifetime gradient (if any) gets white colour keys, keeping its alpha.
            var trails = rps.trails;
            // Only Gradient mode has a single gradient to rebuild. Other modes are left as they
            // are.
            if (trails.enabled && trails.colorOverLifetime.mode == ParticleSystemGradientMode.Gradient && trails.colorOverLifetime.gradient != null) {
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, trails.colorOverLifetime.gradient.alphaKeys);
                trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(g);
            }
            ShivDebug.Log("[Shiv Knife Fx] Deadlock spiral rope applied.");
        }
    }
}

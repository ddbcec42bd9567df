/*
 * Spawns short-lived particle effects for revolver shots: a muzzle flash with smoke and a point
 * light, a tracer that travels from the shot origin to the hit, and an impact flare with a ring
 * and thrown flecks. Muzzle, Tracer and Impact each create a ShivGunFx through Create, add layers,
 * fill them with particles and set per-layer color and size functions of normalized life t. Muzzle
 * and Tracer also add per-frame extras callbacks. Sizes and speeds written in inches are turned
 * into metres through U. All three return at once when Enabled is false.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace ShivMod.Survivors.Shiv.Components
{
    // Deadlock-style revolver fx: a muzzle flash with smoke, a tracer out to the hit, and a flare with flecks on impact
    public sealed class ShivGunFx : ShivParticleFx
    {
        // inches to metres
        private const float U = 0.0254f;

        // bullet speed the tracer head travels at
        public const float BulletSpeed = 609.6f;

        public static ConfigEntry<bool> enabledConfig;
        /// <summary>
        /// An unbound entry counts as on, so effects play even before InitConfig has run.
        /// </summary>
        public static bool Enabled => enabledConfig == null || enabledConfig.Value;

        public static void InitConfig()
        {
            // Returning early keeps repeated calls from binding the same key again.
            if (enabledConfig != null) return;
            enabledConfig = ShivMod.Modules.Config.MyConfig.Bind(
                "Shiv Visuals", "Gun effects", true,
                "Deadlock's Busted Flush muzzle flash, tracers and impacts (off: RoR2's stock tracer and blood impact).");
        }

        private static ShivGunFx Create(string name, Vector3 position, Transform follow)
        {
            return Create<ShivGunFx>("Shiv Gun Fx " + name, position, follow);
        }

        // flash, spark cone, ball flare and smoke puffs along the barrel direction
        public static void Muzzle(Transform muzzle, Vector3 forward, bool alt)
        {
            if (!Enabled || muzzle == null) return;
            // A near-zero direction cannot be normalized meaningfully, so the muzzle's own facing
            // is used instead.
            if (forward.sqrMagnitude < 1e-6f) forward = muzzle.forward;
            forward.Normalize();

            var fx = Create(alt ? "MuzzleAlt" : "Muzzle", muzzle.position, muzzle);
            fx.lifetime = 0.45f;
            // Alt shots enlarge flash radius, smoke size and speed, and light range by 30 percent.
            float scale = alt ? 1.3f : 1f;
            var fromPos = muzzle.position;

            // flash w/ ball flare
            var flash = fx.AddLayer(Kind.Line, "shiv_gun_muzzle_flash.png", true, 2f);
            var sparks = fx.AddLayer(Kind.Line, "shiv_gun_spark_cone.png", true, 8f);
            var corona = fx.AddLayer(Kind.Sprite, "shiv_gun_flare.png", true, 20f);

            // Each flash color is the amber pick multiplied componentwise by hot, so it comes out
            // darker and redder, while sparks and corona keep the plain amber.
            var hot = ShivKbFx.Rgb(222f, 105f, 43f);
            for (int i = 0; i < 2; i++)
            {
                var amber = Color.Lerp(ShivKbFx.Rgb(192f, 122f, 57f), ShivKbFx.Rgb(229f, 160f, 99f), Range(0f, 1f));
                // From 5 to 10 inches, this gives 0.127 to 0.254 m, or 0.165 to 0.330 m on alt
                // shots.
                float radius = Range(5f, 10f) * U * scale;
                float life = Range(0.08f, 0.15f);
                var tip = fromPos + forward * Mathf.Min(radius * 4f, 2.032f); // spark fan stops at 80 inches

                // Flash and sparks are lines from the tip back to the muzzle, and the corona is a
                // sprite centred on the muzzle at double radius.
                flash?.particles.Add(new Particle { position = tip, tail = fromPos, life = life, radius = radius, color = amber * hot });
                sparks?.particles.Add(new Particle { position = tip, tail = fromPos, life = life, radius = radius * 0.15f, color = amber });
                corona?.particles.Add(new Particle { position = fromPos, life = life, radius = radius * 2f, roll = Range(0f, 360f), color = amber });
            }

            // fade in over the first quarter, out over the rest
            Func<float, Particle, Color> pulse = (t, p) => { var c = p.color; c.a = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((1f - t) / 0.75f); return c; };
            // Every non-null layer gets pulse, which replaces the particle's alpha. For example, t
            // = 0.1 gives 0.4 × 1 = 0.4, and t = 0.5 gives 1 × 0.667. Layers can come back null
            // from AddLayer, so they are skipped.
            foreach (var layer in new[] { flash, sparks, corona })
            {
                if (layer == null) continue;
                layer.locked = true;
                layer.color = pulse;
            }

            // grey smoke puffs off the atlas
            var smoke = fx.AddLayer(Kind.Sprite, "shiv_gun_smoke_atlas.png", false, 1f);
            if (smoke != null)
            {
                // Six frames matches the random.Next(6) frame pick below.
                smoke.frames = 6f;
                smoke.drag = 0.12f;
                int count = 5;
                for (int i = 0; i < count; i++)
                {
                    // Halfway between the barrel direction and a random direction, so puffs
                    // scatter but lean forward.
                    var drift = Vector3.Slerp(forward, OnSphere(), 0.5f).normalized;
                    smoke.particles.Add(new Particle
                    {
                        position = fromPos + OnSphere() * Range(0.5f, 2f) * U,
                        velocity = drift * Range(20f, 100f) * U * scale,
                        life = Range(0.15f, 0.4f),
                        radius = Range(5f, 8f) * U * scale,
                        roll = Range(0f, 360f),
                        spin = Range(45f, 180f) * (random.Next(2) == 0 ? 1 : -1),
                        alpha = Range(0.1f, 0.4f),
                        color = Color.Lerp(ShivKbFx.Rgb(189f, 173f, 166f), ShivKbFx.Rgb(208f, 206f, 199f), Range(0f, 1f)),
                        frame = random.Next(6),
                    });
                }
                // Puffs grow from 1 to 2.5 times their radius while alpha falls linearly from each
                // puff's own alpha to zero.
                smoke.size = (t, p) => Mathf.Lerp(1f, 2.5f, t);
                smoke.color = (t, p) =>
                {
                    var c = p.color;
                    c.a = p.alpha * (1f - t);
                    return c;
                };
            }

            // short warm point light
            var light = fx.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = ShivKbFx.Rgb(255f, 145f, 28f);
            float lightLife = Range(0.1f, 0.2f);
            // age is captured by the extras closure and advanced by Time.deltaTime on each call,
            // so the light keeps its own clock apart from particle ages.
            float age = 0f;
            fx.extras.Add(stopFade =>
            {
                age += Time.deltaTime;
                float t = Mathf.Clamp01(age / lightLife);
                // At t = 0 the range is 5.08 × scale, and at t = 1 it is 10.16 × scale, with Bias
                // shaping the curve between.
                light.range = 5.08f * Mathf.Lerp(1f, 2f, Bias(t, 0.8f)) * scale; // 200 -> 400 inches
                // Intensity holds at 2 × stopFade until t = 0.3, then drops linearly to zero. At t
                // = 0.65 it is 2 × stopFade × 0.5.
                light.intensity = 2f * stopFade * (t < 0.3f ? 1f : Mathf.Clamp01((1f - t) / 0.7f));
                // Once lightLife has elapsed, the light is switched off.
                light.enabled = t < 1f;
            });
        }

        // bright head with a jagged trail travelling to the hit, and a smoke line left behind
        // shared by hitscan tracers and predicted shots
        public static void Tracer(Vector3 start, Vector3 end, bool alt)
        {
            if (!Enabled) return;
            var beam = end - start;
            float length = beam.magnitude;
            // Beams under 5 cm are skipped, which also keeps the division by length away from
            // near-zero values.
            if (length < 0.05f) return;
            var dir = beam / length;

            var fx = Create(alt ? "TracerAlt" : "Tracer", start, null);
            // Take a 30 m shot as an example: travel = 30 / 609.6 ≈ 0.049 s, so lifetime ≈ 1.649
            // s.
            float travel = length / BulletSpeed;
            fx.lifetime = travel + 1.6f; // bullet reaching the end, then the smoke lingering
            var head = fx.AddLayer(Kind.Line, "shiv_gun_flare.png", true, 6f);
            var trail = fx.AddLayer(Kind.Line, "shiv_gun_beam_jagged.png", true, 4f);
            var smoke = fx.AddLayer(Kind.Line, "shiv_gun_beam_smoke.png", false, 1f);

            var hot = ShivKbFx.Rgb(255f, 170f, 109f);
            const float headOffset = 0.38099998f;
            if (head != null)
            {
                // The head starts headOffset past start and moves at BulletSpeed for travel
                // seconds, the time it needs to reach end. Its color ignores t, so it does not
                // fade.
                head.particles.Add(new Particle { position = start + dir * headOffset, tail = start, velocity = dir * BulletSpeed, life = travel, radius = 0.127f, color = hot });
                head.color = (t, p) => p.color;
            }
            float trailLength = 0f;
            if (trail != null)
            {
                trail.particles.Add(new Particle { position = start + dir * 0.05f, tail = start, velocity = dir * BulletSpeed, life = travel, radius = 0.0381f, color = ShivKbFx.Rgb(255f, 198f, 99f) });
                // trailLength is set before the lambda below captures the variable, so
                // KeepTrailLength receives 3.
                trailLength = 3f;
                trail.color = (t, p) => p.color;
                fx.extras.Add(stopFade => KeepTrailLength(trail, start, dir, trailLength)); // tail follows the head at most trailLength behind
            }
            if (smoke != null)
            {
                smoke.drag = 0.08f;
                // The smoke line spans the whole beam from the outset, drifts up at 0.15 m/s, and
                // its age begins at minus half the travel time.
                smoke.particles.Add(new Particle { position = end, tail = start, velocity = Vector3.up * 0.15f, age = -travel * 0.5f, life = 1.5f, radius = 0.254f, color = ShivKbFx.Rgb(153f, 140f, 129f), alpha = 0.22f });
                smoke.color = (t, p) =>
                {
                    var c = p.color;
                    // The smoke ramps in over the first 10 percent of its life, then falls as (1 −
                    // t)². At t = 0.5, alpha is 0.22 × 1 × 0.25 = 0.055.
                    c.a = p.alpha * Mathf.Clamp01(t / 0.1f) * (1f - t) * (1f - t);
                    return c;
                };
                smoke.size = (t, p) => Mathf.Lerp(0.6f, 1.6f, t);
            }
        }

        // pulls each trail's tail up to at most maxLength behind its head, and parks the head once its life is over
        private static void KeepTrailLength(Layer trail, Vector3 start, Vector3 dir, float maxLength)
        {
            for (int i = 0; i < trail.particles.Count; i++)
            {
                var p = trail.particles[i];
                // along is how far the head is past start on the beam. For along = 10 and
                // maxLength 3, the tail sits 7 m out; for along = 2, max(0, −1) puts it at start.
                float along = Vector3.Dot(p.position - start, dir);
                p.tail = start + dir * Mathf.Max(0f, along - maxLength);
                // Zeroing velocity once age reaches life holds the head where it arrived instead
                // of carrying it past the hit.
                p.velocity = p.age < p.life ? p.velocity : Vector3.zero;
                trail.particles[i] = p;
            }
        }

        // flare cooling to orange, a wavy ring and flecks thrown off the surface
        public static void Impact(Vector3 position, Vector3 normal)
        {
            if (!Enabled) return;
            // A zero normal is replaced by world up so the offset and fleck directions stay
            // defined.
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;

            // Everything spawns 2 cm off the surface along the normal; at repeats that point for
            // the particles.
            var fx = Create("Impact", position + normal * 0.02f, null);
            fx.lifetime = 0.65f;
            var at = position + normal * 0.02f;
            var flareColor = Color.Lerp(ShivKbFx.Rgb(228f, 203f, 155f), ShivKbFx.Rgb(235f, 170f, 50f), Range(0f, 1f));
            var fade = ShivKbFx.Rgb(190f, 107f, 20f);
            float life = Range(0.1f, 0.15f);
            // From 6 to 12 inches, this gives 0.152 to 0.305 m; the ring uses three times this.
            float radius = Range(6f, 12f) * U;

            var flare = fx.AddLayer(Kind.Sprite, "shiv_gun_impact_flare.png", true, 10f);
            if (flare != null)
            {
                flare.particles.Add(new Particle { position = at, life = life, radius = radius, roll = Range(0f, 360f), color = flareColor });
                flare.color = (t, p) =>
                {
                    var c = Color.Lerp(p.color, fade, t);
                    // Alpha stays full until mid-life, then falls linearly. At t = 0.75 it is 0.5,
                    // while the color has moved three quarters of the way toward fade.
                    c.a = 1f - Mathf.Clamp01((t - 0.5f) / 0.5f);
                    return c;
                };
            }

            var ring = fx.AddLayer(Kind.Sprite, "shiv_melee_ring_wavy.png", true, 10f);
            if (ring != null)
            {
                ring.particles.Add(new Particle { position = at, life = life, radius = radius * 3f, roll = Range(0f, 360f), color = ShivKbFx.Rgb(177f, 106f, 6f) });
                ring.color = (t, p) =>
                {
                    var c = p.color;
                    c.a = 1f - Mathf.Clamp01((t - 0.5f) / 0.5f);
                    return c;
                };
            }

            var fleks = fx.AddLayer(Kind.Sprite, "shiv_gun_fleks_atlas.png", false, 1f);
            if (fleks != null)
            {
                fleks.frames = 64f;
                fleks.drag = 0.08f;
                // Flecks fall under half of world gravity.
                fleks.gravity = Physics.gravity * 0.5f;
                for (int i = 0; i < 2; i++)
                {
                    // For a unit normal, the dot product of throwDir with the normal is at least 1
                    // − 0.8 = 0.2, so flecks always leave on the outward side.
                    var throwDir = (normal + OnSphere() * 0.8f).normalized;
                    fleks.particles.Add(new Particle
                    {
                        position = at + OnSphere() * Range(0f, 5f) * U,
                        velocity = throwDir * Range(50f, 150f) * U,
                        life = Range(0.3f, 0.6f),
                        radius = Range(1f, 3f) * U,
                        roll = Range(0f, 360f),
                        frame = random.Next(64),
                        color = Color.Lerp(ShivKbFx.Rgb(215f, 187f, 112f), ShivKbFx.Rgb(184f, 136f, 74f), Range(0f, 1f)),
                    });
                }
                fleks.color = (t, p) =>
                {
                    var c = Color.Lerp(p.color, ShivKbFx.Rgb(24f, 18f, 14f), t);
                    // Flecks darken toward near-black as 1 − t² fades them; at t = 0.5, alpha is
                    // 0.75.
                    c.a = 1f - t * t;
                    return c;
                };
            }
        }
    }
}

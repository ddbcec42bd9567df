/*
 * Spawns the short-lived particle effects for the character's melee: a light swing wave, a light
 * impact, a heavy charge with a ribbon tube at the hand, a heavy swing with a point light, a ring
 * and dust, and a heavy impact. Each spawning method first checks Enabled, then creates a
 * ShivMeleeFx through the base Create, sets its lifetime, and fills it in one of two ways. One way
 * adds sprite or streak layers, whose particles are shaded by size and colour functions of
 * normalized age t. The other adds per-frame callbacks to extras that move a light or rebuild
 * ribbons, with matching cleanups that destroy the ribbons and materials made here. Distances
 * taken from the source effects are converted with U. HeavyCharge returns its effect to the
 * caller; the other spawners return nothing.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components;

// Deadlock's melee particle effects (1 u = 0.0254 m).
public sealed class ShivMeleeFx : ShivParticleFx
{
    /// <summary>
    /// Converts source units to metres, so Range(45f, 55f) * U gives a radius between 1.143 and
    /// 1.397 m.
    /// </summary>
    private const float U = 0.0254f;
    /// <summary>
    /// Stays null until InitConfig runs; Enabled treats null as switched on.
    /// </summary>
    public static ConfigEntry<bool> enabledConfig;
    public const float SizeScale = 1.35f;
    public const float Strength = 1.5f;
    public const float WaveBoost = 2.5f;

    /// <summary>
    /// The base class reads these overrides; SizeScale and Strength also scale the swing wave
    /// widths directly.
    /// </summary>
    protected override float ParticleSize => SizeScale;
    protected override float ParticleStrength => Strength;

    private static readonly Color Gold0 = ShivKbFx.Rgb(237, 211, 151);
    private static readonly Color Gold1 = ShivKbFx.Rgb(239, 149, 54);
    private static readonly Color Orange = ShivKbFx.Rgb(253, 177, 72);

    private static ShivMeleeFx Create(string name, Vector3 position, Transform follow)
    {
        return ShivParticleFx.Create<ShivMeleeFx>("Shiv Melee Fx " + name, position, follow);
    }

    /// <summary>
    /// Effects play even if InitConfig was never called.
    /// </summary>
    public static bool Enabled => enabledConfig == null || enabledConfig.Value;

    public static void InitConfig()
    {
        // A second call returns here, so the entry is bound only once.
        if (enabledConfig != null)
        {
            return;
        }

        enabledConfig = Modules.Config.MyConfig.Bind("Shiv Visuals", "Melee effects", true,
            "Deadlock's melee particles (swing wave, impacts, heavy charge glow, heavy light, dust).");
    }

    // particleLightNormalAttack: swing wave (facing + flat ribbons) that fades out over 0.2 s
    // inside a 0.25 s lifetime.
    public static void LightSwing(CharacterBody body)
    {
        if (!Enabled || body == null)
        {
            return;
        }

        // Horizontal unit vector that every swing direction below is rotated from.
        var aim = Flat(body);
        var centre = body.footPosition + Vector3.up * 1.27f;
        var fx = Create("LightSwing", centre, null);
        fx.lifetime = 0.25f;
        var facingMaterial = ShivKbFx.Material("shiv_melee_wave.png", false, 1f);
        var flatMaterial = ShivKbFx.Material("shiv_melee_wave.png", false, 1f);
        // With no material the effect object is destroyed at once, before any ribbon or callback
        // is attached.
        if (facingMaterial == null || flatMaterial == null)
        {
            UnityEngine.Object.Destroy(fx.gameObject);
            return;
        }
        var facing = new ShivKbRibbon(fx.transform, "wave", facingMaterial);
        var band = new ShivKbRibbon(fx.transform, "wave flat", flatMaterial);
        // 16 directions sweep from -50° to +40° in 6° steps (i = 15 gives -50 + 90 = 40), each
        // rotated around world up by the negated angle.
        var count = 16;
        var dirs = new Vector3[count];
        var radius = new float[count];
        var alpha = new float[count];
        // alphaCurve is sampled with the raw index i from 0 to 15, while radiusCurve is sampled
        // with i normalized to 0..1.
        float[] alphaCurve = [1.191f, 0, 7.147f, .1f, 9.008f, .1f, 14.219f, 0];
        float[] radiusCurve = [0, .582f, .204f, 1, .804f, 1, 1, .59f];
        float baseRadius = 0.635f;
        for (var i = 0; i < count; i++)
        {
            var sweepAngle = -50f + i * 6f;
            dirs[i] = Quaternion.AngleAxis(-sweepAngle, Vector3.up) * aim;
            radius[i] = baseRadius * ShivKbFx.Curve(radiusCurve, i / (count - 1f));
            alpha[i] = ShivKbFx.Curve(alphaCurve, i);
        }

        // Random per swing, so the length value passed to Build below falls between 3.81 and 7.62.
        var vScale = ShivParticleFx.Range(1f, 2f);
        var points = new Vector3[count];
        var widths = new float[count];
        var flatWidths = new float[count];
        var colors = new Color[count];
        var sides = new Vector3[count];
        // Both values are captured and changed by the callback: the wave starts 3.81 m out and
        // moves at 12.7 m/s.
        var distance = 3.81f;
        var speed = 12.7f;
        float waveAge = 0f;
        fx.extras.Add(stopFade =>
        {
            var dt = Time.deltaTime;
            waveAge += dt;
            // Frame-rate independent decay of 0.85 per 1/30 s; after the 0.2 s wave, speed is
            // about 12.7 × 0.377 ≈ 4.8 m/s.
            speed *= Mathf.Pow(0.85f, dt * 30f);
            distance += speed * dt;
            // The wave runs over 0.2 s, shorter than the 0.25 s lifetime, so the last frames show
            // nothing.
            var t = Mathf.Clamp01(waveAge / 0.2f);
            var strength = Mathf.Lerp(Strength, 0f, ShivParticleFx.Bias(t, 0.15f));
            for (var i = 0; i < count; i++)
            {
                points[i] = centre + dirs[i] * distance;
                // The facing ribbon is radius × strength × 1.3 × 1.35 wide; the flat band uses 6
                // instead of 1.3, making it about 4.6 times wider.
                widths[i] = radius[i] * strength * 0.65f * 2f * SizeScale;
                flatWidths[i] = radius[i] * strength * 3f * 2f * SizeScale;
                // Alpha fades linearly with t and is also multiplied by the base's stopFade value.
                colors[i] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha[i] * 2.5f * (1f - t) * stopFade));
                sides[i] = dirs[i];
            }

            // Once t reaches 1 both ribbons are emptied rather than built with zero alpha.
            if (t >= 1f)
            {
                facing.Clear();
                band.Clear();
                return;
            }

            facing.Build(points, widths, colors, 7.62f / vScale, 0);
            band.Build(points, flatWidths, colors, 7.62f / vScale, 0, sides);
        });
        // Frees the two ribbons and the two materials created for this swing.
        fx.cleanups.Add(() =>
        {
            facing.Destroy();
            band.Destroy();
            UnityEngine.Object.Destroy(facingMaterial);
            UnityEngine.Object.Destroy(flatMaterial);
        });
    }

    // particleLightNormalAttack (impact): ring_wavy + flare sharing one roll, a flash and a spark spray.
    public static void LightImpact(Vector3 position)
    {
        if (!Enabled)
        {
            return;
        }

        var fx = Create("LightImpact", position, null);
        fx.lifetime = 0.05f;
        var life = Range(0.1f, 0.15f);
        var radius = Range(45f, 55f) * U;
        // One roll value is shared so the ring and the flare rotate together.
        var roll = Range(0f, 360f);

        var ring = fx.AddLayer(Kind.Sprite, "shiv_melee_ring_wavy.png", true, 1, false);
        var glow = fx.AddLayer(Kind.Sprite, "shiv_melee_flare.png", true, 1, false);
        foreach (var layer in new[] { ring, glow })
        {
            if (layer == null)
            {
                continue;
            }

            // The ring is drawn at 70% size and half alpha; the flare at full size and alpha.
            var scale = layer == ring ? 0.7f : 1f;
            var fade = layer == ring ? 0.5f : 1f;
            layer.particles.Add(new Particle
            {
                position = position, life = life, radius = radius * scale, roll = roll,
                color = Color.white, alpha = fade
            });
            // Size shrinks from 2 to 0 over the particle's life.
            layer.size = (t, p) => Mathf.Lerp(2f, 0f, t);
            // Alpha holds for the first half of life, then falls linearly: at t = 0.75 it is half
            // of p.alpha.
            layer.color = (t, p) => new Color(1, 1, 1, p.alpha * Mathf.Clamp01((1 - t) / 0.5f));
        }

        var white = fx.AddLayer(Kind.Sprite, "shiv_melee_flash.png", true, 1, false);
        if (white != null)
        {
            white.particles.Add(new Particle
            {
                position = position, life = Range(0.1f, 0.125f),
                radius = 1.27f, roll = Range(0f, 360f), color = Color.white
            });
            // The flash grows to full size over the first half of life and then holds there while
            // its alpha falls.
            white.size = (t, p) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.5f));
            white.color = (t, p) => new Color(1, 1, 1, 1 - t);
        }

        var sparks = fx.AddLayer(Kind.Streak, "shiv_melee_sparks_atlas.png", true, 2, false);
        if (sparks != null)
        {
            // Nine atlas frames, matching the random.Next(9) frame index 0–8 given to each spark.
            sparks.frames = 9;
            sparks.drag = 0.2f;
            sparks.gravity = Vector3.down * 2.54f;
            sparks.maxTrail = U * 50;
            // 20 sparks start 0.127–0.254 m out, moving 3.81–7.62 m/s outward plus 1.27–2.54 m/s
            // upward.
            for (var i = 0; i < 20; i++)
            {
                var dir = OnSphere();
                sparks.particles.Add(new Particle
                {
                    position = position + dir * Range(5f, 10f) * U,
                    velocity = dir * Range(150f, 300f) * U + Vector3.up * Range(50f, 100f) * U,
                    life = Range(0.1f, 0.2f), radius = Range(2f, 5f) * U * 0.5f,
                    trail = Range(0.1f, 0.12f), color = Color.white, frame = random.Next(9)
                });
            }

            sparks.size = (t, p) => Mathf.Lerp(1f, 0.2f, t);
            sparks.color = (t, p) => new Color(1, 1, 1, Mathf.Clamp01((1 - t) / 0.4f));
        }
    }

    // particleLightHeavyAttackCharge: hand glow, a shrinking charge sphere, 15 streaks converging
    // on the hand, and the tube.
    public static ShivMeleeFx HeavyCharge(CharacterBody body)
    {
        if (!Enabled || body == null)
        {
            return null;
        }

        // Without a model or a hand_L bone the effect sits at the body's core and follows nothing.
        var handBone = ShivModelBones.FindAnimated(body.modelLocator != null ? body.modelLocator.modelTransform : null, "hand_L");
        var origin = handBone != null ? handBone.position : body.corePosition;
        var fx = Create("HeavyCharge", origin, handBone);
        fx.lifetime = 1f;

        var glow = fx.AddLayer(Kind.Sprite, "shiv_melee_glow.png", true, 1, false);
        if (glow != null)
        {
            glow.locked = true;
            glow.particles.Add(new Particle { position = origin, life = 0.8f, radius = 0.761999965f, color = ShivKbFx.Rgb(240, 200, 150, 0.85f) });
            glow.color = (t, p) =>
            {
                var col = p.color;
                // Alpha stays full until t = 0.9, then drops to zero over the last tenth of life.
                col.a *= Mathf.Clamp01((1 - t) / 0.1f);
                return col;
            };
        }

        var sphere = fx.AddLayer(Kind.Sprite, "shiv_melee_charge_sphere.png", true, 2, false);
        if (sphere != null)
        {
            sphere.locked = true;
            sphere.particles.Add(new Particle
            {
                position = origin, life = 1f, radius = 0.380999982f, roll = Range(0f, 360f),
                color = new Color(Orange.r, Orange.g, Orange.b, 0.25f)
            });
            // The sphere shrinks from 1.4 to 0.25 of its radius as the charge builds.
            sphere.size = (t, p) => Mathf.Lerp(1.4f, 0.25f, ShivParticleFx.Bias(t, 0.8f));
            sphere.color = (t, p) =>
            {
                var col = p.color;
                col.a *= ShivKbFx.Fade(t, 0.25f, 0.4f);
                return col;
            };
        }

        var spikes = fx.AddLayer(Kind.Streak, "shiv_melee_glow_vertical.png", true, 4, false);
        if (spikes != null)
        {
            spikes.locked = true;
            spikes.drag = 0.05f;
            spikes.maxTrail = 0.0508f;
            // 15 spikes start 0.762 m from the hand and move inward at 2.03–2.54 m/s. Their
            // negative ages delay each spike, so the last one starts 14/150 ≈ 0.093 s after the
            // first.
            for (var i = 0; i < 15; i++)
            {
                var dir = OnSphere();
                spikes.particles.Add(new Particle
                {
                    position = origin + dir * 30f * U,
                    velocity = -dir * Range(80f, 100f) * U,
                    age = -i / 150f, // staggered 1/150 s apart
                    life = Range(0.35f, 0.5f), radius = Range(0.4f, 0.8f) * U,
                    trail = 0.1f, color = Gold0
                });
            }

            // A two-segment gradient: gold to orange up to t = 0.31, then orange to a darker
            // orange by 0.91.
            spikes.color = (t, p) => t < 0.31f
                ? ShivParticleFx.Gradient(t, 0.005f, Gold0, 0.31f, Gold1)
                : ShivParticleFx.Gradient(t, 0.31f, Gold1, 0.91f, ShivKbFx.Rgb(239, 143, 50));
        }

        // The tube receives a null hand when the bone was not found and then stays at origin.
        Tube(fx, handBone, origin);
        return fx;
    }

    // particleLightGetNecessaryHeavyAttackTube: a 15-point ribbon ring around the hand on the
    // arm-forward plane, living 0.81 s and shifting from cream to coral.
    private static void Tube(ShivMeleeFx fx, Transform hand, Vector3 start)
    {
        // If this material is missing there is no tube, but the rest of the charge effect still
        // plays.
        var tubeMaterial = ShivKbFx.Material("shiv_melee_tube.png", true, 1.8000001f);
        if (tubeMaterial == null)
        {
            return;
        }
        var tube = new ShivKbRibbon(fx.transform, "tube", tubeMaterial);
        var count = 15;
        var points = new Vector3[count];
        var widths = new float[count];
        var colors = new Color[count];
        var sides = new Vector3[count];
        float[] alphaCurve = [0, 0, .15f, 1, .848f, 1, 1, 0];
        var tubeAge = 0f;
        fx.extras.Add(stopFade =>
        {
            tubeAge += Time.deltaTime;
            // The tube runs for 0.81 s on its own clock, inside the effect's 1 s lifetime.
            var progress = tubeAge / 0.81f;
            if (progress >= 1f)
            {
                tube.Clear();
                return;
            }

            // The hand is read each frame, so the ring follows the animated bone.
            var origin = hand != null ? hand.position : start;
            // Forward is the direction from the parent bone to the hand. It falls back to world
            // forward when there is no hand or parent, or when the two bones coincide.
            var forward = hand != null && hand.parent != null ? hand.position - hand.parent.position : Vector3.forward;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            var side = Vector3.Cross(forward, Vector3.up);
            // When forward is nearly vertical, crossing with up is degenerate, so world right is
            // used instead.
            if (side.sqrMagnitude < 1e-4f)
            {
                side = Vector3.Cross(forward, Vector3.right);
            }

            side = side.normalized;
            // forward, side and up now form an orthonormal basis; the ring lies in the side/up
            // plane.
            var up = Vector3.Cross(forward, side);

            var barColor = ShivParticleFx.Gradient(progress, 0f, ShivKbFx.Rgb(255, 229, 181), 0.72f, ShivKbFx.Rgb(199, 138, 85));
            var alpha = ShivKbFx.Fade(progress, 0.5f, 0.5f) * stopFade;
            for (var i = 0; i < count; i++)
            {
                // Steps of 360/13 degrees over 15 points: point 13 lands back on point 0's angle
                // and point 14 on point 1's.
                var angle = i * (360f / 13f) * Mathf.Deg2Rad;
                var radius = 0.13716f;
                // The ring is centred 0.127 m behind the hand along forward, with a radius of
                // 0.137 m.
                points[i] = origin - forward * 0.127f
                            + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                widths[i] = 1.0287f;
                sides[i] = forward;
                // alphaCurve runs along the ring index, so the ribbon fades in and out along its
                // length.
                colors[i] = new Color(barColor.r, barColor.g, barColor.b, ShivKbFx.Curve(alphaCurve, i / (count - 1f)) * alpha);
            }

            // The fifth argument advances by 6 per second of tube age.
            tube.Build(points, widths, colors, 1.27f, tubeAge * 6f, sides);
        });
        fx.cleanups.Add(() =>
        {
            tube.Destroy();
            UnityEngine.Object.Destroy(tubeMaterial);
        });
    }

    // particleLightHeavyAttack: a brief orange point light, a spiral ring ahead of the swing and a
    // fan of dust around the body.
    public static void HeavySwing(CharacterBody body)
    {
        if (!Enabled || body == null)
        {
            return;
        }

        var aim = Flat(body);
        var footPosition = body.footPosition;
        var fx = Create("HeavySwing", footPosition, null);
        fx.lifetime = 0.3f;

        // Parented to the effect, so the light is destroyed with it.
        var lightObject = new GameObject("light");
        lightObject.transform.SetParent(fx.transform, false);
        lightObject.transform.position = footPosition + Vector3.up * 1.27f;
        var pointLight = lightObject.AddComponent<Light>();
        pointLight.type = LightType.Point;
        pointLight.color = Orange;
        // 0.254 × 3 × 3 × 2.4 ≈ 5.49 m range.
        pointLight.range = 0.254f * 3f * 3f * 2.4f;
        pointLight.intensity = 0f;
        var lightAge = 0f;
        fx.extras.Add(stopFade =>
        {
            lightAge += Time.deltaTime;
            // Ramps up over 0.1 s, holds, then fades out between 0.2 and 0.25 s. At 0.225 s the
            // factor is 0.5, so intensity is 1.875; after 0.25 s it is 0.
            var intensity = Mathf.Clamp01(lightAge / 0.1f) * Mathf.Clamp01((0.25f - lightAge) / 0.05f);
            pointLight.intensity = 3.75f * intensity;
        });

        var ring = fx.AddLayer(Kind.Sprite, "shiv_melee_ring_spiral.png", true, 1, false);
        if (ring != null)
        {
            // The ring is centred 2.54 m ahead of the feet and 1.524 m up.
            var ringCenter = footPosition + aim * 2.54f + Vector3.up * (0.254f * 6f);
            // Two particles at the same spot, each with its own random roll.
            for (var i = 0; i < 2; i++)
            {
                ring.particles.Add(new Particle
                {
                    position = ringCenter, life = 0.12f, radius = 0.254f * 4f, roll = Range(0f, 360f),
                    color = Gold0, alpha = 0.05f
                });
            }

            // Evaluates to a drag of 0.1.
            ring.drag = 2.5f / 2f / 12.5f;
            ring.size = (t, p) => Mathf.Lerp(0.2f, 2f, t);
            ring.color = (t, p) =>
            {
                var col = ShivParticleFx.Gradient(t, 0.07f, Gold0, 0.47f, Gold1);
                col.a = p.alpha * Mathf.Clamp01((1 - t) / 0.5f);
                return col;
            };
        }

        var dust = fx.AddLayer(Kind.Sprite, "shiv_melee_dust.png", false, 1, false);
        if (dust != null)
        {
            dust.drag = 0.08f;
            dust.gravity = Vector3.up * 0.254f;
            // Height is twice the core's height above the feet, at least 1 m: a core 0.9 m up
            // gives 1.8. Bodies without a positive radius use 1.8 directly.
            var height = body.radius > 0f ? Mathf.Max(1f, (body.corePosition.y - body.footPosition.y) * 2f) : 1.8f;
            float[] alphaCurve = [0, 0, .084f, 1, .521f, .784f, .728f, .113f, 1, 0];
            for (var i = 0; i < 15; i++)
            {
                // 15 directions from -90° to +78° in 12° steps, so the dust fans across the front
                // half of the body.
                var direction = Quaternion.AngleAxis(-(-90f + i * 360f / 30f), Vector3.up) * aim;
                var dustColor = Color.Lerp(ShivKbFx.Rgb(190, 186, 181), ShivKbFx.Rgb(158, 140, 118), Range(0f, 1f));
                dust.particles.Add(new Particle
                {
                    position = footPosition + direction * 0.254f * 5f / 2f + Vector3.up * (height * Range(0.5f, 0.7f)),
                    velocity = direction * Range(50f, 120f) * U + aim * Range(100f, 300f) * U,
                    life = Range(1f, 1.75f), radius = Range(10f, 14f) * U * 2f,
                    roll = Range(0f, 45f), spin = Range(10f, 20f) * (random.Next(2) == 0 ? 1f : -1f),
                    alpha = Range(0.2f, 0.35f), color = dustColor
                });
            }

            dust.size = (t, p) => Mathf.Lerp(0.5f, 1.5f, ShivParticleFx.Bias(t, 0.7f));
            dust.color = (t, p) =>
            {
                var col = p.color;
                col.a = p.alpha * ShivKbFx.Curve(alphaCurve, t);
                return col;
            };
            dust.sprites.startFadeSize = 0.6f;
            dust.sprites.endFadeSize = 0.8f;
        }
    }

    // particleLightHeavyAttackHit: wavy ring and glow (125 ms), a radial pulse burst, a spark spray
    // and a few dust puffs.
    public static void HeavyImpact(Vector3 position)
    {
        if (!Enabled)
        {
            return;
        }

        var fx = Create("HeavyImpact", position, null);
        fx.lifetime = 0.05f;
        var roll = Range(0f, 360f);
        // Shared by the ring, the glow and the burst, so all three grow from 0.5 to 2.7 on the
        // same curve.
        System.Func<float, Particle, float> sizeFn = (t, p) => Mathf.Lerp(0.5f, 2.7f, ShivParticleFx.Bias(t, 0.6f));
        System.Func<float, Particle, Color> colorFn = (t, p) =>
        {
            var col = ShivParticleFx.Gradient(t, 0.07f, Gold0, 0.47f, Gold1);
            col.a = Mathf.Clamp01((1 - t) / 0.5f);
            return col;
        };

        var ring = fx.AddLayer(Kind.Sprite, "shiv_melee_ring_wavy.png", true, 2, false);
        var glow = fx.AddLayer(Kind.Sprite, "shiv_melee_glow.png", true, 2, false);
        foreach (var layer in new[] { ring, glow })
        {
            if (layer == null)
            {
                continue;
            }

            layer.particles.Add(new Particle
            {
                position = position, life = 0.125f,
                radius = 0.254f * 4f * (layer == ring ? 0.6f : 1f), roll = roll
            });
            layer.size = sizeFn;
            layer.color = colorFn;
        }

        var burst = fx.AddLayer(Kind.Sprite, "shiv_melee_pulse.png", true, 4, false);
        if (burst != null)
        {
            for (var i = 0; i < 2; i++)
            {
                burst.particles.Add(new Particle
                {
                    position = position + OnSphere() * Range(0f, 2f * 2f * 2f) * U,
                    velocity = OnSphere() * Range(0f, 10f * 2f) * U,
                    life = 0.125f, radius = 0.254f * 4f, roll = Range(0f, 360f)
                });
            }

            burst.size = sizeFn;
            burst.color = (t, p) =>
            {
                var col = ShivParticleFx.Gradient(t, 0.07f, Gold0, 0.47f, Gold1);
                // The burst, like the sparks below, fades over the last 40% of life instead of the
                // last half.
                col.a = Mathf.Clamp01((1 - t) / 0.4f);
                return col;
            };
        }

        var sparks = fx.AddLayer(Kind.Streak, "shiv_melee_sparks_atlas.png", true, 8, false);
        if (sparks != null)
        {
            sparks.frames = 9;
            // Drag is 0.125.
            sparks.drag = 0.05f * 2.5f;
            sparks.gravity = Vector3.down * 5.08f;
            sparks.maxTrail = 1.27f;
            // 30 sparks at 2.54–12.7 m/s outward plus upward lift. They live 0.3–0.85 s under
            // twice the light impact's gravity.
            for (var i = 0; i < 30; i++)
            {
                var dir = OnSphere();
                sparks.particles.Add(new Particle
                {
                    position = position + dir * U,
                    velocity = dir * Range(100f, 500f) * U + Vector3.up * Range(50f, 100f) * U,
                    life = Range(0.3f, 0.85f), radius = Range(3f, 6f) * U * 0.5f,
                    trail = Range(0.05f, 0.1f), frame = random.Next(9)
                });
            }

            sparks.size = (t, p) => Mathf.Lerp(1f, 0.2f, t);
            sparks.color = (t, p) =>
            {
                var col = ShivParticleFx.Gradient(t, 0.07f, Gold0, 0.47f, Gold1);
                col.a = Mathf.Clamp01((1 - t) / 0.4f);
                return col;
            };
        }

        var dust = fx.AddLayer(Kind.Sprite, "shiv_melee_dust.png", false, 1, false);
        if (dust != null)
        {
            dust.drag = 0.05f;
            // Positive upward gravity makes the puffs rise slowly.
            dust.gravity = Vector3.up * 0.254f;
            float[] alphaCurve = [0, 0, .084f, 1, .521f, .784f, .728f, .113f, 1, 0];
            for (var i = 0; i < 4; i++)
            {
                var dir = OnSphere();
                dust.particles.Add(new Particle
                {
                    position = position + dir * Range(1f, 2f) * U,
                    velocity = dir * Range(40f, 60f) * U,
                    life = Range(0.75f, 1.5f), radius = Range(8f, 10f) * U * 2f,
                    roll = Range(0f, 45f), spin = Range(10f, 20f),
                    alpha = Range(0.2f, 0.35f),
                    color = Color.Lerp(ShivKbFx.Rgb(190, 186, 181), ShivKbFx.Rgb(188, 178, 166), Range(0f, 1f))
                });
            }

            dust.size = (t, p) => Mathf.Lerp(0.5f, 1.5f, ShivParticleFx.Bias(t, 0.7f));
            dust.color = (t, p) =>
            {
                var col = p.color;
                col.a = p.alpha * ShivKbFx.Curve(alphaCurve, t);
                return col;
            };
            dust.sprites.startFadeSize = 0.6f;
            dust.sprites.endFadeSize = 0.8f;
        }
    }

    /// <summary>
    /// Prefers characterDirection.forward, then the input bank's aim, then the transform's forward.
    /// It drops the vertical part and returns world forward if little is left, for example when
    /// aiming straight down.
    /// </summary>
    private static Vector3 Flat(CharacterBody body)
    {
        var direction = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
        if (body.characterDirection != null)
        {
            direction = body.characterDirection.forward;
        }

        direction.y = 0f;
        return direction.sqrMagnitude > 1e-4f ? direction.normalized : Vector3.forward;
    }
}

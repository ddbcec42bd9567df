/*
 * Draws the full-rage effect as sprite and line particles on a transform passed in as the relic.
 * Begin returns null when the config option is off or there is no relic. Otherwise it parents a
 * new effect to the relic with no time limit, then starts a one-off burst and the endless loops.
 * The burst has two ring waves, a plasma flash, a 0.1 s point light and three comets spiralling
 * inward for 0.6 s. The loops are two comets circling in opposite directions. All per-frame motion
 * runs in closures appended to extras, each keeping its own captured counters. End stops the
 * loops, shortens the lifetime to 0.8 s and destroys the object after 0.85 s.
 */
using BepInEx.Configuration;
using ShivMod.Modules.Config;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {

    // Full Rage in Deadlock's look: one start burst, then two comets looping red streaks
    // around the relic. No body aura.
    public sealed class ShivRageFx : ShivParticleFx {

        /// <summary>
        /// Multiplier applied to the plasma flash radius.
        /// </summary>
        private const float U = 0.0254f;

        /// <summary>
        /// Static and shared by every instance. It stays null until InitConfig binds it.
        /// </summary>
        public static ConfigEntry<bool> deadlockLookConfig;
        private bool stopping;

        /// <summary>
        /// Reads as true while the option is still unbound.
        /// </summary>
        public static bool DeadlockLook => deadlockLookConfig == null || deadlockLookConfig.Value;

        /// <summary>
        /// Binds only once; any later call returns immediately.
        /// </summary>
        public static void InitConfig() {
            if (deadlockLookConfig != null) {
                return;
            }
            deadlockLookConfig = MyConfig.Bind("Shiv Visuals", "Full Rage Deadlock look", true,
                "Full Rage as in Deadlock: glow, sparks and looping red streaks at the relic, a start burst, no body aura (off: the 21 Oct body aura).");
        }

        /// <summary>
        /// Clamped model scale. It is used as the particle size, the light range factor and the
        /// comet orbit factor.
        /// </summary>
        private float scale = 1f;
        protected override float ParticleSize => scale;

        public static ShivRageFx Begin(Transform relic, float modelScale) {
            if (!DeadlockLook || relic == null) {
                return null;
            }
            var fx = Create<ShivRageFx>("Shiv Full Rage Fx", relic.position, relic);
            // Floored at 0.1, so a model scale of 0.05 (or zero, or a negative value) still gives
            // a visible effect at 0.1.
            fx.scale = Mathf.Max(0.1f, modelScale);
            // The effect has no time limit until End lowers it.
            fx.lifetime = float.MaxValue;
            fx.StartBurst(relic.position);
            fx.StartLoops();
            return fx;
        }

        private void StartBurst(Vector3 at) {
            // Two expanding ring waves at the relic.
            var waves = AddLayer(Kind.Sprite, "shiv_rage_ring_wave.png", true, 8f, true);
            if (waves != null) {
                waves.locked = true;
                for (int i = 0; i < 2; i++) {
                    // The two rings start rolled 0° and 90° apart. As t runs from 0 to 1, each
                    // doubles in size and fades from full alpha to none.
                    waves.particles.Add(new Particle { position = at, life = 0.75f, radius = 0.635f, roll = i * 90f, spin = 20f, color = ShivKbFx.Rgb(255, 96, 112) });
                }
                waves.size = (t, p) => Mathf.Lerp(1f, 2f, t);
                waves.color = (t, p) => { var color = p.color; color.a = 1f - t; return color; };
            }
            var plasma = AddLayer(Kind.Sprite, "shiv_rage_plasma.png", true, 16f, true);
            if (plasma != null) {
                plasma.locked = true;
                plasma.particles.Add(new Particle { position = at, life = 0.1f, radius = Range(8f, 10f) * U, roll = Range(0f, 360f), color = ShivKbFx.Rgb(252, 79, 79) });
                plasma.size = (t, p) => Mathf.Lerp(1f, 2f, t);
                plasma.color = (t, p) => { var color = p.color; color.a = 1f - t; return color; };
            }
            var light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = ShivKbFx.Rgb(252, 79, 79);
            // The closure captures this age and adds to it every frame. At 0.05 s, t = 0.5, so the
            // intensity is half of stopFade; from 0.1 s on, the light stays disabled.
            float lightAge = 0f;
            // Quick flash, fully out after 0.1 s.
            extras.Add(stopFade => {
                lightAge += Time.deltaTime;
                float t = Mathf.Clamp01(lightAge / 0.1f);
                light.range = 2.032f * scale;
                light.intensity = 1f * (1f - t) * stopFade;
                light.enabled = t < 1f;
            });
            // Three comets spiral inward for 0.6 s, emitting streaks at 30/s on a soft and a jagged
            // beam; the jagged streak gets half the soft radius so it reads as a core.
            var soft = AddLayer(Kind.Line, "shiv_kb_beam_generic2.png", true, 3f, true);
            var jagged = AddLayer(Kind.Line, "shiv_kb_beam_jagged.png", true, 5f, true);
            Comet[] comets = {
                new Comet { axis = Vector3.up, angle = 0f, speed = 360f, radius = 0.889f, inward = 1.27f },
                new Comet { axis = Vector3.up, angle = 120f, speed = 360f, radius = 0.889f, inward = 1.27f },
                new Comet { axis = Vector3.up, angle = 240f, speed = 360f, radius = 0.889f, inward = 1.27f },
            };
            // Worked timing: each comet turns 360° per second, and its radius shrinks by 1.27 per
            // second from 0.889. At 0.6 s, 0.889 − 0.762 = 0.127, which is exactly the floor, so
            // the spiral ends when emission does.
            float age = 0f;
            float emit = 0f;
            extras.Add(stopFade => {
                float dt = Time.deltaTime;
                age += dt;
                // Once the 0.6 s have passed, this closure stays in extras but returns at once
                // each frame.
                if (age > 0.6f) {
                    return;
                }
                // The emit budget grows by 30 per second. When it has reached 1, every comet emits
                // one streak from its previous point to its current one, and then a single unit is
                // spent, so a long frame leaves a backlog for later frames.
                emit += dt * 30f;
                for (int i = 0; i < comets.Length; i++) {
                    var comet = comets[i];
                    comet.angle += comet.speed * dt;
                    comet.radius = Mathf.Max(0.127f, comet.radius - comet.inward * dt);
                    var point = transform.position + Quaternion.AngleAxis(comet.angle, comet.axis) * Vector3.forward * comet.radius * scale;
                    // On a comet's first frame, only its position is recorded, because there is no
                    // earlier point yet to draw a tail from.
                    if (comet.started && emit >= 1f) {
                        var streak = new Particle { position = point, tail = comet.last, life = 0.75f, radius = 0.0635f, color = Rope, alpha = Mathf.Clamp01(1f - age / 0.6f) };
                        if (soft != null) {
                            soft.particles.Add(streak);
                        }
                        if (jagged != null) {
                            // Particle is a struct, and it was already added to the soft layer, so
                            // halving the radius here affects only the jagged copy.
                            streak.radius *= 0.5f; // thinner core
                            jagged.particles.Add(streak);
                        }
                    }
                    if (!comet.started || emit >= 1f) {
                        comet.last = point;
                        comet.started = true;
                    }
                    // Comet is a struct, so the updated copy must be written back, or the angle,
                    // radius and last point would reset every frame.
                    comets[i] = comet;
                }
                if (emit >= 1f) {
                    emit--;
                }
            });
            foreach (var layer in new[] { soft, jagged }) {
                if (layer != null) {
                    layer.locked = true;
                    // Streak alpha is the emission-time fade multiplied by the streak's own fade
                    // over its life.
                    layer.color = (t, p) => { var color = p.color; color.a = p.alpha * (1f - t); return color; };
                }
            }
        }

        // Two comets looping red streaks around the relic, in opposite directions, until End.
        private void StartLoops() {
            var loop = AddLayer(Kind.Line, "shiv_kb_beam_generic2.png", true, 3f, true);
            // Without the line layer, no loops run at all.
            if (loop == null) {
                return;
            }
            loop.locked = true;
            loop.color = (t, p) => { var color = p.color; color.a = 1f - t; return color; };
            Comet[] comets =
            {
                new Comet { axis = OnSphere(), angle = Range(0f, 360f), speed = Range(420f, 600f) * 1, radius = 0.127f },
                new Comet { axis = OnSphere(), angle = Range(0f, 360f), speed = Range(420f, 600f) * -1, radius = 0.127f },
            };
            float emit = 0f;
            extras.Add(stopFade => {
                // After End, no new streaks are added.
                if (stopping) {
                    return;
                }
                float dt = Time.deltaTime;
                emit += dt * 40f;
                for (int i = 0; i < comets.Length; i++) {
                    var comet = comets[i];
                    comet.angle += comet.speed * dt;
                    // Each frame, the axis drifts a little toward a fresh random direction, by a
                    // fraction of dt × 0.8, so the orbit plane wanders.
                    comet.axis = Vector3.Slerp(comet.axis, OnSphere(), dt * 0.8f).normalized;
                    // The orbit point is this tangent turned about the axis, giving a circle of
                    // radius 0.127 × scale around the relic. When the axis is nearly vertical, the
                    // cross product is close to zero, so right is used instead.
                    var tangent = Vector3.Cross(comet.axis, Vector3.up);
                    if (tangent.sqrMagnitude < 1e-4f) {
                        tangent = Vector3.right;
                    }
                    var point = transform.position + Quaternion.AngleAxis(comet.angle, comet.axis) * tangent.normalized * comet.radius * scale;
                    if (comet.started && emit >= 1f) {
                        loop.particles.Add(new Particle { position = point, tail = comet.last, life = 0.75f, radius = 0.0381f, color = Rope });
                    }
                    if (!comet.started || emit >= 1f) {
                        comet.last = point;
                        comet.started = true;
                    }
                    comets[i] = comet;
                }
                if (emit >= 1f) {
                    emit--;
                }
            });
        }

        /// <summary>
        /// A second call does nothing.
        /// </summary>
        public void End() {
            if (stopping) {
                return;
            }
            stopping = true;
            lifetime = 0.8f;
            // The object is destroyed 0.05 s after the new 0.8 s lifetime ends.
            Object.Destroy(gameObject, 0.85f);
        }

        private static readonly Color Rope = ShivKbFx.Rgb(253, 59, 65);

        private struct Comet {
            public Vector3 axis;
            public float angle;
            public float speed;
            public float radius;
            public float inward;
            /// <summary>
            /// The previous emission point, used as the tail of the next streak. It is only valid
            /// once started is true.
            /// </summary>
            public Vector3 last;
            public bool started;
        }
    }
}

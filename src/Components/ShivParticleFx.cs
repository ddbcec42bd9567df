using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Base for CPU-simulated effects: a container that simulates its layers' particle lists and draws each layer
    // through its own renderer.
    public abstract class ShivParticleFx : MonoBehaviour
    {
        protected enum Kind { Sprite, Streak, Line }

        protected sealed class Layer
        {
            public Kind kind;
            public ShivKbSprites sprites;
            public ShivMeleeStreaks streaks;
            public float drag;
            public float maxTrail;    // streak length ceiling
            public Vector3 gravity;
            public bool locked;       // offset every frame by the anchor's movement: the particle travels with its host
            public bool sharedMaterial;   // the material belongs to other layers and must not be destroyed with this one
            public readonly List<Particle> particles = new List<Particle>();
            public float frames = 1f;
            public float endFade = 1f;
            public float opacity = 1f;                                   // whole-layer alpha multiplier
            public Func<float, Particle, float> size = (float t, Particle p) => 1f;    // t: normalized age
            public Func<float, Particle, Color> color = (float t, Particle p) => p.color;
        }

        protected struct Particle
        {
            public Vector3 position, velocity, tail;
            public float age, life, radius, roll, spin, alpha, trail;
            public Color color;
            public int frame;    // the sprite sheet frame
        }

        // One shared material per (texture, additive, strength) for layers that ask to share it.
        private static readonly Dictionary<string, Material> sharedMaterials = new Dictionary<string, Material>();

        // The overbright is scaled by 0.6, and by the particle strength for additive layers.
        protected Layer AddLayer(Kind kind, string texture, bool additive, float overbright, bool shareMaterial = false)
        {
            // Example: overbright 2 with strength 0.5 on an additive layer gives 2 × 0.6 × 0.5 =
            // 0.6.
            float bright = overbright * ShivKbFx.brightnessScale * (additive ? ParticleStrength : 1f);
            Material material;
            // "R" keeps the brightness exact in the key, so slightly different values never share
            // a material.
            string key = texture + (additive ? "+" : "-") + bright.ToString("R");
            // A cached material that Unity has destroyed compares equal to null and is rebuilt.
            if (!shareMaterial || !sharedMaterials.TryGetValue(key, out material) || material == null)
            {
                material = ShivKbFx.Material(texture, additive, bright);
                if (material != null && shareMaterial)
                {
                    sharedMaterials[key] = material;
                }
            }
            if (material == null)
            {
                return null;
            }
            // Strength acts on brightness for additive layers and on opacity for the others, never
            // both.
            var layer = new Layer { kind = kind, opacity = additive ? 1f : ParticleStrength, sharedMaterial = shareMaterial };
            if (kind == Kind.Sprite)
            {
                layer.sprites = new ShivKbSprites(transform, texture, material);
            }
            else
            {
                layer.streaks = new ShivMeleeStreaks(transform, texture, material);
            }
            layers.Add(layer);
            return layer;
        }
        private readonly List<Layer> layers = new List<Layer>();
        protected readonly List<Action<float>> extras = new List<Action<float>>();    // extra per-frame work, given the decay
        private float stopAt = -1f;

        public void Stop()    // cut off: the particles fade out over a tenth of a second
        {
            if (stopAt < 0f)
            {
                stopAt = age;
            }
        }
        protected float lifetime;
        private float age;
        protected readonly List<Action> cleanups = new List<Action>();
        protected virtual float ParticleSize => 1f;
        protected virtual float ParticleStrength => 1f;           // read at layer creation
        private Transform anchor;
        private Vector3 anchorLast;

        protected static readonly System.Random random = new System.Random();
        protected static float Range(float a, float b) => a + (float)random.NextDouble() * (b - a);
        protected static Vector3 OnSphere()
        {
            var direction = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            return direction.sqrMagnitude > 1e-4f ? direction.normalized : Vector3.up;
        }
        /// <summary>
        /// Remaps t so that t = 0.5 maps to bias: bias 0.25 gives an exponent of 2 and 0.5² = 0.25.
        /// Bias must be above 0 and not 1 for the exponent to be finite and useful.
        /// </summary>
        protected static float Bias(float t, float bias) => Mathf.Pow(Mathf.Clamp01(t), Mathf.Log(bias) / Mathf.Log(0.5f));

        protected static T Create<T>(string name, Vector3 position, Transform follow) where T : ShivParticleFx
        {
            var effect = new GameObject(name) { transform = { position = position } }.AddComponent<T>();
            effect.anchor = follow;
            // With no anchor the first frame's movement is zero, because anchorLast already equals
            // the start position.
            effect.anchorLast = follow != null ? follow.position : position;
            return effect;
        }

        private void Update()
        {
            using (ShivPerf.Scope _ = ShivPerf.Time("cpu particles"))
            {
                UpdateTimed();
            }
        }

        private void UpdateTimed()
        {
            float dt = Time.deltaTime;
            age += dt;
            var move = Vector3.zero;
            if (anchor != null)
            {
                move = anchor.position - anchorLast;
                anchorLast = anchor.position;
                transform.position = anchor.position;    // the container rides with the host
            }
            // After Stop the fade goes from 1 to 0 over 0.1 seconds; at 0.05 seconds past stop it
            // is 0.5.
            float fade = stopAt >= 0f ? Mathf.Clamp01(1f - (age - stopAt) / 0.1f) : 1f;
            // Alive starts true only within the lifetime; any particle still living or waiting to
            // be born keeps the object.
            bool alive = age < lifetime && fade > 0f;
            foreach (Action<float> extra in extras)
            {
                extra(fade);
            }
            foreach (Layer layer in layers)
            {
                if (layer.sprites != null) layer.sprites.Begin(); else layer.streaks.Begin();
                for (int i = 0; i < layer.particles.Count; i++)
                {
                    Particle p = layer.particles[i];
                    p.age += dt;
                    // A negative age is a delay; such a particle isn't drawn but still counts as
                    // alive.
                    if (p.age < 0f)    // staggered birth: motionless until its time comes
                    {
                        layer.particles[i] = p;
                        alive = true;
                        continue;
                    }
                    float t = p.age / p.life;
                    // Dead particles stay in the list and are only skipped.
                    if (t >= 1f) continue;
                    alive = true;
                    if (layer.locked)
                    {
                        p.position += move;
                        p.tail += move;
                    }
                    // Drag is per thirtieth of a second, so it stays frame-rate independent: drag
                    // 0.1 over one second leaves 0.9³⁰ ≈ 4% of the speed.
                    p.velocity *= Mathf.Pow(1f - layer.drag, dt * 30f);
                    p.velocity += layer.gravity * dt;
                    p.position += p.velocity * dt;
                    if (layer.kind == Kind.Line) p.tail += p.velocity * dt;    // a line's tail travels with the head
                    p.roll += p.spin * dt;
                    layer.particles[i] = p;
                    var color = layer.color(t, p);
                    color.a = Mathf.Clamp01(color.a * fade * layer.opacity);
                    float radius = p.radius * layer.size(t, p) * ParticleSize;
                    // Frames split the sheet horizontally: with 4 frames, frame 2 takes u from 0.5
                    // to 0.75.
                    var uv = new Rect(p.frame / layer.frames, 0f, 1f / layer.frames, 1f);
                    if (layer.kind == Kind.Sprite) layer.sprites.Add(p.position, radius * 2f, p.roll, color, uv);
                    else if (layer.kind == Kind.Line) layer.streaks.Add(p.position, p.tail, radius, color, uv);
                    else
                    {
                        // The streak grows with speed but is capped at maxTrail before scaling by
                        // ParticleSize.
                        float length = Mathf.Min(p.velocity.magnitude * p.trail, layer.maxTrail) * ParticleSize;
                        // A near-still particle draws its streak downward instead of normalizing a
                        // zero vector.
                        Vector3 backward = p.velocity.sqrMagnitude > 1e-6f ? -p.velocity.normalized : Vector3.down;
                        layer.streaks.Add(p.position, p.position + backward * length, radius, color, uv);
                    }
                }
                if (layer.sprites != null) layer.sprites.End(); else layer.streaks.End();
            }
            if (!alive)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            foreach (Layer layer in layers)
            {
                if (layer.sprites != null)
                {
                    layer.sprites.Destroy();
                    // Shared materials are kept because other layers and later effects still use
                    // the cached instance.
                    if (!layer.sharedMaterial) Destroy(layer.sprites.renderer.sharedMaterial);
                }
                if (layer.streaks != null)
                {
                    layer.streaks.Destroy();
                    if (!layer.sharedMaterial) Destroy(layer.streaks.renderer.sharedMaterial);
                }
            }
            foreach (Action cleanup in cleanups)
            {
                cleanup();
            }
        }

        protected static Color Gradient(float t, float p0, Color c0, float p1, Color c1) => Color.Lerp(c0, c1, Mathf.InverseLerp(p0, p1, t));
    }
}

// Stand-in for the engine (UnityEngine): particle systems keep module values and count live particles over time. No drawing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Gradient = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Mesh = 6, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemMeshShapeType { Triangle = 2 }

    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // Value at time t (0..1) halfway between min and max for the random modes.
            public float Evaluate(float time) => Evaluate(time, 0.5f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curve != null ? curve.Evaluate(time) * curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves: return curveMin != null && curveMax != null ? Mathf.Lerp(curveMin.Evaluate(time), curveMax.Evaluate(time), lerpFactor) * curveMultiplier : 0f;
                    default: return constant;
                }
            }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
        }

        public partial struct Particle
        {
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
        }

        // Stored module values (public so prefabs can set them); the module structs read and write these.
        public float duration = 5f;
        public bool loop = true;
        public bool playOnAwake = true;
        public MinMaxCurve startLifetime = 5f;
        public int maxParticles = 1000;
        public bool emissionEnabled = true;
        public MinMaxCurve rateOverTime = 10f;
        public Burst[] bursts = new Burst[0];
        public ShapeModule.Data shapeData = ShapeModule.Data.Default;
        public MinMaxCurve velocityX, velocityY, velocityZ;
        public MinMaxGradient colorOverLifetimeColor = Color.white;
        public bool trailsEnabled;
        public MinMaxGradient trailsColorOverLifetime = Color.white;
        /// <summary>
        /// Unlike Unity, where these module values move, shape and colour the particles, here they
        /// are only stored and read back; the simulation below reads none of the shape, velocity,
        /// colour or trail values.
        /// </summary>
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        public partial struct ShapeModule
        {
            public partial struct Data
            {
                public bool enabled;
                public ParticleSystemShapeType shapeType;
                public ParticleSystemMeshShapeType meshShapeType;
                public float radius;
                public Vector3 position, rotation, scale;
                public Mesh mesh;
                public SkinnedMeshRenderer skinnedMeshRenderer;
                public static Data Default => new Data { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, scale = Vector3.one };
            }
            readonly ParticleSystem s;
            public ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.shapeData.enabled; set => s.shapeData.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeData.shapeType; set => s.shapeData.shapeType = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => s.shapeData.meshShapeType; set => s.shapeData.meshShapeType = value; }
            public float radius { get => s.shapeData.radius; set => s.shapeData.radius = value; }
            public Vector3 position { get => s.shapeData.position; set => s.shapeData.position = value; }
            public Vector3 rotation { get => s.shapeData.rotation; set => s.shapeData.rotation = value; }
            public Vector3 scale { get => s.shapeData.scale; set => s.shapeData.scale = value; }
            public Mesh mesh { get => s.shapeData.mesh; set => s.shapeData.mesh = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeData.skinnedMeshRenderer; set => s.shapeData.skinnedMeshRenderer = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            public VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            public ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public MinMaxGradient color { get => s.colorOverLifetimeColor; set => s.colorOverLifetimeColor = value; }
        }

        public partial struct TrailModule
        {
            readonly ParticleSystem s;
            public TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailsColorOverLifetime; set => s.trailsColorOverLifetime = value; }
        }

        // Simulation: particles are (age, lifetime) pairs; the system advances lazily to Time.time when read.
        // Run-time state lives beside the component (not in its fields), so a copy made by Instantiate starts fresh.
        sealed class Sim { public readonly List<Particle> live = new List<Particle>(); public bool started, playing, emitting, paused; public float time, lastSync, emitDebt; }
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ParticleSystem, Sim> sims = new System.Runtime.CompilerServices.ConditionalWeakTable<ParticleSystem, Sim>();
        Sim S => sims.GetValue(this, _ => new Sim());

        Sim Sync()
        {
            var m = S;
            float now = Time.time;
            // Starting play here waits for the first read of the system, not Awake as in Unity,
            // and the clock starts at that read.
            if (!m.started) { m.started = true; m.lastSync = now; m.playing = m.emitting = playOnAwake && gameObject.activeInHierarchy; if (m.playing) Advance(m, 0f); return m; }
            float dt = now - m.lastSync;
            m.lastSync = now;
            if (m.playing && !m.paused && dt > 0f && gameObject.activeInHierarchy) Advance(m, dt);
            return m;
        }

        void Spawn(Sim m, int count)
        {
            for (int i = 0; i < count && m.live.Count < maxParticles; i++)
            {
                // Unlike Unity, which draws a random lifetime for each particle in the random
                // modes, this takes the middle value each time. For example, start lifetime set to
                // (2, 4) gives every particle 3 seconds.
                float life = Mathf.Max(0.0001f, startLifetime.Evaluate(duration > 0f ? m.time / duration : 0f));
                m.live.Add(new Particle { remainingLifetime = life, startLifetime = life });
            }
        }

        // Steps of at most 1/30 s, so births and deaths within a long wait keep their order.
        void Advance(Sim m, float dt)
        {
            if (dt <= 0f) { Step(m, 0f); return; }
            while (dt > 0f && m.playing) { float step = Mathf.Min(dt, 1f / 30f); Step(m, step); dt -= step; }
        }

        void Step(Sim m, float dt)
        {
            for (int i = m.live.Count - 1; i >= 0; i--)
            {
                var p = m.live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) m.live.RemoveAt(i); else m.live[i] = p;
            }
            if (m.emitting && emissionEnabled)
            {
                float before = m.time, after = loop ? m.time + dt : Mathf.Min(m.time + dt, duration);
                foreach (var b in bursts)
                    if (dt == 0f ? b.time == before : b.time > before && b.time <= after) Spawn(m, Mathf.RoundToInt(b.count.Evaluate(0f)));
                m.emitDebt += rateOverTime.Evaluate(duration > 0f ? before / duration : 0f) * Mathf.Max(0f, after - before);
                int n = (int)(m.emitDebt + 1e-4f); m.emitDebt -= n; Spawn(m, n);
            }
            m.time += dt;
            if (m.emitting && !loop && m.time >= duration) m.emitting = false;
            if (loop && duration > 0f && m.time >= duration) { m.time -= duration; if (m.emitting && emissionEnabled) foreach (var b in bursts) if (b.time <= m.time) Spawn(m, Mathf.RoundToInt(b.count.Evaluate(0f))); }
            if (!m.emitting && m.live.Count == 0) m.playing = false;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public int particleCount => Sync().live.Count;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var s in Systems(withChildren))
            {
                var m = s.Sync();
                bool fresh = !m.playing;
                if (fresh) { m.time = 0f; m.emitDebt = 0f; }
                m.playing = m.emitting = true; m.paused = false;
                if (fresh) s.Advance(m, 0f);
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                var m = s.Sync();
                m.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m.live.Clear();
                if (m.live.Count == 0) m.playing = false;
            }
        }

        // Advances by t seconds at once and leaves the system paused, as the engine does.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // The fixedTimeStep argument is ignored. Unity steps at the fixed delta time when it
            // is true, but here Advance always splits t into steps of at most 1/30 s.
            foreach (var s in Systems(withChildren))
            {
                var m = s.Sync();
                if (restart) { m.live.Clear(); m.time = 0f; m.emitDebt = 0f; m.playing = m.emitting = true; s.Advance(m, 0f); }
                if (m.playing) s.Advance(m, t);
                m.paused = true;
            }
        }

        public int GetParticles(Particle[] particles)
        {
            var live = Sync().live;
            int n = Mathf.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }
    }
}

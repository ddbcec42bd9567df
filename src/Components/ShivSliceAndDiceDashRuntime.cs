/*
 * Builds the visual for one dash from particle systems under this object and ten ribbon meshes
 * made at runtime, which follow a list of sampled foot positions. Configure finds the child
 * particle systems, materials and curves. Begin then resets state for a new dash, turns the streak
 * velocity along pathHeading, picks per-track values and seeds the first point. Sample must then
 * be called with non-decreasing ages: it appends points, steps the particles by hand and rebuilds
 * every mesh. Emission ends at duration or through StopEmission, and OnDestroy frees the meshes
 * and cloned materials.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShivMod.Survivors.Shiv.Components {
    public sealed class ShivSliceAndDiceDashRuntime : MonoBehaviour {
        /// <summary>
        /// One sampled foot position, the dash age it was recorded at and the path length from the
        /// first point; age drives fading and length drives the texture V.
        /// </summary>
        private sealed class Point {
            public Vector3 feet;
            public float born;
            public float distance;
        }

        /// <summary>
        /// Shared by every instance and used only through Range.
        /// </summary>
        private static readonly System.Random random = new System.Random();
        public static ConfigEntry<bool> deadlockTrailsConfig;
        private const float ParticleGrey = 0.69f;
        /// <summary>
        /// True while InitConfig has not bound the entry, so the random per-track mode is the
        /// default.
        /// </summary>
        public static bool DeadlockTrails => deadlockTrailsConfig == null || deadlockTrailsConfig.Value;
        /// <summary>
        /// Snapshot taken in Begin, so Begin and every later BuildRibbon use the same mode even if
        /// the config entry changes mid-dash.
        /// </summary>
        private bool deadlockTrails;
        private Material deadlockLight;
        private const int GlowPasses = 3;
        /// <summary>
        /// Pass layout: 0–5 alternate gradient (even) and lightning (odd) for tracks 1–3, 6 is the
        /// ground crack, and 7–9 are the glow for tracks 1–3.
        /// </summary>
        private const int PassCount = 10;
        private const float GlowWidth = 3f;
        /// <summary>
        /// Dash length the ribbon birth-alpha curve is timed against; see birthTimeScale in
        /// BuildRibbon.
        /// </summary>
        private const float SourceDashDuration = 0.42f;
        public float duration = 0.42f;
        public float ribbonLifetime = 0.32f;
        public float groundLifetime = 4f;
        public float sourceUnit = 0.0254f;
        public float groundWidth = 1.27f;
        public float groundTextureSize = 7.62f;
        public float offsetMin = 0.508f;
        public float offsetMax = 0.889f;
        public float radiusMin = 0.25f;
        public float radiusMax = 1f;
        public bool showBody = true;
        public bool showRibbons = true;
        public bool showDust = true;
        /// <summary>
        /// Per-track values for tracks 0–2, chosen in Begin.
        /// </summary>
        private readonly float[] trackLife = new float[3];
        private readonly float[] trackRadial = new float[3];
        private readonly float[] trackRadius = new float[3];
        private readonly float[] trackAngle = new float[3];
        private readonly List<Point> points = new List<Point>();
        /// <summary>
        /// Scratch lists reused by BuildRibbon for every pass, so rebuilding allocates no new
        /// lists.
        /// </summary>
        private readonly List<Point> live = new List<Point>();
        private readonly List<Vector3> vertexBuffer = new List<Vector3>();
        private readonly List<Vector2> uvBuffer = new List<Vector2>();
        private readonly List<Color> colorBuffer = new List<Color>();
        private readonly List<int> triangleBuffer = new List<int>();
        private Mesh[] meshes;
        private MeshRenderer[] renderers;
        /// <summary>
        /// Last age given to Sample; ages may not go backwards.
        /// </summary>
        private float sampledAge;
        private bool stopped;
        private Camera viewCamera;
        private MaterialPropertyBlock properties;
        private ParticleSystem[] systems;
        public Quaternion pathHeading = Quaternion.identity;
        public ParticleSystem bodyBurst;
        public ParticleSystem streaks;
        public ParticleSystem[] dust;
        public Material ribbonBase;
        public Material ribbonLight;
        public Material groundMaterial;
        public AnimationCurve ribbonAlpha;
        public AnimationCurve ribbonBirthAlpha;
        public AnimationCurve groundSize;
        public AnimationCurve groundBirthSize;
        public AnimationCurve groundBirthAlpha;
        public Color ribbonEndColor;

        /// <summary>
        /// Binds only once; later calls return at once.
        /// </summary>
        public static void InitConfig() {
            if (deadlockTrailsConfig != null) return;
            deadlockTrailsConfig = ShivMod.Modules.Config.MyConfig.Bind(
                "Shiv Visuals",
                "Slice and Dice Deadlock trails",
                true,
                "Slice and Dice track trails as in Deadlock: 0.35-1 s random life per trail and the bright blue lightning core (off: the 14 Oct trails).");
        }

        /// <summary>
        /// Uniform value between a and b; a draw of 0.5 in Range(0.35, 1) gives 0.675.
        /// </summary>
        private static float Range(float a, float b) => a + (float)random.NextDouble() * (b - a);

        public int PointCount => points.Count;
        public int RibbonVertexCount {
            get {
                int n = 0;
                if (meshes != null) foreach (var m in meshes) n += m.vertexCount;
                return n;
            }
        }
        public bool IsStopped => stopped;
        /// <summary>
        /// Mesh 6 is the ground crack.
        /// </summary>
        public int GroundVertexCount => meshes == null ? 0 : meshes[6].vertexCount;
        public int AliveParticles {
            get {
                int n = 0;
                // Needs Configure to have filled systems first.
                foreach (var p in systems) if (p.gameObject.activeInHierarchy) n += p.particleCount;
                return n;
            }
        }

        /// <summary>
        /// The three fixed child names "Runtime gradient", "Runtime lightning" and "Runtime ground"
        /// must exist under this object. systems includes inactive children, so Begin can switch
        /// them on and off.
        /// </summary>
        public void Configure(ShivSliceAndDiceVisualSettings settings) {
            bodyBurst = transform.Find(settings.bodyBurst).GetComponent<ParticleSystem>();
            streaks = transform.Find(settings.streaks).GetComponent<ParticleSystem>();
            dust = Array.ConvertAll(settings.dust, p => transform.Find(p).GetComponent<ParticleSystem>());
            ribbonBase = transform.Find("Runtime gradient").GetComponent<MeshRenderer>().sharedMaterial;
            ribbonLight = transform.Find("Runtime lightning").GetComponent<MeshRenderer>().sharedMaterial;
            groundMaterial = transform.Find("Runtime ground").GetComponent<MeshRenderer>().sharedMaterial;
            ribbonAlpha = settings.ribbonAlpha.Build();
            ribbonBirthAlpha = settings.ribbonBirthAlpha.Build();
            groundSize = settings.groundSize.Build();
            groundBirthSize = settings.groundBirthSize.Build();
            groundBirthAlpha = settings.groundBirthAlpha.Build();
            ribbonEndColor = settings.ribbonEndColor;
            ribbonLifetime = settings.ribbonLifetime;
            groundLifetime = settings.groundLifetime;
            sourceUnit = settings.sourceUnit;
            groundWidth = settings.groundWidth;
            groundTextureSize = settings.groundTextureSize;
            offsetMin = settings.offsetMin;
            offsetMax = settings.offsetMax;
            radiusMin = settings.radiusMin;
            radiusMax = settings.radiusMax;
            systems = GetComponentsInChildren<ParticleSystem>(true);
        }
        public void StopEmission(float stopAge) {
            // duration can only shrink and never below the age already sampled: with duration
            // 0.42, sampledAge 0.2 and stopAge 0.1 it becomes 0.2.
            duration = Mathf.Min(duration, Mathf.Max(sampledAge, stopAge));
            stopped = true;
            foreach (var p in systems) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // Turns the burst shape off and drops its body mesh, so it no longer holds the actor's
            // renderer.
            var shape = bodyBurst.shape;
            shape.enabled = false;
            shape.skinnedMeshRenderer = null;
        }

        /// <summary>
        /// Call after Configure; it reuses the instance by clearing the points and stop state and
        /// seeding a new first point at the end.
        /// </summary>
        public void Begin(GameObject actor, Camera view, Vector3 feet, bool grounded) {
            viewCamera = view;
            sampledAge = 0f;
            stopped = false;
            points.Clear();
            transform.position = feet;
            transform.rotation = Quaternion.identity;
            var velocity = streaks.velocityOverLifetime;
            // z is read before it is overwritten below. Its curve is split onto x and z by the
            // heading, so streaks fly along the path: a heading of (0.6, 0, 0.8) gives 60% and 80%
            // of it.
            var sourceVelocity = velocity.z;
            var heading = pathHeading * Vector3.forward;
            velocity.x = ScaleVelocity(sourceVelocity, heading.x);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = ScaleVelocity(sourceVelocity, heading.z);
            var burst = bodyBurst.shape;

            // Prefers the animated body mesh and falls back to the first SkinnedMeshRenderer; with
            // neither, the burst shape is left as it was.
            var bodyMesh = actor == null ? null : ShivModelBones.FindAnimatedBodyMesh(actor.transform) ?? actor.GetComponentInChildren<SkinnedMeshRenderer>();
            if (bodyMesh != null) {
                burst.enabled = true;
                burst.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                burst.skinnedMeshRenderer = bodyMesh;
                burst.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            }
            bodyBurst.gameObject.SetActive(showBody);
            streaks.gameObject.SetActive(showBody);
            foreach (var particle in dust) particle.gameObject.SetActive(grounded && showDust);
            // Restarts only active systems and clears particles left from an earlier use.
            foreach (var particle in systems) {
                if (!particle.gameObject.activeInHierarchy) continue;
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(false);
            }
            deadlockTrails = DeadlockTrails;
            // Three tracks about 120° apart. The random mode draws each value. The fixed mode
            // grades them: with the defaults, track 0 gets radial Lerp(0.508, 0.889, 1/3) = 0.635,
            // and the angles are 0.3, 2.394 and 4.489 rad.
            for (int t = 0; t < 3; t++) {
                if (deadlockTrails) {
                    trackLife[t] = Range(0.35f, 1f);
                    trackRadial[t] = Range(offsetMin, offsetMax);
                    trackRadius[t] = Range(radiusMin, radiusMax);
                    trackAngle[t] = t * Mathf.PI * 2f / 3f + Range(-0.5f, 0.5f);
                } else {
                    trackLife[t] = ribbonLifetime;
                    trackRadial[t] = Mathf.Lerp(offsetMin, offsetMax, (t + 1) / 3f);
                    trackRadius[t] = Mathf.Lerp(radiusMin, radiusMax, (t + 1) / 3f);
                    trackAngle[t] = t * Mathf.PI * 2f / 3f + 0.3f;
                }
            }
            // Must run before renderers is indexed below.
            MakeMeshes();
            // The cloned material is made once per instance, reused by later Begins and destroyed
            // in OnDestroy; if the texture is missing, ribbonLight stays in use.
            if (deadlockTrails && deadlockLight == null && ribbonLight != null) {
                var tex = ShivKbFx.Texture("shiv_dash_lightning_hdr.png");
                if (tex != null) {
                    deadlockLight = new Material(ribbonLight) { name = "TrackLightning Deadlock" };
                    deadlockLight.mainTexture = tex;
                    if (deadlockLight.HasProperty("_Brightness")) deadlockLight.SetFloat("_Brightness", 1f);
                    if (deadlockLight.HasProperty("_Tint")) deadlockLight.SetColor("_Tint", Color.white);
                }
            }
            if (deadlockTrails && deadlockGlow == null && ribbonLight != null) {
                var glow = ShivKbFx.Texture("shiv_dash_glow_hdr.png");
                if (glow != null) {
                    deadlockGlow = new Material(ribbonLight) { name = "TrackGlow Deadlock" };
                    deadlockGlow.mainTexture = glow;
                    if (deadlockGlow.HasProperty("_Brightness")) deadlockGlow.SetFloat("_Brightness", 1f);
                    if (deadlockGlow.HasProperty("_Tint")) deadlockGlow.SetColor("_Tint", Color.white);
                    if (deadlockGlow.HasProperty("_Ribbon")) deadlockGlow.SetFloat("_Ribbon", 0f);
                    // One queue earlier than the lightning material, so the glow is drawn before
                    // the lightning core.
                    deadlockGlow.renderQueue = ribbonLight.renderQueue - 1;
                }
            }
            // Odd passes 1, 3 and 5 are the lightning strips.
            for (int p = 0; p < 6; ++p)
                if (p % 2 == 1) renderers[p].sharedMaterial = deadlockTrails && deadlockLight != null ? deadlockLight : ribbonLight;
            // Sample keeps these glow renderers disabled unless deadlockGlow exists.
            for (int p = 7; p < PassCount; ++p) renderers[p].sharedMaterial = deadlockGlow != null ? deadlockGlow : ribbonLight;
            // Seed point at age 0, so Sample always finds a last point to measure from.
            points.Add(new Point { feet = feet, born = 0f, distance = 0f });
        }

        /// <summary>
        /// Runs once per instance; later Begins reuse the same meshes and renderers.
        /// </summary>
        private void MakeMeshes() {
            if (meshes != null) return;
            meshes = new Mesh[PassCount];
            renderers = new MeshRenderer[PassCount];
            properties = new MaterialPropertyBlock();
            for (int i = 0; i < PassCount; ++i) {
                // Child names follow the pass layout: i = 3 gives "Track 2 lightning" and i = 8
                // gives "Track 2 glow".
                var child = new GameObject(i > 6 ? "Track " + (i - 6) + " glow" : i == 6 ? "Ground crack ribbon" : "Track " + (i / 2 + 1) + (i % 2 == 0 ? " gradient" : " lightning"));
                child.transform.SetParent(transform, false);
                child.layer = gameObject.layer;
                meshes[i] = new Mesh { name = child.name };
                meshes[i].MarkDynamic();
                child.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                renderers[i] = child.AddComponent<MeshRenderer>();
                renderers[i].sharedMaterial = i > 6 ? ribbonLight : i == 6 ? groundMaterial : i % 2 == 0 ? ribbonBase : ribbonLight;
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }
        }

        /// <summary>
        /// Multiplies any curve mode by gain. TwoConstants is re-sorted, because a negative gain
        /// swaps the ends: (2, 5) × -0.5 becomes (-2.5, -1).
        /// </summary>
        private static ParticleSystem.MinMaxCurve ScaleVelocity(ParticleSystem.MinMaxCurve source, float gain) {
            if (source.mode == ParticleSystemCurveMode.Constant) return new ParticleSystem.MinMaxCurve(source.constant * gain);
            if (source.mode == ParticleSystemCurveMode.TwoConstants)
                return new ParticleSystem.MinMaxCurve(Mathf.Min(source.constantMin * gain, source.constantMax * gain),
                    Mathf.Max(source.constantMin * gain, source.constantMax * gain));
            if (source.mode == ParticleSystemCurveMode.Curve)
                return new ParticleSystem.MinMaxCurve(source.curveMultiplier * gain, source.curve);
            // Any other mode is treated as two curves sharing a multiplier.
            return new ParticleSystem.MinMaxCurve(source.curveMultiplier * gain, source.curveMin, source.curveMax);
        }

        /// <summary>
        /// Needs Begin first. With rebuild false, points and particles still advance but no mesh
        /// work is done.
        /// </summary>
        public void Sample(float age, Vector3 feet, bool grounded, bool rebuild = true) {
            if (age < sampledAge) throw new InvalidOperationException("Replay must create a fresh dash visual.");
            float delta = age - sampledAge;
            transform.position = feet;
            // Points are only recorded up to duration, with a small tolerance. Moves under 1 mm
            // (squared 1e-6) are skipped, and distance adds up the path length.
            if (age <= duration + 1e-5f) {
                var last = points[points.Count - 1];
                if ((last.feet - feet).sqrMagnitude > 1e-6f) points.Add(new Point { feet = feet, born = age, distance = last.distance + Vector3.Distance(last.feet, feet) });
            }
            // Emission stops once, on reaching duration; existing particles keep simulating.
            if (!stopped && age >= duration - 1e-5f) {
                stopped = true;
                foreach (var p in systems) if (p.gameObject.activeInHierarchy) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            // Systems are stepped by hand by the elapsed age, carrying on from their current state
            // without restarting.
            if (delta > 0f) foreach (var p in systems) if (p.gameObject.activeInHierarchy) p.Simulate(delta, false, false, true);
            sampledAge = age;
            if (!rebuild) return;
            for (int i = 0; i < PassCount; ++i) {
                // The crack shows only when grounded with dust on. Glow needs ribbons, the random
                // mode and the glow material. All other passes follow showRibbons.
                renderers[i].enabled = i == 6 ? grounded && showDust : i > 6 ? showRibbons && deadlockTrails && deadlockGlow != null : showRibbons;
                BuildRibbon(i, age, grounded);
                // One property block is shared and written to each renderer in turn.
                properties.SetFloat("_Age", age);
                renderers[i].SetPropertyBlock(properties);
            }
        }

        /// <summary>
        /// Builds a strip with two vertices per live point, pushed sideways by half the width, and
        /// a quad between neighbouring points. It leaves an empty mesh for an ungrounded crack, a
        /// glow without its material, or fewer than two live points.
        /// </summary>
        private void BuildRibbon(int pass, float age, bool grounded) {
            var mesh = meshes[pass];
            mesh.Clear();
            bool crack = pass == 6;
            if (crack && !grounded) return;
            bool glowPass = pass > 6;
            int segmentIndex = glowPass ? pass - 7 : pass / 2;
            if (glowPass && !(deadlockTrails && deadlockGlow != null)) return;
            float lifetime = crack ? groundLifetime : trackLife[segmentIndex];
            live.Clear();
            // A point lives while its age is under the lifetime: with lifetime 0.5 at age 1.0,
            // only points born after 0.5 remain.
            foreach (var point in points) if (age - point.born < lifetime) live.Add(point);
            if (live.Count < 2) return;
            int n = live.Count;
            vertexBuffer.Clear();
            uvBuffer.Clear();
            colorBuffer.Clear();
            triangleBuffer.Clear();
            // Pass 6 gets segmentIndex 3, so it is clamped to 2 to keep the arrays in range; its
            // lifetime comes from groundLifetime instead.
            int row = Mathf.Min(segmentIndex, 2);
            float ring = trackRadial[row];
            float angle = trackAngle[row];
            bool lightning = (glowPass || pass % 2 == 1) && deadlockTrails && deadlockLight != null;
            // Stretches the birth curve over shorter dashes: duration 0.21 gives ×2. The 0.05
            // floor caps the scale at 8.4.
            float birthTimeScale = deadlockTrails ? SourceDashDuration / Mathf.Max(0.05f, duration) : 1f;
            // Offset on a ring around the point: 1.1 up, flattened vertically to 0.65 and turned
            // with the path heading.
            Vector3 trailOffset = pathHeading * new Vector3(Mathf.Cos(angle) * ring, 1.1f + Mathf.Sin(angle) * ring * 0.65f, 0f);
            for (int i = 0; i < n; ++i) {
                var point = live[i];
                float t = Mathf.Clamp01((age - point.born) / lifetime);
                var center = point.feet + (crack ? Vector3.up * 0.05f : trailOffset);
                // Central difference of neighbours; the end points use one-sided differences.
                var tangent = live[Mathf.Min(n - 1, i + 1)].feet - live[Mathf.Max(0, i - 1)].feet;
                // The crack lies flat, so its side vector is horizontal. Ribbons face the camera,
                // or use -Z when there is none.
                var viewVector = crack ? Vector3.up : (viewCamera != null ? viewCamera.transform.position - center : Vector3.back).normalized;
                var sideVector = Vector3.Cross(tangent.normalized, viewVector).normalized;
                // Ribbon width example with trackRadius 0.5 and sourceUnit 0.0254: gradient
                // 0.0508, lightning 0.127, glow 0.381. The crack scales groundWidth by the
                // size-over-life curve and the birth-size curve of the point's record time.
                float width = crack ? groundWidth * Mathf.Max(0f, groundSize.Evaluate(t)) * Mathf.Clamp01(groundBirthSize.Evaluate(point.born)) : 2f * sourceUnit * trackRadius[row] * (glowPass ? 15f : pass % 2 == 0 ? 2f : 5f);
                var color = crack ? new Color(0.11764706f, 0.10980392f, 0.10980392f, Mathf.SmoothStep(1f, 0f, t))
                    : Color.Lerp(new Color(ParticleGrey, ParticleGrey, ParticleGrey), ribbonEndColor, Mathf.InverseLerp(0.25f, 0.8f, t));
                // Dividing by ParticleGrey makes the starting grey 1; only red is clamped, and
                // alpha is kept.
                if (lightning) {
                    float keepA = color.a;
                    color /= ParticleGrey;
                    color.r = Mathf.Min(1f, color.r);
                    color.a = keepA;
                }
                color.a *= Mathf.Clamp01(crack ? groundBirthAlpha.Evaluate(point.born) : ribbonBirthAlpha.Evaluate(point.born * birthTimeScale));
                // In the random mode, past t = 0.356 the strip fades smoothly, so t = 0.678 gives
                // 0.5; otherwise ribbonAlpha is used.
                float lifeAlpha = deadlockTrails && t > 0.356f ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.356f, 1f, t)) : Mathf.Clamp01(ribbonAlpha.Evaluate(t));
                // The first two points fade in: i = 0 gives 0 and i = 1 gives 0.5.
                if (!crack) color.a *= lifeAlpha * Mathf.InverseLerp(0f, 2f, i);
                vertexBuffer.Add(transform.InverseTransformPoint(center - sideVector * width * 0.5f));
                vertexBuffer.Add(transform.InverseTransformPoint(center + sideVector * width * 0.5f));
                // V follows path length, so the texture stays fixed along the path. The crack
                // repeats every groundTextureSize and ribbons every 1000 sourceUnit.
                float v = point.distance / (crack ? groundTextureSize : 1000f * sourceUnit);
                uvBuffer.Add(new Vector2(0f, v));
                uvBuffer.Add(new Vector2(1f, v));
                colorBuffer.Add(color);
                colorBuffer.Add(color);
                // Two triangles join row i to row i + 1.
                if (i < n - 1) {
                    int v0 = i * 2;
                    triangleBuffer.Add(v0);
                    triangleBuffer.Add(v0 + 2);
                    triangleBuffer.Add(v0 + 1);
                    triangleBuffer.Add(v0 + 1);
                    triangleBuffer.Add(v0 + 2);
                    triangleBuffer.Add(v0 + 3);
                }
            }
            mesh.SetVertices(vertexBuffer);
            mesh.SetUVs(0, uvBuffer);
            mesh.SetColors(colorBuffer);
            mesh.SetTriangles(triangleBuffer, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// DestroyImmediate is used outside play mode, where Destroy is not allowed.
        /// </summary>
        private void OnDestroy() {
            if (meshes != null) foreach (var m in meshes) if (m != null) { if (Application.isPlaying) Object.Destroy(m); else Object.DestroyImmediate(m); }
            if (deadlockLight != null) { if (Application.isPlaying) Object.Destroy(deadlockLight); else Object.DestroyImmediate(deadlockLight); }
            if (deadlockGlow != null) { if (Application.isPlaying) Object.Destroy(deadlockGlow); else Object.DestroyImmediate(deadlockGlow); }
        }

        private Material deadlockGlow;
    }
}

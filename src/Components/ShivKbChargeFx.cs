/*
 * Draws a charge effect at a character's feet: a ring ribbon laid down point by point over a short
 * emission window, then, after a set delay, a burst of smoke puffs drifting outward. ShivKbSprites
 * rebuilds one mesh of camera-facing quads every frame through a Begin, Add calls, then End
 * sequence. ShivKbChargeFx.Spawn creates a host at the foot position and Build creates the ring
 * and dust renderers. LateUpdate advances a single age clock that drives both parts, starts the
 * dust once the delay has passed, and destroys the host only after dust has started and neither
 * part has anything left to show.
 */
using System.Collections.Generic;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShivMod.Survivors.Shiv.Components
{
    // One camera-facing plane per particle, in one mesh. Size is in world units; the parent's
    // scale is never multiplied in.
    public sealed class ShivKbSprites
    {
        /// <summary>
        /// Child object's renderer; its transform is the local space that Add converts every corner
        /// into.
        /// </summary>
        public readonly MeshRenderer renderer;
        /// <summary>
        /// Fade range for Add, measured as the share of the camera's vertical view a sprite covers;
        /// fading is skipped while endFadeSize is zero or less, its default.
        /// </summary>
        public float startFadeSize;
        public float endFadeSize;

        /// <summary>
        /// One mesh reused for the whole lifetime and refilled each frame, hence MarkDynamic below;
        /// the four lists are the per-frame staging buffers End uploads from.
        /// </summary>
        private readonly Mesh mesh = new Mesh();
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> triangles = new List<int>();
        private Camera camera;

        /// <summary>
        /// The host is parented without keeping world position and put on the noCollision layer;
        /// the caller owns the returned object and must call Destroy to free the mesh.
        /// </summary>
        public ShivKbSprites(Transform parent, string name, Material material)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.layer = RoR2.LayerIndex.noCollision.intVal;
            mesh.MarkDynamic();
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Must run before any Add in a frame: it empties last frame's buffers and caches the scene
        /// camera that Add uses for facing and fading.
        /// </summary>
        public void Begin()
        {
            vertices.Clear();
            uvs.Clear();
            colors.Clear();
            triangles.Clear();
            camera = ShivKbFx.SceneCamera();
        }

        public void Add(Vector3 centre, float size, float rollDegrees, Color color, Rect uvRect)
        {
            // Zero-size or fully transparent sprites add no geometry at all.
            if (size <= 0f || color.a <= 0f)
                return;
            if (endFadeSize > 0f && camera != null)
            {
                // Depth along the view axis is clamped to 0.05 so points at or behind the camera
                // never divide by zero or go negative.
                float depth = Mathf.Max(0.05f, Vector3.Dot(centre - camera.transform.position, camera.transform.forward));
                // Share of screen height the sprite spans, e.g. size 1 at depth 10 with a 60°
                // field of view: 1 / (2 × 10 × 0.577) ≈ 0.087; with fade sizes 0.2 to 0.3, a share
                // of 0.25 halves alpha and 0.3 or more drops the sprite.
                float pixels = size / (2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
                color.a *= 1f - Mathf.InverseLerp(startFadeSize, endFadeSize, pixels);
                if (color.a <= 0f)
                    return;
            }
            // Without a camera the quad falls back to the world XY plane.
            Vector3 right = camera != null ? camera.transform.right : Vector3.right;
            Vector3 up = camera != null ? camera.transform.up : Vector3.up;
            // Roll turns the quad's axes about the view direction before they are scaled to half
            // the size.
            Quaternion roll = Quaternion.AngleAxis(rollDegrees, camera != null ? camera.transform.forward : Vector3.forward);
            right = roll * right * (size * 0.5f);
            up = roll * up * (size * 0.5f);
            // Corners are computed in world space and then converted into the renderer's local
            // space, so the parent's position, rotation and scale cancel out and the size stays in
            // world units.
            Transform t = renderer.transform;
            int i = vertices.Count;
            vertices.Add(t.InverseTransformPoint(centre - right - up));
            vertices.Add(t.InverseTransformPoint(centre + right - up));
            vertices.Add(t.InverseTransformPoint(centre + right + up));
            vertices.Add(t.InverseTransformPoint(centre - right + up));
            uvs.Add(new Vector2(uvRect.xMin, uvRect.yMin));
            uvs.Add(new Vector2(uvRect.xMax, uvRect.yMin));
            uvs.Add(new Vector2(uvRect.xMax, uvRect.yMax));
            uvs.Add(new Vector2(uvRect.xMin, uvRect.yMax));
            for (int j = 0; j < 4; j++)
                colors.Add(color);
            // Two triangles per quad over the four corners just added, offset by the vertex count
            // taken before them.
            triangles.Add(i);
            triangles.Add(i + 2);
            triangles.Add(i + 1);
            triangles.Add(i);
            triangles.Add(i + 3);
            triangles.Add(i + 2);
        }

        public void End()
        {
            // Clearing first means the previous frame's triangle indices never point past a
            // shorter new vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Fixed 2000-unit local bounds stop Unity from culling the mesh as sprites drift away
            // from the host origin.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
        }

        /// <summary>
        /// Frees only the mesh; the host object is a child of the parent passed in and is destroyed
        /// along with it.
        /// </summary>
        public void Destroy()
        {
            if (mesh != null)
                Object.Destroy(mesh);
        }
    }

    public sealed class ShivKbChargeFx : MonoBehaviour
    {
        /// <summary>
        /// emitRate × emitTime = 12.5, rounded up in Build to 13 ring points; at 20 points per
        /// orbit they are 18° apart and span 0° to 216°.
        /// </summary>
        private const float emitRate = 50f;
        private const float emitTime = 0.25f;
        private const float ringLife = 1f;
        private const float perOrbit = 20f;
        private const int dustCount = 32;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<float> ringWidth = new List<float>();
        private readonly List<float> widths = new List<float>();
        private readonly List<Color> colors = new List<Color>();
        private ShivKbRibbon ring;
        private ShivKbSprites dust;
        private Dust[] dusts;
        private float age;
        /// <summary>
        /// A negative dustAge means the dust has not started; StartDust sets it to zero.
        /// </summary>
        private float dustAge = -1f;
        private float dustDelay;
        private Vector3 centre;

        /// <summary>
        /// The effect stays fixed at the foot position captured here and does not follow the body
        /// afterward.
        /// </summary>
        public static void Spawn(RoR2.CharacterBody body, float dustDelay)
        {
            if (body == null) return;
            var host = new GameObject("Shiv Killing Blow charge");
            Vector3 foot = body.footPosition;
            host.transform.position = foot;
            var fx = host.AddComponent<ShivKbChargeFx>();
            fx.centre = foot;
            fx.dustDelay = dustDelay;
            fx.Build();
        }

        private void Build()
        {
            var ringMat = ShivKbFx.Material("shiv_kb_beam_blood.png", true, 3.6f);
            var dustMat = ShivKbFx.Material("shiv_kb_smoke_atlas.png", false, 1.8f);
            if (ringMat != null) ring = new ShivKbRibbon(transform, "Ring", ringMat);
            if (dustMat != null) dust = new ShivKbSprites(transform, "Dust", dustMat);
            int count = Mathf.CeilToInt(emitRate * emitTime);
            // One random width per ring point, fixed for the life of the effect.
            for (int i = 0; i < count; i++) ringWidth.Add(Random.Range(16f, 18f) * 0.5f * 2f * ShivKbFx.Unit);
        }

        /// <summary>
        /// Places 32 puffs on a 0.762-unit circle around the centre, each moving outward along its
        /// own horizontal direction.
        /// </summary>
        private void StartDust()
        {
            dusts = new Dust[dustCount];
            for (int i = 0; i < dusts.Length; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float grey = Random.Range(163f, 189f);
                // frame comes from an int Random.Range with an exclusive upper bound, so it is 0
                // to 4 and selects one of five atlas columns in UpdateDust.
                dusts[i] = new Dust
                {
                    position = centre + outward * 0.762f,
                    velocity = outward * (Random.Range(20f, 50f) * ShivKbFx.Unit),
                    life = Random.Range(3f, 3.5f),
                    radius = Random.Range(20f, 30f) * ShivKbFx.Unit,
                    alpha = Random.Range(75f, 150f) / 255f,
                    roll = Random.Range(0f, 360f),
                    spin = Random.Range(5f, 35f) * (Random.value < 0.5f ? -1f : 1f),
                    color = ShivKbFx.Rgb(grey, grey, grey, 1f),
                    frame = Random.Range(0, 5)
                };
            }
            dustAge = 0f;
        }

        /// <summary>
        /// The dust must be started before UpdateDust runs in the same frame, so the first dust
        /// frame is already drawn.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (dustAge < 0f && age >= dustDelay) StartDust();
            bool ringLive = UpdateRing();
            bool dustLive = UpdateDust(dt);
            // Requiring dustAge ≥ 0 keeps the host alive through the delay even after the ring has
            // finished.
            if (!ringLive && !dustLive && dustAge >= 0f)
                Destroy(gameObject);
        }

        private bool UpdateRing()
        {
            if (ring == null) return false;
            points.Clear();
            widths.Clear();
            colors.Clear();
            // Points appear one per 1/50 s, e.g. age 0.1 gives floor(5) + 1 = 6 points, capped at
            // the 13 widths built.
            int live = Mathf.Min(ringWidth.Count, Mathf.FloorToInt(age * emitRate) + 1);
            Color bright = ShivKbFx.Rgb(130f, 255f, 139f, 226f / 255f);
            bool any = false;
            for (int i = 0; i < live; i++)
            {
                float birth = i / emitRate;
                // Each point lasts ringLife seconds from its own birth, so the ring disappears
                // starting from its oldest end.
                float life = (age - birth) / ringLife;
                if (life < 0f || life >= 1f) continue;
                any = true;
                float angle = i / perOrbit * Mathf.PI * 2f;
                points.Add(centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.762f + Vector3.up * 0.127f);
                // Later points start wider: point 0 uses a factor of 0.15 and point 12 (birth
                // 0.24) uses 0.63; every width then shrinks linearly to zero over the point's
                // life.
                widths.Add(ringWidth[i] * Mathf.Clamp01(birth / 0.5f + 0.15f) * (1f - life));
                Color color = bright;
                color.a *= ShivKbFx.Fade(life, emitTime, emitTime);
                colors.Add(color);
            }
            // A ribbon needs at least two points; otherwise the previous frame's geometry is
            // cleared.
            if (points.Count >= 2) ring.Build(points, widths, colors, 12.7f, 0f, null);
            else ring.Clear();
            // Reports the ring as live through the emission window even on frames with no point
            // currently visible.
            return any || age < emitTime;
        }

        private bool UpdateDust(float dt)
        {
            // Before dust starts this returns true so the host is kept; with no dust material it
            // returns false once started.
            if (dust == null || dusts == null) return dustAge < 0f;
            dustAge += dt;
            dust.Begin();
            bool any = false;
            Color green = ShivKbFx.Rgb(159f, 243f, 171f, 1f);
            for (int i = 0; i < dusts.Length; i++)
            {
                Dust d = dusts[i];
                float life = dustAge / d.life;
                if (life >= 1f) continue;
                any = true;
                // Drag is scaled by frame time, so speed falls by 0.95 for every 1/30 s; at 60 fps
                // each frame multiplies by about 0.975.
                d.velocity *= Mathf.Pow(0.95f, dt * 30f);
                d.velocity += Vector3.up * (0.254f * dt);
                d.position += d.velocity * dt;
                d.roll += d.spin * dt;
                // Dust is a struct, so the updated copy has to be written back into the array.
                dusts[i] = d;
                // Size grows fast and then levels off: life 0.01 gives about 1.7 × 0.71 ≈ 1.21,
                // and life 1 gives the full 1.7.
                float size = 1.7f * Mathf.Pow(Mathf.Clamp01(life), 0.074f);
                // The grey tint blends toward green over the second half of each puff's life.
                Color c = Color.Lerp(d.color, green, Mathf.Clamp01((life - 0.5f) / 0.5f));
                // Alpha fades in through ShivKbFx.Fade on dustAge and falls linearly to zero over
                // the second half of life.
                c.a = d.alpha * ShivKbFx.Fade(dustAge, 0.1f, 0f) * Mathf.Clamp01((1f - life) / 0.5f);
                dust.Add(d.position, d.radius * 2f * size, d.roll, c, new Rect(d.frame / 5f, 0f, 0.2f, 1f));
            }
            dust.End();
            return any;
        }

        private void OnDestroy()
        {
            if (ring != null) ring.Destroy();
            if (dust != null) dust.Destroy();
        }

        /// <summary>
        /// Per-puff state: life is a duration in seconds, and the current life fraction is derived
        /// from dustAge on each update.
        /// </summary>
        private struct Dust
        {
            public Vector3 position;
            public Vector3 velocity;
            public float life;
            public float radius;
            public float alpha;
            public float roll;
            public float spin;
            public Color color;
            public int frame;
        }
    }
}

/*
 * Draws a swinging rope trail for a character when an effect spawns. The effect component waits
 * until its effect data resolves to a body with a model, then creates a separate rope object that
 * follows that model. The rope precomputes a ring of emitter positions and velocities from
 * serialized settings. Each LateUpdate it works out which particles are alive, places them
 * relative to the followed transform, and rebuilds up to three camera-facing ribbon meshes through
 * them. Settings and materials are static fields on the effect class, and while settings is null
 * nothing starts.
 */
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Polls each Update until the effect data resolves to a body with a model, so the rope starts
    /// on the first frame all of them exist; after that it only retries finding a camera for the
    /// rope.
    /// </summary>
    public sealed class ShivKillingBlowSwingEffect : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; if still null when an effect appears, that effect keeps
        /// polling and never draws.
        /// </summary>
        public static ShivKillingBlowSwingSettings settings;
        public static Material darkMaterial, brightMaterial, glowMaterial;
        /// <summary>
        /// reports is static, so the debug log fires for the first four swings across all
        /// instances, not per effect.
        /// </summary>
        EffectComponent effect; ShivKillingBlowSwingRope rope; bool started; static int reports;

        void Update()
        {
            // The viewer is refilled here because no camera may have been found when the rope
            // began; until then the rope uses Camera.main or a fixed eye.
            if (started) { if (rope && !rope.viewer) rope.viewer = GameCamera(); return; }
            if (!effect) effect = GetComponent<EffectComponent>();
            if (!effect || effect.effectData == null || settings == null) return;
            var owner = effect.effectData.ResolveNetworkedObjectReference();
            var body = owner ? owner.GetComponent<CharacterBody>() : null;
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model) return;
            started = true;
            // The rig is a new root object, not a child of the effect, so it outlives the effect
            // object and removes itself on its own duration or when the model is destroyed.
            var rig = new GameObject("ShivKillingBlowSwing"); rig.layer = LayerIndex.noCollision.intVal;
            rope = rig.AddComponent<ShivKillingBlowSwingRope>(); rope.viewer = GameCamera(); rope.Begin(model, settings, darkMaterial, brightMaterial, glowMaterial);
            if (reports++ < 4) ShivDebug.Log($"[ShivKillingBlow Swing] Execute swing started on {body.name}; camera={rope.viewer != null}; duration={rope.Duration:F2}s");
        }

        /// <summary>
        /// Prefers the scene camera of the first camera rig that has one, falling back to
        /// Camera.main when none does.
        /// </summary>
        static Camera GameCamera()
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList) if (rig && rig.sceneCam) return rig.sceneCam;
            return Camera.main;
        }
    }

    /// <summary>
    /// Fields of a Unity Keyframe in serializable form; Curve turns an array of these into an
    /// AnimationCurve.
    /// </summary>
    [System.Serializable]
    public sealed class ShivKillingBlowSwingKey { public float time, value, inSlope, outSlope; }
    /// <summary>
    /// Colour stop with 0 to 255 channels; Begin divides each by 255 and uses position as the
    /// gradient key time.
    /// </summary>
    [System.Serializable]
    public sealed class ShivKillingBlowSwingStop { public float position; public int r, g, b; }
    /// <summary>
    /// Lengths here are in a source unit that sourceUnit scales to world units; positionOffset,
    /// velocityOffset and darkColorScale are read as three-element arrays.
    /// </summary>
    [System.Serializable]
    public sealed class ShivKillingBlowSwingSettings
    {
        public int version, maxParticles;
        public float sourceUnit, ropeDelay, emissionDuration, emissionRate, lifetime, particlesPerOrbit;
        public float ringRadius, ringSpeed, ringYaw, ringPitch, drag;
        public float[] positionOffset, velocityOffset, darkColorScale;
        public float radiusStartScale, radiusEndScale, radiusBias, fadeInTime, fadeOutTime;
        public ShivKillingBlowSwingKey[] radiusCurve, alphaCurve;
        public ShivKillingBlowSwingStop[] colorStops;
        public float darkRadiusScale, darkTextureWorldSize, darkTextureScroll;
        public float brightRadiusScale, brightTextureWorldSize, brightTextureScroll, brightTextureOffset, brightOverbright, brightAddSelf;
    }

    /// <summary>
    /// Particle i is born i / emissionRate seconds into the rope clock and flies from its ring
    /// position under drag. The surviving particles, in birth order, form the spline that the
    /// meshes follow.
    /// </summary>
    public sealed class ShivKillingBlowSwingRope : MonoBehaviour
    {
        struct Point { public Vector3 position; public float halfWidth; public Color color; }
        public Transform follow; public Camera viewer; public bool destroyWhenDone = true;
        public float widthScale = 0.5f, darkWidthScale = 0.6f, glowWidthScale = 3f, swingLead = 0.1f, elapsed;
        ShivKillingBlowSwingSettings settings;
        AnimationCurve radiusCurve, alphaCurve; Gradient colors;
        Mesh darkMesh, brightMesh, glowMesh; Vector3[] ringOffsets, ringVelocities;
        readonly System.Collections.Generic.List<Point> alive = new System.Collections.Generic.List<Point>();
        readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
        readonly System.Collections.Generic.List<Color> vertexColors = new System.Collections.Generic.List<Color>();
        readonly System.Collections.Generic.List<Vector2> uvs = new System.Collections.Generic.List<Vector2>();
        readonly System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
        int count; bool hadFollow;
        /// <summary>
        /// Example: ropeDelay 0.3, swingLead 0.1, emissionDuration 0.2 and lifetime 0.5 give 0.2 +
        /// 0.2 + 0.5 = 0.9 s, by which every particle has died.
        /// </summary>
        public float Duration => Mathf.Max(0f, settings.ropeDelay - swingLead) + settings.emissionDuration + settings.lifetime;
        public int AliveCount => alive.Count;
        public int DarkVertexCount => darkMesh.vertexCount;
        public int BrightVertexCount => brightMesh.vertexCount;

        /// <summary>
        /// LateUpdate does nothing until this runs, because settings stays null. It bakes the
        /// curves, the gradient, the meshes and the per-particle ring, then samples time zero so
        /// the meshes are valid on the first frame.
        /// </summary>
        public void Begin(Transform target, ShivKillingBlowSwingSettings source, Material dark, Material bright, Material glow = null)
        {
            follow = target; hadFollow = target != null; settings = source;
            radiusCurve = Curve(source.radiusCurve); alphaCurve = Curve(source.alphaCurve);
            // Gradient alpha is fixed at 1, because Sample sets each point's alpha from alphaCurve
            // and the fades.
            colors = new Gradient(); var colorKeys = new GradientColorKey[source.colorStops.Length];
            for (int i = 0; i < colorKeys.Length; i++) { var stop = source.colorStops[i]; colorKeys[i] = new GradientColorKey(new Color(stop.r / 255f, stop.g / 255f, stop.b / 255f), stop.position); }
            colors.SetKeys(colorKeys, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
            // A glow layer is created only when a glow material is given, and Sample skips it
            // otherwise.
            darkMesh = Layer("Swing dark rope", dark); if (glow != null) glowMesh = Layer("Swing glow", glow); brightMesh = Layer("Swing bright rope", bright);
            // Emission time times rate, capped by maxParticles; for example, 0.2 s at 100 per
            // second gives 20 particles.
            count = Mathf.Min(source.maxParticles, Mathf.RoundToInt(source.emissionDuration * source.emissionRate));
            ringOffsets = new Vector3[count]; ringVelocities = new Vector3[count];
            var basis = AngleMatrix(source.ringPitch, source.ringYaw, 0); var centre = SourceVector(source.positionOffset);
            for (int i = 0; i < count; i++)
            {
                // One full orbit every particlesPerOrbit particles; with 8 per orbit, particle 10
                // gives 10 / 8 % 1 = 0.25, a quarter turn round.
                float angle = 2f * Mathf.PI * (i / source.particlesPerOrbit % 1f);
                var radial = basis.MultiplyVector(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0));
                ringOffsets[i] = centre + radial * source.ringRadius;
                ringVelocities[i] = radial * source.ringSpeed + SourceVector(source.velocityOffset);
            }
            elapsed = 0; Sample(0);
        }

        void LateUpdate()
        {
            if (settings == null) return;
            // hadFollow separates a rope that never had a target from one whose target was
            // destroyed; only the second removes itself here.
            if (hadFollow && follow == null) { Destroy(gameObject); return; }
            elapsed += Time.deltaTime; Sample(elapsed);
            if (destroyWhenDone && elapsed > Duration) Destroy(gameObject);
        }

        public void Sample(float time)
        {
            // ropeTime is the rope's own clock. The rope starts ropeDelay - swingLead seconds after
            // Sample(0), and ropeTime is negative before that.
            elapsed = time; alive.Clear(); float ropeTime = time + swingLead - settings.ropeDelay; var rot = follow != null ? follow.rotation : Quaternion.identity; var pos = follow != null ? follow.position : Vector3.zero; float retain = Mathf.Max(0.0001f, 1 - settings.drag);
            for (int i = 0; i < count; i++)
            {
                // Unborn and expired particles are skipped, so alive holds a contiguous run of
                // indices, oldest first.
                float age = ropeTime - i / settings.emissionRate; if (age < 0 || age >= settings.lifetime) continue; float t = age / settings.lifetime;
                // Closed form of velocity decaying by retain per 1/30 s tick: the distance factor
                // is (1 - retain^(30*age)) / (30 * -ln retain), so it approaches 1/(30 * -ln
                // retain) as age grows. With drag 0.1, retain is 0.9 and the limit is about 0.316
                // s of initial velocity. The 0.0001 floor on retain keeps the logarithm finite
                // when drag is 1 or more; with no drag (retain 1) the factor is the age itself.
                float activeTime = retain == 1f ? age : (1 - Mathf.Pow(retain, 30 * age)) / (30 * -Mathf.Log(retain)); var source = ringOffsets[i] + ringVelocities[i] * activeTime;
                // A bias curve through radiusBias at the midpoint: the exponent is log(bias) /
                // log(0.5), so bias 0.25 gives t squared and maps t = 0.5 to 0.25.
                float radiusMix = Mathf.Pow(t, Mathf.Log(settings.radiusBias) / Mathf.Log(0.5f));
                // The radius curve is indexed by particle number, not by age, so it shapes width
                // along the rope; the start and end scales then change it over each particle's
                // life.
                float radius = radiusCurve.Evaluate(i) * Mathf.Lerp(settings.radiusStartScale, settings.radiusEndScale, radiusMix);
                // Smoothstep fades: with fadeInTime 0.1, a particle at t = 0.05 gets 0.5 from the
                // fade-in. The fade-out does the same over the last fadeOutTime of life.
                float alpha = Mathf.Clamp01(alphaCurve.Evaluate(i)) * Spline(t / settings.fadeInTime) * Spline((1 - t) / settings.fadeOutTime);
                var color = colors.Evaluate(t); color.a = alpha;
                // Positions are rebuilt from the followed transform on every sample, so the whole
                // rope moves and turns with the model.
                alive.Add(new Point { position = pos + rot * (ToUnity(source) * settings.sourceUnit), halfWidth = radius * settings.sourceUnit, color = color });
            }
            // Eye point for facing the camera: the viewer, else Camera.main, else 10 units behind
            // the target along world -Z.
            var eye = viewer != null ? viewer.transform.position : Camera.main != null ? Camera.main.transform.position : pos + Vector3.back * 10;
            Build(darkMesh, eye, 2, settings.darkRadiusScale * darkWidthScale, settings.darkTextureWorldSize, settings.darkTextureScroll, 0, true, ropeTime);
            // Glow takes the bright radius scale widened by glowWidthScale, but the dark texture
            // size and scroll.
            if (glowMesh != null) Build(glowMesh, eye, 3, settings.brightRadiusScale * glowWidthScale, settings.darkTextureWorldSize, settings.darkTextureScroll, 0, false, ropeTime);
            Build(brightMesh, eye, 3, settings.brightRadiusScale, settings.brightTextureWorldSize, settings.brightTextureScroll, settings.brightTextureOffset, false, ropeTime);
        }

        /// <summary>
        /// Samples a Catmull-Rom spline through the alive points tesselation times per segment and
        /// emits two vertices per sample. That gives (alive - 1) * tesselation + 1 samples, so 5
        /// points at tesselation 3 give 13 samples and 26 vertices.
        /// </summary>
        void Build(Mesh mesh, Vector3 eye, int tesselation, float radiusScale, float worldSize, float scroll, float offset, bool dark, float ropeTime)
        {
            vertices.Clear(); vertexColors.Clear(); uvs.Clear(); triangles.Clear();
            if (alive.Count >= 2)
            {
                float distance = 0; Vector3 previousSide = Vector3.zero, previous = Vector3.zero, previousTangent = Vector3.zero;
                for (int i = 0; i < alive.Count - 1; i++)
                {
                    // Index clamping repeats the end points, so the spline still passes through
                    // the first and last particles.
                    var p0 = alive[Mathf.Max(i - 1, 0)]; var p1 = alive[i]; var p2 = alive[i + 1]; var p3 = alive[Mathf.Min(i + 2, alive.Count - 1)];
                    // Only the last segment adds its t = 1 sample; elsewhere that point is the
                    // next segment's t = 0.
                    int n = i == alive.Count - 2 ? tesselation + 1 : tesselation;
                    for (int j = 0; j < n; j++)
                    {
                        float t = j / (float)tesselation;
                        var point = CatmullRom(p0.position, p1.position, p2.position, p3.position, t);
                        var sourceTangent = CatmullRomTangent(p0.position, p1.position, p2.position, p3.position, t);
                        // Arc length is measured to the centre of the previous vertex pair and
                        // drives the V coordinate.
                        if (vertices.Count > 0) distance += Vector3.Distance(point, (vertices[vertices.Count - 1] + vertices[vertices.Count - 2]) * .5f);
                        float half = Mathf.Lerp(p1.halfWidth, p2.halfWidth, t) * radiusScale * widthScale;
                        var viewDir = (eye - point).normalized; var tangent = Vector3.ProjectOnPlane(sourceTangent, viewDir).normalized;
                        if (vertices.Count > 0)
                        {
                            float angle = Vector3.Angle(previousTangent, tangent) * Mathf.Deg2Rad;
                            float proj = Vector3.ProjectOnPlane(point - previous, viewDir).magnitude;
                            // Caps the half width at 95% of the on-screen radius of curvature
                            // (step length over turning angle), so the inner edge does not fold on
                            // sharp bends; a 0.1 step turning 0.5 rad limits it to 0.19.
                            if (angle > .0001f) half = Mathf.Min(half, .95f * proj / angle);
                        }
                        previous = point; previousTangent = tangent; var color = Color.Lerp(p1.color, p2.color, t);
                        if (dark) color = new Color(color.r * settings.darkColorScale[0], color.g * settings.darkColorScale[1], color.b * settings.darkColorScale[2], color.a);
                        // Perpendicular to both the tangent and the view direction; when they line
                        // up, world up is used.
                        var side = Vector3.Cross(sourceTangent, eye - point); side = side.sqrMagnitude > 1e-8f ? side.normalized : Vector3.up;
                        // Keeps the side on the same side as the previous sample so the strip does
                        // not twist; the zero start vector leaves the first side unchanged.
                        if (Vector3.Dot(side, previousSide) < 0) side = -side;
                        // The texture repeats every worldSize source units along the rope and
                        // slides by scroll times the rope clock.
                        previousSide = side; float v = (distance / settings.sourceUnit + scroll * ropeTime + offset) / worldSize;
                        int i0 = vertices.Count; vertices.Add(point - side * half); vertices.Add(point + side * half);
                        vertexColors.Add(color); vertexColors.Add(color); uvs.Add(new Vector2(1, v)); uvs.Add(new Vector2(0, v));
                        // Two triangles join this pair of vertices to the previous pair; the first
                        // sample adds none.
                        if (i0 >= 2) { triangles.Add(i0 - 2); triangles.Add(i0 - 1); triangles.Add(i0); triangles.Add(i0 - 1); triangles.Add(i0 + 1); triangles.Add(i0); }
                    }
                }
            }
            // With fewer than two alive points the lists stay empty and the mesh is cleared.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(vertexColors); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
        }

        Mesh Layer(string name, Material material)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false); go.layer = gameObject.layer;
            var mesh = new Mesh { name = name }; mesh.MarkDynamic(); go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            return mesh;
        }

        /// <summary>
        /// Meshes created in code are separate objects, so they are destroyed here along with the
        /// rope.
        /// </summary>
        void OnDestroy() { if (darkMesh != null) Destroy(darkMesh); if (brightMesh != null) Destroy(brightMesh); if (glowMesh != null) Destroy(glowMesh); }
        static AnimationCurve Curve(ShivKillingBlowSwingKey[] keys) { var frames = new Keyframe[keys.Length]; for (int i = 0; i < keys.Length; i++) frames[i] = new Keyframe(keys[i].time, keys[i].value, keys[i].inSlope, keys[i].outSlope); return new AnimationCurve(frames); }
        /// <summary>
        /// Smoothstep on x clamped to 0..1: 0 at 0, 0.5 at 0.5, and 1 at 1 and beyond.
        /// </summary>
        static float Spline(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
        static Vector3 SourceVector(float[] v) => new Vector3(v[0], v[1], v[2]);
        /// <summary>
        /// Source z becomes Unity y, source x becomes Unity z, and source y becomes Unity -x.
        /// </summary>
        static Vector3 ToUnity(Vector3 s) => new Vector3(-s.y, s.z, s.x);
        /// <summary>
        /// The first column is the rotated forward axis (cos pitch cos yaw, cos pitch sin yaw, -sin
        /// pitch); the ring lies in the plane of the first two columns.
        /// </summary>
        static Matrix4x4 AngleMatrix(float pitch, float yaw, float roll)
        {
            float sp = Mathf.Sin(pitch * Mathf.Deg2Rad), cp = Mathf.Cos(pitch * Mathf.Deg2Rad), sy = Mathf.Sin(yaw * Mathf.Deg2Rad), cy = Mathf.Cos(yaw * Mathf.Deg2Rad), sr = Mathf.Sin(roll * Mathf.Deg2Rad), cr = Mathf.Cos(roll * Mathf.Deg2Rad);
            var m = Matrix4x4.identity; m.m00 = cp * cy; m.m10 = cp * sy; m.m20 = -sp; m.m01 = sr * sp * cy - cr * sy; m.m11 = sr * sp * sy + cr * cy; m.m21 = sr * cp; m.m02 = cr * sp * cy + sr * sy; m.m12 = cr * sp * sy - sr * cy; m.m22 = cr * cp; return m;
        }
        /// <summary>
        /// Gives b at t = 0 and c at t = 1, with a and d shaping the tangents.
        /// </summary>
        static Vector3 CatmullRom(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t) => .5f * (2 * b + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t * t + (3 * b - a - 3 * c + d) * t * t * t);
        /// <summary>
        /// Normalized derivative of CatmullRom; when it is near zero, it falls back to the chord
        /// from b to c.
        /// </summary>
        static Vector3 CatmullRomTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        { var tangent = .5f * (c - a + 2 * (2 * a - 5 * b + 4 * c - d) * t + 3 * (3 * b - a - 3 * c + d) * t * t); return tangent.sqrMagnitude > 1e-10f ? tangent.normalized : (c - b).normalized; }
    }
}

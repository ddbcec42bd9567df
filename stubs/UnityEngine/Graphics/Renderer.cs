// Stand-in for the engine (UnityEngine): renderers keep their materials and settings; bounds come from mesh or points. No drawing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        // Plain visibility: enabled, active and not forced off (no cameras are culled here).
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block = null; else (block ?? (block = new MaterialPropertyBlock())).CopyFrom(properties); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block != null) dest.CopyFrom(block); else dest.Clear(); }

        // Local-space box this renderer covers; world bounds transform its corners.
        protected virtual Bounds LocalBox(out Transform space) { space = transform; return new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds bounds
        {
            get
            {
                var local = LocalBox(out var space);
                if (space == null) return local;
                Vector3 c = local.center, e = local.extents;
                var result = new Bounds(space.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(space.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return result;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        protected override Bounds LocalBox(out Transform space)
        {
            space = transform;
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Bounds? local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get => local ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); set => local = value; }
        protected override Bounds LocalBox(out Transform space) { space = rootBone != null ? rootBone : transform; return localBounds; }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int positionCount { get => points.Length; set { var p = new Vector3[Mathf.Max(0, value)]; System.Array.Copy(points, p, Mathf.Min(p.Length, points.Length)); points = p; } }
        public void SetPosition(int index, Vector3 position) => points[index] = position;

        /// <summary>
        /// Only the points are covered, so widthMultiplier never widens the box, unlike Unity,
        /// whose line bounds include the width.
        /// </summary>
        protected override Bounds LocalBox(out Transform space)
        {
            space = useWorldSpace ? null : transform;
            if (points.Length == 0) return new Bounds(useWorldSpace ? transform.position : Vector3.zero, Vector3.zero);
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Empty body: the stub keeps no trail points, so there is nothing to remove, where Unity
        /// erases the trail drawn so far.
        /// </summary>
        public void Clear() { }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }
}

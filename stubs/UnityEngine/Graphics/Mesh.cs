// Stand-in for the engine (UnityEngine): meshes keep their arrays; bounds and normals are computed.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; } = true;

        public Vector3[] vertices { get => verts; set => verts = value ?? new Vector3[0]; }
        public int vertexCount => verts.Length;
        public Color32[] colors32
        {
            get => System.Array.ConvertAll(colors, c => (Color32)c);
            set => colors = value == null ? new Color[0] : System.Array.ConvertAll(value, c => (Color)c);
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, whereas in Unity false also resets the vertex attribute
        /// layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0];
            colors = new Color[0]; boneWeights = new BoneWeight[0]; triangles = new int[0];
        }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// submesh is ignored and the whole index list is replaced; Unity sets only the given
        /// submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

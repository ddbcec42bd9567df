/*
 * Builds one mesh of streak quads each frame. Begin clears the buffers and fetches the scene
 * camera, Add appends one camera-facing quad per streak, and End uploads the buffers, so calls
 * must come in that order. Each quad runs from a transparent tail to its coloured head. Destroy
 * frees only the mesh; the GameObject made in the constructor remains under its parent.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShivMod.Survivors.Shiv.Components;

// Batches camera-facing streak quads into one dynamic mesh, each fading from a transparent tail
// to its coloured head.
public sealed class ShivMeleeStreaks
{
    public readonly MeshRenderer renderer;
    private readonly Mesh mesh = new Mesh();
    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector2> uvs = new List<Vector2>();
    private readonly List<Color> colors = new List<Color>();
    private readonly List<int> triangles = new List<int>();
    private Camera camera;

    public ShivMeleeStreaks(Transform parent, string name, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.layer = LayerIndex.noCollision.intVal;
        // The mesh is rewritten on every End.
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    public void Begin()
    {
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
        triangles.Clear();
        camera = ShivKbFx.SceneCamera();
    }

    public void Add(Vector3 head, Vector3 tail, float width, Color color, Rect uvRect)
    {
        // Zero-width or fully transparent streaks add no geometry.
        if (width <= 0 || color.a <= 0)
        {
            return;
        }

        var along = head - tail;
        // A head equal to its tail gets a tiny upward length so the cross product below stays
        // defined.
        if (along.sqrMagnitude < 1e-8f)
        {
            along = Vector3.up * 0.001f;
        }

        var toCamera = camera != null ? camera.transform.position - head : Vector3.up;
        // The side vector is perpendicular to both the streak and the view line, so the quad faces
        // the camera. It extends width on each side, making a 0.05 width quad 0.1 m across.
        var side = Vector3.Cross(along, toCamera);
        side = side.sqrMagnitude > 1e-8f ? side.normalized * width : Vector3.right * width;

        // Vertices are stored in the renderer's local space.
        var worldToLocal = renderer.transform;
        var start = vertices.Count;
        vertices.Add(worldToLocal.InverseTransformPoint(tail - side));
        vertices.Add(worldToLocal.InverseTransformPoint(tail + side));
        vertices.Add(worldToLocal.InverseTransformPoint(head + side));
        vertices.Add(worldToLocal.InverseTransformPoint(head - side));
        uvs.Add(new Vector2(uvRect.xMin, uvRect.yMin));
        uvs.Add(new Vector2(uvRect.xMax, uvRect.yMin));
        uvs.Add(new Vector2(uvRect.xMax, uvRect.yMax));
        uvs.Add(new Vector2(uvRect.xMin, uvRect.yMax));
        // The tail vertices get zero alpha and the head vertices full colour, producing the fade
        // along the streak.
        var clear = new Color(color.r, color.g, color.b, 0);
        colors.Add(clear);
        colors.Add(clear);
        colors.Add(color);
        colors.Add(color);
        // Two triangles, (0,2,1) and (0,3,2), cover the quad.
        triangles.Add(start);
        triangles.Add(start + 2);
        triangles.Add(start + 1);
        triangles.Add(start);
        triangles.Add(start + 3);
        triangles.Add(start + 2);
    }

    public void End()
    {
        // Cleared first so the new index list never refers to a stale vertex count.
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        // Positions are rebuilt in this local space, so bounds never need recalculating.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
    }

    public void Destroy()
    {
        if (mesh != null)
        {
            UnityEngine.Object.Destroy(mesh);
        }
    }
}

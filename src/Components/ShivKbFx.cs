/*
 * Shared helpers for effect visuals. ShivKbFx caches textures from embedded resources, finds
 * particle shaders by name, builds transparent materials from them, and offers small helpers for
 * colours, fades and piecewise-linear curves. AlphaBlendShader, AdditiveShader and Material all
 * call FindShaders, which retries until both shaders are found. ShivKbRibbon owns a dynamic mesh
 * on its own child GameObject and rebuilds it on each Build call as a strip of quads along a list
 * of points. Unless side vectors are given, the strip is turned to face the camera that
 * SceneCamera returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
public static class ShivKbFx
{
	public const float Unit = 0.0254f;
	public const float brightnessScale = 0.6f;
	private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
	private static Shader additive, alphaBlend;
	private static bool shadersSearched;

	public static Texture2D Texture(string file)
	{
		// The != null check uses Unity's null, so a texture that has been destroyed is loaded
		// again.
		if (textures.TryGetValue(file, out Texture2D cached) && cached != null) return cached;
		Assembly assembly = typeof(ShivKbFx).Assembly;
		string name = null;
		// Resources are matched by name suffix, and the last match in enumeration order wins.
		foreach (string candidate in assembly.GetManifestResourceNames())
			if (candidate.EndsWith(file)) name = candidate;
		if (name == null)
		{
			Debug.LogWarning("[Shiv Killing Blow Fx] Missing texture " + file);
			return null;
		}
		using (Stream stream = assembly.GetManifestResourceStream(name))
		using (MemoryStream ms = new MemoryStream())
		{
			stream.CopyTo(ms);
			// The 2×2 texture is a placeholder that LoadImage resizes to the image; mipmaps are
			// requested.
			cached = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			ImageConversion.LoadImage(cached, ms.ToArray());
		}
		cached.wrapMode = TextureWrapMode.Clamp;
		cached.filterMode = FilterMode.Bilinear;
		cached.name = file;
		textures[file] = cached;
		return cached;
	}

	/// <summary>
	/// Counts searches so a log of an incomplete result is written only once.
	/// </summary>
	private static int reports;

	private static void FindShaders()
	{
		// shadersSearched becomes true only when both shaders are found, so an incomplete search
		// is repeated on later calls.
		if (shadersSearched) return;
		try
		{
			// The legacy particle shaders first, then fallbacks.
			additive = Find("Legacy Shaders/Particles/Additive");
			alphaBlend = Find("Legacy Shaders/Particles/Alpha Blended");
			// Each fallback list is tried in order.
			if (additive == null) additive = Find("Particles/Standard Unlit", "Sprites/Default");
			if (alphaBlend == null) alphaBlend = Find("Particles/Standard Unlit", "Sprites/Default");
		}
		catch (System.Exception error) { Debug.LogError("[Shiv Killing Blow Fx] Shader lookup failed: " + error); }
		shadersSearched = additive != null && alphaBlend != null;
		// Logs once on success, since later calls return early, and on the first failed search
		// only.
		if (shadersSearched || reports++ == 0)
			Debug.Log("[Shiv Killing Blow Fx] additive=" + (additive != null ? additive.name : "none") + "; alpha=" + (alphaBlend != null ? alphaBlend.name : "none"));
	}

	public static Shader AlphaBlendShader { get { FindShaders(); return alphaBlend; } }
	public static Shader AdditiveShader { get { FindShaders(); return additive; } }

	private static Shader Find(params string[] names)
	{
		// Searches every loaded shader by name, in the order the names are given.
		Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
		// Names are the outer loop, so an earlier name wins even when a later one comes first
		// among the loaded shaders.
		foreach (string candidate in names)
			foreach (Shader shader in all)
				if (shader != null && shader.name == candidate) return shader;
		return null;
	}

	/// <summary>
	/// Each call creates a new Material; overbright scales only the tint's RGB.
	/// </summary>
	public static Material Material(string texture, bool add, float overbright)
	{
		FindShaders();
		Shader shader = add ? additive : alphaBlend;
		if (shader == null) return null;
		Material material = new Material(shader);
		material.mainTexture = Texture(texture);
		// Legacy particle shaders treat a tint of 0.5 as neutral; Sprites/Default uses 1.
		float white = shader.name == "Sprites/Default" ? 1f : 0.5f;
		// Under a legacy shader an overbright of 2 gives (1, 1, 1, 0.5); under Sprites/Default it
		// gives (2, 2, 2, 1).
		Color tint = new Color(white * overbright, white * overbright, white * overbright, white);
		if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
		if (material.HasProperty("_Color"))
			material.SetColor("_Color", shader.name == "Sprites/Default" ? Color.white : tint);
		// 3100 draws after Unity's default transparent queue of 3000.
		material.renderQueue = 3100;
		return material;
	}

	public static Camera SceneCamera()
	{
		RoR2.LocalUser user = RoR2.LocalUserManager.GetFirstLocalUser();
		Camera cam = user != null && user.cameraRigController != null ? user.cameraRigController.sceneCam : null;
		// Falls back to Camera.main when there is no local user, no camera rig or no scene camera.
		return cam != null ? cam : Camera.main;
	}

	/// <summary>
	/// Takes 0 to 255 colour channels, while alpha stays on the 0 to 1 scale.
	/// </summary>
	public static Color Rgb(float r, float g, float b, float a = 1f) { return new Color(r / 255f, g / 255f, b / 255f, a); }

	/// <summary>
	/// t runs from 0 to 1; with a fade length of 0.1, t = 0.05 or t = 0.95 gives 0.5, and a length
	/// of zero or less turns that side's fade off.
	/// </summary>
	public static float Fade(float t, float fadeIn, float fadeOut)
	{
		float alpha = fadeIn > 0f ? Mathf.Clamp01(t / fadeIn) : 1f;
		if (fadeOut > 0f) alpha *= Mathf.Clamp01((1f - t) / fadeOut);
		return alpha;
	}

	/// <summary>
	/// keys is a flat list of x, y pairs in ascending x, clamped at both ends: keys {0, 0, 1, 10}
	/// with x = 0.25 interpolate 0 and 10 by 0.25 and give 2.5.
	/// </summary>
	public static float Curve(float[] keys, float x)
	{
		if (x <= keys[0]) return keys[1];
		for (int i = 2; i < keys.Length; i += 2)
			if (x <= keys[i]) return Mathf.Lerp(keys[i - 1], keys[i + 1],
				Mathf.InverseLerp(keys[i - 2], keys[i], x));
		return keys[keys.Length - 1];
	}

}

// A ribbon mesh built from a list of points, widths and colours.
public sealed class ShivKbRibbon
{
	public readonly MeshRenderer renderer;
	private readonly Mesh mesh = new Mesh();
	/// <summary>
	/// The lists are cleared and refilled on each Build, so their storage is reused.
	/// </summary>
	private readonly List<Vector3> vertices = new List<Vector3>();
	private readonly List<Vector2> uvs = new List<Vector2>();
	private readonly List<Color> colors = new List<Color>();
	private readonly List<int> triangles = new List<int>();

	public ShivKbRibbon(Transform parent, string name, Material material)
	{
		GameObject body = new GameObject(name);
		body.transform.SetParent(parent, false);
		body.layer = RoR2.LayerIndex.noCollision.intVal;
		// Marked dynamic because Build rewrites the whole mesh on every call.
		mesh.MarkDynamic();
		body.AddComponent<MeshFilter>().sharedMesh = mesh;
		renderer = body.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = false;
	}

	/// <summary>
	/// points, widths, pointColors and any side list are read at the same index. v grows by the
	/// distance travelled divided by textureWorldSize: points 2 units apart with a size of 4 add
	/// 0.5. Each point adds a left and a right vertex in the renderer's local space.
	/// </summary>
	public void Build(IList<Vector3> points, IList<float> widths, IList<Color> pointColors, float textureWorldSize, float vOffset, IList<Vector3> side = null)
	{
		vertices.Clear(); uvs.Clear(); colors.Clear(); triangles.Clear();
		Camera camera = ShivKbFx.SceneCamera();
		Transform local = renderer.transform;
		float v = vOffset;
		for (int i = 0; i < points.Count; i++)
		{
			Vector3 p = points[i];
			if (i > 0) v += Vector3.Distance(points[i - 1], p) /
				Mathf.Max(0.001f, textureWorldSize);
			Vector3 right;
			if (side != null) right = side[i];
			else
			{
				// plane perpendicular to the view; near-degenerate
				// directions fall back to world up
				Vector3 along = points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)];
				Vector3 towardCamera = camera != null ? camera.transform.position - p : Vector3.up;
				right = Vector3.Cross(along, towardCamera);
				// The cross product vanishes when the path points at the camera, so up is used
				// instead.
				if (right.sqrMagnitude < 1e-8f) right = Vector3.up;
				right.Normalize();
			}
			Vector3 half = right * (widths[i] * 0.5f);
			vertices.Add(local.InverseTransformPoint(p - half));
			vertices.Add(local.InverseTransformPoint(p + half));
			uvs.Add(new Vector2(0f, v));
			uvs.Add(new Vector2(1f, v));
			colors.Add(pointColors[i]);
			colors.Add(pointColors[i]);
			if (i > 0)
			{
				// Joins the previous pair to this one; for i = 1 the triangles are (0, 1, 2) and
				// (1, 3, 2).
				int vertex = i * 2;
				triangles.Add(vertex - 2); triangles.Add(vertex - 1); triangles.Add(vertex);
				triangles.Add(vertex - 1); triangles.Add(vertex + 1); triangles.Add(vertex);
			}
		}
		mesh.Clear();
		mesh.SetVertices(vertices);
		mesh.SetUVs(0, uvs);
		mesh.SetColors(colors);
		mesh.SetTriangles(triangles, 0);
		// Fixed bounds 2000 units wide keep the ribbon from being culled as its points move.
		mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
	}

	public void Clear() { mesh.Clear(); }
	public void Destroy() { if (mesh != null) Object.Destroy(mesh); }
}
}

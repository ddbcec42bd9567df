/*
 * Draws a large vertex-coloured figure far off in the sky on regular stages, built once from a
 * binary mesh file in a folder beside the plugin. Init binds three settings and hooks stage start.
 * OnStageStart filters by stage type, skipped scene names and the mode setting, then calls Load
 * and spawns a GameObject carrying this component. Load keeps the mesh, material, model height and
 * model bottom in statics that every instance shares. Each frame LateUpdate fixes a heading once a
 * local body exists, then places, scales and turns the figure around the view camera so it covers
 * a set angle at a set distance.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using ShivMod.Modules.Config;
using ShivMod.Survivors.Shiv;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShivMod.Survivors.Shiv.Components
{
public sealed class ShivHiddenKing : MonoBehaviour
{
	/// <summary>
	/// ShivRuns spawns only when some player's body prefab carries a ShivRageController, Always
	/// spawns on every stage that passes the scene filters, and Off spawns nothing.
	/// </summary>
	public enum Mode { ShivRuns, Always, Off }
	private static ConfigEntry<Mode> mode;
	private static ConfigEntry<float> distanceConfig;
	private static ConfigEntry<float> sizeConfig;

	/// <summary>
	/// Built by Load on its first successful run and then reused for every stage's figure.
	/// </summary>
	private static Mesh mesh;
	private static Material material;
	// The whole figure's height from its feet, in model units, and those feet's height.
	private static float modelHeight = 1f;
	private static float modelBottom;
	/// <summary>
	/// Set on the first Load call, so the file is read and any problem reported only once; later
	/// calls return the cached outcome without touching the disk.
	/// </summary>
	private static bool loadTried;

	/// <summary>
	/// Compared against the scene's base name by exact string equality.
	/// </summary>
	private static readonly string[] skippedScenes = { "bazaar", "limbo", "mysteryspace", "voidoutro", "outro", "voidraid" };

	/// <summary>
	/// With a figure 100 units tall, the feet sit 8 units below camera height before the bob is
	/// added.
	/// </summary>
	private const float SinkFraction = 0.08f;

	/// <summary>
	/// Horizontal unit heading from the camera to the figure, chosen once by PickDirection; placed
	/// keeps it fixed so the figure holds its bearing as the camera moves.
	/// </summary>
	private Vector3 direction;
	private bool placed;
	/// <summary>
	/// Seeded randomly in OnStageStart and advanced in LateUpdate; it drives both the vertical bob
	/// and the yaw sway.
	/// </summary>
	private float bobPhase;

	public static void Init()
	{
		// A second call returns here; without this guard the settings would be bound again and
		// OnStageStart subscribed twice, spawning two figures per stage.
		if (mode != null) return;

		mode = MyConfig.Bind(
			"Shiv World", "Hidden King in the sky", Mode.ShivRuns,
			"Deadlock's Hidden King watches from the far distance on every stage. ShivRuns = only when a player is Shiv; Always; Off.");
		distanceConfig = MyConfig.Bind(
			"Shiv World", "Hidden King distance", 450f,
			"How far away he is drawn, in metres (kept inside the camera's view distance).");
		sizeConfig = MyConfig.Bind(
			"Shiv World", "Hidden King size", 30f,
			"How tall he looks, as the angle he covers in degrees (30 = from the horizon to near the top of the screen when you aim level; bigger values cut off his head unless you look up).");

		RoR2.Stage.onStageStartGlobal += OnStageStart;
	}

	/// <summary>
	/// The HiddenKing subfolder of the directory that holds the plugin's assembly.
	/// </summary>
	private static string Folder => Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "HiddenKing");

	private static void OnStageStart(RoR2.Stage stage)
	{
		// Exceptions are logged here rather than passed on to the other handlers of the
		// stage-start event.
		try
		{
			// A null mode means Init never ran.
			if (mode == null || mode.Value == Mode.Off) return;
			if (stage == null || stage.sceneDef == null) return;
			// Only regular stages, minus the skipped scenes.
			if (stage.sceneDef.sceneType != RoR2.SceneType.Stage) return;
			// A null base name becomes empty, which matches none of the skipped names.
			string sceneName = stage.sceneDef.baseSceneName ?? "";
			for (int i = 0; i < skippedScenes.Length; i++)
				if (sceneName == skippedScenes[i]) return;
			// Only players present when the stage starts are checked.
			if (mode.Value == Mode.ShivRuns && !AnyShiv()) return;
			// A false result (missing file, bad header, or no shader) skips this stage and,
			// because loadTried stays set, every later one.
			if (!Load()) return;

			// The noCollision layer keeps the figure out of physics queries.
			var go = new GameObject("Shiv Hidden King") { layer = RoR2.LayerIndex.noCollision.intVal };
			var filter = go.AddComponent<MeshFilter>();
			filter.sharedMesh = mesh;
			var meshRenderer = go.AddComponent<MeshRenderer>();
			meshRenderer.sharedMaterial = material;
			// Shadows, light and reflection probes and dynamic occlusion are all turned off, so
			// the renderer draws only the mesh with its vertex colours.
			meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
			meshRenderer.receiveShadows = false;
			meshRenderer.lightProbeUsage = LightProbeUsage.Off;
			meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
			meshRenderer.allowOcclusionWhenDynamic = false;
			var king = go.AddComponent<ShivHiddenKing>();
			king.bobPhase = UnityEngine.Random.value * 10f;
			go.SetActive(true);
			Debug.Log($"[Shiv Hidden King] Watching over {sceneName}.");
		}
		catch (Exception e)
		{
			Debug.LogError($"[Shiv Hidden King] Could not place him: {e}");
		}
	}

	/// <summary>
	/// Player controllers and masters that are null, or masters without a body prefab, are skipped.
	/// </summary>
	private static bool AnyShiv()
	{
		foreach (var controller in RoR2.PlayerCharacterMasterController.instances)
		{
			var master = controller != null ? controller.master : null;
			if (master != null && master.bodyPrefab != null
				&& master.bodyPrefab.GetComponent<ShivRageController>() != null) return true;
		}
		return false;
	}

	private static bool Load()
	{
		if (loadTried) return mesh != null && material != null;
		loadTried = true;

		string path = Path.Combine(Folder, "hidden_king.shkm");
		if (!File.Exists(path))
		{
			Debug.LogWarning($"[Shiv Hidden King] {path} missing.");
			return false;
		}
		byte[] bytes = File.ReadAllBytes(path);
		// The header needs at least 16 bytes and the four-letter tag; bytes 4 to 7 are not read.
		if (bytes.Length < 16 || bytes[0] != 'S' || bytes[1] != 'H' || bytes[2] != 'K' || bytes[3] != 'M')
		{
			Debug.LogWarning("[Shiv Hidden King] Bad file.");
			return false;
		}
		// Both counts are 32-bit integers in the machine's byte order.
		int vertexCount = BitConverter.ToInt32(bytes, 8), indexCount = BitConverter.ToInt32(bytes, 12);
		int o = 16;
		var floats = new float[vertexCount * 3];
		// Layout after the header: vertexCount×12 bytes of positions, vertexCount×4 bytes of RGBA
		// colours, indexCount×4 bytes of indices. With vertexCount = 1000 the colours start at 12016.
		Buffer.BlockCopy(bytes, o, floats, 0, vertexCount * 12);
		o += vertexCount * 12;
		var verts = new Vector3[vertexCount];
		var cols = new Color32[vertexCount];
		// The baked colours are sRGB; in linear colour space they are converted first.
		bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
		// These track the vertical extent: vertices spanning y from -0.5 to 3.5 give a modelHeight
		// of 4 and a modelBottom of -0.5.
		float minY = float.MaxValue, maxY = float.MinValue;
		for (int i = 0; i < vertexCount; i++)
		{
			verts[i] = new Vector3(floats[i * 3], floats[i * 3 + 1], floats[i * 3 + 2]);
			minY = Mathf.Min(minY, verts[i].y);
			maxY = Mathf.Max(maxY, verts[i].y);
			// q is vertex i's colour offset, four bytes in RGBA order.
			int q = o + i * 4;
			// In linear space RGB is gamma-decoded (128 gives about 0.216) while alpha is kept as
			// it is; the cast back to Color32 requantises to bytes.
			cols[i] = linear
				? (Color32)new Color(
					Mathf.GammaToLinearSpace(bytes[q] / 255f),
					Mathf.GammaToLinearSpace(bytes[q + 1] / 255f),
					Mathf.GammaToLinearSpace(bytes[q + 2] / 255f),
					bytes[q + 3] / 255f)
				: new Color32(bytes[q], bytes[q + 1], bytes[q + 2], bytes[q + 3]);
		}
		o += vertexCount * 4;
		var tris = new int[indexCount];
		Buffer.BlockCopy(bytes, o, tris, 0, indexCount * 4);

		// 32-bit indices let the mesh address more than 65535 vertices.
		mesh = new Mesh { name = "Shiv Hidden King", indexFormat = IndexFormat.UInt32 };
		mesh.vertices = verts;
		mesh.colors32 = cols;
		mesh.triangles = tris;
		mesh.RecalculateBounds();
		// The 0.01 floor keeps LateUpdate's division by modelHeight finite for a flat model.
		modelHeight = Mathf.Max(0.01f, maxY - minY);
		modelBottom = minY;

		// If the shader is missing, the mesh stays built but material stays null, so this and
		// every later call report failure.
		var shader = ShivKbFx.AlphaBlendShader;
		if (shader == null)
		{
			Debug.LogWarning("[Shiv Hidden King] Particles/Alpha Blended shader not loaded.");
			return false;
		}
		material = new Material(shader) { name = "Shiv Hidden King" };
		// A white texture lets the vertex colours alone set the colour, and 0.5 is the neutral
		// tint for the legacy particle shaders.
		material.mainTexture = Texture2D.whiteTexture;
		if (material.HasProperty("_TintColor"))
			material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));

		Debug.Log($"[Shiv Hidden King] Loaded: {vertexCount} vertices, {indexCount / 3} triangles, linear colours {linear}.");
		return true;
	}

	/// <summary>
	/// Called once, from LateUpdate, with the local body's foot position.
	/// </summary>
	private void PickDirection(Vector3 at)
	{
		Vector3 toward = Vector3.zero;
		if (RoR2.TeleporterInteraction.instance != null)
			toward = RoR2.TeleporterInteraction.instance.transform.position - at;
		toward.y = 0f;
		// When the teleporter lies more than 1 unit away horizontally, the heading is its
		// direction turned 120° about up; a teleporter straight along +Z gives (0.866, 0, -0.5).
		if (toward.sqrMagnitude > 1f)
		{
			// 120 degrees round from the direction of the teleporter.
			direction = Quaternion.AngleAxis(120f, Vector3.up) * toward.normalized;
		}
		else
		{
			// No teleporter: a heading derived from the scene's name.
			string scene = RoR2.SceneCatalog.mostRecentSceneDef != null ? RoR2.SceneCatalog.mostRecentSceneDef.baseSceneName : "";
			// The low 16 bits of the hash map onto 0 to 360 degrees: 0x8000 gives about 180°.
			float degrees = (scene.GetHashCode() & 0xFFFF) / 65535f * 360f;
			direction = Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.forward;
		}
		placed = true;
		Debug.Log($"[Shiv Hidden King] Spawn point {at}, teleporter {(RoR2.TeleporterInteraction.instance != null ? RoR2.TeleporterInteraction.instance.transform.position.ToString() : "none")}, direction {direction}.");
	}

	/// <summary>
	/// Returns null until the first local user has a master with a spawned body.
	/// </summary>
	private static RoR2.CharacterBody LocalBody()
	{
		var user = RoR2.LocalUserManager.GetFirstLocalUser();
		return user != null && user.cachedMaster != null ? user.cachedMaster.GetBody() : null;
	}

	private void LateUpdate()
	{
		// A frame with no camera is skipped entirely.
		Camera cam = ShivSliceAndDiceAssets.ViewCamera();
		if (cam == null) return;
		RoR2.CharacterBody body = LocalBody();
		// Placement waits for a body so the heading is measured from where the player appears.
		if (!placed)
		{
			if (body == null) return;
			PickDirection(body.footPosition);
		}
		Vector3 camPos = cam.transform.position;

		// Clamped to at least 50 and at most 70% of the far clip plane, but never below 60: with a
		// far plane of 500 a setting of 450 becomes 350.
		float distance = Mathf.Clamp(distanceConfig.Value, 50f, Mathf.Max(60f, cam.farClipPlane * 0.7f));
		// Scale from the angle he covers instead of a fixed height.
		float coverDegrees = Mathf.Clamp(sizeConfig.Value, 5f, 80f);
		// The height subtends coverDegrees at that distance: 30° at 450 gives 2 × 450 × tan 15° ≈
		// 241 units.
		float height = 2f * distance * Mathf.Tan(coverDegrees * 0.5f * Mathf.Deg2Rad);
		// With a 4-unit model that height gives a scale of about 60.
		float scale = height / modelHeight;

		// Feet 8% of his height below the camera's own level, with a slow bob.
		bobPhase += Time.deltaTime * 0.45f;
		// For a height of 241 the feet sink about 19 units and bob by about ±2.9.
		float feetY = camPos.y - height * ShivHiddenKing.SinkFraction + Mathf.Sin(bobPhase) * height * 0.012f;

		Vector3 p = camPos + direction * distance;
		// With modelBottom -0.5 and scale 60, the pivot is raised 30 units above feetY.
		p.y = feetY - modelBottom * scale; // the feet, not the crown, are what stand on that line
		Vector3 toward = camPos - p;
		toward.y = 0f;
		Quaternion facing = toward.sqrMagnitude > 1f
			? Quaternion.LookRotation(toward.normalized, Vector3.up)
			: transform.rotation;
		// Face the camera, with a small yaw following the bob.
		transform.rotation = facing * Quaternion.Euler(0f, Mathf.Sin(bobPhase * 0.6f) * 6f, 0f);
		transform.position = p;
		transform.localScale = Vector3.one * scale;
	}
}
}

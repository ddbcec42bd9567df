/*
 * Builds the Gilded Rage mastery skin at runtime from files in a Mastery folder next to the
 * plugin. A manifest lists the mesh parts, their materials and an optional cloth file. Build reads
 * the manifest twice: JsonUtility gets the parts and cloth, and regex pulls out the material
 * blocks. BuildCloth may then grow the body's bone and bindpose arrays before any part mesh is
 * loaded, so every part shares the extended skeleton. Each part becomes an inactive sibling of the
 * body renderer, with a material cloned from the body's first material. If anything throws,
 * whatever was built so far is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RoR2;
using ShivMod.Modules.Config;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Gilded Rage mastery skin. Parts are skinned renderers sharing the port body's rig, built from the files
    // in the Mastery folder; the base port renderers they replace are returned as originals.
    public static class ShivMasterySkin
    {
        public static ConfigEntry<bool> unlockedConfig;
        public static ConfigEntry<bool> compressConfig;
        public static void InitConfig()
        {
            // Both entries are bound together, so checking one of them is enough to make the call
            // idempotent.
            if (unlockedConfig != null) return;
            unlockedConfig = MyConfig.Bind("Shiv Skins", "Gilded Rage unlocked", false,
                "Gilded Rage skin selectable without the mastery achievement (off: beat the game on Monsoon with Shiv to unlock it).");
            compressConfig = MyConfig.Bind("Shiv Skins", "Gilded Rage texture compression", false,
                "Compress the Gilded Rage colour and glow textures when the game loads (about 4x less video memory, slightly lower texture quality). Off (default): full quality.");
        }

        /// <summary>
        /// A missing config entry counts as unlocked.
        /// </summary>
        public static bool AlwaysUnlocked => unlockedConfig == null || unlockedConfig.Value;
        /// <summary>
        /// Ramps are cached by exact colour across builds, so materials with the same rim colour
        /// share one texture.
        /// </summary>
        private static readonly Dictionary<Color, Texture2D> rimRamps = new Dictionary<Color, Texture2D>();
        private static string Folder => Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "Mastery");

        [Serializable]
        private class Part { public string file; public string name; public string material; }
        /// <summary>
        /// The out arrays stay null unless this returns true, which needs at least one part mesh to
        /// load. When cloth is built, the cloth holder is the first entry in parts but has no
        /// RendererInfo. infos only covers the mesh renderers.
        /// </summary>
        public static bool Build(CharacterModel model, out GameObject[] parts, out CharacterModel.RendererInfo[] infos, out GameObject[] originals)
        {
            parts = null;
            infos = null;
            originals = null;
            InitConfig();
            List<GameObject> built = new List<GameObject>();
            try
            {
                string manifestPath = Path.Combine(Folder, "manifest.json");
                if (!File.Exists(manifestPath))
                {
                    UnityEngine.Debug.LogWarning("[Shiv Mastery] " + manifestPath + " missing; Gilded Rage skipped.");
                    return false;
                }
                Manifest manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(manifestPath));
                // The material blocks are keyed by name, which JsonUtility does not map into a
                // dictionary, so the same text is parsed again by ReadMaterials.
                System.Collections.Generic.Dictionary<string, MaterialFiles> materialFiles = ReadMaterials(File.ReadAllText(manifestPath));
                Transform root = model.transform;
                SkinnedMeshRenderer baseRenderer = ShivModelBones.FindAnimatedBodyMesh(root);
                if (manifest == null || manifest.parts == null || baseRenderer == null || baseRenderer.sharedMesh == null)
                {
                    UnityEngine.Debug.LogWarning("[Shiv Mastery] Manifest or the port body renderer not found; Gilded Rage skipped.");
                    return false;
                }
                Matrix4x4[] bindposes = baseRenderer.sharedMesh.bindposes;
                Transform[] bones = baseRenderer.bones;
                // With no base material, MakeMaterial returns null and the parts get no material.
                Material baseMaterial = baseRenderer.sharedMaterials.Length > 0 ? baseRenderer.sharedMaterials[0] : null;
                List<CharacterModel.RendererInfo> builtInfos = new List<CharacterModel.RendererInfo>();
                Dictionary<string, Material> materials = new Dictionary<string, Material>();
                // Must run before any LoadMesh call. It may extend bones and bindposes through
                // ref, and the meshes and renderers below need the extended arrays so their bone
                // indices can reach the cloth bones.
                GameObject cloth = BuildCloth(manifest.cloth, baseRenderer, ref bones, ref bindposes);
                if (cloth != null) built.Add(cloth);
                if (cloth != null) AddRelicFx(cloth.transform, manifest);
                foreach (Part part in manifest.parts)
                {
                    Mesh mesh = LoadMesh(Path.Combine(Folder, part.file), part.name, bindposes);
                    if (mesh == null) continue;
                    // One material is built per material name, so parts that share a name share
                    // one instance and its textures are loaded only once.
                    if (!materials.TryGetValue(part.material, out Material material)) { material = MakeMaterial(baseMaterial, part.material, materialFiles); materials[part.material] = material; }
                    GameObject partObject = new GameObject("Gilded Rage " + part.name);
                    partObject.layer = baseRenderer.gameObject.layer;
                    // The body's parent and local transform are copied because the bindposes are
                    // relative to the body, so the part only lines up if it sits where the body
                    // sits.
                    partObject.transform.SetParent(baseRenderer.transform.parent, false);
                    partObject.transform.localPosition = baseRenderer.transform.localPosition;
                    partObject.transform.localRotation = baseRenderer.transform.localRotation;
                    partObject.transform.localScale = baseRenderer.transform.localScale;
                    SkinnedMeshRenderer smr = partObject.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = mesh;
                    smr.bones = bones;
                    smr.rootBone = baseRenderer.rootBone;
                    // Bounds come from the body, so culling treats the part like the body.
                    smr.localBounds = baseRenderer.localBounds;
                    smr.sharedMaterial = material;
                    smr.shadowCastingMode = baseRenderer.shadowCastingMode;
                    smr.updateWhenOffscreen = baseRenderer.updateWhenOffscreen;
                    // Left inactive and handed back through parts for the caller to show.
                    partObject.SetActive(false);
                    built.Add(partObject);
                    builtInfos.Add(new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = material, defaultShadowCastingMode = baseRenderer.shadowCastingMode, ignoreOverlays = false });
                }
                // Having only the cloth holder and no loaded mesh parts counts as failure, and
                // what was built is removed again.
                if (built.Count == (cloth != null ? 1 : 0)) { foreach (GameObject o in built) UnityEngine.Object.Destroy(o); return false; }
                List<GameObject> originalList = new List<GameObject>();
                foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (renderer.transform.parent == baseRenderer.transform.parent && renderer.gameObject.activeSelf && renderer.name.StartsWith("models\\heroes_staging\\shiv\\shiv.vmdl_c.")) originalList.Add(renderer.gameObject);
                parts = built.ToArray();
                infos = builtInfos.ToArray();
                originals = originalList.ToArray();
                // The cloth bone count is the extended skeleton length minus the body's own bone
                // count.
                UnityEngine.Debug.Log("[Shiv Mastery] Gilded Rage built: " + parts.Length + " parts, " + materials.Count + " materials, replaces " + originals.Length + " meshes, cloth " + (cloth != null ? bones.Length - baseRenderer.bones.Length + " bones" : "off") + ".");
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError("[Shiv Mastery] Gilded Rage build failed: " + exception);
                // Any exception tears down everything built so far, so no part of the skin is left
                // behind.
                foreach (GameObject o in built) UnityEngine.Object.Destroy(o);
                return false;
            }
        }

        // Cloth nodes beyond the port rig get their own bones, appended to the skeleton with rest-pose bindposes.
        [Serializable]
        private class Manifest { public int version; public Part[] parts; public string cloth; public string relicFxBone; public float[] relicFx; }
        /// <summary>
        /// Returns null and leaves bones and bindposes untouched when no file is named, the file is
        /// missing, or its portBones differs from the rig. Otherwise it returns an inactive holder
        /// and writes back the extended arrays.
        /// </summary>
        private static GameObject BuildCloth(string file, SkinnedMeshRenderer body, ref Transform[] bones, ref Matrix4x4[] bindposes)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // The physics option is bound before the component that reads it is added.
            ShivMasteryCloth.InitConfig();
            string path = Path.Combine(Folder, file);
            if (!File.Exists(path)) { UnityEngine.Debug.LogWarning("[Shiv Mastery] " + path + " missing; cloth off."); return null; }
            ShivClothData data = JsonUtility.FromJson<ShivClothData>(File.ReadAllText(path));
            if (data == null || data.nodes == null || data.portBones != bones.Length) { UnityEngine.Debug.LogWarning("[Shiv Mastery] cloth.json does not match the port body renderer (" + bones.Length + " bones); cloth off."); return null; }
            Dictionary<string, int> boneIndex = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && !boneIndex.ContainsKey(bones[i].name)) boneIndex[bones[i].name] = i;
            GameObject holder = new GameObject("Gilded Rage Cloth");
            holder.layer = body.gameObject.layer;
            holder.transform.SetParent(body.transform.parent, false);
            holder.transform.localPosition = body.transform.localPosition;
            holder.transform.localRotation = body.transform.localRotation;
            holder.transform.localScale = body.transform.localScale;
            List<Transform> solvedBones = new List<Transform>(bones);
            List<Matrix4x4> solvedBindposes = new List<Matrix4x4>(bindposes);
            int[] staticAnchors = new int[data.nodes.Length];
            for (int i = 0; i < data.nodes.Length; i++)
            {
                ShivClothNode node = data.nodes[i];
                staticAnchors[i] = -1;
                if (node.@static)
                {
                    // A missing anchor is only logged here; ShivMasteryCloth looks the anchor up
                    // again and skips it.
                    staticAnchors[i] = boneIndex.TryGetValue(node.anchor, out int found) ? found : -1;
                    if (staticAnchors[i] < 0) UnityEngine.Debug.LogWarning("[Shiv Mastery] cloth anchor " + node.anchor + " not on the port rig.");
                }
                if (node.bone >= bones.Length)
                {
                    // The extra bone sits under the holder at its rest position, which is why
                    // ShivMasteryCloth can find it by name among the holder's children.
                    Transform transform = new GameObject(node.name).transform;
                    transform.SetParent(holder.transform, false);
                    Vector3 rest = new Vector3(node.rest[0], node.rest[1], node.rest[2]);
                    transform.localPosition = rest;
                    int extra = node.bone - bones.Length;
                    // Pads up to this node's bone index with null bones and identity bindposes.
                    // Example: with a 100-bone rig, a node with bone index 102 grows the lists to
                    // 103, leaving 100 and 101 as padding until other nodes fill them.
                    while (solvedBones.Count <= node.bone) { solvedBones.Add(null); solvedBindposes.Add(Matrix4x4.identity); }
                    solvedBones[node.bone] = transform;
                    // Because the holder matches the body's transform, a bone at its rest position
                    // gives an identity skinning matrix, so the part renders in rest shape until
                    // the solver moves the bone.
                    solvedBindposes[node.bone] = Matrix4x4.Translate(-rest);
                    // extra is the node's position among the extra bones, and it is checked
                    // against the name order listed in the cloth data.
                    if (extra >= data.extraBones.Length || data.extraBones[extra] != node.name) UnityEngine.Debug.LogWarning("[Shiv Mastery] cloth bone order mismatch at " + node.name + ".");
                }
            }
            // Static, so every holder in every build reads the data assigned last.
            ShivMasteryCloth.sharedData = data;
            holder.AddComponent<ShivMasteryCloth>();
            // The holder stays inactive, so its LateUpdate does not run until the caller shows it.
            holder.SetActive(false);
            bones = solvedBones.ToArray();
            bindposes = solvedBindposes.ToArray();
            return holder;
        }

        // Gilded Rage relic: a marker under the manifest's relic fx bone, placed at the manifest position relative to that bone.
        private static void AddRelicFx(Transform clothRoot, Manifest manifest)
        {
            // Needs exactly three numbers and a bone name; otherwise nothing is added.
            if (manifest.relicFx == null || manifest.relicFx.Length != 3 || string.IsNullOrEmpty(manifest.relicFxBone)) return;
            // Find only searches the holder's direct children, so the bone must be one of the
            // extra cloth bones.
            Transform bone = clothRoot.Find(manifest.relicFxBone);
            if (bone == null) { UnityEngine.Debug.LogWarning("[Shiv Mastery] relic fx bone " + manifest.relicFxBone + " not found; relic glow stays on the hip."); return; }
            Transform marker = new GameObject("Gilded Rage relic fx").transform;
            marker.SetParent(bone, false);
            // The manifest position is in holder space. Subtracting the bone's local position,
            // which is its rest position at this point, turns it into an offset from the bone.
            marker.localPosition = new Vector3(manifest.relicFx[0], manifest.relicFx[1], manifest.relicFx[2]) - bone.localPosition;
        }
        /// <summary>
        /// A specularStrength of -1 marks specular as absent; MakeMaterial applies specular only
        /// when the value is zero or more.
        /// </summary>
        private class MaterialFiles { public string color; public string normal; public string glow; public float glowPower; public float[] rim; public float specularStrength = -1f; public float specularExponent = 1f; }

        // Reads the per-material texture files and scalars (specular, rim, glow) from the manifest JSON.
        private static Dictionary<string, MaterialFiles> ReadMaterials(string json)
        {
            Dictionary<string, MaterialFiles> files = new Dictionary<string, MaterialFiles>();
            // Matches every name followed by a brace block that has no nested braces. Blocks
            // without both a color and a normal entry are skipped, and a later block with the same
            // name overwrites an earlier one.
            foreach (Match section in Regex.Matches(json, @"""([^""]+)""\s*:\s*\{([^{}]*)\}"))
            {
                string body = section.Groups[2].Value;
                Match color = Regex.Match(body, @"""color""\s*:\s*""([^""]+)""");
                Match normal = Regex.Match(body, @"""normal""\s*:\s*""([^""]+)""");
                if (!color.Success || !normal.Success) continue;
                MaterialFiles entry = new MaterialFiles { color = color.Groups[1].Value, normal = normal.Groups[1].Value };
                // Specular is a two-number array: strength first, then exponent.
                Match specular = Regex.Match(body, @"""specular""\s*:\s*\[\s*([-0-9.eE]+)\s*,\s*([-0-9.eE]+)\s*\]");
                if (specular.Success)
                {
                    entry.specularStrength = float.Parse(specular.Groups[1].Value, CultureInfo.InvariantCulture);
                    entry.specularExponent = float.Parse(specular.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                Match rim = Regex.Match(body, @"""rim""\s*:\s*\[([^\]]*)\]");
                // Rim numbers are split on commas. A value that does not parse throws, and Build
                // catches that and drops the whole skin.
                if (rim.Success) entry.rim = Array.ConvertAll(rim.Groups[1].Value.Split(','), v => float.Parse(v.Trim(), CultureInfo.InvariantCulture));
                Match glow = Regex.Match(body, @"""glow""\s*:\s*""([^""]+)""");
                Match glowPower = Regex.Match(body, @"""glowPower""\s*:\s*([-0-9.eE]+)");
                // Glow is kept only when both the texture name and its power are present.
                if (glow.Success && glowPower.Success) { entry.glow = glow.Groups[1].Value; entry.glowPower = float.Parse(glowPower.Groups[1].Value, CultureInfo.InvariantCulture); }
                files[section.Groups[1].Value] = entry;
            }
            return files;
        }

        /// <summary>
        /// The file starts with a 16-byte header: a four-byte signature, then the vertex count at
        /// byte 8 and the index count at byte 12. Per vertex come 16 floats (position 3, normal 3,
        /// tangent 4, uv 2, weights 4) and four int16 bone indices, followed by int32 triangle
        /// indices. Example: 10 vertices and 12 indices take 16 + 10*72 + 12*4 = 784 bytes.
        /// </summary>
        private static Mesh LoadMesh(string path, string name, Matrix4x4[] bindposes)
        {
            if (!File.Exists(path)) { UnityEngine.Debug.LogWarning("[Shiv Mastery] " + path + " missing."); return null; }
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 16 || data[0] != 'S' || data[1] != 'H' || data[2] != 'V' || data[3] != 'M') return null;
            int vertices = BitConverter.ToInt32(data, 8);
            int triangles = BitConverter.ToInt32(data, 12);
            int offset = 16;
            // Each call reads from the shared offset and advances it, so the calls must run in the
            // file's order.
            float[] Floats(int count) { float[] result = new float[count]; Buffer.BlockCopy(data, offset, result, 0, count * 4); offset += count * 4; return result; }
            float[] position = Floats(vertices * 3);
            float[] normal = Floats(vertices * 3);
            float[] tangent = Floats(vertices * 4);
            float[] uv = Floats(vertices * 2);
            float[] weightData = Floats(vertices * 4);
            short[] indices = new short[vertices * 4];
            // Four int16 values make eight bytes per vertex.
            Buffer.BlockCopy(data, offset, indices, 0, vertices * 8);
            offset += vertices * 8;
            int[] triangleIndices = new int[triangles];
            Buffer.BlockCopy(data, offset, triangleIndices, 0, triangles * 4);
            Vector3[] positions = new Vector3[vertices];
            Vector3[] normals = new Vector3[vertices];
            Vector4[] tangents = new Vector4[vertices];
            Vector2[] uvs = new Vector2[vertices];
            BoneWeight[] boneWeights = new BoneWeight[vertices];
            for (int i = 0; i < vertices; i++)
            {
                positions[i] = new Vector3(position[i * 3], position[i * 3 + 1], position[i * 3 + 2]);
                normals[i] = new Vector3(normal[i * 3], normal[i * 3 + 1], normal[i * 3 + 2]);
                tangents[i] = new Vector4(tangent[i * 4], tangent[i * 4 + 1], tangent[i * 4 + 2], tangent[i * 4 + 3]);
                uvs[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
                boneWeights[i] = new BoneWeight
                {
                    boneIndex0 = indices[i * 4], boneIndex1 = indices[i * 4 + 1], boneIndex2 = indices[i * 4 + 2], boneIndex3 = indices[i * 4 + 3],
                    weight0 = weightData[i * 4], weight1 = weightData[i * 4 + 1], weight2 = weightData[i * 4 + 2], weight3 = weightData[i * 4 + 3],
                };
            }
            Mesh mesh = new Mesh { name = "Gilded Rage " + name };
            // Meshes above 65535 vertices need 32-bit indices, or indices past that range could
            // not be stored.
            if (vertices > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.tangents = tangents;
            mesh.uv = uvs;
            mesh.boneWeights = boneWeights;
            // The bone indices in the weights must stay below the length of these bindposes, which
            // may include the cloth bones.
            mesh.bindposes = bindposes;
            // Triangles are assigned after the vertices so Unity can check the indices against the
            // vertex count.
            mesh.triangles = triangleIndices;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material MakeMaterial(Material baseMaterial, string name, Dictionary<string, MaterialFiles> files)
        {
            if (baseMaterial == null) return null;
            // Copying the base material keeps its shader and all of its properties; only the ones
            // below are overridden.
            Material material = new Material(baseMaterial);
            material.name = "Gilded Rage " + name;
            // Materials with no entry in the manifest stay plain renamed copies of the base.
            if (!files.TryGetValue(name, out MaterialFiles file)) return material;
            Texture2D color = LoadTexture(file.color, false);
            Texture2D normal = LoadTexture(file.normal, true);
            if (color != null) material.mainTexture = color;
            // Per-material specular from the manifest; otherwise keep the base figure's values.
            if (file.specularStrength >= 0f && material.HasProperty("_SpecularStrength"))
            {
                material.SetFloat("_SpecularStrength", file.specularStrength);
                if (material.HasProperty("_SpecularExponent")) material.SetFloat("_SpecularExponent", file.specularExponent);
                // Smoothness is zeroed whenever manifest specular is applied, so the shader's
                // specular comes from the manifest values alone.
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0f);
            }
            // _NormalTex is preferred; otherwise the map goes to _BumpMap, with the keyword that
            // turns normal mapping on.
            if (normal != null && material.HasProperty("_NormalTex")) { material.SetTexture("_NormalTex", normal); if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 1f); }
            else if (normal != null && material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", normal); material.EnableKeyword("_NORMALMAP"); }
            // Per-material rim: fresnel emission with a one-colour ramp, boost and power from the manifest.
            if (file.rim != null && file.rim.Length >= 5 && file.rim[0] > 0f && material.HasProperty("_FEON"))
            {
                material.SetFloat("_FEON", 1f);
                material.EnableKeyword("FRESNEL_EMISSION");
                material.SetTexture("_FresnelRamp", RimRamp(new Color(file.rim[2], file.rim[3], file.rim[4])));
                material.SetTexture("_FresnelMask", Texture2D.whiteTexture);
                material.SetFloat("_FresnelPower", file.rim[1]);
                material.SetFloat("_FresnelBoost", file.rim[0]);
            }
            Texture2D glow = file.glow != null ? LoadTexture(file.glow, false) : null;
            // Glow uses a white tint, so the glow texture's own colours are scaled only by
            // glowPower.
            if (glow != null && material.HasProperty("_EmTex")) { material.SetTexture("_EmTex", glow); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", file.glowPower); }
            return material;
        }

        // A black-to-colour ramp for the rim, cached per color.
        private static Texture2D RimRamp(Color color)
        {
            // The second check also rebuilds the ramp if a cached texture has since been
            // destroyed.
            if (rimRamps.TryGetValue(color, out Texture2D cached) && cached != null) return cached;
            const int width = 256, height = 4;
            Texture2D ramp = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = "Gilded Rage rim ramp" };
            ramp.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[width * height];
            for (int x = 0; x < width; x++)
                for (int row = 0; row < height; row++)
                    pixels[row * width + x] = Color.Lerp(Color.black, color, (float)x / (width - 1));
            ramp.SetPixels(pixels);
            // Passing true for the second argument frees the CPU copy of the pixels once they are
            // uploaded.
            ramp.Apply(false, true);
            rimRamps[color] = ramp;
            return ramp;
        }

        private static Texture2D LoadTexture(string file, bool linear)
        {
            string path = Path.Combine(Folder, file);
            if (!File.Exists(path)) return null;
            // The 2x2 size is a placeholder that LoadImage replaces with the image's size. linear
            // is set for normal maps.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = file };
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            // Optional block compression for colour and glow textures; normals stay uncompressed.
            if (!linear && (compressConfig == null || compressConfig.Value) && texture.width >= 4 && texture.width % 4 == 0 && texture.height % 4 == 0)
                texture.Compress(false);
            texture.Apply(false, true);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            return texture;
        }
    }
}

/*
 * Sets specular strength and exponent, and turns smoothness off, on a fixed set of character
 * materials looked up by name. Apply gathers materials from every Renderer under the root,
 * including inactive ones, and from the optional CharacterModel's default materials. It then edits
 * each known material in place and returns how many it changed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>Per-material specular/gloss presets for known character materials.</summary>
    public static class ShivMaterialTuning
    {
        // (SpecularStrength, SpecularExponent). Gloss stays forced off (0). Adjust to taste.
        static readonly Dictionary<string, Vector2> specular = new Dictionary<string, Vector2>
        {
            { "matShivDL_body",           new Vector2(0.30f, 0.90f) },  // dull leather armor
            { "matShivDL_skin",           new Vector2(0.25f, 1.20f) },
            { "matShivDL_head",           new Vector2(0.25f, 1.20f) },
            { "matShivDL_hair",           new Vector2(0.30f, 2.00f) },
            { "matShivDL_glasses",        new Vector2(0.70f, 8.00f) },  // glossy lenses
            { "matShivDL_jacket",         new Vector2(0.25f, 0.90f) },
            { "matShivDL_legs",           new Vector2(0.20f, 0.90f) },
            { "matShivDL_gun",            new Vector2(0.45f, 4.00f) },
            { "matShivDL_mods",           new Vector2(0.20f, 0.90f) },
            { "matShivDL_reliquary",      new Vector2(0.40f, 3.00f) },
            { "matShivDL_reliquary_gem",  new Vector2(0.60f, 6.00f) },
        };

        /// <summary>Walk the root's Renderers (+ optional CharacterModel) and tune known materials.
        /// A missing material name is simply skipped. Returns the count tuned.</summary>
        public static int Apply(GameObject root, RoR2.CharacterModel model = null)
        {
            // A set, so a material shared by several renderers or also listed in the model's
            // renderer infos is tuned and counted once.
            var mats = new HashSet<Material>();
            if (root != null)
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null) mats.Add(m);
            if (model != null && model.baseRendererInfos != null)
                foreach (var ri in model.baseRendererInfos)
                    if (ri.defaultMaterial != null) mats.Add(ri.defaultMaterial);

            // Because sharedMaterials are edited rather than per-renderer copies, every user of
            // the same material asset sees the new values.
            int tuned = 0;
            foreach (var m in mats)
            {
                // Instanced copies carry a " (Instance)" suffix; stripping it lets
                // "matShivDL_glasses (Instance)" match the "matShivDL_glasses" preset.
                string key = m.name.Replace(" (Instance)", "");
                // Only _SpecularStrength is checked, so a shader that has it is assumed to also
                // take the exponent and smoothness set below; materials without it are skipped
                // even when their name matches.
                if (specular.TryGetValue(key, out var preset) && m.HasProperty("_SpecularStrength"))
                {
                    m.SetFloat("_SpecularStrength", preset.x);
                    m.SetFloat("_SpecularExponent", preset.y);
                    m.SetFloat("_Smoothness", 0f); // keep gloss off
                    tuned++;
                }
            }
            return tuned;
        }
    }
}

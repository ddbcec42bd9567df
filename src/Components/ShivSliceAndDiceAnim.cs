/*
 * Swaps two of the character's animation clips for clips loaded from asset bundles that sit beside
 * the plugin. LoadClips reads each bundle once into a static array shared by all instances,
 * indexed like entries. Start runs for each body: it finds each clip to replace by name suffix in
 * the model's animator controller and installs a single override controller that holds all
 * matches. MeleeClip gives other code the second loaded clip.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public class ShivSliceAndDiceAnim : MonoBehaviour
    {
        /// <summary>
        /// Order matters here: clips is indexed in parallel with this array, and MeleeClip reads
        /// index 1.
        /// </summary>
        static readonly Entry[] entries =
        {
            new Entry { bundle = "shivslicedice", clip = "ShivSliceAndDice_Anim2", replacedSuffix = "ability_shiv_dash_inplace" },
            new Entry { bundle = "shivmelee", clip = "ShivMelee_Anim1", replacedSuffix = "KillingBlowFull" },
        };

        struct Entry
        {
            public string bundle, clip, replacedSuffix;
        }

        static AnimationClip[] clips;
        /// <summary>
        /// Because this counter is static, the cap of four log lines applies across all bodies, not
        /// to each instance.
        /// </summary>
        static int reports;

        public static AnimationClip MeleeClip { get { LoadClips(); return clips[1]; } }

        private void Start()
        {
            LoadClips();

            var body = GetComponent<CharacterBody>();
            var modelRoot = body != null && body.modelLocator != null
                ? body.modelLocator.modelTransform : null;
            var animator = modelRoot != null ? modelRoot.GetComponent<Animator>() : null;
            if (animator == null || animator.runtimeAnimatorController == null) return;

            var baseController = animator.runtimeAnimatorController;
            AnimatorOverrideController overrideController = null;

            for (int i = 0; i < entries.Length; i++)
            {
                if (clips[i] == null) continue;

                AnimationClip target = null;
                // If several clips end with the suffix, the last one found wins.
                foreach (var candidate in baseController.animationClips)
                {
                    if (candidate != null && candidate.name.EndsWith(entries[i].replacedSuffix))
                        target = candidate;
                }

                if (target == null)
                {
                    if (reports++ < 4)
                        Debug.LogWarning("[Shiv Anim Overrides] " + entries[i].replacedSuffix +
                                         " is not in " + baseController.name + "; kept.");
                    continue;
                }

                // The override controller is created only at the first match, so a body with no
                // matches keeps its original controller untouched.
                if (overrideController == null)
                {
                    overrideController = new AnimatorOverrideController(baseController);
                    overrideController.name = baseController.name + " (Shiv overrides)";
                }
                overrideController[target] = clips[i];
                if (reports++ < 4)
                    ShivDebug.Log("[Shiv Anim Overrides] " + target.name + " -> " +
                              clips[i].name + " (" + clips[i].length.ToString("F2") + " s).");
            }

            if (overrideController != null)
                animator.runtimeAnimatorController = overrideController;
        }

        static void LoadClips()
        {
            // Loading happens only once. A missing or failed bundle leaves a null slot that is
            // never retried, and Start skips that slot.
            if (clips != null) return;
            clips = new AnimationClip[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                // Each entry has its own try, so an exception in one bundle load is logged and the
                // remaining entries still load.
                try
                {
                    string path = Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location),
                        "AssetBundles", entries[i].bundle);
                    if (!File.Exists(path))
                    {
                        Debug.LogWarning("[Shiv Anim Overrides] " + path + " missing; old animation kept.");
                        continue;
                    }
                    var assetBundle = AssetBundle.LoadFromFile(path);
                    clips[i] = assetBundle != null ? assetBundle.LoadAsset<AnimationClip>(entries[i].clip) : null;
                    if (clips[i] == null)
                        Debug.LogWarning("[Shiv Anim Overrides] " + entries[i].clip + " not in " + entries[i].bundle + ".");
                }
                catch (Exception e) { Debug.LogError("[Shiv Anim Overrides] Load failed: " + e); }
            }
        }
    }
}

/*
 * Supplies the reload animation to the ShivBoneOverlay base: a label, the two clavicle roots, and
 * a request to use the clip's positions. LoadClip reads one clip from an asset bundle in the
 * AssetBundles folder beside the plugin's file. The clip and the loaded flag are static, so the
 * bundle is read at most once. A missing file, a missing clip or an exception leaves clip null,
 * logs the cause and is not retried.
 */
using System.IO;
using System;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Order 50 runs this component's Unity callbacks after scripts at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class ShivReloadOverlay : ShivBoneOverlay
    {
        private const string Bundle = "shivreload";
        private const string ClipName = "ShivReload_Anim1";

        private static AnimationClip clip;
        private static bool loaded;

        protected override string Label { get { return "Reload"; } }
        protected override string[] Roots { get { return new[] { "clavicle_L", "clavicle_R" }; } }
        protected override bool UseClipPositions { get { return true; } }

        protected override AnimationClip LoadClip()
        {
            if (loaded)
            {
                return clip;
            }
            loaded = true;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "AssetBundles", Bundle);
                if (!File.Exists(path))
                {
                    Debug.LogWarning("[Shiv Reload Overlay] " + path + " missing; reload has no animation.");
                    return null;
                }
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                clip = bundle != null ? bundle.LoadAsset<AnimationClip>(ClipName) : null;
                if (clip == null)
                {
                    Debug.LogWarning("[Shiv Reload Overlay] " + ClipName + " not in " + Bundle + ".");
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[Shiv Reload Overlay] Load failed: " + e);
            }
            return clip;
        }

        public static ShivReloadOverlay For(Animator animator)
        {
            return For<ShivReloadOverlay>(animator);
        }
    }
}

using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Lookups into the Shiv model's bone hierarchy.
    public static class ShivModelBones
    {
        // The exact name of the animated skeleton under the model.
        public const string AnimatedSkeleton = "models\\heroes_staging\\shiv\\shiv.vmdl_c";

        // A bone by name, searched only within the animated skeleton.
        public static Transform FindAnimated(Transform model, string boneName)
        {
            if (model == null)
            {
                return null;
            }
            // Searching only under this child keeps same-named bones elsewhere in the model from
            // matching; the first match in hierarchy order wins.
            Transform skeleton = model.Find(AnimatedSkeleton);
            if (skeleton != null)
            {
                foreach (Transform bone in skeleton.GetComponentsInChildren<Transform>(true))
                {
                    if (bone.name == boneName)
                    {
                        return bone;
                    }
                }
            }
            return null;
        }

        // Where the relic effects go: the relic fx bone under the cloth while the cloth is shown, the skeleton's reliquary_end
        // bone otherwise.
        public const string GildedRelicFx = "Gilded Rage relic fx";
        public const string GildedCloth = "Gilded Rage Cloth";
        public static Transform FindRelicFx(Transform model)
        {
            if (model == null) return null;
            Transform cloth = model.Find(GildedCloth);
            // The cloth's own bone is used only while the cloth is active in the hierarchy; a
            // hidden cloth falls back to the skeleton bone.
            if (cloth != null && cloth.gameObject.activeInHierarchy)
            {
                foreach (Transform bone in cloth.GetComponentsInChildren<Transform>(true))
                {
                    if (bone.name == GildedRelicFx) return bone;
                }
            }
            return FindAnimated(model, "reliquary_end");
        }

        // The body mesh: a skinned renderer directly under the model whose name ends in ".body".
        public static SkinnedMeshRenderer FindAnimatedBodyMesh(Transform model)
        {
            if (model == null)
            {
                return null;
            }
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only direct children of the model count, so nested renderers with the same
                // suffix are skipped.
                if (renderer.transform.parent == model && renderer.name.EndsWith(".body"))
                {
                    return renderer;
                }
            }
            return null;
        }
    }
}

/*
 * Holds the swing and hit impact effect prefabs for the main attack. Init loads both from the
 * given asset bundle, and it must run before either field is read.
 */
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using ShivMod.Modules;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static UnityEngine.UI.GridLayoutGroup;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivAssets
    {
        // particle effects
        public static GameObject swordSwingEffect;
        public static GameObject swordHitImpactEffect;

        public static void Init(AssetBundle assetBundle)
        {
            // effect for main attack
            swordSwingEffect = Asset.LoadEffect(assetBundle, "HenrySwordSwingEffect", true);

            // impact when attack lands
            swordHitImpactEffect = Asset.LoadEffect(assetBundle, "ImpactHenrySlash", "");
        }
    }
}

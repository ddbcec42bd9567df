using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Modules
{
    /// <summary>
    /// Loads the plug-in's asset bundles and the stock assets the character borrows.
    /// </summary>
    public static class Asset
    {
        /// <summary>
        /// Loads a bundle from the AssetBundles folder beside the plug-in.
        /// </summary>
        public static AssetBundle LoadAssetBundle(string bundleName)
        {
            return AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "AssetBundles", bundleName));
        }

        /// <summary>
        /// A stock crosshair by its short name ("Standard", "SimpleDot", ...).
        /// </summary>
        public static GameObject LoadCrosshair(string crosshairName)
        {
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
        }

        public static GameObject LoadEffect(AssetBundle assetBundle, string resourceName, bool parentToTransform)
        {
            return LoadEffect(assetBundle, resourceName, "", parentToTransform);
        }

        /// <summary>
        /// Turns a bundle prefab into an effect EffectManager can spawn, and registers its EffectDef.
        /// </summary>
        public static GameObject LoadEffect(AssetBundle assetBundle, string resourceName, string soundName, bool parentToTransform = false)
        {
            GameObject newEffect = assetBundle.LoadAsset<GameObject>(resourceName);

            // A component the bundle already put on the prefab is reused, not doubled.
            GetOrAddComponent<DestroyOnTimer>(newEffect).duration = 12f;
            GetOrAddComponent<NetworkIdentity>(newEffect);
            GetOrAddComponent<VFXAttributes>(newEffect).vfxPriority = VFXAttributes.VFXPriority.Always;

            EffectComponent effect = GetOrAddComponent<EffectComponent>(newEffect);
            effect.applyScale = false;
            effect.effectIndex = EffectIndex.Invalid;
            effect.parentToReferencedTransform = parentToTransform;
            effect.positionAtReferencedTransform = true;
            effect.soundName = soundName;

            Content.CreateAndAddEffectDef(newEffect);
            return newEffect;
        }

        private static T GetOrAddComponent<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}

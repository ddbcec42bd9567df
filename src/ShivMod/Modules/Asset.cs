using System;
using System.Collections.Generic;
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
        // A bundle can only be loaded once per session, so every load is cached (a failed one as null).
        private static readonly Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();

        /// <summary>
        /// Loads a bundle from the AssetBundles folder beside the plug-in. A missing or unreadable
        /// bundle is logged and gives null.
        /// </summary>
        public static AssetBundle LoadAssetBundle(string bundleName)
        {
            if (loadedBundles.TryGetValue(bundleName, out AssetBundle cached))
            {
                return cached;
            }

            string path = Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "AssetBundles", bundleName);
            AssetBundle assetBundle = null;
            try
            {
                assetBundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception e)
            {
                Log.Error("[Shiv] Failed to read asset bundle " + path + ": " + e);
            }

            if (assetBundle == null)
            {
                Log.Error("[Shiv] Asset bundle " + bundleName + " could not be loaded from " + path + ".");
            }

            loadedBundles[bundleName] = assetBundle;
            return assetBundle;
        }

        /// <summary>
        /// A stock crosshair by its short name ("Standard", "SimpleDot", ...); an unknown name falls
        /// back to the standard crosshair.
        /// </summary>
        public static GameObject LoadCrosshair(string crosshairName)
        {
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            if (crosshair == null)
            {
                Log.Error("[Shiv] Crosshair " + crosshairName + " not found; using the standard crosshair.");
                crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/StandardCrosshair");
            }
            return crosshair;
        }

        public static GameObject LoadEffect(AssetBundle assetBundle, string resourceName, bool parentToTransform)
        {
            return LoadEffect(assetBundle, resourceName, "", parentToTransform);
        }

        /// <summary>
        /// Turns a bundle prefab into an effect EffectManager can spawn, and registers its EffectDef.
        /// A missing prefab is logged and gives null.
        /// </summary>
        public static GameObject LoadEffect(AssetBundle assetBundle, string resourceName, string soundName, bool parentToTransform = false)
        {
            GameObject newEffect = assetBundle != null ? assetBundle.LoadAsset<GameObject>(resourceName) : null;
            if (newEffect == null)
            {
                Log.Error("[Shiv] Effect " + resourceName + " is missing from the asset bundle.");
                return null;
            }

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

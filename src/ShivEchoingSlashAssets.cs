/*
 * Loads the Echoing Slash ghost prefab from a given asset bundle into a shared static field, which
 * stays null after an error when the asset is missing.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivEchoingSlashAssets
    {
        public static GameObject ghostPrefab;

        public static void Init(AssetBundle assetBundle)
        {
            ghostPrefab = assetBundle.LoadAsset<GameObject>("ShivEchoingSlashGhost");

            if (ghostPrefab == null)
            {
                Debug.LogError("[Shiv Echoing Slash] Could not load ShivEchoingSlashGhost from shivassets.");
                return;
            }

            // Written only while Shiv's debug logging config is on.
            ShivDebug.Log("[Shiv Echoing Slash] Loaded ShivEchoingSlashGhost from shivassets.");
        }
    }
}

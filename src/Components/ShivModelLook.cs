using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // The in-game look of the character model.
    public static class ShivModelLook
    {
        public const float InGameScale = 1.15f;

        // Everything named ".glasses" is disabled, wherever it is; returns how many were disabled.
        public static int HideGlasses(GameObject root)
        {
            if (root == null) return 0;
            int hidden = 0;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                // Already-inactive objects aren't counted, so a second call returns 0.
                if (child.name.EndsWith(".glasses") && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    hidden++;
                }
            }
            return hidden;
        }

        // Scales the model under the body prefab's ModelLocator.
        public static void ScaleInGame(GameObject bodyPrefab)
        {
            var locator = bodyPrefab != null ? bodyPrefab.GetComponent<ModelLocator>() : null;
            if (locator == null || locator.modelTransform == null) return;
            // Sets an absolute scale rather than multiplying, so repeated calls don't compound.
            locator.modelTransform.localScale = Vector3.one * InGameScale;
        }
    }
}

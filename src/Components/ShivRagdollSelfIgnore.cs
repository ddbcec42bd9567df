using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Once the first bone's collider is enabled, makes the given bones' colliders ignore each other, pair by pair, then
    // switches itself off.
    public sealed class ShivRagdollSelfIgnore : MonoBehaviour
    {
        public Transform[] bones;
        private bool applied;

        private void LateUpdate()
        {
            // Waits until the ragdoll's root collider is enabled, then runs once.
            if (applied || bones == null || bones.Length == 0 || bones[0] == null) return;
            Collider root = bones[0].GetComponent<Collider>();
            if (root == null || !root.enabled) return;
            applied = true;
            Collider[] colliders = new Collider[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                colliders[i] = bones[i] != null ? bones[i].GetComponent<Collider>() : null;
            }
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    // Every pair is ignored once, n(n-1)/2 calls; bones without a collider are
                    // skipped.
                    if (colliders[i] != null && colliders[j] != null) Physics.IgnoreCollision(colliders[i], colliders[j], true);
                }
            }
            enabled = false;
        }
    }
}

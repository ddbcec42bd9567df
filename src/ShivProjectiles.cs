/*
 * Builds the knife that Shiv throws: a collision-free ghost from the asset bundle, and a networked
 * projectile cloned from the game's FMJRamping prefab. The clone is stripped of its homing,
 * explosion, overlap and single-target components, made harmless, and given ShivKnifeImpact to do
 * its hitting. Init makes the ghost first because the projectile's controller is pointed at
 * knifeGhostPrefab. If the ghost fails to load, that field stays null and the projectile is still
 * built. A failed asset load or a missing component logs an error and stops the rest of that step.
 */
using R2API;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivProjectiles
    {
        public static GameObject knifeProjectilePrefab;
        private static GameObject knifeGhostPrefab;

        public static void Init(AssetBundle assetBundle)
        {
            // Repeat calls do nothing once the projectile clone exists.
            if (knifeProjectilePrefab != null)
                return;

            CreateKnifeGhost(assetBundle);
            CreateKnifeProjectile();
        }

        private static void CreateKnifeGhost(AssetBundle assetBundle)
        {
            GameObject ghostModel = ShivKnifeVisuals.LoadGhost(assetBundle);

            if (ghostModel == null)
            {
                Debug.LogError("[Shiv] KnifeGhost could not be loaded from shivassets.");
                return;
            }

            knifeGhostPrefab = PrefabAPI.InstantiateClone(
                ghostModel,
                "ShivKnifeGhost",
                false
            );

            // The true argument includes inactive children. Every collider is removed so the
            // visual copy can never block or hit anything.
            Collider[] colliders = knifeGhostPrefab.GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < colliders.Length; i++)
            {
                UnityEngine.Object.Destroy(colliders[i]);
            }

            knifeGhostPrefab.layer = LayerIndex.noCollision.intVal;

            // GetComponentsInChildren also returns the root's own Transform, so this loop moves
            // every object in the ghost, inactive ones included, onto noCollision.
            Transform[] allTransforms = knifeGhostPrefab.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < allTransforms.Length; i++)
            {
                allTransforms[i].gameObject.layer = LayerIndex.noCollision.intVal;
            }

            // The component is added only when the model lacks one, so a ghost that already
            // carries it does not end up with two.
            if (knifeGhostPrefab.GetComponent<ProjectileGhostController>() == null)
                knifeGhostPrefab.AddComponent<ProjectileGhostController>();

            ShivKnifeVisuals.PrepareGhost(knifeGhostPrefab);
        }

        private static void CreateKnifeProjectile()
        {
            // WaitForCompletion blocks until the asset has loaded, so the clone below always works
            // on a loaded prefab or on null.
            GameObject fmjProjectile = Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/Commando/FMJRamping.prefab")
                .WaitForCompletion();

            if (fmjProjectile == null)
            {
                Debug.LogError("[Shiv] Could not load FMJRamping projectile.");
                return;
            }

            knifeProjectilePrefab = PrefabAPI.InstantiateClone(
                fmjProjectile,
                "ShivKnifeProjectile",
                true
            );

            ProjectileController controller =
                knifeProjectilePrefab.GetComponent<ProjectileController>();

            ProjectileSimple simple =
                knifeProjectilePrefab.GetComponent<ProjectileSimple>();

            ProjectileDamage damage =
                knifeProjectilePrefab.GetComponent<ProjectileDamage>();

            // These checks run before anything is changed, because every later step writes into
            // one of these three components.
            if (controller == null)
            {
                Debug.LogError("[Shiv] ShivKnifeProjectile is missing ProjectileController.");
                return;
            }

            if (simple == null)
            {
                Debug.LogError("[Shiv] ShivKnifeProjectile is missing ProjectileSimple.");
                return;
            }

            if (damage == null)
            {
                Debug.LogError("[Shiv] ShivKnifeProjectile is missing ProjectileDamage.");
                return;
            }

            // Shiv's knife must travel straight.
            // No Directional Target Finder.
            // No steering toward a hidden enemy.
            ProjectileDirectionalTargetFinder directionalTargetFinder =
                knifeProjectilePrefab
                    .GetComponent<ProjectileDirectionalTargetFinder>();

            // Components are only removed when present, so a source prefab that lacks any of them
            // is handled without error.
            if (directionalTargetFinder != null)
                UnityEngine.Object.Destroy(directionalTargetFinder);

            ProjectileSteerTowardTarget steerTowardTarget =
                knifeProjectilePrefab
                    .GetComponent<ProjectileSteerTowardTarget>();

            if (steerTowardTarget != null)
                UnityEngine.Object.Destroy(steerTowardTarget);

            // Do not let FMJ explode or detonate on impact.
            ProjectileImpactExplosion impactExplosion =
                knifeProjectilePrefab
                    .GetComponent<ProjectileImpactExplosion>();

            if (impactExplosion != null)
                UnityEngine.Object.Destroy(impactExplosion);

            // Remove FMJ's overlap sweep and its single-target hit stop.
            ProjectileOverlapAttack overlapAttack =
                knifeProjectilePrefab
                    .GetComponent<ProjectileOverlapAttack>();

            if (overlapAttack != null)
                UnityEngine.Object.Destroy(overlapAttack);

            ProjectileSingleTargetImpact singleTargetImpact =
                knifeProjectilePrefab
                    .GetComponent<ProjectileSingleTargetImpact>();

            if (singleTargetImpact != null)
                UnityEngine.Object.Destroy(singleTargetImpact);

            // This is null when CreateKnifeGhost failed, which leaves the projectile without a
            // custom ghost.
            controller.ghostPrefab = knifeGhostPrefab;

            // Clear the Addressable ghost reference copied from FMJ so it does
            // not take the place of the assigned ghostPrefab.
            var ghostPrefabAddress = typeof(ProjectileController).GetField(
                "ghostPrefabAddress");
            // The field is looked up by name through reflection. If the type has no such field,
            // the lookup returns null and this step is skipped.
            ghostPrefabAddress?.SetValue(controller, null);

            // Let the owning client predict the knife.
            controller.allowPrediction = true;

            NetworkIdentity networkIdentity =
                knifeProjectilePrefab.GetComponent<NetworkIdentity>();

            if (networkIdentity != null)
            {
                ShivDebug.Log("[Shiv] Knife projectile localPlayerAuthority was " +
                              networkIdentity.localPlayerAuthority +
                              "; now true.");
                // The previous value is logged before it is overwritten, so the log shows whether
                // the cloned prefab already gave the owner authority.
                networkIdentity.localPlayerAuthority = true;
            }

            // No item procs from the projectile itself.
            controller.procCoefficient = 0f;

            // Faster straight hit projectile.
            simple.desiredForwardSpeed = 110f;
            // At 110 units per second over 3 seconds, the knife can fly at most 330 units before
            // it expires.
            simple.lifetime = 3f;

            // Keep the projectile harmless until impact logic applies damage.
            damage.damage = 0f;
            damage.force = 0f;
            damage.crit = false;
            damage.damageType = DamageTypeCombo.GenericSecondary;

            ShivKnifeImpact impact =
                knifeProjectilePrefab.GetComponent<ShivKnifeImpact>();

            if (impact == null)
                impact = knifeProjectilePrefab.AddComponent<ShivKnifeImpact>();

            // These values are read by ShivKnifeImpact, which applies the bleed and the damage
            // that ProjectileDamage here leaves at zero.
            impact.bleedDuration = 5f;
            impact.bleedDamageMultiplier = 1f;

            impact.enemyRadius = 0.58419997f;
            impact.worldRadius = 0.127f;
            // 0.035 is 3.5% of current health. enemyRadius (about 0.584) is more than four times
            // worldRadius (0.127).
            impact.fullRageCurrentHealthFraction = 0.035f;

            // No FMJ firing sound.
            controller.startSound = "";

            // The prefab is registered only after every change above, so the registered content is
            // the finished knife.
            ContentAddition.AddProjectile(knifeProjectilePrefab);
        }
    }
}

/*
 * Runs a short cleanse. On entry it plays cast audio, and on the server only it spawns a cast
 * effect at the body's feet, clears a fraction of the deferred damage through the body's
 * ShivBloodlettingController, and then spawns a purge effect. The authority client leaves the
 * state once it has lasted duration seconds, and any other state may interrupt it.
 */
using EntityStates;
using RoR2;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    /// <summary>Clears part of the deferred damage, with a cast and a purge effect.</summary>
    public class Bloodletting : BaseSkillState
    {
        public static float duration = 0.15f;
        /// <summary>
        /// This is copied from the controller's base value once, when this class's statics are
        /// initialized, so later changes to baseClearFraction do not reach it.
        /// </summary>
        public static float clearFraction = ShivBloodlettingController.baseClearFraction;

        public override void OnEnter()
        {
            base.OnEnter();
            ShivBloodlettingAudio.OnCast(base.characterBody);
            base.characterBody.SetAimTimer(0.5f);

            if (NetworkServer.active)
            {
                if (ShivBloodlettingAssets.castPrefab != null)
                {
                    EffectData data = new EffectData
                    {
                        origin = base.characterBody.footPosition,
                        rotation = Quaternion.identity,
                        scale = 1f
                    };

                    data.SetNetworkedObjectReference(base.characterBody.gameObject);
                    EffectManager.SpawnEffect(ShivBloodlettingAssets.castPrefab, data, true);
                }

                // A body without the controller still gets both effects; only the damage clear is
                // skipped.
                ShivBloodlettingController controller = base.GetComponent<ShivBloodlettingController>();
                if (controller != null)
                {
                    controller.ClearDeferredDamage(clearFraction);
                }

                if (ShivBloodlettingAssets.purgePrefab != null)
                {
                    EffectData data = new EffectData
                    {
                        origin = base.characterBody.footPosition,
                        rotation = Quaternion.identity,
                        scale = 1f
                    };

                    data.SetNetworkedObjectReference(base.characterBody.gameObject);
                    EffectManager.SpawnEffect(ShivBloodlettingAssets.purgePrefab, data, true);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority switches states; other copies wait to be moved back to the main
            // state.
            if (base.isAuthority && base.fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}

/*
 * Fires a shotgun blast once per state entry. The first FixedUpdate calls Fire, which plays audio,
 * spread bloom and muzzle visuals on every copy of the state; only the authority takes a clip
 * round, applies recoil and fires the BulletAttack. The state lasts baseDuration divided by attack
 * speed and then returns to the main state on the authority. When ShivGunFx is enabled, tracers
 * and impacts come from ShivGunFxAssets, and BloodOnFlesh adds a blood impact on hurtbox hits.
 */
using System.Linq;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    /// <summary>
    /// A six-pellet shotgun blast fired as one bullet attack the moment the state starts,
    /// using one round from the clip.
    /// </summary>
    public class BustedFlush : BaseSkillState
    {
        /// <summary>
        /// This is divided by attack speed in OnEnter: at attack speed 1.3 the state lasts 0.65 /
        /// 1.3 = 0.5 seconds.
        /// </summary>
        public static float baseDuration        = 0.65f;
        public static int   pelletCount         = 6;
        /// <summary>
        /// This applies per pellet, so all six hitting deal 6 × 0.55 = 3.3 times the damage stat.
        /// </summary>
        public static float damageCoefficient   = 0.55f;
        public static float procCoefficient     = 0.6f;
        public static float force               = 120f;
        public static float recoil              = 2.5f;
        public static float range               = 80f;
        public static float minSpread           = 0f;
        public static float maxSpread           = 4f;      // degrees
        public static GameObject tracerEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGoldGat");
        public static GameObject hitEffectPrefab    = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/ImpactBlood");

        private float duration;
        /// <summary>
        /// Guards Fire so the blast goes off once, on the first FixedUpdate, even though
        /// FixedUpdate runs every tick.
        /// </summary>
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            this.duration = BustedFlush.baseDuration / this.attackSpeedStat;
            base.characterBody.SetAimTimer(2f);
            ShivCombatRunPose.Mark(base.GetModelAnimator());
            // The playback rate is fitted to the scaled duration, so higher attack speed also
            // speeds up the gesture.
            base.PlayAnimation("Gesture, Override", "Shoot Gun", "ShootGun.playbackRate", this.duration, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!this.hasFired) this.Fire();

            if (base.fixedAge >= this.duration && base.isAuthority)
            {
                this.outer.SetNextStateToMain();
                return;
            }
        }

        private void Fire()
        {
            this.hasFired = true;
            ShivBustedFlushAudio.OnShotFired(base.characterBody, false);

            base.characterBody.AddSpreadBloom(1f);
            string muzzle = "Muzzle";
            ShivGunFx.Muzzle(base.FindModelChild(muzzle), base.GetAimRay().direction, false);

            // Everything below changes game state, so only the authority runs it; the cosmetic
            // steps above run on every copy.
            if (!base.isAuthority) return;

            ShivWeaponClip clip = ShivWeaponClip.Of(base.characterBody);
            // A body without a clip still fires; no round is taken.
            if (clip != null) clip.Consume(1);
            Ray aimRay = base.GetAimRay();
            base.AddRecoil(-1f * BustedFlush.recoil, -2f * BustedFlush.recoil, -0.5f * BustedFlush.recoil, 0.5f * BustedFlush.recoil);

            // One BulletAttack with bulletCount 6 spreads each pellet between 0 and 4 degrees, and
            // a single crit roll is shared by all of them.
            BulletAttack bulletAttack = new BulletAttack
            {
                owner = base.gameObject,
                weapon = base.gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                bulletCount = (uint)BustedFlush.pelletCount,
                damage = this.damageStat * BustedFlush.damageCoefficient,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericPrimary,
                procCoefficient = BustedFlush.procCoefficient,
                force = BustedFlush.force,
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                maxDistance = BustedFlush.range,
                minSpread = BustedFlush.minSpread,
                maxSpread = BustedFlush.maxSpread,
                isCrit = base.RollCrit(),
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                smartCollision = true,
                tracerEffectPrefab = ShivGunFx.Enabled ? ShivGunFxAssets.tracer : BustedFlush.tracerEffectPrefab,
                hitEffectPrefab = ShivGunFx.Enabled ? ShivGunFxAssets.impact : BustedFlush.hitEffectPrefab,
                hitCallback = ShivGunFx.Enabled ? (BulletAttack.HitCallback)BloodOnFlesh : BulletAttack.defaultHitCallback,
                muzzleName = muzzle,
                radius = 0.2f,
                sniper = false,
                spreadPitchScale = 1f,
                spreadYawScale = 1f,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            bulletAttack.Fire();
        }

        // Default hit handling, plus a blood impact when a hurtbox is hit.
        public static bool BloodOnFlesh(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            // Keeps the default handling and its return value, so damage and hit behaviour match a
            // plain bullet. The blood impact is spawned in addition to the attack's own hit
            // effect.
            bool result = BulletAttack.defaultHitCallback(attack, ref hit);
            if (hit.hitHurtBox && BustedFlush.hitEffectPrefab)
                EffectManager.SimpleImpactEffect(BustedFlush.hitEffectPrefab, hit.point, hit.surfaceNormal, true);
            return result;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only states of PrioritySkill or higher can cut the blast short.
            return InterruptPriority.PrioritySkill;
        }
    }
}

// Stand-in for the host game's own attack states (EntityStates.Commando, EntityStates.LemurianMonster): plain attacks for the stock bodies so ShivMod runs here.
using UnityEngine;
using RoR2;

namespace EntityStates.Commando.CommandoWeapon
{
    // One pistol shot (90% damage).
    public partial class FirePistol2 : BaseSkillState
    {
        public static float baseDuration = 0.2f, damageCoefficient = 0.9f;
        float duration;
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(2f);
            if (!isAuthority) return;
            Ray aim = GetAimRay();
            // Fires only from MuzzleRight, with no effects or animation; the game's state
            // alternates between the two pistols.
            new BulletAttack { owner = gameObject, weapon = gameObject, origin = aim.origin, aimVector = aim.direction, damage = damageStat * damageCoefficient, isCrit = RollCrit(), force = 100f, muzzleName = "MuzzleRight", damageType = DamageTypeCombo.GenericPrimary }.Fire();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.LemurianMonster
{
    // A bite in front (200% damage).
    public partial class Bite : BaseSkillState
    {
        public static float baseDuration = 1f, damageCoefficient = 2f, radius = 2.5f;
        float duration;
        bool bitten;
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(duration);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!bitten && fixedAge >= duration * 0.4f && isAuthority)
            {
                bitten = true;
                Ray aim = GetAimRay();
                // Hits with a sphere blast; the game's Bite uses an overlap attack on a model
                // hitbox.
                new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), position = characterBody.corePosition + aim.direction * radius,
                    radius = radius, baseDamage = damageStat * damageCoefficient, crit = RollCrit(), falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

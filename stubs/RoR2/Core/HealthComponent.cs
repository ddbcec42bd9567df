// Stand-in for the host game's health (RoR2.HealthComponent): plain damage pipeline so ShivMod runs here.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public GameObject lastHitAttacker { get; private set; }
        public float lastHitTime = float.NegativeInfinity;
        public DamageTypeCombo killingDamageType;

        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        public bool alive => health > 0f;
        public float fullHealth => body != null ? body.maxHealth : 100f;
        public float fullShield => body != null ? body.maxShield : 0f;
        public float fullBarrier => body != null ? body.maxBarrier : fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public float timeSinceLastHit => Time.fixedTime - lastHitTime;

        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;

        void Awake() { if (body == null) body = GetComponent<CharacterBody>(); }

        // The game hits through here; the work is in the hookable TakeDamageProcess.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        public void TakeDamageProcess(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.takeDamageProcess.Chain(OwnTakeDamageProcess)(this, damageInfo);

        static void OwnTakeDamageProcess(HealthComponent self, DamageInfo damageInfo) => self.ApplyDamage(damageInfo);

        // Armor reduction, then barrier, shield, health; death and events.
        void ApplyDamage(DamageInfo damageInfo)
        {
            // The game's damage step also runs item, elite and one-shot-protection effects; this
            // stub applies only armor, the three pools, force and death.
            if (!NetworkServer.active || !alive || godMode) return;
            if (body != null && StubGame.hiddenInvincibility != null && body.HasBuff(StubGame.hiddenInvincibility)) damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            var attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody != null ? attackerBody.critMultiplier : 2f;
            if (!damageInfo.damageType.HasFlag(DamageType.BypassArmor) && body != null)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);

            float before = combinedHealth;
            float left = damage;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            if (damageInfo.damageType.HasFlag(DamageType.NonLethal) && health < 1f) health = Mathf.Min(1f, before);
            lastHitTime = Time.fixedTime;
            lastHitAttacker = damageInfo.attacker;

            if (damageInfo.force != Vector3.zero && body != null && body.characterMotor != null)
                body.characterMotor.ApplyForce(damageInfo.force);
            else if (damageInfo.force != Vector3.zero && body != null && body.rigidbody != null)
                body.rigidbody.velocity += damageInfo.force / Mathf.Max(1f, body.rigidbody.mass);

            var report = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                health = 0f;
                killingDamageType = damageInfo.damageType;
                if (GlobalEventManager.instance != null) GlobalEventManager.instance.OnCharacterDeath(report);
                else GlobalEventManager.ProcessDeath(report);
            }
        }

        // Restores health up to full; returns what was restored.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            // The game also scales healing by its healing items and blocks it under
            // healing-disabled effects; this stub adds the amount as given.
            if (!NetworkServer.active || !alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            float healed = health - before;
            if (nonRegen && healed > 0f) onCharacterHealServer?.Invoke(this, healed, procChainMask);
            return healed;
        }

        // Dies at once without a hit: health to zero, then the death events.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            float before = combinedHealth;
            var info = new DamageInfo { damage = before, position = transform.position, damageType = damageType, procCoefficient = 1f, attacker = killerOverride, inflictor = inflictorOverride };
            health = 0f; shield = 0f; barrier = 0f;
            killingDamageType = damageType;
            var report = new DamageReport(info, this, info.damage, before);
            if (GlobalEventManager.instance != null) GlobalEventManager.instance.OnCharacterDeath(report);
            else GlobalEventManager.ProcessDeath(report);
        }

        // Regen, shield recharge after 7 s without a hit, barrier decay.
        void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || body == null) return;
            float dt = Time.fixedDeltaTime;
            if (body.regen > 0f && health < fullHealth) Heal(body.regen * dt, default, false);
            else if (body.regen < 0f) { health += body.regen * dt; if (health <= 0f) Suicide(); }
            if (shield < fullShield && timeSinceLastHit >= 7f) shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - body.barrierDecayRate * dt);
        }
    }
}

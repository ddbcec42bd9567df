// Stand-in for the host game's character body (RoR2.CharacterBody): stats, level, buffs so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyAwakeGlobal, onBodyStartGlobal, onBodyDestroyGlobal;
        public event Action onRecalculateStats;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject _defaultCrosshairPrefab;
        public GameObject defaultCrosshairPrefab { get => _defaultCrosshairPrefab; set => _defaultCrosshairPrefab = value; }
        public bool hideCrosshair;
        public GameObject preferredPodPrefab;
        public bool isChampion;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public Transform coreTransform;
        public Transform aimOriginTransform;

        public float baseMaxHealth = 100f, baseRegen = 1f, baseMaxShield, baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f;
        public float baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public float levelMaxHealth, levelRegen, levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage, levelAttackSpeed, levelCrit, levelArmor;

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float maxBarrier { get; private set; }
        public float barrierDecayRate { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float maxJumpHeight { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float cooldownScale { get; private set; } = 1f;
        public float cooldownReduction { get; private set; }

        float _level = 1f;
        public float level { get => _level; set { if (_level != value) { _level = value; statsDirty = true; } } }
        bool _isSprinting;
        public bool isSprinting { get => _isSprinting; set { if (_isSprinting != value) { _isSprinting = value; statsDirty = true; } } }
        public bool isElite { get; set; }
        public bool isBoss => master != null && master.isBoss;
        public float lastCombatTime = float.NegativeInfinity;
        public bool statsDirty;
        float lastMasterLevel;
        public float aimTimer;
        public float spreadBloomAngle;
        public float radius => capsule != null ? capsule.radius * Mathf.Abs(transform.lossyScale.x) : 1f;
        public float bestFitRadius => capsule != null ? Mathf.Max(capsule.radius, capsule.height * 0.5f) * Mathf.Abs(transform.lossyScale.x) : 1f;
        public bool isPlayerControlled => master != null && master.GetComponent<PlayerCharacterMasterController>() != null;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(netIdentity);

        public GameObject masterObject;
        public CharacterMaster master => masterObject != null ? masterObject.GetComponent<CharacterMaster>() : null;

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public HurtBoxGroup hurtBoxGroup { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        public EquipmentSlot equipmentSlot { get; private set; }
        public SfxLocator sfxLocator { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        CapsuleCollider capsule;

        public Vector3 corePosition => coreTransform != null ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get
            {
                var p = transform.position;
                if (characterMotor != null && characterMotor.capsuleCollider != null) p.y -= characterMotor.capsuleCollider.height * 0.5f * Mathf.Abs(transform.lossyScale.y);
                return p;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform != null ? aimOriginTransform.position : corePosition;

        int[] buffs = new int[0];
        List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public partial class TimedBuff { public BuffIndex buffIndex; public float timer; public float totalDuration; }

        void Awake()
        {
            buffs = new int[0];
            timedBuffs = new List<TimedBuff>();
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            equipmentSlot = GetComponent<EquipmentSlot>();
            sfxLocator = GetComponent<SfxLocator>();
            rigidbody = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            var model = modelLocator != null ? modelLocator.modelTransform : null;
            hurtBoxGroup = model != null ? model.GetComponent<HurtBoxGroup>() : null;
            mainHurtBox = hurtBoxGroup != null ? hurtBoxGroup.mainHurtBox : null;
            if (mainHurtBox == null) mainHurtBox = GetComponentInChildren<HurtBox>();
            if (coreTransform == null) coreTransform = mainHurtBox != null ? mainHurtBox.transform : transform;
            if (!instancesList.Contains(this)) instancesList.Add(this);
            RecalculateStats();
            if (healthComponent != null) { healthComponent.health = maxHealth; healthComponent.shield = maxShield; healthComponent.barrier = 0f; }
            onBodyAwakeGlobal?.Invoke(this);
        }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void OnDestroy()
        {
            instancesList.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.buffIndex); }
            }
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            spreadBloomAngle = Mathf.Max(0f, spreadBloomAngle - 2f * dt);
            // The level follows the master's experience when that changes; otherwise a level set on the body stays.
            if (master != null && master.level != lastMasterLevel) { lastMasterLevel = master.level; level = master.level; }
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.recalculateStats.Chain(OwnRecalculateStats)(this);

        static void OwnRecalculateStats(CharacterBody self) => self.ComputeStats();

        // Base + level stats, with the R2API stat hook's coefficients (R2API.RecalculateStatsAPI.StubCollect).
        void ComputeStats()
        {
            statsDirty = false;
            var m = R2API.RecalculateStatsAPI.StubCollect(this);
            float lv = level - 1f;
            float oldMaxHealth = maxHealth, oldMaxShield = maxShield;

            maxHealth = Mathf.Max(1f, (baseMaxHealth + (levelMaxHealth + m.levelHealthAdd) * lv + m.baseHealthAdd) * (1f + m.healthMultAdd) / (1f + Mathf.Max(0f, m.baseCurseAdd)));
            maxShield = Mathf.Max(0f, (baseMaxShield + (levelMaxShield + m.levelShieldAdd) * lv + m.baseShieldAdd) * (1f + m.shieldMultAdd));
            regen = (baseRegen + (levelRegen + m.levelRegenAdd) * lv + m.baseRegenAdd) * (1f + m.regenMultAdd);

            float reduction = m.moveSpeedReductionMultAdd;
            foreach (var slow in StubGame.slowBuffs) if (HasBuff(slow.Key)) reduction += slow.Value;
            float speed = (baseMoveSpeed + (levelMoveSpeed + m.levelMoveSpeedAdd) * lv + m.baseMoveSpeedAdd) * Mathf.Max(0f, 1f + m.moveSpeedMultAdd) / (1f + reduction);
            if (isSprinting) speed *= sprintingSpeedMultiplier + m.sprintSpeedAdd;
            moveSpeed = m.moveSpeedRootCount > 0 ? 0f : speed;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;

            jumpPower = (baseJumpPower + (levelJumpPower + m.levelJumpPowerAdd) * lv + m.baseJumpPowerAdd) * (1f + m.jumpPowerMultAdd);
            // The jump count is only the base count here, while the game also adds extra jumps
            // from items.
            maxJumpCount = baseJumpCount;
            maxJumpHeight = Physics.gravity.y != 0f ? jumpPower * jumpPower / (2f * -Physics.gravity.y) : 0f;
            damage = (baseDamage + (levelDamage + m.levelDamageAdd) * lv + m.baseDamageAdd) * (1f + m.damageMultAdd);
            attackSpeed = (baseAttackSpeed + (levelAttackSpeed + m.levelAttackSpeedAdd) * lv + m.baseAttackSpeedAdd) * (1f + m.attackSpeedMultAdd) / (1f + m.attackSpeedReductionMultAdd);
            crit = baseCrit + (levelCrit + m.levelCritAdd) * lv + m.critAdd;
            critMultiplier = 2f + m.critDamageMultAdd;
            armor = baseArmor + (levelArmor + m.levelArmorAdd) * lv + m.armorAdd;
            cooldownScale = Mathf.Max(0f, 1f + m.cooldownMultAdd);
            cooldownReduction = m.cooldownReductionAdd;
            if (skillLocator != null)
            {
                SetSlotCooldown(skillLocator.primary, m.primaryCooldownMultAdd);
                SetSlotCooldown(skillLocator.secondary, m.secondaryCooldownMultAdd);
                SetSlotCooldown(skillLocator.utility, m.utilityCooldownMultAdd);
                SetSlotCooldown(skillLocator.special, m.specialCooldownMultAdd);
            }
            maxBarrier = maxHealth + maxShield;
            barrierDecayRate = maxBarrier / 30f * Mathf.Max(0f, 1f + m.barrierDecayMultAdd);

            if (healthComponent != null && NetworkServer.active && oldMaxHealth > 0f)
            {
                if (maxHealth > oldMaxHealth && healthComponent.alive) healthComponent.health += maxHealth - oldMaxHealth;
                healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
                if (maxShield > oldMaxShield) healthComponent.shield += maxShield - oldMaxShield;
                healthComponent.shield = Mathf.Min(healthComponent.shield, maxShield);
            }
            onRecalculateStats?.Invoke();
        }

        static void SetSlotCooldown(GenericSkill slot, float multAdd) { if (slot != null) slot.cooldownScale = Mathf.Max(0f, 1f + multAdd); }

        // Buffs: counts per buff index, timed ones expiring each fixed step.
        public int GetBuffCount(BuffIndex buffType) => (int)buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef != null ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if ((int)buffType < 0) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, Mathf.Max((int)buffType + 1, BuffCatalog.buffCount));
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def != null && !def.canStack) newCount = Mathf.Min(newCount, 1);
            newCount = Mathf.Max(0, newCount);
            if (buffs[(int)buffType] == newCount) return;
            buffs[(int)buffType] = newCount;
            statsDirty = true;
        }

        public void AddBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        public void AddBuff(BuffDef buffDef) { if (buffDef != null) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef != null) RemoveBuff(buffDef.buffIndex); }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef == null || (int)buffDef.buffIndex < 0) return;
            var existing = timedBuffs.Find(t => t.buffIndex == buffDef.buffIndex);
            if (!buffDef.canStack && existing != null)
            {
                existing.timer = Mathf.Max(existing.timer, duration);
                existing.totalDuration = Mathf.Max(existing.totalDuration, duration);
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });
            if (buffDef.canStack || !HasBuff(buffDef)) AddBuff(buffDef);
        }

        public void SetAimTimer(float duration) { aimTimer = duration; }
        public void AddSpreadBloom(float value) { spreadBloomAngle = Mathf.Min(spreadBloomAngle + value, 10f); }
        public void OnSkillActivated(GenericSkill skill) { if (skill != null && skill.isCombatSkill) lastCombatTime = Time.fixedTime; }
        public static void StubClear() { instancesList.Clear(); }
    }
}

// Stand-in for the host game's skills (RoR2.Skills, GenericSkill, SkillLocator): plain stock/recharge/activation so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using EntityStates;
using RoR2.Skills;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    // One skill slot of a body: stock, recharge, and activation of its SkillDef.
    public partial class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily != null ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef => skillOverride != null ? skillOverride : baseSkill;
        /// <summary>
        /// In this stub nothing but Awake writes this field, and Awake sets it to null, so skillDef
        /// is always baseSkill. In the game, SetSkillOverride sets this override and it takes
        /// precedence, but that call does not exist here.
        /// </summary>
        SkillDef skillOverride;
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public event Action<GenericSkill> onSkillChanged;

        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }
        public int bonusStockFromBody;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public float temporaryCooldownPenalty;

        public int maxStock => skillDef != null ? Mathf.Max(1, skillDef.baseMaxStock + bonusStockFromBody) : 1;
        public float baseRechargeInterval => skillDef != null ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval
        {
            get
            {
                float interval = baseRechargeInterval;
                float scale = characterBody != null ? characterBody.cooldownScale * cooldownScale : cooldownScale;
                float reduced = Mathf.Max(0.5f, interval * scale - flatCooldownReduction - (characterBody != null ? characterBody.cooldownReduction : 0f));
                return Mathf.Min(interval, reduced) + temporaryCooldownPenalty;
            }
        }
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
        public int rechargeStock => skillDef != null ? skillDef.rechargeStock : 1;
        public bool mustKeyPress => skillDef != null && skillDef.mustKeyPress;
        public bool isCombatSkill => skillDef != null && skillDef.isCombatSkill;
        public Sprite icon => skillDef != null ? skillDef.icon : null;

        void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            skillOverride = null;
            baseSkill = null;
            if (defaultSkillDef != null) SetBaseSkill(defaultSkillDef);
        }

        void Start()
        {
            if (baseSkill == null && defaultSkillDef != null) SetBaseSkill(defaultSkillDef);
            ResolveStateMachine();
        }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            OnSkillChanged();
        }

        void OnSkillChanged()
        {
            skillInstanceData = skillDef != null ? skillDef.OnAssigned(this) : null;
            ResolveStateMachine();
            if (skillDef != null && skillDef.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
            else stock = Mathf.Min(stock, maxStock);
            onSkillChanged?.Invoke(this);
        }

        void ResolveStateMachine()
        {
            stateMachine = skillDef != null ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        }

        void FixedUpdate()
        {
            if (skillDef != null) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // Adds recharge time; each full interval restocks rechargeStock.
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + rechargeStock);
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
                if (interval <= 0f) break;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public bool IsReady() => skillDef != null && skillDef.IsReady(this);
        public bool CanExecute() => skillDef != null && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (stateMachine == null) ResolveStateMachine();
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void OnExecute() => skillDef.OnExecute(this);
        public bool IsInSkillState() => stateMachine != null && skillDef != null && stateMachine.state != null
            && stateMachine.state.GetType() == skillDef.activationState.stateType;
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }

    public partial class SkillCatalog
    {
        public static SkillDef[] allSkillDefs = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];
        public static void Init(SkillDef[] defs, SkillFamily[] families)
        {
            allSkillDefs = defs;
            allSkillFamilies = families;
            for (int i = 0; i < defs.Length; i++) defs[i].skillIndex = i;
            for (int i = 0; i < families.Length; i++) families[i].catalogIndex = i;
        }
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public int skillIndex = -1;

        public partial class BaseSkillInstanceData { }

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (!beginSkillCooldownOnSkillEnd || !skillSlot.IsInSkillState()) skillSlot.RunRecharge(deltaTime);
        }

        public bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine != null && !skillSlot.stateMachine.HasPendingState()
            && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        // Puts the activation state on the named machine, takes stock, restarts the cooldown if asked.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body != null) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (body != null) body.OnSkillActivated(skillSlot);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(activationState.stateType);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }
    }

    // A combo skill: each execution hands the next step to a state that takes it.
    public partial class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public partial class InstanceData : BaseSkillInstanceData { public int step; public float graceTimer; }
        public partial interface IStepSetter { void SetStep(int i); }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data && state is IStepSetter setter) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.step = stepCount > 0 ? (data.step + 1) % stepCount : 0;
                data.graceTimer = stepGraceDuration;
            }
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (skillSlot.skillInstanceData is InstanceData data && !skillSlot.IsInSkillState())
            {
                data.graceTimer -= deltaTime;
                if (data.graceTimer <= 0f) data.step = 0;
            }
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public int catalogIndex = -1;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

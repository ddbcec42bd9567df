// Stand-in for the host game's entity states (EntityStates, RoR2.EntityStateMachine): plain state machines so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Death }

    // A state type stored by name, as skill defs and state machines keep it.
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string _typeName;
        public SerializableEntityStateType(Type stateType) { _typeName = stateType != null ? stateType.AssemblyQualifiedName : ""; }
        static readonly Dictionary<string, Type> resolved = new Dictionary<string, Type>();
        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                if (resolved.TryGetValue(_typeName, out var cached)) return cached;
                var t = Type.GetType(_typeName, false);
                string fullName = _typeName.Split(',')[0].Trim();
                if (t == null)
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if ((t = asm.GetType(fullName, false)) != null) break;
                if (t != null && !typeof(EntityState).IsAssignableFrom(t)) t = null;
                if (t != null) resolved[_typeName] = t;
                return t;
            }
            set => _typeName = value != null ? value.AssemblyQualifiedName : "";
        }
        public override string ToString() => stateType != null ? stateType.Name : "(none)";
    }

    public partial interface ISkillState { GenericSkill activatorSkillSlot { get; set; } }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; set; }
        public float fixedAge { get; set; }

        public GameObject gameObject => outer != null ? outer.gameObject : null;
        public Transform transform => outer != null ? outer.transform : null;
        EntityStateMachine.CommonComponentCache common => outer != null ? outer.commonComponents : null;
        public CharacterBody characterBody => common?.characterBody;
        public CharacterMotor characterMotor => common?.characterMotor;
        public CharacterDirection characterDirection => common?.characterDirection;
        public InputBankTest inputBank => common?.inputBank;
        public SkillLocator skillLocator => common?.skillLocator;
        public ModelLocator modelLocator => common?.modelLocator;
        public TeamComponent teamComponent => common?.teamComponent;
        public CameraTargetParams cameraTargetParams => common?.cameraTargetParams;
        public bool isAuthority => outer != null && Util.HasEffectiveAuthority(outer.gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() where T : Component => outer != null ? outer.GetComponent<T>() : null;
        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public TeamIndex GetTeam() => teamComponent != null ? teamComponent.teamIndex : TeamIndex.None;

        public Ray GetAimRay() => inputBank != null ? new Ray(inputBank.aimOrigin, inputBank.aimDirection)
            : transform != null ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);

        public Transform GetModelTransform() => modelLocator != null ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() { var m = GetModelTransform(); return m != null ? m.GetComponent<Animator>() : null; }
        public ChildLocator GetModelChildLocator() { var m = GetModelTransform(); return m != null ? m.GetComponent<ChildLocator>() : null; }
        public Transform FindModelChild(string childName) { var l = GetModelChildLocator(); return l != null ? l.FindChild(childName) : null; }

        public void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection != null && aimRay.direction != Vector3.zero)
            {
                characterDirection.forward = new Vector3(aimRay.direction.x, 0f, aimRay.direction.z);
                if (snap) characterDirection.SnapForward();
            }
            if (characterBody != null) characterBody.SetAimTimer(duration);
        }

        // Animation helpers: play a state on the model's animator layer, scaled to a duration.
        public void PlayAnimation(string layerName, string animationStateName)
        {
            var a = GetModelAnimator();
            if (a != null) PlayAnimationOnAnimator(a, layerName, animationStateName);
        }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float minAnimationTime = 0f)
        {
            var a = GetModelAnimator();
            if (a != null) PlayAnimationOnAnimator(a, layerName, animationStateName, playbackRateParam, duration, minAnimationTime);
        }
        public static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, string animationStateName)
        {
            int layer = modelAnimator.GetLayerIndex(layerName);
            if (layer >= 0) modelAnimator.PlayInFixedTime(animationStateName, layer, 0f);
        }
        public static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, string animationStateName, string playbackRateParam, float duration, float minAnimationTime = 0f)
        {
            int layer = modelAnimator.GetLayerIndex(layerName);
            if (layer < 0) return;
            modelAnimator.PlayInFixedTime(animationStateName, layer, 0f);
            // Unity applies PlayInFixedTime on the animator's next update, so the state info read
            // straight after it gives the length of the state that was playing before; RoR2 calls
            // Animator.Update(0) first. With a previous state of 0.5 s, a new one of 1.2 s and a
            // duration of 0.6 s, the rate is set to 0.5 / 0.6 ≈ 0.83 instead of 2.
            float length = modelAnimator.GetCurrentAnimatorStateInfo(layer).length;
            float time = Mathf.Max(duration, minAnimationTime);
            modelAnimator.SetFloat(playbackRateParam, time > 0f && length > 0f ? length / time : 1f);
        }
    }

    // A state with the body's combat stats taken on entry.
    public partial class BaseState : EntityState
    {
        public float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;
        public bool isGrounded => characterMotor != null && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody != null)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        public bool RollCrit() => characterBody != null && Util.CheckRoll(critStat, characterBody.master);

        // Camera kick, kept on the body's camera parameters.
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
            var p = cameraTargetParams;
            if (p != null) p.recoil += new Vector2(UnityEngine.Random.Range(horizontalMin, horizontalMax), UnityEngine.Random.Range(verticalMin, verticalMax));
        }
    }

    // A state entered from a skill: knows its slot.
    public partial class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public partial class Uninitialized : EntityState { }

    public partial class Idle : EntityState { }

    // A short entry on a new body (the drop-in); then the main state.
    public partial class SpawnTeleporterState : BaseState
    {
        public static float duration = 0.5f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The body's death: the model goes limp (ragdoll) and the body is removed after a while on the server.
    public partial class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor != null) characterMotor.moveDirection = Vector3.zero;
            var model = GetModelTransform();
            var ragdoll = model != null ? model.GetComponent<RagdollController>() : null;
            if (ragdoll != null) ragdoll.BeginRagdoll(characterMotor != null ? characterMotor.velocity : Vector3.zero);
            var hurtBoxes = model != null ? model.GetComponent<HurtBoxGroup>() : null;
            if (hurtBoxes != null) hurtBoxes.SetHurtboxesActive(false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= bodyPreservationDuration && (characterBody == null || !characterBody.isPlayerControlled))
                Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public partial class FireMines : BaseState { }
}

namespace RoR2
{
    // Runs one EntityState at a time; skills and states queue the next one.
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType;
        public EntityStates.EntityState state { get; private set; }
        public EntityStates.EntityState nextState;
        public CommonComponentCache commonComponents;

        public partial class CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public HealthComponent healthComponent;
            public InputBankTest inputBank;
            public SkillLocator skillLocator;
            public ModelLocator modelLocator;
            public TeamComponent teamComponent;
            public SfxLocator sfxLocator;
            public Rigidbody rigidbody;
            public CameraTargetParams cameraTargetParams;
            public CommonComponentCache(GameObject go)
            {
                characterBody = go.GetComponent<CharacterBody>();
                characterMotor = go.GetComponent<CharacterMotor>();
                characterDirection = go.GetComponent<CharacterDirection>();
                healthComponent = go.GetComponent<HealthComponent>();
                inputBank = go.GetComponent<InputBankTest>();
                skillLocator = go.GetComponent<SkillLocator>();
                modelLocator = go.GetComponent<ModelLocator>();
                teamComponent = go.GetComponent<TeamComponent>();
                sfxLocator = go.GetComponent<SfxLocator>();
                rigidbody = go.GetComponent<Rigidbody>();
                cameraTargetParams = go.GetComponent<CameraTargetParams>();
            }
        }

        void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            nextState = null;
            state = new EntityStates.Uninitialized { outer = this };
        }

        void Start()
        {
            commonComponents = new CommonComponentCache(gameObject);
            if (nextState == null && state is EntityStates.Uninitialized)
            {
                var type = initialStateType.stateType ?? mainStateType.stateType;
                if (type != null) SetState(EntityStateCatalog.InstantiateState(type));
            }
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy() { if (state != null) { var s = state; state = null; s.OnExit(); } }

        public void SetState(EntityStates.EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            old?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityStates.EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            var type = mainStateType.stateType;
            SetNextState(type != null ? EntityStateCatalog.InstantiateState(type) : new EntityStates.Idle());
        }

        public bool CanInterruptState(EntityStates.InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityStates.EntityState newNextState, EntityStates.InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (gameObject == null) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
            return null;
        }
    }

    // Lists a body's state machines for the network (kept as data).
    public partial class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// Only the list is kept; RoR2's NetworkStateMachine carries state changes between server
        /// and clients, so here a state set on one machine is not mirrored to any other.
        /// </summary>
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}

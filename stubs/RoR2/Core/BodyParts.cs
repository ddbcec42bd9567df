// Stand-in for the host game's body parts (RoR2: ModelLocator, ChildLocator, HurtBox, LayerIndex, death and hurt behaviours, small body components): plain replacement so ShivMod runs here.
using System;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public int intVal;
        public LayerIndex(int value) { intVal = value; }
        public int mask => intVal >= 0 ? 1 << intVal : 0;

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex fakeActor = new LayerIndex(6);
        public static readonly LayerIndex noCollision = new LayerIndex(7);
        public static readonly LayerIndex ragdoll = new LayerIndex(8);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex projectile = new LayerIndex(14);
        public static readonly LayerIndex entityPrecise = new LayerIndex(17);
        public static readonly LayerIndex playerBody = new LayerIndex(19);
        public static readonly LayerIndex enemyBody = new LayerIndex(20);

        public static partial class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }

        public static LayerIndex GetAppropriateFakeLayerForTeam(TeamIndex teamIndex) => teamIndex == TeamIndex.Player ? fakeActor : defaultLayer;
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    // Named children of a model, looked up by name or index.
    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair { public string name; public Transform transform; }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    }

    // A collider on the entityPrecise layer that passes hits to its body's health.
    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public int indexInGroup = -1;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public Collider collider { get; private set; }
        public TeamIndex teamIndex => healthComponent != null && healthComponent.body != null && healthComponent.body.teamComponent != null ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        public Vector3 center => collider != null ? collider.bounds.center : transform.position;
        void Awake() { collider = GetComponent<Collider>(); }
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public void SetHurtboxesActive(bool active)
        {
            foreach (var h in hurtBoxes) if (h != null) h.gameObject.SetActive(active);
        }
    }

    public partial class HitBox : MonoBehaviour { }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    // On death: the death state on the body machine, the others idle; the master learns of it.
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine != null)
            {
                var state = EntityStateCatalog.InstantiateState(deathState.stateType) ?? new GenericCharacterDeath();
                deathStateMachine.SetNextState(state);
            }
            foreach (var m in idleStateMachine) if (m != null) m.SetNextState(new Idle());
            var body = GetComponent<CharacterBody>();
            if (body != null && body.master != null) body.master.OnBodyDeath(body);
        }
    }

    public partial class SetStateOnHurt : NetworkBehaviour
    {
        /// <summary>
        /// This stub only holds the two state machine fields and never changes state when its body
        /// is hurt, unlike the game's component, which puts the target machine into hurt, stun or
        /// freeze states.
        /// </summary>
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }

    public partial class EquipmentSlot : NetworkBehaviour
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public int stock;
        public CharacterBody characterBody { get; private set; }
        public InputBankTest inputBank { get; private set; }
        void Awake() { characterBody = GetComponent<CharacterBody>(); inputBank = GetComponent<InputBankTest>(); }
        void FixedUpdate() => On.RoR2.EquipmentSlot.fixedUpdate.Chain(OwnFixedUpdate)(this);
        // Equipment presses are read; with no equipment nothing happens.
        static void OwnFixedUpdate(EquipmentSlot self)
        {
            // A press here only spends one stock, never going below zero, and no equipment effect
            // runs, unlike the game's slot, which performs the equipment's action.
            if (self.inputBank == null || !self.inputBank.activateEquipment.justPressed || self.equipmentIndex == EquipmentIndex.None) return;
            self.stock = Math.Max(0, self.stock - 1);
        }
    }

    public partial class Interactor : MonoBehaviour { }
    public partial class InteractionDriver : MonoBehaviour { }
    public partial class SfxLocator : MonoBehaviour { }
    public partial class AimAnimator : MonoBehaviour
    {
        public CharacterDirection directionComponent;
    }
    public partial class FootstepHandler : MonoBehaviour { }
    public partial class CharacterEmoteDefinitions : MonoBehaviour { }
    public partial class CharacterNetworkTransform : NetworkBehaviour { }
    public partial class DeathRewards : MonoBehaviour { public uint expReward; }
}

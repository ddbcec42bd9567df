// Stand-in for the host game's main character state (EntityStates.GenericCharacterMain): inputs, movement, jumps, skills so ShivMod runs here.
using UnityEngine;
using RoR2;

namespace EntityStates
{
    // Each fixed step: GatherInputs, HandleMovements (with ProcessJump), PerformInputs; each through its On.* hook chain.
    public partial class GenericCharacterMain : BaseCharacterMain
    {
        public Vector3 moveVector;
        public Vector3 aimDirection;
        public bool jumpInputReceived;
        public bool sprintInputReceived;
        public AimAnimator aimAnimator;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            aimAnimator = model != null ? model.GetComponent<AimAnimator>() : null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs() => On.EntityStates.GenericCharacterMain.gatherInputs.Chain(s => s.OwnGatherInputs())(this);
        public virtual void HandleMovements() => On.EntityStates.GenericCharacterMain.handleMovements.Chain(s => s.OwnHandleMovements())(this);
        public virtual void ProcessJump() => On.EntityStates.GenericCharacterMain.processJump.Chain(s => s.OwnProcessJump())(this);
        public virtual void PerformInputs() => On.EntityStates.GenericCharacterMain.performInputs.Chain(s => s.OwnPerformInputs())(this);

        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false) =>
            On.EntityStates.GenericCharacterMain.applyJumpVelocity.Chain(OwnApplyJumpVelocity)(characterMotor, characterBody, horizontalBonus, verticalBonus, vault);

        void OwnGatherInputs()
        {
            if (inputBank == null) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }

        void OwnHandleMovements()
        {
            if (characterMotor != null) characterMotor.moveDirection = moveVector;
            if (characterDirection != null)
            {
                bool aiming = characterBody != null && characterBody.aimTimer > 0f && !characterBody.isSprinting;
                characterDirection.moveVector = aiming ? new Vector3(aimDirection.x, 0f, aimDirection.z) : moveVector;
            }
            ProcessJump();
            if (characterBody == null || !isAuthority) return;
            bool moving = moveVector.sqrMagnitude > 0.01f;
            if (sprintInputReceived && moving) characterBody.isSprinting = true;
            sprintInputReceived = false;
            if (!moving) characterBody.isSprinting = false;
        }

        // A jump press while jumps remain: the jump velocity, then one more jump counted.
        void OwnProcessJump()
        {
            if (characterMotor == null || characterBody == null || !jumpInputReceived) return;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            bool bonus = characterMotor.jumpCount >= characterBody.baseJumpCount;
            // Unlike the game's ProcessJump, which also boosts a sprinting jump through an item
            // and spawns jump effects, this stub only sets the velocity and crossfades the
            // animation.
            ApplyJumpVelocity(characterMotor, characterBody, bonus ? 1.5f : 1f, bonus ? 1.5f : 1f);
            var animator = GetModelAnimator();
            if (animator != null)
            {
                int layer = animator.GetLayerIndex("Body");
                if (layer >= 0) animator.CrossFadeInFixedTime(bonus ? "BonusJump" : "Jump", 0.1f, layer);
            }
            characterMotor.jumpCount++;
            jumpInputReceived = false;
        }

        static void OwnApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault)
        {
            if (characterMotor == null || characterBody == null) return;
            Vector3 move = characterMotor.moveDirection;
            move.y = 0f;
            float magnitude = move.magnitude;
            if (magnitude > 0f) move /= magnitude;
            Vector3 velocity = move * characterBody.moveSpeed * horizontalBonus;
            velocity.y = characterBody.jumpPower * verticalBonus;
            characterMotor.velocity = velocity;
            characterMotor.Motor.ForceUnground();
        }

        // Skills from the held buttons (a must-press skill only on an unclaimed press).
        void OwnPerformInputs()
        {
            if (!isAuthority) return;
            if (skillLocator != null && inputBank != null)
            {
                HandleSkill(skillLocator.primary, ref inputBank.skill1);
                HandleSkill(skillLocator.secondary, ref inputBank.skill2);
                HandleSkill(skillLocator.utility, ref inputBank.skill3);
                HandleSkill(skillLocator.special, ref inputBank.skill4);
            }
        }

        public static void HandleSkill(GenericSkill skillSlot, ref InputBankTest.ButtonState buttonState)
        {
            if (skillSlot == null || !buttonState.down) return;
            if (skillSlot.mustKeyPress && buttonState.hasPressBeenClaimed) return;
            if (skillSlot.ExecuteIfReady()) buttonState.hasPressBeenClaimed = true;
        }
    }

    public partial class BaseCharacterMain : BaseState { }
}

// Stand-in for the host game's movement and input (RoR2.CharacterMotor, CharacterDirection, InputBankTest): plain replacement so ShivMod runs here.
using System;
using UnityEngine;
using KinematicCharacterController;

namespace RoR2
{
    // Moves the body by velocity each fixed step: hookable PreMove, hookable UpdateVelocity (walk toward moveDirection, gravity in the air), then the capsule move.
    public partial class CharacterMotor : BaseCharacterController
    {
        public partial struct HitGroundInfo { public Vector3 velocity; public Vector3 position; public bool isValidForEffect; }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public event HitGroundDelegate onHitGroundServer;
        public event HitGroundDelegate onHitGroundAuthority;

        public Vector3 velocity;
        public Vector3 moveDirection;
        public int jumpCount;
        public float mass = 100f;
        public float airControl = 0.25f;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool disableAirControlUntilCollision;
        public CharacterDirection characterDirection;
        public bool useGravity { get; set; } = true;
        public bool isFlying { get; set; }
        public float lastGroundedTime = float.NegativeInfinity;

        public CharacterBody body { get; private set; }
        public CapsuleCollider capsuleCollider { get; private set; }
        public bool isGrounded => Motor != null && Motor.GroundingStatus.IsStableOnGround;
        public float walkSpeed => body != null ? body.moveSpeed * walkSpeedPenaltyCoefficient : 7f;
        public float acceleration => body != null ? body.acceleration : 80f;

        public float stepOffset { get => Motor != null ? Motor.MaxStepHeight : 0.5f; set { if (Motor != null) Motor.MaxStepHeight = value; } }
        public StepHandlingMethod stepHandlingMethod { get => Motor != null ? Motor.StepHandling : StepHandlingMethod.Standard; set { if (Motor != null) Motor.StepHandling = value; } }
        public bool ledgeHandling { get => Motor != null && Motor.LedgeAndDenivelationHandling; set { if (Motor != null) Motor.LedgeAndDenivelationHandling = value; } }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            capsuleCollider = GetComponent<CapsuleCollider>();
            if (characterDirection == null) characterDirection = GetComponent<CharacterDirection>();
            var kcc = GetComponent<KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterMotor>();
            if (kcc.Capsule == null) kcc.Capsule = capsuleCollider;
            SetupCharacterMotor(kcc);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f || Motor == null) return;
            PreMove(dt);
            bool wasGrounded = isGrounded;
            Vector3 v = velocity;
            UpdateVelocity(ref v, dt);
            velocity = Motor.Move(v, dt);
            if (isGrounded)
            {
                lastGroundedTime = Time.fixedTime;
                if (!wasGrounded)
                {
                    jumpCount = 0;
                    disableAirControlUntilCollision = false;
                    var info = new HitGroundInfo { velocity = v, position = body != null ? body.footPosition : transform.position, isValidForEffect = true };
                    onHitGroundAuthority?.Invoke(ref info);
                    if (UnityEngine.Networking.NetworkServer.active) onHitGroundServer?.Invoke(ref info);
                }
            }
        }

        public void PreMove(float deltaTime) => On.RoR2.CharacterMotor.preMove.Chain(OwnPreMove)(this, deltaTime);

        static void OwnPreMove(CharacterMotor self, float deltaTime)
        {
            if (self.characterDirection != null && self.moveDirection.sqrMagnitude > 0.0001f && (self.body == null || self.body.aimTimer <= 0f))
                self.characterDirection.moveVector = self.moveDirection;
        }

        public override void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime) =>
            On.RoR2.CharacterMotor.updateVelocity.Chain(OwnUpdateVelocityHook)(this, ref currentVelocity, deltaTime);

        static void OwnUpdateVelocityHook(CharacterMotor self, ref Vector3 currentVelocity, float deltaTime) => self.OwnUpdateVelocity(ref currentVelocity, deltaTime);

        // Toward moveDirection at walk speed with the body's acceleration (less in the air); gravity while airborne.
        void OwnUpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            Vector3 target = moveDirection * walkSpeed;
            float accel = acceleration;
            if (!isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
            if (isFlying)
            {
                currentVelocity = Vector3.MoveTowards(currentVelocity, target, accel * deltaTime);
                return;
            }
            Vector3 horizontal = new Vector3(currentVelocity.x, 0f, currentVelocity.z);
            horizontal = Vector3.MoveTowards(horizontal, new Vector3(target.x, 0f, target.z), accel * deltaTime);
            float vertical = currentVelocity.y;
            if (isGrounded) vertical = Mathf.Max(0f, vertical);
            else if (useGravity) vertical += Physics.gravity.y * deltaTime;
            currentVelocity = new Vector3(horizontal.x, vertical, horizontal.z);
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            velocity += force / mass;
            if (velocity.y > 0f && Motor != null) Motor.ForceUnground();
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }
    }

    // Turns the body's model toward where it moves or aims.
    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public Animator modelAnimator;
        float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; Apply(); }
        }

        void Awake() { if (targetTransform == null) targetTransform = transform; yaw = targetTransform.eulerAngles.y; }

        void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-4f)
            {
                float desired = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, desired, turnSpeed * Time.deltaTime);
                Apply();
            }
        }

        public void SnapForward() { Apply(); }
        void Apply() { if (targetTransform != null) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
    }

    // The body's controls this step: buttons, move and aim (filled by the player controller or the AI).
    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping;
        public Vector3 moveVector;
        public float lookPitch, lookYaw;
        Vector3 _aimDirection = Vector3.forward;
        CharacterBody body;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set
            {
                if (value.sqrMagnitude < 1e-8f) return;
                _aimDirection = value.normalized;
                lookYaw = Mathf.Atan2(_aimDirection.x, _aimDirection.z) * Mathf.Rad2Deg;
                lookPitch = -Mathf.Asin(Mathf.Clamp(_aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
        }
        public Vector3 aimOrigin => body != null ? body.aimOrigin : transform.position;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            aimDirection = transform.forward;
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}

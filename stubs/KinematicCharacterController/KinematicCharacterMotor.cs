// Stand-in for the character motor library (KinematicCharacterController): plain capsule moving by velocity against world colliders so ShivMod runs here.
using UnityEngine;

namespace KinematicCharacterController
{
    public enum StepHandlingMethod { None, Standard, Extra }

    public partial struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Vector3 InnerGroundNormal;
        public Vector3 OuterGroundNormal;
        public Collider GroundCollider;
        public Vector3 GroundPoint;
    }

    // The controller the motor asks for velocity each step.
    public abstract partial class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor { get; private set; }
        public void SetupCharacterMotor(KinematicCharacterMotor motor) { Motor = motor; if (motor != null) motor.CharacterController = this; }
        public abstract void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        public virtual void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint) { }
    }

    // Moves the capsule by the controller's velocity: walls stop it, the ground holds it up and is reported.
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public BaseCharacterController CharacterController;
        public float MaxStableSlopeAngle = 60f;
        public float MaxStepHeight = 0.5f;
        /// <summary>
        /// Here this only decides whether the lower wall probe is raised by MaxStepHeight, and
        /// Standard and Extra act alike; the library steps up onto obstacles and makes more checks
        /// for Extra.
        /// </summary>
        public StepHandlingMethod StepHandling = StepHandlingMethod.Standard;
        /// <summary>
        /// Nothing in this stub reads this or MaxStableDenivelationAngle, so ledges are never
        /// checked; in the library these settings drive ledge detection.
        /// </summary>
        public bool LedgeAndDenivelationHandling = true;
        public float MaxStableDenivelationAngle = 60f;
        public float GroundDetectionExtraDistance;
        public LayerMask CollidableLayers;
        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;
        public Vector3 BaseVelocity;
        float mustUngroundTimer;
        const float Skin = 0.02f;

        public Vector3 CharacterUp => transform.up;
        public int WorldMask => CollidableLayers.value != 0 ? CollidableLayers.value : RoR2.LayerIndex.world.mask;

        void Awake()
        {
            if (Capsule == null) Capsule = GetComponent<CapsuleCollider>();
            if (CharacterController == null) CharacterController = GetComponent<BaseCharacterController>();
            if (CharacterController != null && CharacterController.Motor != this) CharacterController.SetupCharacterMotor(this);
            RebuildCollidableLayers();
        }

        /// <summary>
        /// The library builds this mask from which layers the capsule's own layer collides with;
        /// this stub always uses the world layer alone.
        /// </summary>
        public void RebuildCollidableLayers() { CollidableLayers = RoR2.LayerIndex.world.mask; }

        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundTimer = Mathf.Max(mustUngroundTimer, time);
            GroundingStatus.IsStableOnGround = false;
            GroundingStatus.FoundAnyGround = false;
        }

        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal)
        {
            Vector3 right = Vector3.Cross(direction, CharacterUp);
            return Vector3.Cross(surfaceNormal, right).normalized;
        }

        float Radius => Capsule != null ? Capsule.radius * Mathf.Abs(transform.lossyScale.x) : 0.5f;
        float HalfHeight => Capsule != null ? Mathf.Max(Capsule.height * 0.5f * Mathf.Abs(transform.lossyScale.y), Radius) : 1f;

        // One step: the velocity is the controller's, the move is checked against the world.
        public Vector3 Move(Vector3 velocity, float dt)
        {
            bool wasStable = GroundingStatus.IsStableOnGround;
            if (mustUngroundTimer > 0f) mustUngroundTimer -= dt;
            LastGroundingStatus = GroundingStatus;
            float r = Radius * 0.95f, half = HalfHeight, core = half - r;
            Vector3 pos = transform.position;

            Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z) * dt;
            for (int pass = 0; pass < 2 && horizontal.sqrMagnitude > 1e-10f; pass++)
            {
                float distance = horizontal.magnitude;
                Vector3 dir = horizontal / distance;
                if (!WallHit(pos, dir, distance + Skin, r, core, out RaycastHit hit)) { pos += horizontal; break; }
                pos += dir * Mathf.Max(0f, hit.distance - Skin);
                Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                float into = Vector3.Dot(velocity, n);
                if (into < 0f) velocity -= n * into;
                CharacterController?.OnMovementHit(hit.collider, hit.normal, hit.point);
                horizontal = Vector3.ProjectOnPlane(dir * (distance - hit.distance), n);
                horizontal.y = 0f;
            }

            float dy = velocity.y * dt;
            bool snap = wasStable && mustUngroundTimer <= 0f;
            float reach = core + Mathf.Max(0f, -dy) + (snap ? MaxStepHeight + 0.1f : Skin) + GroundDetectionExtraDistance;
            bool landed = false;
            if ((dy <= 0f || snap) && Physics.SphereCast(pos, r, Vector3.down, out RaycastHit ground, reach, WorldMask, QueryTriggerInteraction.Ignore))
            {
                bool stable = Vector3.Angle(ground.normal, Vector3.up) <= MaxStableSlopeAngle;
                pos.y = pos.y - ground.distance + core + Skin * 0.5f;
                if (stable && velocity.y < 0f) velocity.y = 0f;
                // All three normals are the one hit normal here; the library probes on each side
                // of a ledge for the inner and outer ones.
                GroundingStatus = new CharacterGroundingReport
                {
                    FoundAnyGround = true, IsStableOnGround = stable, GroundNormal = ground.normal, InnerGroundNormal = ground.normal,
                    OuterGroundNormal = ground.normal, GroundCollider = ground.collider, GroundPoint = ground.point
                };
                landed = true;
            }
            if (!landed)
            {
                if (dy > 0f && Physics.SphereCast(pos, r, Vector3.up, out RaycastHit ceiling, core + dy + Skin, WorldMask, QueryTriggerInteraction.Ignore))
                {
                    dy = Mathf.Max(0f, ceiling.distance - core - Skin);
                    velocity.y = 0f;
                }
                pos.y += dy;
                GroundingStatus = new CharacterGroundingReport { GroundNormal = Vector3.up, InnerGroundNormal = Vector3.up, OuterGroundNormal = Vector3.up };
            }
            transform.position = pos;
            BaseVelocity = velocity;
            return velocity;
        }

        // Nearest wall along the move, checked at the lower body (on the ground, above step height) and the upper body.
        bool WallHit(Vector3 pos, Vector3 dir, float distance, float r, float core, out RaycastHit best)
        {
            best = default;
            bool found = false;
            float lift = Mathf.Min(core, StepHandling == StepHandlingMethod.None || !GroundingStatus.FoundAnyGround ? 0f : MaxStepHeight);
            foreach (var origin in new[] { pos + Vector3.down * (core - lift), pos + Vector3.up * core })
                if (Physics.SphereCast(origin, r, dir, out RaycastHit hit, distance, WorldMask, QueryTriggerInteraction.Ignore)
                    && Vector3.Angle(hit.normal, Vector3.up) > MaxStableSlopeAngle && (!found || hit.distance < best.distance))
                {
                    best = hit;
                    found = true;
                }
            return found;
        }
    }
}

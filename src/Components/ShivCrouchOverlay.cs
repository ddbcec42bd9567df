using System.IO;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    // Crouch: eight directional clips blended by the motion angle over an idle clip, with an aim
    // pose layered on top from the animator's aim cycles.
    public sealed class ShivCrouchOverlay : ShivBoneOverlay {
        private const string Bundle = "shivcrouch";
        // Speed the directional clips' walk cycle was authored at: sets how fast the cycle plays.
        private const float clipWalkSpeed = 2.7241502f;
        // Planar body-local velocity below which the body is treated as standing still.
        private const float movingSpeed = 0.6f;
        /// <summary>
        /// Clockwise from forward in 45-degree steps, so index = angle / 45; the order must match
        /// the angle computed in Drive.
        /// </summary>
        private static readonly string[] directionNames = {"N", "NE", "E", "SE", "S", "SW", "W", "NW"};
        private static AnimationClip idle;
        private static AnimationClip[] directions;
        private static AnimationClip[] aimRows;
        /// <summary>
        /// Pitch cycle values at which the down, level and up rows sit exactly; between them two
        /// neighbouring rows blend.
        /// </summary>
        private static readonly float[] aimRowCycles = {0f, 0.48f, 0.96f};
        private static readonly int aimPitchCycle = Animator.StringToHash("aimPitchCycle");
        private static readonly int aimYawCycle = Animator.StringToHash("aimYawCycle");
        /// <summary>
        /// Yaw and motion values at or above this count as fully at the end, so 0.999 maps to the
        /// clip's end and fully moving skips the idle sample.
        /// </summary>
        private const float aimCycleEnd = 0.999f;
        private float pitchCycle = 0.48f;
        private float yawCycle = 0.5f;
        /// <summary>
        /// -2 means the layer has not been looked up yet; GetLayerIndex returns -1 when the layer
        /// is absent, which disables the FullBody check.
        /// </summary>
        private int fullBodyLayer = -2;
        private static bool loaded;
        private float idleTime;
        private float phase;
        private float angle;
        private float moving;

        protected override string Label => "Crouch";
        protected override string[] Roots => new[] {"pelvis"};
        protected override bool UseClipPositions => true;

        protected override AnimationClip LoadClip() {
            // Loading runs only once, even after a failure, so a missing bundle logs one warning
            // instead of retrying every frame.
            if (loaded) return idle;
            loaded = true;
            try {
                var path = Path.Combine(Path.GetDirectoryName(ShivPlugin.instance.Info.Location), "AssetBundles", Bundle);
                if (!File.Exists(path)) {
                    Debug.LogWarning("[Shiv Crouch Overlay] " + path + " missing; crouch has no animation.");
                    return null;
                }
                var bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null) return null;
                var loadedDirections = new AnimationClip[directionNames.Length];
                for (int i = 0; i < directionNames.Length; i++) {
                    loadedDirections[i] = bundle.LoadAsset<AnimationClip>("ShivCrouch_" + directionNames[i]);
                    if (loadedDirections[i] == null) {
                        Debug.LogWarning("[Shiv Crouch Overlay] ShivCrouch_" + directionNames[i] + " missing.");
                        return null;
                    }
                }
                var loadedAimRows = new[] {
                    bundle.LoadAsset<AnimationClip>("ShivCrouch_AimDown"),
                    bundle.LoadAsset<AnimationClip>("ShivCrouch_AimLevel"),
                    bundle.LoadAsset<AnimationClip>("ShivCrouch_AimUp")};
                if (loadedAimRows[0] == null || loadedAimRows[1] == null || loadedAimRows[2] == null) {
                    Debug.LogWarning("[Shiv Crouch Overlay] crouch aim clips missing.");
                    return null;
                }
                // The statics are assigned only after every required clip is found, so a partial
                // load never leaves directions set with aimRows null.
                aimRows = loadedAimRows;
                directions = loadedDirections;
                // The idle clip is not checked; a null idle makes the base class treat the overlay
                // as having no clip.
                idle = bundle.LoadAsset<AnimationClip>("ShivCrouch_Idle");
            } catch (System.Exception e) {
                Debug.LogError("[Shiv Crouch Overlay] Load failed: " + e);
            }
            return idle;
        }

        public static ShivCrouchOverlay For(Animator animator) => For<ShivCrouchOverlay>(animator);

        // Whether crouching, and the body's planar velocity in animator-root-local space: its
        // direction picks the clip, its speed the walk-cycle rate.
        public void Drive(bool crouch, Vector3 localVelocity, float deltaTime) {
            var animator = OverlayAnimator;
            // Looked up once, after the animator first exists.
            if (fullBodyLayer == -2 && animator != null) fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            // A busy FullBody layer means another animation owns the body: the crouch stands
            // aside until the layer empties.
            if (crouch && fullBodyLayer >= 0 && !IsEmpty(animator, fullBodyLayer)) crouch = false;
            if (!crouch) {
                Stop();
                return;
            }
            // Must run before the animator reads below, which need a non-null animator.
            Hold(0f);
            pitchCycle = animator.GetFloat(aimPitchCycle);
            yawCycle = animator.GetFloat(aimYawCycle);
            float speed = new Vector2(localVelocity.x, localVelocity.z).magnitude;
            // Eases between standing and walking over 0.15 s, for example 0.05 s moves the weight
            // by a third.
            moving = Mathf.MoveTowards(moving, speed > movingSpeed ? 1f : 0f, deltaTime / 0.15f);
            // The angle is kept while standing still, so the last walk direction is reused when
            // movement resumes.
            if (speed > movingSpeed) angle = Mathf.Repeat(Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg, 360f);
            idleTime += deltaTime;
            float period = directions != null ? directions[0].length : 1f;
            // Phase advances in clip time scaled by real speed: at 5.45 units/s the cycle plays
            // about twice as fast as authored. All eight clips share direction 0's length.
            phase = Mathf.Repeat(phase + deltaTime * speed / clipWalkSpeed, period);
        }

        private static bool IsEmpty(Animator animator, int layer)
            => animator.GetCurrentAnimatorStateInfo(layer).IsName("Empty") && !animator.IsInTransition(layer);

        protected override void Sample(GameObject target, float clipTime) {
            if (directions == null) return;
            SampleCrouch(target);
            ApplyAim(target);
        }

        private Quaternion[] aimReference;
        private Quaternion[] crouchRotation;
        private Quaternion[] rowRotation;
        private Vector3[] crouchPosition;

        // Two-axis blend: pitch selects and blends the down/level/up rows, and the yaw cycle
        // picks the time within each row clip. The result is applied relative to the level
        // row's middle pose on top of the crouch pose.
        private void ApplyAim(GameObject target) {
            var bones = Bones;
            var overlaid = Overlaid;
            if (aimReference == null) {
                crouchRotation = new Quaternion[bones.Length];
                crouchPosition = new Vector3[bones.Length];
                rowRotation = new Quaternion[bones.Length];
                Capture(bones, crouchRotation, crouchPosition);
                // Reference pose: the level row at its middle.
                var level = aimRows[1];
                // Sampling writes into the bones, so the crouch pose is captured before this and
                // restored below.
                level.SampleAnimation(target, level.length * 0.5f);
                aimReference = new Quaternion[bones.Length];
                for (int i = 0; i < bones.Length; i++) {
                    if (!overlaid[i] || bones[i] == null) continue;
                    // Stores the inverse so the applied pose is the row's delta from the level
                    // middle, not its absolute pose.
                    aimReference[i] = Quaternion.Inverse(bones[i].localRotation);
                }
            } else {
                Capture(bones, crouchRotation, crouchPosition);
            }
            float rowBlend = Mathf.Clamp(pitchCycle, aimRowCycles[0], aimRowCycles[2]);
            // Picks the pair down/level for pitch below 0.48, otherwise level/up.
            int lower = rowBlend < aimRowCycles[1] ? 0 : 1;
            float t = Mathf.InverseLerp(aimRowCycles[lower], aimRowCycles[lower + 1], rowBlend);
            // Yaw picks the time in each row clip: cycle 0 samples its start and 0.999 or more its end.
            float cycle = Mathf.Clamp01(yawCycle / aimCycleEnd);
            var rowA = aimRows[lower];
            var rowB = aimRows[lower + 1];
            // Skips sampling the upper row when it would carry no weight.
            if (t > 0.001f) {
                rowB.SampleAnimation(target, rowB.length * cycle);
                for (int i = 0; i < bones.Length; i++) {
                    if (!overlaid[i] || bones[i] == null) continue;
                    rowRotation[i] = bones[i].localRotation;
                }
            }
            rowA.SampleAnimation(target, rowA.length * cycle);
            for (int i = 0; i < bones.Length; i++) {
                if (!overlaid[i] || bones[i] == null) continue;
                // Rotations only: positions come from the crouch pose so the aim rows never shift
                // bones.
                var row = t > 0.001f ? Quaternion.Slerp(bones[i].localRotation, rowRotation[i], t) : bones[i].localRotation;
                bones[i].localRotation = crouchRotation[i] * (aimReference[i] * row);
                bones[i].localPosition = crouchPosition[i];
            }
        }

        private void SampleCrouch(GameObject target) {
            var bones = Bones;
            if (idlePoseRotation == null) {
                idlePoseRotation = new Quaternion[bones.Length];
                idlePosePosition = new Vector3[bones.Length];
                nextRotation = new Quaternion[bones.Length];
                nextPosition = new Vector3[bones.Length];
            }
            // Idle takes part only while the body is not fully moving.
            bool blending = moving < aimCycleEnd;
            if (blending) idle.SampleAnimation(target, Mathf.Repeat(idleTime, idle.length));
            // When standing, the idle pose just sampled is the whole result.
            if (moving <= 0.001f) return;
            if (blending) Capture(bones, idlePoseRotation, idlePosePosition);
            // The nearest two of the eight direction clips blend on their shared cycle by the
            // motion angle, then [phase] plays them in place.
            float step = angle / 45f;
            // Angle is in [0, 360), so the modulo only guards the 8 that rounding could give.
            int direction = Mathf.FloorToInt(step) % directions.Length;
            // Fraction toward the next clockwise clip; for 100 degrees, direction = 2 (E) and
            // t = 0.22 toward SE.
            float t = step - Mathf.Floor(step);
            if (t > 0.001f) {
                directions[(direction + 1) % directions.Length].SampleAnimation(target, phase);
                Capture(bones, nextRotation, nextPosition);
            }
            directions[direction].SampleAnimation(target, phase);
            // Blend is a no-op at t near zero, so the stale nextRotation is never read then.
            Blend(bones, nextRotation, nextPosition, t);
            // Weights idle by 1 - moving, so half-eased movement is an even idle/walk mix.
            if (blending) Blend(bones, idlePoseRotation, idlePosePosition, 1f - moving);
        }

        private Quaternion[] idlePoseRotation;
        private Quaternion[] nextRotation;
        private Vector3[] idlePosePosition;
        private Vector3[] nextPosition;

        private void Capture(Transform[] bones, Quaternion[] rotation, Vector3[] position) {
            var overlaid = Overlaid;
            for (int i = 0; i < bones.Length; i++) {
                if (!overlaid[i] || bones[i] == null) continue;
                rotation[i] = bones[i].localRotation;
                position[i] = bones[i].localPosition;
            }
        }

        private void Blend(Transform[] bones, Quaternion[] rotation, Vector3[] position, float t) {
            if (t <= 0.001f) return;
            var overlaid = Overlaid;
            for (int i = 0; i < bones.Length; i++) {
                if (!overlaid[i] || bones[i] == null) continue;
                bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, rotation[i], t);
                bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, position[i], t);
            }
        }
    }

    // Drives ShivCrouchOverlay from the crouch flag in the Deadlock movement component.
    public sealed class ShivCrouchAnimator : MonoBehaviour {
        private ShivDeadlockMovement movement;
        private RoR2.CharacterBody body;
        private ShivCrouchOverlay overlay;
        private Transform model;
        private Vector3 lastPosition;
        private Vector3 velocity;
        private bool tracking;
        private bool unavailable;

        private void Awake() {
            movement = GetComponent<ShivDeadlockMovement>();
            body = GetComponent<RoR2.CharacterBody>();
        }

        private void Update() {
            if (unavailable || movement == null || body == null) return;
            float delta = Time.deltaTime;
            var position = transform.position;
            // The first frame only records the position, since no earlier position exists to give
            // a velocity.
            if (tracking && delta > 0f) {
                var now = (position - lastPosition) / delta;
                now.y = 0f;
                // Smooths toward the measured speed with a rate of 12 per second; delta above
                // about 0.083 s snaps straight to it.
                velocity = Vector3.Lerp(velocity, now, Mathf.Clamp01(delta * 12f));
            }
            lastPosition = position;
            tracking = true;
            bool crouch = movement.Crouching;
            if (overlay == null) {
                // The overlay is created lazily on the first crouch.
                if (!crouch) return;
                model = body.modelLocator != null ? body.modelLocator.modelTransform : null;
                var animator = model != null ? model.GetComponent<Animator>() : null;
                overlay = ShivCrouchOverlay.For(animator);
                if (overlay == null) {
                    // Gives up for good only when an animator exists but the overlay still can't
                    // be made; with no animator it retries later.
                    unavailable = animator != null;
                    return;
                }
            }
            // Velocity in the model's local space, so the walk direction lines up with the clips.
            var local = model != null ? model.InverseTransformDirection(velocity) : velocity;
            // The overlay works in the animator root's local space, so speed is rescaled by the
            // model's scale.
            float scale = model != null ? Mathf.Max(0.01f, model.lossyScale.y) : 1f;
            overlay.Drive(crouch, local / scale, delta);
        }
    }
}

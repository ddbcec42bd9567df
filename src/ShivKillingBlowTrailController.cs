using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Keeps a trail effect pinned to a moving target and facing the lunge direction, while
    /// offsetting its MainTrail and RelicTrail children with layered sine waves so they sway like a
    /// rope. Begin sets the target and caches the children's base positions, and LateUpdate then
    /// repeats the snap and sway every frame until StopAndFade is called. StopAndFade ends emission
    /// and destroys the object once the longest remaining particle has had time to die.
    /// </summary>
    public class ShivKillingBlowTrailController : MonoBehaviour
    {
        /// <summary>
        /// Wobble amplitudes are local-space offsets, the frequency is in cycles per second and the
        /// ramp time is in seconds.
        /// </summary>
        public float lateralWobble = 0.26f;
        public float verticalWobble = 0.1f;
        public float wobbleFrequencyHz = 7f;
        public float wobbleRampTime = 0.055f;

        private Transform followTarget;
        private bool following;
        private bool stopping;
        private Transform mainTrailTransform;
        private Transform relicTrailTransform;
        private Vector3 mainTrailOriginalLocalPosition;
        private Vector3 relicTrailOriginalLocalPosition;
        private float lungeStartTime;
        /// <summary>
        /// The object faces forward until SetDirection receives a usable direction.
        /// </summary>
        private Vector3 lungeDirection = Vector3.forward;

        public void Begin(Transform target, Vector3 direction)
        {
            followTarget = target;
            SetDirection(direction);
            // With a null target, LateUpdate never moves or sways the trail.
            following = followTarget != null;
            stopping = false;
            lungeStartTime = UnityEngine.Time.time;
            // Children are found by exact name, and a missing one is skipped by the motion code.
            mainTrailTransform = transform.Find("MainTrail");
            relicTrailTransform = transform.Find("RelicTrail");
            // The base local positions are cached so each frame's offset is added to a fixed
            // origin instead of building up from frame to frame.
            if (mainTrailTransform != null)
                mainTrailOriginalLocalPosition = mainTrailTransform.localPosition;
            if (relicTrailTransform != null)
                relicTrailOriginalLocalPosition = relicTrailTransform.localPosition;
            SnapToTarget();
            // At elapsed 0 the ramp is 0, so both trails start exactly at their base positions.
            UpdateRopeMotion(0f);
        }

        public void SetDirection(Vector3 direction)
        {
            // Near-zero vectors are ignored so the previous direction is kept instead of
            // normalizing to an unusable vector.
            if (direction.sqrMagnitude > 0.001f)
                lungeDirection = direction.normalized;
        }

        /// <summary>
        /// LateUpdate runs after all Update calls, so the trail snaps to where the target ended up
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!following || stopping)
                return;
            SnapToTarget();
            float elapsed = Mathf.Max(0f, UnityEngine.Time.time - lungeStartTime);
            UpdateRopeMotion(elapsed);
        }

        private void SnapToTarget()
        {
            if (followTarget == null)
                return;
            transform.position = followTarget.position;
            if (lungeDirection.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(lungeDirection, Vector3.up);
        }

        private void UpdateRopeMotion(float elapsed)
        {
            // The sway fades in over wobbleRampTime, and the Max prevents division by zero. With
            // the default 0.055 s, at 0.0275 s the clamp gives 0.5 and SmoothStep returns 0.5.
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.001f, wobbleRampTime)));
            // The phase is in radians, so at 7 Hz it completes one full cycle every 1/7 of a
            // second.
            float phase = elapsed * wobbleFrequencyHz * Mathf.PI * 2f;
            // The main sine is mixed with a slower sine at 0.24 of its strength, so the
            // side-to-side sway does not repeat evenly.
            float lateral = (Mathf.Sin(phase) + 0.24f * Mathf.Sin(phase * 0.53f + 0.8f)) * lateralWobble * ramp;
            // Subtracting sin(0.55) makes the vertical term zero at phase 0, so the upward sway
            // starts from the base height.
            float vertical = (Mathf.Sin(phase * 0.67f + 0.55f) - Mathf.Sin(0.55f)) * verticalWobble * ramp;

            if (mainTrailTransform != null)
                mainTrailTransform.localPosition = mainTrailOriginalLocalPosition + new Vector3(lateral, vertical, 0f);
            if (relicTrailTransform != null)
            {
                // The relic trail follows a reduced copy of the main sway plus its own small sines
                // at other rates, so the two trails stay close without moving in lockstep.
                float relicLateral = lateral * 0.85f + 0.045f * ramp * Mathf.Sin(phase * 0.81f + 1.4f);
                float relicVertical = vertical * 0.75f + 0.025f * ramp * Mathf.Sin(phase * 0.91f + 0.4f);
                relicTrailTransform.localPosition = relicTrailOriginalLocalPosition + new Vector3(relicLateral, relicVertical, 0f);
            }
        }

        public void StopAndFade(float destroyDelay)
        {
            // Calls after the first are ignored, so the destroy delay is set only once.
            if (stopping)
                return;
            stopping = true;
            following = false;
            // The trail renderers stop adding segments, but the existing segments are left to fade
            // out.
            var renderers = GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    renderers[i].emitting = false;
            }
            var systems = GetComponentsInChildren<ParticleSystem>(true);
            // The destroy delay is at least 0.25 s and is stretched to cover the longest-lived
            // particle plus 0.1 s. For example, a requested 0.1 s with a particle that has 0.6 s
            // left gives 0.7 s.
            float remaining = Mathf.Max(0.25f, destroyDelay);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null)
                    continue;
                int count = system.particleCount;
                if (count > 0)
                {
                    ParticleSystem.Particle[] particles = new ParticleSystem.Particle[count];
                    int copied = system.GetParticles(particles);
                    for (int copyIndex = 0; copyIndex < copied; copyIndex++)
                        remaining = Mathf.Max(remaining, particles[copyIndex].remainingLifetime + 0.1f);
                }
                // StopEmitting leaves live particles to finish their lifetimes, which is what the
                // delay above waits for.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            UnityEngine.Object.Destroy(gameObject, remaining);
        }
    }
}

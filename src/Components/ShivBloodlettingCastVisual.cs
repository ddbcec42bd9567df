/*
 * Animates a ring of LineRenderer "ropes" that grow outward and upward from this object's position
 * and fade over `lifetime` seconds. OnEnable records the start time and draws the first frame.
 * Update then feeds the elapsed age into Sample every frame; with `loopPreview` set, the age wraps
 * so the effect replays. Sample is public, so any caller can draw the effect at a chosen age.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public sealed class ShivBloodlettingCastVisual : MonoBehaviour
    {
        public LineRenderer[] ropes;
        public AnimationCurve alpha;
        public float lifetime = 1.0f;
        public float radius = 0.508f;
        public float speed = 5.08f;
        public float height = 0.0254f;
        public float warpHeight = 3.81f;
        public float rotationRate = 90.0f;
        public int particlesPerOrbit = 12;
        public Color startColor = new Color(0.9372549f, 0.09411765f, 0.21960784f, 1);
        public Color endColor = new Color(0.45490196f, 0.6f, 0.74509805f, 1);
        public bool loopPreview;
        public float previewLoopInterval = 2.5f;
        /// <summary>
        /// Set in OnEnable, so re-enabling the component restarts the effect from age zero.
        /// </summary>
        private float startedAt;

        private void OnEnable()
        {
            startedAt = Time.time;
            Sample(0.0f);
        }

        private void Update()
        {
            float age = Time.time - startedAt;
            // The loop period is the larger of lifetime + 0.1 and previewLoopInterval, e.g.
            // lifetime 1 and interval 2.5 give a 2.5 s cycle, with the ropes hidden from 1 s to
            // 2.5 s.
            Sample(loopPreview ? Mathf.Repeat(age, Mathf.Max(lifetime + 0.1f, previewLoopInterval)) : age);
        }

        public void Sample(float age)
        {
            if (ropes == null || alpha == null) return;
            // The Max keeps a zero or negative lifetime from dividing by zero.
            float normalizedAge = Mathf.Clamp01(age / Mathf.Max(0.001f, lifetime));
            float visibility = Mathf.Max(0.0f, alpha.Evaluate(normalizedAge));
            float stretch = speed * age;
            for (int index = 0; index < ropes.Length; index++)
            {
                LineRenderer rope = ropes[index];
                if (rope == null) continue;
                // Ropes are shown only for ages in [0, lifetime) while the alpha curve is above
                // 0.001; hidden ropes keep their last positions.
                rope.enabled = age >= 0.0f && age < lifetime && visibility > 0.001f;
                if (!rope.enabled) continue;
                // The index picks an evenly spaced slot within its orbit, and each later orbit is
                // offset by 0.19 rad. With 12 per orbit, index 13 sits at 30° plus 0.19 rad, and
                // every rope spins at rotationRate degrees per second.
                float angle = index % particlesPerOrbit * Mathf.PI * 2.0f / particlesPerOrbit
                    + (index / particlesPerOrbit) * 0.19f
                    + rotationRate * Mathf.Deg2Rad * age;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle));
                // The direction rotated 90° in the XZ plane, used to push the middle points
                // sideways for the wave.
                Vector3 tangent = new Vector3(-direction.z, 0.0f, direction.x);
                float wave = Mathf.Sin(index * 2.4f + age * 10.0f) * 0.13f;
                // Lift rises linearly with normalized age up to 0.37 × warpHeight, about 1.41
                // units with the defaults.
                float lift = warpHeight * normalizedAge * 0.37f;
                rope.positionCount = 4;
                // The four points lie at 0%, 30%, 70% and 100% of stretch (speed × age), e.g. 2.54
                // units at age 0.5 with default speed.
                rope.SetPosition(0, transform.position + direction * radius + Vector3.up * height);
                rope.SetPosition(1, transform.position + direction * (radius + stretch * 0.3f) + tangent * wave + Vector3.up * (height + lift * 0.18f));
                rope.SetPosition(2, transform.position + direction * (radius + stretch * 0.7f) + tangent * wave * 1.5f + Vector3.up * (height + lift * 0.68f));
                rope.SetPosition(3, transform.position + direction * (radius + stretch) + tangent * wave * 0.5f + Vector3.up * (height + lift));
                // The 1.25 factor makes the colour reach endColor at 80% of the lifetime and hold
                // it after that.
                Color color = Color.Lerp(startColor, endColor, Mathf.Clamp01(normalizedAge * 1.25f));
                color.a = visibility;
                rope.startColor = color;
                // The tail gets the same colour at zero alpha, so each rope fades toward its far
                // end.
                rope.endColor = new Color(color.r, color.g, color.b, 0.0f);
            }
        }
    }
}

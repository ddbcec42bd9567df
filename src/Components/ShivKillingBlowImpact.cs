/*
 * Plays a short ground-impact effect driven by settings stored as JSON text: a widening shock
 * ring, a light flash, two ring renderers and five dust sequences eroded by curves, plus child
 * particle systems. ShivKillingBlowImpactSettings parses and validates the JSON and stores its
 * animation curves in a serializable key form. ShivKillingBlowImpactRuntime runs Begin on the
 * first Update after each enable; Begin loads the settings, finds the named children, raycasts for
 * ground and restarts the particles. Sample then sets every part for the time since Begin on each
 * frame, and disabling stops the particles and arms the next restart.
 */
using System;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Because Parse overwrites a fresh instance, these field defaults remain for any key the JSON
    /// leaves out.
    /// </summary>
    [Serializable]
    public sealed class ShivKillingBlowImpactSettings
    {
        public int version = 1;
        public int appearanceRevision = 1;
        public float sourceUnit = 0.01f;
        public float ringDuration = 0.35f;
        public float shockWidthScale = 1f;
        public float lightIntensity = 4f;
        public Curve shockWidth, shockAlpha, shockSpatialAlpha, lightAlpha, dustErosion, ringErosion;

        /// <summary>
        /// Mirrors an AnimationCurve key by key, with its enums stored as ints, so JsonUtility can
        /// read and write it.
        /// </summary>
        [Serializable]
        public sealed class Curve
        {
            [Serializable]
            public struct Key
            {
                public float time, value, inTangent, outTangent, inWeight, outWeight;
                public int weightedMode;
            }

            public Key[] keys;
            public int preWrapMode, postWrapMode;

            public static Curve From(AnimationCurve curve)
            {
                var converted = new Curve { keys = new Key[curve.length], preWrapMode = (int)curve.preWrapMode, postWrapMode = (int)curve.postWrapMode };
                for (int i = 0; i < curve.length; i++)
                {
                    Keyframe key = curve[i];
                    converted.keys[i] = new Key { time = key.time, value = key.value, inTangent = key.inTangent,
                        outTangent = key.outTangent, inWeight = key.inWeight, outWeight = key.outWeight,
                        weightedMode = (int)key.weightedMode };
                }
                return converted;
            }

            public AnimationCurve Build()
            {
                // A curve with no keys counts as missing; Parse relies on this throw to reject
                // settings.
                if (keys == null || keys.Length == 0)
                    throw new InvalidOperationException("Impact curve is missing.");
                Keyframe[] built = new Keyframe[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                    built[i] = new Keyframe(keys[i].time, keys[i].value, keys[i].inTangent,
                        keys[i].outTangent, keys[i].inWeight, keys[i].outWeight)
                        { weightedMode = (WeightedMode)keys[i].weightedMode };
                return new AnimationCurve(built) { preWrapMode = (WrapMode)preWrapMode, postWrapMode = (WrapMode)postWrapMode };
            }
        }

        public static ShivKillingBlowImpactSettings Parse(string json)
        {
            var settings = new ShivKillingBlowImpactSettings();
            JsonUtility.FromJsonOverwrite(json, settings);
            // Only version 1 with a positive sourceUnit is accepted; sourceUnit later multiplies
            // the shock radius and width.
            if (settings == null || settings.version != 1 || settings.sourceUnit <= 0f)
                throw new InvalidOperationException("Impact settings identity is invalid.");
            // Each curve is built once and discarded, so a null or empty curve fails at parse time
            // instead of during playback.
            foreach (Curve curve in new[] { settings.shockWidth, settings.shockAlpha,
                settings.shockSpatialAlpha, settings.lightAlpha, settings.dustErosion, settings.ringErosion })
            {
                if (curve == null) throw new InvalidOperationException("Impact curve is missing.");
                curve.Build();
            }
            return settings;
        }
    }

    /// <summary>
    /// Begin requires child objects with exactly the names it looks up; a missing child makes the
    /// GetComponent call on the Find result throw.
    /// </summary>
    public sealed class ShivKillingBlowImpactRuntime : MonoBehaviour
    {
        public TextAsset settingsAsset;
        public int groundMask;
        private bool playing;
        private bool grounded;
        private float startedAt;
        private float sourceUnit, ringDuration, shockWidthScale, lightIntensity;
        private LineRenderer shockRibbon;
        private Light impactLight;
        private Renderer[] ringRenderers;
        private Renderer[] dustRenderers;
        private ParticleSystem[] systems;
        private AnimationCurve shockWidth, shockAlpha, shockSpatialAlpha, lightAlpha, dustErosion, ringErosion;
        private MaterialPropertyBlock properties;
        private Gradient shockGradient;
        private readonly GradientAlphaKey[] shockAlphaKeys = new GradientAlphaKey[8];
        private readonly GradientColorKey[] shockColorKeys = new GradientColorKey[2];
        /// <summary>
        /// Static, so only the first six Begin calls across all instances are logged.
        /// </summary>
        private static int reports;

        private void OnEnable() { playing = false; }

        private void Update()
        {
            // OnEnable clears playing, so the first frame after each enable restarts the effect
            // before sampling it.
            if (!playing) Begin();
            Sample(Time.time - startedAt);
        }

        public void Begin()
        {
            ShivKillingBlowImpactSettings settings = ShivKillingBlowImpactSettings.Parse(settingsAsset.text);
            sourceUnit = settings.sourceUnit;
            // Floored at 0.01 because Sample divides age by it.
            ringDuration = Mathf.Max(0.01f, settings.ringDuration);
            shockWidthScale = settings.shockWidthScale;
            lightIntensity = settings.lightIntensity;
            shockWidth = settings.shockWidth.Build();
            shockAlpha = settings.shockAlpha.Build();
            shockSpatialAlpha = settings.shockSpatialAlpha.Build();
            lightAlpha = settings.lightAlpha.Build();
            dustErosion = settings.dustErosion.Build();
            ringErosion = settings.ringErosion.Build();
            shockRibbon = transform.Find("Native shock ribbon").GetComponent<LineRenderer>();
            impactLight = transform.Find("Native impact light").GetComponent<Light>();
            ringRenderers = new[] { transform.Find("Ring dark pass").GetComponent<Renderer>(),
                transform.Find("Ring red pass").GetComponent<Renderer>() };
            dustRenderers = new Renderer[5];
            // Casts from 0.3 above the contact point downward for 6.3, so ground up to 6 units
            // below counts; trigger colliders are ignored.
            grounded = Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down,
                out RaycastHit ground, 6.3f, groundMask, QueryTriggerInteraction.Ignore);
            // Forward flattened onto the ground plane gives the dust and shock ring their heading.
            // If forward is nearly parallel to the normal, world forward is tried, then world
            // right, so LookRotation gets a non-zero direction.
            Vector3 flat = Vector3.ProjectOnPlane(transform.forward,
                grounded ? ground.normal : Vector3.up);
            if (flat.sqrMagnitude < 0.001f)
                flat = Vector3.ProjectOnPlane(Vector3.forward, grounded ? ground.normal : Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.right;
            Quaternion orientation = Quaternion.LookRotation(flat.normalized, grounded ? ground.normal : Vector3.up);
            for (int i = 0; i < dustRenderers.Length; i++)
            {
                Transform dust = transform.Find("Dust sequence " + i);
                dustRenderers[i] = dust.GetComponent<Renderer>();
                // Dust is shown only on ground and lifted 0.15 along the normal; the shock ribbon
                // below is lifted 0.25.
                dust.gameObject.SetActive(grounded);
                if (grounded) dust.SetPositionAndRotation(ground.point + ground.normal * 0.15f, orientation);
            }
            if (grounded) shockRibbon.transform.SetPositionAndRotation(ground.point + ground.normal * 0.25f, orientation);
            properties = new MaterialPropertyBlock();
            shockGradient = new Gradient();
            // Includes inactive children: every system is cleared, but only those under active
            // objects play again, which leaves out the dust hidden when there is no ground.
            systems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (system.gameObject.activeInHierarchy) system.Play(false);
            }
            startedAt = Time.time;
            playing = true;
            // Sets every part to age 0 immediately, rather than leaving last playback's state for
            // this frame.
            Sample(0f);
            if (reports < 6)
            {
                reports++;
                ShivDebug.Log("[ShivKillingBlow Impact] " +
                    $"contact={transform.position.ToString("F3")}; scale={transform.lossyScale.x.ToString("F2")}; " +
                    $"ground={grounded}" + (grounded ? $"; groundPoint={ground.point.ToString("F3")}" : "; ground layers suppressed"));
            }
        }

        /// <summary>
        /// Requires Begin to have run, since every curve and renderer reference is set there.
        /// </summary>
        public void Sample(float age)
        {
            // life maps the first half second onto 0–1 for the shock, colour and light curves.
            float life = Mathf.Clamp01(age / 0.5f);
            shockRibbon.enabled = grounded && age < 0.5f;
            if (shockRibbon.enabled)
            {
                // Radius grows linearly: with sourceUnit 0.01 it is 0.3 at age 0 and 2.8 at age
                // 0.5.
                float radius = (30f + 500f * age) * sourceUnit;
                // 29 positions over 28 steps put the last point at 2π, on top of the first,
                // closing the loop.
                shockRibbon.positionCount = 29;
                for (int i = 0; i < 29; i++)
                {
                    float angle = i * Mathf.PI * 2f / 28f;
                    shockRibbon.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f,
                        Mathf.Sin(angle) * radius));
                }
                // Width also follows the object's world x-scale; negative curve values are clamped
                // so the width never drops below zero.
                shockRibbon.widthMultiplier = 70f * sourceUnit * Mathf.Abs(transform.lossyScale.x)
                    * shockWidthScale * Mathf.Max(0f, shockWidth.Evaluate(life));
                // The colour keeps its first value until life 0.25, then blends to the second by
                // life 1.
                Color shockColor = Color.Lerp(new Color(0.9607843f, 0.3529412f, 0.40392157f),
                    new Color(0.29803923f, 0.02745098f, 0.043137256f), Mathf.Clamp01((life - 0.25f) / 0.75f));
                shockColor.a = Mathf.Clamp01(shockAlpha.Evaluate(life));
                // Eight alpha keys, the most a Unity Gradient accepts, sample the spatial curve at
                // 0, 1/7 … 1 along the ribbon, each scaled by this moment's overall alpha.
                for (int i = 0; i < shockAlphaKeys.Length; i++)
                {
                    float position = i / (shockAlphaKeys.Length - 1f);
                    shockAlphaKeys[i] = new GradientAlphaKey(Mathf.Clamp01(shockSpatialAlpha.Evaluate(position)) * shockColor.a, position);
                }
                shockColorKeys[0] = new GradientColorKey(shockColor, 0f);
                shockColorKeys[1] = new GradientColorKey(shockColor, 1f);
                shockGradient.SetKeys(shockColorKeys, shockAlphaKeys);
                shockRibbon.colorGradient = shockGradient;
            }
            impactLight.enabled = age < 0.5f;
            impactLight.intensity = lightIntensity * Mathf.Max(0f, lightAlpha.Evaluate(life));
            ApplyProperties(new[] { shockRibbon }, age, 0f);
            // _Erode is 1 minus the curve: the shock ribbon stays at 0, the rings follow their
            // curve over ringDuration and the dust over 1.75 seconds. Clamping the input holds
            // each curve's last value afterwards.
            ApplyProperties(ringRenderers, age, 1f - Mathf.Clamp01(ringErosion.Evaluate(Mathf.Clamp01(age / ringDuration))));
            ApplyProperties(dustRenderers, age, 1f - Mathf.Clamp01(dustErosion.Evaluate(Mathf.Clamp01(age / 1.75f))));
        }

        private void ApplyProperties(Renderer[] renderers, float age, float erosion)
        {
            foreach (Renderer renderer in renderers)
            {
                // Reads the renderer's current block so its other properties are kept; clearing
                // afterwards stops the shared block from carrying values into the next renderer.
                renderer.GetPropertyBlock(properties);
                properties.SetFloat("_CollectionAge", age);
                properties.SetFloat("_Erode", erosion);
                renderer.SetPropertyBlock(properties);
                properties.Clear();
            }
        }

        private void OnDisable()
        {
            // Resetting playing makes the next Update after re-enable run Begin again.
            playing = false;
            if (systems != null)
                foreach (ParticleSystem system in systems)
                    if (system != null) system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

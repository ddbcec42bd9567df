/*
 * Describes the JSON settings for the Bloodletting cast visual. Parse checks them, so a caller
 * gets either a complete object or an exception.
 */
using System;

namespace ShivMod.Survivors.Shiv
{
    [Serializable]
    public sealed class ShivBloodlettingCastSettings
    {
        [Serializable]
        public sealed class Key
        {
            /// <summary>
            /// Time and value of one alpha key, which ShivBloodlettingAssets turns into a Unity
            /// Keyframe.
            /// </summary>
            public float time;
            public float value;
        }

        public int version;
        public int count;
        public int particlesPerOrbit;
        public float sourceUnit;
        public float radius;
        public float speed;
        public float lifetime;
        public float offsetZ;
        public float warpZ;
        public float rotationRate;
        public float[] startColor;
        public float[] endColor;
        public Key[] alphaKeys;

        public static ShivBloodlettingCastSettings Parse(string json)
        {
            var settings = UnityEngine.JsonUtility.FromJson<ShivBloodlettingCastSettings>(json);
            // Accepts only version 1 with exactly 30 ropes and 12 particles per orbit, a positive
            // lifetime, at least four alpha keys, and three-element start and end colors. Radius,
            // speed and the other floats are not checked.
            if (settings == null || settings.version != 1 || settings.count != 30 || settings.particlesPerOrbit != 12
                || settings.lifetime <= 0f || settings.alphaKeys == null || settings.alphaKeys.Length < 4
                || settings.startColor == null || settings.startColor.Length != 3 || settings.endColor == null || settings.endColor.Length != 3)
            {
                throw new InvalidOperationException("Bloodletting cast settings are incomplete.");
            }
            return settings;
        }
    }
}

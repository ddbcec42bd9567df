/*
 * Checks a one-clip manifest against a fixed event name, adds its sound bank from embedded
 * resources and stores the alert's Wwise id. Play then posts that id straight to the sound engine
 * on the given object, with no networked sound event and no server check. Ready is false until
 * Init stores the id, and Play does nothing before that.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivLowHealthSfx
    {
        private static uint eventId;
        public static bool Ready => eventId != 0u;
        private const string eventName = "Play_Shiv_LowHealth_Alert";

        [System.Serializable]
        private sealed class Clip
        {
            public string name;
            public uint eventId;
            public float duration;
        }

        [System.Serializable]
        private sealed class Manifest { public Clip[] clips; }

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivLowHealthSfx).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivLowHealthSfxManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                // All of these must hold: exactly one clip, the expected clip name, a positive
                // duration, and the id ShivVoiceEventId.FromName gives for eventName.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    manifest.clips[0].name != "default_alert" || manifest.clips[0].duration <= 0f ||
                    manifest.clips[0].eventId != ShivVoiceEventId.FromName(eventName))
                    throw new InvalidDataException("Low-health alert identity mismatch.");

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivLowHealthSfx.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }
                // Stored last, so a failure while loading the bank leaves Ready false and Init can
                // be run again.
                eventId = manifest.clips[0].eventId;
                ShivDebug.Log("[Shiv Low Health Sfx] Registered " + eventName + ".");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Low Health Sfx] Setup failed: " + exception); }
        }

        public static void Play(GameObject source)
        {
            if (!Ready || source == null) return;
            // The returned playing id is used only in the log line.
            var playingId = AkSoundEngine.PostEvent(eventId, source);
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Low Health Sfx] Posted " + eventName + "; playing=" + playingId);
        }

        /// <summary>
        /// Static and shared by all callers, so only the first six posts overall are logged.
        /// </summary>
        private static int reports;
    }
}

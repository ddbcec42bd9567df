using System.IO;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the Bloodletting sound bank and posts the cast sound straight to Wwise. The skill
    /// state calls it on every machine, so each one plays it for itself.
    /// </summary>
    public static class ShivBloodlettingAudio
    {
        private static uint castEventId;
        public static bool Ready => castEventId != 0u;
        private const string castEventName = "Play_Shiv_Bloodletting_Cast";
        private static int reports;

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
                var assembly = typeof(ShivBloodlettingAudio).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivBloodlettingAudioManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                // One clip, "shiv_a3_bloodletting_cast", whose id must be the hash of the event name.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    manifest.clips[0] == null || manifest.clips[0].name != "shiv_a3_bloodletting_cast" ||
                    manifest.clips[0].duration <= 0f || float.IsNaN(manifest.clips[0].duration) ||
                    manifest.clips[0].eventId != ShivVoiceEventId.FromName(castEventName))
                    throw new InvalidDataException("Bloodletting sound identity mismatch.");

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivBloodlettingAudio.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }
                castEventId = manifest.clips[0].eventId;
                ShivDebug.Log("[Shiv Bloodletting Audio] Registered " + castEventName + ".");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Bloodletting Audio] Setup failed: " + exception); }
        }

        public static void OnCast(CharacterBody body)
        {
            if (!Ready || body == null) return;
            var playingId = AkSoundEngine.PostEvent(castEventId, body.gameObject);
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Bloodletting Audio] Posted " + castEventName + "; playing=" + playingId);
        }
    }
}

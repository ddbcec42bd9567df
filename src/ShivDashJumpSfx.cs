using System.IO;
using System.Linq;
using R2API;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the dash-jump sound bank and posts the dash-jump whoosh straight to Wwise. The
    /// movement code calls it on the jumping player's machine and again on each other machine when
    /// the dash-jump trigger arrives, so it never goes through the network itself.
    /// </summary>
    public static class ShivDashJumpSfx
    {
        private static uint eventId;
        /// <summary>
        /// An id of zero means not loaded, so a failed Init keeps Play silent.
        /// </summary>
        public static bool Ready => eventId != 0u;
        private const string eventName = "Play_Shiv_DashJump";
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
                var assembly = typeof(ShivDashJumpSfx).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivDashJumpSfxManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                // One clip, "shiv_dash_jump", whose id must be the hash of the event name.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    manifest.clips[0] == null || manifest.clips[0].name != "shiv_dash_jump" ||
                    manifest.clips[0].duration <= 0f || float.IsNaN(manifest.clips[0].duration) ||
                    manifest.clips[0].eventId != ShivVoiceEventId.FromName(eventName))
                    throw new InvalidDataException("Dash-jump sound identity mismatch.");

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivDashJumpSfx.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }
                eventId = manifest.clips[0].eventId;
                ShivDebug.Log("[Shiv Dash Jump Sfx] Registered " + eventName + ".");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Dash Jump Sfx] Setup failed: " + exception); }
        }

        public static void Play(GameObject source)
        {
            if (!Ready || source == null) return;
            var playingId = AkSoundEngine.PostEvent(eventId, source);
            // Only the first six posts are logged.
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Dash Jump Sfx] Posted " + eventName + "; playing=" + playingId);
        }
    }
}

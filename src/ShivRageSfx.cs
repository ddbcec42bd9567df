/*
 * Loads two embedded sound banks: the two full-Rage sounds, which become network sound events, and
 * ten select lines, which are posted straight to the sound engine. Each Init reads a JSON manifest
 * from the assembly and checks every clip's name, order and event id against the names it expects.
 * Only then does it hand the bank bytes to SoundAPI and set the events array. Ready turns true
 * only when all of this succeeded; any failure is caught, logged and leaves Ready false.
 * ShivLobbyVoice calls PlayRandom whenever its object is enabled.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using R2API;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    // Shiv Rage's two sounds, the start of full Rage and its end, loaded from an
    // embedded sound bank and registered as network sound events.
    public static class ShivRageSfx
    {
        /// <summary>
        /// Both arrays are matched by index: entry 0 is the start of full Rage and entry 1 its end.
        /// </summary>
        private static readonly string[] eventNames = { "Play_Shiv_Rage_Full_Start", "Play_Shiv_Rage_Full_End" };
        private static readonly string[] clipNames = { "shiv_rage_full", "shiv_rage_end" };

        private static NetworkSoundEventDef[] events;

        /// <summary>
        /// These fields match the manifest's JSON keys, which JsonUtility fills by field name.
        /// </summary>
        [Serializable]
        private sealed class Clip
        {
            public string name;
            public uint eventId;
            public int group;
            public float duration;
        }

        [Serializable]
        private sealed class Manifest
        {
            public Clip[] clips;
        }

        /// <summary>
        /// events is assigned only as the last step of a successful Init, so Ready means both defs
        /// exist.
        /// </summary>
        public static bool Ready { get { return events != null; } }

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivRageSfx).Assembly;
                var names = assembly.GetManifestResourceNames();
                Manifest manifest;
                // Single throws unless exactly one resource name ends with this suffix, so a
                // missing or duplicated manifest ends setup in the catch below.
                using (var json = new StreamReader(assembly.GetManifestResourceStream(names.Single(n => n.EndsWith("ShivRageSfxManifest.json")))))
                    manifest = JsonUtility.FromJson<Manifest>(json.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 2)
                    throw new InvalidDataException("Expected full-Rage start and end clips.");
                for (int i = 0; i < 2; ++i)
                {
                    var clip = manifest.clips[i];
                    // Each clip must sit at its own index with the expected name and with group
                    // equal to that index. Its duration must be positive and finite. Its eventId
                    // must equal the id that ShivVoiceEventId.FromName gives for the matching
                    // event name. Any mismatch throws before the bank is added.
                    if (clip == null || clip.name != clipNames[i] || clip.group != i || clip.duration <= 0f ||
                        float.IsNaN(clip.duration) || float.IsInfinity(clip.duration) ||
                        clip.eventId != ShivVoiceEventId.FromName(eventNames[i]))
                        throw new InvalidDataException("Rage sound identity mismatch at " + i);
                }
                using (var bank = assembly.GetManifestResourceStream(names.Single(n => n.EndsWith("ShivRageSfx.bnk"))))
                using (var copy = new MemoryStream())
                {
                    bank.CopyTo(copy);
                    // SoundAPI takes the bank as a byte array, so the resource stream is first
                    // copied into memory.
                    SoundAPI.SoundBanks.Add(copy.ToArray());
                }
                var defs = new NetworkSoundEventDef[2];
                for (int i = 0; i < 2; ++i)
                {
                    var def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    def.name = def.eventName = eventNames[i];
                    // The manifest id was checked equal to the id computed from eventNames[i]
                    // above, so name and akId refer to the same event.
                    def.akId = manifest.clips[i].eventId;
                    Modules.Content.AddNetworkSoundEventDef(def);
                    defs[i] = def;
                }
                events = defs;
                ShivDebug.Log("[Shiv Rage Sfx] Registered full-Rage start and end sounds.");
            }
            catch (Exception e)
            {
                // Exceptions are caught and logged rather than rethrown, so a broken bank does not
                // stop the rest of the mod from loading.
                Debug.LogError("[Shiv Rage Sfx] Setup failed: " + e);
            }
        }
    }

    // The ten lines played when Shiv is picked, loaded from an embedded sound
    // bank and posted straight to the sound engine. A pick never repeats the
    // line played just before it.
    public static class ShivSelectVoice
    {
        private static uint[] events;
        private static int reports;
        private static int last = -1;
        public static bool Ready { get { return events != null; } }

        [Serializable]
        private sealed class Clip
        {
            public string name;
            public uint eventId;
            public float duration;
        }

        [Serializable]
        private sealed class Manifest
        {
            public Clip[] clips;
        }

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivSelectVoice).Assembly;
                var names = assembly.GetManifestResourceNames();
                Manifest manifest;
                using (var json = new StreamReader(assembly.GetManifestResourceStream(
                    names.Single(n => n.EndsWith("ShivSelectVoiceManifest.json")))))
                    manifest = JsonUtility.FromJson<Manifest>(json.ReadToEnd());
                // Exactly ten clips are required, and clip i must be named shiv_select_01 through
                // shiv_select_10 in order.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 10)
                    throw new InvalidDataException("Expected ten select lines.");
                var ids = new uint[10];
                for (int i = 0; i < 10; ++i)
                {
                    var clip = manifest.clips[i];
                    string number = (i + 1).ToString("00");
                    if (clip == null || clip.name != "shiv_select_" + number ||
                        clip.duration <= 0f || clip.eventId != ShivVoiceEventId.FromName("Play_Shiv_SelectVoice_" + number))
                        throw new InvalidDataException("Select line identity mismatch at " + number);
                    ids[i] = clip.eventId;
                }
                using (var bank = assembly.GetManifestResourceStream(
                    names.Single(n => n.EndsWith("ShivSelectVoice.bnk"))))
                using (var copy = new MemoryStream())
                {
                    bank.CopyTo(copy);
                    R2API.SoundAPI.SoundBanks.Add(copy.ToArray());
                }
                events = ids;
                ShivDebug.Log("[Shiv Select Voice] Registered ten select lines.");
            }
            catch (Exception exception) { Debug.LogError("[Shiv Select Voice] Setup failed: " + exception); }
        }

        public static void PlayRandom(GameObject source)
        {
            if (!Ready || source == null) return;
            int selected = UnityEngine.Random.Range(0, events.Length - (last >= 0 ? 1 : 0));
            if (last >= 0 && selected >= last) ++selected;
            last = selected;
            uint playingId = AkSoundEngine.PostEvent(events[selected], source);
            // Only the first six plays are logged.
            if (reports++ < 6) ShivDebug.Log("[Shiv Select Voice] Played shiv_select_" + (selected + 1).ToString("00") + "; playing=" + playingId);
        }
    }

    /// <summary>
    /// Plays a random select line each time its GameObject is enabled, not only the first time.
    /// </summary>
    public sealed class ShivLobbyVoice : MonoBehaviour
    {
        void OnEnable() { ShivSelectVoice.PlayRandom(gameObject); }
    }
}

/*
 * Loads fourteen Killing Blow voice lines from embedded resources, checks them against the names
 * they must have, registers networked sound events and keeps each clip's length. When a cast
 * starts on the server, a speaker component on the body may say one line. It speaks about half the
 * time, at most once every six seconds, and uses the low-health set when health is under a fifth
 * of full. The speaker reserves time through ShivVoiceGate before it commits, then plays the
 * chosen line by Wwise id through ShivGlobalSound after a short delay. Init must have succeeded
 * first; until then the cast hook returns early.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections;
using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivKillingBlowVoice
    {
        private static NetworkSoundEventDef[] events;
        /// <summary>
        /// Clip lengths in seconds, with the same indexes as events; they size the voice gate
        /// reservation. The array is filled before events is set, so once Ready is true both arrays
        /// are full.
        /// </summary>
        private static float[] durations;
        public static bool Ready => events != null;
        /// <summary>
        /// TrySpeak returns when Random.value is at least this, so about half of the allowed casts
        /// speak.
        /// </summary>
        public const float speakChance = 0.5f;
        /// <summary>
        /// Seconds after a line starts during which the same speaker makes no new attempt.
        /// </summary>
        public const float minimumGap = 6f;

        [System.Serializable]
        private sealed class VoiceClip
        {
            public string name;
            public float duration;
            public uint eventId;
            public bool lowHealth;
        }

        [System.Serializable]
        private sealed class Manifest { public VoiceClip[] clips; }

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivKillingBlowVoice).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKillingBlowVoiceManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 14)
                    throw new InvalidDataException("Expected nine normal and five low-health Killing Blow responses.");

                // 0-8 normal; 9-13 low-health.
                var names = new string[14];
                for (var i = 0; i < 14; i++)
                {
                    var low = i >= 9;
                    // Normal suffixes run 01 to 08 for i 0..7, then i=8 takes 10, so 09 is never
                    // expected; low-health i 9..13 give 01 to 05.
                    var suffix = (low ? i - 8 : i == 8 ? 10 : i + 1).ToString("00");
                    var clip = manifest.clips[i];
                    names[i] = "Play_Shiv_KillingBlowVoice_" + (low ? "LowHealth_" : "Normal_") + suffix;
                    var expected = (low ? "shiv_desperation_power4_" : "shiv_use_power4_") + suffix;
                    // Each clip needs the matching low-health flag and name, a finite positive
                    // duration, and the id ShivVoiceEventId.FromName gives for its event name.
                    if (clip.lowHealth != low || clip.name != expected || clip.duration <= 0f ||
                        float.IsNaN(clip.duration) || float.IsInfinity(clip.duration) ||
                        ShivVoiceEventId.FromName(names[i]) != clip.eventId)
                        throw new InvalidDataException("Killing Blow voice identity mismatch at " + i);
                }

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKillingBlowVoice.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }

                var registered = new NetworkSoundEventDef[14];
                durations = new float[14];
                for (var i = 0; i < 14; i++)
                {
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    sound.name = names[i];
                    sound.eventName = names[i];
                    sound.akId = manifest.clips[i].eventId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                    durations[i] = manifest.clips[i].duration;
                }
                events = registered;
                ShivDebug.Log("[Shiv Killing Blow Voice] Registered 9 normal and 5 low-health responses; delay=0.05s.");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Killing Blow Voice] Voice setup failed: " + exception); }
        }

        public static void OnCastStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            var speaker = body.GetComponent<ShivKillingBlowVoiceSpeaker>();
            if (speaker == null) speaker = body.gameObject.AddComponent<ShivKillingBlowVoiceSpeaker>();
            var health = body.healthComponent;
            // Below 20% of full health counts as low, e.g. 99 of 500. A missing health component,
            // or zero full health, counts as normal.
            var lowHealth = health != null && health.fullHealth > 0f && health.health < health.fullHealth * 0.2f;
            speaker.TrySpeak(lowHealth);
        }

        public sealed class ShivKillingBlowVoiceSpeaker : MonoBehaviour
        {
            private int previousNormal = -1;
            private int previousLowHealth = -1;
            private int dispatchReports;
            private float nextAllowedTime;

            public void TrySpeak(bool lowHealth)
            {
                // The gap check comes before the chance roll, so within six seconds of a line no
                // random draw is made.
                if (Time.time < nextAllowedTime || Random.value >= speakChance) return;
                var count = lowHealth ? 5 : 9;
                var previous = lowHealth ? previousLowHealth : previousNormal;
                // No-repeat draw within one set. With 9 normal lines and previous 4, Range(0,8)
                // gives 0..7, and 4..7 shift to 5..8, so 4 is skipped.
                var selected = Random.Range(0, count - (previous >= 0 ? 1 : 0));
                if (previous >= 0 && selected >= previous) selected++;
                // Low-health lines sit after the nine normal ones, so selected 2 in that set
                // becomes index 11.
                var index = selected + (lowHealth ? 9 : 0);
                // The reservation covers the delay, the clip and a 0.05 s tail: a 1.2 s clip
                // reserves 1.3 s. If the gate refuses, neither the repeat history nor the gap
                // changes.
                if (!ShivVoiceGate.TryReserve(gameObject, 0.05f + durations[index] + 0.05f)) return;
                // History is kept per set as the position within that set, the same form selected
                // was drawn in.
                if (lowHealth) previousLowHealth = selected; else previousNormal = selected;
                nextAllowedTime = Time.time + minimumGap;
                StartCoroutine(Speak(index));
            }

            private System.Collections.IEnumerator Speak(int selected)
            {
                yield return new WaitForSeconds(0.05f);
                // The server state and the component state are checked again after the wait, since
                // either may have changed.
                if (!NetworkServer.active || !isActiveAndEnabled) yield break;
                // Plays by Wwise id through ShivGlobalSound, not on this object through the entity
                // sound manager.
                ShivGlobalSound.PlayServer(events[selected].akId);
                if (dispatchReports++ < 3)
                    ShivDebug.Log("[Shiv Killing Blow Voice] Dispatched " + events[selected].eventName +
                        "; catalog=" + events[selected].index + "; akId=" + events[selected].akId);
            }

            /// <summary>
            /// Stopping coroutines cancels a line still in its delay; the six-second gap set in
            /// TrySpeak stays in force.
            /// </summary>
            private void OnDisable() { StopAllCoroutines(); }
        }
    }
}

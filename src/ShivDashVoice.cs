using System.IO;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the eight Slice and Dice voice lines and speaks one at random when the dash starts,
    /// on one chance in two and never the same line twice in a row.
    /// </summary>
    public static class ShivDashVoice
    {
        private static NetworkSoundEventDef[] events;
        private static float[] durations;
        public static bool Ready => events != null;
        public const int lineCount = 8;
        public const float speakChance = 0.5f;
        public const float delay = 0.05f;

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var manifest = ShivSoundResources.ReadManifest("ShivDashVoiceManifest.json");
                if (manifest == null || manifest.clips == null || manifest.clips.Length != lineCount)
                    throw new InvalidDataException("Expected the eight Slice and Dice responses.");

                var names = new string[lineCount];
                for (var i = 0; i < lineCount; i++)
                {
                    var suffix = (i + 1).ToString("00");
                    var clip = manifest.clips[i];
                    names[i] = "Play_Shiv_DashVoice_" + suffix;
                    if (!ShivSoundResources.Matches(clip, "shiv_use_power2_" + suffix, names[i]))
                        throw new InvalidDataException("Dash voice identity mismatch at " + i);
                }

                ShivSoundResources.AddBank("ShivDashVoice.bnk");

                var registered = new NetworkSoundEventDef[lineCount];
                durations = new float[lineCount];
                for (var i = 0; i < lineCount; i++)
                {
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    sound.name = sound.eventName = names[i];
                    sound.akId = manifest.clips[i].eventId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                    durations[i] = manifest.clips[i].duration;
                }
                events = registered;
                ShivDebug.Log("[Shiv Dash Voice] Registered eight Slice and Dice responses; chance=50%, delay=0.05s.");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Dash Voice] Voice setup failed: " + exception); }
        }

        /// <summary>
        /// Called on every machine when the dash state starts; only the host speaks, for all.
        /// </summary>
        public static void OnDashStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            var speaker = body.GetComponent<ShivDashVoiceSpeaker>();
            if (speaker == null) speaker = body.gameObject.AddComponent<ShivDashVoiceSpeaker>();
            speaker.TrySpeak();
        }

        public sealed class ShivDashVoiceSpeaker : MonoBehaviour
        {
            private int previous = -1;
            private int dispatchReports;

            public void TrySpeak()
            {
                if (Random.value >= speakChance) return;
                // Excludes the last line: with last 3 and roll 3 the pick becomes 4.
                var selected = Random.Range(0, events.Length - (previous >= 0 ? 1 : 0));
                if (previous >= 0 && selected >= previous) selected++;
                // The shared voice slot is held for the lead-in, the line and a 0.05 s tail; if
                // another line holds it, this one is skipped.
                if (!ShivVoiceGate.TryReserve(gameObject, delay + durations[selected] + 0.05f)) return;
                previous = selected;
                StartCoroutine(Speak(selected));
            }

            private System.Collections.IEnumerator Speak(int selected)
            {
                yield return new WaitForSeconds(delay);
                if (!NetworkServer.active || !isActiveAndEnabled) yield break;
                EntitySoundManager.EmitSoundServer(events[selected].index, gameObject);
                if (dispatchReports++ < 3)
                    ShivDebug.Log("[Shiv Dash Voice] Dispatched " + events[selected].eventName +
                        "; catalog=" + events[selected].index + "; akId=" + events[selected].akId);
            }

            /// <summary>
            /// A line still waiting to play is dropped with the component.
            /// </summary>
            private void OnDisable() { StopAllCoroutines(); }
        }
    }
}

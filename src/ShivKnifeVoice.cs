/*
 * Loads ten knife voice lines from embedded resources and builds each event name from the last two
 * characters of its clip name. It checks the manifest id against that name and registers a
 * networked sound event per line, keeping each line's length. When a knife is released on the
 * server, a speaker component on the body may speak with a 75% chance, picking a line different
 * from the last one. It reserves time through ShivVoiceGate and blocks itself until the line
 * should have ended. The line plays after a 0.1 s delay on the speaker's own object through the
 * entity sound manager.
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
    public static class ShivKnifeVoice
    {
        private static NetworkSoundEventDef[] events;
        /// <summary>
        /// Seconds per line, with the same indexes as events; this sets both the gate reservation
        /// and the speaker's own cooldown.
        /// </summary>
        private static float[] durations;
        public static bool Ready => events != null;

        [System.Serializable]
        private sealed class VoiceClip
        {
            public string name;
            public float duration;
            public uint eventId;
        }

        [System.Serializable]
        private sealed class Manifest { public VoiceClip[] clips; }

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivKnifeVoice).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKnifeVoiceManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 10)
                    throw new InvalidDataException("Expected the ten Source2 knife responses.");

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivSerratedKnifeVoice.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }

                var registered = new NetworkSoundEventDef[manifest.clips.Length];
                durations = new float[registered.Length];
                for (var i = 0; i < registered.Length; i++)
                {
                    var clip = manifest.clips[i];
                    // A clip name ending in "07" gives Play_Shiv_KnifeVoice_07. A name shorter
                    // than two characters makes Substring throw, which the catch logs.
                    var eventName = "Play_Shiv_KnifeVoice_" + clip.name.Substring(clip.name.Length - 2);
                    var actualId = ShivVoiceEventId.FromName(eventName);
                    // Only the id and a positive duration are checked. Because events is assigned
                    // after the loop, any throw leaves Ready false.
                    if (actualId != clip.eventId || clip.duration <= 0f)
                        throw new InvalidDataException("Knife voice identity mismatch: " + clip.name);
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    sound.name = eventName;
                    sound.eventName = eventName;
                    sound.akId = actualId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                    durations[i] = clip.duration;
                }
                events = registered;
                ShivDebug.Log("[Shiv Knife Voice] Ten original knife responses registered through Wwise; chance=75%, delay=0.1s.");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Knife Voice] Voice setup failed: " + exception); }
        }

        public static void OnKnifeReleased(CharacterBody body)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            var speaker = body.GetComponent<ShivKnifeVoiceSpeaker>();
            if (speaker == null) speaker = body.gameObject.AddComponent<ShivKnifeVoiceSpeaker>();
            speaker.TrySpeak();
        }

        public sealed class ShivKnifeVoiceSpeaker : MonoBehaviour
        {
            private int previous = -1;
            private float nextAvailable;
            private int dispatchReports;

            public void TrySpeak()
            {
                // A Random.value below 0.75 goes on to speak: about three attempts in four once
                // the cooldown has passed.
                if (Time.time < nextAvailable || Random.value >= 0.75f) return;
                // Draws from all lines the first time, then from one fewer, stepping over the
                // previous line so it never repeats back to back.
                var selected = Random.Range(0, events.Length - (previous >= 0 ? 1 : 0));
                if (previous >= 0 && selected >= previous) selected++;
                if (!ShivVoiceGate.TryReserve(gameObject, 0.1f + durations[selected] + 0.05f)) return;
                previous = selected;
                // The cooldown equals the reservation: a 1.5 s line blocks this speaker for 1.65
                // s.
                nextAvailable = Time.time + 0.1f + durations[selected] + 0.05f;
                StartCoroutine(Speak(selected));
            }

            private System.Collections.IEnumerator Speak(int selected)
            {
                yield return new WaitForSeconds(0.1f);
                // Checked again after the delay, since the server state or the component may have
                // changed during the wait.
                if (!NetworkServer.active || !isActiveAndEnabled) yield break;
                EntitySoundManager.EmitSoundServer(events[selected].index, gameObject);
                if (dispatchReports++ < 3)
                    ShivDebug.Log("[Shiv Knife Voice] Dispatched " + events[selected].eventName +
                        "; catalog=" + events[selected].index + "; akId=" + events[selected].akId);
            }

            private void OnDisable()
            {
                StopAllCoroutines();
                // Clearing the cooldown lets a re-enabled speaker try at once, still subject to
                // the chance roll and the gate.
                nextAvailable = 0f;
            }
        }
    }
}

/*
 * Loads a manifest of 23 streak voice clips and a sound bank from embedded resources, checks each
 * clip, registers the bank and subscribes to streak events. When a streak fires for a master whose
 * body prefab carries ShivRageController, a seed built from that master picks at most one Shiv
 * line from the streak tier's range and one Hidden King line, each behind its own chance roll. A
 * persistent coroutine host plays the Shiv line on the body once the voice gate grants it, waits
 * out the clip, then plays the King line globally unless an earlier King line is still running.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv {
    public static class ShivStreakVoice {
        [Serializable]
        sealed class VoiceClip { public string name; public float duration; public uint eventId; }
        [Serializable]
        sealed class Manifest { public VoiceClip[] clips; }
        sealed class Runner : MonoBehaviour { }

        static VoiceClip[] clips;
        static float kingFreeAt;
        static Runner runner;
        public static bool Ready => clips != null;
        public const float ShivChance = 0.5f;
        public const float KingChance = 0.5f;
        const int ShivLines = 11, KingLines = 12;
        /// <summary>
        /// Splits the 11 Shiv lines into tier ranges 0–4, 5–7 and 8–10; for example, tier 1 picks
        /// index 5 plus a value from 0 to 2.
        /// </summary>
        static readonly int[] tierStart = { 0, 5, 8 }, tierCount = { 5, 3, 3 };

        public static void Init() {
            // Ready turns true only after every step succeeds, so a failed Init can run again,
            // while a repeat after success is ignored.
            if (Ready) return;
            try {
                Assembly asm = typeof(ShivStreakVoice).Assembly;
                var names = asm.GetManifestResourceNames();
                Manifest manifest;
                // Single throws if no resource or several end with this name; the catch below logs
                // it and leaves Ready false.
                using (var reader = new StreamReader(asm.GetManifestResourceStream(names.Single(n => n.EndsWith("ShivStreakVoiceManifest.json")))))
                    manifest = JsonUtility.FromJson<Manifest>(reader.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != ShivLines + KingLines)
                    throw new InvalidDataException("Expected 11 Shiv and 12 Hidden King streak lines.");
                // Indices double as line numbers, so entries 0–10 must be shiv_killstreak_ clips
                // and 11–22 patron_male_ clips, each with a positive duration and an event id
                // equal to the id derived from its event name.
                for (int i = 0; i < manifest.clips.Length; i++) {
                    var c = manifest.clips[i]; bool shiv = i < ShivLines;
                    if (c.name == null || c.name.StartsWith("shiv_killstreak_") != shiv ||
                        c.name.StartsWith("patron_male_") == shiv || c.duration <= 0f || float.IsNaN(c.duration) ||
                        ShivVoiceEventId.FromName("Play_Shiv_StreakVoice_" + c.name) != c.eventId)
                        throw new InvalidDataException("Streak voice identity mismatch at " + i);
                }
                using (Stream bank = asm.GetManifestResourceStream(names.Single(n => n.EndsWith("ShivStreakVoice.bnk"))))
                using (var copy = new MemoryStream()) { bank.CopyTo(copy); SoundAPI.SoundBanks.Add(copy.ToArray()); }
                // Set only after the bank is added, so the handler never runs before the audio is
                // registered.
                clips = manifest.clips;
                ShivBossKillTracker.onStreakTriggered += OnStreakTriggered;
                ShivDebug.Log("[Shiv Streak Voice] Registered 11 Shiv and 12 Hidden King streak lines.");
            } catch (Exception ex) { Debug.LogError("[Shiv Streak Voice] Voice setup failed: " + ex); }
        }

        static void OnStreakTriggered(CharacterMaster master) {
            if (!Ready || master == null || master.bodyPrefab == null || master.bodyPrefab.GetComponent<ShivRageController>() == null) return;
            int streak = ShivBossKillTracker.Streak(master), tier = ShivTopBarLogic.ShivStreakTier(streak);
            if (tier < 0) return;
            uint seed = ShivTopBarLogic.StreakVoiceSeed(master.netId.Value, ShivBossKillTracker.TeamTotal, streak);
            // A result of -1 means that voice stays silent; the same seed feeds both rolls and
            // both picks, told apart by the second argument.
            int shiv = ShivTopBarLogic.VoiceRoll(seed, 1, ShivChance) ? tierStart[tier] + ShivTopBarLogic.VoicePick(seed, 3, tierCount[tier]) : -1;
            int king = ShivTopBarLogic.VoiceRoll(seed, 2, KingChance) ? ShivLines + ShivTopBarLogic.VoicePick(seed, 4, KingLines) : -1;
            ShivDebug.Log("[Shiv Streak Voice] Streak " + streak + ": Shiv " + (shiv >= 0 ? clips[shiv].name : "silent") +
                          ", Hidden King " + (king >= 0 ? clips[king].name : "silent") + ".");
            if (shiv < 0 && king < 0) return;
            // Created lazily and kept across scene loads so running coroutines are not cut off.
            if (runner == null) {
                var host = new GameObject("Shiv streak voice");
                UnityEngine.Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<Runner>();
            }
            runner.StartCoroutine(Speak(master, shiv, king));
        }

        static IEnumerator Speak(CharacterMaster master, int shivLine, int kingLine) {
            if (shivLine >= 0) {
                // Retries the voice gate every 0.1 seconds for up to 3 seconds, reserving the clip
                // length plus 0.1 seconds, and stops at once if the body is gone.
                float giveUp = Time.time + 3f; bool spoke = false;
                while (Time.time < giveUp) {
                    CharacterBody body = master != null ? master.GetBody() : null;
                    if (body == null) break;
                    if (ShivVoiceGate.TryReserve(body.gameObject, clips[shivLine].duration + 0.1f)) {
                        AkSoundEngine.PostEvent(clips[shivLine].eventId, body.gameObject); spoke = true; break;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                // Waiting the clip plus 0.3 seconds keeps the King line from overlapping; if Shiv
                // never spoke, the King line follows immediately.
                if (spoke) yield return new WaitForSeconds(clips[shivLine].duration + 0.3f);
            }
            // kingFreeAt is shared by all masters, so a King line arriving before the previous one
            // plus 0.5 seconds has ended is dropped, not queued.
            if (kingLine >= 0 && Time.time >= kingFreeAt) {
                kingFreeAt = Time.time + clips[kingLine].duration + 0.5f;
                ShivGlobalSound.PlayHere(clips[kingLine].eventId);
            }
        }
    }
}

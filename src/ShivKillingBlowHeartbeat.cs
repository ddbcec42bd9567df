using System;
using System.IO;
using System.Linq;
using R2API;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Registers an embedded Wwise sound bank that holds a looping heartbeat and plays it on one
    /// game object at a time. Init reads an embedded JSON manifest, checks it against the expected
    /// clip and event id, adds the bank through SoundAPI and only then stores the event id, which
    /// makes Ready true. Follow is meant to be called repeatedly: it switches the sound to a new
    /// target or re-posts it on the current one each loop period. Stop fades it out.
    /// </summary>
    public static class ShivKillingBlowHeartbeat
    {
        private const string eventName = "Play_Shiv_KillingBlow_Heartbeat";
        /// <summary>
        /// This is the loop period in seconds. Follow re-posts the event once this much unscaled
        /// time has passed since the last post.
        /// </summary>
        private const float loopLength = 8.005667f;
        /// <summary>
        /// Stop fades the sound out over this many milliseconds using a linear curve.
        /// </summary>
        private const int fadeMs = 300;
        private static uint eventId;
        private static GameObject current;
        private static float postedAt;
        private static int reports;

        /// <summary>
        /// An eventId of 0 means setup has not succeeded, so Follow and Stop do nothing with the
        /// sound engine.
        /// </summary>
        public static bool Ready => eventId != 0;

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivKillingBlowHeartbeat).Assembly;
                var names = assembly.GetManifestResourceNames();
                Manifest manifest;
                // Single throws if no resource or more than one resource matches the name ending;
                // the catch below then leaves the heartbeat disabled.
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(
                    names.Single(n => n.EndsWith("ShivKillingBlowHeartbeatManifest.json")))))
                    manifest = JsonUtility.FromJson<Manifest>(reader.ReadToEnd());
                // The manifest must hold exactly one clip with the expected name, a positive
                // duration and an event id equal to the one derived from eventName, or setup
                // fails.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    manifest.clips[0].name != "blood_vision_lp2" || manifest.clips[0].duration <= 0f ||
                    manifest.clips[0].eventId != ShivVoiceEventId.FromName(eventName))
                    throw new InvalidDataException("Heartbeat identity mismatch.");
                using (var stream = assembly.GetManifestResourceStream(
                    names.Single(n => n.EndsWith("ShivKillingBlowHeartbeat.bnk"))))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    SoundAPI.SoundBanks.Add(memory.ToArray());
                }
                // eventId is assigned only after the bank has been added, so Ready is never true
                // for a partially completed setup.
                eventId = manifest.clips[0].eventId;
                ShivDebug.Log("[Shiv Killing Blow Heartbeat] Registered " + eventName + ".");
            }
            catch (Exception exception)
            {
                Debug.LogError("[Shiv Killing Blow Heartbeat] Setup failed: " + exception);
            }
        }

        public static void Follow(GameObject target)
        {
            if (!Ready) return;
            // A different target, including null, stops the old one with a fade. A non-null target
            // then starts at once, and a null target simply leaves nothing playing.
            if (target != current)
            {
                Stop();
                if (target == null) return;
                current = target;
                Post();
                return;
            }
            // For example, a post at 10.0 s triggers the next one on the first call at 18.005667 s
            // or later. Unscaled time keeps time scaling from changing this period.
            if (current != null && Time.unscaledTime - postedAt >= loopLength) Post();
        }

        public static void Stop()
        {
            if (current != null && Ready)
                AkSoundEngine.ExecuteActionOnEvent(eventId, AkActionOnEventType.AkActionOnEventType_Stop,
                    current, fadeMs, AkCurveInterpolation.AkCurveInterpolation_Linear);
            // current is cleared even when nothing was stopped, so the next Follow call with a
            // target starts a fresh post.
            current = null;
        }

        private static void Post()
        {
            postedAt = Time.unscaledTime;
            // postedAt is set before posting, so the loop timer restarts even if the post returns
            // 0.
            uint playing = AkSoundEngine.PostEvent(eventId, current);
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Killing Blow Heartbeat] Posted on " + current.name +
                    "; playing=" + playing);
        }

        /// <summary>
        /// JsonUtility needs Serializable classes with public fields to fill Clip and Manifest.
        /// </summary>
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
    }
}

using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Busted Flush gunshots: three primary and two alt-fire variants, posted straight to Wwise.
    /// The skill states call it on every machine, so each one plays the shot for itself. A shot
    /// never repeats the variant its set played just before.
    /// </summary>
    public static class ShivBustedFlushAudio
    {
        private const int primaryCount = 3, altCount = 2;
        private static uint[] primary;
        private static uint[] alt;
        private static readonly int[] previous = { -1, -1 };
        private static int reports;
        public static bool Ready => primary != null;

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var manifest = ShivSoundResources.ReadManifest("ShivBustedFlushAudioManifest.json");
                // Slots 0-2 are the primary shots (group 0), 3-4 the alt-fire shots (group 1).
                if (manifest == null || manifest.clips == null || manifest.clips.Length != primaryCount + altCount)
                    throw new InvalidDataException("Expected three primary and two alt-fire shots.");

                var ids = new uint[manifest.clips.Length];
                for (var i = 0; i < ids.Length; i++)
                {
                    var group = i < primaryCount ? 0 : 1;
                    var suffix = (group == 0 ? i + 1 : i - primaryCount + 1).ToString("00");
                    var eventName = group == 0 ? "Play_Shiv_BustedFlush_Fire_" + suffix : "Play_Shiv_BustedFlush_AltFire_" + suffix;
                    var expected = group == 0 ? "shiv_shotgun_fire_" + suffix : "shiv_shotgun_alt_fire_" + suffix;
                    var clip = manifest.clips[i];
                    if (!ShivSoundResources.Matches(clip, expected, eventName) || clip.group != group)
                        throw new InvalidDataException("Busted Flush sound identity mismatch at " + i);
                    ids[i] = clip.eventId;
                }

                ShivSoundResources.AddBank("ShivBustedFlushAudio.bnk");
                alt = ids.Skip(primaryCount).ToArray();
                // Set last, so Ready turns true only once everything loaded.
                primary = ids.Take(primaryCount).ToArray();
                ShivDebug.Log("[Shiv Busted Flush Audio] Registered three primary and two alt-fire shots.");
            }
            catch (System.Exception exception) { Debug.LogError("[Shiv Busted Flush Audio] Setup failed: " + exception); }
        }

        public static void OnShotFired(CharacterBody body, bool altFire)
        {
            if (!Ready || body == null) return;
            var set = altFire ? alt : primary;
            var group = altFire ? 1 : 0;
            // Picks among the variants other than the last one of this set.
            var last = previous[group];
            var selected = Random.Range(0, set.Length - (last >= 0 ? 1 : 0));
            if (last >= 0 && selected >= last) selected++;
            previous[group] = selected;
            var playingId = AkSoundEngine.PostEvent(set[selected], body.gameObject);
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Busted Flush Audio] Posted " + (altFire ? "alt-fire" : "primary") + " shot " + (selected + 1) + "; playing=" + playingId);
        }
    }
}

/*
 * Loads and checks a six-clip manifest and a sound bank from the assembly's embedded resources,
 * registers one networked sound event per clip, and plays these sounds on the server for the
 * Killing Blow leap, slash and contact moments. Init must succeed before any play call does
 * anything: until then the events array stays null, and every entry point returns early. Each play
 * call finds or adds an emitter component on the body. The emitter picks impact variants without
 * repeating the last one and sends each sound through the entity sound manager.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivKillingBlowSfx
    {
        /// <summary>
        /// Indexed as the manifest: 0 leap, 1 slash, 2 to 4 impacts, 5 kill follow-up. It is set
        /// only at the end of a fully successful Init, so it is either null or complete.
        /// </summary>
        private static NetworkSoundEventDef[] events;
        public static bool Ready => events != null;

        [System.Serializable]
        private sealed class Clip
        {
            public string name;
            public uint eventId;
            public int group;
            public float duration;
        }

        [System.Serializable]
        private sealed class Manifest { public Clip[] clips; }

        public static void Init()
        {
            // After one success, further calls return here, so the bank and the sound defs are
            // added only once; a failed run leaves Ready false and may be retried.
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivKillingBlowSfx).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                // Single throws when no resource name, or more than one, ends with this suffix;
                // the catch below logs it and Ready stays false.
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKillingBlowSfxManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 6)
                    throw new InvalidDataException("Expected leap, slash, three impact and kill clips.");

                // 0 = leap, 1 = slash, 2..4 = impacts, 5 = kill follow-up.
                var names = new string[6];
                for (var i = 0; i < 6; i++)
                {
                    // Maps the index to a group: 0→0, 1→1, 2..4→2, 5→3. The suffix matters only
                    // for impacts, where i=2, 3, 4 give "01", "02", "03".
                    var group = i <= 1 ? i : i <= 4 ? 2 : 3;
                    var suffix = (i - 1).ToString("00");
                    names[i] = group == 0 ? "Play_Shiv_KillingBlow_Leap"
                        : group == 1 ? "Play_Shiv_KillingBlow_Slash"
                        : group == 2 ? "Play_Shiv_KillingBlow_Impact_" + suffix
                        : "Play_Shiv_KillingBlow_Kill";
                    var expected = group == 0 ? "shiv_a4_killingblow_cast"
                        : group == 1 ? "shiv_a4_killingblow_hit"
                        : group == 2 ? "shiv_dash_hit_" + suffix
                        : "shiv_a4_killingblow_hit_kill";
                    var clip = manifest.clips[i];
                    // Every clip must have the expected name and group, a finite positive
                    // duration, and the id ShivVoiceEventId.FromName gives for its event name. Any
                    // mismatch throws before the bank is loaded.
                    if (clip == null || clip.name != expected || clip.group != group ||
                        clip.duration <= 0f || float.IsNaN(clip.duration) || float.IsInfinity(clip.duration) ||
                        clip.eventId != ShivVoiceEventId.FromName(names[i]))
                        throw new InvalidDataException("Killing Blow sound identity mismatch at " + i);
                }

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKillingBlowSfx.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    // The resource stream is copied into memory because SoundBanks.Add is given
                    // the bank as a byte array.
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }

                var registered = new NetworkSoundEventDef[6];
                for (var i = 0; i < registered.Length; i++)
                {
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    // Name and eventName share the event string; akId comes from the manifest,
                    // which the loop above already tied to that name.
                    sound.name = sound.eventName = names[i];
                    sound.akId = manifest.clips[i].eventId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                }
                events = registered;
                ShivDebug.Log("[Shiv Killing Blow Sfx] Registered leap, slash, three impact and kill sounds.");
            }
            catch (System.Exception exception) { UnityEngine.Debug.LogError("[Shiv Killing Blow Sfx] Setup failed: " + exception); }
        }

        public static void OnLeap(CharacterBody body) { Play(body, 0); }
        public static void OnSlash(CharacterBody body) { Play(body, 1); }

        public static void OnContact(CharacterBody body, bool killed)
        {
            // Both sounds go to the same emitter, so a killing contact gives two sounds: a random
            // impact, then index 5.
            if (!NetworkServer.active || !Ready || body == null) return;
            var sfx = Emitter(body.gameObject);
            sfx.Play(sfx.SelectImpact());
            if (killed) sfx.Play(5);
        }

        private static void Play(CharacterBody body, int index)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            Emitter(body.gameObject).Play(index);
        }

        private static ShivKillingBlowSfxEmitter Emitter(GameObject actor)
        {
            var sfx = actor.GetComponent<ShivKillingBlowSfxEmitter>();
            if (sfx == null) sfx = actor.AddComponent<ShivKillingBlowSfxEmitter>();
            return sfx;
        }

        public sealed class ShivKillingBlowSfxEmitter : MonoBehaviour
        {
            private int previousImpact = -1;
            private int reports;

            public int SelectImpact()
            {
                // The first pick draws from all three impacts; later picks draw from two and step
                // over the last one. With previousImpact 1, a draw of 0 stays 0 and a draw of 1
                // becomes 2, so one impact never plays twice in a row. Adding 2 turns the choice
                // 0..2 into event index 2..4.
                var selected = Random.Range(0, previousImpact >= 0 ? 2 : 3);
                if (previousImpact >= 0 && selected >= previousImpact) selected++;
                previousImpact = selected;
                return 2 + selected;
            }

            public void Play(int index)
            {
                // An inactive or disabled emitter drops the sound without any log.
                if (!isActiveAndEnabled) return;
                EntitySoundManager.EmitSoundServer(events[index].index, gameObject);
                // Only the first six dispatches per emitter are logged; the counter keeps rising
                // after that.
                if (reports++ < 6)
                    ShivDebug.Log("[Shiv Killing Blow Sfx] Dispatched " + events[index].eventName +
                        "; catalog=" + events[index].index + "; akId=" + events[index].akId);
            }
        }
    }
}

/*
 * Loads a seven-clip knife sound manifest and bank from embedded resources, checks each clip
 * against the name, group and id it must have, and registers one networked sound event per clip.
 * On the server, a throw plays the cast sound. Each impact plays one of three enemy-hit or three
 * surface variants, and no variant repeats back to back within its group. All playback goes
 * through an emitter component on the attacker, added on first use. Nothing plays until Init has
 * succeeded and filled the events array.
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
    public static class ShivKnifeSfx
    {
        /// <summary>
        /// Index 0 is the cast, 1 to 3 are enemy hits and 4 to 6 are surface impacts, as the
        /// manifest order demands.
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
            if (Ready) return;
            try
            {
                var assembly = typeof(ShivKnifeSfx).Assembly;
                var resourceNames = assembly.GetManifestResourceNames();
                using var manifestReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKnifeSfxManifest.json"))));
                var manifest = JsonUtility.FromJson<Manifest>(manifestReader.ReadToEnd());
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 7)
                    throw new InvalidDataException("Expected one cast, three enemy-hit and three surface-impact clips.");

                // 0 = cast, 1-3 = enemy hits, 4-6 = surface impacts.
                var names = new string[7];
                for (var i = 0; i < 7; i++)
                {
                    // Maps the index to a group: 0→0, 1..3→1, 4..6→2.
                    var group = i == 0 ? 0 : i <= 3 ? 1 : 2;
                    // Wraps i 1..6 onto 01, 02, 03, 01, 02, 03; for i 0 the suffix is not used.
                    var suffix = ((i - 1) % 3 + 1).ToString("00");
                    names[i] = group == 0 ? "Play_Shiv_Knife_Cast"
                        : group == 1 ? "Play_Shiv_Knife_Hit_" + suffix
                        : "Play_Shiv_Knife_Surface_" + suffix;
                    var expected = group == 0 ? "shiv_a1_dagger_cast"
                        : group == 1 ? "shiv_dagger_hit_" + suffix
                        : "surf_imp_pop_" + suffix;
                    var clip = manifest.clips[i];
                    // Every clip must have the expected name and group, a finite positive
                    // duration, and the id ShivVoiceEventId.FromName gives for its event name, or
                    // Init throws before loading the bank.
                    if (clip == null || clip.name != expected || clip.group != group ||
                        clip.duration <= 0f || float.IsNaN(clip.duration) || float.IsInfinity(clip.duration) ||
                        clip.eventId != ShivVoiceEventId.FromName(names[i]))
                        throw new InvalidDataException("Knife sound identity mismatch at " + i);
                }

                using (var bank = assembly.GetManifestResourceStream(resourceNames
                    .Single(n => n.EndsWith("ShivKnifeSfx.bnk"))))
                using (var bytes = new MemoryStream())
                {
                    bank.CopyTo(bytes);
                    SoundAPI.SoundBanks.Add(bytes.ToArray());
                }

                var registered = new NetworkSoundEventDef[7];
                for (var i = 0; i < registered.Length; i++)
                {
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    sound.name = sound.eventName = names[i];
                    sound.akId = manifest.clips[i].eventId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                }
                events = registered;
                ShivDebug.Log("[Shiv Knife Sfx] Registered cast, three enemy-hit and three surface-impact sounds.");
            }
            catch (System.Exception exception) { UnityEngine.Debug.LogError("[Shiv Knife Sfx] Setup failed: " + exception); }
        }

        public static void OnThrowStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            Emitter(body.gameObject).PlayCast();
        }

        public static void OnImpact(GameObject attacker, Vector3 point, bool enemy)
        {
            // Keyed on the attacker, not the target, so the no-repeat history follows the thrower.
            if (!NetworkServer.active || !Ready || attacker == null) return;
            Emitter(attacker).PlayImpact(point, enemy);
        }

        private static ShivKnifeSfxEmitter Emitter(GameObject actor)
        {
            var sfx = actor.GetComponent<ShivKnifeSfxEmitter>();
            if (sfx == null) sfx = actor.AddComponent<ShivKnifeSfxEmitter>();
            return sfx;
        }

        public sealed class ShivKnifeSfxEmitter : MonoBehaviour
        {
            /// <summary>
            /// Last variant chosen per group, slot 0 for enemy hits and slot 1 for surface impacts;
            /// -1 means none yet.
            /// </summary>
            private readonly int[] previous = { -1, -1 };
            private int reports;

            public void PlayCast()
            {
                if (!isActiveAndEnabled) return;
                EntitySoundManager.EmitSoundServer(events[0].index, gameObject);
                Report(events[0]);
            }

            public void PlayImpact(Vector3 point, bool enemy)
            {
                if (!isActiveAndEnabled) return;
                var sound = events[Select(enemy ? 0 : 1)];
                // Enemy hits are emitted on the attacker's object. Surface impacts go through
                // EffectManager at the hit point with transmit set, so they sound where the knife
                // landed.
                if (enemy) EntitySoundManager.EmitSoundServer(sound.index, gameObject);
                else EffectManager.SimpleSoundEffect(sound.index, point, true);
                Report(sound);
            }

            private int Select(int group)
            {
                var last = previous[group];
                // The first draw covers all three variants; later ones cover two and step over the
                // last. With last 0, draws 0 and 1 become 1 and 2.
                var selected = Random.Range(0, last >= 0 ? 2 : 3);
                if (last >= 0 && selected >= last) selected++;
                previous[group] = selected;
                // Group 0 maps to 1..3 and group 1 to 4..6: a surface impact with selected 2 gives
                // 1+3+2=6.
                return 1 + group * 3 + selected;
            }

            private void Report(NetworkSoundEventDef sound)
            {
                // Logs only the first four sounds per emitter, counting cast and impacts together.
                if (reports++ < 4)
                    ShivDebug.Log("[Shiv Knife Sfx] Dispatched " + sound.eventName +
                        "; catalog=" + sound.index + "; akId=" + sound.akId);
            }
        }
    }
}

using System.IO;
using System.Linq;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the Slice and Dice sound bank and plays the dash, enemy-hit and full-Rage echo sounds
    /// from the host.
    /// </summary>
    public static class ShivDashSfx
    {
        private static NetworkSoundEventDef[] events;
        public static bool Ready => events != null;

        public static void Init()
        {
            if (Ready) return;
            try
            {
                var manifest = ShivSoundResources.ReadManifest("ShivDashSfxManifest.json");
                // Slot order is fixed: the dash in 0, enemy hits in 1-3, the echo in 4.
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 5)
                    throw new InvalidDataException("Expected one dash, three enemy-hit and one echo clip.");

                var names = new string[5];
                for (var i = 0; i < 5; i++)
                {
                    var group = i == 0 ? 0 : i <= 3 ? 1 : 2;
                    var suffix = i.ToString("00");
                    names[i] = group == 0 ? "Play_Shiv_Dash_Cast"
                        : group == 1 ? "Play_Shiv_Dash_Hit_" + suffix
                        : "Play_Shiv_Dash_Echo";
                    var expected = group == 0 ? "shiv_a2_slice_cast"
                        : group == 1 ? "shiv_dash_hit_" + suffix
                        : "shiv_a2_slice_echo";
                    var clip = manifest.clips[i];
                    // Name, group, a finite positive duration and the id hashed from the event
                    // name must all match, or nothing is registered.
                    if (!ShivSoundResources.Matches(clip, expected, names[i]) || clip.group != group)
                        throw new InvalidDataException("Dash sound identity mismatch at " + i);
                }

                ShivSoundResources.AddBank("ShivDashSfx.bnk");

                var registered = new NetworkSoundEventDef[5];
                for (var i = 0; i < registered.Length; i++)
                {
                    var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                    sound.name = sound.eventName = names[i];
                    sound.akId = manifest.clips[i].eventId;
                    Content.AddNetworkSoundEventDef(sound);
                    registered[i] = sound;
                }
                events = registered;
                ShivDebug.Log("[Shiv Dash Sfx] Registered dash, three enemy-hit and echo sounds.");
            }
            catch (System.Exception exception) { UnityEngine.Debug.LogError("[Shiv Dash Sfx] Setup failed: " + exception); }
        }

        /// <summary>
        /// Called on every machine when the dash state starts; only the host emits, once for all.
        /// </summary>
        public static void OnDashStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !Ready || body == null) return;
            Emitter(body.gameObject).Play(0);
        }

        public static void OnHitEnemy(GameObject attacker)
        {
            if (!NetworkServer.active || !Ready || attacker == null) return;
            var sfx = Emitter(attacker);
            sfx.Play(sfx.SelectHit());
        }

        /// <summary>
        /// The echo sounds where it starts, at the dash's start point, not on the body.
        /// </summary>
        public static void OnEchoStarted(GameObject attacker, Vector3 position)
        {
            if (!NetworkServer.active || !Ready || attacker == null) return;
            EffectManager.SimpleSoundEffect(events[4].index, position, true);
            Emitter(attacker).Report(events[4]);
        }

        private static ShivDashSfxEmitter Emitter(GameObject actor)
        {
            var sfx = actor.GetComponent<ShivDashSfxEmitter>();
            if (sfx == null) sfx = actor.AddComponent<ShivDashSfxEmitter>();
            return sfx;
        }

        public sealed class ShivDashSfxEmitter : MonoBehaviour
        {
            private int previousHit = -1;
            private int reports;

            // Picks among the hits other than the last one; the result is slot 1-3.
            public int SelectHit()
            {
                var selected = Random.Range(0, previousHit >= 0 ? 2 : 3);
                if (previousHit >= 0 && selected >= previousHit) selected++;
                previousHit = selected;
                return 1 + selected;
            }

            public void Play(int index)
            {
                if (!isActiveAndEnabled) return;
                EntitySoundManager.EmitSoundServer(events[index].index, gameObject);
                Report(events[index]);
            }

            public void Report(NetworkSoundEventDef sound)
            {
                // Only the first six plays on each emitter are logged.
                if (reports++ < 6)
                    ShivDebug.Log("[Shiv Dash Sfx] Dispatched " + sound.eventName +
                        "; catalog=" + sound.index + "; akId=" + sound.akId);
            }
        }
    }
}

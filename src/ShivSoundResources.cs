using System.IO;
using System.Linq;
using R2API;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// One clip of a sound manifest: its name, event id, group (where the module sorts its clips
    /// into groups) and length in seconds.
    /// </summary>
    [System.Serializable]
    internal sealed class ShivSoundClip
    {
        public string name;
        public uint eventId;
        public int group;
        public float duration;
    }

    [System.Serializable]
    internal sealed class ShivSoundManifest { public ShivSoundClip[] clips; }

    /// <summary>
    /// Reads an embedded sound manifest and adds an embedded sound bank, for the dash, dash-jump,
    /// Busted Flush and Bloodletting sound modules. Each module checks its manifest before it adds
    /// its bank.
    /// </summary>
    internal static class ShivSoundResources
    {
        private static Stream Open(string nameEnd)
        {
            var assembly = typeof(ShivSoundResources).Assembly;
            return assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith(nameEnd)));
        }

        public static ShivSoundManifest ReadManifest(string nameEnd)
        {
            using var reader = new StreamReader(Open(nameEnd));
            return JsonUtility.FromJson<ShivSoundManifest>(reader.ReadToEnd());
        }

        /// <summary>
        /// True when the clip has the expected name, a finite positive duration and the id hashed
        /// from its event name.
        /// </summary>
        public static bool Matches(ShivSoundClip clip, string clipName, string eventName) =>
            clip != null && clip.name == clipName && clip.duration > 0f && !float.IsInfinity(clip.duration) &&
            clip.eventId == ShivVoiceEventId.FromName(eventName);

        public static void AddBank(string nameEnd)
        {
            using var bank = Open(nameEnd);
            using var bytes = new MemoryStream();
            bank.CopyTo(bytes);
            SoundAPI.SoundBanks.Add(bytes.ToArray());
        }
    }

    /// <summary>
    /// One embedded sound, `<resource>Manifest.json` holding the single clip whose id is the hash
    /// of its event name, and `<resource>.bnk`, posted straight to Wwise on the calling machine. An
    /// id of zero means not loaded, so a failed Init keeps Play silent.
    /// </summary>
    internal sealed class ShivSingleSound
    {
        private readonly string tag, resource, clipName, eventName;
        private uint eventId;
        private int reports;
        public bool Ready => eventId != 0u;

        public ShivSingleSound(string tag, string resource, string clipName, string eventName)
        {
            this.tag = tag;
            this.resource = resource;
            this.clipName = clipName;
            this.eventName = eventName;
        }

        public void Init()
        {
            if (Ready) return;
            try
            {
                var manifest = ShivSoundResources.ReadManifest(resource + "Manifest.json");
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    !ShivSoundResources.Matches(manifest.clips[0], clipName, eventName))
                    throw new InvalidDataException(eventName + " sound identity mismatch.");
                ShivSoundResources.AddBank(resource + ".bnk");
                eventId = manifest.clips[0].eventId;
                ShivDebug.Log(tag + " Registered " + eventName + ".");
            }
            catch (System.Exception exception) { Debug.LogError(tag + " Setup failed: " + exception); }
        }

        public void Play(GameObject source)
        {
            if (!Ready || source == null) return;
            var playingId = AkSoundEngine.PostEvent(eventId, source);
            // Only the first six posts are logged.
            if (reports++ < 6)
                ShivDebug.Log(tag + " Posted " + eventName + "; playing=" + playingId);
        }
    }
}

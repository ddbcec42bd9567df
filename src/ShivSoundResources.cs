using System.IO;
using System.Linq;
using R2API;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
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

        public static T ReadManifest<T>(string nameEnd)
        {
            using var reader = new StreamReader(Open(nameEnd));
            return JsonUtility.FromJson<T>(reader.ReadToEnd());
        }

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
        [System.Serializable]
        private sealed class Clip
        {
            public string name;
            public uint eventId;
            public float duration;
        }

        [System.Serializable]
        private sealed class Manifest { public Clip[] clips; }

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
                var manifest = ShivSoundResources.ReadManifest<Manifest>(resource + "Manifest.json");
                if (manifest == null || manifest.clips == null || manifest.clips.Length != 1 ||
                    manifest.clips[0] == null || manifest.clips[0].name != clipName ||
                    manifest.clips[0].duration <= 0f || float.IsNaN(manifest.clips[0].duration) ||
                    manifest.clips[0].eventId != ShivVoiceEventId.FromName(eventName))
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

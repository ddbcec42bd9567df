// Stand-in for the host game's networked sound events (RoR2.Audio): plain replacement so ShivMod runs here.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public uint akId;
        public Audio.NetworkSoundEventIndex index = Audio.NetworkSoundEventIndex.Invalid;
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }

    // The registered sound events; content loading hands every pack's defs to SetNetworkSoundEvents.
    public static partial class NetworkSoundEventCatalog
    {
        static readonly List<NetworkSoundEventDef> entries = new List<NetworkSoundEventDef>();
        static NetworkSoundEventCatalog() { StubEngine.OnReset += entries.Clear; }

        public static void SetNetworkSoundEvents(NetworkSoundEventDef[] defs)
        {
            entries.Clear();
            if (defs != null) foreach (var def in defs) AddEntry(def);
        }

        public static void AddEntry(NetworkSoundEventDef def)
        {
            if (def == null || entries.Contains(def)) return;
            def.index = (NetworkSoundEventIndex)entries.Count;
            entries.Add(def);
        }

        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex index)
        {
            return index >= 0 && (int)index < entries.Count ? entries[(int)index] : null;
        }

        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName)
        {
            for (int i = 0; i < entries.Count; i++) if (entries[i].eventName == eventName) return (NetworkSoundEventIndex)i;
            return NetworkSoundEventIndex.Invalid;
        }

        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(uint akId)
        {
            for (int i = 0; i < entries.Count; i++) if (entries[i].akId == akId) return (NetworkSoundEventIndex)i;
            return NetworkSoundEventIndex.Invalid;
        }
    }

    public static partial class EntitySoundManager
    {
        // One host: the server's emit reaches the local client at once.
        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, GameObject gameObject) =>
            EmitSoundLocal(networkSoundEventIndex, gameObject);

        public static uint EmitSoundLocal(NetworkSoundEventIndex networkSoundEventIndex, GameObject gameObject)
        {
            var def = NetworkSoundEventCatalog.GetNetworkSoundEventDef(networkSoundEventIndex);
            if (def == null || gameObject == null) return 0;
            return def.akId != 0 ? AkSoundEngine.PostEvent(def.akId, gameObject) : AkSoundEngine.PostEvent(def.eventName, gameObject);
        }
    }
}

// Stand-in for the helper library R2API (prefabs, content, sounds): plain replacement so ShivMod runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        static GameObject holder;

        // A copy kept as a prefab template (not awake, not ticked, kept across scenes); the game
        // instantiates it later. registerNetwork gives it a NetworkIdentity (if missing) and lists it
        // among R2API's networked prefabs.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (holder == null)
            {
                holder = new GameObject("R2API prefab holder");
                StubEngine.MarkAsset(holder);
            }
            // Made under an inactive holder so that no Awake runs, then kept as a template of its own.
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            StubEngine.MarkAsset(clone);
            clone.transform.SetParent(null, false);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab.GetComponent<NetworkIdentity>() == null) prefab.AddComponent<NetworkIdentity>();
            ContentAddition.AddNetworkedObject(prefab);
        }
    }

    // R2API's own content pack, handed to the game by its provider when the game collects providers.
    public partial class R2APIContentManager : IContentPackProvider
    {
        public static ContentPack StubPack { get; private set; } = new ContentPack { identifier = "R2API" };
        static readonly R2APIContentManager provider = new R2APIContentManager();

        static R2APIContentManager() { StubEngine.OnReset += () => StubPack = new ContentPack { identifier = "R2API" }; }

        public string identifier => "com.bepis.r2api.content_management";

        public static void StubRegisterProvider()
        {
            ContentManager.collectContentPackProviders -= Collect;
            ContentManager.collectContentPackProviders += Collect;
        }

        static void Collect(ContentManager.AddContentPackProviderDelegate add) => add(provider);

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1f); yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(StubPack, args.output); args.output.identifier = identifier; args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }

    public static partial class ContentAddition
    {
        static bool Add<T>(NamedAssetCollection<T> collection, T asset)
        {
            R2APIContentManager.StubRegisterProvider();
            if (asset == null || collection.Contains(asset)) return false;
            if (ContentManager.loaded) Debug.LogWarning("[R2API] " + NamedAssetCollection<T>.NameOf(asset) + " was added after the content was loaded");
            collection.Add(asset);
            return true;
        }

        public static bool AddProjectile(GameObject projectilePrefab) => Add(R2APIContentManager.StubPack.projectilePrefabs, projectilePrefab);
        public static bool AddNetworkedObject(GameObject prefab) => Add(R2APIContentManager.StubPack.networkedObjectPrefabs, prefab);
    }

    public static partial class SoundAPI
    {
        // Banks handed to the sound engine: each gets an id; the bytes are kept for the host to read (for the
        // whole process, like banks loaded into the audio engine; the engine's Reset leaves them).
        public static partial class SoundBanks
        {
            public static readonly List<byte[]> StubBanks = new List<byte[]>();
            static uint nextId = 1;

            public static uint Add(byte[] bank)
            {
                if (bank == null) throw new ArgumentNullException(nameof(bank));
                StubBanks.Add(bank);
                return nextId++;
            }
        }
    }
}

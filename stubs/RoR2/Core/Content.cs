// Stand-in for the host game's content system (RoR2.ContentManagement, catalogs): plain replacement so ShivMod runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2.ContentManagement;
using RoR2.Skills;

namespace RoR2.ContentManagement
{
    public partial interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class LoadStaticContentAsyncArgs
    {
        public float progress;
        public void ReportProgress(float fraction) { progress = fraction; }
    }

    public partial class GetContentPackAsyncArgs
    {
        public ContentPack output;
        public float progress;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
        public void ReportProgress(float fraction) { progress = fraction; }
    }

    public partial class FinalizeAsyncArgs
    {
        public float progress;
        public void ReportProgress(float fraction) { progress = fraction; }
    }

    // A named, ordered set of assets of one kind; names come from the asset (object name or type name).
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public static string NameOf(T asset) =>
            asset is UnityEngine.Object o ? o.name : asset is Type t ? t.FullName : null;
        // Destroyed objects are left out; an asset named like one already here takes its place (a plug-in started anew).
        public void Add(T[] newAssets)
        {
            foreach (var a in newAssets)
            {
                if (a == null || (a is UnityEngine.Object o && !o) || assets.Contains(a)) continue;
                string name = NameOf(a);
                int same = name == null ? -1 : assets.FindIndex(x => NameOf(x) == name);
                if (same >= 0) assets[same] = a; else assets.Add(a);
            }
        }
        public void Add(T asset) => Add(new[] { asset });
        public bool Contains(T asset) => assets.Contains(asset);
        public void CopyFrom(NamedAssetCollection<T> other) { assets.Clear(); assets.AddRange(other.assets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();
        public static readonly List<IContentPackProvider> providers = new List<IContentPackProvider>();
        public static bool loaded;

        public static GameObject[] bodyPrefabs => Gather(p => p.bodyPrefabs);
        public static GameObject[] masterPrefabs => Gather(p => p.masterPrefabs);
        public static GameObject[] projectilePrefabs => Gather(p => p.projectilePrefabs);
        public static SurvivorDef[] survivorDefs => Gather(p => p.survivorDefs);
        public static UnlockableDef[] unlockableDefs => Gather(p => p.unlockableDefs);
        public static SkillDef[] skillDefs => Gather(p => p.skillDefs);
        public static SkillFamily[] skillFamilies => Gather(p => p.skillFamilies);
        public static Type[] entityStateTypes => Gather(p => p.entityStateTypes);
        public static BuffDef[] buffDefs => Gather(p => p.buffDefs);
        public static EffectDef[] effectDefs => Array.FindAll(Gather(p => p.effectDefs), d => d.prefab != null);
        public static NetworkSoundEventDef[] networkSoundEventDefs => Gather(p => p.networkSoundEventDefs);

        static T[] Gather<T>(Func<ContentPack, NamedAssetCollection<T>> pick)
        {
            var all = new List<T>();
            foreach (var pack in allLoadedContentPacks) all.AddRange(pick(pack));
            return all.ToArray();
        }

        // Runs a provider step to completion, nested enumerators included.
        public static void RunToEnd(IEnumerator routine)
        {
            if (routine == null) return;
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) RunToEnd(inner);
        }

        // The game's load: collect providers (the game's own first), run each provider's three steps, then fill the catalogs.
        public static void LoadContent(params IContentPackProvider[] builtIn)
        {
            allLoadedContentPacks.Clear();
            providers.Clear();
            providers.AddRange(builtIn);
            // A provider that comes again under the same identifier (a plug-in started anew) replaces the earlier one.
            collectContentPackProviders?.Invoke(p => { if (p == null) return; providers.RemoveAll(x => x.identifier == p.identifier); providers.Add(p); });
            foreach (var provider in providers) RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var pack = new ContentPack { identifier = provider.identifier };
                RunToEnd(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                if (string.IsNullOrEmpty(pack.identifier)) pack.identifier = provider.identifier;
                allLoadedContentPacks.Add(pack);
            }
            foreach (var provider in providers) RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));

            BodyCatalog.Init(bodyPrefabs);
            MasterCatalog.Init(masterPrefabs);
            BuffCatalog.Init(buffDefs);
            SkillCatalog.Init(skillDefs, skillFamilies);
            SurvivorCatalog.Init(survivorDefs);
            UnlockableCatalog.Init(unlockableDefs);
            RoR2.Projectile.ProjectileCatalog.Init(projectilePrefabs);
            EntityStateCatalog.Init(entityStateTypes);
            EffectCatalog.SetEntries(effectDefs);
            RoR2.Audio.NetworkSoundEventCatalog.SetNetworkSoundEvents(networkSoundEventDefs);
            loaded = true;
        }

        /// <summary>
        /// Not part of the game's class: it empties the loaded packs and providers and clears the
        /// loaded flag, so LoadContent can start again from nothing.
        /// </summary>
        public static void StubClear() { allLoadedContentPacks.Clear(); providers.Clear(); loaded = false; }
    }

    // A provider built from a filled pack (the host game's own content).
    public partial class SimpleContentPackProvider : IContentPackProvider
    {
        public ContentPack pack;
        public string identifier => pack.identifier;
        public SimpleContentPackProvider(ContentPack pack) { this.pack = pack; }
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1f); yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
}

namespace RoR2
{
    public partial class ContentPack
    {
        public string identifier { get; set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.networkSoundEventDefs.CopyFrom(src.networkSoundEventDefs);
        }
    }

    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum UnlockableIndex { None = -1 }

    public static partial class BodyCatalog
    {
        public static GameObject[] bodyPrefabs = new GameObject[0];
        public static void Init(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                var body = prefabs[i].GetComponent<CharacterBody>();
                if (body != null) body.bodyIndex = (BodyIndex)i;
            }
        }
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            var body = bodyObject != null ? bodyObject.GetComponent<CharacterBody>() : null;
            return body != null ? body.bodyIndex : BodyIndex.None;
        }
        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < bodyPrefabs.Length ? bodyPrefabs[(int)index] : null;
        public static string GetBodyName(BodyIndex index) { var p = GetBodyPrefab(index); return p != null ? p.name : null; }
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public static partial class MasterCatalog
    {
        public partial struct MasterIndex
        {
            public int i;
            public MasterIndex(int i) { this.i = i; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public static explicit operator int(MasterIndex m) => m.i;
            public override bool Equals(object o) => o is MasterIndex m && m.i == i;
            public override int GetHashCode() => i;
        }
        public static GameObject[] masterPrefabs = new GameObject[0];
        public static void Init(GameObject[] prefabs)
        {
            masterPrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                var master = prefabs[i].GetComponent<CharacterMaster>();
                if (master != null) master.masterIndex = new MasterIndex(i);
            }
        }
        public static MasterIndex FindMasterIndex(GameObject prefab) => new MasterIndex(Array.IndexOf(masterPrefabs, prefab));
        // The first master whose bodyPrefab is the given body.
        public static GameObject FindAiMasterForBody(BodyIndex bodyIndex) =>
            Array.Find(masterPrefabs, p => { var m = p.GetComponent<CharacterMaster>(); return m != null && m.bodyPrefab != null && BodyCatalog.FindBodyIndex(m.bodyPrefab) == bodyIndex && p.GetComponent<RoR2.CharacterAI.BaseAI>() != null; });
    }

    public static partial class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static void Init(BuffDef[] defs)
        {
            buffDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
    }

    public static partial class SurvivorCatalog
    {
        public static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static void Init(SurvivorDef[] defs)
        {
            survivorDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
        }
    }

    public static partial class UnlockableCatalog
    {
        public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
        public static void Init(UnlockableDef[] defs)
        {
            unlockableDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].index = (UnlockableIndex)i;
        }
        public static UnlockableDef GetUnlockableDef(string name) => Array.Find(unlockableDefs, u => u.cachedName == name);
    }

    public static partial class EntityStateCatalog
    {
        public static Type[] stateTypes = new Type[0];
        public static void Init(Type[] types) { stateTypes = types; }
        public static EntityStates.EntityState InstantiateState(Type type) => type != null ? (EntityStates.EntityState)Activator.CreateInstance(type) : null;
    }

    // A content definition: a buff.
    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public bool isDOT;
        public EliteDef eliteDef;
        public Flags flags;
        [System.Flags] public enum Flags { DisabledForItemRoll = 1, ExcludeFromNoxiousThorns = 2 }
    }

    public partial class EliteDef : ScriptableObject { }

    public partial class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public partial class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index = UnlockableIndex.None;
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
    }
}

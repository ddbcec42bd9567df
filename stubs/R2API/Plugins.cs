// Stand-in for the helper library R2API (its plug-ins): registers each module's GUID with the loader.
using BepInEx;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.4")]
    public partial class R2APIContentManagementPlugin : BaseUnityPlugin
    {
        void Awake() { R2APIContentManager.StubRegisterProvider(); }
    }

    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.4")]
    [BepInDependency("com.bepis.r2api.content_management")]
    public partial class R2APIPrefabPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.1")]
    public partial class R2APILanguagePlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.sound", "R2API.Sound", "1.0.3")]
    public partial class R2APISoundPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.networking", "R2API.Networking", "1.0.2")]
    public partial class R2APINetworkingPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.4.0")]
    public partial class R2APIRecalculateStatsPlugin : BaseUnityPlugin { }
}

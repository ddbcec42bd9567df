// Stand-in for the settings-menu library RiskOfOptions (its plug-in): registers the library's GUID with the loader.
using BepInEx;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "Risk Of Options", "2.8.2")]
    public partial class RiskOfOptionsPlugin : BaseUnityPlugin { }
}

// Stand-in for the settings-menu library RiskOfOptions: keeps each mod's description and options bound to their entries.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public partial class StubModSettings
    {
        public string guid;
        public string name;
        public string description;
        public readonly List<BaseOption> options = new List<BaseOption>();
    }

    public static partial class ModSettingsManager
    {
        // The kept settings per mod GUID.
        public static readonly Dictionary<string, StubModSettings> StubMods = new Dictionary<string, StubModSettings>();

        static ModSettingsManager() { UnityEngine.StubEngine.OnReset += () => StubMods.Clear(); }

        public static StubModSettings StubMod(string modGuid, string modName)
        {
            if (!StubMods.TryGetValue(modGuid, out var mod)) StubMods[modGuid] = mod = new StubModSettings { guid = modGuid, name = modName };
            if (!string.IsNullOrEmpty(modName)) mod.name = modName;
            return mod;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => StubMod(modGuid, modName).description = description;

        /// <summary>
        /// The option is only recorded in StubMods under its GUID. RiskOfOptions itself also adds
        /// it to the in-game settings menu, which nothing here does.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.modGuid = modGuid;
            option.modName = modName;
            StubMod(modGuid, modName).options.Add(option);
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public partial class BaseOptionConfig
    {
    }

    public partial class CheckBoxConfig : BaseOptionConfig { }

    public partial class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100f;
        public float increment = 1f;
        public string FormatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract partial class BaseOption
    {
        public string modGuid;
        public string modName;
        public abstract ConfigEntryBase Entry { get; }
        public string Name => Entry.Definition.Key;
        public object Value { get => Entry.BoxedValue; set => Entry.BoxedValue = value; }
    }

    public partial class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            this.configEntry = configEntry;
            this.config = config ?? new CheckBoxConfig();
        }

        public readonly ConfigEntry<bool> configEntry;
        public readonly CheckBoxConfig config;
        public override ConfigEntryBase Entry => configEntry;
    }

    public partial class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            this.configEntry = configEntry;
            this.config = config ?? new StepSliderConfig();
        }

        public readonly ConfigEntry<float> configEntry;
        public readonly StepSliderConfig config;
        public override ConfigEntryBase Entry => configEntry;
    }
}

// Lets `Config.MyConfig` resolve in every file, also where only `using ShivMod.Modules;` is written
// (a using directive brings in types, not the nested namespace).
global using Config = ShivMod.Modules.Config;

using BepInEx.Configuration;

namespace ShivMod.Modules.Config
{
    /// <summary>
    /// Binds entries in the plug-in's own config file. Callers bind on first use and keep the entry.
    /// </summary>
    public static class MyConfig
    {
        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return ShivPlugin.instance.Config.Bind(section, key, defaultValue, description);
        }

        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return ShivPlugin.instance.Config.Bind(section, key, defaultValue, description);
        }
    }
}

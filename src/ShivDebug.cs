using BepInEx.Configuration;
using ShivMod.Modules;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    // Centralizes Shiv's opt-in diagnostic logging. Flip the config entry to get
    // the output; it stays silent otherwise.
    public static class ShivDebug
    {
        static ConfigEntry<bool> enabled;

        public static bool Enabled
        {
            // Before Init runs the entry is null, so this reads false and logs are dropped rather
            // than throwing.
            get { return enabled != null && enabled.Value; }
        }

        public static void Init()
        {
            // Binding twice is skipped, so repeated Init calls keep the first entry.
            if (enabled != null) return;

            enabled = Config.MyConfig.Bind(
                "Shiv Debug",
                "Debug logs",
                false,
                "Write Shiv's diagnostic lines (movement, skills, network, sounds) to the BepInEx log. Leave off for normal play.");
        }

        public static void Log(object message)
        {
            if (Enabled) Debug.Log(message);
        }
    }
}

using BepInEx.Logging;

namespace ShivMod
{
    /// <summary>
    /// The mod's log, written through the plug-in's BepInEx log source. Before Init the lines go to
    /// the engine's own log so nothing is lost.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource logSource;

        public static void Init(ManualLogSource logSource)
        {
            Log.logSource = logSource;
        }

        public static void Info(object data)
        {
            if (logSource != null) logSource.LogInfo(data);
            else UnityEngine.Debug.Log(data);
        }
    }
}

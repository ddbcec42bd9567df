// Stand-in for the plug-in loader's logging (BepInEx.Logging): plain replacement so ShivMod runs here.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    // Writes "[Level:Source] text" lines to the console; StubLogged lets a host or test watch them.
    public partial class ManualLogSource
    {
        public static event Action<LogLevel, string, string> StubLogged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            StubLogged?.Invoke(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

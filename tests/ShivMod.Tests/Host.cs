using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace ShivMod.Tests
{
    // Plays the host for the tests: the plug-in is loaded once per test process through the chainloader
    // (the mod's static set-up runs once, as in the game); each test starts its own run.
    public static class Host
    {
        static bool booted;
        public static string ConfigFolder { get; private set; }

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            ConfigFolder = Path.Combine(Path.GetTempPath(), "shivmod-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(ConfigFolder);
            StubGame.Boot();
            Chainloader.Start(AppContext.BaseDirectory, ConfigFolder);
            StubGame.LoadContent();
        }

        // A new run with Shiv for the local player, past the spawn state; sounds, effects and messages cleared.
        public static CharacterBody NewRun(DifficultyIndex difficulty = DifficultyIndex.Rainstorm)
        {
            Boot();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) Input.StubSetKey(key, false);
            CharacterBody body = StubGame.StartRun("DeadlockShivBody", difficulty);
            Step(0.7f);
            AkSoundEngine.StubPosted.Clear();
            EffectManager.StubSpawned.Clear();
            R2API.Networking.NetworkingAPI.StubSent.Clear();
            return body;
        }

        public static CharacterBody Shiv => StubGame.localBody;

        public static void Step(float seconds) => StubEngine.Run(seconds);

        public static void Key(KeyCode key, bool down)
        {
            Input.StubSetKey(key, down);
            StubEngine.Step();
        }

        public static void Press(KeyCode key, float hold = 0.05f)
        {
            Key(key, true);
            Step(hold);
            Key(key, false);
        }

        // A monster that stands still (its AI off), so the test decides what happens.
        public static CharacterBody Monster(Vector3 position, string body = "LemurianBody", bool boss = false)
        {
            CharacterBody monster = StubGame.SpawnMonster(body, position, boss);
            foreach (var ai in monster.master.GetComponents<MonoBehaviour>().Where(c => c.GetType().Name == "BaseAI")) ai.enabled = false;
            StubEngine.Step();
            return monster;
        }

        public static void AimAt(Vector3 point) => StubGame.Aim(point - Shiv.inputBank.aimOrigin);

        // The sound engine's id of a named event (32-bit FNV-1 of the lower-cased name, as the mod posts them).
        public static uint EventId(string name)
        {
            uint hash = 2166136261u;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant())) hash = unchecked(hash * 16777619u) ^ b;
            return hash;
        }

        public static bool Posted(uint eventId) => AkSoundEngine.StubPosted.Any(p => p.eventId == eventId);

        // The live components of a type on active objects.
        public static T[] Live<T>() where T : Component => Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();

        public static bool Spawned(string effectName) => EffectManager.StubSpawned.Any(e => e.name == effectName);

        // Runs the example host as a new process (a fresh start of the game), returns what it printed.
        public static string RunExample(string script, params string[] args)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ShivMod.sln"))) root = Path.GetDirectoryName(root);
            string dll = Directory.GetFiles(Path.Combine(root, "example", "bin"), "ShivHost.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            string scriptFile = Path.GetTempFileName();
            File.WriteAllText(scriptFile, script);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (string a in args) info.ArgumentList.Add(a);
            info.ArgumentList.Add(scriptFile);
            using var process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}

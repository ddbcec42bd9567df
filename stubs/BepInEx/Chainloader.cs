// Stand-in for the plug-in loader (BepInEx.Bootstrap): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        static Chainloader() { StubEngine.OnReset += () => PluginInfos.Clear(); }

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every [BepInPlugin] class from the DLLs in pluginFolder (and the library stand-ins of this
        // assembly) in dependency order; each becomes a component on its own GameObject so its Awake runs.
        public static void Start(string pluginFolder, string configFolder, params string[] excludedGuids)
        {
            PluginInfos.Clear();
            Paths.PluginPath = Path.GetFullPath(pluginFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            var excluded = new HashSet<string>(excludedGuids ?? new string[0]);

            var own = typeof(Chainloader).Assembly;
            var sources = new List<(Assembly assembly, string location)> { (own, own.Location) };
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Assembly assembly = Load(dll);
                    if (assembly == null) continue;
                    int index = sources.FindIndex(s => s.assembly == assembly);
                    if (index >= 0) sources[index] = (assembly, dll);
                    else sources.Add((assembly, dll));
                }
            }

            var found = new Dictionary<string, (PluginInfo info, Type type)>();
            var order = new List<string>();
            foreach (var (assembly, location) in sources)
            {
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = InfoOf(type, location);
                    if (info == null) continue;
                    string guid = info.Metadata.GUID;
                    if (excluded.Contains(guid)) continue;
                    if (found.ContainsKey(guid)) { log.LogWarning("Skipping [" + info + "]: a plug-in with GUID " + guid + " is already loaded"); continue; }
                    found[guid] = (info, type);
                    order.Add(guid);
                }
            }

            var sorted = new List<string>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                foreach (var dependency in found[guid].info.Dependencies)
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                sorted.Add(guid);
            }
            foreach (string guid in order) Visit(guid);

            log.LogInfo(found.Count + " plugins to load");
            foreach (string guid in sorted)
            {
                var (info, type) = found[guid];
                // Only the presence of each hard dependency is checked; the minimum version in
                // BepInDependency is ignored here, whereas BepInEx refuses a plug-in whose loaded
                // dependency is older than the version it requires.
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                log.LogInfo("Loading [" + info + "]");
                PluginInfos[guid] = info;
                // Each plug-in gets a GameObject of its own, while BepInEx adds every plug-in as a
                // component of one shared manager object, so a plug-in that looks up other
                // components on its own GameObject sees only itself here.
                var holder = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                try
                {
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    UnityEngine.Object.Destroy(holder);
                    log.LogError("Error loading [" + info + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        static Assembly Load(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
            }
            catch (Exception) { return null; } // not a managed assembly
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static PluginInfo InfoOf(Type type, string location)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null) return null;
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                TypeName = type.FullName,
                Location = location,
            };
        }

        // The info of a plug-in instance: the loader's entry when it loaded it, else one made from its type.
        public static PluginInfo StubInfoFor(BaseUnityPlugin plugin)
        {
            var type = plugin.GetType();
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata != null && PluginInfos.TryGetValue(metadata.GUID, out var known) && (known.Instance == null || known.Instance == plugin))
            {
                known.Instance = plugin;
                return known;
            }
            var info = InfoOf(type, type.Assembly.Location) ?? new PluginInfo
            {
                Metadata = new BepInPlugin(type.FullName, type.Name, "0.0.0"), TypeName = type.FullName, Location = type.Assembly.Location,
            };
            info.Instance = plugin;
            return info;
        }
    }
}

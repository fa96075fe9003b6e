// BepInEx's loading step as the host does it: every plugin DLL in BepInEx/plugins is loaded, and each type marked
// [BepInPlugin] is added to the manager GameObject that survives scene loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using UnityEngine;

namespace HostGame
{
    public static class Chainloader
    {
        public static GameObject Manager { get; private set; }
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        // A plugin assembly is loaded once per process, as in a game process; later boots reuse it.
        static readonly AssemblyLoadContext Context = new AssemblyLoadContext("BepInEx plugins");
        static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>();
        public static void Start()
        {
            Plugins.Clear();
            Manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(Manager);
            string folder = Paths.PluginPath;
            if (!Directory.Exists(folder)) return;
            // Every plugin assembly is loaded before any plugin starts, so soft dependencies are there.
            var assemblies = new List<Assembly>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                string path = Path.GetFullPath(dll);
                if (!Loaded.TryGetValue(path, out Assembly assembly)) Loaded[path] = assembly = Context.LoadFromAssemblyPath(path);
                assemblies.Add(assembly);
            }
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    {
                        BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                        BepInEx.Logging.Logger.Write("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                        Plugins.Add((BaseUnityPlugin)Manager.AddComponent(type));
                    }
        }
    }
}

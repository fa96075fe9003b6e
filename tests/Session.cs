/*
 * Boots a fresh game for each test. The constructor copies the built plugin files into the game
 * folder, deletes config and save data, lets the caller write files, routes engine output into
 * Log, and boots. The other members are reflection helpers that reach the plugin's private fields,
 * constants and methods by name, plus finders for Fenrolio, the shop radio and patched methods.
 * Because every session shares one game folder and static engine output, the assembly turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HostGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenrolio.Tests
{
    /// <summary>The game installed once beside the tests, booted fresh (no config, no saves) through the example's host code.</summary>
    sealed class Session : IDisposable
    {
        public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "game");
        static readonly string Plugins = Path.Combine(Root, "BepInEx", "plugins");
        public readonly Game Game; public readonly List<string> Log = new List<string>();
        public Session(Action<string> install = null)
        {
            Directory.CreateDirectory(Plugins);
            // Files are copied with overwrite, so each session starts from the built plugin files.
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"))) File.Copy(f, Path.Combine(Plugins, Path.GetFileName(f)), true);
            // Deleting config and saves makes every boot start from defaults unless install writes
            // files afterward.
            foreach (string dir in new[] { Path.Combine(Root, "BepInEx", "config"), Path.Combine(Root, "save-data") }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // install runs after the cleanup and before boot, which is why a config written
            // through Config is read at start.
            install?.Invoke(Root);
            // Output is hooked before Boot so that lines written during boot reach Log.
            EngineLoop.Output = Log.Add;
            Game = new Game(Root);
            Game.Boot();
        }
        public MonoBehaviour Plugin => Game.Plugin;
        /// <summary>A type of the loaded plugin, by its name.</summary>
        public Type PluginType(string name) => Plugin.GetType().Assembly.GetType("PelbeTo." + name);
        /// <summary>Methods that still carry a patch of any owner.</summary>
        public static MethodBase[] Patched() => HarmonyLib.Harmony.GetAllPatchedMethods().Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0).ToArray();
        public bool Logged(string part) => Log.Any(l => l.Contains(part));
        public int Count(string part) => Log.Count(l => l.Contains(part));
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Falls back to a property of the same name when no field exists; a name matching neither
        /// throws.
        /// </summary>
        public object Field(string name) { var f = Plugin.GetType().GetField(name, All); return f != null ? f.GetValue(Plugin) : Plugin.GetType().GetProperty(name, All).GetValue(Plugin); }
        public void Set(string name, object value) => Plugin.GetType().GetField(name, All).SetValue(Plugin, value);
        /// <summary>
        /// GetRawConstantValue works only on const fields and returns their literal value.
        /// </summary>
        public object Const(string name) => Plugin.GetType().GetField(name, All).GetRawConstantValue();
        /// <summary>
        /// GetMethod looks up by name alone, so an overloaded name throws instead of picking one.
        /// </summary>
        public object Call(string name, params object[] args) => Plugin.GetType().GetMethod(name, All).Invoke(Plugin, args);
        public static object Member(object o, string name) { Type t = o.GetType(); FieldInfo f = t.GetField(name, All); return f != null ? f.GetValue(o) : t.GetProperty(name, All).GetValue(o); }
        public static AudioSource Radio => UnityEngine.Object.FindObjectOfType<ShopRadio>().GetComponent<AudioSource>();
        public GameObject Npc => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "Fenrolio");
        public static void Config(string root, string text) { string dir = Path.Combine(root, "BepInEx", "config"); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "solralio.fenrolio.cfg"), text); }
        public void Dispose()
        {
            Game.Quit(); EngineLoop.Output = Console.WriteLine;
            // fenrolioassets is restored from the build output after every session.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "fenrolioassets"), Path.Combine(Plugins, "fenrolioassets"), true);
        }
    }
}

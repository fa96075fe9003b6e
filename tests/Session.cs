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
    /// <summary>A game installed in a fresh folder with the plugin, booted through the example's host code.</summary>
    sealed class Session : IDisposable
    {
        public readonly Game Game; public readonly string Root; public readonly List<string> Log = new List<string>();
        public Session(Action<string> install = null, bool boot = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "fenrolio-test-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Root, "BepInEx", "plugins"); Directory.CreateDirectory(plugins);
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"))) File.Copy(f, Path.Combine(plugins, Path.GetFileName(f)));
            install?.Invoke(Root);
            EngineLoop.Output = Log.Add;
            Game = new Game(Root);
            if (boot) Game.Boot();
        }
        public MonoBehaviour Plugin => Game.Plugin;
        /// <summary>Methods that still carry a patch of any owner.</summary>
        public static MethodBase[] Patched() => HarmonyLib.Harmony.GetAllPatchedMethods().Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0).ToArray();
        public bool Logged(string part) => Log.Any(l => l.Contains(part));
        public int Count(string part) => Log.Count(l => l.Contains(part));
        public object Field(string name) => Plugin.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Plugin);
        public object Const(string name) => Plugin.GetType().GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
        public object Call(string name, params object[] args) => Plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Plugin, args);
        public GameObject Npc => GameObject.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "Fenrolio");
        public void Dispose()
        {
            Game.Quit(); EngineLoop.Output = Console.WriteLine;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

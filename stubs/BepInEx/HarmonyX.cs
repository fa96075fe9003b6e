// Stand-in for the one HarmonyX member that BepInEx 5's bundled Harmony adds and the plugin calls: UnpatchSelf.
// The patching itself is the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

/*
 * Starts the plugin inside a Session and checks its startup log lines and the config file it
 * writes. The first test reloads that config with an edited value and an extra Voice Volume key,
 * and expects the edit to survive and the extra key to be removed. The second test deletes the
 * asset bundle and expects a disabled plugin with no patches, no Photon callback registration and
 * no NPC on a shop visit.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace Fenrolio.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartInstallsHooksWritesConfigAndCleansRetiredEntries()
        {
            string cfg;
            using (var s = new Session())
            {
                Assert.True(s.Logged("Fenrolio 0.5.22 ready; host placement and shared timeline enabled."));
                Assert.True(s.Logged("Fenrolio: one-shot native shop extraction observer ready."));
                // The path is kept outside the inner session so the same file can be reread after
                // the second launch.
                cfg = Path.Combine(Session.Root, "BepInEx", "config", "solralio.fenrolio.cfg");
                string text = File.ReadAllText(cfg);
                foreach (string section in new[] { "[NPC]", "[Voice]", "[Guardian]", "[Gratitude]", "[Effects]" }) Assert.Contains(section, text);
                s.Game.Quit();
                // The second launch flips Wave Animation and appends a repeated [Voice] header
                // holding Voice Volume. The rewritten file must keep the flip and drop that key.
                using (var again = new Session(root => Session.Config(root, text.Replace("Wave Animation = true", "Wave Animation = false") + "\n[Voice]\nVoice Volume = 0.5\n")))
                {
                    string after = File.ReadAllText(cfg);
                    Assert.DoesNotContain("Voice Volume", after);
                    Assert.Contains("Wave Animation = false", after);
                }
            }
        }

        [Fact]
        public void MissingBundleDisablesThePluginBeforeAnyPatch()
        {
            using (var s = new Session(root => File.Delete(Path.Combine(root, "BepInEx", "plugins", "fenrolioassets"))))
            {
                Assert.True(s.Logged("Cannot load fenrolioassets."));
                Assert.False(s.Plugin.enabled);
                // An empty Patched() list means no Harmony patch was applied before the plugin
                // gave up.
                Assert.Empty(Session.Patched());
                Assert.False(Photon.Pun.PhotonNetwork.IsCallbackTarget(s.Plugin));
                s.Game.Shop(); s.Game.Wait(4);
                Assert.Null(s.Npc);
            }
        }
    }
}

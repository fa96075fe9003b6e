/*
 * Tests of the shop celebrations that follow a rising gratitude chance, run through a scripted
 * Session harness. Each test opens its own Session in a using block, feeds game commands such as
 * newgame, shop, wait and checkout with an amount, and then checks log lines, scene objects and
 * private fields reached through reflection. A checkout that raises the chance queues a cue; once
 * it plays, the radio is ducked, the NPC is locked, and the concert tier dims the room and later
 * puts it back. Guest clients take cues only from the master's event or from the room snapshot.
 */
using IList = System.Collections.IList;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class CelebrationTests
    {
        /// <summary>
        /// Found by name, so only lamps still named "Shop Lamp" count; the concert test expects two
        /// of them.
        /// </summary>
        static Light[] Lamps => Object.FindObjectsOfType<Light>().Where(l => l.name == "Shop Lamp").ToArray();
        static MeshRenderer Wall => Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "Shop Back Wall");
        static bool Playing(string name) => Object.FindObjectsOfType<ParticleSystem>().Any(p => p.name == name && p.isPlaying);
        /// <summary>
        /// The cue now playing is kept apart from the gratitudeCues queue and is null when none is
        /// running.
        /// </summary>
        static object Active(Session s) => s.Field("gratitudeActiveCue");

        [Fact]
        public void ChanceRiseCelebratesWithDanceConfettiAndMusicOverTheDuckedRadio()
        {
            using (var s = new Session())
            {
                // A $250000 checkout gives a 10% chance (see ChanceFor in GratitudeTests), and the
                // 8-second wait lets the queued cue begin.
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "250000", "wait", "8" });
                Assert.True(s.Logged("Fenrolio gratitude queued celebration: 10% unlock=True"));
                Assert.True(s.Logged("Fenrolio gratitude started celebration: 10%"));
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio celebration audio plays gratitude_sax"));
                Assert.True(Playing("Confetti burst"));
                Assert.True((bool)Session.Member(s.Npc.GetComponent("NPCDriver"), "CelebrationLocked"));
                // The radio sits at 0.15 while the cue plays and is back at 0.6 once a further 8
                // seconds have passed.
                Assert.Equal(0.15f, Session.Radio.volume, 3);
                // A shot fired while CelebrationLocked is set must not produce "hit accepted".
                s.Game.Shoot(); s.Game.Wait(0.5f);
                Assert.False(s.Logged("hit accepted"));
                s.Game.Wait(8);
                Assert.Equal(0.6f, Session.Radio.volume, 3);
                Assert.False((bool)Session.Member(s.Npc.GetComponent("NPCDriver"), "CelebrationLocked"));
            }
        }

        [Fact]
        public void MaximumConcertDimsTheRoomAndPutsBackOnlyWhatNothingElseChanged()
        {
            using (var s = new Session())
            {
                // $1200000 reaches the 30% top tier, which plays gratitude_max with the full
                // concert lighting.
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "1200000", "wait", "10" });
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio celebration audio plays gratitude_max"));
                Assert.Contains(Object.FindObjectsOfType<Light>(), l => l.name == "Concert hero spotlight" && l.intensity > 0);
                Assert.All(Lamps, l => Assert.True(l.intensity < 0.2f));
                Assert.True(RenderSettings.ambientIntensity < 0.5f);
                Assert.True(Playing("Concert floor haze"));
                var block = new MaterialPropertyBlock(); Wall.GetPropertyBlock(block, 0);
                Assert.True(block.GetColor("_Color").r < 0.5f);
                // One lamp is raised by hand and the NPC toggled off and on; the concert dims that
                // lamp again, yet at the end it is found at 2 while the other returns to 1.2.
                Lamps[0].intensity = 2f;
                GameObject npc = s.Npc; npc.SetActive(false); npc.SetActive(true); s.Game.Wait(2);
                Assert.All(Lamps, l => Assert.True(l.intensity < 0.2f));
                // The 10 + 2 + 58 seconds of waiting reach the finale; 8 more seconds let the
                // concert lights, ambient change and wall property block be removed.
                s.Game.Wait(58);
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio celebration audio plays finale_pop"));
                Assert.True(Playing("Finale cannon"));
                s.Game.Wait(8);
                Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => l.name.StartsWith("Concert") || l.name.StartsWith("Ceiling"));
                Assert.Equal(new[] { 1.2f, 2f }, Lamps.Select(l => l.intensity).OrderBy(i => i).ToArray());
                Assert.Equal(1f, RenderSettings.ambientIntensity, 3);
                Assert.False(Wall.HasPropertyBlock(0));
            }
        }

        [Fact]
        public void SettingsTurnOffTheConcertLightsAndTheMusic()
        {
            // With both settings off the chance and the NPC lock still apply, but no concert light
            // appears and no celebration audio plays.
            using (var s = new Session(root => Session.Config(root, "[Effects]\nMaximum Concert Lighting and Smoke = false\n[Gratitude]\nCelebration Audio = false\n")))
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "1200000", "wait", "10" });
                Assert.True(s.Logged("started celebration: 30%"));
                Assert.True((bool)Session.Member(s.Npc.GetComponent("NPCDriver"), "CelebrationLocked"));
                Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => l.name.StartsWith("Concert"));
                Assert.DoesNotContain(s.Log, l => l.Contains("celebration audio plays"));
            }
        }

        [Fact]
        public void CuesQueueInOrderAQuarterSecondApart()
        {
            using (var s = new Session())
            {
                // Totals of 250000, 350000 and 450000 give 10%, 12% and 14%, one cue each, queued
                // about a second apart.
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "250000", "wait", "1", "checkout", "100000", "wait", "1", "checkout", "100000" });
                var cues = ((IList)s.Field("gratitudeCues")).Cast<object>().ToList();
                // The first cue may already have left the queue to become the active one, so it is
                // put back in front to check the whole order.
                if (Active(s) != null) cues.Insert(0, Active(s));
                Assert.Equal(new[] { 10, 12, 14 }, cues.Select(c => (int)Session.Member(c, "Chance")));
                // Each cue may start no earlier than the previous start plus its duration plus
                // 0.25 seconds; 1e-6 absorbs rounding.
                for (int i = 1; i < cues.Count; i++)
                    Assert.True((double)Session.Member(cues[i], "At") >= (double)Session.Member(cues[i - 1], "At") + (float)Session.Member(cues[i - 1], "Duration") + 0.25 - 1e-6);
            }
        }

        [Fact]
        public void GuestsTakeCuesOnlyFromTheMasterOrTheRoomSnapshot()
        {
            using (var s = new Session())
            {
                // Moving the master to player 2 leaves this client as a guest, so cues must now
                // arrive from outside.
                s.Game.Play(new[] { "room", "shop", "wait", "4" });
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                s.Game.Wait(0.5f);
                string marker = (string)s.Const("GratitudeMarker"), scene = "Level - Shop";
                double now = PhotonNetwork.Time;
                // Cue payloads are laid out as marker, id, scene, a fixed 1, start time, chance
                // and unlock flag.
                object[] Cue(string id, double at, int chance, bool unlock = false, string sceneName = null) => new object[] { marker, id, sceneName ?? scene, 1, at, chance, unlock };
                // Each of these must be ignored: a sends from player 3, who is not master; b asks
                // for 11%, which ChanceFor never gives; c asks for 32%, above the top tier of 30;
                // d started 9 seconds ago; e names another scene.
                foreach (var (data, sender) in new[] { (Cue("a", now, 12), 3), (Cue("b", now, 11), 2), (Cue("c", now, 32), 2), (Cue("d", now - 9, 12), 2), (Cue("e", now, 12, sceneName: "Elsewhere"), 2) })
                    PhotonNetwork.ReceiveEvent(new EventData(181, data, sender));
                // A payload cut to six items, dropping the unlock flag, is ignored as well.
                PhotonNetwork.ReceiveEvent(new EventData(181, Cue("f", now, 12).Take(6).ToArray(), 2));
                Assert.False(s.Logged("queued celebration"));
                // Only a well-formed cue from the master that starts in the future gets queued.
                PhotonNetwork.ReceiveEvent(new EventData(181, Cue("g", now + 1, 12), 2));
                Assert.True(s.Logged("queued celebration: 12% unlock=False"));
                string applied = (string)s.Field("applied");
                // The room snapshot is the applied value, then "#", then id, start time
                // (round-trip, invariant culture), chance and a 0 or 1 unlock flag, joined by
                // commas.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [s.Const("GratitudeCueKey")] = applied + "#h," + (now + 20).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",14,0" });
                s.Game.Wait(0.5f);
                Assert.True(s.Logged("queued celebration: 14% unlock=False"));
            }
        }

        [Fact]
        public void RadioIsPutBackOnlyWhereNothingElseChangedIt()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "250000", "wait", "8" });
                Assert.Equal(0.15f, Session.Radio.volume, 3);
                // Once the radio has been changed by something else, RestoreRadioVolume leaves the
                // new value in place.
                Session.Radio.volume = 0.9f; s.Call("RestoreRadioVolume");
                Assert.Equal(0.9f, Session.Radio.volume, 3);
            }
        }
    }
}

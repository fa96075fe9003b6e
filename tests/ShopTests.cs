using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using PelbeTo;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class ShopTests
    {
        static void Config(string root, string text) { string dir = Path.Combine(root, "BepInEx", "config"); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "solralio.fenrolio.cfg"), text); }

        [Fact]
        public void ShopVisitPlacesFenrolioBesideTheCounterUntilTheRunLeaves()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                GameObject npc = s.Npc;
                Assert.NotNull(npc);
                Assert.True(s.Logged("Host placement: (-2.10, 0.03, 0.65) yaw=0 level=1 scale=1.03"));
                Assert.Equal(0.025f, npc.transform.position.y, 3);
                Assert.Equal(1.03f, npc.transform.localScale.x, 3);
                s.Game.Shop(); s.Game.Wait(4);
                Assert.True(s.Logged("level=2"));
                s.Game.Level(); s.Game.Wait(1);
                Assert.Null(s.Npc);
            }
        }

        [Fact]
        public void DisabledSettingSpawnsNothing()
        {
            using (var s = new Session(root => Config(root, "[NPC]\nEnabled = false\n")))
            {
                s.Game.Shop(); s.Game.Wait(4);
                Assert.Null(s.Npc);
            }
        }

        [Fact]
        public void BlockedFloorBesideTheCounterIsRetried()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Box("Crates", new Vector3(-2.5f, 0, 0.7f), new Vector3(4, 3, 2.6f));
                s.Game.Wait(4);
                Assert.True(s.Logged("No clear floor on the selected counter side; retrying fixed extraction-side placement."));
                Assert.Null(s.Npc);
            }
        }

        [Fact]
        public void MasterPublishesTheStateAndGuestsSpawnOnlyForThisVisit()
        {
            using (var s = new Session())
            {
                s.Game.Room(); s.Game.Shop(); s.Game.Wait(4);
                State published;
                Assert.True(State.Parse(PhotonNetwork.CurrentRoom.CustomProperties[s.Const("RoomKey")] as string, out published));
                Assert.Equal(1, published.Visit);
                Assert.Equal(s.Npc.transform.position, published.Position);
            }
            foreach (int visit in new[] { 1, 7 })
                using (var s = new Session())
                {
                    s.Game.Room(); PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                    var state = new State { Visit = visit, Position = new Vector3(1, 0, 3), Yaw = 90, Scale = 1.03f, Epoch = PhotonNetwork.Time, Interval = 60 };
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [s.Const("RoomKey")] = state.Encode() });
                    s.Game.Shop(); s.Game.Wait(4);
                    if (visit == 1) { Assert.Equal(new Vector3(1, 0, 3), s.Npc.transform.position); Assert.True(s.Logged("(host=False)")); }
                    else Assert.Null(s.Npc);
                }
        }

        [Fact]
        public void QuittingRemovesFenrolioPatchesAndCallback()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                GameObject npc = s.Npc; var plugin = s.Plugin;
                Assert.NotEmpty(Session.Patched());
                s.Game.Quit();
                Assert.True(npc == null);
                Assert.Empty(Session.Patched());
                Assert.False(PhotonNetwork.IsCallbackTarget(plugin));
            }
        }

        [Fact]
        public void StateRoundTripsAndParseRejectsEachBrokenRule()
        {
            var s = new State { Visit = 3, Position = new Vector3(1.1f, -2.25f, 3.3333f), Yaw = 271.5f, Scale = 1.03f, Epoch = 4294966.123, Interval = 60, Wave = true };
            Assert.True(State.Parse(s.Encode(), out State back));
            Assert.Equal(s.Encode(), back.Encode());
            Assert.True(back.Wave); Assert.False(back.Dance);
            string ok = "3|1|2|3|90|1|100|60|1|1";
            Assert.True(State.Parse(ok, out _));
            foreach (string bad in new[] { "", "3|1|2|3|90|1|100|60|1", ok + "|1", "3|NaN|2|3|90|1|100|60|1|1", "3|1|2|3|Infinity|1|100|60|1|1",
                "3|1|2|3|90|1|NaN|60|1|1", "3|1|2|3|90|0.49|100|60|1|1", "3|1|2|3|90|1.51|100|60|1|1", "3|1|2|3|90|1|100|9.9|1|1", "3|1|2|3|90|1|100|120.5|1|1", "x|1|2|3|90|1|100|60|1|1" })
                Assert.False(State.Parse(bad, out _), bad);
            Assert.True(State.Parse("3|1|2|3|90|0.5|100|120|yes|1", out State flags));
            Assert.False(flags.Wave); Assert.True(flags.Dance);
        }
    }
}

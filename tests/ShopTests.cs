/*
 * Checks Fenrolio's shop placement and the State record the master shares through the room key.
 * Parse, Encode and NewState reach the plugin's State type by reflection: Parse is a static
 * try-parse with an out argument, and Encode writes an instance as a '|'-separated string. The
 * tests cover placement beside the counter and removal when the run leaves, the disabled setting,
 * a blocked floor, guests spawning only from a state for their own visit, unpatching on quit, and
 * each rule Parse enforces.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using System;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class ShopTests
    {
        static bool Parse(Session s, string raw, out object state)
        { var args = new object[] { raw, null }; bool ok = (bool)s.PluginType("State").GetMethod("Parse").Invoke(null, args); state = args[1]; return ok; }
        static string Encode(object state) => (string)state.GetType().GetMethod("Encode").Invoke(state, null);
        static object NewState(Session s, int visit, Vector3 position, float yaw, float scale, double epoch, float interval, bool wave)
        {
            object st = Activator.CreateInstance(s.PluginType("State"));
            // Sets State's public fields by name, leaving every other field at its default.
            foreach (var (name, value) in new (string, object)[] { ("Visit", visit), ("Position", position), ("Yaw", yaw), ("Scale", scale), ("Epoch", epoch), ("Interval", interval), ("Wave", wave) })
                st.GetType().GetField(name).SetValue(st, value);
            return st;
        }

        [Fact]
        public void ShopVisitPlacesFenrolioBesideTheCounterUntilTheRunLeaves()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                GameObject npc = s.Npc;
                Assert.NotNull(npc);
                // The first visit logs the exact placement, and the NPC stands at y 0.025 with
                // scale 1.03.
                Assert.True(s.Logged("Host placement: (-2.10, 0.03, 0.65) yaw=0 level=1 scale=1.03"));
                Assert.Equal(0.025f, npc.transform.position.y, 3);
                Assert.Equal(1.03f, npc.transform.localScale.x, 3);
                s.Game.Shop(); s.Game.Wait(4);
                // The second shop visit logs level=2, counting visits.
                Assert.True(s.Logged("level=2"));
                s.Game.Level(); s.Game.Wait(1);
                // Leaving for a level removes Fenrolio.
                Assert.Null(s.Npc);
            }
        }

        [Fact]
        public void DisabledSettingSpawnsNothing()
        {
            using (var s = new Session(root => Session.Config(root, "[NPC]\nEnabled = false\n")))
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
                // A 4 by 3 by 2.6 m box over the counter side blocks the floor; the retry is
                // logged and still no NPC appears.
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
                // The master's published string must parse back with visit 1 and the NPC's exact
                // position.
                Assert.True(Parse(s, PhotonNetwork.CurrentRoom.CustomProperties[s.Const("RoomKey")] as string, out object published));
                Assert.Equal(1, Session.Member(published, "Visit"));
                Assert.Equal(s.Npc.transform.position, Session.Member(published, "Position"));
            }
            // As a guest with actor 2 as master, a state for visit 1 places the NPC at its
            // position. One for visit 7 does not match this first shop visit, so nothing spawns.
            foreach (int visit in new[] { 1, 7 })
                using (var s = new Session())
                {
                    s.Game.Room(); PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                    object state = NewState(s, visit, new Vector3(1, 0, 3), 90, 1.03f, PhotonNetwork.Time, 60, false);
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [s.Const("RoomKey")] = Encode(state) });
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
                // Quitting must destroy the NPC, leave no patched methods, and remove the Photon
                // callback target.
                s.Game.Quit();
                Assert.True(npc == null);
                Assert.Empty(Session.Patched());
                Assert.False(PhotonNetwork.IsCallbackTarget(plugin));
            }
        }

        [Fact]
        public void StateRoundTripsAndParseRejectsEachBrokenRule()
        {
            using var session = new Session();
            // Fractional values and a large epoch must survive Encode then Parse; the strings are
            // compared.
            object state = NewState(session, 3, new Vector3(1.1f, -2.25f, 3.3333f), 271.5f, 1.03f, 4294966.123, 60, true);
            Assert.True(Parse(session, Encode(state), out object back));
            Assert.Equal(Encode(state), Encode(back));
            // Wave set to true survives the round trip, and Dance stays false.
            Assert.True((bool)Session.Member(back, "Wave")); Assert.False((bool)Session.Member(back, "Dance"));
            // A valid string has ten fields. Each reject below breaks one rule: it is empty, has
            // nine or eleven fields, has a NaN or infinite number, has a scale of 0.49 or 1.51,
            // has an interval of 9.9 or 120.5, or has a non-numeric visit.
            string ok = "3|1|2|3|90|1|100|60|1|1";
            Assert.True(Parse(session, ok, out _));
            foreach (string bad in new[] { "", "3|1|2|3|90|1|100|60|1", ok + "|1", "3|NaN|2|3|90|1|100|60|1|1", "3|1|2|3|Infinity|1|100|60|1|1",
                "3|1|2|3|90|1|NaN|60|1|1", "3|1|2|3|90|0.49|100|60|1|1", "3|1|2|3|90|1.51|100|60|1|1", "3|1|2|3|90|1|100|9.9|1|1", "3|1|2|3|90|1|100|120.5|1|1", "x|1|2|3|90|1|100|60|1|1" })
                Assert.False(Parse(session, bad, out _), bad);
            // Scale 0.5 and interval 120 are still accepted. The ninth field 'yes' reads as a
            // false Wave, and a final 1 sets Dance.
            Assert.True(Parse(session, "3|1|2|3|90|0.5|100|120|yes|1", out object flags));
            Assert.False((bool)Session.Member(flags, "Wave")); Assert.True((bool)Session.Member(flags, "Dance"));
        }
    }
}

/*
 * Drives scripted room sessions to check the group dance. Two other players each start five
 * crouches near Fenrolio within eight seconds, and that starts one dance. The dance is published
 * under the group key as the applied state, '#', and a start time, and the shop radio is turned
 * down while it plays. Helpers build a room-and-shop session, find another actor's avatar, crouch
 * avatars in step at a fixed period, and read GroupDanceAt from the NPC driver by reflection. A
 * guest must adopt only a well-formed start for its own state that falls inside the allowed
 * window.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class GroupDanceTests
    {
        /// <summary>
        /// Enters the shop inside a room, then waits nine seconds so Fenrolio is standing before
        /// any crouch is counted.
        /// </summary>
        static Session Room() { var s = new Session(); s.Game.Play(new[] { "room", "shop", "wait", "9" }); return s; }
        /// <summary>
        /// Picks the first avatar owned by the given actor number, skipping any object named
        /// Player.
        /// </summary>
        static PlayerAvatar Avatar(int actor) => Object.FindObjectsOfType<PlayerAvatar>().First(a => a.photonView.OwnerActorNr == actor && a.name != "Player");
        /// <summary>
        /// Each crouch holds isCrouching for half the period and releases it for the other half,
        /// with all listed avatars in step. For example, 6 times at 0.6 s gives six rising edges
        /// 0.6 s apart, over 3.6 s in all.
        /// </summary>
        static void Crouches(Session s, int times, float seconds, params PlayerAvatar[] who)
        {
            for (int i = 0; i < times; i++) { foreach (var a in who) a.isCrouching = true; s.Game.Wait(seconds / 2); foreach (var a in who) a.isCrouching = false; s.Game.Wait(seconds / 2); }
        }
        /// <summary>
        /// GroupDanceAt is read by reflection from the NPCDriver component. The tests treat NaN as
        /// meaning no dance is scheduled.
        /// </summary>
        static double GroupAt(Session s) => (double)Session.Member(s.Npc.GetComponent("NPCDriver"), "GroupDanceAt");

        [Fact]
        public void TwoPlayersCrouchingFiveTimesStartAGroupDance()
        {
            using (var s = Room())
            {
                s.Game.Play(new[] { "crowd", "crouch", "wait", "1" });
                Assert.True(s.Logged("Fenrolio group dance: 2 players completed five crouches within eight seconds."));
                // The start time is written with the round-trip format and the invariant culture,
                // so a guest parses back the exact double the host stored.
                Assert.Equal((string)s.Field("applied") + "#" + GroupAt(s).ToString("R", System.Globalization.CultureInfo.InvariantCulture), PhotonNetwork.CurrentRoom.CustomProperties[s.Const("GroupKey")]);
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio goofy dance soundtrack plays group_music"));
                // While the dance music plays, the radio sits at 0.15 volume; 13 seconds later it
                // is back at 0.6.
                Assert.Equal(0.15f, Session.Radio.volume, 3);
                s.Game.Wait(13);
                Assert.Equal(0.6f, Session.Radio.volume, 3);
                // A second burst of crouching right after the first dance must not log another
                // one.
                Crouches(s, 6, 0.6f, Avatar(2), Avatar(3));
                Assert.Equal(1, s.Count("Fenrolio group dance:"));
            }
        }

        [Fact]
        public void CrouchesCountOnlyAsTheRulesSay()
        {
            using (var s = Room())
            {
                s.Game.Crowd(); PlayerAvatar two = Avatar(2), three = Avatar(3);
                Vector3 near = three.transform.position, far = s.Npc.transform.position + new Vector3(0, 0, 4);
                // One player crouching alone never counts, however many times.
                Crouches(s, 6, 0.6f, two);
                // Both players crouch, but at 2.2 s per crouch five crouches take 11 s, which is
                // past the eight-second window.
                s.Game.Wait(9); Crouches(s, 5, 2.2f, two, three);
                s.Game.Wait(9); three.transform.position = far; s.Game.Wait(0.5f);
                // Three arrives already crouching, so the Crouches call below gives it only four
                // fresh rising edges; the held crouch must not count as a fifth.
                three.isCrouching = true; three.transform.position = near; s.Game.Wait(0.5f);
                Crouches(s, 5, 0.6f, two, three);
                // Crouching four metres beyond Fenrolio is out of range.
                s.Game.Wait(9); three.transform.position = far; Crouches(s, 6, 0.6f, two, three);
                // Two avatars owned by the same actor count as one player.
                s.Game.Wait(9); three.photonView.Owner = PhotonNetwork.CurrentRoom.Players[2]; three.transform.position = two.transform.position;
                Crouches(s, 6, 0.6f, two, three);
                // An actor removed from the room no longer counts, even when standing near and
                // crouching.
                s.Game.Wait(9); three.photonView.Owner = PhotonNetwork.CurrentRoom.Players[3]; three.transform.position = near; PhotonNetwork.CurrentRoom.RemovePlayer(3);
                Crouches(s, 6, 0.6f, two, three);
                Assert.False(s.Logged("Fenrolio group dance:"));
            }
            using (var s = new Session())
            {
                // Without a room, the local player crouching alone never starts a dance.
                s.Game.Play(new[] { "shop", "wait", "9" });
                Crouches(s, 6, 0.6f, s.Game.Player.GetComponent<PlayerAvatar>());
                Assert.False(s.Logged("Fenrolio group dance:"));
            }
            using (var s = new Session())
            {
                // Only four seconds into the shop instead of nine, the same crowd-and-crouch
                // script must not start a dance.
                s.Game.Play(new[] { "room", "shop", "wait", "4", "crowd", "crouch" });
                Assert.False(s.Logged("Fenrolio group dance:"));
            }
        }

        [Fact]
        public void GuestsAdoptOnlyThisStatesStartWithinItsWindow()
        {
            using (var s = Room())
            {
                string applied = (string)s.Field("applied");
                // Once actor 2 is master, this client is a guest and only reads the group key.
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]); s.Game.Wait(0.2f);
                string key = (string)s.Const("GroupKey"); var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Each of these must leave GroupDanceAt at NaN: another state's prefix, a start 70
                // s in the past, one 5 s ahead, and a NaN time.
                foreach (string bad in new[] { "other#" + (PhotonNetwork.Time + 1).ToString("R", ci), applied + "#" + (PhotonNetwork.Time - 70).ToString("R", ci), applied + "#" + (PhotonNetwork.Time + 5).ToString("R", ci), applied + "#NaN" })
                {
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = bad }); s.Game.Wait(0.1f);
                    Assert.True(double.IsNaN(GroupAt(s)), bad);
                }
                // A start one second ahead, for this applied state, is adopted exactly.
                double at = PhotonNetwork.Time + 1;
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = applied + "#" + at.ToString("R", ci) }); s.Game.Wait(0.1f);
                Assert.Equal(at, GroupAt(s));
            }
        }
    }
}

/*
 * Checks which hits on Fenrolio in the shop are accepted. Every hit source makes him flinch and
 * speak, while misses, far blasts and hits on other levels are ignored, and a hit during the
 * flinch is refused. In a room only the master client decides. A guest sends event 179 carrying
 * the hit marker and the applied state. The host checks marker, state, sender and payload length
 * before logging the hit and writing the applied state, '|' and a number under the hit key, in the
 * form TryHit parses.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class HitTests
    {
        /// <summary>
        /// Waits four seconds so Fenrolio is placed before anything hits him.
        /// </summary>
        static Session Shop() { var s = new Session(); s.Game.Shop(); s.Game.Wait(4); return s; }

        [Theory]
        [InlineData("shoot")] [InlineData("explode")] [InlineData("impact")] [InlineData("throw")] [InlineData("melee")]
        public void EachHitSourceMakesHimFlinchAndSpeak(string source)
        {
            using (var s = Shop())
            {
                s.Game.Play(new[] { source, "wait", "1" });
                Assert.True(s.Logged("Fenrolio hit accepted; flinch at "));
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio plays dialogue_3") || l.StartsWith("[Audio] Fenrolio plays dialogue_4"));
            }
        }

        [Fact]
        public void MissesFarBlastsAndOtherLevelsDoNothing()
        {
            using (var s = Shop())
            {
                // A shot 3 m to his side and an explosion 15 m away both miss him.
                s.Game.Shoot(s.Game.Npc.position + new Vector3(3, 1, 0));
                s.Game.Explode(s.Game.Npc.position + new Vector3(15, 1, 0), 4);
                s.Game.Wait(1);
                Assert.False(s.Logged("hit accepted"));
                // After the run leaves for a level, shots produce no accepted hit.
                s.Game.Level(); s.Game.Wait(1); s.Game.Shoot(); s.Game.Wait(1);
                Assert.False(s.Logged("hit accepted"));
            }
        }

        [Fact]
        public void HitsWithinTheFlinchAreRefused()
        {
            using (var s = Shop())
            {
                // Shots at about 0, 0.3 and 1.3 s give one accepted hit; a shot at about 2.6 s is
                // accepted again.
                s.Game.Shoot(); s.Game.Wait(0.3f); s.Game.Shoot(); s.Game.Wait(1);
                s.Game.Shoot(); s.Game.Wait(0.3f);
                Assert.Equal(1, s.Count("hit accepted"));
                s.Game.Wait(1); s.Game.Shoot(); s.Game.Wait(0.1f);
                Assert.Equal(2, s.Count("hit accepted"));
            }
        }

        [Fact]
        public void GuestAsksTheMasterClientWithMarkerAndAppliedState()
        {
            using (var s = new Session())
            {
                s.Game.Room(); s.Game.Shop(); s.Game.Wait(4);
                string applied = (string)s.Field("applied");
                // With actor 2 as master, this client's shot must become a request, not a local
                // hit.
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                s.Game.Wait(0.5f); s.Game.Shoot(); s.Game.Wait(0.1f);
                EventData sent = PhotonNetwork.SentEvents.Last();
                Assert.Equal(179, sent.Code);
                Assert.Equal(new object[] { s.Const("HitMarker"), applied }, (object[])sent.CustomData);
                Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.SentOptions.Last().Receivers);
                Assert.False(s.Logged("hit accepted"));
            }
        }

        [Fact]
        public void HostAcceptsOnlyMarkedRequestsForThisStateFromPlayersInTheRoom()
        {
            using (var s = new Session())
            {
                s.Game.Room(); s.Game.Shop(); s.Game.Wait(4);
                string applied = (string)s.Field("applied"), marker = (string)s.Const("HitMarker");
                // Refused in turn: a wrong marker, a wrong state, sender 9 who is not in the room,
                // and an extra third element.
                PhotonNetwork.ReceiveEvent(new EventData(179, new object[] { "other", applied }, 2));
                PhotonNetwork.ReceiveEvent(new EventData(179, new object[] { marker, applied + "x" }, 2));
                PhotonNetwork.ReceiveEvent(new EventData(179, new object[] { marker, applied }, 9));
                PhotonNetwork.ReceiveEvent(new EventData(179, new object[] { marker, applied, 1 }, 2));
                Assert.False(s.Logged("hit accepted"));
                PhotonNetwork.ReceiveEvent(new EventData(179, new object[] { marker, applied }, 2));
                Assert.True(s.Logged("hit accepted"));
                // An accepted hit is published under the hit key, beginning with the applied state
                // and '|'.
                Assert.StartsWith(applied + "|", (string)PhotonNetwork.CurrentRoom.CustomProperties[s.Const("HitKey")]);
            }
        }

        [Fact]
        public void HitStringsCountOnlyWithTheAppliedPrefix()
        {
            using (var s = Shop())
            {
                string applied = (string)s.Field("applied");
                // TryHit takes an out double, which reflection writes back into args[1].
                object[] args = { applied + "|12.5", 0.0 };
                Assert.True((bool)s.Call("TryHit", args)); Assert.Equal(12.5, args[1]);
                // Refused: another prefix, a missing '|', NaN, infinity, an empty number, and
                // null.
                foreach (string bad in new[] { "other|12.5", applied + "12.5", applied + "|NaN", applied + "|Infinity", applied + "|", null })
                    Assert.False((bool)s.Call("TryHit", bad, 0.0), bad);
            }
        }
    }
}

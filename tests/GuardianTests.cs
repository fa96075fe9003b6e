/*
 * Checks the guardian rescue. After enough shop spending, an enemy chasing the player triggers one
 * roll out of 100. A winning roll queues a rescue: Fenrolio drops in, kills the chaser with a
 * native lethal hit, blasts enemies within 12 m unless a wall blocks them, shows a notice and
 * leaves. Level boots a fresh game with an optional config and spend, then swaps guardianRandom
 * for FixedRandom so every roll is known in advance. Roll 0 is used where a rescue is expected,
 * and 99 where only the roll count matters. Guest tests feed crafted event 180 payloads.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    // Species controllers as the game's enemies carry them; the plugin knows them by name.
    public enum GnomeState { Idle, NoticeDelay }
    /// <summary>
    /// Carries currentState under the field name the plugin reads. It defaults to NoticeDelay, so
    /// the weak-species test starts in a state that must not count as a chase by itself.
    /// </summary>
    public class EnemyGnome : MonoBehaviour { public GnomeState currentState = GnomeState.NoticeDelay; }
    public enum ShadowState { Idle, Hunt }
    /// <summary>
    /// Defaults to Idle, so this stub adds no chasing state of its own while the enemy-state checks
    /// run.
    /// </summary>
    public class EnemyShadow : MonoBehaviour { public ShadowState currentState = ShadowState.Idle; }

    /// <summary>Makes every roll the one given, without changing the plugin; counts the rescue rolls (out of 100).</summary>
    sealed class FixedRandom : System.Random { readonly int value; public int Rolls; public FixedRandom(int value) { this.value = value; } public override int Next(int max) { if (max == 100) Rolls++; return Math.Min(value, max - 1); } }

    /// <summary>
    /// Each test boots its own Session, so rolls, cooldowns and spent totals never carry from one
    /// test to the next.
    /// </summary>
    public class GuardianTests
    {
        /// <summary>
        /// Starts a new game, checks out the given spend (1,200,000 by default, the amount the HUD
        /// shows as 30% savior chance), and then enters a level.
        /// </summary>
        static Session Level(int roll, string config = null, string spend = "1200000")
        {
            // A config text, when given, is written before boot, so the plugin reads it on start.
            var s = new Session(config == null ? null : root => Session.Config(root, config));
            s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", spend, "wait", "2", "level", "wait", "2" });
            // The random is swapped after the level starts, so every roll from here on returns the
            // fixed value.
            s.Set("guardianRandom", new FixedRandom(roll));
            return s;
        }
        static FixedRandom Dice(Session s) => (FixedRandom)s.Field("guardianRandom");
        /// <summary>
        /// Finds the rescue actor by name; null means it has left or never spawned.
        /// </summary>
        static GameObject Actor => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "Fenrolio Guardian");

        [Fact]
        public void ChaseBringsFenrolioDownToKillTheEnemiesNearby()
        {
            using (var s = Level(0))
            {
                // Hunter is the chaser, brute must fall to the blast, and stalker must survive it.
                Enemy hunter = s.Game.Enemies[0], brute = s.Game.Enemies[1], stalker = s.Game.Enemies[2];
                s.Game.Chase(); s.Game.Wait(0.2f);
                // The target for the queued rescue comes from the game's own chase target, on view
                // 101.
                Assert.True(s.Logged("Fenrolio guardian rescue queued for Enemy; view=101; targetSource=native-chase-target"));
                // The actor first appears above 5 m and comes down during the next wait.
                Assert.True(Actor.transform.position.y > 5);
                s.Game.Wait(5);
                Assert.True(s.Logged("native lethal hit, damage=100 enemy=Enemy direct=True"));
                // The blast reports two lethal hits, and exactly one hit is logged as
                // direct=False.
                Assert.Equal(1, s.Count("direct=False"));
                Assert.True(s.Logged("Fenrolio guardian blast: radius=12m native lethal hits=2"));
                Assert.True(hunter == null && brute == null && stalker != null);
                Assert.Equal("SAVED BY FENROLIO!", ((TMPro.TMP_Text)s.Field("smallNotice")).text);
                // The actor ends on the floor at about 0.02 m; six seconds later it is gone.
                Assert.Equal(0.02f, Actor.transform.position.y, 1);
                s.Game.Wait(6);
                Assert.Null(Actor);
                // Collects the clip names of Fenrolio's sounds from dialogue_9 onward, dropping
                // shop and celebration sounds. The order checked below fixes the rescue's sequence
                // of voice lines and effects.
                string[] sounds = s.Log.Where(l => l.StartsWith("[Audio] Fenrolio") && !l.Contains("Shop") && !l.Contains("celebration")).Select(l => l.Split(" plays ")[1].Split(" at ")[0]).SkipWhile(c => c != "dialogue_9").ToArray();
                Assert.Equal(new[] { "dialogue_9", "Guardian rocket impact", "dialogue_8", "Fenrolio trip thud", "dialogue_11" }, sounds);
            }
        }

        [Fact]
        public void NoSpendingDisabledOrCoolingDownMeansNoRescue()
        {
            // A spend of only 100,000, or the guardian disabled, means no rescue even with a
            // winning roll.
            foreach (var (config, spend) in new[] { (null, "100000"), ("[Guardian]\nEnabled = false\n", "1200000") })
                using (var s = Level(0, config, spend))
                {
                    s.Game.Chase(); s.Game.Wait(1);
                    Assert.False(s.Logged("rescue queued"));
                }
            // With a 30 s cooldown, the first rescue is queued near 0 s. The chase at about 12 s
            // falls inside the cooldown, and calming for 9 s ends that chase. The chase at about
            // 33 s is past the cooldown and queues the second rescue.
            using (var s = Level(0, "[Guardian]\nCooldown Seconds = 30\n"))
            {
                s.Game.Chase(); s.Game.Wait(12);
                Assert.Equal(1, s.Count("rescue queued"));
                s.Game.Chase(); s.Game.Wait(2); s.Game.Calm(); s.Game.Wait(9);
                Assert.Equal(1, s.Count("rescue queued"));
                s.Game.Wait(10); s.Game.Chase(); s.Game.Wait(1);
                Assert.Equal(2, s.Count("rescue queued"));
            }
        }

        [Fact]
        public void AChaseRollsOnceAndEndsOnlyAfterEightSecondsWithoutPursuit()
        {
            // Roll 99 never rescues here, so Rolls counts chases. A five-second calm keeps the
            // same chase, while nine seconds ends it, and the next pursuit rolls again.
            using (var s = Level(99))
            {
                s.Game.Chase(); s.Game.Wait(1);
                Assert.Equal(1, Dice(s).Rolls);
                s.Game.Calm(); s.Game.Wait(5); s.Game.Chase(); s.Game.Wait(1);
                Assert.Equal(1, Dice(s).Rolls);
                s.Game.Calm(); s.Game.Wait(9); s.Game.Chase(); s.Game.Wait(1);
                Assert.Equal(2, Dice(s).Rolls);
            }
        }

        [Fact]
        public void SpawningDespawningDormantAndStunnedEnemiesDoNotCount()
        {
            using (var s = Level(0))
            {
                Enemy enemy = s.Game.SpawnEnemy("Enemy - Shade", new Vector3(3, 0, 3)); PlayerAvatar avatar = s.Game.Player.GetComponent<PlayerAvatar>();
                // The shadow stub gives the enemy a species controller the plugin can look up by
                // type name.
                enemy.gameObject.AddComponent<EnemyShadow>();
                // A target set while the enemy is spawning or despawning is ignored.
                foreach (EnemyState state in new[] { EnemyState.Spawn, EnemyState.Despawn })
                {
                    enemy.CurrentState = state; enemy.TargetPlayerAvatar = avatar; s.Game.Wait(0.5f);
                    Assert.Equal(0, Dice(s).Rolls);
                    enemy.TargetPlayerAvatar = null;
                }
                // Seeing the player while in state None or Stunned is ignored.
                foreach (EnemyState state in new[] { EnemyState.None, EnemyState.Stunned })
                {
                    enemy.CurrentState = state; enemy.Vision.VisionTrigger(1, avatar); s.Game.Wait(0.5f);
                    Assert.Equal(0, Dice(s).Rolls);
                }
                // Roaming plus vision counts, and one roll is made within 0.2 s.
                enemy.CurrentState = EnemyState.Roaming; enemy.Vision.VisionTrigger(1, avatar);
                s.Game.Wait(0.2f);
                Assert.Equal(1, Dice(s).Rolls);
            }
        }

        [Fact]
        public void WeakSpeciesStatesNeedATargetNotTakenFromPlainVision()
        {
            using (var s = Level(99))
            {
                Enemy enemy = s.Game.SpawnEnemy("Enemy - Gnome", new Vector3(3, 0, 3)); PlayerAvatar avatar = s.Game.Player.GetComponent<PlayerAvatar>();
                enemy.gameObject.AddComponent<EnemyGnome>();
                // Calls GuardianChasing directly with a null second argument; it returns whether
                // the enemy counts as chasing.
                Func<bool> chasing = () => (bool)s.Call("GuardianChasing", enemy, null);
                // In NoticeDelay, vision alone never counts, even two seconds later. Only an
                // explicit TargetPlayerAvatar makes it a chase.
                enemy.Vision.VisionTrigger(1, avatar);
                Assert.False(chasing());
                s.Game.Wait(2);
                Assert.False(chasing());
                enemy.TargetPlayerAvatar = avatar;
                Assert.True(chasing());
            }
        }

        [Fact]
        public void BlastReachesTwelveMetresUnlessAWallIsInTheWay()
        {
            using (var s = Level(99))
            {
                Func<Vector3, bool> blast = at => (bool)s.Call("GuardianBlast", at);
                // The wall is 6 m wide, 3 m high and 0.3 m thick, at z 8.5. It stands between a
                // blast at z 6 and the enemies beyond it.
                s.Game.Box("Wall", new Vector3(0, 0, 8.5f), new Vector3(6, 3, 0.3f));
                blast(new Vector3(0, 0, 6)); s.Game.Wait(0.1f);
                // From z 6 only one enemy is hit, and enemies 1 and 2 behind the wall survive.
                Assert.Equal(1, s.Count("native lethal hits=1"));
                Assert.True(s.Game.Enemies[1] != null && s.Game.Enemies[2] != null);
                // From z 14 the wall lies behind the blast, so both enemies are hit within 12 m.
                blast(new Vector3(0, 0, 14)); s.Game.Wait(0.1f);
                Assert.True(s.Logged("native lethal hits=2"));
                Assert.True(s.Game.Enemies[1] == null && s.Game.Enemies[2] == null);
            }
        }

        [Fact]
        public void GuestsStartOnlyTheMastersValidRescueAndNoticesGoToTheRescued()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "room", "level", "wait", "1" });
                // View 77 is owned by actor 2, so the rescue notice must go to that actor alone,
                // as event 183.
                var rescued = new GameObject("Other Player").AddComponent<PhotonView>(); rescued.ViewID = 77; rescued.Owner = PhotonNetwork.CurrentRoom.Players[2];
                s.Set("guardianLastId", "id0");
                s.Call("PublishRescueNotice", 77);
                Assert.Equal(183, PhotonNetwork.SentEvents.Last().Code);
                Assert.Equal(new[] { 2 }, PhotonNetwork.SentOptions.Last().TargetActors);
                // With actor 2 as master, this client may start only rescues that actor sends.
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                s.Game.Wait(0.5f);
                int visit = (int)s.Field("guardianVisit");
                // A valid payload has 13 elements: the marker, a fresh id, the level name, this
                // visit, the current time, a position, a direction, view 101, and further numeric
                // values.
                Func<object[]> valid = () => new object[] { s.Const("GuardianMarker"), Guid.NewGuid().ToString("N"), "Level - Manor", visit, PhotonNetwork.Time, new Vector3(0, 0, 6), Vector3.forward, 101, 0, .32f, .77f, 4.77f, 0 };
                // Each tuple changes one element: a wrong marker, another level, the next visit, a
                // float time, the view id as text, other values at 9 and 11, and null at 12. None
                // of them may spawn the actor.
                foreach (var (i, value) in new (int, object)[] { (0, "other"), (2, "Elsewhere"), (3, visit + 1), (4, 5f), (7, "101"), (9, .2f), (11, 2f), (12, null) })
                { object[] d = valid(); d[i] = value; PhotonNetwork.ReceiveEvent(new EventData(180, d, 2)); }
                // A valid payload from actor 3, who is not master, is refused, and so is a
                // 12-element payload from the master.
                PhotonNetwork.ReceiveEvent(new EventData(180, valid(), 3));
                PhotonNetwork.ReceiveEvent(new EventData(180, valid().Take(12).ToArray(), 2));
                s.Game.Wait(0.1f);
                Assert.Null(Actor);
                // Only the full, valid payload from the master spawns the guardian actor.
                PhotonNetwork.ReceiveEvent(new EventData(180, valid(), 2));
                s.Game.Wait(0.1f);
                Assert.NotNull(Actor);
            }
        }
    }
}

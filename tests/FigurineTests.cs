/*
 * Tests of the Fenrolio Figurine valuable, which is cloned from a trophy template into the generic
 * level pool. They check its own fixed $5000 value preset, its collider fit and model swap, the
 * choice of template, retries when no template exists, a one-time failure latch with cleanup, and
 * the voice lines spoken when it breaks. Registration state is read and reset through the private
 * fields valuableRegistered and valuableFailed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class FigurineTests
    {
        /// <summary>
        /// The first LevelValuables entry is taken to be the generic spawn pool.
        /// </summary>
        static LevelValuables Generic => LevelValuables.All[0];
        static GameObject Prefab(string name) => Generic.valuables.FirstOrDefault(v => v && v.name == name);
        static ValuableObject Spawned(Session s, string name) => s.Game.Valuables.First(v => v.name.StartsWith(name));
        /// <summary>
        /// Clearing both latches lets the registration attempt run again on a later tick.
        /// </summary>
        static void Retry(Session s) { foreach (string f in new[] { "valuableRegistered", "valuableFailed" }) s.Set(f, false); }

        [Fact]
        public void FigurineIsRegisteredAsAFiveThousandDollarTrophyThatFitsItsCollider()
        {
            using (var s = new Session())
            {
                Assert.True(s.Logged("Registered Valuable Fenrolio Figurine in generic spawn pool; native trophy physics retained; starting value $5000. Height="));
                // The figurine must own its value preset and not share the Manor Trophy's, whose
                // $2000–$4500 range must stay unchanged.
                Value own = Prefab("Valuable Fenrolio Figurine").GetComponent<ValuableObject>().valuePreset, manor = Prefab("Valuable Manor Trophy").GetComponent<ValuableObject>().valuePreset;
                Assert.NotSame(manor, own);
                Assert.Equal((5000f, 5000f), (own.valueMin, own.valueMax));
                Assert.Equal((2000f, 4500f), (manor.valueMin, manor.valueMax));
                Assert.Equal(new Vector3(0.3f, 0.55f, 0.3f), Prefab("Valuable Fenrolio Figurine").GetComponent<BoxCollider>().size);
                s.Game.Play(new[] { "level", "wait", "1" });
                ValuableObject figurine = Spawned(s, "Valuable Fenrolio Figurine"), plain = Spawned(s, "Valuable Trophy");
                Assert.Equal(5000f, figurine.dollarValueCurrent);
                // Only the figurine is pinned to $5000; a plain trophy just has to land between
                // $1000 and $2500.
                Assert.InRange(plain.dollarValueCurrent, 1000f, 2500f);
                Transform statue = figurine.transform.Find("Object/Fenrolio Statue Model");
                Assert.NotNull(statue);
                // The template's own mesh under "Object" is hidden so that only the statue model
                // shows.
                Assert.False(figurine.transform.Find("Object").GetComponent<MeshRenderer>().enabled);
                Bounds box = figurine.GetComponent<BoxCollider>().bounds, model = statue.GetComponentInChildren<SkinnedMeshRenderer>().bounds;
                // On every axis the statue's rendered bounds must fit inside the box collider and
                // take at most 95% of its size, with 1e-4 of tolerance.
                for (int axis = 0; axis < 3; axis++)
                {
                    Assert.True(model.size[axis] <= box.size[axis] * 0.95f + 1e-4f);
                    Assert.True(model.min[axis] >= box.min[axis] - 1e-4f && model.max[axis] <= box.max[axis] + 1e-4f);
                }
            }
        }

        [Fact]
        public void TemplateIsTheManorTrophyElseTheLastPlainTrophyAndAMissingOneIsRetried()
        {
            using (var s = new Session())
            {
                // With the figurine, the Manor Trophy and one plain trophy removed, no template is
                // left.
                Generic.valuables.RemoveAll(v => v.name == "Valuable Fenrolio Figurine" || v.name == "Valuable Manor Trophy");
                GameObject plain = Prefab("Valuable Trophy"); Generic.valuables.Remove(plain);
                Retry(s); s.Game.Wait(1.1f);
                // Having no template is not a failure: both flags stay false, so registration
                // keeps retrying.
                Assert.False((bool)s.Field("valuableRegistered")); Assert.False((bool)s.Field("valuableFailed"));
                Generic.valuables.Add(plain); s.Game.Wait(1.1f);
                Assert.True((bool)s.Field("valuableRegistered"));
                // Once the plain trophy is back, the figurine copies its collider size.
                Assert.Equal(plain.GetComponent<BoxCollider>().size, Prefab("Valuable Fenrolio Figurine").GetComponent<BoxCollider>().size);
            }
        }

        [Fact]
        public void AFailedBuildLatchesAndCleansUp()
        {
            using (var s = new Session())
            {
                Generic.valuables.RemoveAll(v => v.name == "Valuable Fenrolio Figurine");
                // Removing the figurine and its templates holder and giving the Manor Trophy a
                // zero-size collider makes the build fail on the next attempt.
                Object.DestroyImmediate(UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "Fenrolio Valuable Templates")?.gameObject);
                Prefab("Valuable Manor Trophy").GetComponent<BoxCollider>().size = Vector3.zero;
                Retry(s); s.Call("TryRegisterValuable");
                Assert.True(s.Logged("Fenrolio collectible registration failed; shop NPC unaffected"));
                Assert.True((bool)s.Field("valuableFailed"));
                s.Game.Wait(0.1f);
                // A tenth of a second later the templates object and the figurine value preset are
                // both gone.
                Assert.True((Object)s.Field("valuableTemplates") == null && (Object)s.Field("figurineValuePreset") == null);
                s.Game.Wait(2);
                // valuableFailed latches, so 2 more seconds bring no second failure message.
                Assert.Equal(1, s.Count("registration failed"));
            }
        }

        [Fact]
        public void BreakingSpeaksOnlyOnRealLossesWithACooldownAndNoRepeat()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "level", "wait", "1" });
                var detector = Spawned(s, "Valuable Fenrolio Figurine").GetComponent<PhysGrabObjectImpactDetector>();
                System.Func<int> spoken = () => s.Log.Count(l => l.StartsWith("[Audio] Valuable Fenrolio Figurine"));
                // A call with 0 as the first argument or false as the last speaks nothing.
                detector.BreakRPC(100, Vector3.zero, 1, false); detector.BreakRPC(0, Vector3.zero, 1, true);
                Assert.Equal(0, spoken());
                detector.BreakRPC(100, Vector3.zero, 1, true); s.Game.Wait(1);
                // The second break comes inside the cooldown, so only one line has been spoken.
                detector.BreakRPC(100, Vector3.zero, 1, true);
                Assert.Equal(1, spoken());
                // The clip name is the word after " plays " in the audio log line.
                string first = s.Log.Last(l => l.StartsWith("[Audio] Valuable Fenrolio Figurine")).Split(" plays ")[1].Split(' ')[0];
                s.Game.Wait(3); detector.BreakRPC(100, Vector3.zero, 1, true);
                Assert.Equal(2, spoken());
                // After 3 seconds the figurine speaks again, and with a clip other than the last
                // one.
                Assert.NotEqual(first, s.Log.Last(l => l.StartsWith("[Audio] Valuable Fenrolio Figurine")).Split(" plays ")[1].Split(' ')[0]);
            }
            using (var s = new Session(root => Session.Config(root, "[Voice]\nEnabled = false\n")))
            {
                s.Game.Play(new[] { "level", "wait", "1" });
                ValuableObject figurine = Spawned(s, "Valuable Fenrolio Figurine");
                figurine.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(100, Vector3.zero, 1, true);
                Assert.DoesNotContain(s.Log, l => l.StartsWith("[Audio] Valuable Fenrolio Figurine"));
                // Even with voice disabled, a break pushes NextVoice to at least 2.5 seconds
                // ahead.
                Assert.True((float)Session.Member(figurine.gameObject.GetComponent("FigurineDamageVoice"), "NextVoice") >= Time.unscaledTime + 2.5f - 1e-3f);
            }
        }
    }
}

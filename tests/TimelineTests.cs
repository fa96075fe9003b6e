/*
 * Drives shop visits and inspects the NPC through reflection on its NPCDriver component: the
 * VisitElapsed clock, the animation mixer's input weights, an arm bone's rotation and the audio
 * log. The helpers poll the game in 0.02-second steps until the visit clock passes a target time.
 * Other tests call the private ResolveShopCue and DecodeWaves directly with chosen inputs. The
 * last test moves the player and camera to check when the nameplate becomes visible.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Xunit;

namespace Fenrolio.Tests
{
    public class TimelineTests
    {
        /// <summary>
        /// The component is looked up by its type name, and VisitElapsed is read through
        /// reflection.
        /// </summary>
        static Component Driver(Session s) => s.Npc.GetComponent("NPCDriver");
        static double Elapsed(Session s) => (double)Driver(s).GetType().GetProperty("VisitElapsed").GetValue(Driver(s));
        /// <summary>
        /// The clock advances in 0.02-second steps, so each check runs at most one step past the
        /// requested time.
        /// </summary>
        static void WaitUntilVisit(Session s, double at) { while (Elapsed(s) < at) s.Game.Wait(0.02f); }
        static object Member(object o, string name) => Session.Member(o, name);

        [Fact]
        public void VisitGreetsWithWaveAndLineThenDances()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                WaitUntilVisit(s, 2.6);
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio plays dialogue_1"));
                // The test expects mixer input 1 to dominate at 2.6 s and input 0 to hold full
                // weight by 18 s.
                var mixer = (AnimationMixerPlayable)Member(Driver(s), "mixer");
                Assert.True(mixer.GetInputWeight(1) > 0.9f);
                WaitUntilVisit(s, 12);
                // Dancing is detected by the upperR bone being more than 10 degrees from identity.
                // The disabled test below expects less than 5 degrees.
                Assert.True(Quaternion.Angle(s.Npc.transform.Find("body/upperR").localRotation, Quaternion.identity) > 10);
                WaitUntilVisit(s, 18);
                Assert.Equal(1f, mixer.GetInputWeight(0), 3);
            }
        }

        [Fact]
        public void DisabledDanceAndVoiceKeepRestAndSilence()
        {
            using (var s = new Session(root => Session.Config(root, "[NPC]\nDance Animation = false\n[Voice]\nEnabled = false\n")))
            {
                s.Game.Shop(); s.Game.Wait(4);
                WaitUntilVisit(s, 12);
                Assert.True(Quaternion.Angle(s.Npc.transform.Find("body/upperR").localRotation, Quaternion.identity) < 5);
                // With voice disabled, the dialogue still logs as played but ends with volume
                // 0.00.
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio plays dialogue_1") && l.EndsWith("volume 0.00"));
            }
        }

        [Fact]
        public void CuesFollowTheVisitClock()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                Component d = Driver(s);
                MethodInfo resolve = d.GetType().GetMethod("ResolveShopCue", BindingFlags.Instance | BindingFlags.NonPublic);
                // A cue is rendered as Kind:Line. Kinds without a line, such as Idle and Wave,
                // show -1.
                Func<double, string> cue = t => { object c = resolve.Invoke(d, new object[] { t }); return Member(c, "Kind") + ":" + Member(c, "Line"); };
                Assert.Equal("Greeting:1", cue(1.2));
                Assert.StartsWith("Dance:", cue(12));
                Assert.Equal("Idle:-1", cue(18));
                bool ambient = false;
                // Any Ambient cue within the 35–52 s window is accepted, so the window is scanned
                // in 0.25 s steps.
                for (double t = 35; t < 52 && !ambient; t += 0.25) ambient = cue(t).StartsWith("Ambient:");
                Assert.True(ambient);
                // Within the bored period the line number changes with time, from 2 at 121 s to 10
                // at 130 s.
                Assert.Equal("Bored:2", cue(121));
                Assert.Equal("Bored:10", cue(130));
                Assert.Equal("Wave:-1", cue(330.5));
            }
        }

        [Fact]
        public void DecodeWavesKeepsOnlyThisVisitsValidTimes()
        {
            using var s = new Session();
            MethodInfo decode = s.PluginType("NPCDriver").GetMethod("DecodeWaves", BindingFlags.Static | BindingFlags.NonPublic);
            Func<string, string, double[]> waves = (raw, visit) => ((System.Collections.Generic.List<double>)decode.Invoke(null, new object[] { raw, visit })).ToArray();
            // The S| prefix matches visit S. From 10,2.5,10,x,NaN,-1,172800,Infinity only 2.5 and
            // 10 remain, sorted and with the duplicate removed. Text, NaN, negative, 172800 and
            // Infinity values are dropped.
            Assert.Equal(new[] { 2.5, 10.0 }, waves("S|10,2.5,10,x,NaN,-1,172800,Infinity", "S"));
            // A different visit id, a missing separator, null input or an empty visit id all yield
            // an empty list.
            Assert.Empty(waves("T|10", "S"));
            Assert.Empty(waves("S10", "S"));
            Assert.Empty(waves(null, "S"));
            Assert.Empty(waves("S|10", ""));
        }

        [Fact]
        public void NameplateShowsOnlyWhenLookedAtNearAndUnblocked()
        {
            using (var s = new Session())
            {
                s.Game.Shop(); s.Game.Wait(4);
                GameObject plate = ((Component)s.Field("nameText")).gameObject;
                Assert.Equal(1.28f, plate.transform.localPosition.y, 3);
                Transform cam = s.Game.Camera.transform;
                Func<Vector3, Vector3, bool> seen = (from, aim) =>
                {
                    // The from point is at eye height, so the player is placed 1.6 lower. The
                    // camera then aims at the plate height scaled by 1.03, plus an optional
                    // offset.
                    s.Game.Player.transform.position = from - Vector3.up * 1.6f;
                    Vector3 head = s.Npc.transform.position + Vector3.up * 1.28f * 1.03f;
                    cam.rotation = Quaternion.LookRotation(head + aim - cam.position);
                    // The 0.04 s wait lets the game update the plate before activeSelf is read.
                    s.Game.Wait(0.04f); return plate.activeSelf;
                };
                // The plate shows at z 5, is hidden at z 11 or when aimed 0.8 to the side, and is
                // hidden by the shelf at z 3. Moving to z 2, past the shelf, makes it visible
                // again.
                Assert.True(seen(new Vector3(-2.1f, 1.6f, 5), Vector3.zero));
                Assert.False(seen(new Vector3(-2.1f, 1.6f, 11), Vector3.zero));
                Assert.False(seen(new Vector3(-2.1f, 1.6f, 5), new Vector3(0.8f, 0, 0)));
                s.Game.Box("Shelf", new Vector3(-2.1f, 0, 3), new Vector3(2, 3, 0.2f));
                Assert.False(seen(new Vector3(-2.1f, 1.6f, 5), Vector3.zero));
                Assert.True(seen(new Vector3(-2.1f, 1.6f, 2), Vector3.zero));
            }
        }
    }
}

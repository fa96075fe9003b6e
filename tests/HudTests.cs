/*
 * Checks the gratitude panel shown beside the TAB stats screen and the small notice. Texts counts
 * only TextMeshPro labels that are active, visible through both inherited and own alpha, and that
 * show characters, so hidden or faded labels do not count. ScreenRect turns a label into a screen
 * rectangle for overlap checks. The panel reflects gratitudeSpent, keeps clear of the stats screen
 * and other HUD labels, and hides when no place fits. A checkout shows a fading notice, and guests
 * take progress notices only from the master.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class HudTests
    {
        static string[] Texts() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t.isActiveAndEnabled && t.canvasRenderer.GetInheritedAlpha() > 0.01f && t.alpha > 0.01f && t.VisibleCount > 0).Select(t => t.text).ToArray();
        /// <summary>
        /// Corners 0 and 2 are the bottom-left and top-right, which give the rectangle's minimum
        /// and maximum.
        /// </summary>
        static Rect ScreenRect(TMP_Text t) { var c = new Vector3[4]; t.rectTransform.GetWorldCorners(c); return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y); }

        [Fact]
        public void TabShowsThePerkBesideTheStatsScreen()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "tab", "wait", "1" });
                Assert.Contains("SHOPKEEPER'S GRATITUDE", Texts());
                // A new game with nothing spent shows 0% chance and $200,000 to the next perk.
                Assert.Contains("0% SAVIOR CHANCE", Texts());
                Assert.Contains("NEXT PERK IN $200,000", Texts());
                var panel = ((RectTransform)s.Field("gratitudePanelRect")).GetComponentsInChildren<TMP_Text>().Select(ScreenRect);
                var stats = StatsUI.instance.GetComponentsInChildren<TMP_Text>().Select(ScreenRect);
                // No panel label may overlap any label of the stats screen.
                Assert.DoesNotContain(panel, p => stats.Any(b => b.Overlaps(p)));
                // 250,000 spent gives 10%, with $50,000 to the next perk at 300,000. 1,200,000
                // reaches the maximum at 30%.
                foreach (var (spent, chance, next) in new[] { (250000L, "10% SAVIOR CHANCE", "NEXT PERK IN $50,000"), (1200000L, "30% SAVIOR CHANCE", "MAXIMUM GRATITUDE") })
                {
                    // The field is set directly, and the panel must show the new values within 0.1
                    // s.
                    s.Set("gratitudeSpent", spent);
                    s.Game.Wait(0.1f);
                    Assert.Contains(chance, Texts()); Assert.Contains(next, Texts());
                }
                s.Game.Play(new[] { "untab", "wait", "1" });
                Assert.DoesNotContain("SHOPKEEPER'S GRATITUDE", Texts());
            }
            // With Show TAB Progress off, the panel never appears.
            using (var s = new Session(root => Session.Config(root, "[Gratitude]\nShow TAB Progress = false\n")))
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "tab", "wait", "1" });
                Assert.DoesNotContain("SHOPKEEPER'S GRATITUDE", Texts());
            }
        }

        [Fact]
        public void PanelMovesOffBlockersAndHidesWhenNothingFits()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "shop", "wait", "4" });
                var canvas = new GameObject("Game HUD", typeof(RectTransform)); canvas.AddComponent<Canvas>();
                var label = new GameObject("Hint", typeof(RectTransform)); label.transform.SetParent(canvas.transform, false);
                // A large bottom-left hint, 700 by 150 at y 20 on a canvas named Game HUD, is a
                // blocker the panel must move away from.
                var r = (RectTransform)label.transform; r.anchorMin = r.anchorMax = r.pivot = Vector2.zero; r.anchoredPosition = new Vector2(0, 20); r.sizeDelta = new Vector2(700, 150);
                var hint = label.AddComponent<TextMeshProUGUI>(); hint.fontSize = 100; hint.text = "PRESS E TO BUY"; hint.alignment = TextAlignmentOptions.BottomLeft;
                s.Game.Play(new[] { "tab", "wait", "1" });
                Rect panel = ScreenRect((TMP_Text)s.Field("gratitudePanelTitle"));
                Assert.Contains("SHOPKEEPER'S GRATITUDE", Texts());
                Assert.False(panel.Overlaps(ScreenRect(hint)));
                // At font size 1400 the hint leaves no clear place, so the panel hides rather than
                // overlap it.
                hint.fontSize = 1400; s.Game.Wait(0.5f);
                Assert.DoesNotContain("SHOPKEEPER'S GRATITUDE", Texts());
                // With the hint emptied but the screen only 500 wide, the panel still hides.
                hint.text = ""; Screen.width = 500; s.Game.Wait(0.5f);
                Assert.DoesNotContain("SHOPKEEPER'S GRATITUDE", Texts());
            }
        }

        [Fact]
        public void CheckoutNoticeFadesAndGuestsTakeItOnlyFromTheMaster()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "250000", "wait", "0.1" });
                var notice = (TextMeshProUGUI)s.Field("smallNotice");
                Assert.Equal("+$250,000 GRATITUDE PROGRESS", notice.text);
                float until = (float)s.Field("smallUntil");
                // Waits until 0.325 s before smallUntil, when the alpha is about 0.5. By 0.075 s
                // after smallUntil the notice object is inactive.
                s.Game.Wait(until - 0.325f - Time.unscaledTime);
                Assert.Equal(0.5f, notice.alpha, 1);
                s.Game.Wait(0.4f);
                Assert.False(notice.gameObject.activeSelf);
            }
            // With Notifications off, no GRATITUDE text appears even eight seconds after checkout.
            using (var s = new Session(root => Session.Config(root, "[Gratitude]\nNotifications = false\n")))
            {
                s.Game.Play(new[] { "newgame", "shop", "wait", "4", "checkout", "250000", "wait", "8" });
                Assert.DoesNotContain(Texts(), t => t.Contains("GRATITUDE"));
            }
            using (var s = new Session())
            {
                s.Game.Play(new[] { "room", "shop", "wait", "4" });
                string applied = (string)s.Field("applied");
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                s.Game.Wait(0.5f);
                // Refused: a notice from actor 3, who is not master, one with a wrong state, and
                // one with a negative amount.
                PhotonNetwork.ReceiveEvent(new EventData(182, new object[] { applied, 5000 }, 3));
                PhotonNetwork.ReceiveEvent(new EventData(182, new object[] { applied + "x", 5000 }, 2));
                PhotonNetwork.ReceiveEvent(new EventData(182, new object[] { applied, -5 }, 2));
                s.Game.Wait(0.1f);
                Assert.DoesNotContain(Texts(), t => t.Contains("GRATITUDE PROGRESS"));
                // From the master with this state, 5000 shows as +$5,000, with a thousands
                // separator.
                PhotonNetwork.ReceiveEvent(new EventData(182, new object[] { applied, 5000 }, 2));
                s.Game.Wait(0.1f);
                Assert.Contains("+$5,000 GRATITUDE PROGRESS", Texts());
            }
        }
    }
}

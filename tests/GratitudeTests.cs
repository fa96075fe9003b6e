/*
 * Tests of the gratitude ledger, which adds up completed shop checkouts, turns the total into a
 * celebration chance and stores it per save slot. They cover the checkout quote, what counts as a
 * checkout, the chance tiers and overflow rule, slot path checks, spending made before a slot
 * exists, and Photon room sync between master and guests. Private state such as gratitudeSpent and
 * localWaves is read through the Session harness.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Fenrolio.Tests
{
    public class GratitudeTests
    {
        /// <summary>
        /// The ledger is a single-number text file in the slot's folder under the test root.
        /// </summary>
        static string Ledger(string slot) => Path.Combine(Session.Root, "save-data", "saves", slot, "fenrolio-gratitude-v1.txt");
        static long Spent(Session s) => (long)s.Field("gratitudeSpent");
        /// <summary>
        /// Starts a new game, so a save slot exists, then enters the shop and waits 4 seconds; the
        /// caller disposes the Session.
        /// </summary>
        static Session ShopWithSave() { var s = new Session(); s.Game.Play(new[] { "newgame", "shop", "wait", "4" }); return s; }

        [Fact]
        public void CheckoutThanksRecordsAndSavesPerSlot()
        {
            using (var s = ShopWithSave())
            {
                s.Game.Play(new[] { "checkout", "250000", "wait", "4", "save" });
                Assert.True(s.Logged("Fenrolio gratitude checkout quote: native=$250000"));
                Assert.True(s.Logged("Fenrolio: one extraction dialogue queued for completed shop checkout."));
                Assert.True(s.Logged("Fenrolio gratitude checkout: +$250000 total=$250000 chance=10%"));
                Assert.Contains(s.Log, l => l.StartsWith("[Audio] Fenrolio plays dialogue_5"));
                Assert.True(s.Logged("Fenrolio gratitude saved: $250000 slot=save-1"));
                // The file holds the bare total with no other text.
                Assert.Equal("250000", File.ReadAllText(Ledger("save-1")));
                s.Game.Play(new[] { "load", "save-1", "shop", "wait", "4", "checkout", "100000", "wait", "1", "save" });
                // Loading save-1 restores $250000, so another $100000 makes $350000 and 12%.
                Assert.True(s.Logged("total=$350000 chance=12%"));
                Assert.Equal("350000", File.ReadAllText(Ledger("save-1")));
                s.Game.Play(new[] { "newgame" });
                // A new game binds to a fresh save-2 and starts from $0.
                Assert.True(s.Logged("Fenrolio gratitude restored: $0 slot=save-2"));
                File.WriteAllText(Ledger("save-1"), "lots");
                s.Game.Play(new[] { "load", "save-1" });
                // An unreadable ledger is reported as a failed restore and the file is left as it
                // was.
                Assert.True(s.Logged("Fenrolio gratitude restore failed for save-1"));
                Assert.Equal("lots", File.ReadAllText(Ledger("save-1")));
            }
        }

        [Fact]
        public void ThiefEmptyUnclickedAndRepeatedCheckoutsAreNotCounted()
        {
            using (var s = ShopWithSave())
            {
                // A thief checkout, an empty one and a haul cleared without a shop click add
                // nothing.
                s.Game.Checkout(100000, thief: true);
                s.Game.Checkout(0);
                ExtractionPoint point = ShopManager.instance.extractionPoint.GetComponent<ExtractionPoint>();
                point.haulCurrent = 100000; point.DestroyAllPhysObjectsInShoppingList();
                Assert.Equal(0, Spent(s));
                // Two checkouts at the same moment count once; one more, a second later, counts
                // again.
                s.Game.Checkout(100000); s.Game.Checkout(100000);
                Assert.Equal(100000, Spent(s));
                s.Game.Wait(1); s.Game.Checkout(100000);
                Assert.Equal(200000, Spent(s));
                var driver = s.Npc.GetComponent("NPCDriver");
                var waves = ((string)s.Field("localWaves")).Split('|').Last().Split(',').Select(double.Parse).ToArray();
                Assert.Equal(2, waves.Length);
                // The last wave record holds two start times, spaced by the NPC's PurchaseDuration
                // plus 0.15 seconds.
                Assert.Equal((float)Session.Member(driver, "PurchaseDuration") + 0.15, waves[1] - waves[0], 3);
            }
        }

        [Fact]
        public void QuoteUsesTheShopTotalElseTheHaulAndTheArmExpires()
        {
            using (var s = ShopWithSave())
            {
                // With an empty shopping list the quote is the haul passed in; one item of value 7
                // makes the quote 7000 instead.
                Assert.Equal(5000, (int)s.Call("QuoteGratitudeCheckout", 5000));
                ShopManager.instance.shoppingList.Add(new GameObject("Item").AddComponent<ItemAttributes>());
                ShopManager.instance.shoppingList[0].value = 7;
                Assert.Equal(7000, (int)s.Call("QuoteGratitudeCheckout", 5000));
                ExtractionPoint point = ShopManager.instance.extractionPoint.GetComponent<ExtractionPoint>();
                point.extractionSeconds = 46; point.haulCurrent = 90000;
                // The click arms the quote, but after 47 seconds nothing has been counted.
                point.OnShopClick(); s.Game.Wait(47);
                Assert.Equal(0, Spent(s));
            }
        }

        [Fact]
        public void ChanceSpendingAndSlotRules()
        {
            using (var s = new Session())
            {
                // Under 200000 the chance is 0; from there it is 10% plus 2% for each further
                // 100000, up to 30% at 1200000 and beyond.
                foreach (var (spent, expect) in new (long, int)[] { (0, 0), (199999, 0), (200000, 10), (299999, 10), (300000, 12), (1100000, 28), (1200000, 30), (long.MaxValue, 30) })
                    Assert.Equal(expect, (int)s.Call("ChanceFor", spent));
                // Adding spending stops at long.MaxValue instead of wrapping.
                Assert.Equal(long.MaxValue, (long)s.Call("AddSpending", long.MaxValue - 5, 10L));
                Assert.Equal(15L, (long)s.Call("AddSpending", 5L, 10L));
                // Empty, dot, parent, nested, absolute and null slot names give no path.
                foreach (string bad in new[] { "", ".", "..", "a/b", "../x", "/abs", null }) Assert.Null(s.Call("GratitudePath", bad));
                Assert.Equal(Path.Combine(Application.persistentDataPath, "saves", "save-3", "fenrolio-gratitude-v1.txt"), s.Call("GratitudePath", "save-3"));
            }
        }

        [Fact]
        public void UnboundSpendingMergesOnBindingAndALoadDiscardsUnsaved()
        {
            using (var s = new Session())
            {
                // No newgame was run, so no slot is bound and the checkout waits for one.
                s.Game.Play(new[] { "shop", "wait", "4", "checkout", "200000" });
                Assert.True(s.Logged("Fenrolio gratitude: checkout awaiting native save slot"));
                s.Game.Stats.SaveFileCreate();
                // Creating the save file binds save-1, merges the pending $200000 into it and
                // writes the ledger.
                Assert.True(s.Logged("Fenrolio gratitude restored: $200000 slot=save-1"));
                Assert.Equal("200000", File.ReadAllText(Ledger("save-1")));
                s.Game.Play(new[] { "wait", "1", "checkout", "300000" });
                Assert.Equal(500000, Spent(s));
                s.Game.Play(new[] { "load", "save-1" });
                Assert.True(s.Logged("discarding uncommitted checkout progress"));
                // The $300000 made after that was never saved, so loading save-1 drops it and goes
                // back to $200000.
                Assert.Equal(200000, Spent(s));
            }
        }

        [Fact]
        public void GuestsMirrorTheRoomAndHearOfCheckouts()
        {
            using (var s = new Session())
            {
                s.Game.Play(new[] { "room", "newgame", "shop", "wait", "4", "checkout", "250000" });
                // As master, the total is published as a string in the room properties.
                Assert.Equal("250000", PhotonNetwork.CurrentRoom.CustomProperties[s.Const("GratitudeKey")]);
                int i = PhotonNetwork.SentEvents.FindIndex(e => e.Code == 182);
                Assert.Equal(new object[] { s.Field("applied"), 250000 }, (object[])PhotonNetwork.SentEvents[i].CustomData);
                // Event 182 carries the applied value and the amount, and goes to the other
                // players only.
                Assert.Equal(ReceiverGroup.Others, PhotonNetwork.SentOptions[i].Receivers);
                PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [s.Const("GratitudeKey")] = "900000" });
                s.Game.Wait(0.5f);
                // Once player 2 is master, this client takes its total from the room property.
                Assert.Equal(900000, Spent(s));
            }
        }
    }
}

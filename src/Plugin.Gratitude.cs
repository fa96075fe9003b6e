/*
 * Tracks a per-save-slot total of shop checkout spending, stores it in a small text file beside
 * the save, and in networked play mirrors it to a Photon room property so guests read the host's
 * total. Harmony postfixes and a prefix around the game's reset, create, save and load paths bind
 * the ledger to the active slot, drop unsaved progress before reloads, and write the file only
 * when the game itself saves. When a checkout raises the chance from ChanceFor,
 * RecordGratitudeCheckout queues a timed celebration cue and sends it to the other clients.
 * TickGratitude later plays it with a notice, music, a dance and radio ducking, timed through
 * Elapsed against the shared Clock. A room-property snapshot lets clients that missed the event
 * recover queued cues.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PelbeTo
{
    public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Binds the in-memory ledger to save slot name and reads the stored total from disk once;
        /// if that slot is already bound it returns true at once. Spending recorded while no slot
        /// was bound (gratitudeUnboundSpent) is added to the loaded total. A pending
        /// gratitudeMigrationTotal replaces the disk value instead. Either case marks the ledger
        /// dirty so the next native save writes it. Example: disk holds 5000, 2000 unbound, no
        /// migration: the total becomes AddSpending(5000, 2000) and dirty is true.
        /// </summary>
        private bool BindGratitude(string name)
        {
            string path = GratitudePath(name);
            // A null path or a missing folder means the slot can't be bound, so callers keep
            // recording into the unbound counters.
            if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) return false;
            if (gratitudeLoaded && gratitudeSave == name) return true;
            try
            {
                long disk = 0;
                // A missing file counts as zero. Text that doesn't parse, or a negative number,
                // throws before any field is set, so the catch reports failure and the previous
                // binding and counters are left unchanged.
                if (File.Exists(path) && (!long.TryParse(File.ReadAllText(path), NumberStyles.Integer, CI, out disk) || disk < 0))
                    throw new IOException("Invalid gratitude ledger: " + path);
                gratitudeSave = name;
                gratitudeLoaded = true;
                gratitudeSpent = AddSpending(gratitudeMigrationTotal ?? disk, gratitudeUnboundSpent);
                gratitudeDirty = gratitudeUnboundSpent > 0 || gratitudeMigrationTotal.HasValue;
                // Both pending sources are consumed here, so a later rebind can't add them a
                // second time.
                gratitudeUnboundSpent = 0; gratitudeMigrationTotal = null;
                Logger.LogInfo("Fenrolio gratitude restored: $" + gratitudeSpent + " slot=" + name + " existing=" + File.Exists(path));
                return true;
            }
            catch (Exception issue)
            {
                Logger.LogWarning("Fenrolio gratitude restore failed for " + name + ": " + issue.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the total for the bound slot only on the host, and only while the game's current
        /// slot still matches, so a slot switch can't write one slot's total into another slot's
        /// file. The value goes to a .tmp file first and then replaces, or is moved onto, the real
        /// file. A failed write therefore leaves the previous file in place, and the ledger stays
        /// dirty for the next save.
        /// </summary>
        private void PersistGratitude(string reason)
        {
            if (!Host || !gratitudeLoaded || string.IsNullOrEmpty(gratitudeSave)) return;
            if (CurrentGratitudeSave() != gratitudeSave) return;
            string path = GratitudePath(gratitudeSave);
            if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) return;
            try
            {
                string temp = path + ".tmp";
                File.WriteAllText(temp, gratitudeSpent.ToString(CI));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                gratitudeDirty = false;
                Logger.LogInfo("Fenrolio gratitude saved: $" + gratitudeSpent + " slot=" + gratitudeSave + " reason=" + reason);
            }
            catch (Exception issue)
            {
                gratitudeDirty = true;
                Logger.LogWarning("Fenrolio gratitude write failed: " + issue.Message);
            }
        }

        /// <summary>
        /// Runs after the game's own stat reset. __runOriginal is false when the original was
        /// skipped, and then nothing changes. Only runtime state is cleared; ledger files are left
        /// alone, and the next bind reloads them.
        /// </summary>
        public static void GratitudeResetPostfix(bool __runOriginal)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host || !__runOriginal) return;
            try
            {
                plugin.ResetGratitudeRuntime();
                plugin.ResetShopForReload();
                plugin.ResetGuardian(true);
                plugin.Logger.LogInfo("Fenrolio gratitude: native stats reset; awaiting save slot (saved totals untouched)");
            }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }
        /// <summary>
        /// After a new save is created, binds to the slot reported by CurrentGratitudeSave(true)
        /// and, on success, publishes the total to the room.
        /// </summary>
        public static void GratitudeCreatePostfix(bool __runOriginal)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host || !__runOriginal) return;
            try
            {
                string name = plugin.CurrentGratitudeSave(true);
                if (plugin.BindGratitude(name)) plugin.PublishGratitude();
            }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }
        /// <summary>
        /// Handles a native save call that carries no slot argument by passing the current slot to
        /// GratitudeSavePostfix, so both save entry points share one path.
        /// </summary>
        public static void GratitudeNativeSavePostfix(bool __runOriginal)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host || !__runOriginal) return;
            try { GratitudeSavePostfix(plugin.CurrentGratitudeSave(), true); }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }
        /// <summary>
        /// __0 is the patched method's first argument, the saved slot name. Saves for any slot
        /// other than the current one are ignored. The ledger file is written only when dirty or
        /// when the slot has no ledger file yet, which ties gratitude persistence to the game's own
        /// save moments.
        /// </summary>
        public static void GratitudeSavePostfix(string __0, bool __runOriginal)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host || !__runOriginal) return;
            try
            {
                if (string.IsNullOrEmpty(__0) || plugin.CurrentGratitudeSave() != __0) return;
                if (plugin.BindGratitude(__0))
                {
                    if (plugin.gratitudeDirty || !File.Exists(GratitudePath(__0))) plugin.PersistGratitude("native save");
                    plugin.PublishGratitude();
                }
            }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }
        /// <summary>
        /// Before a slot loads, anything recorded since the last save is dropped together with shop
        /// and guardian state, so loading reverts gratitude along with the rest of the game.
        /// </summary>
        public static void GratitudeLoadPrefix(string __0)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host) return;
            try
            {
                if (plugin.gratitudeDirty) plugin.Logger.LogInfo("Fenrolio gratitude: discarding uncommitted checkout progress before reload.");
                plugin.ResetGratitudeRuntime();
                plugin.ResetShopForReload();
                plugin.ResetGuardian(true);
                plugin.Logger.LogInfo("Fenrolio gratitude: loading slot " + __0);
            }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }
        /// <summary>
        /// Binds only if the game really switched to the requested slot. A load that ends on
        /// another slot leaves the ledger unbound until a later sync or save binds it.
        /// </summary>
        public static void GratitudeLoadPostfix(string __0, bool __runOriginal)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || !plugin.Host || !__runOriginal) return;
            try { if (plugin.CurrentGratitudeSave(true) == __0 && plugin.BindGratitude(__0)) plugin.PublishGratitude(); }
            catch (Exception issue) { plugin.WarnGratitude(issue); }
        }

        /// <summary>
        /// Only a networked host writes the total, as an invariant-culture string under
        /// GratitudeKey.
        /// </summary>
        private void PublishGratitude()
        {
            if (!Networked || !Host) return;
            var properties = new ExitGames.Client.Photon.Hashtable();
            properties[GratitudeKey] = gratitudeSpent.ToString(CI);
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }

        /// <summary>
        /// Returns false when offline, or when the property is absent, not a string, unparsable or
        /// negative; value is then 0.
        /// </summary>
        private bool ReadGratitudeRoom(out long value)
        {
            value = 0; object raw;
            return Networked && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GratitudeKey, out raw)
                && long.TryParse(raw as string, NumberStyles.Integer, CI, out value) && value >= 0;
        }

        /// <summary>
        /// Called from TickGratitude every 0.25 s and once before each checkout. It clears cues on
        /// a scene or room change and resets runtime state when the room changes. Outside a
        /// gratitude run it only records the host flag. In a run, hosts bind or rebind the slot and
        /// republish, while guests copy the room total. hostReturned means this client was a guest
        /// in the same room and is now host: the room value becomes the local total, marked dirty
        /// on a bound slot or held as gratitudeMigrationTotal until a slot binds.
        /// </summary>
        private void SyncGratitude()
        {
            bool shop = IsGratitudeRun();
            object room = Networked ? PhotonNetwork.CurrentRoom : null;
            int sceneHandle = SceneManager.GetActiveScene().handle;
            // A new scene handle means a different loaded scene instance, so cues from the earlier
            // one are dropped.
            if (cueSceneHandle != sceneHandle) { cueSceneHandle = sceneHandle; ClearGratitudeCues(); }
            bool roomChanged = !ReferenceEquals(room, gratitudeRoom);
            bool host = Host;
            bool hostReturned = !roomChanged && !gratitudeHost && host && Networked;
            if (roomChanged)
            {
                gratitudeRoom = room;
                ClearGratitudeCues();
                // Never let a stale host ledger become the total for a guest's different room.
                if (!host || (!gratitudeHost && !gratitudeLoaded)) ResetGratitudeRuntime();
            }
            if (!shop)
            {
                // The host flag is still tracked outside a run, so the next run can detect a guest
                // that became host.
                gratitudeInRun = false; gratitudeHost = host; ClearGratitudeCues();
                return;
            }
            if (host)
            {
                string name = CurrentGratitudeSave(true);
                long value;
                if (hostReturned && ReadGratitudeRoom(out value))
                {
                    if (BindGratitude(name))
                    {
                        gratitudeSpent = value;
                        gratitudeDirty = true;
                    }
                    else
                    {
                        gratitudeSpent = value; gratitudeUnboundSpent = 0;
                        gratitudeMigrationTotal = value;
                    }
                    PublishGratitude();
                }
                else if (!gratitudeLoaded || (!string.IsNullOrEmpty(name) && name != gratitudeSave))
                {
                    // Binds when nothing is loaded yet or the game's slot has changed; it
                    // publishes only after a successful bind.
                    if (BindGratitude(name)) PublishGratitude();
                }
                else if (roomChanged || !gratitudeInRun) PublishGratitude();
            }
            else
            {
                long value;
                // Guests take the room property as the total and keep their previous value when it
                // is missing or invalid.
                if (ReadGratitudeRoom(out value)) gratitudeSpent = value;
            }
            // These flags record this call's state; the next call compares against them to detect
            // a run start or a host change.
            gratitudeInRun = true; gratitudeHost = host;
        }

        /// <summary>
        /// Returns the amount to credit for a checkout. This is the game's own shop cost, read by
        /// reflection through gratitudeShopCost and multiplied by 1000, when that cost is positive
        /// and small enough that the product stays within int. Otherwise it is the haul passed in.
        /// Example: a cost of 12 gives 12000; a cost of 0, or an exception from the call, falls
        /// back to haulDollars.
        /// </summary>
        private int QuoteGratitudeCheckout(int haulDollars)
        {
            int native = haulDollars;
            try
            {
                if (gratitudeShopCost != null)
                {
                    int cost = Convert.ToInt32(gratitudeShopCost.Invoke(null, null));
                    if (cost > 0 && cost <= int.MaxValue / 1000) native = cost * 1000;
                }
            }
            catch (Exception issue) { WarnGratitude(issue); }
            Logger.LogInfo("Fenrolio gratitude checkout quote: native=$" + native + " extraction haul=$" + haulDollars);
            return native;
        }

        /// <summary>
        /// On the host, adds a checkout to the total, publishes it, and schedules a celebration
        /// when the chance from ChanceFor rises. SyncGratitude runs first so the binding and room
        /// state are current. If the slot still isn't bound, the dollars also go into
        /// gratitudeUnboundSpent so BindGratitude can add them once a slot binds. The dirty flag
        /// means the amount lasts only if the game later saves.
        /// </summary>
        private void RecordGratitudeCheckout(int dollars)
        {
            if (dollars <= 0 || !Host) return;
            try
            {
                SyncGratitude();
                string name = CurrentGratitudeSave();
                if (!gratitudeLoaded || gratitudeSave != name) BindGratitude(name);
                int previousChance = ChanceFor(gratitudeSpent);
                gratitudeSpent = AddSpending(gratitudeSpent, dollars);
                if (gratitudeLoaded && gratitudeSave == CurrentGratitudeSave())
                    gratitudeDirty = true;
                else { gratitudeUnboundSpent = AddSpending(gratitudeUnboundSpent, dollars); Logger.LogWarning("Fenrolio gratitude: checkout awaiting native save slot"); }
                int chance = ChanceFor(gratitudeSpent);
                PublishGratitude(); PublishCheckoutNotice(dollars);
                Logger.LogInfo("Fenrolio gratitude checkout: +$" + dollars + " total=$" + gratitudeSpent + " chance=" + chance + "%");
                if (chance > previousChance)
                {
                    // The start time is a short lead on Clock, or at least 3 s (or the driver's
                    // after-purchase delay) when a driver exists. It is then pushed past the
                    // active cue and every queued cue, each plus 0.25 s, so celebrations don't
                    // overlap. Example: Clock 100, offline, no driver gives 100.15; a queued cue
                    // at 101 with Duration 8 moves it to 109.25.
                    double when = Clock + (Networked ? 0.7 : 0.15);
                    if (driver) when = Clock + Math.Max(3.0, driver.GratitudeAfterPurchaseDelay());
                    if (gratitudeActiveCue != null) when = LaterGratitudeTime(when, gratitudeActiveCue.At + gratitudeActiveCue.Duration + 0.25);
                    foreach (GratitudeCue queued in gratitudeCues)
                        when = LaterGratitudeTime(when, queued.At + queued.Duration + 0.25);
                    // Unlock marks the first rise from a zero chance. Scene and Visit tie the cue
                    // to this shop visit so CueInShop can discard it anywhere else.
                    var cue = new GratitudeCue {
                        Id = Guid.NewGuid().ToString("N"), Scene = SceneManager.GetActiveScene().name,
                        Visit = Visit(), At = when, Chance = chance, Unlock = previousChance == 0
                    };
                    EnqueueGratitudeCue(cue);
                    // Guests receive the same Id, so a copy of this cue that later arrives through
                    // the room snapshot is skipped.
                    if (Networked)
                        PhotonNetwork.RaiseEvent(GratitudeEvent, new object[] {
                            GratitudeMarker, cue.Id, cue.Scene, cue.Visit, cue.At, cue.Chance, cue.Unlock
                        }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                }
            }
            catch (Exception issue) { WarnGratitude(issue); }
        }
        /// <summary>
        /// Returns the later of two times, taking a non-negative Elapsed(a, b) to mean a is at or
        /// after b.
        /// </summary>
        private static double LaterGratitudeTime(double a, double b) { return Elapsed(a, b) >= 0 ? a : b; }

        /// <summary>
        /// Ignores any Id seen before, whether it came from local scheduling, the event or the
        /// snapshot. The queue is then kept ordered by start time so TickGratitude can always take
        /// entry 0. Ids stay in gratitudeCueIds after their cue ends, until ClearGratitudeCues, so
        /// a stale snapshot can't replay a finished cue.
        /// </summary>
        private void EnqueueGratitudeCue(GratitudeCue cue)
        {
            if (!gratitudeCueIds.Add(cue.Id)) return;
            gratitudeCues.Add(cue);
            gratitudeCues.Sort((a, b) => Elapsed(a.At, b.At).CompareTo(0));
            Logger.LogInfo("Fenrolio gratitude queued celebration: " + cue.Chance + "% unlock=" + cue.Unlock);
        }

        /// <summary>
        /// Guest side of the celebration event. It accepts the event only from the current master
        /// client, and only with exactly the seven fields in the shape RecordGratitudeCheckout
        /// sends. The scene name and visit number must also match, with a gratitude shop open.
        /// </summary>
        private void ReceiveGratitudeCelebration(EventData ev)
        {
            if (!Networked || Host || PhotonNetwork.MasterClient == null || ev.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            object[] data = ev.CustomData as object[];
            if (data == null || data.Length != 7 || (data[0] as string) != GratitudeMarker ||
                !(data[1] is string) || !(data[2] is string) || !(data[3] is int) ||
                !(data[4] is double) || !(data[5] is int) || !(data[6] is bool)) return;
            if ((string)data[2] != SceneManager.GetActiveScene().name || (int)data[3] != Visit() || !IsGratitudeShop()) return;
            // at is how far Clock has passed the cue's start. A cue that starts more than an hour
            // ahead, has already outlived its length, or has a chance outside 10–30 in even steps
            // is dropped. The length is FestivalLights.ShowDuration for 30%, 12 s for an unlock
            // and 8 s otherwise.
            double at = Elapsed(Clock, (double)data[4]); int chance = (int)data[5]; bool unlock = (bool)data[6];
            if (double.IsNaN(at) || double.IsInfinity(at) || at < -3600 ||
                at >= (chance == 30 ? FestivalLights.ShowDuration : unlock ? 12f : 8f) || chance < 10 || chance > 30 || chance % 2 != 0) return;
            EnqueueGratitudeCue(new GratitudeCue { Id = (string)data[1], Scene = (string)data[2], Visit = (int)data[3], At = (double)data[4], Chance = chance, Unlock = unlock });
        }

        /// <summary>
        /// Returns the driver's visit time until which gratitude activity keeps it busy. This is
        /// the end of a 13 s group dance that started up to 13 s ago or starts within 1 s, and the
        /// end of each in-shop cue, each plus 0.25 s. Example: VisitElapsed 40 and a cue starting 5
        /// s from now with Duration 8 give 53.25.
        /// </summary>
        private double GratitudeReservedThrough(NPCDriver npcDriver)
        {
            double until = npcDriver.VisitElapsed;
            double group = Elapsed(Clock, npcDriver.GroupDanceAt);
            if (group >= -1 && group < 13) until = Math.Max(until, npcDriver.VisitElapsed + 13 - group + 0.25);
            if (gratitudeActiveCue != null && CueInShop(gratitudeActiveCue))
                until = Math.Max(until, npcDriver.VisitElapsed + Elapsed(gratitudeActiveCue.At, Clock) + gratitudeActiveCue.Duration + 0.25);
            foreach (GratitudeCue cue in gratitudeCues)
                if (CueInShop(cue)) until = Math.Max(until, npcDriver.VisitElapsed + Elapsed(cue.At, Clock) + cue.Duration + 0.25);
            return until;
        }

        /// <summary>
        /// Shares queued cues through the GratitudeCueKey room property. Its text is applied plus
        /// '#', followed by ';'-separated 'id,at,chance,unlock' entries. Every client merges the
        /// entries whose prefix matches its own applied value, using the same range checks as the
        /// event path, so a client that missed the event still catches up. The host then
        /// republishes the playing and queued cues for this shop.
        /// </summary>
        private void SyncGratitudeCueSnapshot()
        {
            if (!Networked || !driver || string.IsNullOrEmpty(applied) || !IsGratitudeShop() ||
                localShopScene != SceneManager.GetActiveScene().handle) return;
            object raw;
            string prefix = applied + "#";
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GratitudeCueKey, out raw))
            {
                string snap = raw as string;
                if (!string.IsNullOrEmpty(snap) && snap.StartsWith(prefix, StringComparison.Ordinal))
                    foreach (string item in snap.Substring(prefix.Length).Split(';'))
                    {
                        // Malformed entries are skipped one at a time, so one bad item doesn't
                        // drop the rest.
                        var parts = item.Split(','); double at;
                        if (parts.Length != 4 || !double.TryParse(parts[1], NumberStyles.Float, CI, out at) ||
                            double.IsNaN(at) || double.IsInfinity(at)) continue;
                        int chance; if (!int.TryParse(parts[2], out chance)) continue;
                        bool unlock = parts[3] == "1";
                        if (chance < 10 || chance > 30 || chance % 2 != 0) continue;
                        double elapsed = Elapsed(Clock, at);
                        if (elapsed < -3600 || elapsed >= (chance == 30 ? FestivalLights.ShowDuration : unlock ? 12f : 8f)) continue;
                        // Entries carry no scene or visit, so restored cues take this client's
                        // current ones.
                        if (!gratitudeCueIds.Contains(parts[0])) EnqueueGratitudeCue(new GratitudeCue { Id = parts[0], At = at, Chance = chance, Unlock = unlock, Visit = Visit(), Scene = SceneManager.GetActiveScene().name });
                    }
            }
            if (!Host) return;
            var live = new List<string>();
            // The active cue is listed only while it is still within its Duration;
            // StartGratitudeCue's age argument lets a receiver start it part way through.
            if (gratitudeActiveCue != null && CueInShop(gratitudeActiveCue) && Elapsed(Clock, gratitudeActiveCue.At) < gratitudeActiveCue.Duration) live.Add(EncodeGratitudeCue(gratitudeActiveCue));
            foreach (GratitudeCue cue in gratitudeCues) if (CueInShop(cue)) live.Add(EncodeGratitudeCue(cue));
            string snapshot = prefix + string.Join(";", live.ToArray());
            // An unchanged snapshot isn't sent again, which avoids a room property update on every
            // 0.25 s sync.
            if (snapshot == lastCueSnapshot) return;
            lastCueSnapshot = snapshot;
            var properties = new ExitGames.Client.Photon.Hashtable();
            properties[GratitudeCueKey] = snapshot;
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }

        /// <summary>
        /// 'R' round-trip formatting keeps the start time exact, so every client computes the same
        /// age from it.
        /// </summary>
        private static string EncodeGratitudeCue(GratitudeCue cue) { return cue.Id + "," + cue.At.ToString("R", CI) + "," + cue.Chance.ToString(CI) + "," + (cue.Unlock ? "1" : "0"); }
        /// <summary>
        /// Undoes ducking. Each source is restored only if its volume is still within 0.002 of the
        /// ducked quarter level, so a volume changed by something else in the meantime is left
        /// alone. Resetting nextRadioScan lets the next ducking pass scan at once.
        /// </summary>
        private void RestoreRadioVolume()
        {
            foreach (KeyValuePair<AudioSource, float> item in duckedRadio)
                if (item.Key && Mathf.Abs(item.Key.volume - item.Value * 0.25f) < 0.002f) item.Key.volume = item.Value;
            duckedRadio.Clear();
            nextRadioScan = 0;
        }

        /// <summary>
        /// While celebration music, the first 65 s of a 30% cue, or the driver's group sound is
        /// playing in the shop, playing radio sources are held at a quarter of their baseline. They
        /// are restored once none of these is playing, and scans run at most every 0.15 s. A source
        /// already at baseline × 0.25 keeps its stored baseline, and any other volume is taken as a
        /// new baseline. Example: a radio at 0.8 is stored as 0.8 and set to 0.2; the next pass
        /// sees 0.2 and leaves it there.
        /// </summary>
        private void TickRadioDucking()
        {
            bool purchaseOwnsMusic = IsGratitudeShop() && ((gratitudeActiveCue != null && CelebrationGain > 0 &&
                ((gratitudeMusicSource && gratitudeMusicSource.isPlaying) ||
                (gratitudeActiveCue.Chance == 30 && Elapsed(Clock, gratitudeActiveCue.At) < 65))) ||
                (driver && driver.GroupSoundPlaying));
            if (!purchaseOwnsMusic)
            {
                if (duckedRadio.Count > 0) RestoreRadioVolume();
                return;
            }
            if (Time.unscaledTime < nextRadioScan) return;
            nextRadioScan = Time.unscaledTime + 0.15f;
            Component radio = FindRadio();
            if (!radio) return;
            foreach (AudioSource source in radio.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source || source == gratitudeMusicSource || !source.isPlaying) continue;
                float baseline;
                if (!duckedRadio.TryGetValue(source, out baseline) || Mathf.Abs(source.volume - baseline * 0.25f) > 0.002f) duckedRadio[source] = source.volume;
                source.volume = duckedRadio[source] * 0.25f;
            }
        }

        /// <summary>
        /// Drops all cue state: radio volumes, the cached snapshot (so the host sends a fresh one),
        /// the active cue's dance, the queue with its Id set, the notice, and the celebration
        /// music. Clearing the Id set allows the same Ids to be accepted again afterwards.
        /// </summary>
        private void ClearGratitudeCues()
        {
            RestoreRadioVolume(); lastCueSnapshot = null; smallUntil = 0; if (gratitudeActiveCue != null && gratitudeActiveCue.DanceDriver) gratitudeActiveCue.DanceDriver.CancelGratitudeDance();
            gratitudeCues.Clear(); gratitudeCueIds.Clear();
            gratitudeActiveCue = null; gratitudeNoticeUntil = 0;
            if (gratitudeMusicSource && gratitudeMusicSource.isPlaying) gratitudeMusicSource.Stop();
        }

        /// <summary>
        /// A cue belongs to the current shop only while a gratitude shop is open and both its scene
        /// name and visit number match the present ones.
        /// </summary>
        private bool CueInShop(GratitudeCue cue)
        {
            return IsGratitudeShop() && cue.Scene == SceneManager.GetActiveScene().name && cue.Visit == Visit();
        }

        /// <summary>
        /// Makes cue active; age is how late it starts. The notice start is moved back by age so
        /// its timer matches a client that started on time. The music (maxMusic for 30%, otherwise
        /// gratitudeMusic) seeks to the same age, and is skipped when the clip has already ended or
        /// CelebrationGain is not positive. Without a driver the volume stays 0 until TickGratitude
        /// raises it.
        /// </summary>
        private void StartGratitudeCue(GratitudeCue cue, float age)
        {
            gratitudeActiveCue = cue;
            gratitudeNotice = cue.Chance == 30 ? "MAXIMUM GRATITUDE" :
                cue.Unlock ? "SHOPKEEPER'S GRATITUDE UNLOCKED" : "SHOPKEEPER'S GRATITUDE  •  PERK UPGRADED";
            gratitudeNoticeStart = Time.unscaledTime - age;
            gratitudeNoticeUntil = gratitudeNoticeStart + cue.NoticeDuration;
            gratitudeNoticeUnlock = cue.Unlock; gratitudeNoticePercent = cue.Chance;
            AudioClip sound = cue.Chance == 30 ? maxMusic : gratitudeMusic;
            if (sound && age < sound.length && CelebrationGain > 0)
            {
                EnsureCelebrationAudio();
                gratitudeMusicSource.Stop(); gratitudeMusicSource.playOnAwake = false; gratitudeMusicSource.loop = false;
                gratitudeMusicSource.spatialBlend = 0.88f; gratitudeMusicSource.rolloffMode = AudioRolloffMode.Linear;
                gratitudeMusicSource.minDistance = 3.2f; gratitudeMusicSource.maxDistance = 19f;
                gratitudeMusicSource.dopplerLevel = 0f;
                gratitudeMusicSource.volume = driver ? CelebrationGain : 0f;
                if (driver) gratitudeMusicSource.transform.position = driver.transform.position + Vector3.up * 1.2f;
                gratitudeMusicSource.clip = sound;
                gratitudeMusicSource.time = Mathf.Clamp(age, 0, sound.length - 0.01f);
                gratitudeMusicSource.Play();
            }
            Logger.LogInfo("Fenrolio gratitude started celebration: " + cue.Chance + "%");
        }
        /// <summary>
        /// Creates the celebration audio source once, parented to the plugin's transform;
        /// StartGratitudeCue applies the same settings again before each play.
        /// </summary>
        private void EnsureCelebrationAudio()
        {
            if (gratitudeMusicSource) return;
            GameObject go = new GameObject("Fenrolio celebration audio");
            go.transform.SetParent(transform, false);
            gratitudeMusicSource = go.AddComponent<AudioSource>();
            gratitudeMusicSource.playOnAwake = false; gratitudeMusicSource.loop = false;
            gratitudeMusicSource.spatialBlend = 0.88f; gratitudeMusicSource.rolloffMode = AudioRolloffMode.Linear;
            gratitudeMusicSource.minDistance = 3.2f; gratitudeMusicSource.maxDistance = 19f;
            gratitudeMusicSource.dopplerLevel = 0f;
        }
        /// <summary>
        /// For a 30% cue, plays finalePop once Clock passes FestivalLights.FinaleAt after the cue's
        /// start, seeking in by how late the check runs. Without a driver it waits and checks
        /// again. Once a driver exists the flag is set before the clip checks, so a missing clip or
        /// a check that comes too late skips the sound for good. Playing it stops the concert music
        /// on the shared source.
        /// </summary>
        private void TickFinaleSound()
        {
            GratitudeCue cue = gratitudeActiveCue;
            if (cue == null || cue.Chance != 30 || cue.FinaleSoundPlayed) return;
            double elapsed = Elapsed(Clock, cue.At) - FestivalLights.FinaleAt;
            if (elapsed < 0 || !driver) return;
            cue.FinaleSoundPlayed = true;
            if (!finalePop || elapsed >= finalePop.length || CelebrationGain <= 0) return;
            EnsureCelebrationAudio();
            gratitudeMusicSource.Stop();
            gratitudeMusicSource.transform.position = driver.transform.position + Vector3.up * 1.2f;
            gratitudeMusicSource.volume = CelebrationGain; gratitudeMusicSource.clip = finalePop;
            gratitudeMusicSource.time = (float)elapsed; gratitudeMusicSource.Play();
        }

        /// <summary>
        /// Starts the dance on the current driver when the active cue isn't attached to it yet,
        /// which also covers a driver that appears or changes mid-cue, and passes the cue's start
        /// time. Outside the dance window nothing is attached.
        /// </summary>
        private void AttachGratitudeDance()
        {
            if (gratitudeActiveCue != null && driver && gratitudeActiveCue.DanceDriver != driver && CueInShop(gratitudeActiveCue))
            {
                double elapsed = Elapsed(Clock, gratitudeActiveCue.At);
                if (elapsed < 0 || elapsed >= gratitudeActiveCue.DanceDuration) return;
                gratitudeActiveCue.DanceStarted = true;
                gratitudeActiveCue.DanceDriver = driver;
                driver.StartGratitudeDance(gratitudeActiveCue.At, gratitudeActiveCue.Chance == 30, 1f, concertEffects.Value, concertStrobes);
            }
        }
        /// <summary>
        /// Once a second, compares the 30% concert music with the shared clock and seeks by sample
        /// when the drift is over 0.25 s. It skips the last 0.3 s of the clip. Example: at 44100 Hz
        /// and 20 s elapsed, a source at sample 870000 (about 19.73 s) is moved to sample 882000.
        /// </summary>
        private void SyncConcertMusic()
        {
            if (gratitudeActiveCue == null || gratitudeActiveCue.Chance != 30 || !gratitudeMusicSource || !gratitudeMusicSource.isPlaying) return;
            if (Time.unscaledTime < nextConcertSync) return;
            nextConcertSync = Time.unscaledTime + 1f;
            AudioClip clip = gratitudeMusicSource.clip; double elapsed = Elapsed(Clock, gratitudeActiveCue.At);
            if (!clip || clip != maxMusic || clip.samples <= 0 || elapsed < 0 || elapsed >= clip.length - 0.3f) return;
            if (Math.Abs(gratitudeMusicSource.timeSamples / (double)clip.frequency - elapsed) > 0.25)
                gratitudeMusicSource.timeSamples = Mathf.Clamp((int)(elapsed * clip.frequency), 0, clip.samples - 1);
        }

        /// <summary>
        /// Every 0.25 s it syncs the ledger and the cue snapshot. Each call ends the active cue
        /// once it leaves the shop or passes its Duration, and drops stale queued cues. It starts
        /// the first queued cue once its time arrives, building the HUD up to 0.8 s early. It then
        /// attaches the dance, keeps the music's volume and position on the driver, and runs
        /// concert sync, the finale, ducking and the HUD. Exceptions go to WarnGratitude, so one
        /// failure doesn't stop later calls.
        /// </summary>
        private void TickGratitude()
        {
            try
            {
                if (Time.unscaledTime >= gratitudeNextSync) { gratitudeNextSync = Time.unscaledTime + 0.25f; SyncGratitude(); SyncGratitudeCueSnapshot(); }
                if (gratitudeActiveCue != null && (!CueInShop(gratitudeActiveCue) || Elapsed(Clock, gratitudeActiveCue.At) >= gratitudeActiveCue.Duration))
                {
                    // An ordinary cue that ends in the shop leaves its dance running; a 30% cue,
                    // or a cue no longer in the shop, cancels it.
                    if (gratitudeActiveCue.DanceDriver && (gratitudeActiveCue.Chance == 30 || !CueInShop(gratitudeActiveCue)))
                        gratitudeActiveCue.DanceDriver.CancelGratitudeDance();
                    gratitudeActiveCue = null; gratitudeNoticeUntil = 0;
                    if (gratitudeMusicSource) gratitudeMusicSource.Stop();
                }
                gratitudeCues.RemoveAll(c => !CueInShop(c) || Elapsed(Clock, c.At) >= c.Duration);
                if (gratitudeActiveCue == null && gratitudeCues.Count > 0)
                {
                    GratitudeCue cue = gratitudeCues[0]; double elapsed = Elapsed(Clock, cue.At);
                    if (elapsed >= -0.8 && !gratitudeCanvas) EnsureGratitudeHud();
                    if (elapsed >= 0) { gratitudeCues.RemoveAt(0); StartGratitudeCue(cue, (float)elapsed); }
                }
                AttachGratitudeDance();
                if (gratitudeMusicSource && gratitudeActiveCue != null)
                {
                    gratitudeMusicSource.volume = driver ? CelebrationGain : 0;
                    if (driver) gratitudeMusicSource.transform.position = driver.transform.position + Vector3.up * 1.2f;
                }
                SyncConcertMusic(); TickFinaleSound(); TickRadioDucking();
                // The stats tab counts as open when the native stats screen was showing within the
                // last 0.15 s or Tab is held.
                gratitudeTab = Time.unscaledTime - gratitudeStatsSeen < 0.15f || TabHeld();
                UpdateGratitudeHud(); TickSmallNotice();
            }
            catch (Exception issue) { WarnGratitude(issue); }
        }

        /// <summary>
        /// Postfix on the native stats component. It keeps the instance and stamps
        /// gratitudeStatsSeen while the show timer, read by reflection, is positive; errors are
        /// ignored.
        /// </summary>
        public static void GratitudeStatsPostfix(Component __instance)
        {
            Plugin plugin = gratitudeOwner;
            if (!plugin || plugin.gratitudeShowTimer == null) return;
            try
            {
                plugin.gratitudeNativeStats = __instance;
                if (Convert.ToSingle(plugin.gratitudeShowTimer.GetValue(__instance)) > 0)
                    plugin.gratitudeStatsSeen = Time.unscaledTime;
            }
            catch { }
        }

        /// <summary>
        /// Reads Keyboard.current.tabKey.isPressed from the Input System by reflection, looking up
        /// the type only on the first call. It returns false when the type isn't loaded or any step
        /// fails.
        /// </summary>
        private bool TabHeld()
        {
            try
            {
                if (!keyboardChecked) { keyboardChecked = true; gratitudeKeyboard = AccessTools.TypeByName("UnityEngine.InputSystem.Keyboard"); }
                if (gratitudeKeyboard == null) return false;
                object current = gratitudeKeyboard.GetProperty("current", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                if (current == null) return false;
                object tab = gratitudeKeyboard.GetProperty("tabKey").GetValue(current, null);
                return tab != null && (bool)tab.GetType().GetProperty("isPressed").GetValue(tab, null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the exact Teko variable-weight SDF asset, then any loaded font whose name
        /// contains Teko, then the font of the first text under a StatsUI object; returns null when
        /// none is found.
        /// </summary>
        private TMP_FontAsset FindGratitudeFont()
        {
            TMP_FontAsset fallback = null;
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (TMP_FontAsset font in fonts)
                if (font && font.name.IndexOf("Teko", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (font.name.Equals("Teko-VariableFont_wght SDF 1", StringComparison.OrdinalIgnoreCase)) return font;
                    if (!fallback) fallback = font;
                }
            if (fallback) return fallback;
            Type statsType = AccessTools.TypeByName("StatsUI");
            Component stats = statsType == null ? null : Object.FindObjectOfType(statsType) as Component;
            if (stats) foreach (TMP_Text text in stats.GetComponentsInChildren<TMP_Text>(true)) if (text && text.font) return text.font;
            return null;
        }
    }
}

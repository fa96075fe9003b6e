/*
 * Runs a shop NPC whose placement the Photon host decides and every client rebuilds from an
 * encoded State string. Update resets on room or scene changes and looks for a shop anchor twice a
 * second. The host then finds floor for the NPC, publishes the state, and re-sends it until the
 * room property matches. Every client spawns or replaces the NPC when the state differs from the
 * one applied. Hits go to the master client, which debounces them and stores a time that all
 * clients read back. LateUpdate manages the nameplate, InstallGuardian wires reflective enemy
 * hooks, and OnDestroy undoes callbacks and patches.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PelbeTo {
    public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback {
        /// <summary>
        /// Nothing runs until prefab is loaded. The order matters: the room and scene reset runs
        /// before the throttled anchor scan, so a new room or scene never reuses the previous
        /// anchor or visit.
        /// </summary>
        void Update() {
            if (!prefab) return;
            TickGratitude();
            TickGuardian();
            // Valuable registration is retried at most once per second until it succeeds or is
            // marked failed.
            if (!valuableRegistered && !valuableFailed && Time.unscaledTime >= nextValuableScan) {
                nextValuableScan = Time.unscaledTime + 1f;
                TryRegisterValuable();
            }
            // Offline, room is null, so lastRoom stays null and only a change of scene handle
            // triggers the reset below.
            object room = Networked ? PhotonNetwork.CurrentRoom : null; bool host = Host;
            int sceneHandle = SceneManager.GetActiveScene().handle;
            if ((!ReferenceEquals(room, lastRoom) || sceneHandle != localShopScene)) {
                // Setting wasShop to false guarantees the next scan that finds an anchor counts as
                // changed and publishes afresh.
                ResetVisit(); wasShop = false; lastRoom = room; localVisit = int.MinValue;
                localShopScene = sceneHandle; nextScan = 0f;
            }
            if (Time.unscaledTime >= nextScan) {
                nextScan = Time.unscaledTime + 0.5f;
                // The cached anchor is kept while UsableShopAnchor accepts it; otherwise a new
                // search runs. Outside a shop visit the result is null.
                Component currentAnchor = IsShopVisit() ?
                    (UsableShopAnchor(anchor) ? anchor : FindShopAnchor()) : null;
                int visit = Visit();
                if (!currentAnchor) {
                    // When an anchor that was present disappears, the host sends an empty string
                    // and the visit state is cleared. localVisit still follows the current visit
                    // number.
                    if (wasShop && host) Send("");
                    if (wasShop || npc) ResetVisit();
                    wasShop = false;
                    localVisit = visit;
                    // This warning is throttled to once every 10 seconds while a shop visit has no
                    // anchor.
                    if (IsShopVisit() && Time.unscaledTime >= nextWarning) {
                        Logger.LogWarning("Fenrolio shop: waiting for active radio or extraction anchor after load");
                        nextWarning = Time.unscaledTime + 10f;
                    }
                } else {
                    // A change means entering the shop, a different anchor object, or a new visit
                    // number. Each of these clears the visit and republishes.
                    bool changed = (!wasShop || anchor != currentAnchor || localVisit != visit);
                    if (changed) {
                        ResetVisit(); wasShop = true; anchor = currentAnchor; localVisit = visit;
                        Logger.LogInfo("Fenrolio shop anchor: " + anchor.name + " (" +
                            anchor.GetType().Name + ") scene=" + anchor.gameObject.scene.name + " visit=" + visit);
                        if (host) Send("");
                    }
                    if (host && !wasHost && !changed) {
                        string existingRoom = RoomState(); State existing;
                        if (State.Parse(existingRoom, out existing) && existing.Visit == localVisit) published = existingRoom;
                    }
                }
                wasHost = host;
            }
            // From here on a live shop anchor is required; without one, any spawned NPC is
            // removed.
            if (!wasShop || !anchor) { if (npc) ClearNpc(); return; }
            if (host) {
                // With showing disabled, the host sets the "off" sentinel once, sends an empty
                // string and clears the NPC. While the room still holds a non-empty state, it
                // re-sends the empty string every 2 seconds.
                if (!show.Value) {
                    if (published != "off" || npc) {
                        published = "off"; Send(""); ClearNpc(); nextPublish = Time.unscaledTime + 2f; return;
                    }
                    if (Networked && !string.IsNullOrEmpty(RoomState()) && Time.unscaledTime >= nextPublish) {
                        Send(""); nextPublish = Time.unscaledTime + 2f;
                    }
                    return;
                }
                // When showing is switched back on, the sentinel is dropped and placement waits
                // another 0.5 seconds.
                if (published == "off") { published = null; readyAt = Time.unscaledTime + 0.5f; }
                // Placement is tried at most once per second until it succeeds. A success pushes
                // the next publish 2 seconds out.
                if (string.IsNullOrEmpty(published) && Time.unscaledTime >= readyAt && Time.unscaledTime >= nextPublish) {
                    nextPublish = Time.unscaledTime + 1f;
                    Vector3 p; float yaw;
                    if (FindPlacement(anchor, out p, out yaw)) {
                        // Epoch is stamped 2.0 ahead of the current Clock and Interval is fixed at
                        // 60. Both are encoded with the wave and dance settings.
                        State s = new State { Visit = localVisit, Position = p, Yaw = yaw,
                            Scale = NpcScale, Epoch = Clock + 2.0, Interval = 60f,
                            Wave = wave.Value, Dance = dance.Value };
                        published = s.Encode(); Send(published); nextPublish = Time.unscaledTime + 2f;
                        Logger.LogInfo("Host placement: " + p + " yaw=" + yaw + " level=" + localVisit + " scale=" + NpcScale);
                    } else if (Time.unscaledTime >= nextWarning) {
                        Logger.LogWarning("No clear floor on the selected counter side; retrying fixed extraction-side placement.");
                        nextWarning = Time.unscaledTime + 10f;
                    }
                }
                // While the room property differs from what the host published, the host re-sends
                // its string every 2 seconds.
                if (Networked && !string.IsNullOrEmpty(published) && RoomState() != published && Time.unscaledTime >= nextPublish) {
                    Send(published); nextPublish = Time.unscaledTime + 2f;
                }
            }
            // The host uses its own published string and does not wait for the room round trip;
            // clients read the room property. Nothing is shown unless the state parses, belongs to
            // this visit, and readyAt has passed.
            string state = host ? published : RoomState(); State current;
            if (!State.Parse(state, out current) || current.Visit != localVisit || Time.unscaledTime < readyAt) {
                if (npc) ClearNpc(); return;
            }
            // Any difference in the state string, such as position, scale or settings, rebuilds
            // the NPC from scratch. applied also becomes the prefix that TryHit requires on hit
            // strings.
            if (!npc || applied != state) {
                ClearNpc();
                npc = Instantiate(shopPrefab ? shopPrefab : prefab, current.Position, Quaternion.Euler(0, current.Yaw, 0));
                npc.name = "Fenrolio";
                // The NPC is moved into the anchor's scene so it belongs to that scene rather than
                // whichever scene is active.
                SceneManager.MoveGameObjectToScene(npc, anchor.gameObject.scene);
                npc.transform.localScale = Vector3.one * current.Scale;
                driver = npc.AddComponent<NPCDriver>(); driver.Volume = VoiceGain;
                driver.Initialize(dialogue, current);
                driver.InstallCollision(ReportHit);
                // nextFont is reset so LateUpdate tries to build a nameplate straight away.
                applied = state; nextFont = 0f;
                AttachGratitudeDance();
                Logger.LogInfo("Spawned synchronized Fenrolio at " + current.Position + " (host=" + host + ").");
            }
            if (driver) {
                driver.Volume = VoiceGain;
                // The host reads the waves once and caches them while they are non-empty. Clients
                // re-read them every frame and clear any armed extraction.
                if (host) {
                    if (string.IsNullOrEmpty(localWaves)) localWaves = ReadWaves();
                    driver.SetPurchaseWaves(localWaves, applied);
                }
                else {
                    armedExtraction = null; armedUntil = 0f;
                    localWaves = null; driver.SetPurchaseWaves(ReadWaves(), applied);
                }
                // The host trusts its own localHit and clients read the room property. Either
                // counts only when prefixed with the current applied state.
                string authoritative = host ? localHit : ReadHit();
                double hitAt;
                if (TryHit(authoritative, out hitAt)) driver.HitAt = hitAt;
                // The host also adopts a hit from the room property, but only when Elapsed says it
                // is later than lastHit or no hit was recorded yet.
                if (host && Networked && TryHit(ReadHit(), out hitAt) &&
                    (double.IsNaN(lastHit) || Elapsed(hitAt, lastHit) > 0)) {
                    lastHit = hitAt; localHit = ReadHit(); driver.HitAt = hitAt;
                }
                TickGroupDance();
            }
        }
        /// <summary>
        /// Offline, the hit exists only in localHit. Online it is the HitKey room property, which
        /// is null when absent or not a string.
        /// </summary>
        string ReadHit() {
            if (!Networked) return localHit; object raw;
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(HitKey, out raw) ? raw as string : null;
        }
        /// <summary>
        /// The hit format is "&lt;applied&gt;|&lt;time&gt;". With applied "S", the raw string
        /// "S|123.5" yields 123.5. "T|123.5", "S|NaN" or "S|abc" return false, and at becomes NaN.
        /// </summary>
        bool TryHit(string raw, out double at) {
            at = double.NaN;
            if (string.IsNullOrEmpty(applied) || string.IsNullOrEmpty(raw)) return false;
            string prefix = applied + "|";
            return raw.StartsWith(prefix, StringComparison.Ordinal) &&
                double.TryParse(raw.Substring(prefix.Length),
                    NumberStyles.Float | NumberStyles.AllowLeadingSign, CI, out at) &&
                !double.IsNaN(at) && !double.IsInfinity(at);
        }
        /// <summary>
        /// Collision callback. It ignores hits with no NPC, outside the shop, with no applied
        /// state, during a locked celebration, or within 0.65 seconds of the last request. Clients
        /// send the applied state with the request, so the master can reject hits aimed at an older
        /// NPC.
        /// </summary>
        void ReportHit() {
            if (!npc || !wasShop || string.IsNullOrEmpty(applied) ||
                (driver && driver.CelebrationLocked) || Time.unscaledTime < nextHitRequest) return;
            nextHitRequest = Time.unscaledTime + 0.65f;
            if (Host) { AcceptHit(); return; }
            PhotonNetwork.RaiseEvent(HitEvent, new object[] { HitMarker, applied },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        /// <summary>
        /// Events are dispatched by code. Guardian event failures are logged instead of
        /// propagating, and only the hit event needs the checks below.
        /// </summary>
        public void OnEvent(EventData ev) {
            if (ev.Code == RescueNoticeEvent) {
                ReceiveRescueNotice(ev);
                return;
            }
            if (ev.Code == CheckoutNoticeEvent) {
                ReceiveCheckoutNotice(ev);
                return;
            }
            if (ev.Code == GratitudeEvent) {
                ReceiveGratitudeCelebration(ev);
                return;
            }
            if (ev.Code == GuardianEvent) {
                try { OnGuardianEvent(ev); }
                catch (Exception e) { Logger.LogWarning("Fenrolio guardian event: " + e.Message); }
                return;
            }
            // The master only accepts when it is host, networked and has an NPC in the shop. The
            // payload must be exactly the marker plus the current applied state, and the sender
            // must still be in the room.
            if (ev.Code != HitEvent || !Host || !Networked || !npc || !wasShop) return;
            object[] p = ev.CustomData as object[];
            if (p == null || p.Length != 2 || p[0] as string != HitMarker || p[1] as string != applied) return;
            if (!PhotonNetwork.CurrentRoom.Players.ContainsKey(ev.Sender)) return;
            AcceptHit();
        }
        /// <summary>
        /// The debounce first folds a newer room hit into lastHit. It then rejects while
        /// Elapsed(now, lastHit) is under HitReactionDuration plus 0.35. For example, with a
        /// duration of 1.0 and an elapsed 1.2, 1.2 &lt; 1.35, so the hit is rejected.
        /// </summary>
        void AcceptHit() {
            if (!driver || !wasShop || string.IsNullOrEmpty(applied) || driver.CelebrationLocked) return;
            double now = Clock, active;
            if (TryHit(ReadHit(), out active) && (double.IsNaN(lastHit) || Elapsed(active, lastHit) > 0))
                lastHit = active;
            if (!double.IsNaN(lastHit) && Elapsed(now, lastHit) < driver.HitReactionDuration + 0.35) return;
            // When networked, the flinch is stamped 0.2 ahead of Clock, giving the room property
            // time to reach other clients before that moment. Offline it uses Clock directly.
            lastHit = now + (Networked ? 0.2 : 0.0);
            localHit = applied + "|" + lastHit.ToString("R", CI);
            driver.HitAt = lastHit;
            if (Networked) {
                ExitGames.Client.Photon.Hashtable extra = new ExitGames.Client.Photon.Hashtable(); extra[HitKey] = localHit;
                PhotonNetwork.CurrentRoom.SetCustomProperties(extra);
            }
            Logger.LogInfo("Fenrolio hit accepted; flinch at " + lastHit.ToString("R", CI));
        }
        /// <summary>
        /// The shop counter is the reference when found, otherwise the radio. Forward is flattened
        /// to horizontal and falls back to world forward when the reference points nearly straight
        /// up or down. right is the negated cross of up and forward, which gives (-1,0,0) for a
        /// forward of (0,0,1).
        /// </summary>
        bool FindPlacement(Component radio, out Vector3 result, out float angle) {
            Component counter = FindShopCounter();
            Transform reference = counter ? counter.transform : null;
            if (!reference) {
                reference = radio.transform;
                if (Time.unscaledTime >= nextWarning) {
                    Logger.LogWarning("ShopManager.extractionPoint unavailable; using radio-relative placement.");
                    nextWarning = Time.unscaledTime + 10f;
                }
            }
            Vector3 forward = Vector3.ProjectOnPlane(reference.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
            Vector3 right = -Vector3.Cross(Vector3.up, forward);
            angle = Quaternion.LookRotation(forward, Vector3.up).eulerAngles.y;
            float side = 1f;
            // Candidates are tried in order, each as an offset added to RightOffset and a depth
            // added to ForwardOffset. Any r below 0.20 is skipped. With a RightOffset of 0.1, the
            // first candidate gives 0.1 and is skipped, while the second gives 0.45 and is tested.
            float[] offsets = { 0f, .35f, .75f, 1.10f, 0f, .35f, .75f, 1.10f, -.35f, -.70f, 0f, .70f, 1.45f, 1.80f, 1.45f, -.95f, .35f };
            float[] depths  = { 0,0,0,0, .4f,.4f,.4f,.4f, 0,0, -.45f,-.45f, 0,.4f,-.45f, .85f,.85f };
            for (int candidate = 0; candidate < offsets.Length; candidate++) {
                float r = RightOffset + side * offsets[candidate];
                if (r * side < .20f) continue;
                Vector3 sample = reference.position + right * r + forward * (ForwardOffset + depths[candidate]);
                RaycastHit hit;
                // Ground is probed downward from 1.2 above the sample, first with the last
                // argument false, then true. A hit more than 2.5 vertically from the reference is
                // rejected.
                if (!TryStaticGround(sample + Vector3.up * 1.2f, 5f, .8f, null, null, out hit, false) &&
                    !TryStaticGround(sample + Vector3.up * 1.2f, 5f, .8f, null, null, out hit, true)) continue;
                if (Mathf.Abs(hit.point.y - reference.position.y) > 2.5f) continue;
                float scale = NpcScale;
                // A capsule scaled by NpcScale must be free of non-trigger colliders on all
                // layers. At scale 1 it spans 0.39 to 1.80 above the hit with radius 0.29. The
                // chosen point is lifted 0.025.
                if (Physics.CheckCapsule(hit.point + Vector3.up * (.32f*scale+.07f),
                    hit.point + Vector3.up * (1.73f*scale+.07f), .29f*scale, ~0, QueryTriggerInteraction.Ignore)) continue;
                result = hit.point + Vector3.up * .025f;
                Logger.LogInfo("Placement anchor: " + reference.name + " at " + reference.position +
                    "; right=" + r + ", front=" + (ForwardOffset + depths[candidate]));
                return true;
            }
            result = Vector3.zero; return false;
        }
        /// <summary>
        /// Camera.main wins if it is active. Otherwise the highest-depth active camera that renders
        /// to the screen rather than a texture is used, or null if there is none.
        /// </summary>
        internal static Camera PlayerCamera() {
            Camera main = Camera.main;
            if (main && main.isActiveAndEnabled) return main;
            Camera best = null;
            foreach (Camera c in Camera.allCameras) {
                if (c && c.isActiveAndEnabled && c.targetTexture == null && (!best || c.depth > best.depth)) best = c;
            }
            return best;
        }
        /// <summary>
        /// An exact name match returns immediately. Otherwise the first font whose name contains
        /// "Teko", ignoring case, is used, or null if there is none.
        /// </summary>
        TMP_FontAsset FindGameFont() {
            TMP_FontAsset fallback = null;
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) {
                if (!font || font.name.IndexOf("Teko", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (font.name.Equals("Teko-VariableFont_wght SDF 1", StringComparison.OrdinalIgnoreCase)) return font;
                if (!fallback) fallback = font;
            }
            return fallback;
        }
        void LateUpdate() {
            if (!npc || !driver) return;
            // Until a font is found, building is retried every 2 seconds. The plate is scaled so
            // the text width becomes 0.68 local units; a measured width of 5.44 gives a scale of
            // 0.125. It starts hidden.
            if (!nameplate && Time.unscaledTime >= nextFont) {
                nextFont = Time.unscaledTime + 2f; TMP_FontAsset font = FindGameFont();
                if (font) {
                    nameplate = new GameObject("Fenrolio Nameplate");
                    nameplate.transform.SetParent(npc.transform, false);
                    nameplate.transform.localPosition = new Vector3(0,1.28f,0);
                    nameplate.transform.localScale = Vector3.one*.12f;
                    nameText = nameplate.AddComponent<TextMeshPro>();
                    nameText.font=font; nameText.text="Fenrolio"; nameText.fontSize=3.1f;
                    nameText.alignment=TextAlignmentOptions.Center; nameText.color=Color.white;
                    nameText.outlineColor=Color.black; nameText.outlineWidth=.16f; nameText.enableWordWrapping=false;
                    nameText.rectTransform.sizeDelta=new Vector2(14,3); nameText.ForceMeshUpdate(true,true);
                    float w=nameText.textBounds.size.x; if(w>.001f) nameplate.transform.localScale=Vector3.one*(.68f/w);
                    nameplate.SetActive(false); Logger.LogInfo("Nameplate uses game font: "+font.name);
                }
            }
            if (!nameplate) return; Camera cam = PlayerCamera(); bool visible = false;
            // The plate is shown only when the target is 0.1 to 10 units away, in front of the
            // camera, and within 0.48 times the NPC scale of the view axis. The ray stops 0.1
            // short, and a hit on the NPC's own hierarchy does not block it.
            if (names.Value && cam) {
                Vector3 target = npc.transform.position + Vector3.up * 1.28f*npc.transform.localScale.y;
                Vector3 delta = target - cam.transform.position;
                float depth = Vector3.Dot(delta, cam.transform.forward);
                if(delta.sqrMagnitude<100f && delta.sqrMagnitude>.01f && depth>0 && (delta - cam.transform.forward*depth).magnitude<.48f*npc.transform.localScale.y){
                    RaycastHit blocker; visible=!Physics.Raycast(cam.transform.position,delta.normalized,out blocker,Mathf.Max(0,delta.magnitude-.1f),~0,QueryTriggerInteraction.Ignore)||(blocker.collider&&blocker.collider.transform.IsChildOf(npc.transform));
                }
                // A visible plate copies the camera orientation so it faces the player.
                if(visible) nameplate.transform.rotation=Quaternion.LookRotation(cam.transform.forward,cam.transform.up);
            }
            // SetActive is only called when visibility actually changes.
            if(nameplate.activeSelf!=visible) nameplate.SetActive(visible);
        }
        /// <summary>
        /// Static owner fields are cleared only when they point at this instance. The damage prefix
        /// is removed only for its own Harmony ID. Unload(false) leaves assets that were already
        /// loaded in place.
        /// </summary>
        void OnDestroy() {
            DestroyGratitude(); DestroyGuardian();
            if (callbackRegistered) PhotonNetwork.RemoveCallbackTarget(this);
            if (waveOwner == this) waveOwner = null; if (waveHarmony != null) waveHarmony.UnpatchSelf();
            if (impactOwner == this) impactOwner = null; if (impactHarmony != null) impactHarmony.UnpatchSelf();
            if (damageOwner == this) damageOwner = null;
            if (damageHarmony != null && damageMethod != null)
                damageHarmony.Unpatch(damageMethod, HarmonyPatchType.Prefix, "solralio.fenrolio.valuablevoice");
            ClearNpc(); if (bundle) bundle.Unload(false);
        }
        /// <summary>
        /// Binds the guardian settings and resolves game types by name. Missing Enemy, EnemyHealth,
        /// RunIsLevel, an int healthCurrent or Hurt(int, Vector3) throws into the outer catch,
        /// which marks the guardian unavailable. A failed Update patch is only logged, and
        /// availability stays true because it was set before the patch.
        /// </summary>
        void InstallGuardian() {
            guardianEnabled = Config.Bind("Guardian", "Enabled", true,
                "Host setting: rare customer rescue during normal levels.");
            guardianCooldown = Config.Bind("Guardian", "Cooldown Seconds", 120,
                new ConfigDescription("Host: shared cooldown after a rescue starts (default 120 seconds).",
                    new AcceptableValueRange<int>(0, 600)));
            try {
                guardianEnemyType = AccessTools.TypeByName("Enemy");
                guardianParentType = AccessTools.TypeByName("EnemyParent");
                guardianHealthType = AccessTools.TypeByName("EnemyHealth");
                guardianPlayerType = AccessTools.TypeByName("PlayerAvatar");
                guardianPlayerDead = guardianPlayerType == null ? null : OptionalGuardianField(guardianPlayerType, "deadSet");
                guardianGrabType = AccessTools.TypeByName("PhysGrabObject");
                Type semi = AccessTools.TypeByName("SemiFunc");
                guardianLevel = semi == null ? null : AccessTools.Method(semi, "RunIsLevel", Type.EmptyTypes);
                if (guardianEnemyType == null || guardianHealthType == null ||
                    guardianLevel == null) throw new InvalidOperationException("Enemy/EnemyHealth/RunIsLevel missing");
                guardianStateField = AccessTools.Field(guardianEnemyType, "CurrentState");
                guardianTargetField = OptionalGuardianField(guardianEnemyType, "TargetPlayerAvatar");
                guardianVisionField = OptionalGuardianField(guardianEnemyType, "Vision");
                guardianHpField = AccessTools.Field(guardianHealthType, "healthCurrent");
                guardianHurt = AccessTools.Method(guardianHealthType, "Hurt",
                    new[] { typeof(int), typeof(Vector3) });
                if (guardianHpField == null || guardianHpField.FieldType != typeof(int) || guardianHurt == null)
                    throw new InvalidOperationException("Expected native health API missing; guardian disabled safely");
                guardianOwner = this;
                guardianHarmony = new Harmony("solralio.fenrolio.guardian");
                guardianAvailable = true;
                try {
                    MethodInfo enemyUpdate = AccessTools.Method(guardianEnemyType, "Update", Type.EmptyTypes);
                    if (enemyUpdate != null) {
                        guardianHarmony.Patch(enemyUpdate,
                            postfix: new HarmonyMethod(typeof(Plugin), "GuardianEnemyUpdate"));
                        Logger.LogInfo("Fenrolio guardian: native Enemy.Update observer restored.");
                    }
                } catch (Exception updateEx) {
                    Logger.LogWarning("Fenrolio guardian Update hook unavailable; scan remains active: " + updateEx.Message);
                }
                InstallGuardianThreatHooks();
                Logger.LogInfo("Fenrolio guardian: aggro observer, fallback scan and native Hurt(int, Vector3) ready; rescue voice=" +
                    (dialogue[9] ? "loaded" : "optional/missing"));
            } catch (Exception e) {
                guardianAvailable = false;
                Logger.LogWarning("Fenrolio guardian unavailable: " + e.Message);
            }
        }
        /// <summary>
        /// Any failure while invoking RunIsLevel is treated as not in a level.
        /// </summary>
        bool GuardianInLevel() {
            try { return guardianLevel != null && (bool)guardianLevel.Invoke(null, null); }
            catch { return false; }
        }
        /// <summary>
        /// Per-visit tracking is always cleared. guardianLast returns to NaN only when the room
        /// changes, so it survives scene and visit changes within one room.
        /// </summary>
        void ResetGuardian(bool roomChanged) {
            if (guardianActor) Destroy(guardianActor.gameObject);
            guardianActor = null; guardianVictim = null; guardianStruck = false;
            guardianChases.Clear(); guardianThreats.Clear(); guardianLastPursuit.Clear();
            guardianProbes.Clear(); guardianLastId = null;
            guardianNearbyPlayers = new UnityEngine.Object[0];
            guardianPlayersRefresh = 0f; guardianScanNext = 0f;
            guardianObservedAt.Clear();
            if (roomChanged) guardianLast = double.NaN;
        }
        /// <summary>
        /// Guardian state is reset whenever the room object, the active scene handle or the visit
        /// number differs from the last seen values.
        /// </summary>
        void SyncGuardianContext() {
            object room = Networked ? PhotonNetwork.CurrentRoom : null;
            int scene = SceneManager.GetActiveScene().handle, visit = Visit();
            if (!ReferenceEquals(room, guardianRoom) || scene != guardianScene || visit != guardianVisit) {
                ResetGuardian(!ReferenceEquals(room, guardianRoom));
                guardianRoom = room; guardianScene = scene; guardianVisit = visit;
            }
        }
        /// <summary>
        /// This is a static Harmony postfix routed through guardianOwner. It only acts on the host
        /// with the guardian enabled and a positive chance, and it logs the first failure once.
        /// </summary>
        public static void GuardianEnemyUpdate(Component __instance) {
            Plugin p = guardianOwner; if (!p || !p.guardianAvailable || !p.Host || !__instance ||
                !p.guardianEnabled.Value || p.EffectiveGuardianChance <= 0) return;
            try {
                p.ObserveGuardianChase(__instance);
            }
            catch (Exception e) {
                if (!p.guardianWarned) { p.guardianWarned = true; p.Logger.LogWarning("Fenrolio guardian native observer: " + e); }
            }
        }
        /// <summary>
        /// Only these exact, case-sensitive state names count as a chase.
        /// </summary>
        static bool ChaseState(string name) {
            return name == "Chase" || name == "ChaseBegin" || name == "ChaseSlow" || name == "ChaseTowards" ||
                name == "ChaseNavmesh" || name == "AttackPlayer" || name == "TargetPlayer" ||
                name == "GoToPlayerAngry" || name == "MoveToPlayer" || name == "PlayerGoTo" ||
                name == "GotoPlayer";
        }
        /// <summary>
        /// These are specific enemy kind and state pairs; the tricycle matches any state starting
        /// with "BellRing".
        /// </summary>
        static bool WeakGuardianState(string kind, string state) {
            return (kind == "EnemyTricycle" && state.StartsWith("BellRing", StringComparison.Ordinal)) ||
                (kind == "EnemyAnimal" && state == "WreakHavoc") ||
                (kind == "EnemyGnome" && state == "NoticeDelay") ||
                (kind == "EnemyHeartHugger" && (state == "Lure" || state == "LureStart"));
        }
        /// <summary>
        /// The checks run in order: a species table match returns true, EnemyElsa and EnemyDuck
        /// return false, exact chase names return true, and an ending marker substring returns
        /// false. Only then do the attack prefixes and names apply. "AttackPlayer" is true,
        /// "AttackEnd" is false because of "end", and "MeleeSwing" is true.
        /// </summary>
        static bool GuardianControllerPursuit(Component controller, string state) {
            string kind = controller.GetType().Name; string[] known;
            if (GuardianSpeciesStates.TryGetValue(kind, out known) && Array.IndexOf(known, state) >= 0) return true;
            if (kind == "EnemyElsa" || kind == "EnemyDuck") return false;
            if (ChaseState(state)) return true;
            string lower = state.ToLowerInvariant();
            foreach (string marker in new[] { "end", "stop", "recover", "cooldown", "finish", "exit", "idle", "cancel", "return", "reset", "after", "done", "fail" })
                if (lower.Contains(marker)) return false;
            return lower.StartsWith("attack", StringComparison.Ordinal) ||
                lower.StartsWith("melee", StringComparison.Ordinal) ||
                lower.StartsWith("chargeattack", StringComparison.Ordinal) ||
                lower.StartsWith("lookunderattack", StringComparison.Ordinal) ||
                lower == "statebeforeattack" || lower == "playernotice" || lower == "playerspotted" ||
                lower == "gotoplayer" || lower == "runtoplayer" || lower == "grabplayer" ||
                lower == "playerpickup";
        }
    }
}

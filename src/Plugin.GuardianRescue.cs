/*
 * Adds a guardian rescue that drops onto enemies chasing players, plus the setup for a gratitude
 * progression that sets how often this happens. On the host, TickGuardian scans enemies every 0.2
 * s and passes each to ObserveGuardianChase. When that method sees a new chase, it rolls the
 * chance from ChanceFor, picks a ground point and facing, and packs a 13-entry payload.
 * StartGuardian spawns the guardian from that payload on the host. The same payload is raised to
 * other clients, and OnGuardianEvent checks it before calling StartGuardian. When the guardian's
 * age reaches its landing time, the host runs GuardianBlast once. InstallGratitude binds the
 * settings, preloads audio clips and patches stats-manager methods found by reflection.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Linq;
using TMPro;

namespace PelbeTo
{
    public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Host-side check for one enemy on each scan. At most one roll is made per chase episode,
        /// and the flag for that episode is only cleared after the enemy has stopped pursuing for
        /// GuardianRearmSeconds.
        /// </summary>
        private void ObserveGuardianChase(Component enemy)
        {
            if (!GuardianInLevel()) return;
            SyncGuardianContext();
            if (!enemy || !enemy.gameObject.activeInHierarchy) return;
            float now = Time.unscaledTime; float previous;
            // Per-enemy throttle on unscaled time, so calls less than 0.045 s apart are ignored.
            // The 0.2 s scan in TickGuardian normally passes it.
            if (guardianObservedAt.TryGetValue(enemy, out previous) && now - previous < 0.045f) return;
            guardianObservedAt[enemy] = now;
            // If the state field could not be resolved, state is "" and the Spawn/Despawn filter
            // below never applies.
            string state = guardianStateField == null ? "" : Convert.ToString(guardianStateField.GetValue(enemy));
            if (state == "Spawn" || state == "Despawn") return;
            // An enemy not seen before reads as not aggroed, because TryGetValue leaves the
            // default of false.
            bool aggroed; guardianChases.TryGetValue(enemy, out aggroed);
            string chaseDetail; bool pursuing = GuardianChasing(enemy, out chaseDetail);
            if (!pursuing)
            {
                // Re-arm. Once an aggroed enemy has gone GuardianRearmSeconds without pursuing,
                // its chase flag is cleared so a later chase can roll again. Every non-pursuing
                // call returns here either way.
                float lastPursuit; if (aggroed && guardianLastPursuit.TryGetValue(enemy, out lastPursuit) && now - lastPursuit >= GuardianRearmSeconds) guardianChases[enemy] = false; return;
            }
            // Refreshed on every pursuing call, including for enemies already aggroed, so the
            // re-arm timer counts from the last pursuit seen.
            guardianLastPursuit[enemy] = now;
            if (aggroed || !guardianEnabled.Value || EffectiveGuardianChance <= 0) return;
            // Only one guardian or pending victim can exist at a time.
            if (guardianActor || guardianVictim) return;
            // The cooldown is measured from the epoch of the last successful spawn, and NaN means
            // none has happened yet.
            if (!double.IsNaN(guardianLast) && Elapsed(Clock, guardianLast) < guardianCooldown.Value) return;
            // An enemy whose health component is missing, inactive or at 0 hp never triggers the
            // guardian.
            Component health = GuardianHealth(enemy); if (!health || !health.gameObject.activeInHierarchy || (int)guardianHpField.GetValue(health) <= 0) return;
            // The chase is marked before the roll, so a failed roll uses up this chase's chance
            // until the enemy re-arms.
            guardianChases[enemy] = true;
            // roll is 0–99. With effective = 16, rolls 0–15 pass, which is a 16% chance.
            int effective = EffectiveGuardianChance, roll = guardianRandom.Next(100);
            if (roll >= effective) return;
            string targetSource = "none";
            Component target=null;
            // If no target is found, the nearest player is used only for facing and the payload's
            // rescued view. If an exception is thrown, the spawn continues with no target.
            try { target=GuardianTarget(enemy,out targetSource); if(!target){target=NearestGuardianPlayer(enemy);targetSource=target?"nearest-attribution-only":"targetless-aggro";} }
            catch(Exception e) { Logger.LogWarning("Fenrolio guardian attribution skipped: "+e.Message); }
            Transform victimTransform=target?target.transform:null;
            Vector3? ground=GuardianGround(enemy.transform.position,enemy.transform,victimTransform);
            // If there is no floor under the enemy, the four cardinal points at ForwardOffset are
            // tried in order, and the first one accepted wins.
            if(!ground.HasValue) foreach(Vector3 direction in new[]{Vector3.forward,Vector3.back,Vector3.left,Vector3.right}){ ground=GuardianGround(enemy.transform.position+direction*ForwardOffset,enemy.transform,victimTransform); if(ground.HasValue) break; }
            if(!ground.HasValue) Logger.LogWarning("Fenrolio guardian: no accepted floor for "+enemy.name+"; using enemy position fallback.");
            // The facing is the flattened vector from the target to the landing point, or the
            // opposite of the enemy's facing when there is no target. If that vector is near zero
            // (target straight above d), normalized gives zero and world forward is used instead.
            Vector3 d=ground.HasValue?ground.Value:enemy.transform.position, forward=Vector3.ProjectOnPlane(target?d-target.transform.position:-enemy.transform.forward,Vector3.up).normalized; if(forward.sqrMagnitude<.5f) forward=Vector3.forward;
            // The parent chain is searched first, then children including inactive ones. A view id
            // of 0 in the payload means no enemy view.
            PhotonView enemyView=enemy.GetComponentInParent<PhotonView>(); if(!enemyView) enemyView=enemy.GetComponentInChildren<PhotonView>(true);
            int enemyViewId=enemyView?enemyView.ViewID:0;
            // The shared start time is set a little ahead of now. The larger lead when networked
            // gives the event time to reach other clients before the epoch.
            double epoch=Clock+(Networked?.18:.01); string id=Guid.NewGuid().ToString("N");
            // Example: launchSeconds = 1, clip 9 is 2 s long, clip 8 is 3 s long. Then impactAt =
            // max(1.45, 2.05) = 2.05 and landingAt = 2.05 + max(4, 3.05) = 6.05. A missing clip
            // adds 0.
            float launchSeconds=GuardianActor.DropDuration,
                impactAt=Mathf.Max(launchSeconds+.45f,dialogue[9]?dialogue[9].length+.05f:0f),
                landingAt=impactAt+Mathf.Max(4f,dialogue[8]?dialogue[8].length+.05f:0f);
            PhotonView victimView=target?target.GetComponentInParent<PhotonView>():null;
            // OnGuardianEvent depends on this exact order and these types: marker, id, scene,
            // visit, epoch, point, facing, enemy view, variant 0–4, the three timings, then the
            // rescued view.
            object[] data=new object[]{GuardianMarker,id,SceneManager.GetActiveScene().name,guardianVisit,epoch,d,forward,enemyViewId,guardianRandom.Next(5),launchSeconds,impactAt,landingAt,victimView?victimView.ViewID:0};
            // guardianStruck is reset so that TickGuardian runs the landing blast exactly once for
            // this spawn.
            guardianVictim=health; guardianStruck=false; StartGuardian(data,enemy.transform);
            // StartGuardian leaves guardianActor null if it fails. Returning here means a failed
            // spawn is not broadcast and does not start the cooldown.
            if(!guardianActor){ guardianVictim=null; return; }
            guardianLast=epoch;
            // Sent to others only, because the host has already spawned its own copy.
            if(Networked) PhotonNetwork.RaiseEvent(GuardianEvent,data,new RaiseEventOptions{Receivers=ReceiverGroup.Others},SendOptions.SendReliable);
            Logger.LogInfo("Fenrolio guardian rescue queued for "+enemy.name+"; view="+enemyViewId+"; targetSource="+targetSource);
        }
        /// <summary>
        /// Casts down through all layers, ignoring triggers. It keeps the nearest hit that faces up
        /// enough and is not a non-kinematic rigidbody (kinematic ones count only when
        /// allowKinematic is set). It also drops any hit on the given enemy or player or on objects
        /// of the enemy, player or grab types. It returns whether any hit was kept.
        /// </summary>
        private bool TryStaticGround(Vector3 origin,float distance,float minNormal,Transform enemy,Transform player,out RaycastHit result,bool allowKinematic=false)
        {
            float best=float.MaxValue; result=default;
            foreach(RaycastHit hit in Physics.RaycastAll(origin,Vector3.down,distance,~0,QueryTriggerInteraction.Ignore))
            {
                // RaycastAll results come in no set order, so the nearest hit is found by
                // comparing distances.
                if(!hit.collider||hit.distance>=best||hit.normal.y<minNormal) continue;
                Rigidbody body=hit.collider.attachedRigidbody; if(body&&!(allowKinematic&&body.isKinematic)) continue;
                Transform t=hit.collider.transform;
                if(enemy&&t.IsChildOf(enemy)||player&&t.IsChildOf(player)||(guardianEnemyType!=null&&hit.collider.GetComponentInParent(guardianEnemyType))||(guardianPlayerType!=null&&hit.collider.GetComponentInParent(guardianPlayerType))||(guardianGrabType!=null&&hit.collider.GetComponentInParent(guardianGrabType))) continue;
                best=hit.distance; result=hit;
            }
            return best<float.MaxValue;
        }
        private Vector3? GuardianGround(Vector3 point,Transform enemy,Transform player)
        {
            RaycastHit hit;
            // The casts start 0.75 above the point so a floor at foot level is still hit. A
            // minNormal of .55 rejects surfaces steeper than about 57°.
            if(TryStaticGround(point+Vector3.up*.75f,5f,.55f,enemy,player,out hit)) return hit.point;
            if(TryStaticGround(point+Vector3.up*.75f,5f,.55f,enemy,player,out hit,true)) return hit.point;
            // The passes go from strictest to loosest: static floors only, then kinematic bodies
            // as well, then a 12 m reach that is only used when an enemy transform is given.
            if(enemy&&TryStaticGround(point+Vector3.up*.75f,12f,.55f,enemy,player,out hit,true)) return hit.point;
            return null;
        }
        private void OnGuardianEvent(EventData ev)
        {
            // Runs on non-host clients only, and only accepts events sent by the current master
            // client while in a guardian level.
            if(!guardianAvailable||!Networked||Host||PhotonNetwork.MasterClient==null||ev.Sender!=PhotonNetwork.MasterClient.ActorNumber||!GuardianInLevel()) return;
            SyncGuardianContext();
            object[] d=ev.CustomData as object[];
            if(d==null||d.Length!=13||!(d[0] as string==GuardianMarker)||!(d[1] is string)||!(d[2] as string==SceneManager.GetActiveScene().name)||!(d[3] is int)||(int)d[3]!=guardianVisit||!(d[4] is double)||!(d[5] is Vector3)||!(d[6] is Vector3)||!(d[7] is int)||!(d[8] is int)||!(d[9] is float)||!(d[10] is float)||!(d[11] is float)||!(d[12] is int) ) return;
            float launch=(float)d[9],impact=(float)d[10],landing=(float)d[11];
            // These bounds mirror the host's timing rules. The 3.99 allows for float error around
            // the minimum 4 s gap, and landing is capped at 30 s.
            if(!(launch>=GuardianActor.DropDuration&&impact>=launch&&landing>=impact+3.99f&&landing<=30)) return;
            double age=Elapsed(Clock,(double)d[4]);
            // Events more than 3 s early, or arriving after the guardian would already have left,
            // are dropped. So are repeats of the last id, or any event while a guardian exists.
            if(double.IsNaN(age)||age<-3||age>landing+GuardianActor.ExitDuration||(string)d[1]==guardianLastId||guardianActor) return;
            Transform follow=null; int view=(int)d[7];
            PhotonView enemyView=view>0?PhotonView.Find(view):null;
            // The enemy is resolved from its view id so the guardian can follow it. If it cannot
            // be found, follow stays null.
            if(enemyView&&guardianEnemyType!=null){ Component c=enemyView.GetComponentInChildren(guardianEnemyType,true); if(!c) c=enemyView.GetComponentInParent(guardianEnemyType); if(c) follow=c.transform; }
            StartGuardian(d,follow); guardianLast=(double)d[4];
        }
        /// <summary>
        /// Builds the guardian from the payload. It uses the shop prefab when present, placed
        /// DropHeight above the ground point and facing the payload direction. An NPCDriver and a
        /// GuardianActor are attached, along with the payload timings and GuardianGround for ground
        /// probing. Any failure destroys the partial object and nulls guardianActor, which is what
        /// callers check.
        /// </summary>
        private void StartGuardian(object[] data,Transform follow)
        {
            GameObject go=null;
            try
            {
                Vector3 d=(Vector3)data[5],f=(Vector3)data[6];
                go=Instantiate(shopPrefab?shopPrefab:prefab,d+Vector3.up*GuardianActor.DropHeight,Quaternion.LookRotation(f));
                go.name="Fenrolio Guardian";
                SceneManager.MoveGameObjectToScene(go,SceneManager.GetActiveScene());
                go.transform.localScale=Vector3.one*NpcScale;
                // Every collider, including inactive children, is switched off so the guardian
                // body takes no part in collisions or raycasts.
                foreach(Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled=false;
                NPCDriver guardianDriver=go.AddComponent<NPCDriver>(); guardianDriver.Volume=VoiceGain;
guardianDriver.Initialize(dialogue,new State{Visit=guardianVisit,Epoch=(double)data[4],Scale=NpcScale,Dance=true,Wave=false});
                guardianDriver.SetGuardian((int)data[8],(float)data[9],(float)data[10],(float)data[11]);
                guardianActor=go.AddComponent<GuardianActor>();
                guardianActor.Initialize((double)data[4],d,f,follow,guardianDriver,GuardianGround,(float)data[9],(float)data[10],(float)data[11]);
                guardianActor.ParticleQuality=ParticleScale;
                PhotonView victimView=(int)data[12]>0?PhotonView.Find((int)data[12]):null;
                guardianDriver.AppreciationTarget=victimView?victimView.transform:null;
                // Offline with no rescued view, the nearest player becomes the appreciation target
                // instead.
                if(!Networked&&!guardianDriver.AppreciationTarget) guardianDriver.AppreciationTarget=NearestFestivalPlayer(d);
                guardianActor.FaceplantVoice=dialogue[11]; guardianActor.RescuedViewId=(int)data[12];
                // The id is stored only after the spawn succeeds, so a failed spawn does not block
                // a later copy of the same event.
                guardianLastId=(string)data[1];
            }
            catch(Exception e){ if(go)Destroy(go); guardianActor=null; Logger.LogWarning("Fenrolio guardian spawn failed: "+e.Message); }
        }
        /// <summary>
        /// Per-tick driver. Leaving the level resets all guardian state. Destroyed enemy keys are
        /// pruned every 10 s. The host scans for chases and runs the one-time landing, while
        /// clients only keep the voice volume current.
        /// </summary>
        private void TickGuardian()
        {
            if (!guardianAvailable || guardianLevel == null) return;
            SyncGuardianContext();
            if (!GuardianInLevel())
            {
                if (guardianActor || guardianChases.Count > 0 || guardianVictim) ResetGuardian(false);
                return;
            }
            if (Time.unscaledTime >= guardianPrune)
            {
                // Dead keys are gathered into a set first because entries cannot be removed while
                // a dictionary is being enumerated. Destroyed Unity objects test false.
                guardianPrune = Time.unscaledTime + 10f; var dead = new HashSet<Component>();
                foreach (var pair in guardianProbes) if (!pair.Key) dead.Add(pair.Key);
                foreach (var pair in guardianThreats) if (!pair.Key) dead.Add(pair.Key);
                foreach (var pair in guardianChases) if (!pair.Key) dead.Add(pair.Key);
                foreach (var pair in guardianLastPursuit) if (!pair.Key) dead.Add(pair.Key);
                foreach (var pair in guardianObservedAt) if (!pair.Key) dead.Add(pair.Key);
                foreach (Component key in dead) { guardianChases.Remove(key); guardianThreats.Remove(key); guardianLastPursuit.Remove(key); guardianProbes.Remove(key); guardianObservedAt.Remove(key); }
            }
            if (Host && guardianEnabled.Value && EffectiveGuardianChance > 0 && Time.unscaledTime >= guardianScanNext)
            {
                guardianScanNext = Time.unscaledTime + .2f;
                // Only the first scan exception is logged, so a repeating failure does not flood
                // the log.
                foreach (UnityEngine.Object value in FindObjectsOfType(guardianEnemyType)) { Component c = value as Component; if (!c) continue; try { ObserveGuardianChase(c); } catch(Exception e) { if(!guardianWarned){guardianWarned=true;Logger.LogWarning("Fenrolio guardian aggro scan: "+e);} } }
            }
            if(!guardianActor){ guardianVictim=null; return; }
            guardianActor.Driver.Volume=VoiceGain;
            if(!Host){ guardianVictim=null; return; }
            // Host only. Once Age reaches LandingAt, the visuals are prepared and the blast runs.
            // A rescue notice is published only if the direct victim was hit.
            if(!guardianStruck && guardianActor.Age>=guardianActor.LandingAt)
            {
                guardianStruck=true;
                try { guardianActor.PrepareLanding(); } catch(Exception e){ Logger.LogWarning("Fenrolio guardian landing visual: "+e.Message); }
                try { if(GuardianBlast(guardianActor.ImpactPoint)) PublishRescueNotice(guardianActor.RescuedViewId); }
                catch(Exception e){ Logger.LogWarning("Fenrolio guardian lethal hit failed: "+e.Message); }
                guardianVictim=null;
            }
        }
        /// <summary>
        /// Collects the victim and every active enemy within BlastRadius, using a squared-distance
        /// check. Enemies that are spawning or despawning, or that have no clear path at either of
        /// two heights, are left out. Each remaining one is hurt for its full current hp. The
        /// HashSet stops the victim being counted twice. The method returns whether the victim was
        /// among those damaged.
        /// </summary>
        private bool GuardianBlast(Vector3 center)
        {
            var hits=new HashSet<Component>(); float radiusSq=GuardianActor.BlastRadius*GuardianActor.BlastRadius;
            if(guardianVictim&&guardianVictim.gameObject.activeInHierarchy) hits.Add(guardianVictim);
            foreach(UnityEngine.Object v in FindObjectsOfType(guardianEnemyType))
            {
                Component c=v as Component; if(!c||!c.gameObject.activeInHierarchy||(c.transform.position-center).sqrMagnitude>radiusSq) continue;
                try
                {
                    string state=guardianStateField==null?"":Convert.ToString(guardianStateField.GetValue(c)); if(state=="Spawn"||state=="Despawn") continue;
                    // A clear path at either height is enough, so a low obstacle alone does not
                    // shield an enemy.
                    Vector3 p=c.transform.position; if(!GuardianClearPath(center+Vector3.up*.7f,p+Vector3.up*.7f)&&!GuardianClearPath(center+Vector3.up*1.2f,p+Vector3.up*1.2f)) continue;
                    Component h=GuardianHealth(c); if(h&&h.gameObject.activeInHierarchy) hits.Add(h);
                }
                catch(Exception e){ Logger.LogWarning("Fenrolio guardian enemy lookup failed: "+e.Message); }
            }
            int damaged=0; bool direct=false;
            foreach(Component c in hits)
            {
                if(!c||!c.gameObject.activeInHierarchy) continue;
                try
                {
                    // The damage equals the current hp, so the hit is always lethal. For example,
                    // hp 40 gives 40 damage. Health already at 0 is skipped.
                    int damage=(int)guardianHpField.GetValue(c); if(damage<=0) continue;
                    bool wasDirect=ReferenceEquals(c,guardianVictim); string name=c.name;
                    guardianHurt.Invoke(c,new object[]{damage,Vector3.down});
                    damaged++; if(wasDirect) direct=true; Logger.LogInfo("Fenrolio guardian native lethal hit, damage="+damage+" enemy="+name+" direct="+wasDirect);
                }
                catch(Exception e){ Logger.LogWarning("Fenrolio guardian individual lethal hit failed: "+e.Message); }
            }
            Logger.LogInfo("Fenrolio guardian blast: radius=12m native lethal hits="+damaged); return direct;
        }
        private void DestroyGuardian()
        {
            // Gives up ownership, removes its Harmony patches, then does a full reset.
            if(guardianOwner==this) guardianOwner=null;
            if(guardianHarmony!=null) guardianHarmony.UnpatchSelf();
            ResetGuardian(true);
        }
        private float CelebrationGain => celebrationAudio.Value ? .55f : 0f;
        /// <summary>
        /// Returns 0 below the unlock amount and 10 at the unlock. Each whole step past it adds 2,
        /// up to a cap of 30. Example: unlock plus 3.5 steps gives 10 + 2×3 = 16, and 10 or more
        /// steps give 30.
        /// </summary>
        private static int ChanceFor(long spent)
        {
            if(spent<GratitudeUnlock) return 0;
            return (int)Math.Min(30L,10L+2L*((spent-GratitudeUnlock)/GratitudeStep));
        }
        private int EffectiveGuardianChance=>ChanceFor(gratitudeSpent);
        private bool IsGratitudeShop()=>IsShopVisit();
        private bool IsGratitudeRun()=>IsGratitudeShop() || GuardianInLevel();
        private void InstallGratitude()
        {
            gratitudeHud=Config.Bind("Gratitude","Show TAB Progress",true,"Local setting: show the shared perk and next milestone with the stats/map screen.");
            // Clips are preloaded with LoadAudioData. A missing clip only logs a warning, and
            // later playback sees null.
            celebrationAudio=Config.Bind("Gratitude","Celebration Audio",true,"Local setting: enable celebration music, group dance music and finale cannon sounds."); gratitudeMusic=bundle.LoadAsset<AudioClip>("gratitude_sax");
            finalePop = bundle.LoadAsset<AudioClip>("finale_pop");
            if(finalePop) finalePop.LoadAudioData(); else Logger.LogWarning("Fenrolio: missing finale pop; rebuild the asset bundle.");
            maxMusic = bundle.LoadAsset<AudioClip>("gratitude_max");
            if(maxMusic) maxMusic.LoadAudioData(); else Logger.LogWarning("Fenrolio maximum gratitude: missing concert track; rebuild the asset bundle."); if(gratitudeMusic) gratitudeMusic.LoadAudioData(); else Logger.LogWarning("Fenrolio gratitude: missing saxophone clip; rebuild the asset bundle.");
            gratitudeOwner=this; gratitudeHarmony=new Harmony("solralio.fenrolio.gratitude");
            try
            {
                gratitudeStats=AccessTools.TypeByName("StatsManager");
                Type semi=AccessTools.TypeByName("SemiFunc"); gratitudeShopCost=semi==null?null:AccessTools.Method(semi,"ShopGetTotalCost",Type.EmptyTypes);
                int patches=0;
                // Patches every overload named SaveGame or LoadGame whose first parameter is a
                // string.
                if(gratitudeStats!=null) foreach(MethodInfo method in gratitudeStats.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance))
                {
                    ParameterInfo[] pr=method.GetParameters(); if(pr.Length==0 || pr[0].ParameterType!=typeof(string)) continue;
                    if(method.Name=="SaveGame"){gratitudeHarmony.Patch(method,postfix:new HarmonyMethod(typeof(Plugin),"GratitudeSavePostfix"));patches++;}
                    if(method.Name=="LoadGame"){gratitudeHarmony.Patch(method,prefix:new HarmonyMethod(typeof(Plugin),"GratitudeLoadPrefix"),postfix:new HarmonyMethod(typeof(Plugin),"GratitudeLoadPostfix"));patches++;}
                }
                if(gratitudeStats!=null)
                {
                    MethodInfo start=AccessTools.Method(gratitudeStats,"RunStartStats",Type.EmptyTypes);
                    if(start!=null){gratitudeHarmony.Patch(start,postfix:new HarmonyMethod(typeof(Plugin),"GratitudeResetPostfix"));patches++;}
                    // All non-generic SaveFileCreate overloads are patched.
                    foreach(MethodInfo method in gratitudeStats.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) if(method.Name=="SaveFileCreate" && !method.IsGenericMethod){gratitudeHarmony.Patch(method,postfix:new HarmonyMethod(typeof(Plugin),"GratitudeCreatePostfix"));patches++;}
                    MethodInfo nativeSave=AccessTools.Method(gratitudeStats,"SaveFileSave",Type.EmptyTypes);
                    if(nativeSave!=null){gratitudeHarmony.Patch(nativeSave,postfix:new HarmonyMethod(typeof(Plugin),"GratitudeNativeSavePostfix"));patches++;}
                }
                // The TAB postfix is only installed when both Update and the showTimer field
                // resolve. The log line then reports which hooks were found.
                Type statsUi=AccessTools.TypeByName("StatsUI"); if(statsUi!=null){ gratitudeShowTimer=AccessTools.Field(statsUi,"showTimer"); MethodInfo stats=AccessTools.Method(statsUi,"Update",Type.EmptyTypes); if(stats!=null && gratitudeShowTimer!=null) gratitudeHarmony.Patch(stats,postfix:new HarmonyMethod(typeof(Plugin),"GratitudeStatsPostfix")); } Logger.LogInfo("Fenrolio gratitude: native shop cost="+(gratitudeShopCost!=null)+", save/load hooks="+patches+", TAB native="+(gratitudeShowTimer!=null));
            }
            catch(Exception e) { WarnGratitude(e); }
        }
        /// <summary>
        /// Logs only the first gratitude error, through a once-only flag.
        /// </summary>
        private void WarnGratitude(Exception e){ if(!gratitudeWarned){gratitudeWarned=true;Logger.LogWarning("Fenrolio gratitude: "+e);} }
        /// <summary>
        /// Returns the current save name, or null when the stats type or instance is missing or
        /// destroyed. It also returns null when requireReady is set and saveFileReady is false, or
        /// when the name fails GratitudePath. A ready value that is not a bool is ignored.
        /// </summary>
        private string CurrentGratitudeSave(bool requireReady=false)
        {
            if(gratitudeStats==null) return null;
            object instance=Read(null,gratitudeStats,"instance"); if(instance==null||(instance is UnityEngine.Object && !(instance as UnityEngine.Object))) return null;
            if(requireReady){object ready=Read(instance,gratitudeStats,"saveFileReady"); if(ready is bool && !(bool)ready) return null;}
            string name=Read(instance,gratitudeStats,"saveFileCurrent") as string; if(GratitudePath(name)==null) return null;
            return name;
        }
        private static string GratitudePath(string name)
        {
            // Accept only one logical save directory. No traversal and no rooted path.
            if(string.IsNullOrEmpty(name)||name=="."||name==".."||name!=Path.GetFileName(name)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) return null;
            // Example: name "slot1" maps to
            // persistentDataPath/saves/slot1/fenrolio-gratitude-v1.txt.
            return Path.Combine(Application.persistentDataPath,"saves",name,"fenrolio-gratitude-v1.txt");
        }
        /// <summary>
        /// Saturating add for non-negative b. For example, a = long.MaxValue − 5 and b = 10 gives
        /// long.MaxValue instead of wrapping negative.
        /// </summary>
        private static long AddSpending(long a,long b){ return a>long.MaxValue-b?long.MaxValue:a+b; }
        /// <summary>
        /// Clears the spent totals, the migration and save state, the loaded and dirty flags, and
        /// pending cues. The sync timer is set to 0 so the next sync is due at once.
        /// </summary>
        private void ResetGratitudeRuntime(){ gratitudeSpent=0;gratitudeUnboundSpent=0;gratitudeMigrationTotal=null;gratitudeSave=null;gratitudeLoaded=false;gratitudeDirty=false;ClearGratitudeCues();gratitudeNextSync=0; }
    }
}

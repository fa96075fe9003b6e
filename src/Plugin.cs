/*
 * Runs as a BepInEx plugin that spawns a custom shop NPC and hooks the host game through Harmony.
 * Awake binds config entries, resolves game types by name, loads the asset bundle and voice clips,
 * installs each group of patches, then registers for Photon events. The patch handlers are static
 * and reach the live instance through static owner fields set at install time. Shop checkout is
 * watched in two steps: a click prefix arms one extraction point with a quoted dollar amount, and
 * a completion postfix consumes that arm to queue a purchase wave and record the spend.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PelbeTo
{
    [BepInPlugin("solralio.fenrolio", "Fenrolio", "0.5.22")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        private const string RoomKey="solralio.fenrolio.state.v16";
        private const string HitKey="solralio.fenrolio.hit.v16";
        private const string HitMarker="solralio.fenrolio.hit.request.v16";
        private const byte HitEvent=179;
        private const string WaveKey="solralio.fenrolio.waves.v17";
        /// <summary>
        /// Placement tuning for the spawned NPC: a uniform scale, plus sideways and forward offsets
        /// in metres and a yaw offset in degrees.
        /// </summary>
        private const float NpcScale=1.03f, RightOffset=2.1f, ForwardOffset=0.65f, FacingOffset=0f;
        const byte GuardianEvent=180;
        const string GuardianMarker="solralio.fenrolio.guardian.v5";
        const float GuardianRearmSeconds=8f;
        const string GratitudeKey="solralio.fenrolio.gratitude.v1";
        const byte GratitudeEvent=181;
        const string GratitudeMarker="solralio.fenrolio.gratitude.celebrate.v3";
        /// <summary>
        /// The gratitude thresholds are longs, so dollar totals can be compared against them
        /// without int overflow.
        /// </summary>
        const long GratitudeUnlock=200000, GratitudeStep=100000, GratitudeMax=1200000;
        const string GratitudeCueKey="solralio.fenrolio.celebration.timeline.v2";
        const float ParticleScale=1f;
        const string GroupKey="solralio.fenrolio.group.v1";
        const byte CheckoutNoticeEvent=182;
        const byte RescueNoticeEvent=183;
        ConfigEntry<bool> show, wave, names, dance, voiceEnabled;
        /// <summary>
        /// Voice volume is all-or-nothing: the toggle maps straight to a gain of 1 or 0, and there
        /// is no separate volume setting.
        /// </summary>
        float VoiceGain {get{return voiceEnabled.Value?1f:0f;}}
        bool valuableRegistered, valuableFailed;
        /// <summary>
        /// Harmony calls the patch handlers as static methods, so each hook group stores the plugin
        /// instance in its own static owner field. A handler that finds its owner null returns
        /// without doing anything.
        /// </summary>
        static Plugin damageOwner;
        Harmony damageHarmony, impactHarmony;
        static Plugin impactOwner;
        /// <summary>
        /// Holds the detector's impactHappened field, but only when that field exists and is a
        /// bool; otherwise it is left null.
        /// </summary>
        static FieldInfo nativeImpactFlag;
        Object figurineValuePreset;
        /// <summary>
        /// Wave schedule encoded as the applied key, a '|' separator, then comma-separated start
        /// times in seconds of visit time, as built in QueuePurchaseWave.
        /// </summary>
        string localWaves;
        MethodInfo damageMethod;
        bool damageWarning;
        float nextValuableScan;
        GameObject valuableTemplates;
        /// <summary>
        /// The one extraction point armed by the last accepted shop click. It stays valid until
        /// armedUntil, which is 45 seconds of unscaled time after that click.
        /// </summary>
        Component armedExtraction;
        float armedUntil;
        FieldInfo extractionIsShop;
        FieldInfo extractionHaul;
        FieldInfo extractionIsThief;
        Harmony waveHarmony; static Plugin waveOwner;
        bool extractionWarning;
        float nextHitRequest;
        AssetBundle bundle;
        GameObject prefab, shopPrefab, npc, nameplate;
        AudioClip clip;
        AudioClip[] dialogue;
        NPCDriver driver;
        Component anchor;
        Type radioType,shopType,runType;
        MethodInfo isShopMethod;
        float nextScan,readyAt,nextWarning,nextPublish,nextFont;
        string published,applied,localHit;
        object lastRoom;
        bool wasShop,wasHost,callbackRegistered;
        TextMeshPro nameText;
        /// <summary>
        /// Wave times are written with the "R" round-trip format in this culture, so every client
        /// parses the same doubles whatever its locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI=System.Globalization.CultureInfo.InvariantCulture;
        ConfigEntry<bool> guardianEnabled;
        ConfigEntry<int> guardianCooldown;
        Harmony guardianHarmony; static Plugin guardianOwner;
        Type guardianEnemyType,guardianHealthType,guardianPlayerType,guardianGrabType,guardianParentType;
        float guardianPlayersRefresh;
        FieldInfo guardianStateField,guardianHpField,guardianTargetField,guardianVisionField,guardianPlayerDead;
        MethodInfo guardianHurt,guardianLevel;
        bool guardianAvailable,guardianWarned;
        GuardianActor guardianActor;
        Component guardianVictim;
        bool guardianStruck;
        object guardianRoom;
        float guardianPrune,guardianScanNext;
        string guardianLastId;
        /// <summary>
        /// Maps enemy type names to the state names listed for each species; some species list more
        /// than one state.
        /// </summary>
        static readonly Dictionary<string,string[]> GuardianSpeciesStates=new Dictionary<string,string[]>{
            {"EnemyTricycle",new[]{"BellRing"}},{"EnemyAnimal",new[]{"WreakHavoc"}},
            {"EnemyGnome",new[]{"NoticeDelay"}},{"EnemyHeartHugger",new[]{"Lure","LureStart"}}};
        static readonly HashSet<string> GuardianVisionHunters=new HashSet<string>{"EnemyShadow"};
        ConfigEntry<bool> gratitudeHud, celebrationAudio;
        AudioClip gratitudeMusic, finalePop;
        AudioSource gratitudeMusicSource;
        Component gratitudeNativeStats;
        float gratitudeLayoutNext;
        Harmony gratitudeHarmony; static Plugin gratitudeOwner;
        Type gratitudeStats;
        MethodInfo gratitudeShopCost;
        FieldInfo gratitudeShowTimer;
        long gratitudeSpent,gratitudeUnboundSpent;
        /// <summary>
        /// Nullable, so "no value" can be told apart from a total of zero.
        /// </summary>
        long? gratitudeMigrationTotal;
        bool gratitudeDirty;
        int armedShopDollars;
        string gratitudeSave;
        object gratitudeRoom;
        bool gratitudeHost,gratitudeInRun,gratitudeTab,gratitudeWarned,gratitudeLoaded;
        string lastCueSnapshot;
        float nextRadioScan;
        GratitudeCue gratitudeActiveCue;
        string gratitudeNotice;
        float gratitudeNoticeUntil,gratitudeNextSync;
        GameObject gratitudeCanvas,gratitudePanelRoot,gratitudeNoticeRoot;
        TextMeshProUGUI gratitudePanelTitle,gratitudePanelChance,gratitudePanelNext,gratitudeNoticeTitle,gratitudeNoticeSub,gratitudeNoticeChance;
        CanvasGroup gratitudeNoticeFade;
        RectTransform gratitudePanelRect;
        TMP_FontAsset gratitudeFont;
        float gratitudeNoticeStart,gratitudeFontRetry;
        bool gratitudeNoticeUnlock;
        int gratitudeNoticePercent;
        float nextConcertSync;
        Type gratitudeKeyboard;
        bool keyboardChecked;
        ConfigEntry<bool> notifications, concertEffects, concertStrobes;
        AudioClip maxMusic, groupMusic;
        FieldInfo crouchFlag;
        Type festivalPlayerType;
        bool festivalWarned;
        float groupPoll,groupRefresh;
        TextMeshProUGUI smallNotice;
        string smallText;
        float smallUntil;

        /// <summary>
        /// Setup order matters: the asset bundle and clips must load before any hook is installed.
        /// Every failure path sets enabled to false and returns early, so no patches are applied
        /// and no Photon callback is registered.
        /// </summary>
        void Awake()
        {
            show=Config.Bind("NPC","Enabled",true,"Host setting: spawn Fenrolio in the shop for all players with the mod.");
            wave=Config.Bind("NPC","Wave Animation",true,"Host setting: greeting, purchase waves and rare idle waves; applied next shop visit.");
            names=Config.Bind("NPC","Name Display",true,"Local setting: show the overhead name when looking at him.");
            dance=Config.Bind("NPC","Dance Animation",true,"Host setting: synchronized occasional dance, applied next shop visit.");
            voiceEnabled=Config.Bind("Voice","Enabled",true,
                "Local setting: enable shopkeeper, figurine and guardian voice/impact sounds.");
            radioType=AccessTools.TypeByName("ShopRadio");
            shopType=AccessTools.TypeByName("ShopManager");
            runType=AccessTools.TypeByName("RunManager");
            Type semi=AccessTools.TypeByName("SemiFunc");
            if(semi!=null) isShopMethod=AccessTools.Method(semi,"RunIsShop",Type.EmptyTypes);
            if(radioType==null)Logger.LogWarning("ShopRadio unavailable; using shop extraction anchor.");
            // The bundle is read from the folder holding the plugin assembly, not from the game
            // directory.
            bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"fenrolioassets"));
            if(!bundle){Logger.LogError("Cannot load fenrolioassets.");enabled=false;return;}
            prefab=bundle.LoadAsset<GameObject>("fenrolio");
            shopPrefab=bundle.LoadAsset<GameObject>("fenrolio_shop");
            if(!shopPrefab) Logger.LogWarning("Shop leg rig unavailable; using intact original model.");
            clip=bundle.LoadAsset<AudioClip>("voice");
            if(!prefab||!clip){Logger.LogError("Asset bundle missing prefab or voice.");enabled=false;return;}
            clip.LoadAudioData();
            // Slot 0 reuses the main voice clip and slots 1 to 11 come from the bundle. Indices 1,
            // 2, 3, 5, 7, 8, 10 and 11 are required and disable the plugin when missing, while 4,
            // 6 and 9 may stay null.
            dialogue=new AudioClip[12]; dialogue[0]=clip;
            for(int i=1;i<dialogue.Length;i++){
                dialogue[i]=bundle.LoadAsset<AudioClip>("dialogue_"+i);
                if(dialogue[i])dialogue[i].LoadAudioData();
                else if(i<=3||i==5||i==7||i==8||i==10||i==11){Logger.LogError("Missing required dialogue_"+i+"; rebuild using the supplied WAVs.");enabled=false;return;}
            }
            // Each installer below handles its own failures, so a hook the game lacks leaves the
            // remaining features working.
            InstallValuableDamageVoice();
            InstallShopHitHooks();
            InstallPurchaseWave();
            InstallGratitude();
            InstallFestival();
            InstallGuardian();
            RemoveLegacySettings();
            TryRegisterValuable();
            // Registration comes last so Photon events are only delivered once every hook and
            // asset above is in place.
            PhotonNetwork.AddCallbackTarget(this);callbackRegistered=true;
            Logger.LogInfo("Fenrolio 0.5.22 ready; host placement and shared timeline enabled.");
        }
        /// <summary>
        /// Removes the listed retired keys from BepInEx's orphaned entries, reading them through
        /// the property or, failing that, the compiler backing field. The config file is saved only
        /// when at least one key was present, and any exception is logged as a warning rather than
        /// stopping startup.
        /// </summary>
        void RemoveLegacySettings(){
            try{
                PropertyInfo orphanProperty=AccessTools.Property(typeof(ConfigFile),"OrphanedEntries");
                FieldInfo orphanField=AccessTools.Field(typeof(ConfigFile),"<OrphanedEntries>k__BackingField");
                object value=orphanProperty!=null?orphanProperty.GetValue(Config,null):orphanField!=null?orphanField.GetValue(Config):null;
                var entries=value as System.Collections.IDictionary;
                // When neither member is found, nothing is removed and old entries stay on disk.
                if(entries==null){Logger.LogInfo("Fenrolio: legacy unbound settings ignored; recreate the config if old entries remain on disk.");return;}
                var removed=new HashSet<ConfigDefinition>{
                    new ConfigDefinition("NPC","Solo Group Dance Testing"),
                    new ConfigDefinition("NPC","Ambient Dialogue Frequency"),
                    new ConfigDefinition("Guardian","Detection Diagnostics"),
                    new ConfigDefinition("Guardian","Debug Chance Override"),
                    new ConfigDefinition("Guardian","Rescue Chance Percent"),
                    new ConfigDefinition("Voice","Voice Volume"),
                    new ConfigDefinition("Voice","Shopkeeper Voice Volume"),
                    new ConfigDefinition("Voice","Guardian Voice Volume"),
                    new ConfigDefinition("Effects","Particle Quality"),
                    new ConfigDefinition("Gratitude","TAB Vertical Offset"),
                    new ConfigDefinition("Gratitude","Celebration Music Volume"),
                };
                // Tracks whether any key was removed, so the file is not rewritten on every start.
                bool changed=false;
                foreach(ConfigDefinition definition in removed)
                    if(entries.Contains(definition)){entries.Remove(definition);changed=true;}
                if(changed)Config.Save();
            }catch(Exception e){Logger.LogWarning("Fenrolio: legacy settings ignored; optional config cleanup failed: "+e.Message);}
        }
        /// <summary>
        /// Looks up the checkout click, the completion method and three fields together. If any one
        /// is missing, nothing is patched, so a half-working observer can never play dialogue
        /// twice.
        /// </summary>
        void InstallPurchaseWave(){
            try{
                Type extraction=AccessTools.TypeByName("ExtractionPoint");
                MethodInfo click=extraction==null?null:AccessTools.Method(extraction,"OnShopClick",Type.EmptyTypes);
                MethodInfo completed=extraction==null?null:AccessTools.Method(extraction,"DestroyAllPhysObjectsInShoppingList",Type.EmptyTypes);
                extractionIsShop=extraction==null?null:AccessTools.Field(extraction,"isShop");
                extractionHaul=extraction==null?null:AccessTools.Field(extraction,"haulCurrent");
                extractionIsThief=extraction==null?null:AccessTools.Field(extraction,"isThief");
                if(click==null||completed==null||extractionIsShop==null||extractionHaul==null||extractionIsThief==null)
                {Logger.LogWarning("Fenrolio: native shop checkout API unavailable; extraction dialogue disabled to avoid duplicate playback.");return;}
                // The owner is set before patching so the handlers can run as soon as they are
                // attached; if patching throws, the catch unpatches this Harmony id and clears the
                // owner.
                waveOwner=this;waveHarmony=new Harmony("solralio.fenrolio.purchasewave");
                waveHarmony.Patch(click,prefix:new HarmonyMethod(typeof(Plugin),"ShopClickPrefix"));
                waveHarmony.Patch(completed,postfix:new HarmonyMethod(typeof(Plugin),"ShopCompletedPostfix"));
                Logger.LogInfo("Fenrolio: one-shot native shop extraction observer ready.");
            }catch(Exception e){if(waveHarmony!=null)waveHarmony.UnpatchSelf();waveOwner=null;Logger.LogWarning("Fenrolio native extraction observer unavailable: "+e.Message);}
        }
        /// <summary>
        /// Only the host observes checkouts, and only in the shop run. The isShop field is read
        /// last, after the null check, so a null point never reaches reflection.
        /// </summary>
        bool CanObserveExtraction(Component point)
        {
            return Host&&point!=null&&IsGratitudeShop()&&(bool)extractionIsShop.GetValue(point);
        }
        /// <summary>
        /// Arms an extraction point when a shop checkout is clicked. Clicks are ignored when the
        /// haul is zero or less, within 0.75 s of the last completed extraction, or repeated on the
        /// same point while it is still armed. For example, a click at t=10 arms until t=55, and a
        /// second click at t=20 on that point keeps the first quote.
        /// </summary>
        public static void ShopClickPrefix(Component __instance)
        {
            Plugin p=waveOwner;
            if(!p) return;
            try{if(!p.CanObserveExtraction(__instance))return;
                if((int)p.extractionHaul.GetValue(__instance)<=0)return;
                float now=Time.unscaledTime;
                if(now-p.lastExtractionAt<0.75f)return;
                if(p.armedExtraction==__instance&&now<p.armedUntil)return;
                p.armedExtraction=__instance;p.armedUntil=now+45f;
                // The dollar amount is quoted at click time and held until completion, because
                // completion records armedShopDollars instead of re-reading the haul.
                p.armedShopDollars=p.QuoteGratitudeCheckout((int)p.extractionHaul.GetValue(__instance));}
            catch(Exception e){p.WarnExtraction(e);}
        }
        /// <summary>
        /// Consumes the arm set by ShopClickPrefix once the shopping list is destroyed. Nothing is
        /// recorded when the completing point is not the armed one.
        /// </summary>
        public static void ShopCompletedPostfix(Component __instance, bool __runOriginal)
        {
            Plugin p=waveOwner;
            if(!p) return;
            try{if(!p.CanObserveExtraction(__instance)||p.armedExtraction!=__instance)return;
                bool recent=Time.unscaledTime<=p.armedUntil;
                // The arm is cleared before the remaining checks, so an expired or skipped
                // checkout cannot be consumed again later.
                p.armedExtraction=null;p.armedUntil=0f;
                // A late completion, a skipped original method or a thief extraction each consume
                // the arm without queuing a wave or recording spend.
                if(!recent||!__runOriginal||(bool)p.extractionIsThief.GetValue(__instance))return;
                // Stamping the completion time starts the 0.75 s window in which new clicks are
                // ignored.
                p.lastExtractionAt=Time.unscaledTime;
                // The wave needs a driver and an applied key, but the spend below is recorded
                // either way.
                if(p.driver&&!string.IsNullOrEmpty(p.applied))p.QueuePurchaseWave();
                p.RecordGratitudeCheckout(p.armedShopDollars);
                p.Logger.LogInfo("Fenrolio: one extraction dialogue queued for completed shop checkout.");}
            catch(Exception e){p.WarnExtraction(e);}
        }
        /// <summary>
        /// Logs only the first observer exception, so a failure on every checkout does not flood
        /// the log.
        /// </summary>
        void WarnExtraction(Exception e)
        {
            if(!extractionWarning){extractionWarning=true;Logger.LogWarning("Fenrolio extraction observer: "+e.Message);}
        }
        /// <summary>
        /// Offline play returns the local schedule. Online, it reads the room property and yields
        /// null when the key is absent or holds something other than a string.
        /// </summary>
        string ReadWaves()
        {
            if(!Networked)return localWaves;
            object v;
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(WaveKey,out v)?v as string:null;
        }
        /// <summary>
        /// Appends one purchase wave to the schedule and publishes it. The schedule keeps the
        /// newest entry plus any wave that ended less than 2 s ago. The new start is the latest of:
        /// now plus 0.35 s online or 0.05 s offline; 1.5 s plus the greeting wave plus 0.15 s; the
        /// end of the last wave plus 0.15 s; and the gratitude reservation. Example: WaveDuration 2
        /// gives a floor of 3.65. Online at now=10 that becomes 10.35, and a last wave at 9 with
        /// PurchaseDuration 3 pushes it to 12.15.
        /// </summary>
        void QueuePurchaseWave()
        {
            // The local copy is preferred over the room property, so a host's own recent change is
            // not lost while the property update is still in flight.
            double now=driver.VisitElapsed;string raw=string.IsNullOrEmpty(localWaves)?ReadWaves():localWaves;
            var waves=NPCDriver.DecodeWaves(raw,applied);
            double lastScheduled=waves.Count>0?waves[waves.Count-1]:-1;
            // The newest entry is never pruned, so the next start time can still be placed after
            // it.
            waves.RemoveAll(t=>t!=lastScheduled&&t+driver.PurchaseDuration<now-2.0);
            double at=Math.Max(now+(Networked?0.35:0.05),1.5+driver.WaveDuration+0.15);
            if(waves.Count>0)at=Math.Max(at,waves[waves.Count-1]+driver.PurchaseDuration+0.15);
            at=Math.Max(at,GratitudeReservedThrough(driver));
            waves.Add(at);var parts=new List<string>();foreach(double t in waves)parts.Add(t.ToString("R",CI));
            // The driver gets the new schedule right away instead of waiting for the room property
            // to come back.
            localWaves=applied+"|"+string.Join(",",parts.ToArray());driver.SetPurchaseWaves(localWaves,applied);
            // Publishing the string to the room custom properties lets other clients play the same
            // schedule.
            if(Networked){var p=new Hashtable();p[WaveKey]=localWaves;PhotonNetwork.CurrentRoom.SetCustomProperties(p);}
        }
        /// <summary>
        /// Installs the impact-spark postfix and the collision prefix/postfix pair in separate try
        /// blocks, so one failing does not stop the other. Ranged hooks are installed after both,
        /// whatever happened to them.
        /// </summary>
        void InstallShopHitHooks()
        {
            impactOwner=this;
            impactHarmony=new Harmony("solralio.fenrolio.shophits");
            try{
                Type effects=AccessTools.TypeByName("AssetManager");
                MethodInfo impact=effects==null?null:AccessTools.Method(effects,"PhysImpactEffect",new Type[]{typeof(Vector3)});
                if(impact==null)throw new InvalidOperationException("PhysImpactEffect(Vector3) not found.");
                impactHarmony.Patch(impact,postfix:new HarmonyMethod(typeof(Plugin),"NativeImpactPostfix"));
                Logger.LogInfo("Fenrolio: native impact spark observer installed.");
            }catch(Exception e){Logger.LogWarning("Fenrolio spark hook unavailable: "+e.Message);}
            try{
                Type detector=AccessTools.TypeByName("PhysGrabObjectImpactDetector");
                if(detector==null)throw new InvalidOperationException("Impact detector type not found.");
                nativeImpactFlag=AccessTools.Field(detector,"impactHappened");
                // A field of any other type is dropped, because it is read as a bool.
                if(nativeImpactFlag!=null&&nativeImpactFlag.FieldType!=typeof(bool))nativeImpactFlag=null;
                int observers=0;
                // Each collision method is patched on its own, and the log reports how many
                // succeeded.
                foreach(string name in new string[]{"OnCollisionEnter","OnCollisionStay"}){
                    MethodInfo m=AccessTools.Method(detector,name,new Type[]{typeof(Collision)});
                    if(m==null)continue;
                    try{
                        impactHarmony.Patch(m,prefix:new HarmonyMethod(typeof(Plugin),"NativeCollisionPrefix"),
                            postfix:new HarmonyMethod(typeof(Plugin),"NativeCollisionPostfix"));
                        observers++;
                    }catch(Exception e){Logger.LogWarning("Fenrolio native collision hook skipped "+name+": "+e.Message);}
                }
                Logger.LogInfo("Fenrolio: native collision observers="+observers+", impact flag="+
                    (nativeImpactFlag!=null)+"; direct hard-contact fallback enabled.");
            }catch(Exception e){Logger.LogWarning("Fenrolio native collision observer unavailable: "+e.Message+"; direct hard-contact fallback enabled.");}
            InstallRangedShopHits();
        }
        /// <summary>
        /// Scans the declared methods of both gun types. Any method whose name starts with Shoot or
        /// Bullet gets the raycast transpiler, and instance ShootBullet also gets the endpoint
        /// postfix. Explosion Spawn overloads get a postfix only when their first two parameters
        /// are a Vector3 and a float.
        /// </summary>
        void InstallRangedShopHits()
        {
            int raycasts=0,endpoints=0,explosions=0;
            foreach(string typeName in new string[]{"ItemGun","ItemGunLaser"}){
                Type gunType=AccessTools.TypeByName(typeName);
                if(gunType==null)continue;
                foreach(MethodInfo m in gunType.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)){
                    // Abstract, open generic and bodiless methods are skipped, because Harmony
                    // needs an IL body to patch.
                    string n=m.Name;if(m.IsAbstract||m.ContainsGenericParameters||m.GetMethodBody()==null)continue;
                    if(n.StartsWith("Shoot",StringComparison.Ordinal)||n.StartsWith("Bullet",StringComparison.Ordinal)){
                        try{impactHarmony.Patch(m,transpiler:new HarmonyMethod(typeof(Plugin),"ObserveGunRaycasts"));raycasts++;}
                        catch(Exception e){Logger.LogDebug("Fenrolio gun ray observer skipped "+typeName+"."+n+": "+e.Message);}
                    }
                    // A ShootBullet method can receive both the transpiler above and this postfix.
                    if(n=="ShootBullet"&&!m.IsStatic){
                        try{impactHarmony.Patch(m,postfix:new HarmonyMethod(typeof(Plugin),"ShopBulletPostfix"));endpoints++;}
                        catch(Exception e){Logger.LogWarning("Fenrolio bullet endpoint observer skipped: "+e.Message);}
                    }
                }
            }
            Type explosion=AccessTools.TypeByName("ParticleScriptExplosion");
            if(explosion!=null)foreach(MethodInfo m in explosion.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)){
                ParameterInfo[] p=m.GetParameters();
                if(m.Name!="Spawn"||m.IsAbstract||m.ContainsGenericParameters||m.GetMethodBody()==null||p.Length<2||p[0].ParameterType!=typeof(Vector3)||p[1].ParameterType!=typeof(float))continue;
                try{impactHarmony.Patch(m,postfix:new HarmonyMethod(typeof(Plugin),"ShopExplosionPostfix"));explosions++;}
                catch(Exception e){Logger.LogWarning("Fenrolio explosion observer skipped: "+e.Message);}
            }
            Logger.LogInfo("Fenrolio ranged observers: raycasts="+raycasts+", bullet endpoints="+endpoints+", explosions="+explosions);
        }
        /// <summary>
        /// Rebuilds a shot segment from the patched method's arguments and reports a hit when it
        /// reaches the NPC. Vector3 arguments are sorted by parameter name: names containing end,
        /// target or hitpoint become the end point, and names containing start, origin or muzzle
        /// become the start point.
        /// </summary>
        public static void ShopBulletPostfix(Component __instance, MethodBase __originalMethod, object[] __args, bool __runOriginal)
        {
            Plugin p=impactOwner;
            // The shot is ignored when the original did not run, there is no driver, the player is
            // outside the shop or no arguments were passed.
            if(!__runOriginal||!p||!p.driver||!p.wasShop||!__instance||__args==null)return;
            try{
                Vector3? start,end;start=null;end=null;
                ParameterInfo[] ps=__originalMethod.GetParameters();
                for(int i=0;i<ps.Length&&i<__args.Length;i++){
                    if(!(__args[i] is Vector3))continue;
                    string n=(ps[i].Name??"").ToLowerInvariant();
                    // The end keywords are tested first, so a name matching both lists counts as
                    // the end point.
                    if(n.Contains("end")||n.Contains("target")||n.Contains("hitpoint"))end=(Vector3)__args[i];
                    else if(n.Contains("start")||n.Contains("origin")||n.Contains("muzzle"))start=(Vector3)__args[i];
                }
                // With no start argument, the gun's gunMuzzle field is used, whether it holds a
                // Transform, a GameObject or another Component.
                if(!start.HasValue){FieldInfo f=AccessTools.Field(__instance.GetType(),"gunMuzzle");object m=f==null?null:f.GetValue(__instance);
                    Transform mt=m as Transform;GameObject mg=m as GameObject;Component mc=m as Component;
                    if(mt)start=mt.position;else if(mg)start=mg.transform.position;else if(mc)start=mc.transform.position;}
                if(!start.HasValue||!end.HasValue)return;
                Vector3 dir=end.Value-start.Value;
                // The ray length gets an extra 0.08 m. For example, start (0,1,0) and end (0,1,5)
                // give a 5 m direction tested over 5.08 m, so a hit right at the end point still
                // matches.
                if(p.driver.MatchesShot(start.Value,dir,dir.magnitude+0.08f))p.ReportHit();
            }catch(Exception e){p.Logger.LogDebug("Fenrolio bullet endpoint observer: "+e.Message);}
        }
    }
}

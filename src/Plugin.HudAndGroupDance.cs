/*
 * Builds and drives a screen-space HUD with a gratitude perk panel and an animated unlock notice.
 * It also lets the host detect a group crouch gesture near the shop NPC and relays small checkout
 * and rescue notices over Photon. UpdateGratitudeHud creates the canvas lazily through
 * EnsureGratitudeHud, moves the panel away from other visible UI text every quarter second, and
 * refreshes the texts. TickGroupDance runs on every client: it reads the shared dance start time
 * from room properties and passes it to driver, and only the host polls crouches and publishes a
 * new time. Host-side Publish methods send events that the matching Receive methods accept only
 * from the master client with a matching id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelbeTo {
public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback {
/// <summary>
/// Sets anchorMin and anchorMax to one point, so sizeDelta is the full size and anchoredPosition is
/// an offset from that point; SetParent with false keeps the local values as given.
/// </summary>
RectTransform GratitudeRect(string name,Transform parent,Vector2 anchor,Vector2 pivot,Vector2 pos,Vector2 size){GameObject go=new GameObject(name,typeof(RectTransform));RectTransform r=(RectTransform)go.transform;r.SetParent(parent,false);r.anchorMin=r.anchorMax=anchor;r.pivot=pivot;r.anchoredPosition=pos;r.sizeDelta=size;return r;}
/// <summary>
/// Uses gratitudeFont, so it must only run after CreateGratitudeHud has found a font. Rich text is
/// off so values show literally, and raycastTarget is off so labels never catch clicks.
/// </summary>
TextMeshProUGUI GratitudeLabel(string name,Transform parent,Vector2 anchor,Vector2 pivot,Vector2 pos,Vector2 size,float fontSize,Color color,TextAlignmentOptions align){RectTransform r=GratitudeRect(name,parent,anchor,pivot,pos,size);TextMeshProUGUI l=r.gameObject.AddComponent<TextMeshProUGUI>();l.font=gratitudeFont;l.fontSize=fontSize;l.color=color;l.alignment=align;l.enableWordWrapping=false;l.raycastTarget=false;l.richText=false;l.outlineColor=new Color32(20,15,8,255);l.outlineWidth=.18f;return l;}
/// <summary>
/// Draws a gold bar, or a diamond when given a small square size and a 45 degree angle; used only
/// for decoration.
/// </summary>
void GratitudeRule(string name,Transform parent,Vector2 pos,Vector2 size,float angle){RectTransform r=GratitudeRect(name,parent,new Vector2(.5f,.5f),new Vector2(.5f,.5f),pos,size);r.localRotation=Quaternion.Euler(0,0,angle);UnityEngine.UI.Image i=r.gameObject.AddComponent<UnityEngine.UI.Image>();i.color=new Color(.92f,.69f,.26f,.85f);i.raycastTarget=false;}
/// <summary>
/// Returns while a canvas exists or during the retry window. The retry time is set before the font
/// lookup, so a missing font is looked up at most once every two seconds.
/// </summary>
void CreateGratitudeHud(){if(gratitudeCanvas||Time.unscaledTime<gratitudeFontRetry)return;gratitudeFontRetry=Time.unscaledTime+2;
// Scales against 1920x1080 with matchWidthOrHeight 1, so only screen height drives the scale. The
// canvas survives scene loads and uses sorting order 100 to draw above overlay canvases with lower
// order.
gratitudeFont=FindGratitudeFont();if(!gratitudeFont)return;gratitudeCanvas=new GameObject("Fenrolio gratitude HUD",typeof(RectTransform),typeof(Canvas),typeof(UnityEngine.UI.CanvasScaler));DontDestroyOnLoad(gratitudeCanvas);Canvas canvas=gratitudeCanvas.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=100;UnityEngine.UI.CanvasScaler cs=gratitudeCanvas.GetComponent<UnityEngine.UI.CanvasScaler>();cs.uiScaleMode=UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;cs.referenceResolution=new Vector2(1920,1080);cs.screenMatchMode=UnityEngine.UI.CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;cs.matchWidthOrHeight=1;
Color gold=new Color(1,.82f,.37f),cream=new Color(1,.96f,.86f);Vector2 tl=new Vector2(0,1),center=new Vector2(.5f,.5f);
// The starting spot is only a default; LayoutGratitudePanel replaces anchoredPosition whenever the
// panel is shown.
gratitudePanelRect=GratitudeRect("TAB gratitude",gratitudeCanvas.transform,tl,tl,new Vector2(28,-680),new Vector2(480,108));gratitudePanelRoot=gratitudePanelRect.gameObject;
gratitudePanelTitle=GratitudeLabel("Perk title",gratitudePanelRect,tl,tl,Vector2.zero,new Vector2(480,36),32,gold,TextAlignmentOptions.TopLeft);gratitudePanelTitle.text="SHOPKEEPER'S GRATITUDE";
gratitudePanelChance=GratitudeLabel("Savior chance",gratitudePanelRect,tl,tl,new Vector2(0,-35),new Vector2(480,32),27,cream,TextAlignmentOptions.TopLeft);
gratitudePanelNext=GratitudeLabel("Next perk",gratitudePanelRect,tl,tl,new Vector2(0,-67),new Vector2(480,35),27,cream,TextAlignmentOptions.TopLeft);
// Sits at 82% of screen height. Its 1.45 scale is recomputed every frame in UpdateGratitudeHud.
// The CanvasGroup handles fading and neither takes input nor blocks raycasts.
RectTransform notice=GratitudeRect("Royal unlock",gratitudeCanvas.transform,new Vector2(.5f,.82f),center,Vector2.zero,new Vector2(780,180));gratitudeNoticeRoot=notice.gameObject;notice.localScale=Vector3.one*1.45f;gratitudeNoticeFade=gratitudeNoticeRoot.AddComponent<CanvasGroup>();gratitudeNoticeFade.interactable=false;gratitudeNoticeFade.blocksRaycasts=false;
gratitudeNoticeTitle=GratitudeLabel("Royal title",notice,center,center,new Vector2(0,29),new Vector2(760,58),48,gold,TextAlignmentOptions.Center);
gratitudeNoticeSub=GratitudeLabel("Royal subtitle",notice,center,center,new Vector2(0,-19),new Vector2(680,45),36,cream,TextAlignmentOptions.Center);
gratitudeNoticeChance=GratitudeLabel("Perk chance",notice,center,center,new Vector2(0,-58),new Vector2(620,35),28,gold,TextAlignmentOptions.Center);
// side -1 and 1 mirror each ornament left and right of center, and the two crown rays tilt by +28
// and -28 degrees.
foreach(float side in new[] { -1f, 1f }){
GratitudeRule("Crown rule",notice,new Vector2(side*153,70),new Vector2(260,2),0);GratitudeRule("Crown jewel",notice,new Vector2(side*294,70),new Vector2(9,9),45);
GratitudeRule("Foot rule",notice,new Vector2(side*153,-82),new Vector2(260,2),0);GratitudeRule("Foot jewel",notice,new Vector2(side*294,-82),new Vector2(9,9),45);
GratitudeRule("Crown ray",notice,new Vector2(side*14,74),new Vector2(4,12),side*-28);
}
GratitudeRule("Crown center",notice,new Vector2(0,78),new Vector2(9,9),45);GratitudeRule("Foot center",notice,new Vector2(0,-82),new Vector2(8,8),45);
// Both roots start hidden; UpdateGratitudeHud decides each frame which one shows.
gratitudePanelRoot.SetActive(false);gratitudeNoticeRoot.SetActive(false);Logger.LogInfo("Fenrolio gratitude HUD uses game font: "+gratitudeFont.name);}
/// <summary>
/// Assigns only on change, so unchanged text does not make TMP rebuild its mesh every frame.
/// </summary>
static void GratitudeSetText(TextMeshProUGUI text,string value){if(text.text!=value)text.text=value;}
/// <summary>
/// Returns the padded screen-pixel rectangle of a visible UI graphic. It returns false for missing,
/// disabled, nearly transparent (alpha below .03), culled, world-space, empty-text, off-screen or
/// own-HUD graphics. gratitudeCorners is a shared four-entry buffer.
/// </summary>
bool GratitudeGraphicBounds(Graphic graphic,out Rect bounds){
    bounds=default(Rect);
    if(!graphic||!graphic.isActiveAndEnabled||!graphic.gameObject.activeInHierarchy||graphic.color.a<.03f||graphic.canvasRenderer.cull||graphic.canvasRenderer.GetInheritedAlpha()<.03f)return false;
    if(graphic.transform.IsChildOf(gratitudeCanvas.transform))return false;
    Canvas canvas=graphic.canvas;
    if(!canvas||canvas.renderMode==RenderMode.WorldSpace)return false;
    TMP_Text tmp=graphic as TMP_Text;
    if(tmp&&string.IsNullOrEmpty(tmp.text))return false;
    // Overlay canvases map world points to screen points with a null camera; camera-space canvases
    // need their worldCamera.
    Camera cam=canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;
    // For TMP text the glyph bounds are used instead of the rect, so a wide label holding short
    // text only blocks the area its characters cover.
    if(tmp&&tmp.textBounds.size.x>.01f&&tmp.textBounds.size.y>.01f){
        Bounds b=tmp.textBounds;
        Transform t=tmp.transform;
        gratitudeCorners[0]=t.TransformPoint(new Vector3(b.min.x,b.min.y,0));
        gratitudeCorners[1]=t.TransformPoint(new Vector3(b.min.x,b.max.y,0));
        gratitudeCorners[2]=t.TransformPoint(new Vector3(b.max.x,b.max.y,0));
        gratitudeCorners[3]=t.TransformPoint(new Vector3(b.max.x,b.min.y,0));
    }else graphic.rectTransform.GetWorldCorners(gratitudeCorners);
    float minx=float.PositiveInfinity,miny=float.PositiveInfinity,maxx=float.NegativeInfinity,maxy=float.NegativeInfinity;
    foreach(Vector3 corner in gratitudeCorners){Vector2 screen=RectTransformUtility.WorldToScreenPoint(cam,corner);minx=Mathf.Min(minx,screen.x);miny=Mathf.Min(miny,screen.y);maxx=Mathf.Max(maxx,screen.x);maxy=Mathf.Max(maxy,screen.y);}
    // Pads 10 pixels left and right and 8 pixels top and bottom, so the panel keeps a margin from
    // other text.
    bounds=Rect.MinMaxRect(minx-10,miny-8,maxx+10,maxy+8);
    return bounds.width>0&&bounds.height>0&&bounds.Overlaps(new Rect(0,0,Screen.width,Screen.height));
}
/// <summary>
/// Collects blockers from every visible TMP and legacy text plus the smaller graphics of the native
/// stats panel. It then tries x positions in this order: left, right, center. For each x, step 0
/// tries the preferred y and steps 1 to 12 sweep from inset up to bottom in 11 intervals. The first
/// clear spot is used, and it returns false if none fits.
/// </summary>
bool LayoutGratitudePanel(){
    List<Rect> blockers=new List<Rect>();
    Rect bounds;
    foreach(TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
        if(GratitudeGraphicBounds(text,out bounds))blockers.Add(bounds);
    foreach(UnityEngine.UI.Text text in Resources.FindObjectsOfTypeAll<UnityEngine.UI.Text>())
        if(!string.IsNullOrEmpty(text.text)&&GratitudeGraphicBounds(text,out bounds))blockers.Add(bounds);
    if(gratitudeNativeStats){
        foreach(Graphic graphic in gratitudeNativeStats.GetComponentsInChildren<Graphic>(false)){
            if(graphic is TMP_Text||graphic is UnityEngine.UI.Text)continue;
            // Do not block the whole native panel; only its smaller graphics count.
            if(GratitudeGraphicBounds(graphic,out bounds)&&bounds.width*bounds.height<Screen.width*Screen.height*.4f)blockers.Add(bounds);
        }
    }
    Canvas canvas=gratitudeCanvas.GetComponent<Canvas>();
    // scaleFactor converts reference units to pixels; a zero value is treated as 1 so the later
    // divisions stay finite.
    float scale=canvas.scaleFactor;if(scale<=0)scale=1;
    float width=480*scale,height=108*scale,inset=28*scale;
    // Screen y grows upward. At 1920x1080 with scale 1: bottom=1080-108-28=944 and the preferred y
    // is clamp(34,28,944)=34, which places the panel's lower edge 34 pixels above the screen
    // bottom.
    float bottom=Screen.height-height-inset,top=Mathf.Clamp(34*scale,inset,bottom);
    if(bottom<inset||Screen.width<width+inset*2)return false;
    float[] xs={inset,Screen.width-width-inset,(Screen.width-width)*.5f};
    foreach(float x in xs)for(int step=0;step<=12;step++){
        float y=step==0?top:inset+(bottom-inset)*(step-1)/11;
        Rect area=new Rect(x,y,width,height);bool clear=true;
        foreach(Rect blocker in blockers)if(area.Overlaps(blocker)){clear=false;break;}
        // Converts the pixel rectangle back to top-left anchored units. With y=34 in the 1080p
        // example, anchoredPosition.y=-(1080-34-108)=-938.
        if(clear){gratitudePanelRect.anchoredPosition=new Vector2(x/scale,-(Screen.height-y-height)/scale);return true;}
    }
    return false;
}
/// <summary>
/// On failure it destroys any half-built canvas, so the next attempt starts fresh three seconds
/// later.
/// </summary>
void EnsureGratitudeHud(){
    try{CreateGratitudeHud();}catch(Exception e){if(gratitudeCanvas)Destroy(gratitudeCanvas);gratitudeCanvas=null;gratitudeFontRetry=Time.unscaledTime+3;WarnGratitude(e);}
}
/// <summary>
/// The panel needs the HUD setting, the tab flag and an active run. The notice needs notifications
/// enabled, an active run, an unexpired deadline and non-empty notice text.
/// </summary>
void UpdateGratitudeHud(){bool show=gratitudeHud.Value&&gratitudeTab&&gratitudeInRun,note=notifications.Value&&gratitudeInRun&&Time.unscaledTime<gratitudeNoticeUntil&&!string.IsNullOrEmpty(gratitudeNotice);
if((show||note)&&!gratitudeCanvas)EnsureGratitudeHud();if(!gratitudeCanvas||!gratitudePanelRoot||!gratitudeNoticeRoot)return;
// Layout runs at most every 0.25 s, or at once when the panel is hidden though the last layout
// fit, so it reappears at a current spot.
if(show&&(Time.unscaledTime>=gratitudeLayoutNext||(!gratitudePanelRoot.activeSelf&&gratitudeLayoutFits))){gratitudeLayoutNext=Time.unscaledTime+.25f;try{gratitudeLayoutFits=LayoutGratitudePanel();}catch(Exception e){gratitudeLayoutFits=false;WarnGratitude(e);}}
// Resetting the timer while hidden forces a fresh layout the moment the panel is shown again, and
// a failed layout keeps it hidden.
if(!show)gratitudeLayoutNext=0;show&=gratitudeLayoutFits;
if(gratitudePanelRoot.activeSelf!=show)gratitudePanelRoot.SetActive(show);if(gratitudeNoticeRoot.activeSelf!=note)gratitudeNoticeRoot.SetActive(note);
// Chance 0 means the next target is GratitudeUnlock. Otherwise the formula adds one GratitudeStep
// per two points above 10, plus one more step, capped at GratitudeMax. Chance 10 gives
// Unlock+Step, and chance 14 gives Unlock+3*Step.
if(show){int chance=ChanceFor(gratitudeSpent);long next=chance==0?GratitudeUnlock:Math.Min(GratitudeMax,GratitudeUnlock+((chance-10)/2)*GratitudeStep+GratitudeStep);
GratitudeSetText(gratitudePanelChance,chance+"% SAVIOR CHANCE");
// The remaining amount is floored at zero, so spending past the target never shows a negative
// figure.
GratitudeSetText(gratitudePanelNext,chance>=30?"MAXIMUM GRATITUDE":"NEXT PERK IN $"+Math.Max(0,next-gratitudeSpent).ToString("N0",CI));}
if(note){Canvas canvas=gratitudeCanvas.GetComponent<Canvas>();float scale=canvas.scaleFactor;if(scale<=0)scale=1;
    // Fits the 780-unit notice to the screen width minus a 48-unit margin, between 0.1 and 1.45.
    // At 1920 wide and scale 1, (1920-48)/780 is about 2.4, so it stays at 1.45; at 800 wide it is
    // about 0.96.
    gratitudeNoticeRoot.transform.localScale=Vector3.one*Mathf.Min(1.45f,Mathf.Max(.1f,(Screen.width/scale-48)/780));
    float age=Mathf.Max(0,Time.unscaledTime-gratitudeNoticeStart);
    GratitudeSetText(gratitudeNoticeTitle,"SHOPKEEPER'S GRATITUDE");
    GratitudeSetText(gratitudeNoticeSub,gratitudeNoticePercent==30?"MAXIMUM GRATITUDE":(gratitudeNoticeUnlock?"UNLOCKED":"PERK UPGRADED"));
    GratitudeSetText(gratitudeNoticeChance,gratitudeNoticePercent+"% SAVIOR CHANCE");
    // Typewriter reveal: the title shows 24 characters per second starting with one character, the
    // subtitle starts after 1.05 s at 20 per second, and the chance line starts after 1.65 s at 24
    // per second.
    gratitudeNoticeTitle.maxVisibleCharacters=Mathf.FloorToInt(age*24)+1;
    gratitudeNoticeSub.maxVisibleCharacters=Mathf.Max(0,Mathf.FloorToInt((age-1.05f)*20));
    gratitudeNoticeChance.maxVisibleCharacters=Mathf.Max(0,Mathf.FloorToInt((age-1.65f)*24));
    // Alpha starts at .55 and reaches 1 after about .1 s (.45*.22). It fades to 0 over the last .8
    // s before gratitudeNoticeUntil, and the smaller of the two values wins.
    gratitudeNoticeFade.alpha=Mathf.Min(Mathf.Clamp01(.55f+age/0.22f),Mathf.Clamp01((gratitudeNoticeUntil-Time.unscaledTime)/.8f));
}}
/// <summary>
/// Clears the shared owner only when it is this instance, so a newer plugin instance keeps
/// ownership.
/// </summary>
void DestroyGratitude(){ClearGratitudeCues();if(gratitudeMusicSource)Destroy(gratitudeMusicSource.gameObject);if(gratitudeCanvas)Destroy(gratitudeCanvas);if(gratitudeOwner==this)gratitudeOwner=null;if(gratitudeHarmony!=null)gratitudeHarmony.UnpatchSelf();}
/// <summary>
/// Binds the local settings, preloads the soundtrack and looks up the crouch field by reflection.
/// If the field is missing or not a bool, crouchFlag stays null, and TickGroupDance then skips
/// crouch detection.
/// </summary>
void InstallFestival(){
    notifications=Config.Bind("Gratitude","Notifications",true,"Local setting: show gratitude and rescue announcements.");
    concertEffects=Config.Bind("Effects","Maximum Concert Lighting and Smoke",true,"Local setting: dim nearby shop lights and show the maximum-tier concert lasers, lights and smoke. Turn off for reduced visual effects.");
    concertStrobes=Config.Bind("Effects","Concert Strobe Lights",true,"Local setting: flashing concert spotlights, lasers and localized stage lighting (up to 2.56 flashes per second). Photosensitivity warning: turn off before playing if sensitive to flashing lights. Applies immediately; does not disable the concert itself.");
    // Warm the soundtrack's samples during normal loading.
    groupMusic=bundle.LoadAsset<AudioClip>("group_music");
    if(groupMusic)groupMusic.LoadAudioData();else Logger.LogWarning("Fenrolio group dance: soundtrack missing; rebuild the asset bundle.");
    festivalPlayerType=AccessTools.TypeByName("PlayerAvatar");
    if(festivalPlayerType!=null)crouchFlag=AccessTools.Field(festivalPlayerType,"isCrouching");
    if(crouchFlag==null||crouchFlag.FieldType!=typeof(bool)){crouchFlag=null;Logger.LogWarning("Fenrolio group dance: native crouch flag unavailable; group dance disabled.");}
}

/// <summary>
/// A NaN groupAt means no dance is scheduled; zeroed timers make the next tick poll and refresh
/// players at once.
/// </summary>
void ResetGroupDance(){groupAt=double.NaN;crouches.Clear();groupPlayers=new UnityEngine.Object[0];groupPoll=groupRefresh=0;}
/// <summary>
/// Compares squared distances and skips invalid players. It returns null when the player type is
/// unknown or no valid player exists.
/// </summary>
Transform NearestFestivalPlayer(Vector3 point){
    if(festivalPlayerType==null)return null;
    Transform best=null;float bestDistance=float.PositiveInfinity;
    foreach(UnityEngine.Object o in FindObjectsOfType(festivalPlayerType)){Component player=ValidGuardianPlayer(o);if(!player)continue;
        float distance=(player.transform.position-point).sqrMagnitude;if(distance<bestDistance){bestDistance=distance;best=player.transform;}}
    return best;
}

/// <summary>
/// The room property has the form applied#time. It is accepted only when the prefix matches the
/// current applied value and the time is finite and lies between 2 s ahead and 60 s behind Clock.
/// It replaces groupAt when none is set or when Elapsed(remote, groupAt) is positive.
/// </summary>
void TickGroupDance(){
    if(!driver||string.IsNullOrEmpty(applied)||!IsGratitudeShop())return;
    try{
        if(Networked){string prefix=applied+"#";object raw;double remote;
            if(PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(GroupKey,out raw)&&raw is string text&&text.StartsWith(prefix,StringComparison.Ordinal)&&double.TryParse(text.Substring(prefix.Length),NumberStyles.Float,CI,out remote)&&!double.IsNaN(remote)&&!double.IsInfinity(remote)&&Elapsed(Clock,remote)>=-2&&Elapsed(Clock,remote)<60)
                if(double.IsNaN(groupAt)||Elapsed(remote,groupAt)>0)groupAt=remote;
        }
        driver.GroupDanceAt=groupAt;
        driver.GroupMusic=groupMusic;driver.GroupMusicVolume=CelebrationGain;
        // Only the host in a networked room detects crouches, polling every 65 ms of unscaled
        // time.
        if(!Host||!Networked||crouchFlag==null||Time.unscaledTime<groupPoll)return;
        float now=Time.unscaledTime;groupPoll=now+.065f;
        // While a dance is under 60 s old, a celebration is locked, cues are queued or playing, or
        // the driver reports a block, crouch history is dropped so those crouches never count.
        if(!double.IsNaN(groupAt)&&Elapsed(Clock,groupAt)<60||driver.CelebrationLocked||gratitudeCues.Count>0||gratitudeActiveCue!=null||driver.GroupBlocked){crouches.Clear();return;}
        // The player list is rescanned only every 0.4 s, and the cached array is reused between
        // scans.
        if(now>=groupRefresh){groupRefresh=now+.4f;groupPlayers=FindObjectsOfType(festivalPlayerType);}
        HashSet<Component>seen=new HashSet<Component>();HashSet<int>triggered=new HashSet<int>();
        // Only players within 3 units of the NPC (squared distance 9) are tracked.
        foreach(UnityEngine.Object o in groupPlayers){Component player=ValidGuardianPlayer(o);if(!player||(player.transform.position-npc.transform.position).sqrMagnitude>9)continue;
            // Networked ids come from the owner's actor number, so each player counts once;
            // players whose owner is not in the room are skipped.
            int id=player.GetInstanceID();if(Networked){PhotonView view=player.GetComponentInParent<PhotonView>();if(!view||view.Owner==null||!(PhotonNetwork.CurrentRoom.Players.ContainsKey(view.OwnerActorNr)))continue;id=view.OwnerActorNr;}
            seen.Add(player);bool down=(bool)crouchFlag.GetValue(player);CrouchTrack t;
            // The first sighting only records the state, so a player who was already crouched does
            // not score an edge.
            if(!crouches.TryGetValue(player,out t)){t=new CrouchTrack{Down=down};crouches[player]=t;continue;}
            // Counts each up-to-down change and drops changes older than 8 s; five within that
            // window mark the player as triggered.
            if(down&&!t.Down)t.Edges.Enqueue(now);t.Down=down;
            while(t.Edges.Count>0&&now-t.Edges.Peek()>8)t.Edges.Dequeue();
            if(t.Edges.Count>=5)triggered.Add(id);
        }
        // Tracks for destroyed players, or players no longer in range, are removed so a player
        // returning later starts from zero.
        List<Component>stale=new List<Component>();
        foreach(Component player in crouches.Keys)if(!player||!seen.Contains(player))stale.Add(player);
        foreach(Component player in stale)crouches.Remove(player);
        // At least two distinct players must trigger in the same poll.
        if(triggered.Count<2)return;
        // The start is set 0.45 s after Clock. The R format writes the time so that clients parse
        // back the same double.
        groupAt=Clock+.45;driver.GroupDanceAt=groupAt;crouches.Clear();
        if(Networked){Hashtable properties=new Hashtable();properties[GroupKey]=applied+"#"+groupAt.ToString("R",CI);PhotonNetwork.CurrentRoom.SetCustomProperties(properties);}
        Logger.LogInfo("Fenrolio group dance: "+triggered.Count+" players completed five crouches within eight seconds.");
    }catch(Exception e){if(!festivalWarned){festivalWarned=true;Logger.LogWarning("Fenrolio group dance: "+e.Message);}}
}

/// <summary>
/// Shows the notice locally, then sends applied and the amount to the other clients, which check
/// both fields in ReceiveCheckoutNotice.
/// </summary>
void PublishCheckoutNotice(int dollars){
    if(dollars<=0)return;
    ShowSmallNotice("+$"+dollars.ToString("N0",CI)+" GRATITUDE PROGRESS");
    if(!Networked)return;
    object[] payload={applied,dollars};
    PhotonNetwork.RaiseEvent(CheckoutNoticeEvent,payload,new RaiseEventOptions{Receivers=ReceiverGroup.Others},ExitGames.Client.Photon.SendOptions.SendReliable);
}
void ReceiveCheckoutNotice(EventData ev){
    // Accepted only on non-host clients in the gratitude shop, from the current master client,
    // with a matching applied id and a positive int amount.
    if(!Networked||Host||!IsGratitudeShop()||PhotonNetwork.MasterClient==null||ev.Sender!=PhotonNetwork.MasterClient.ActorNumber)return;
    object[] payload=ev.CustomData as object[];if(payload==null||payload.Length!=2||!(payload[0] is string)||(string)payload[0]!=applied||!(payload[1] is int)||(int)payload[1]<=0)return;
    ShowSmallNotice("+$"+((int)payload[1]).ToString("N0",CI)+" GRATITUDE PROGRESS");
}
/// <summary>
/// Offline, or when the rescued view is local, it shows the notice directly. Otherwise it sends
/// only to the view's owner; an id of 0 or less yields no view and sends nothing.
/// </summary>
void PublishRescueNotice(int playerView){
    PhotonView player=playerView>0?PhotonView.Find(playerView):null;
    if(!Networked||(player&&player.IsMine)){ShowSmallNotice("SAVED BY FENROLIO!");return;}
    if(player&&player.Owner!=null){object[] payload={guardianLastId,playerView};
        PhotonNetwork.RaiseEvent(RescueNoticeEvent,payload,new RaiseEventOptions{TargetActors=new int[]{player.OwnerActorNr}},ExitGames.Client.Photon.SendOptions.SendReliable);}
}
void ReceiveRescueNotice(EventData ev){
    // The notice shows only when the id matches guardianLastId and the referenced view belongs to
    // this client.
    if(!Networked||Host||!GuardianInLevel()||PhotonNetwork.MasterClient==null||ev.Sender!=PhotonNetwork.MasterClient.ActorNumber)return;
    object[] payload=ev.CustomData as object[];if(payload==null||payload.Length!=2||!(payload[0] is string)||(string)payload[0]!=guardianLastId||!(payload[1] is int))return;
    PhotonView player=PhotonView.Find((int)payload[1]);if(player&&player.IsMine)ShowSmallNotice("SAVED BY FENROLIO!");
}
/// <summary>
/// Each notice lasts three seconds, and a newer one replaces the current text.
/// </summary>
void ShowSmallNotice(string value){smallText=value;smallUntil=Time.unscaledTime+3;}
}
}

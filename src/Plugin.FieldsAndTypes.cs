/*
 * Holds the Plugin's state fields and small nested record types, and two routines that use Unity
 * and Harmony. One fades a brief on-screen notice, building its HUD label on first use. The other
 * is a Harmony transpiler that redirects matching Physics.Raycast calls to ObservedRaycast.
 * Guardian, gratitude-cue and crouch state is kept in dictionaries keyed by Component, alongside
 * sentinel-initialised timestamps and scene and visit markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using BepInEx;
using HarmonyLib;

namespace PelbeTo;
public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback
{
    private void TickSmallNotice()
    {
        // The notice shows only while notifications are on, gratitudeInRun is set and unscaled
        // time is before smallUntil, so time-scale changes don't stretch or freeze it.
        var active=notifications.Value&&gratitudeInRun&&Time.unscaledTime<smallUntil;
        // When inactive, an existing label is hidden rather than destroyed, so it can be reused
        // later.
        if(!active){if(smallNotice)smallNotice.gameObject.SetActive(false);return;}
        // The HUD is built lazily, and if it still can't be made, this call does nothing.
        if(!gratitudeCanvas)EnsureGratitudeHud();
        if(!gratitudeCanvas)return;
        // The label is created once and then reused on later calls.
        if(!smallNotice)smallNotice=GratitudeLabel("Fenrolio brief notice",gratitudeCanvas.transform,new Vector2(.5f,.65f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(900,50),32,new Color(1,.82f,.37f),TextAlignmentOptions.Center);
        // Alpha fades over the last 0.65 s: with 0.325 s left it is 0.5, and with more than 0.65 s
        // left it clamps to 1.
        smallNotice.gameObject.SetActive(true);smallNotice.text=smallText;smallNotice.alpha=Mathf.Clamp01((smallUntil-Time.unscaledTime)/.65f);
    }
    /// <summary>
    /// NegativeInfinity makes any elapsed-time check treat the last extraction as long ago.
    /// </summary>
    private float lastExtractionAt=float.NegativeInfinity;
    private double lastHit=double.NaN;
    private readonly System.Random valuableVoiceRandom=new System.Random();
    private int damageValueIndex=-1,damageFlagIndex=-1;

    // Harmony entry: the camera ray must observe, not define, line of sight.
    public static IEnumerable<CodeInstruction> ObserveGunRaycasts(IEnumerable<CodeInstruction> instructions)
    {
        foreach(var instruction in instructions)
        {
            // Operands that are not methods become null here and pass through unchanged.
            var method=instruction.operand as MethodInfo;
            // Only bool-returning Physics.Raycast overloads are matched.
            if(method!=null&&method.DeclaringType==typeof(Physics)&&method.Name=="Raycast"&&method.ReturnType==typeof(bool))
            {
                // The exact parameter types are used so that an ObservedRaycast overload with the
                // same signature is found.
                var parameters=method.GetParameters();var types=new Type[parameters.Length];
                for(var i=0;i<parameters.Length;i++)types[i]=parameters[i].ParameterType;
                var replacement=AccessTools.Method(typeof(Plugin),nameof(ObservedRaycast),types);
                // If no matching overload exists, the original call is left as it was, and the
                // arguments already on the stack fit the matched signature.
                if(replacement!=null){instruction.operand=replacement;instruction.opcode=OpCodes.Call;}
            }
            // Every instruction is yielded, whether or not it was changed.
            yield return instruction;
        }
    }

    private int localVisit=int.MinValue;
    private int localShopScene=int.MinValue;
    private UnityEngine.Object[] guardianNearbyPlayers=Array.Empty<UnityEngine.Object>();
    private readonly Dictionary<Component,GuardianThreat> guardianThreats=new Dictionary<Component,GuardianThreat>();
    private readonly Dictionary<Component,float> guardianLastPursuit=new Dictionary<Component,float>();
    /// <summary>
    /// Caches FieldInfo arrays per Type so reflection lookups are not repeated.
    /// </summary>
    private readonly Dictionary<Type,FieldInfo[]> guardianTargetFields=new Dictionary<Type,FieldInfo[]>();
    private readonly Dictionary<Component,bool> guardianChases=new Dictionary<Component,bool>();
    private readonly Dictionary<Component,List<GuardianStateProbe>> guardianProbes=new Dictionary<Component,List<GuardianStateProbe>>();
    private readonly System.Random guardianRandom=new System.Random();
    private double guardianLast=double.NaN;
    private int guardianScene=-1;
    private int guardianVisit=int.MinValue;
    private double groupAt=double.NaN;
    private UnityEngine.Object[] groupPlayers=Array.Empty<UnityEngine.Object>();
    private readonly Dictionary<Component,float> guardianObservedAt=new Dictionary<Component,float>();
    private sealed class GuardianThreat{public Component Player;public float At;public string Source;}
    private sealed class GuardianStateProbe{public Component Controller;public FieldInfo State;}
    private bool gratitudeLayoutFits=true;
    private readonly Vector3[] gratitudeCorners=new Vector3[4];
    private int cueSceneHandle=int.MinValue;
    private readonly Dictionary<AudioSource,float> duckedRadio=new Dictionary<AudioSource,float>();
    private readonly List<GratitudeCue> gratitudeCues=new List<GratitudeCue>();
    private readonly HashSet<string> gratitudeCueIds=new HashSet<string>();
    private float gratitudeStatsSeen=float.NegativeInfinity;
    private readonly Dictionary<Component,CrouchTrack> crouches=new Dictionary<Component,CrouchTrack>();
    /// <summary>
    /// With Chance 30, Duration and DanceDuration use FestivalLights.ShowDuration and
    /// NoticeDuration is 23 s. Otherwise Duration and NoticeDuration are 12 s with Unlock or 8 s
    /// without, and DanceDuration is 5.8 s.
    /// </summary>
    private sealed class GratitudeCue{public string Id;public string Scene;public int Visit;public int Chance;public double At;public bool Unlock;public bool DanceStarted;public bool FinaleSoundPlayed;public NPCDriver DanceDriver;public float DanceDuration{get{return Chance==30?FestivalLights.ShowDuration:5.8f;}}public float NoticeDuration{get{return Chance==30?23f:(Unlock?12f:8f);}}public float Duration{get{return Chance==30?FestivalLights.ShowDuration:(Unlock?12f:8f);}}}
    /// <summary>
    /// Down holds the current crouch state, and Edges queues float values per tracked component.
    /// </summary>
    private sealed class CrouchTrack{public bool Down;public Queue<float> Edges=new Queue<float>();}
}

/// <summary>
/// Fields are NonSerialized so Unity does not save them, and LastVoiceIndex starts at -1 before any
/// voice is chosen.
/// </summary>
public sealed class FigurineDamageVoice : MonoBehaviour
{
    [NonSerialized]public float NextVoice;
    [NonSerialized]public AudioSource Voice;
    [NonSerialized]public int LastVoiceIndex=-1;
}

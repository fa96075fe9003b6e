/*
 * Serialises a snapshot of visit, position, yaw, scale, epoch, interval and wave and dance flags
 * into one pipe-separated, invariant-culture line, and parses it back. Parsing rejects malformed,
 * non-finite or out-of-range input rather than clamping it.
 */
using System;
using System.Globalization;

namespace PelbeTo;

/// <summary>Deterministic text format.</summary>
public sealed class State
{
    private static readonly CultureInfo CI=CultureInfo.InvariantCulture;
    public int Visit; public UnityEngine.Vector3 Position; public float Yaw, Scale; public double Epoch; public float Interval; public bool Wave, Dance;
    public string Encode()
    {
        // The "R" round-trip format and invariant culture let Parse recover the same values on any
        // locale.
        return string.Join("|",new[]{
            Visit.ToString(CI),
            Position.x.ToString("R",CI),
            Position.y.ToString("R",CI),
            Position.z.ToString("R",CI),
            Yaw.ToString("R",CI),
            Scale.ToString("R",CI),
            Epoch.ToString("R",CI),
            Interval.ToString("R",CI),
            Wave?"1":"0",Dance?"1":"0"});
    }
    public static bool Parse(string raw,out State state)
    {
        state=null;
        if(string.IsNullOrEmpty(raw))return false;
        var p=raw.Split('|');
        // Exactly ten fields are required, so a stray extra pipe rejects the string.
        if(p.Length!=10)return false;
        int visit;float x,y,z,yaw,scale,interval;double epoch;
        // Any field that fails to parse rejects the whole string, and state stays null.
        if(!int.TryParse(p[0],NumberStyles.Integer,CI,out visit)||
           !float.TryParse(p[1],NumberStyles.Float,CI,out x)||
           !float.TryParse(p[2],NumberStyles.Float,CI,out y)||
           !float.TryParse(p[3],NumberStyles.Float,CI,out z)||
           !float.TryParse(p[4],NumberStyles.Float,CI,out yaw)||
           !float.TryParse(p[5],NumberStyles.Float,CI,out scale)||
           !double.TryParse(p[6],NumberStyles.Float,CI,out epoch)||
           !float.TryParse(p[7],NumberStyles.Float,CI,out interval))return false;
        // TryParse accepts NaN and Infinity text, so those values are rejected here.
        foreach(float v in new[]{x,y,z,yaw,scale,interval})if(float.IsNaN(v)||float.IsInfinity(v))return false;
        // Scale must be 0.5–1.5 and interval 10–120, so an interval of 5 fails; visit has no range
        // check.
        if(double.IsNaN(epoch)||double.IsInfinity(epoch)||scale<.5f||scale>1.5f||interval<10||interval>120)return false;
        // Only "1" sets a flag, and any other text reads as false without rejecting the string.
        state=new State{Visit=visit,Position=new UnityEngine.Vector3(x,y,z),Yaw=yaw,Scale=scale,Epoch=epoch,Interval=interval,Wave=p[8]=="1",Dance=p[9]=="1"};
        return true;
    }
}

/*
 * Animates and voices a shopkeeper character on top of its existing prefab. Each frame, Update
 * first undoes the previous frame's pose offsets. In shop mode it then picks one activity from the
 * time since the visit epoch; in guardian mode it follows fixed landing, dance and run times
 * instead. It blends idle, wave and flinch clips through a manually evaluated playable graph and
 * starts or resyncs the matching voice line. LateUpdate turns the playing audio's loudness into a
 * mouth blend-shape weight, then layers procedural rotations on the body, head, arms and two-bone
 * legs, recording every touched transform so the next Update can restore it. Until Initialize
 * supplies state, both updates do nothing; random choices are seeded from the visit number and
 * epoch, so the same inputs give the same schedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PelbeTo
{
    // Drives a shopkeeper NPC without modifying the extracted prefab.
    // It lip-syncs the audio actually being played and owns a small collider
    // for hit detection.
    public sealed class NPCDriver : MonoBehaviour
    {
        /// <summary>
        /// Multiplier applied to the smoothed 0..1 mouth value before it is written as the mouth
        /// blend-shape weight in LateUpdate.
        /// </summary>
        private const float MouthMaxWeight = 1f;
        /// <summary>
        /// Schedule constants in seconds of visit time. Dance windows open at 10 s and repeat every
        /// 24 s for 7 s, so they run 10–17, 34–41, 58–65 and so on. The greeting wave starts at 1.5
        /// s. Rare waves start at 100 s and then every 115 s (100, 215, 330…).
        /// </summary>
        private const double DanceStart = 10, DanceInterval = 24; private const double DanceDuration = 7; private const double GreetingTime = 1.5, RareWaveFirst = 100, RareWaveInterval = 115;
        /// <summary>
        /// Fade width used by most weights: SmoothStep of min(age, duration - age) / 0.25, so a
        /// gesture reaches full weight 0.25 s after it starts and leaves it 0.25 s before it ends.
        /// </summary>
        private const float WaveBlendSeconds = 0.25f;
        /// <summary>
        /// Update clamps this to 0..1 for the voice source; it is also passed unclamped to the
        /// celebration spawn.
        /// </summary>
        public float Volume = 1f;
        /// <summary>
        /// Set by InstallCollision; while null, neither contact nor trigger sensing reports
        /// anything.
        /// </summary>
        private Action reportHit;
        /// <summary>
        /// Resolved by name in InstallCollision. Each may be null if the type is not found, and
        /// every use checks for that first.
        /// </summary>
        private Type hurtType, meleeType, grabType, playerType, avatarType;
        private CapsuleCollider solid;
        /// <summary>
        /// Clock value of the latest hit; NaN means no hit yet. Flinch and hit-cue timing is
        /// measured from this value.
        /// </summary>
        public double HitAt = double.NaN;
        private bool hasFlinch;
        /// <summary>
        /// Default flinch time in seconds, replaced in Initialize by the Flinch clip length (at
        /// least 0.1) when that clip exists.
        /// </summary>
        private float flinchLength = .6f;
        private State state;
        private AudioSource voice;
        private Animator animator;
        private float mouth;
        private PlayableGraph motionGraph;
        private AnimationMixerPlayable mixer;
        private AnimationClipPlayable idlePlayable, wavePlayable, flinchPlayable;
        /// <summary>
        /// Clip lengths default to 3 s and 2 s until Initialize reads the real clips. IdleYaws and
        /// IdlePitches are read at the same index: six head and body looks, one per 9.5 s idle
        /// slot, cycling.
        /// </summary>
        private float idleLength = 3, waveLength = 2; private static readonly float[] IdleYaws = { -28, 34, 0, 25, -24, 12 };
        private static readonly float[] IdlePitches = { -2, 3, -17, -13, -11, 5 };
        /// <summary>
        /// Sorted, duplicate-free purchase times relative to the visit. cachedWaves holds the last
        /// raw string so that an unchanged string is not decoded again.
        /// </summary>
        private List<double> purchaseWaves = new List<double>(); private string cachedWaves;
        /// <summary>
        /// danceOrder is shuffled once per visit in Initialize and maps a dance cycle to one of the
        /// five dance kinds. danceOverrides collects a snapshot of every transform changed since
        /// the last RestoreDance.
        /// </summary>
        private readonly int[] danceOrder = { 0, 1, 2, 3, 4 }; private readonly List<Pose> danceOverrides = new List<Pose>();
        private sealed class Pose { public Transform Node; public Vector3 Position; public Quaternion Rotation; }
        private Transform danceBody, danceHead, upperR, lowerR, upperL, lowerL;
        /// <summary>
        /// Two-bone leg. Upper and Lower are the segment lengths. RestFoot and RestFootRotation are
        /// the ankle's rest position and rotation in the NPC root's space, so feet can be pinned
        /// while the body moves.
        /// </summary>
        private sealed class Leg { public Transform Hip, Knee, Ankle; public Vector3 RestFoot; public Quaternion RestFootRotation; public float Upper, Lower; }
        /// <summary>
        /// Blend-shape indices on one renderer; -1 means that shape was not found and is never
        /// written.
        /// </summary>
        private sealed class Binding { public SkinnedMeshRenderer Renderer; public int Mouth = -1; public int Blink = -1; }
        private Leg legR, legL;
        private Vector3 legForward, legRight;
        /// <summary>
        /// legsReady becomes true only after both legs and the forward marker pass validation in
        /// SetupLegs; every leg pose checks it first. guardianMode switches both updates from shop
        /// cues to the guardian timeline.
        /// </summary>
        private bool legsReady, guardianMode;
        private int guardianDance;
        private float guardianLanding, guardianDanceAt, guardianRunAt;
        /// <summary>
        /// long.MinValue never equals a real slot or cycle, so the first ambient or dance cue
        /// always computes its random pick.
        /// </summary>
        private long cachedAmbientSlot = long.MinValue, cachedDanceCycle = long.MinValue;
        private ShopCue activeShopCue;
        private double cachedAmbientStart;
        private int cachedAmbientLine, cachedDanceLine;
        /// <summary>
        /// The look target is re-chosen at most every 0.45 s of unscaled time. The yaw and pitch
        /// values hold the smoothed head angles between frames.
        /// </summary>
        private Component shopLookTarget; private float nextShopLook, shopLookYaw, shopLookPitch;
        /// <summary>
        /// Event keys whose voice line has already started once; a key found here does not start
        /// playback again.
        /// </summary>
        private System.Reflection.FieldInfo shopLookDead; private readonly HashSet<string> heardEvents = new HashSet<string>();
        /// <summary>
        /// Sample points of the body's meshes in body-local space, captured lazily the first time
        /// the bored lying pose runs.
        /// </summary>
        private Vector3[] boredBodyPoints;
        private float[] samples;
        private AudioClip[] lines;
        private string playingEvent;
        private int[] ambientLines, hurtLines;
        private readonly List<Binding> faces = new List<Binding>();

        public bool WavesEnabled { get { return state != null && state.Wave; } }
        public double VisitElapsed { get { return state == null ? 0 : Plugin.Elapsed(Plugin.Clock, state.Epoch); } }
        public float WaveDuration { get { return waveLength; } }
        public float PurchaseDuration { get { return Mathf.Max(waveLength, lines != null && lines[5] ? lines[5].length : 0); } }
        /// <summary>
        /// Parses "visit|t1,t2,…" into purchase times, keeping only entries for the given visit. A
        /// value is kept when it is finite, at least 0 and below 172800, and not already in the
        /// list; the result is sorted. Example: raw "v7|3.5,1,3.5,x" with visit "v7" gives [1,
        /// 3.5]. A mismatched prefix or empty input gives an empty list.
        /// </summary>
        internal static List<double> DecodeWaves(string raw, string visit)
        {
            List<double> result = new List<double>();
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(visit) || !raw.StartsWith(visit + "|", StringComparison.Ordinal)) return result;
            double v;
            foreach (string part in raw.Substring(visit.Length + 1).Split(','))
                if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0 && v < 172800 && !result.Contains(v)) result.Add(v);
            result.Sort(); return result;
        }
        public void SetPurchaseWaves(string raw, string visit)
        {
            // Decoding is skipped when the raw string equals the last one received.
            if (raw == cachedWaves) return; cachedWaves = raw;
            purchaseWaves = DecodeWaves(raw, visit);
        }
        /// <summary>
        /// Checks purchase waves first, then the greeting, then the current rare slot. Example with
        /// waveLength 2: at 2.2 s the greeting gives 0.7. At 216 s the rare slot starting at 215
        /// gives 1. At 220 s the result is -1, because 220 is past 215 + 2.
        /// </summary>
        private double WavePhase(double elapsed) // >= 0 only inside the smooth gesture.
        {
            if (!WavesEnabled) return -1;
            foreach (double v in purchaseWaves) if (elapsed >= v && elapsed < v + waveLength) return elapsed - v;
            if (elapsed >= GreetingTime && elapsed < GreetingTime + waveLength) return elapsed - GreetingTime;
            if (elapsed < RareWaveFirst) return -1;
            // Start of the current rare-wave slot: 100 + floor((elapsed - 100) / 115) * 115, for
            // example 215 for any elapsed from 215 up to 330.
            double start = RareWaveFirst + Math.Floor((elapsed - RareWaveFirst) / RareWaveInterval) * RareWaveInterval;
            if (elapsed >= start + waveLength) return -1;
            // A rare wave that would overlap any purchase wave is dropped, so the two gestures
            // never play together.
            foreach (double v in purchaseWaves) if (v < start + waveLength && v + waveLength > start) return -1;
            return elapsed - start;
        }
        /// <summary>
        /// Returns 0 while any wave plays. Otherwise it returns a SmoothStep of the distance, in
        /// seconds, to the nearest wave start or end, divided by 0.4 (WaveBlendSeconds + 0.15).
        /// Callers multiply idle and dance weights by it so those poses step aside around waves.
        /// </summary>
        private float WaveClearance(double elapsed) // 0 inside, smoothly 1 within 0.4s.
        {
            if (!WavesEnabled) return 1;
            if (WavePhase(elapsed) >= 0) return 0;
            // The greeting's start and end points are always candidates for the nearest distance;
            // each purchase wave adds its own start and end.
            double dist = Math.Min(Math.Abs(elapsed - GreetingTime), Math.Abs(elapsed - GreetingTime - waveLength));
            foreach (double v in purchaseWaves) dist = Math.Min(dist, Math.Min(Math.Abs(elapsed - v), Math.Abs(elapsed - v - waveLength)));
            // From one second before the first rare wave, the end of the current rare slot and the
            // start of the next slot (rare + interval) are also considered.
            if (elapsed >= RareWaveFirst - 1.0) {
                double rare = RareWaveFirst + Math.Floor((elapsed - RareWaveFirst) / RareWaveInterval) * RareWaveInterval;
                dist = Math.Min(dist, Math.Min(Math.Abs(elapsed - rare - waveLength), Math.Abs(elapsed - rare - RareWaveInterval)));
            }
            // Example: 0.2 s after a wave ends, 0.2 / 0.4 = 0.5 and SmoothStep gives 0.5; from 0.4
            // s on the result is 1.
            return Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(dist / (WaveBlendSeconds + 0.15))));
        }
        /// <summary>
        /// Finds the side's hip, knee and ankle by exact name. It returns null unless they form a
        /// direct parent chain under danceBody and both segments are at least 0.1 long. The rest
        /// foot pose is stored relative to the NPC root so PoseLeg can target it later.
        /// </summary>
        private Leg FindLeg(Transform[] nodes, string side)
        {
            Leg l = new Leg();
            foreach (Transform t in nodes) {
                if (t.name == "YerbHip_" + side) l.Hip = t;
                if (t.name == "YerbKnee_" + side) l.Knee = t;
                if (t.name == "YerbAnkle_" + side) l.Ankle = t;
            }
            // The chain must be exactly body → hip → knee → ankle; otherwise the IK in PoseLeg
            // would rotate the wrong bones.
            if (!l.Hip || !l.Knee || !l.Ankle || l.Knee.parent != l.Hip || l.Ankle.parent != l.Knee || l.Hip.parent != danceBody) return null;
            // Segment lengths come from the child bones' local offsets, so they are measured in
            // parent-local units.
            l.Upper = l.Knee.localPosition.magnitude; l.Lower = l.Ankle.localPosition.magnitude; if (l.Upper < .1f || l.Lower < .1f) return null;
            l.RestFoot = transform.InverseTransformPoint(l.Ankle.position);
            l.RestFootRotation = Quaternion.Inverse(transform.rotation) * l.Ankle.rotation;
            return l;
        }
        /// <summary>
        /// Enables articulated legs only when both legs and a marker named YerbLegForward are
        /// found. The marker's local position is taken as the facing direction; without all three,
        /// the legs keep whatever the clips give them.
        /// </summary>
        private void SetupLegs(Transform[] nodes)
        {
            if (!danceBody) return;
            legR = FindLeg(nodes, "R"); legL = FindLeg(nodes, "L");
            Transform forward = null; foreach (Transform t in nodes) if (t.name == "YerbLegForward") forward = t;
            if (legR == null || legL == null || !forward) { Debug.LogWarning("Fenrolio: original rigid legs retained; articulated shop rig unavailable."); return; }
            // The marker offset is turned from body space into root space and flattened onto the
            // horizontal plane, giving the direction the legs face.
            legForward = Vector3.ProjectOnPlane(transform.InverseTransformDirection(danceBody.TransformDirection(forward.localPosition)), Vector3.up).normalized;
            // A marker pointing almost straight up or down flattens to a short vector, so the legs
            // stay disabled.
            if (legForward.sqrMagnitude < .5f) return;
            // legRight = up × forward, so the side offsets in PoseLeg are always horizontal.
            legRight = Vector3.Cross(Vector3.up, legForward).normalized;
            legsReady = true; Debug.Log("Fenrolio: articulated hips, knees and ankles ready.");
        }
        private void ResetLeg(Leg l) { if (l == null) return; l.Hip.localRotation = Quaternion.identity; l.Knee.localRotation = Quaternion.identity; l.Ankle.localRotation = Quaternion.identity; }
        /// <summary>
        /// Analytic two-bone IK. It moves the foot toward RestFoot plus stride (forward), side ×
        /// spread (sideways) and lift (up), all scaled by w. It then solves the knee position in
        /// body space and sets hip, knee and ankle rotations, keeping the foot at its rest
        /// orientation relative to the root.
        /// </summary>
        private void PoseLeg(Leg l, float side, float stride, float lift, float spread, float w)
        {
            // With w = 0 the target is exactly the rest foot position, so a fading gesture lands
            // the feet back where they stood.
            Vector3 target = l.RestFoot + (legForward * stride + legRight * side * spread + Vector3.up * lift) * w;
            Vector3 local = danceBody.InverseTransformPoint(transform.TransformPoint(target));
            Vector3 hip = l.Hip.localPosition, desired = local - hip; if (desired.sqrMagnitude < .0001f) return;
            // Hip-to-foot distance is clamped between |Upper - Lower| and Upper + Lower, so the
            // square root below stays real and the leg never over-extends.
            Vector3 axis = desired.normalized; float d = Mathf.Clamp(desired.magnitude, Mathf.Abs(l.Upper - l.Lower) + .001f, l.Upper + l.Lower - .0001f);
            Vector3 heading = danceBody.InverseTransformDirection(transform.TransformDirection(legForward));
            // The knee bends toward the facing direction, taken perpendicular to the hip–foot
            // axis. If facing is nearly parallel to that axis, the pose is left unchanged.
            heading = Vector3.ProjectOnPlane(heading, axis).normalized; if (heading.sqrMagnitude < .01f) return;
            // Law of cosines: along is the knee's projection onto the hip–foot axis, and bend is
            // its offset from it. Example with Upper = Lower = 0.4 and d = 0.6: along = 0.3 and
            // bend = √(0.16 - 0.09) ≈ 0.265.
            float along = (l.Upper * l.Upper - l.Lower * l.Lower + d * d) / (2 * d), bend = Mathf.Sqrt(Mathf.Max(0, l.Upper * l.Upper - along * along));
            Vector3 knee = hip + axis * along + heading * bend, foot = hip + axis * d;
            // Each rotation turns a bone's rest offset onto its solved segment. The knee gets lr
            // relative to the hip's kr because knee rotation is local to the hip.
            Quaternion kr = Quaternion.FromToRotation(l.Knee.localPosition, knee - hip), lr = Quaternion.FromToRotation(l.Ankle.localPosition, foot - knee);
            l.Hip.localRotation = kr; l.Knee.localRotation = Quaternion.Inverse(kr) * lr;
            // The ankle rotation cancels the leg chain so the foot keeps the rotation it had at
            // rest relative to the NPC root.
            Quaternion desiredFoot = Quaternion.Inverse(danceBody.rotation) * transform.rotation * l.RestFootRotation;
            l.Ankle.localRotation = Quaternion.Inverse(lr) * desiredFoot;
        }
        /// <summary>
        /// Foot motion for dance kinds 0–4. s is the full-rate sine and h the half-rate sine. The
        /// right and left feet step in opposite directions, and a foot lifts only while its sine is
        /// positive. Kind 4 only widens the stance.
        /// </summary>
        private void ApplyFootwork(int kind, float phase, float w)
        {
            if (!legsReady) return;
            float s = Mathf.Sin(phase), h = Mathf.Sin(phase * .5f), r, lf, rl, ll, spread = .02f;
            r = lf = rl = ll = 0;
            switch (kind) {
                case 0: r = .045f * s; lf = -r; rl = .035f * Mathf.Max(0, s); ll = .035f * Mathf.Max(0, -s); spread = .04f; break;
                case 1: spread = .045f; r = .035f * h; lf = -r; rl = .035f * Mathf.Max(0, h); ll = .035f * Mathf.Max(0, -h); break;
                case 2: r = .055f * h; lf = -r; rl = .055f * Mathf.Max(0, s); ll = .055f * Mathf.Max(0, -s); break;
                case 3: r = .075f * s; lf = -r; rl = .045f * Mathf.Max(0, s); ll = .045f * Mathf.Max(0, -s); spread = .035f + .025f * Mathf.Abs(h); break;
                case 4: spread = .065f; break;
            }
            // Picks the sign that sends the right leg toward its own side of legRight, whichever
            // way the rig is mirrored.
            float side = Vector3.Dot(legR.RestFoot - legL.RestFoot, legRight) >= 0 ? 1 : -1;
            PoseLeg(legR, side, r, rl, spread, w); PoseLeg(legL, -side, lf, ll, spread, w);
        }
        /// <summary>
        /// Idle body language in 9.5 s slots. The body and head turn toward one of six preset
        /// angles, the arms shift slightly, and the feet stay pinned. It is skipped during the
        /// scheduled dance window, an active wave or a flinch, and is faded down near waves by
        /// WaveClearance.
        /// </summary>
        private void ApplyIdleLook(double elapsed)
        {
            if (!danceBody || !danceHead || elapsed < 0) return;
            bool dancing = state.Dance && elapsed >= DanceStart && (elapsed - DanceStart) % DanceInterval < DanceDuration;
            double hurt = double.IsNaN(HitAt) ? -1 : Plugin.Elapsed(Plugin.Clock, HitAt);
            float clearance = WaveClearance(elapsed);
            if (dancing || clearance <= 0 || (hurt >= 0 && hurt < flinchLength)) return;
            // Example: elapsed 20 gives slot 2 and t = 1.0. The body blend is 0 because t is
            // before 1.25, while the head blend has begun because it starts at 0.55. From t ≈ 3
            // the body is at full weight until t ≈ 6.2.
            int slot = (int)Math.Floor(elapsed / 9.5); float t = (float)(elapsed % 9.5);
            float blend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min((t - 1.25f) / 1.75f, (8 - t) / 1.8f))) * clearance;
            float headBlend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min((t - .55f) / 1.2f, (8.65f - t) / 1.6f))) * clearance;
            int pattern = slot % IdleYaws.Length;
            float yaw = IdleYaws[pattern], pitch = IdlePitches[pattern];
            // When the legs face the root's -Z, the pitch sign is flipped so the nod direction
            // matches the rig's facing.
            if (legsReady && Vector3.Dot(legForward, Vector3.forward) < 0) pitch = -pitch;
            // With legs the body takes 48% of the yaw, without them 27%, and the head adds the
            // remainder (yaw - turn). The total head turn therefore stays at the preset yaw.
            float turn = yaw * (legsReady ? .48f : .27f);
            float pitchRotation = legsReady ? pitch * .12f : 0;
            float sway = legsReady ? Mathf.Sin(t * .75f) * .009f : 0;
            OffsetPose(danceBody, new Vector3(pitchRotation, turn, -yaw * .045f), new Vector3(sway, legsReady ? -.018f : 0, 0), blend);
            OffsetPose(danceHead, new Vector3(pitch - pitchRotation, yaw - turn, Mathf.Sin(t * .85f) * 1.5f), Vector3.zero, headBlend);
            // Weight remains under a soft start/stop instead of a permanent pose.
            OffsetPose(upperR, new Vector3(1.6f, 0, 1.3f), Vector3.zero, blend);
            OffsetPose(upperL, new Vector3(-1.6f, 0, -1.3f), Vector3.zero, blend);
            // Re-solving the legs with zero offsets keeps the feet on their rest spots while the
            // body sways and lowers.
            if (legsReady && blend > 0.001f) { PoseLeg(legR, 1, 0, 0, 0, 1); PoseLeg(legL, -1, 0, 0, 0, 1); }
        }

        /// <summary>
        /// Restores every recorded transform in reverse order. When one node was offset several
        /// times in a frame, its earliest snapshot, the clean pose, is written last. Update calls
        /// this first each frame so offsets never accumulate.
        /// </summary>
        private void RestoreDance()
        {
            for (int i = danceOverrides.Count - 1; i >= 0; i--) {
                Pose p = danceOverrides[i];
                if (p.Node) { p.Node.localPosition = p.Position; p.Node.localRotation = p.Rotation; }
            }
            danceOverrides.Clear();
            // Leg joints are set back to identity local rotation rather than to a snapshot.
            if (legsReady) { ResetLeg(legR); ResetLeg(legL); }
        }

        /// <summary>
        /// Snapshots the node, then multiplies its local rotation by a weighted Euler offset (Slerp
        /// from identity) and adds a weighted local move. With weight 0 it changes nothing but
        /// still records the snapshot.
        /// </summary>
        private void OffsetPose(Transform t, Vector3 euler, Vector3 move, float weight)
        {
            if (!t) return;
            danceOverrides.Add(new Pose { Node = t, Position = t.localPosition, Rotation = t.localRotation });
            t.localRotation = t.localRotation * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(euler), weight);
            t.localPosition += move * weight;
        }

        /// <summary>
        /// Hit recoil lasting flinchLength. The weight rises over the first 18% and falls over the
        /// remaining 82%, so with 0.6 s it peaks at 0.108 s. At peak the body is pushed 0.14
        /// opposite its facing and tilted 18°.
        /// </summary>
        private void ApplyStrongFlinch()
        {
            if (!danceBody || double.IsNaN(HitAt)) return;
            double age = Plugin.Elapsed(Plugin.Clock, HitAt);
            if (age < 0 || age >= flinchLength) return;
            float t = (float)age / flinchLength, blend = t < .18f ? Mathf.SmoothStep(0, 1, t / .18f)
                : 1 - Mathf.SmoothStep(0, 1, (t - .18f) / .82f);
            // Uses legForward as facing when legs are ready, otherwise the root's forward. The
            // body moves opposite this direction and tips about the horizontal axis across it.
            Vector3 back = legsReady ? transform.TransformDirection(legForward) : transform.forward;
            Vector3 axis = Vector3.Cross(Vector3.up, back).normalized;
            danceOverrides.Add(new Pose { Node = danceBody, Position = danceBody.localPosition, Rotation = danceBody.localRotation });
            danceBody.position -= back * (.14f * blend);
            danceBody.rotation = Quaternion.AngleAxis(-18 * blend, axis) * danceBody.rotation;
            // The feet are re-pinned so only the upper body recoils.
            if (legsReady) { PoseLeg(legR, 1, 0, 0, 0, 1); PoseLeg(legL, -1, 0, 0, 0, 1); }
        }

        /// <summary>
        /// Dance arm swing. The side sign from the upper arm's local x mirrors the roll for the
        /// left and right arms, so one phase formula serves both.
        /// </summary>
        private void DanceArm(Transform upper, Transform lower, float phase, float weight)
        {
            if (!upper || !lower) return;
            float side = upper.localPosition.x >= 0f ? 1f : -1f, s = Mathf.Sin(phase);
            OffsetPose(upper, new Vector3(-24 - 20 * s, 14 * s * side, side * (37 + 25 * s)), Vector3.zero, weight);
            OffsetPose(lower, new Vector3(-45 - 20 * Mathf.Cos(phase), 0, side * (12 + 17 * s)), Vector3.zero, weight);
        }

        /// <summary>
        /// Returns -1 for a missing transform as well as for one on the negative-x side.
        /// </summary>
        private float Side(Transform t) { return t && t.localPosition.x >= 0 ? 1 : -1; }
        private void DiscoArm(Transform upper, Transform lower, float lift, float w)
        {
            float side = Side(upper);
            OffsetPose(upper, new Vector3(-18 - 35 * lift, 0, side * (22 + 100 * lift)), Vector3.zero, w);
            OffsetPose(lower, new Vector3(-15 - 40 * (1 - lift), 0, side * 8), Vector3.zero, w);
        }
        private void RobotArm(Transform upper, Transform lower, float step, float w)
        { float side = Side(upper); OffsetPose(upper, new Vector3(-35 + 30 * step, 0, side * 55), Vector3.zero, w); OffsetPose(lower, new Vector3(-75 + 20 * step, 0, side * 15 * step), Vector3.zero, w); }
        private void ShuffleArm(Transform upper, Transform lower, float swing, float w)
        { float side = Side(upper); OffsetPose(upper, new Vector3(42 * swing, 0, side * 18), Vector3.zero, w); OffsetPose(lower, new Vector3(-27 - 15 * swing, 0, 0), Vector3.zero, w); }
        private void TwerkArm(Transform upper, Transform lower, float w)
        { float side = Side(upper); OffsetPose(upper, new Vector3(-20, 0, side * 18), Vector3.zero, w); OffsetPose(lower, new Vector3(-28, 0, side * 9), Vector3.zero, w); }

        private void ApplyDance(double elapsed)
        {
            if (!state.Dance || !danceBody || elapsed < DanceStart) return;
            double hurt = double.IsNaN(HitAt) ? -1 : Plugin.Elapsed(Plugin.Clock, HitAt);
            double danceAge = (elapsed - DanceStart) % DanceInterval;
            if (hurt >= 0 && (hurt < flinchLength || (danceAge < DanceDuration && hurt <= danceAge))) return;
            if (danceAge >= DanceDuration) return;

            float t = (float)danceAge;
            float applied = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(t, (float)DanceDuration - t) / .45f)) * WaveClearance(elapsed);
            if (applied <= 0) return;
            int cycle = (int)Math.Floor((elapsed - DanceStart) / DanceInterval);
            int kind = danceOrder[cycle % danceOrder.Length];
            ApplyDancePose(kind, t, applied);
        }
        /// <summary>
        /// Upper-body choreography for dance kinds 0–4 at 1.8 beats per second, then footwork for
        /// the same kind. bounce ranges from 0 to 0.024; with legs ready the body is also lowered,
        /// and the feet are re-solved to stay planted.
        /// </summary>
        private void ApplyDancePose(int kind, float t, float w)
        {
            float phase = t * Mathf.PI * 2 * 1.8f, beat = Mathf.Sin(phase), half = Mathf.Sin(phase * .5f);
            float bounce = (1 - Mathf.Cos(phase)) * .012f;
            switch (kind) {
                case 0:
                    OffsetPose(danceBody, new Vector3(0, 6 * half, 3 * half), new Vector3(.018f * half, legsReady ? -.045f + bounce : bounce, 0), w);
                    OffsetPose(danceHead, new Vector3(4 * beat, -5 * half, -2 * half), Vector3.zero, w);
                    DanceArm(upperR, lowerR, phase, w); DanceArm(upperL, lowerL, phase + Mathf.PI, w); break;
                case 1: {// Slow groove, distinct stronger hips.
                    OffsetPose(danceBody, new Vector3(0, 9 * half, 5 * half), new Vector3(.022f * half, legsReady ? -.032f + bounce * .5f : bounce * .5f, 0), w);
                    DiscoArm(upperR, lowerR, .5f + .5f * half, w);
                    DiscoArm(upperL, lowerL, .5f - .5f * half, w);
                    OffsetPose(danceHead, new Vector3(-5 * beat, 12 * half, -4 * half), Vector3.zero, w); break;
                }
                case 2: {
                    // Steps five times per second. sin(n × 1.57) moves through about 0, 1, 0, -1
                    // in turn, giving a held, mechanical pose change.
                    float robot = Mathf.Sin(Mathf.Floor(t * 5) * 1.57f);
                    OffsetPose(danceBody, new Vector3(2 * robot, 12 * robot, 4 * robot), legsReady ? new Vector3(0, -.045f, 0) : Vector3.zero, w);
                    RobotArm(upperR, lowerR, robot, w); RobotArm(upperL, lowerL, -robot, w);
                    OffsetPose(danceHead, new Vector3(0, -18 * robot, 0), Vector3.zero, w); break;
                }
                case 3:
                    OffsetPose(danceBody, new Vector3(3 * beat, 7 * half, 7 * half), new Vector3(.035f * half, legsReady ? -.045f + bounce : bounce, 0), w);
                    ShuffleArm(upperR, lowerR, beat, w); ShuffleArm(upperL, lowerL, -beat, w);
                    OffsetPose(danceHead, new Vector3(5 * beat, -8 * half, -4 * half), Vector3.zero, w); break;
                case 4: {// Playful twerk: big hips, one arm back, head bobbing.
                    float twerk = Mathf.Sin(phase * 1.6f);
                    // Hip tilt and drop are larger with articulated legs (-0.12 height), because
                    // the IK knees absorb the lowering.
                    OffsetPose(danceBody, new Vector3(legsReady ? 12 + 3 * twerk : 13 + 5 * twerk, 24, 3 * half),
                        new Vector3(0, legsReady ? -.12f + .022f * twerk : -.023f + .012f * twerk, .014f * twerk), w);
                    OffsetPose(danceHead, new Vector3(-10 - 4 * twerk, -18, -2 * half), Vector3.zero, w);
                    TwerkArm(upperR, lowerR, w); TwerkArm(upperL, lowerL, w); break;
                }
            }
            ApplyFootwork(kind, phase, w);
        }
        /// <summary>
        /// Facing direction in root space, for use outside this class.
        /// </summary>
        public Vector3 GuardianForward { get { return legsReady ? legForward : Vector3.forward; } }
        /// <summary>
        /// Switches to the guardian timeline. The dance kind is clamped to 0..4, and the voice
        /// range shortens to 9 with linear rolloff. Times are in the same elapsed seconds used by
        /// GuardianPose and GuardianDialogue.
        /// </summary>
        public void SetGuardian(int kind, float landing, float danceAt, float runAt)
        {
            guardianMode = true;
            guardianDance = Mathf.Clamp(kind, 0, 4);
            guardianLanding = landing; guardianDanceAt = danceAt; guardianRunAt = runAt;
            if (voice) { voice.maxDistance = 9f; voice.rolloffMode = AudioRolloffMode.Linear; }
        }
        private void GuardianDialogue(double t)
        {
            int line = t >= guardianDanceAt ? 8 : 9;
            double age = t - (line == 8 ? guardianDanceAt : 0);
            AudioClip clip = lines[line]; string key = "guardian:" + line;
            if (t < 0 || t >= guardianRunAt || !clip || age < 0 || age >= clip.length
                || clip.loadState != AudioDataLoadState.Loaded || clip.samples <= 0) { if (voice.isPlaying) voice.Stop(); return; }
            if (playingEvent != key) {
                voice.Stop(); playingEvent = key; voice.clip = clip;
                voice.timeSamples = Mathf.Clamp((int)(age * clip.frequency), 0, clip.samples - 1); voice.Play();
            }
        }
        /// <summary>
        /// Guardian timeline in elapsed seconds. Before landing: leaning, arms out, feet lifted.
        /// Until the dance: a crouch that fades out. Until the run: the chosen dance. Then a
        /// running cycle for RunDuration, followed by arm and leg changes driven by turn (over
        /// StumbleDuration) and crouch (over FallDuration).
        /// </summary>
        private void GuardianPose(double elapsed)
        {
            float t = (float)elapsed;
            if (t < 0 || !danceBody) return;
            if (t < guardianLanding) {
                OffsetPose(danceBody, new Vector3(8, 0, 0), Vector3.zero, 1);
                OffsetPose(upperR, new Vector3(-10, 0, Side(upperR) * 12), Vector3.zero, 1);
                OffsetPose(upperL, new Vector3(-10, 0, Side(upperL) * 12), Vector3.zero, 1);
                if (legsReady) { PoseLeg(legR, 1, .04f, .1f, .03f, 1); PoseLeg(legL, -1, -.03f, .13f, .03f, 1); }
                return;
            }
            if (t < guardianDanceAt) { // Body plants first, then the feet follow.
                // The plant weight falls from 1 to 0 over 0.45 s after landing, so the deep crouch
                // springs back up.
                float plant = 1 - Mathf.Clamp01((t - guardianLanding) / 0.45f);
                OffsetPose(danceBody, new Vector3(32, 0, 0), new Vector3(0, -.24f, 0), plant);
                if (legsReady) { PoseLeg(legR, 1, 0, 0, .045f, 1); PoseLeg(legL, -1, 0, 0, .045f, 1); }
                return;
            }
            if (t < guardianRunAt) {
                // The dance fades in after danceAt and out before runAt over WaveBlendSeconds. The
                // appreciation gesture shares that weight.
                float dt = t - guardianDanceAt, w = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(dt, guardianRunAt - t) / WaveBlendSeconds));
                ApplyDancePose(guardianDance, dt, w); ApplyAppreciation(t, w); return;
            }
            float rt = t - guardianRunAt;
            if (rt < GuardianActor.RunDuration) {
                // Three strides per second; each foot swings ±0.16 and lifts only while its cosine
                // half is positive.
                float phase = rt * Mathf.PI * 2 * 3, beat = Mathf.Sin(phase);
                OffsetPose(danceBody, new Vector3(14, 0, 3 * beat), new Vector3(0, -.04f + .025f * Mathf.Abs(beat), 0), 1);
                ShuffleArm(upperR, lowerR, -beat, 1); ShuffleArm(upperL, lowerL, beat, 1);
                if (legsReady) {
                    PoseLeg(legR, 1, .16f * beat, .11f * Mathf.Max(0, Mathf.Cos(phase)), .015f, 1);
                    PoseLeg(legL, -1, -.16f * beat, .11f * Mathf.Max(0, -Mathf.Cos(phase)), .015f, 1);
                }
            }
            else {
                float turn = Mathf.Clamp01((rt - GuardianActor.RunDuration) / GuardianActor.StumbleDuration);
                float crouch = Mathf.SmoothStep(0, 1, Mathf.Clamp01((rt - GuardianActor.RunDuration - GuardianActor.StumbleDuration) / GuardianActor.FallDuration));
                float jump = Mathf.Sin(turn * Mathf.PI);
                OffsetPose(upperR, new Vector3(-65 * (1 - crouch), 0, Side(upperR) * (30 + 35 * jump + 20 * crouch)), Vector3.zero, 1);
                OffsetPose(upperL, new Vector3(-60 * (1 - crouch), 0, Side(upperL) * (35 + 30 * jump + 20 * crouch)), Vector3.zero, 1);
                OffsetPose(lowerR, new Vector3(-25 * (1 - crouch), 0, 0), Vector3.zero, 1);
                OffsetPose(lowerL, new Vector3(-35 * (1 - crouch), 0, 0), Vector3.zero, 1);
                if (legsReady && crouch < .01f) { PoseLeg(legR, 1, .1f * (1 - turn), .05f * jump, .02f, 1); PoseLeg(legL, -1, -.1f * (1 - turn), .02f, .03f, 1); }
            }
        }

        /// <summary>
        /// Hit cue length: the longest of the flinch and any hurt voice line, but never less than 2
        /// seconds.
        /// </summary>
        public float HitReactionDuration
        {
            get
            {
                float length = flinchLength;
                if (lines != null && hurtLines != null)
                    foreach (int line in hurtLines)
                        if (lines[line]) length = Mathf.Max(length, lines[line].length);
                return Mathf.Max(2, length);
            }
        }

        /// <summary>
        /// Turns the head toward the nearest active avatar in front of the NPC. The target is
        /// re-chosen every 0.45 s within a squared distance of 9 (seated) or 36. A bool field named
        /// deadSet, read by reflection when present, excludes a target. Angles are smoothed over
        /// time and applied with the given weight.
        /// </summary>
        private void LookAtNearbyCustomer(float weight, bool seated)
        {
            if (!danceHead || avatarType == null) return;
            if (Time.unscaledTime >= nextShopLook) {
                nextShopLook = Time.unscaledTime + .45f; shopLookTarget = null;
                float best = seated ? 9 : 36;
                Vector3 front = legsReady ? legForward : Vector3.forward;
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(avatarType)) {
                    Component c = obj as Component; if (!c || !c.gameObject.activeInHierarchy) continue;
                    if (shopLookDead == null) shopLookDead = avatarType.GetField("deadSet", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // The field is looked up once and read only when it is a bool, so avatars
                    // without it are treated as eligible.
                    if (shopLookDead != null && shopLookDead.FieldType == typeof(bool) && (bool)shopLookDead.GetValue(c)) continue;
                    Vector3 local = transform.InverseTransformPoint(c.transform.position);
                    float d = local.sqrMagnitude;
                    if (d > best) continue;
                    Vector3 flat = Vector3.ProjectOnPlane(local, Vector3.up);
                    // A dot product of at least 0.15 with the facing direction keeps targets
                    // within roughly 81° of straight ahead.
                    if (Vector3.Dot(flat.normalized, front) < 0.15f) continue; // Never rotate toward a customer behind him.
                    best = d; shopLookTarget = c;
                }
            }
            float yaw = 0, pitch = 0;
            if (shopLookTarget) {
                Vector3 fwd = legsReady ? legForward : Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                // Aims at a point 0.5 above the target's origin, measured from the head.
                Vector3 local = transform.InverseTransformDirection(shopLookTarget.transform.position - danceHead.position + Vector3.up * .5f);
                // Yaw is clamped to ±40° and pitch to -28..16°, so the head never twists past a
                // plausible range.
                yaw = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(local, right), Vector3.Dot(local, fwd)) * Mathf.Rad2Deg, -40, 40);
                pitch = Mathf.Clamp(-Mathf.Atan2(local.y, Vector3.ProjectOnPlane(local, Vector3.up).magnitude) * Mathf.Rad2Deg, -28, 16);
                if (legsReady && Vector3.Dot(fwd, Vector3.forward) < 0) pitch = -pitch;
            }
            // Frame-rate-independent smoothing: blend = 1 - e^(-4·dt), about 0.064 at 60 fps, so
            // the head covers about 63% of the way in 0.25 s.
            float blend = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 4); shopLookYaw = Mathf.Lerp(shopLookYaw, yaw, blend);
            shopLookPitch = Mathf.Lerp(shopLookPitch, pitch, blend); OffsetPose(danceHead, new Vector3(shopLookPitch, shopLookYaw, 0), Vector3.zero, weight);
        }

        /// <summary>
        /// Zero for a null array, an out-of-range index or a missing clip, so schedules treat
        /// absent lines as instant.
        /// </summary>
        private float LineLength(int index) { return lines == null || index < 0 || index >= lines.Length || !lines[index] ? 0 : lines[index].length; }
        private ShopCue Cue(ShopActivity kind, double age, float duration, int line = -1, string key = null, int danceKind = 0)
        { return new ShopCue { Kind = kind, Age = age, Duration = duration, Line = line, Key = key, DanceKind = danceKind }; }
        /// <summary>
        /// True when the latest hit, converted to visit time, falls between the cue's start and
        /// now. Lower cues in ResolveShopCue that a hit interrupted are then skipped for the rest
        /// of their window.
        /// </summary>
        private bool HitInterrupted(double start, double elapsed)
        { double at = Plugin.Elapsed(HitAt, state.Epoch); return !double.IsNaN(at) && at >= start && at <= elapsed; }

        // Purchase and dancing are traffic-gated by the host; idle speech/dance and
        // rare waves remain available while nobody is inside. Hits outrank cosmetics.
        private ShopCue ResolveShopCue(double elapsed)
        {
            // Priority, highest first: celebration, hit, purchase, group dance, greeting, bored,
            // ambient line, rare wave, scheduled dance, idle. The first cue whose window contains
            // the current time wins. Each returned Key identifies one occurrence so the dialogue
            // knows when to start a line.
            if (CelebrationLocked) return Cue(ShopActivity.Celebration, 0, gratitudeDanceDuration);
            if (elapsed < 0) return Cue(ShopActivity.Idle, 0, 0);
            double hit = Plugin.Elapsed(Plugin.Clock, HitAt);
            // Example: HitAt 12.34 with two hurt lines gives floor(123.4) = 123, and 123 % 2 = 1,
            // so hurtLines[1]. The key embeds HitAt in round-trip form, so each hit is a new
            // event.
            if (hit >= 0 && hit < HitReactionDuration)
                return Cue(ShopActivity.Hit, hit, HitReactionDuration, hurtLines.Length == 0 ? -1 : hurtLines[(int)(Math.Floor(HitAt * 10) % hurtLines.Length)],
                    "hit:" + HitAt.ToString("R", CultureInfo.InvariantCulture));
            double latestPurchase = 0;
            // latestPurchase ends as the last purchase at or before now (the list is sorted); the
            // bored timer counts from it.
            foreach (double when in purchaseWaves) {
                if (when <= elapsed) latestPurchase = when;
                double age = elapsed - when; if (age >= 0 && age < PurchaseDuration && !HitInterrupted(when, elapsed))
                    return Cue(ShopActivity.Purchase, age, PurchaseDuration, 5, "purchase:" + when.ToString("R", CultureInfo.InvariantCulture));
            }
            double group = Plugin.Elapsed(Plugin.Clock, GroupDanceAt);
            // A group dance lasts 13 s from GroupDanceAt. A hit after it started cancels it.
            if (group >= 0 && group < 13 && !HitInterrupted(elapsed - group, elapsed)) return Cue(ShopActivity.GroupDance, group, 13);
            double greeting = elapsed - 1, greetingDuration = Mathf.Max(LineLength(1), waveLength + .5f);
            if (greeting >= 0 && greeting < greetingDuration && !HitInterrupted(1, elapsed)) return Cue(ShopActivity.Greeting, greeting, (float)greetingDuration, 1, "greeting");
            double quiet = latestPurchase + 120, boredAge = elapsed - quiet;
            float boredDuration = Mathf.Max(.1f, LineLength(2)) + 1.2f + 15 + 1.2f;
            if (boredAge >= 0 && boredAge < boredDuration && !HitInterrupted(quiet, elapsed))
                return Cue(ShopActivity.Bored, boredAge, boredDuration, boredAge < LineLength(2) + 1.2 ? 2 : 10,
                    "bored:" + quiet.ToString("R", CultureInfo.InvariantCulture) + (boredAge < LineLength(2) + 1.2 ? ":complain" : ":seated"));
            // Ambient lines begin 35 s into the visit. Example with Interval 30: at 70 s, slot =
            // floor(35 / 30) = 1, and the line starts at 35 + 30 + r with r in 0..15.
            double ambientElapsed = elapsed - 35;
            if (ambientElapsed >= 0 && ambientLines.Length > 0) {
                long slot = (long)Math.Floor(ambientElapsed / state.Interval);
                if (slot != cachedAmbientSlot) {
                    // Seeded from visit, epoch and slot, so each slot's start offset and line are
                    // reproducible; the pick is cached until the slot changes.
                    cachedAmbientSlot = slot; var random = new System.Random(state.Visit * 397 ^ (int)(long)(state.Epoch * 1000) ^ (int)(slot * 7919L));
                    cachedAmbientStart = 35 + slot * state.Interval + random.Next(0, 16); cachedAmbientLine = ambientLines[random.Next(ambientLines.Length)];
                }
                double start = cachedAmbientStart; int line = cachedAmbientLine; double age = elapsed - start;
                if (age >= 0 && age < LineLength(line) && !HitInterrupted(start, elapsed))
                    return Cue(ShopActivity.Ambient, age, LineLength(line), line, "idle:" + slot);
            }
            // Rare wave cue from the same slot arithmetic as WavePhase.
            if (WavesEnabled && elapsed >= RareWaveFirst) {
                double wave = RareWaveFirst + Math.Floor((elapsed - RareWaveFirst) / RareWaveInterval) * RareWaveInterval;
                double age = elapsed - wave; if (age < waveLength && !HitInterrupted(wave, elapsed)) return Cue(ShopActivity.Wave, age, waveLength);
            }
            if (state.Dance && elapsed >= DanceStart) {
                long cycle = (long)Math.Floor((elapsed - DanceStart) / DanceInterval); double start = DanceStart + cycle * DanceInterval, age = elapsed - start;
                if (age < DanceDuration && !HitInterrupted(start, elapsed)) {
                    if (cycle != cachedDanceCycle) {
                        cachedDanceCycle = cycle; int seed = state.Visit * 397 ^ (int)(long)(state.Epoch * 1000) ^ (int)(cycle * 104729L) ^ 0x4B1D;
                        cachedDanceLine = new System.Random(seed).Next(3) == 0 ? 8 : -1;
                    }
                    return Cue(ShopActivity.Dance, age, (float)DanceDuration, cachedDanceLine, "dance:" + cycle, danceOrder[(int)(cycle % danceOrder.Length)]);
                }
            }
            // Nothing scheduled: idle look-around.
            return Cue(ShopActivity.Idle, 0, 0);
        }
        private double ShopWavePhase(ShopCue c)
        {
            if (!WavesEnabled) return -1;
            if (c.Kind == ShopActivity.Greeting) return c.Age - .5;
            if (c.Kind == ShopActivity.Wave || c.Kind == ShopActivity.Purchase || (c.Kind == ShopActivity.Ambient && c.Line == 1)) return c.Age;
            return -1;
        }
        /// <summary>
        /// Layers the current cue's procedural pose on top of the animated pose. It runs from
        /// LateUpdate after the playable graph has been evaluated.
        /// </summary>
        private void ApplyShopCue(double elapsed)
        {
            ShopCue c = activeShopCue;
            // Edge fade for the cue. Example: with Duration 3 and age 0.1, min(0.1, 2.9) / 0.25 =
            // 0.4, and SmoothStep gives about 0.35.
            float age = (float)c.Age, w = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(age, c.Duration - age) / WaveBlendSeconds));
            switch (c.Kind) {
                case ShopActivity.Celebration: ApplyGratitudeDance(); break;
                case ShopActivity.GroupDance: ApplyFestivalDance(age, 13, false); break;
                case ShopActivity.Hit:
                    // The recoil covers the flinch time; for the rest of the hit cue the head
                    // shakes and the right arm is raised.
                    if (age < flinchLength) ApplyStrongFlinch();
                    else { OffsetPose(danceHead, new Vector3(-8 + 6 * Mathf.Sin(age * 9), 10 * Mathf.Sin(age * 6), 0), Vector3.zero, w);
                        OffsetPose(upperR, new Vector3(-30, 0, Side(upperR) * (42 + 10 * Mathf.Sin(age * 8))), Vector3.zero, w);
                        OffsetPose(lowerR, new Vector3(-60, 0, 0), Vector3.zero, w); } break;
                case ShopActivity.Greeting: OffsetPose(danceBody, new Vector3(6, 0, 0), Vector3.zero, w); LookAtNearbyCustomer(w, false); break;
                case ShopActivity.Purchase: OffsetPose(danceHead, new Vector3(12 * Mathf.Sin(age * 6), -12, 0), Vector3.zero, w);
                    OffsetPose(upperL, new Vector3(-12, 0, Side(upperL) * 50), Vector3.zero, w); OffsetPose(lowerL, new Vector3(-12, 0, 0), Vector3.zero, w); break;
                case ShopActivity.Bored: ApplyBoredPose(age, c.Duration); break;
                case ShopActivity.Ambient:
                    if (c.Line == 1) { OffsetPose(danceBody, new Vector3(5, 0, 0), Vector3.zero, w); break; }
                    if (c.Line == 7) { OffsetPose(upperR, new Vector3(-15, 0, Side(upperR) * 55), Vector3.zero, w); OffsetPose(upperL, new Vector3(-15, 0, Side(upperL) * 55), Vector3.zero, w);
                        OffsetPose(lowerR, new Vector3(-55, 0, 0), Vector3.zero, w); OffsetPose(lowerL, new Vector3(-55, 0, 0), Vector3.zero, w); }
                    OffsetPose(danceHead, new Vector3(6 * Mathf.Sin(age * 4), 9 * Mathf.Sin(age * 3), 3), Vector3.zero, w); break;
                case ShopActivity.Dance: ApplyDancePose(c.DanceKind, age, w); break;
                case ShopActivity.Wave: break;
                default: ApplyIdleLook(elapsed); break;
            }
        }
        private void ApplyBoredPose(float t, float duration)
        {
            float complaint = Mathf.Max(.1f, LineLength(2));
            if (t < complaint) { // Head drop plus sarcastic pointing arm.
                float w = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(t, complaint - t) / .2f));
                OffsetPose(danceHead, new Vector3(4, 18 * Mathf.Sin(t * 9), 0), Vector3.zero, w);
                OffsetPose(upperR, new Vector3(-20, 0, Side(upperR) * 60), Vector3.zero, w);
                OffsetPose(lowerR, new Vector3(-40 - 20 * Mathf.Sin(t * 7), 0, 0), Vector3.zero, w); return;
            }
            float shift = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min((t - complaint) / 1.2f, (duration - t) / 1.2f)));
            if (!danceBody) return;
            if (boredBodyPoints == null) CaptureBoredBodyPoints();
            Vector3 right = legsReady ? transform.TransformDirection(legRight) : transform.right;
            Vector3 forward = legsReady ? transform.TransformDirection(legForward) : transform.forward;
            danceOverrides.Add(new Pose { Node = danceBody, Position = danceBody.localPosition, Rotation = danceBody.localRotation });
            // World-space tip about the horizontal right axis, so the NPC lies down along its
            // facing regardless of body-local orientation.
            danceBody.rotation = Quaternion.AngleAxis(90 * shift, right) * danceBody.rotation;
            danceBody.position += forward * .22f * shift;
            OffsetPose(danceHead, new Vector3(-8, 35, 4), Vector3.zero, shift);
            OffsetPose(upperR, new Vector3(-10, 0, Side(upperR) * 22), Vector3.zero, shift);
            OffsetPose(upperL, new Vector3(-12, 0, Side(upperL) * 18), Vector3.zero, shift);
            OffsetPose(lowerR, new Vector3(-18, 0, 0), Vector3.zero, shift);
            OffsetPose(lowerL, new Vector3(-12, 0, 0), Vector3.zero, shift);
            float floor = float.PositiveInfinity;
            // Lowest world height of the captured sample points after the lying pose is applied.
            foreach (Vector3 p in boredBodyPoints) floor = Mathf.Min(floor, danceBody.TransformPoint(p).y);
            // The floor correction reaches full strength at a third of the way into the shift,
            // lifting the body out of the ground early in the lie-down.
            if (!float.IsInfinity(floor)) danceBody.position += Vector3.up * (transform.position.y + .025f - floor)
                * Mathf.SmoothStep(0, 1, Mathf.Clamp01(shift * 3));
        }

        /// <summary>
        /// Collects body-local points from every active mesh under the body. Skinned meshes are
        /// baked into a temporary mesh. If nothing is found, two points (the origin and 0.8 below)
        /// stand in for the body's extent.
        /// </summary>
        private void CaptureBoredBodyPoints()
        {
            List<Vector3> points = new List<Vector3>();
            foreach (MeshFilter filter in danceBody.GetComponentsInChildren<MeshFilter>(false))
                if (filter.sharedMesh) AddBoredMesh(points, filter.transform, filter.sharedMesh);
            foreach (SkinnedMeshRenderer skinned in danceBody.GetComponentsInChildren<SkinnedMeshRenderer>(false)) {
                // The baked mesh exists only for sampling and is destroyed in finally even when
                // baking throws.
                Mesh baked = new Mesh(); try { skinned.BakeMesh(baked); if (baked.vertexCount > 0) AddBoredMesh(points, skinned.transform, baked); } catch (Exception) { }
                finally { UnityEngine.Object.Destroy(baked); }
            }
            if (points.Count == 0) { points.Add(Vector3.zero); points.Add(Vector3.down * .8f); }
            boredBodyPoints = points.ToArray();
        }

        private void AddBoredMesh(List<Vector3> points, Transform source, Mesh mesh)
        {
            if (mesh.isReadable && mesh.vertices.Length > 0) {
                // At most about 1500 points per mesh are kept: 4500 vertices give step 3.
                // Unreadable meshes contribute their bounds' corners instead.
                Vector3[] vertices = mesh.vertices; int step = Mathf.Max(1, vertices.Length / 1500);
                for (int i = 0; i < vertices.Length; i += step) points.Add(danceBody.InverseTransformPoint(source.TransformPoint(vertices[i])));
            } else AddBoredBounds(points, source, mesh.bounds);
        }

        private void AddBoredBounds(List<Vector3> points, Transform source, Bounds b)
        {
            // Bits 0, 1 and 2 of i choose min or max for x, y and z, producing all 8 box corners.
            for (int i = 0; i < 8; i++) points.Add(danceBody.InverseTransformPoint(source.TransformPoint(new Vector3(
                (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z))));
        }

        /// <summary>
        /// Must run first: it stores the schedule state and dialogue clips and selects the ambient
        /// and hurt lines that exist. It shuffles the dance order, finds bones and legs, and
        /// replaces the animator controller with a manual playable graph when Idle and Wave clips
        /// are present. It also configures the voice source and finds mouth and blink blend shapes.
        /// </summary>
        public void Initialize(AudioClip[] dialogue, State s)
        {
            state = s; lines = dialogue; animator = GetComponent<Animator>();
            // Ambient lines are chosen from indices 0, 1, 6 and 7 and hurt lines from 3 and 4;
            // only present clips are kept, so either list may be empty.
            List<int> ambient = new List<int>(); int[] candidates = { 0, 1, 6, 7 };
            foreach (int c in candidates) if (lines[c]) ambient.Add(c);
            ambientLines = ambient.ToArray();
            List<int> hurt = new List<int>();
            foreach (int line in new int[] { 3, 4 }) if (lines[line]) hurt.Add(line);
            hurtLines = hurt.ToArray();
            // Fisher–Yates shuffle seeded from visit and epoch, giving each visit its own
            // reproducible order of the five dance kinds.
            int dSeed = s.Visit * 397 ^ (int)(long)(s.Epoch * 1000);
            System.Random dr = new System.Random(dSeed);
            for (int i = danceOrder.Length - 1; i > 0; i--) { int j = dr.Next(i + 1); int tmp = danceOrder[i]; danceOrder[i] = danceOrder[j]; danceOrder[j] = tmp; }
            // Resolve by stable extracted strings, independent of hierarchy order.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) switch (t.name) {
                case "body": danceBody = t; break;
                case "head": danceHead = t; break;
                case "upperR": upperR = t; break; case "lowerR": lowerR = t; break;
                case "upperL": upperL = t; break; case "lowerL": lowerL = t; break;
            }
            // Runs after the body is found, because SetupLegs and FindLeg require danceBody.
            SetupLegs(GetComponentsInChildren<Transform>(true));
            if (!danceBody || !upperR || !lowerR || !upperL || !lowerL) Debug.LogWarning("Fenrolio: dance transforms incomplete.");
            // Without both an Idle and a Wave clip, the prefab's controller keeps running and the
            // graph stays invalid, so Update skips the mixer.
            if (animator && animator.runtimeAnimatorController) {
                AnimationClip idleClip = null, waveClip = null, flinchClip = null;
                foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips) {
                    if (c.name == "Idle") idleClip = c; if (c.name == "Wave") waveClip = c; if (c.name == "Flinch") flinchClip = c;
                }
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.applyRootMotion = false;
                if (idleClip && waveClip) {
                    idleLength = Mathf.Max(.1f, idleClip.length); waveLength = Mathf.Max(.1f, waveClip.length);
                    // Removing the controller hands pose control to the playable output created
                    // below.
                    animator.runtimeAnimatorController = null; animator.speed = 1; // Playables are independent of avatar timeScale.
                    // Manual update mode and zero clip speeds mean the clips advance only through
                    // the SetTime calls in Update.
                    motionGraph = PlayableGraph.Create("FenrolioMotion"); motionGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    mixer = AnimationMixerPlayable.Create(motionGraph, 3);
                    idlePlayable = AnimationClipPlayable.Create(motionGraph, idleClip);
                    wavePlayable = AnimationClipPlayable.Create(motionGraph, waveClip);
                    motionGraph.Connect(idlePlayable, 0, mixer, 0); motionGraph.Connect(wavePlayable, 0, mixer, 1);
                    idlePlayable.SetSpeed(0); wavePlayable.SetSpeed(0);
                    if (flinchClip) {
                        flinchLength = Mathf.Max(.1f, flinchClip.length);
                        flinchPlayable = AnimationClipPlayable.Create(motionGraph, flinchClip);
                        motionGraph.Connect(flinchPlayable, 0, mixer, 2); flinchPlayable.SetSpeed(0); hasFlinch = true;
                    } else Debug.LogWarning("Fenrolio: Flinch clip missing.");
                    // Mixer inputs: 0 idle, 1 wave, 2 flinch; the graph starts on pure idle.
                    mixer.SetInputWeight(0, 1); mixer.SetInputWeight(1, 0); mixer.SetInputWeight(2, 0);
                    AnimationPlayableOutput output = AnimationPlayableOutput.Create(motionGraph, "Fenrolio pose", animator);
                    output.SetSourcePlayable(mixer); motionGraph.Play(); motionGraph.Evaluate();
                }
                else Debug.LogWarning("Fenrolio: Idle or Wave clip missing; using the prefab controller.");
            }
            // Reuses an existing AudioSource if present. It is set to 3D with logarithmic falloff
            // from 1.5 to 15 and no Doppler; SetGuardian later narrows this.
            voice = GetComponent<AudioSource>(); if (!voice) voice = gameObject.AddComponent<AudioSource>();
            voice.clip = lines[0];
            voice.playOnAwake = false;
            voice.loop = false;
            voice.spatialBlend = 1;
            voice.minDistance = 1.5f;
            voice.maxDistance = 15;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.dopplerLevel = 0;

            // Finds mouth and blink shapes by name. A face mesh with exactly two unnamed matches,
            // identified by a renderer, mesh or parent name containing Face, is assumed to be
            // mouth then blink. Only renderers with at least one shape are driven.
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Mesh mesh = r.sharedMesh;
                if (!mesh) continue;
                Binding b = new Binding { Renderer = r };
                r.updateWhenOffscreen = true;
                for (int i = 0; i < mesh.blendShapeCount; i++) {
                    string name = mesh.GetBlendShapeName(i);
                    if (name.IndexOf("MouthOpen", StringComparison.OrdinalIgnoreCase) >= 0) b.Mouth = i;
                    if (name.IndexOf("Blink", StringComparison.OrdinalIgnoreCase) >= 0) b.Blink = i;
                }
                if (b.Mouth < 0 && b.Blink < 0 && mesh.blendShapeCount == 2
                    && (r.name.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0
                        || mesh.name.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0
                        || r.transform.parent && r.transform.parent.name == "Face")) {
                    b.Mouth = 0; b.Blink = 1;
                }
                if (b.Mouth >= 0 || b.Blink >= 0) faces.Add(b);
            }
            if (faces.Count == 0) Debug.LogWarning("Fenrolio: no facial blend shapes.");
        }

        /// <summary>
        /// Adds a solid capsule for physics contacts, shots and blasts, and a child trigger capsule
        /// of the same size on a kinematic rigidbody for melee sensing. Unity delivers trigger
        /// events only when a rigidbody is involved. The HitSensor component forwards trigger
        /// contacts to this driver.
        /// </summary>
        public void InstallCollision(Action hit)
        {
            reportHit = hit;
            hurtType = AccessTools.TypeByName("HurtCollider");
            meleeType = AccessTools.TypeByName("ItemMelee");
            grabType = AccessTools.TypeByName("PhysGrabObject");
            playerType = AccessTools.TypeByName("PlayerController");
            avatarType = AccessTools.TypeByName("PlayerAvatar");
            gameObject.layer = 0;
            solid = gameObject.AddComponent<CapsuleCollider>();
            solid.center = new Vector3(0, .98f, 0);
            solid.height = 1.88f;
            solid.radius = .27f;
            solid.isTrigger = false;
            GameObject sensor = new GameObject("Fenrolio Weapon Hit Sensor");
            sensor.transform.SetParent(transform, false);
            sensor.layer = 0;
            Rigidbody body = sensor.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;
            CapsuleCollider child = sensor.AddComponent<CapsuleCollider>();
            child.center = solid.center; child.height = solid.height; child.radius = solid.radius; child.isTrigger = true;
            sensor.AddComponent<HitSensor>().Driver = this;
        }

        /// <summary>
        /// Lets a sensor tell whether a collider is this NPC's solid capsule.
        /// </summary>
        internal bool IsSolidHit(Collider other) { return solid && other == solid; }
        // Shots use the regular solid capsule, not the child trigger. This
        // keeps damage tied to the actual NPC body and requires line of sight.
        internal bool MatchesShot(Vector3 origin, Vector3 direction, float distance)
        {
            // A shot counts when the ray meets the capsule within the given distance and nothing
            // opaque is in between. A blocker is a collider hit before 0.06 short of the capsule
            // that does not belong to the NPC and has no rigidbody. Blockers within 0.15 of the
            // origin are ignored.
            if (!solid || !solid.enabled || !gameObject.activeInHierarchy || distance <= 0 || direction.sqrMagnitude < .00001f) return false;
            Ray ray = new Ray(origin, direction.normalized); RaycastHit hit;
            if (!solid.Raycast(ray, out hit, distance)) return false;
            RaycastHit wall;
            if (Physics.Raycast(ray, out wall, Mathf.Max(0, hit.distance - .06f), ~0, QueryTriggerInteraction.Ignore)
                && wall.collider && !wall.collider.transform.IsChildOf(transform) && !wall.collider.attachedRigidbody && wall.distance > .15f) return false;
            return true;
        }
        /// <summary>
        /// True when the blast sphere reaches the capsule: the closest capsule point lies within
        /// radius.
        /// </summary>
        internal bool MatchesBlast(Vector3 point, float radius)
        { return solid && solid.enabled && gameObject.activeInHierarchy && (solid.ClosestPoint(point) - point).sqrMagnitude <= radius * radius; }

        /// <summary>
        /// True when the collision's collider is the capsule or any contact point involves it.
        /// </summary>
        internal bool TouchesSolid(Collision c)
        {
            if (!solid || !solid.enabled || c == null) return false;
            if (c.collider == solid) return true;
            for (int i = 0; i < c.contactCount; i++) { ContactPoint p = c.GetContact(i); if (p.thisCollider == solid || p.otherCollider == solid) return true; }
            return false;
        }

        // Only grabbed physics objects count; players and avatars are ignored.
        internal void ObserveHardContact(Collision c, Component source)
        {
            // Counts only hard impacts from grabbed physics objects that are not players or
            // avatars. Children of the NPC and contacts not touching the capsule are ignored.
            if (reportHit == null || !source || !TouchesSolid(c) || source.transform.IsChildOf(transform)) return;
            Component root = grabType == null ? null : source.GetComponentInParent(grabType);
            if (!root || playerType != null && root.GetComponent(playerType) != null
                || avatarType != null && root.GetComponent(avatarType) != null) return;
            float normal = 0;
            for (int i = 0; i < c.contactCount; i++) { ContactPoint p = c.GetContact(i); if (p.thisCollider == solid || p.otherCollider == solid) normal = Mathf.Max(normal, Mathf.Abs(Vector3.Dot(c.relativeVelocity, p.normal))); }
            // Hit rule: a normal impact speed of at least 2, or at least 1.15 with an impulse
            // magnitude of at least 3 (squared 9). Example: 1.5 m/s with impulse 2.5 is ignored;
            // 2.2 m/s always counts.
            if (normal >= 2 || (normal >= 1.15f && c.impulse.sqrMagnitude >= 9)) reportHit();
        }
        /// <summary>
        /// Stay events are checked as well, so pressure that turns into a fast shove still
        /// registers.
        /// </summary>
        private void OnCollisionEnter(Collision c) { if (c != null) ObserveHardContact(c, c.collider); }
        private void OnCollisionStay(Collision c) { if (c != null) ObserveHardContact(c, c.collider); }

        /// <summary>
        /// An impact point counts when it is between 0.12 and 2 above the root in local height and
        /// within 0.15 of the capsule.
        /// </summary>
        internal bool MatchesImpact(Vector3 point)
        {
            if (!solid || !solid.enabled || !gameObject.activeInHierarchy) return false;
            Vector3 local = transform.InverseTransformPoint(point);
            if (local.y < .12f || local.y > 2f) return false;
            return (solid.ClosestPoint(point) - point).sqrMagnitude <= .15f * .15f;
        }

        /// <summary>
        /// Reports a melee hit for a trigger collider that is not the NPC's own. The trigger must
        /// have an active HurtCollider ancestor and an ItemMelee ancestor, and must actually
        /// overlap the solid capsule with positive penetration depth.
        /// </summary>
        internal void Sense(Collider other)
        {
            if (reportHit == null || !solid || !other || other.transform.IsChildOf(transform) || !other.enabled || !other.isTrigger) return;
            Behaviour hurt = hurtType == null ? null : other.GetComponentInParent(hurtType) as Behaviour;
            if (!hurt || !hurt.isActiveAndEnabled || meleeType == null || !other.GetComponentInParent(meleeType)) return;
            Vector3 direction;
            float distance;
            if (Physics.ComputePenetration(solid, solid.transform.position, solid.transform.rotation,
                other, other.transform.position, other.transform.rotation, out direction, out distance) && distance > 0)
                reportHit();
        }

        /// <summary>
        /// Per frame: restore last frame's pose offsets, update the volume, choose the cue and
        /// group music (shop mode), drive the idle, wave and flinch mixer, then update speech.
        /// LateUpdate then adds procedural offsets on top of this animated pose.
        /// </summary>
        private void Update()
        {
            RestoreDance();
            if (state == null || !voice) return;
            double elapsed = Plugin.Elapsed(Plugin.Clock, state.Epoch);
            voice.volume = Mathf.Clamp01(Volume);

            if (!guardianMode) { activeShopCue = ResolveShopCue(elapsed); UpdateGroupSound(); }
            // Guardian mode never plays the wave clip.
            double phase = guardianMode ? -1 : ShopWavePhase(activeShopCue);
            bool waving = phase >= 0 && phase < waveLength;
            if (motionGraph.IsValid()) {
                float weight = 0;
                if (waving) { float lt = (float)phase; weight = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(lt, waveLength - lt) / WaveBlendSeconds)); }
                // The idle clip loops by time modulo its length. The wave clip is held at 0 when
                // not waving so the next wave starts from its first frame.
                idlePlayable.SetTime(Math.Max(0, elapsed) % idleLength); wavePlayable.SetTime(waving ? phase : 0);
                double hurt = double.IsNaN(HitAt) ? -1 : Plugin.Elapsed(Plugin.Clock, HitAt);
                float flinch = 0;
                // The flinch clip is suppressed during celebrations and group dances. It reaches
                // full weight in 0.065 s and fades over its last 0.16 s.
                if (hasFlinch && !CelebrationLocked && activeShopCue.Kind != ShopActivity.GroupDance && hurt >= 0 && hurt < flinchLength) {
                    float ft = (float)hurt; flinch = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(ft / .065f, (flinchLength - ft) / .16f)));
                    flinchPlayable.SetTime(hurt);
                }
                // Flinch takes precedence: with flinch 0.8 and wave 1, the weights are idle 0,
                // wave 0.2 and flinch 0.8, always summing to 1.
                mixer.SetInputWeight(0, (1 - weight) * (1 - flinch));
                mixer.SetInputWeight(1, weight * (1 - flinch)); mixer.SetInputWeight(2, flinch);
                motionGraph.Evaluate(0f);
            }
            if (guardianMode) GuardianDialogue(elapsed); else UpdateDialogue(elapsed);
        }

        // A higher-priority customer interaction must not resume old speech after it.
        private void SilenceShopVoice()
        {
            // Stops shop speech and clears the current event and mouth value, so when a lower cue
            // returns its line is not resumed. Guardian dialogue is left untouched.
            if (guardianMode) return;
            if (voice && voice.isPlaying) voice.Stop(); playingEvent = null; mouth = 0;
        }

        private void UpdateDialogue(double elapsed)
        {
            if (CelebrationLocked || activeShopCue.Kind == ShopActivity.GroupDance) { SilenceShopVoice(); return; }
            if (lines == null || elapsed < 0) return;

            ShopCue c = activeShopCue; int line = c.Line; double age = c.Age - (c.Kind == ShopActivity.Dance ? .35 : 0); string key = c.Key;
            if (c.Kind == ShopActivity.Bored && line == 10) age -= LineLength(2) + 1.2;

            // A missing/unloaded line remains silent instead of replaying an old one.
            if (line < 0 || line >= lines.Length || !lines[line] || age < 0 || age >= LineLength(line) || key == null) {
                if (voice.isPlaying) voice.Stop(); playingEvent = null; return;
            }
            // A line still loading stays silent and keeps the previous event key, so it is tried
            // again next frame.
            AudioClip clip = lines[line]; if (clip.loadState != AudioDataLoadState.Loaded || clip.samples <= 0) return;
            // When the event key changes, any current sound stops first. The new line starts at
            // the sample matching its age, clamped to the clip.
            if (playingEvent != key) {
                voice.Stop(); playingEvent = key;
                // Each event key starts playback only the first time it becomes active; a later
                // return of the same key stays silent.
                if (!heardEvents.Add(key)) return; // Late readiness; never fake speech or time.
                voice.clip = clip;
                voice.timeSamples = Mathf.Clamp((int)(age * clip.frequency), 0, clip.samples - 1);
                voice.Play();
            } else if (line != 5 && voice.isPlaying && Math.Abs(voice.time - age) > .25)
                voice.timeSamples = Mathf.Clamp((int)(age * clip.frequency), 0, clip.samples - 1);
        }

        // Drives the mouth blend shape over its weight range from the actual
        // playback amplitude.
        private void LateUpdate()
        {
            // Mouth animation reads the clip data around the current playhead: up to 512 frames
            // centred on it, clamped to the clip, across all channels. It turns their RMS into a
            // 0..1 amplitude, smooths it, writes the mouth shape, and then applies this frame's
            // procedural pose.
            if (state == null || !voice) return;
            double elapsed = Plugin.Elapsed(Plugin.Clock, state.Epoch);
            float amplitude = 0; AudioClip clip = voice.clip;
            if (voice.isPlaying && clip && clip.loadState == AudioDataLoadState.Loaded && clip.samples > 0) {
                int window = Mathf.Min(512, clip.samples), needed = window * clip.channels;
                if (samples == null || samples.Length != needed) samples = new float[needed];
                int start = Mathf.Clamp(voice.timeSamples - window / 2, 0, clip.samples - window);
                if (clip.GetData(samples, start)) {
                    float heard = 0; foreach (float f in samples) heard += f * f;
                    // RMS below 0.02 counts as silence, and the rest is tripled. Example: RMS 0.12
                    // gives (0.12 - 0.02) × 3 = 0.3; RMS 0.36 or more opens the mouth fully.
                    amplitude = Mathf.Clamp01((Mathf.Sqrt(heard / needed) - .02f) * 3);
                }
            }
            // Opens faster (rate 10) than it closes (rate 8), and snaps to 0 once silent and
            // nearly shut.
            mouth = Mathf.Clamp01(Mathf.Lerp(mouth, amplitude, 1 - Mathf.Exp(-Time.unscaledDeltaTime * (amplitude > mouth ? 10 : 8))));
            if (amplitude == 0 && mouth < .002f) mouth = 0;
            foreach (Binding b in faces) if (b.Renderer) {
                if (b.Mouth >= 0) b.Renderer.SetBlendShapeWeight(b.Mouth, mouth * MouthMaxWeight);
                // Blink is held at 0, keeping the eyes open.
                if (b.Blink >= 0) b.Renderer.SetBlendShapeWeight(b.Blink, 0);
            }
            // Posing runs here, after animation evaluation, so offsets apply to the final animated
            // pose; Update undoes them next frame.
            if (guardianMode) GuardianPose(elapsed); else ApplyShopCue(elapsed);
        }
        private void OnDestroy()
        {
            // Returns borrowed bones to their clean pose and frees the playable graph.
            RestoreDance();
            if (motionGraph.IsValid()) motionGraph.Destroy();
        }
        /// <summary>
        /// True during the celebration window, from gratitudeDanceAt to gratitudeDanceDuration
        /// later. NaN makes both comparisons false.
        /// </summary>
        private bool GratitudeDancing { get {
            double elapsed = Plugin.Elapsed(Plugin.Clock, gratitudeDanceAt);
            return elapsed >= 0 && elapsed < gratitudeDanceDuration;
        }}
        /// <summary>
        /// Celebrations outrank every shop cue but are ignored in guardian mode.
        /// </summary>
        public bool CelebrationLocked { get { return !guardianMode && GratitudeDancing; } }
        /// <summary>
        /// Seconds until all purchase reactions are over: at least PurchaseDuration + 1 from now,
        /// or 0.25 after the last queued purchase ends. Example: elapsed 10, duration 3 and a
        /// purchase at 12 give max(14, 15.25) = 15.25, so 5.25.
        /// </summary>
        public double GratitudeAfterPurchaseDelay()
        {
            // Supports stacked purchases: finish after the last queued purchase reaction.
            double elapsed = VisitElapsed, end = elapsed + PurchaseDuration + 1;
            foreach (double v in purchaseWaves) end = Math.Max(end, v + PurchaseDuration + .25);
            return Math.Max(0, end - elapsed);
        }
        private bool maxDance;
        private GameObject gratitudeConfetti, gratitudeFestival, finaleConfetti;
        private bool finaleEmitted;
        private float finaleQuality;
        private double gratitudeDanceAt = double.NaN;
        private float gratitudeDanceDuration = 5.8f;
        public AudioClip GroupMusic; public float GroupMusicVolume;
        /// <summary>
        /// groupSoundAt records which group dance the music was started for; groupSoundSync is the
        /// next unscaled time for a drift check.
        /// </summary>
        private AudioSource groupSound; private double groupSoundAt = double.NaN; private float groupSoundSync;
        public double GroupDanceAt = double.NaN;
        public bool GroupSoundPlaying { get { return groupSound && groupSound.isPlaying && GroupMusicVolume > 0; } }
        /// <summary>
        /// Plays the group-dance music while a group dance cue is active and the clip is loaded. It
        /// runs for up to 13 s or the clip length, positioned at the elapsed time. A child source
        /// 1.15 above the root is created on first use, and drift over 0.25 s is corrected once per
        /// second.
        /// </summary>
        private void UpdateGroupSound()
        {
            double elapsed = Plugin.Elapsed(Plugin.Clock, GroupDanceAt);
            bool playing = activeShopCue.Kind == ShopActivity.GroupDance && GroupMusic
                && GroupMusic.loadState == AudioDataLoadState.Loaded && elapsed >= 0 && elapsed < Math.Min(13, GroupMusic.length);
            if (!playing || GroupMusicVolume <= 0) { if (groupSound && groupSound.isPlaying) groupSound.Stop(); return; }
            if (!groupSound) {
                GameObject child = new GameObject("Fenrolio goofy dance soundtrack"); child.transform.SetParent(transform, false);
                child.transform.localPosition = Vector3.up * 1.15f;
                groupSound = child.AddComponent<AudioSource>(); groupSound.playOnAwake = false; groupSound.loop = false;
                groupSound.spatialBlend = .9f; groupSound.rolloffMode = AudioRolloffMode.Linear;
                groupSound.minDistance = 2.5f; groupSound.maxDistance = 15; groupSound.dopplerLevel = 0;
            }
            groupSound.volume = GroupMusicVolume;
            // Restarts for a new group dance, or when playback stopped while it should be playing.
            if (groupSoundAt != GroupDanceAt || !groupSound.isPlaying) {
                groupSoundAt = GroupDanceAt; groupSound.clip = GroupMusic;
                groupSound.timeSamples = Mathf.Clamp((int)(elapsed * GroupMusic.frequency), 0, GroupMusic.samples - 1);
                groupSound.Play(); groupSoundSync = Time.unscaledTime + 1;
            }
            if (Time.unscaledTime >= groupSoundSync) {
                groupSoundSync = Time.unscaledTime + 1;
                if (Math.Abs((double)groupSound.timeSamples / GroupMusic.frequency - elapsed) > .25)
                    groupSound.timeSamples = Mathf.Clamp((int)(elapsed * GroupMusic.frequency), 0, GroupMusic.samples - 1);
            }
        }

        /// <summary>
        /// True while a hit, purchase or greeting cue is active, so a group dance can be held off.
        /// </summary>
        public bool GroupBlocked { get { return activeShopCue.Kind == ShopActivity.Hit || activeShopCue.Kind == ShopActivity.Purchase || activeShopCue.Kind == ShopActivity.Greeting; } }

        /// <summary>
        /// Ends any celebration at once, hiding and destroying its effect objects and resetting the
        /// finale state.
        /// </summary>
        public void CancelGratitudeDance()
        {
            gratitudeDanceAt = double.NaN;
            if (gratitudeFestival) { gratitudeFestival.SetActive(false); UnityEngine.Object.Destroy(gratitudeFestival); }
            if (gratitudeConfetti) { gratitudeConfetti.SetActive(false); UnityEngine.Object.Destroy(gratitudeConfetti); }
            if (finaleConfetti) { finaleConfetti.SetActive(false); UnityEngine.Object.Destroy(finaleConfetti); }
            finaleConfetti = null;
            finaleEmitted = false;
            gratitudeFestival = null;
            gratitudeConfetti = null;
        }

        /// <summary>
        /// Starts a celebration at clock time at. The maximum version runs
        /// FestivalLights.ShowDuration with a concert and finale; otherwise it lasts 5.8 s. Shop
        /// speech is silenced, confetti spawns with the age already elapsed, and lights spawn only
        /// for a maximum show with effects that has not passed LightsEnd.
        /// </summary>
        public void StartGratitudeDance(double at, bool maximum, float quality, bool effects, ConfigEntry<bool> strobes)
        {
            // A newer/longer celebration replaces the active one, including its lights.
            if (maxDance || maximum || gratitudeFestival) CancelGratitudeDance();
            // Any earlier maximum show or existing lights are cancelled first, so a new call
            // replaces rather than stacks.
            gratitudeDanceAt = at; maxDance = maximum; gratitudeDanceDuration = maximum ? FestivalLights.ShowDuration : 5.8f;
            SilenceShopVoice();
            finaleQuality = quality;
            finaleEmitted = false;
            // A start in the future is treated as age 0.
            float age = (float)Math.Max(0, Plugin.Elapsed(Plugin.Clock, at));
            gratitudeConfetti = GratitudeCelebration.Spawn(gameObject, Volume, age, maximum, quality);
            if (maximum && effects && age < FestivalLights.LightsEnd) gratitudeFestival = FestivalLights.Spawn(gameObject, at, quality, strobes);
        }

        /// <summary>
        /// Celebration pose. The maximum show follows the concert choreography, then at the finale
        /// thrusts both arms out and spawns finale confetti once. The short version is a 1.75 Hz
        /// groove with wide arms and feet.
        /// </summary>
        private bool ApplyGratitudeDance()
        {
            if (!GratitudeDancing || !danceBody) return false;
            float t = (float)Plugin.Elapsed(Plugin.Clock, gratitudeDanceAt);
            if (maxDance) {
                if (t < FestivalLights.ConcertDuration) {
                    ApplyFestivalDance(t, FestivalLights.ConcertDuration, true, t); return true;
                }
                float arrive = t - FestivalLights.FinaleAt;
                // Finale confetti is spawned only once per show, and only if fewer than 5 s have
                // passed since the finale time.
                if (arrive >= 0 && !finaleEmitted) { finaleEmitted = true; if (arrive < 5) finaleConfetti = GratitudeCelebration.SpawnFinale(gameObject, finaleQuality, arrive); }
                // The boom rises over 0.2 s, holds, and fades between 1.1 and 1.8 s after the
                // finale.
                float boom = Mathf.SmoothStep(0, 1, Mathf.Clamp01(arrive / .2f)) * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((arrive - 1.1f) / .7f)));
                // Sudden, unmistakable: both arms thrust out before the life-sized shockwave.
                OffsetPose(upperR, new Vector3(-18, 0, Side(upperR) * 105), Vector3.zero, boom);
                OffsetPose(upperL, new Vector3(-18, 0, Side(upperL) * 105), Vector3.zero, boom);
                OffsetPose(lowerR, new Vector3(-22, 0, 0), Vector3.zero, boom); OffsetPose(lowerL, new Vector3(-22, 0, 0), Vector3.zero, boom);
                OffsetPose(danceHead, new Vector3(-10, 0, 0), Vector3.zero, boom);
                return true;
            }
            // Eases in and out over 0.28 s at the celebration's edges.
            float blend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(t, gratitudeDanceDuration - t) / .28f));
            float phase = t * Mathf.PI * 2 * 1.75f, beat = Mathf.Sin(phase), half = Mathf.Sin(phase * .5f), quick = .5f + .5f * Mathf.Cos(phase * 2);
            OffsetPose(danceBody, new Vector3(8 + 4 * quick, 9 * half, 7 * beat), new Vector3(.042f * half, legsReady ? -.1f - .065f * quick : .017f * quick, 0), blend);
            OffsetPose(danceHead, new Vector3(8 + 5 * quick, -9 * half, -5 * beat), Vector3.zero, blend);
            OffsetPose(upperR, new Vector3(-12 + 16 * beat, 8 * half, Side(upperR) * (63 + 20 * half)), Vector3.zero, blend);
            OffsetPose(upperL, new Vector3(-12 - 16 * beat, -8 * half, Side(upperL) * (63 - 20 * half)), Vector3.zero, blend);
            OffsetPose(lowerR, new Vector3(-32 - 25 * Mathf.Max(0, beat), 0, Side(upperR) * 10), Vector3.zero, blend);
            OffsetPose(lowerL, new Vector3(-32 - 25 * Mathf.Max(0, -beat), 0, Side(upperL) * 10), Vector3.zero, blend);
            // Wide stance (0.13 spread) with alternating small steps and lifts, mirrored by the
            // same side rule as ApplyFootwork.
            if (legsReady) { float side = Vector3.Dot(legR.RestFoot - legL.RestFoot, legRight) >= 0 ? 1 : -1; PoseLeg(legR, side, .035f * beat, .045f * Mathf.Max(0, beat), .13f, blend); PoseLeg(legL, -side, -.035f * beat, .045f * Mathf.Max(0, -beat), .13f, blend); }
            return true;
        }

        // A small appreciation gesture shortly before the run.
        public Transform AppreciationTarget;
        /// <summary>
        /// In the last 1.05 s before the run, if the target is within 3 m, the right arm lifts and
        /// the forearm rolls at 17 rad/s.
        /// </summary>
        private void ApplyAppreciation(float t, float weight)
        {
            if (!AppreciationTarget || guardianRunAt - t > 1.05f || (AppreciationTarget.position - transform.position).sqrMagnitude > 9) return;
            float p = 1.05f - (guardianRunAt - t);
            OffsetPose(upperR, new Vector3(-40, 0, Side(upperR) * 35), Vector3.zero, weight);
            OffsetPose(lowerR, new Vector3(-45, 0, Mathf.Sin(p * 17) * 28), Vector3.zero, weight);
        }
        /// <summary>
        /// Concert arm and body targets. Right and Left are arm roll in degrees, PR and PL arm
        /// pitch, ER and EL forearm pitch, Turn the head yaw, Depth the body drop, Spread the
        /// stance width.
        /// </summary>
        private struct ConcertPose
        {
            public float Right, Left, PR, PL, ER, EL, Turn, Depth, Spread;
            public static ConcertPose Blend(ConcertPose a, ConcertPose b, float x) { return new ConcertPose { Right = Mathf.Lerp(a.Right, b.Right, x), Left = Mathf.Lerp(a.Left, b.Left, x), PR = Mathf.Lerp(a.PR, b.PR, x), PL = Mathf.Lerp(a.PL, b.PL, x), ER = Mathf.Lerp(a.ER, b.ER, x), EL = Mathf.Lerp(a.EL, b.EL, x), Turn = Mathf.Lerp(a.Turn, b.Turn, x), Depth = Mathf.Lerp(a.Depth, b.Depth, x), Spread = Mathf.Lerp(a.Spread, b.Spread, x) }; }
        }
        /// <summary>
        /// Concert phrase boundaries in track seconds, read at the same index as the move kinds
        /// below.
        /// </summary>
        private static readonly float[] ConcertPhraseStarts = { 0, 5.88f, 10.92f, 15.12f, 20.80f, 25.70f, 30.80f, 36.20f, 41.80f, 47, 52, 57.4f };
        private static readonly int[] ConcertPhraseKinds = { 0, 1, 2, 3, 4, 0, 3, 2, 1, 5, 3, 2 };
        /// <summary>
        /// Builds a concert pose for one move kind. Fields not set by the case keep the arms-out
        /// defaults. phase drives slow alternation, s the beat, energy the depth, and side the sway
        /// direction.
        /// </summary>
        private static ConcertPose ConcertMove(int kind, float phase, float s, float energy, float side)
        {
            ConcertPose p = new ConcertPose { Right = 88, Left = 88, ER = -6, EL = -6, Turn = side * 28, Depth = .16f + .08f * energy, Spread = .17f };
            switch (kind) {
                case 0: { float alt = .5f + .5f * Mathf.Sin(phase * .25f); p.Right = Mathf.Lerp(20, 95, alt); p.Left = Mathf.Lerp(95, 20, alt); p.Turn = 38 * side; p.Depth = .035f + .035f * energy; p.Spread = .06f; break; }
                case 1: p.Right = p.Left = 65 + 25 * s; p.PR = p.PL = -45 + 40 * s; p.ER = p.EL = -22 - 35 * energy; p.Turn = 8 * side; p.Depth = .06f + .045f * energy; break;
                case 2: p.Right = 155 + 8 * side; p.Left = 155 - 8 * side; p.PR = p.PL = -12; p.ER = p.EL = -12 - 8 * energy; p.Depth = .14f + .1f * energy; p.Turn = 10 * side; break;
                case 3: { float alt = .5f + .5f * Mathf.Sin(phase * .5f); p.Right = Mathf.Lerp(38, 90, alt); p.Left = Mathf.Lerp(90, 38, alt); p.PR = Mathf.Lerp(-65, 0, alt); p.PL = Mathf.Lerp(0, -65, alt); p.ER = Mathf.Lerp(-100, -8, alt); p.EL = Mathf.Lerp(-8, -100, alt); p.Turn = 32 * side; p.Depth = .08f + .06f * energy; break; }
                case 4: p.Right = 55 + 20 * side; p.Left = 55 - 20 * side; p.PR = -18 + 18 * s; p.PL = -18 - 18 * s; p.ER = -48 - 12 * energy; p.EL = -48 - 12 * (1 - energy); p.Turn = 20 * side; p.Depth = .055f + .03f * energy; p.Spread = .11f; break;
                case 5: { float alt = .5f + .5f * side; p.Right = Mathf.Lerp(65, 145, alt); p.Left = Mathf.Lerp(145, 65, alt); p.PR = -20 - 20 * s; p.PL = -20 + 20 * s; p.ER = -25 - 25 * energy; p.EL = -25 - 25 * (1 - energy); p.Turn = 24 * side; p.Depth = .09f + .08f * energy; break; }
            }
            return p;
        }

        // The compact routine continuously morphs through the full dance catalog;
        // its final choreography is held until confetti so the handoff is deliberate.
        private static ConcertPose ContinuousConcertPose(float t, float phase, float s, float energy, float side)
        {
            // Holds the current phrase's move until 0.6 s before the next boundary, then morphs
            // over 1.2 s. Example: near 5.88, t = 5.58 gives SmoothStep(0.25) ≈ 0.16 toward kind
            // 1. After the last boundary, the final kind holds.
            for (int i = 1; i < ConcertPhraseStarts.Length; i++) {
                float boundary = ConcertPhraseStarts[i];
                if (t < boundary - .6f) return ConcertMove(ConcertPhraseKinds[i - 1], phase, s, energy, side);
                if (t <= boundary + .6f) return ConcertPose.Blend(ConcertMove(ConcertPhraseKinds[i - 1], phase, s, energy, side),
                    ConcertMove(ConcertPhraseKinds[i], phase, s, energy, side), Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - boundary + .6f) / 1.2f)));
            }
            return ConcertMove(ConcertPhraseKinds[ConcertPhraseKinds.Length - 1], phase, s, energy, side);
        }
        // The track is the master clock for the maximum routine; the light-only
        // routine keeps a fixed 1.6 Hz cadence.
        private void ApplyFestivalDance(float t, float duration, bool maximum, float concertTime = 0)
        {
            // Group and concert dance. The maximum routine takes its beat and accent from the
            // track; otherwise it uses 1.6 beats per second with a fixed arms-out pose. The body
            // sways, the head turns by the pose's Turn, arms follow the pose, and the feet step
            // lightly.
            if (!danceBody) return;
            // The maximum routine fades in and out over 0.65 s, the group dance over 0.35 s.
            float blend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(t, duration - t) / (maximum ? .65f : .35f)));
            float phase = (maximum ? FestivalLights.TrackBeat(concertTime) : t * 1.6f) * Mathf.PI * 2;
            float beat = Mathf.Sin(phase), energy = .5f + .5f * Mathf.Cos(phase), half = Mathf.Sin(phase * .5f);
            // Track accents pull the energy 42% of the way toward the accent value.
            if (maximum) energy = Mathf.Lerp(energy, FestivalLights.DanceAccent(concertTime), .42f);
            // The half-rate sine is passed as side, so the sway direction flips every two beats.
            ConcertPose o = maximum ? ContinuousConcertPose(concertTime, phase, beat, energy, half)
                : new ConcertPose { Right = 88, Left = 88, ER = -6, EL = -6, Turn = half * 28, Depth = .16f + .08f * energy, Spread = .17f };
            OffsetPose(danceBody, new Vector3(5, o.Turn * .25f, 5 * half), new Vector3(.035f * half, legsReady ? -o.Depth : .02f * energy, 0), blend);
            OffsetPose(danceHead, new Vector3(-6, o.Turn, 4 * half), Vector3.zero, blend);
            OffsetPose(upperR, new Vector3(o.PR, 0, Side(upperR) * o.Right), Vector3.zero, blend);
            OffsetPose(upperL, new Vector3(o.PL, 0, Side(upperL) * o.Left), Vector3.zero, blend);
            OffsetPose(lowerR, new Vector3(o.ER, 0, 0), Vector3.zero, blend);
            OffsetPose(lowerL, new Vector3(o.EL, 0, 0), Vector3.zero, blend);
            if (legsReady) { float side = Vector3.Dot(legR.RestFoot - legL.RestFoot, legRight) >= 0 ? 1 : -1;
                PoseLeg(legR, side, .035f * beat, .015f * Mathf.Max(0, beat), o.Spread, blend);
                PoseLeg(legL, -side, -.035f * beat, .015f * Mathf.Max(0, -beat), o.Spread, blend); }
        }

        /// <summary>
        /// Shop activities in the order they appear; ResolveShopCue sets the priority, not this
        /// order.
        /// </summary>
        private enum ShopActivity { Idle, Wave, Dance, Ambient, Greeting, Bored, Purchase, Hit, Celebration, GroupDance }
        /// <summary>
        /// One resolved activity. Age is seconds into it, Duration its length, Line the voice index
        /// (-1 for none), Key the unique event identity for speech, and DanceKind the choreography
        /// for dance cues.
        /// </summary>
        private struct ShopCue
        {
            public ShopActivity Kind;
            public double Age;
            public int Line;
            public string Key;
            public float Duration;
            public int DanceKind;
        }
    }
}

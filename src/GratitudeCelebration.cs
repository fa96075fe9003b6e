/*
 * Spawns confetti particle effects as a child of an NPC's transform. Spawn and SpawnFinale create
 * the child object, set fields on the new component and then call Begin or BeginFinale, which
 * build child particle systems and schedule the object's destruction. The age argument lets an
 * effect join partway through: finale cannons are fast-forwarded, burst times are shifted and
 * destroy delays are shortened by it. One material made from the Sprites/Default shader is shared
 * by the child renderers and destroyed in OnDestroy.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace PelbeTo
{
    public sealed class GratitudeCelebration : MonoBehaviour
    {
        private Material mat;
        private bool maximum;
        /// <summary>
        /// Scales particle caps, burst counts and emission rates; it stays 1 unless a spawn method
        /// sets it.
        /// </summary>
        private float quality = 1f;
        public static GameObject Spawn(GameObject npc, float volume, float age, bool maximum, float quality)
        {
            GameObject go = new GameObject("Fenrolio gratitude confetti");
            go.transform.SetParent(npc.transform, false);
            go.transform.localPosition = Vector3.up * 1.3f;
            var celebration = go.AddComponent<GratitudeCelebration>();
            // Both fields must be assigned before Begin, because MakeConfetti reads them while
            // building each system.
            celebration.maximum = maximum;
            celebration.quality = quality;
            celebration.Begin(volume, age);
            return go;
        }
        public static GameObject SpawnFinale(GameObject npc, float quality, float age)
        {
            GameObject go = new GameObject("Fenrolio finale confetti cannons");
            go.transform.SetParent(npc.transform, false);
            go.transform.localPosition = Vector3.up * 0.9f;
            var celebration = go.AddComponent<GratitudeCelebration>();
            celebration.quality = quality;
            celebration.BeginFinale(age);
            return go;
        }
        /// <summary>
        /// Builds ten cannons, one on each side of each of five colors, each tilted up 70 degrees
        /// and yawed 45 degrees outward, firing a single burst at time zero.
        /// </summary>
        private void BeginFinale(float age)
        {
            try
            {
                Shader shader = Shader.Find("Sprites/Default"); if (shader) mat = new Material(shader);
                Color[] colors = { new Color(1f, .78f, .18f), Color.white, new Color(.2f, .95f, 1f), new Color(1f, .25f, .65f), new Color(.68f, .3f, 1f) };
                for (int c = 0; c < colors.Length; c++)
                    for (int side = -1; side <= 1; side += 2)
                    {
                        GameObject go = new GameObject("Finale cannon");
                        go.transform.SetParent(transform, false);
                        go.transform.localPosition = new Vector3(side * .65f, 0, 0);
                        go.transform.localRotation = Quaternion.Euler(-70f, side * 45f, 0);
                        ParticleSystem p = go.AddComponent<ParticleSystem>();
                        // Stopping and clearing first lets main.duration be set, which Unity
                        // refuses while a system is playing.
                        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystem.MainModule m = p.main; m.loop = false; m.duration = .2f;
                        m.startLifetime = new ParticleSystem.MinMaxCurve(3.4f, 5f);
                        m.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5f);
                        m.startSize = new ParticleSystem.MinMaxCurve(.045f, .100f);
                        m.startColor = colors[c]; m.gravityModifier = .20f;
                        m.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
                        m.simulationSpace = ParticleSystemSimulationSpace.World;
                        // At least one particle; for example, quality 0.5 gives 36 per cannon, so
                        // 360 across all ten.
                        m.maxParticles = Mathf.Max(1, Mathf.RoundToInt(72f * quality));
                        ParticleSystem.ShapeModule sh = p.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 55f; sh.radius = .15f;
                        ParticleSystem.EmissionModule em = p.emission; em.rateOverTime = 0;
                        em.SetBursts(new[] { new ParticleSystem.Burst(0,(short)m.maxParticles) });
                        var r = p.rotationOverLifetime; r.enabled = true; r.z = new ParticleSystem.MinMaxCurve(-7,7);
                        var pr = p.GetComponent<ParticleSystemRenderer>();
                        if (mat) pr.sharedMaterial = mat;
                        pr.renderMode = ParticleSystemRenderMode.Billboard;
                        // Fast-forwards by age, restarting first, so a late joiner sees the burst
                        // already in flight; ages up to .03 simply play from the start.
                        if (age > .03f) p.Simulate(age, true, true, false);
                        p.Play();
                    }
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio finale confetti: " + e.Message); }
            // Runs even if setup threw; for example, age 2 gives a 3.1 second delay, never under
            // .1.
            Destroy(gameObject, Mathf.Max(.1f, 5.1f - age));
        }
        void Begin(float volume, float age)
        {
            try
            {
                Shader shader = Shader.Find("Sprites/Default"); if (shader) mat = new Material(shader);
                Color[] colors = { new Color(1f, .82f, .22f), Color.white, new Color(.27f, .8f, 1f), new Color(1f, .3f, .53f), new Color(.45f, 1f, .45f) };
                // The maximum mode replaces the five colors with three.
                if (maximum) colors = new[] { new Color(1f, .73f, .14f), new Color(1f, .92f, .45f), new Color(.93f, .57f, .06f) };
                // Seconds of rain left, clamped at zero; for example, non-maximum with age 1 gives
                // 2.8.
                float rainRemaining = Mathf.Max(0f, (maximum ? 61f : 3.8f) - age);
                for (int i = 0; i < colors.Length; i++)
                {
                    // Maximum bursts are made only while rain remains; otherwise only before age
                    // .65, so late joiners skip the opening burst.
                    if (maximum && rainRemaining > .05f) MakeConfetti(colors[i], false, rainRemaining, 48, age);
                    else if (!maximum && age < .65f) MakeConfetti(colors[i], false, rainRemaining, 48, age);
                    // Rain systems get no burst and rely on rateOverTime alone.
                    if (rainRemaining > .05f) MakeConfetti(colors[i], true, rainRemaining, 0, age);
                }
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio gratitude celebration: " + e.Message); }
            // Non-maximum lasts 10 minus age but never under 6.5; for example, age 5 gives 6.5.
            Destroy(gameObject, maximum ? Mathf.Max(.1f, 67f - age) : Mathf.Max(6.5f, 10 - age));
        }
        void MakeConfetti(Color color, bool rain, float duration, int burst, float age)
        {
            GameObject go=new GameObject(rain ? "Confetti overhead rain" : "Confetti burst");
            // Rain starts 1.15 up and is rotated 90 degrees on X, while bursts start at the origin
            // rotated -90, so the two point in opposite directions.
            go.transform.SetParent(transform,false); go.transform.localPosition=rain?Vector3.up*1.15f:Vector3.zero; go.transform.localRotation=Quaternion.Euler(rain?90f:-90f,0,0);
            ParticleSystem p=go.AddComponent<ParticleSystem>(); p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=p.main; main.loop=false; main.duration=Mathf.Max(.1f,duration);
            main.startLifetime=rain?new ParticleSystem.MinMaxCurve(4f, 6f):new ParticleSystem.MinMaxCurve(4f, 5.8f);
            main.startSpeed=rain?new ParticleSystem.MinMaxCurve(.2f,.6f):new ParticleSystem.MinMaxCurve(1.6f,3.8f);
            main.startSize=new ParticleSystem.MinMaxCurve(.045f,.100f); main.startColor=color;
            main.gravityModifier=rain?.035f:.14f; main.simulationSpace=ParticleSystemSimulationSpace.World;
            // Maximum scales 200 by quality with a floor of 50; otherwise the cap is a fixed 160.
            main.maxParticles = maximum ? Mathf.Max(50, Mathf.RoundToInt(200f * quality)) : 160;
            main.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f);
            var shape=p.shape; if(rain){shape.shapeType=ParticleSystemShapeType.Box;shape.scale=new Vector3(2.8f,2.8f,.08f);}
            else {shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=63;shape.radius=.2f;}
            // Rain streams at 32 or 16 per second scaled by quality; maximum bursts emit only
            // through bursts, other bursts trickle at 3.
            var emission=p.emission;emission.rateOverTime=rain ? (maximum ? 32f : 16f) * quality : (maximum ? 0f : 3f) * quality;
            if(burst>0) {
                // The count is never below 1, even at quality zero.
                short count = (short)Mathf.Max(1, Mathf.RoundToInt(burst * quality));
                var bursts = new List<ParticleSystem.Burst>();
                if (maximum) {
                    float[] times = { 0f, 26f,42f,59f};
                    for (int i = 0; i < times.Length; i++) {
                        float t = times[i];
                        // Each scheduled time is kept if it is no more than .2 s past and starts
                        // before the duration ends; for example, age 30 with duration 31 keeps 42
                        // and 59 as bursts at 12 and 29.
                        if (t >= age - .2f && t - age < duration) bursts.Add(new ParticleSystem.Burst(Mathf.Max(0f, t - age), count));
                    }
                    // When no time qualifies, the default bursts are left untouched.
                    if (bursts.Count > 0) emission.SetBursts(bursts.ToArray());
                } else emission.SetBursts(new[] { new ParticleSystem.Burst(0,count) });
            }
            var rot=p.rotationOverLifetime;rot.enabled=true;rot.z=new ParticleSystem.MinMaxCurve(-5,5);
            var noise=p.noise;noise.enabled=true;noise.strength=rain?.25f:.35f; noise.frequency=.55f; noise.scrollSpeed=.45f;
            var col=p.colorOverLifetime;col.enabled=true;Gradient g=new Gradient();
            // Alpha stays full until 78% of each particle's lifetime, then fades to zero.
            g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(1,.78f),new GradientAlphaKey(0,1)});
            col.color=new ParticleSystem.MinMaxGradient(g);
            var pr=p.GetComponent<ParticleSystemRenderer>(); if(mat)pr.material=mat;pr.renderMode=ParticleSystemRenderMode.Billboard;
            p.Play();
        }
        /// <summary>
        /// Materials created with new are not freed with the GameObject, so this one is destroyed
        /// explicitly.
        /// </summary>
        void OnDestroy(){if(mat)Destroy(mat);}
    }
}

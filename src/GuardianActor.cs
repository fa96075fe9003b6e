/*
 * Drives a timed, one-shot sequence for a spawned object. It waits hidden above a landing point
 * that follows a target's floor, drops onto that point and sets off a landing burst. It then runs
 * a short way, stumbles, falls flat and removes itself. Update picks the phase each frame by
 * comparing Age, the time since the start passed to Initialize, with LandingAt, RunAt and Total,
 * so Initialize must run before the first Update. Land builds the impact effects on a separate
 * object and picks the run direction, and OnDestroy releases that object and the generated
 * materials, texture and clips; HitSensor only forwards trigger contacts to its driver.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelbeTo
{
    public sealed class HitSensor : MonoBehaviour
    {
        public NPCDriver Driver;

        private void OnTriggerEnter(Collider other)
        {
            // With no Driver assigned the contact is dropped, so a sensor placed before its driver
            // is set ignores those hits.
            if (Driver) Driver.Sense(other);
        }
    }

    public sealed class GuardianActor : MonoBehaviour
    {
        /// <summary>
        /// Distances are in world units and durations in seconds of Age; DropHeight is how far
        /// above the landing point the object waits and falls from, and BlastRadius is the final
        /// radius of the landing ring.
        /// </summary>
        public const float DropHeight = 8f, DropDuration = 0.32f, BlastRadius = 12f;
        public const float RunDuration = 1.05f, StumbleDuration = 0.28f;
        public const float FallDuration = 0.36f, ProneDuration = 2f, ExitDuration = 3.69f;
        /// <summary>
        /// Total is the lifetime measured against Age; Initialize sets it to RunAt + ExitDuration,
        /// and Update destroys the object once Age reaches it.
        /// </summary>
        private float DanceAt, RunAt, Total;

        public AudioClip FaceplantVoice;
        public int RescuedViewId;

        private double start;
        /// <summary>
        /// point is the world landing point, moved by Track until landing; away is the unit run
        /// direction, replaced by the facing Land picks; lastRunPoint is the last accepted floor
        /// point under the run.
        /// </summary>
        private Vector3 point, away, initialScale, trackedOffset, lastRunPoint;
        private Transform follow;
        /// <summary>
        /// ground takes a probe position and up to two transforms and returns a floor point, or
        /// null when none is found; a null result leaves the previous point in place.
        /// </summary>
        private Func<Vector3, Transform, Transform, Vector3?> ground;
        private bool landed;
        private LineRenderer ring;
        private Material ringMaterial, particleMaterial;
        private Texture2D particleTexture;
        private TrailRenderer rocketTrail;
        private Light impactLight;
        private AudioClip boom, tripThud;
        private bool tripped;
        private GameObject effect;
        private float runDistance;
        public float ParticleQuality = 1f;
        /// <summary>
        /// Can be negative while the start time is still ahead, which Update treats as waiting.
        /// </summary>
        public double Age => Plugin.Elapsed(Plugin.Clock, start);
        public float LandingAt { get; private set; }
        public Vector3 ImpactPoint => point;
        public NPCDriver Driver { get; private set; }

        public void Initialize(double at, Vector3 p, Vector3 dir, Transform target,
            NPCDriver driver, Func<Vector3, Transform, Transform, Vector3?> floor, float landing,
            float danceAt, float runAt)
        {
            // Total follows from runAt; with runAt = 5, the object is destroyed at Age 8.69.
            LandingAt = landing; DanceAt = danceAt; RunAt = runAt; Total = runAt + ExitDuration;
            start = at; point = p; away = dir.normalized; follow = target; Driver = driver; ground = floor;
            initialScale = transform.localScale;
            // Only the horizontal offset from the target is kept, so the landing point stays at
            // that offset while the target moves and takes its height from the floor probe
            // instead.
            trackedOffset = target ? Vector3.ProjectOnPlane(p - target.position, Vector3.up)
                : Vector3.zero;
            // The object starts with zero scale so it stays invisible until Update restores
            // initialScale when the drop begins.
            transform.localScale = Vector3.zero;
            try
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader)
                {
                    ringMaterial = new Material(shader);
                    var trailObject = new GameObject("Fenrolio rocket trail");
                    trailObject.transform.SetParent(transform, false);
                    trailObject.transform.localPosition = Vector3.up * 1.2f;
                    rocketTrail = trailObject.AddComponent<TrailRenderer>();
                    rocketTrail.material = ringMaterial;
                    rocketTrail.time = 0.3f; rocketTrail.minVertexDistance = 0.05f;
                    rocketTrail.startWidth = 0.85f; rocketTrail.endWidth = 0.03f;
                    rocketTrail.startColor = new Color(1f, 0.94f, 0.58f, 1f);
                    rocketTrail.endColor = new Color(1f, 0.18f, 0.02f, 0f);
                    // The trail stays off until the drop starts; Clear removes any segment laid
                    // down while the object was moved into place.
                    rocketTrail.emitting = false; rocketTrail.Clear();
                }
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio rocket trail: " + e.Message); }
        }

        // Follow the target's floor so the landing point moves with it.
        private void Track()
        {
            if (follow && follow.gameObject.activeInHierarchy)
            {
                // Skipped while the target is missing or inactive, so the landing point freezes at
                // its last tracked value.
                Vector3? tracked = ground(follow.position + trackedOffset, follow, null);
                if (tracked.HasValue) point = tracked.Value;
            }
        }

        public void PrepareLanding()
        {
            // Guarded so that an outside call followed by the one in Update lands only once.
            if (landed) return;
            // The final Track and the placement run before Land so the effects, run direction and
            // particles all use the settled landing point.
            Track(); transform.localScale = initialScale; transform.position = point;
            if (rocketTrail) rocketTrail.emitting = false;
            Land();
        }

        private void Land()
        {
            landed = true;
            lastRunPoint = point;
            try
            {
                effect = new GameObject("Fenrolio landing FX");
                // The effect object is a root object of the actor's scene rather than a child, so
                // OnDestroy destroys it explicitly.
                SceneManager.MoveGameObjectToScene(effect, gameObject.scene);
                effect.transform.position = point;
                Shader shader = Shader.Find("Sprites/Default");
                if (shader)
                {
                    ring = effect.AddComponent<LineRenderer>();
                    // Reuses the trail material when Initialize created one, so OnDestroy has a
                    // single ring material to release.
                    if (!ringMaterial) ringMaterial = new Material(shader);
                    ring.material = ringMaterial;
                    ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 96;
                    ring.startWidth = 0.32f; ring.endWidth = 0.32f; // overwritten in Update
                    particleTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                    var pixels = new Color[32 * 32];
                    // Builds a round soft particle sprite: alpha is the square of one minus the
                    // distance from the centre, so it is 1 at the middle and 0 at the edge and in
                    // the corners.
                    for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                    {
                        float dx = (x - 15.5f) / 15.5f, dy = (y - 15.5f) / 15.5f;
                        float soft = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        pixels[y * 32 + x] = new Color(1f, 1f, 1f, soft * soft);
                    }
                    particleTexture.SetPixels(pixels); particleTexture.Apply();
                    particleMaterial = new Material(shader);
                    particleMaterial.mainTexture = particleTexture;
                    // Counts scale with ParticleQuality but never drop below one; at quality 0.5
                    // this emits 75 dust and 55 spark particles.
                    EmitImpactParticles(false, Mathf.Max(1, Mathf.RoundToInt(150 * ParticleQuality)));
                    EmitImpactParticles(true, Mathf.Max(1, Mathf.RoundToInt(110 * ParticleQuality)));
                }

                impactLight = effect.AddComponent<Light>();
                impactLight.type = LightType.Point;
                impactLight.color = new Color(1f, 0.68f, 0.27f);
                impactLight.range = 14f; impactLight.intensity = 7f;
                impactLight.shadows = LightShadows.None;

                // ~0.85 s rocket-impact sound: a falling low tone plus decaying debris noise.
                var samples = new float[18742];
                var rng = new System.Random(621);
                for (int i = 0; i < samples.Length; i++)
                {
                    float t = i / 22050f;
                    // The phase 78t − 37t² gives a pitch that falls from 78 Hz by 74 Hz per
                    // second, under an exponential decay.
                    float body = 0.66f * Mathf.Sin(2 * Mathf.PI * (78f * t - 37f * t * t)) * Mathf.Exp(-t * 7f);
                    float debris = 0.30f * (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t * 19f);
                    // The t·350 factor ramps the start over about 3 ms to avoid a click, and the
                    // clamp keeps the summed signal inside ±0.98.
                    samples[i] = Mathf.Clamp((body + debris) * Mathf.Min(1f, t * 350f), -0.98f, 0.98f);
                }
                boom = AudioClip.Create("Guardian rocket impact", samples.Length, 1, 22050, false);
                boom.SetData(samples, 0);
                var source = effect.AddComponent<AudioSource>();
                source.spatialBlend = 1f; source.minDistance = 2.5f; source.maxDistance = 18f;
                source.rolloffMode = AudioRolloffMode.Linear; source.volume = Driver.Volume;
                source.PlayOneShot(boom);
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio landing FX: " + e.Message); }

            // Pick the facing with the longest clear run.
            float bestLength = -1f;
            Vector3 best = away;
            // Candidates are tried in this order: straight along away first, then wider turns, and
            // directly back last.
            foreach (float degrees in new float[] { 0f, 45f, -45f, 90f, -90f, 180f })
            {
                Vector3 facing = Quaternion.Euler(0f, degrees, 0f) * away;
                float length = Physics.SphereCast(point + Vector3.up * 0.65f, 0.22f, facing,
                    out RaycastHit hit, 6f, ~0, QueryTriggerInteraction.Ignore)
                    ? Mathf.Max(0f, hit.distance - 0.3f) : 6f;
                // Strict comparison keeps the earlier candidate on ties, and any first length
                // beats the −1 start, so best is always set.
                if (length > bestLength) { bestLength = length; best = facing; }
                // A hit can give at most 5.7, so only a fully clear direction ends the search
                // early.
                if (length >= 5.8f) break;
            }
            away = best;
            runDistance = Mathf.Max(0f, bestLength);
        }

        private void EmitImpactParticles(bool sparks, int count)
        {
            var go = new GameObject(sparks ? "Guardian impact sparks" : "Guardian dust cloud");
            go.transform.SetParent(effect.transform, false);
            go.transform.localPosition = Vector3.up * 0.15f;
            var system = go.AddComponent<ParticleSystem>();
            // Cleared and set to not loop, with emission and shape off, so the system only shows
            // the particles emitted by hand below.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false; main.loop = false; main.duration = 2f;
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = sparks ? 0.85f : 0.08f;
            main.startSpeed = 0f;         // every spawn overrides .velocity; this is the fallback
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.material = particleMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            var size = system.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, sparks ? 1f : 0.45f), new Keyframe(0.35f, 1f),
                new Keyframe(1f, sparks ? 0f : 1.6f)));
            var color = system.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                                     new GradientColorKey(Color.white, 1f) },
                            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.75f, 0.35f),
                                    new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            system.Play();
            // Fixed seeds make the burst look the same on every landing.
            var rng = new System.Random(sparks ? 448 : 449);
            for (int i = 0; i < count; i++)
            {
                // Each particle gets a random horizontal angle; sparks fly outward at 7 to 17
                // units per second, dust at 2 to 8.
                float a = (float)(rng.NextDouble() * Math.PI * 2), outward = sparks ? 7f + (float)rng.NextDouble() * 10f : 2f + (float)rng.NextDouble() * 6f;
                var emit = new ParticleSystem.EmitParams {
                    position = point + Vector3.up * 0.25f
                             + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (float)rng.NextDouble() * 0.45f,
                    velocity = new Vector3(Mathf.Cos(a) * outward, sparks ? 2f + (float)rng.NextDouble() * 6f : 0.5f + (float)rng.NextDouble() * 2f, Mathf.Sin(a) * outward),
                    startLifetime = sparks ? 0.35f + (float)rng.NextDouble() * 0.6f : 1f + (float)rng.NextDouble() * 0.85f,
                    startSize = sparks ? 0.14f + (float)rng.NextDouble() * 0.28f : 0.7f + (float)rng.NextDouble() * 1.1f,
                    startColor = (sparks
                        ? new Color(1f, 0.38f + (float)rng.NextDouble() * 0.5f, 0.13f, 1f)
                        : new Color(0.66f, 0.55f, 0.43f, .58f)) };
                system.Emit(emit, 1);
            }
        }

        private void Update()
        {
            // Each phase below returns early, so only one of them sets the transform per frame.
            float age = (float)Age;
            if (age < 0f) return; // start time still lies in the future
            if (age >= Total) { Destroy(gameObject); return; }

            // Before the drop window the object stays hidden 8 units above the tracked point.
            if (!landed && age < LandingAt - DropDuration)
            {
                Track(); transform.localScale = Vector3.zero;
                transform.position = point + Vector3.up * DropHeight; return;
            }
            transform.localScale = initialScale;

            if (!landed)
            {
                // Landing happens on the first frame at or past LandingAt, even if a long frame
                // skips the whole drop.
                if (age >= LandingAt) PrepareLanding();
                else Track();
            }

            if (!landed)
            {
                float falling = Mathf.Clamp01((age - (LandingAt - DropDuration)) / DropDuration);
                // The height falls as 1 − f², starting slowly and speeding up; halfway through the
                // drop it is 8 × 0.75 = 6 units.
                transform.position = point + Vector3.up * (DropHeight * (1f - falling * falling));
                transform.rotation = Quaternion.LookRotation(-away); // nose-first
                if (rocketTrail && !rocketTrail.emitting)
                { rocketTrail.Clear(); rocketTrail.emitting = true; }
                return;
            }

            if (ring)
            {
                float c = Mathf.Clamp01((age - LandingAt) / 0.65f);
                ring.enabled = c < 1f;
                // Ease-out growth over 0.65 s: at c = 0.5 the radius is 0.2 + 11.8 × 0.75 ≈ 9.05,
                // reaching 12 as the ring fades out.
                float radius = 0.2f + (BlastRadius - 0.2f) * (1f - (1f - c) * (1f - c));
                ring.startWidth = ring.endWidth = Mathf.Lerp(0.34f, 0.08f, c);
                ring.startColor = ring.endColor = new Color(1f, 0.77f, 0.38f, 1f - c);
                for (int i = 0; i < ring.positionCount; i++)
                {
                    float a = i * 2 * Mathf.PI / ring.positionCount;
                    ring.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0.04f, Mathf.Sin(a) * radius));
                }
            }
            if (impactLight)
            {
                // The light fades to zero over 0.24 s along a squared curve and is then switched
                // off.
                float c = Mathf.Clamp01(1f - (age - LandingAt) / 0.24f);
                impactLight.intensity = 7f * c * c;
                if (c <= 0f) impactLight.enabled = false;
            }
            // Between landing and RunAt the object holds still on the landing point.
            if (age < RunAt) { transform.position = point; return; }

            float elapsed = age - RunAt;
            float stumble = Mathf.Clamp01((elapsed - RunDuration) / StumbleDuration);
            float plant = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - RunDuration - StumbleDuration) / FallDuration));
            // Running covers 3.6 units per second for 1.05 s (3.78), then stumble and plant add
            // 0.644 and 0.3, for at most 4.724 before the clamp to runDistance.
            float d = Mathf.Min(elapsed, RunDuration) * 3.6f + 0.644f * stumble + 0.3f * plant;
            Vector3 root = point + away * Mathf.Min(runDistance, d);
            // A floor point is accepted only within 0.55 in height of the last one, so the body
            // does not jump to a ledge or drop off an edge; once tripped, the position is frozen.
            if (!tripped && (ground(root, null, null) is Vector3 w) && Mathf.Abs(w.y - lastRunPoint.y) < 0.55f)
                lastRunPoint = w;
            // Turn the model's own forward to face the run direction.
            Quaternion faceAway = Quaternion.LookRotation(away)
                * Quaternion.Inverse(Quaternion.LookRotation(Driver.GuardianForward));
            // Pitch forward only once the run is over.
            float pitch = elapsed < RunDuration ? 0f : 15f * stumble + 75f * plant;
            // The stumble tilts by up to 15° over 0.28 s, then the fall adds up to 75° over 0.36
            // s, about the axis across the run.
            transform.rotation = Quaternion.AngleAxis(pitch, Vector3.Cross(Vector3.up, away).normalized) * faceAway;
            // Lifts the body by a quarter of its scaled height times the sine of the tilt, 0.25 ×
            // scale.y when it lies flat at 90°.
            transform.position = lastRunPoint + Vector3.up * (0.25f * initialScale.y * Mathf.Sin(pitch * Mathf.Deg2Rad));

            // The thud plays once, when the fall is complete.
            if (plant >= 0.999f && !tripped) { tripped = true; PlayTripThud(); }
            transform.localScale = initialScale;
        }

        // The faceplant voice plays together with the thud.
        private void PlayTripThud()
        {
            try
            {
                // ~0.25 s thud: a 65 Hz tone plus noise with a fast attack and decay.
                var s = new float[5512];
                var rng = new System.Random(101);
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / 22050f;
                    s[i] = (0.48f * Mathf.Sin(2 * Mathf.PI * 65f * t)
                          + 0.3f * (float)(rng.NextDouble() * 2 - 1))
                         * Mathf.Exp(-t * 23f) * Mathf.Min(1f, t * 400f);
                }
                tripThud = AudioClip.Create("Fenrolio trip thud", s.Length, 1, 22050, false);
                tripThud.SetData(s, 0);
                // The source is added to the actor itself, so it is removed together with the
                // actor when Total is reached.
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f; source.minDistance = 1.5f; source.maxDistance = 8f;
                source.rolloffMode = AudioRolloffMode.Linear; source.volume = .7f*Driver.Volume;
                source.PlayOneShot(tripThud);
                if (FaceplantVoice) source.PlayOneShot(FaceplantVoice);
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio trip audio: " + e.Message); }
        }

        private void OnDestroy()
        {
            // Runtime-created materials, textures and clips are not freed with the GameObject, so
            // each is destroyed here along with the separate effect object.
            if (effect) Destroy(effect);
            if (ringMaterial) Destroy(ringMaterial);
            if (particleMaterial) Destroy(particleMaterial);
            if (particleTexture) Destroy(particleTexture);
            if (boom) Destroy(boom);
            if (tripThud) Destroy(tripThud);
        }
    }
}

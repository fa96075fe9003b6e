/*
 * Builds and runs a timed light show around an NPC. Spawn parents a rig to the NPC, and Begin
 * places ceiling spotlights, a hero spot, stage washes and a floor haze, then records nearby lamp
 * intensities, the ambient render settings and nearby opaque material colours. Each Update turns
 * the seconds since the start point into beat-driven intensities, colours and sweeping aim points,
 * and dims the recorded room state as the show fades in. From ConcertDuration on, only the finale
 * curtain runs. Any lamp, surface or ambient value that something else changes is released, and
 * RestoreRoom puts back only the values that still match what the rig wrote.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelbeTo
{
    // Stage-lighting rig for the anthem - ceiling fixtures sweeping coloured spotlights in time with the track, with a hero spot, stage washes and floor haze. It self-expires when the anthem ends.
    public sealed class FestivalLights : MonoBehaviour
    {
        /// <summary>
        /// All values are in seconds except TrackBpm. DanceLoop ends phase 0, ConcertDuration ends
        /// the fade-out and starts the finale, FinaleAt starts the curtain, and LightsEnd is when
        /// the rig destroys itself.
        /// </summary>
        public const float DanceLoop = 21f, ConcertDuration = 63f, TrackBpm = 153.560f, FinaleAt = 63.4f, LightsEnd = 65f, ShowDuration = 68.5f;
        /// <summary>
        /// Energy reads this table at 20 samples per second and scales each byte to 0..1.
        /// </summary>
        private static readonly byte[] BeatEnvelope = Convert.FromBase64String("AAAAAAAA9vSjTjxMVT0AAABx/8t7NQAAADpfURqn/sF9MAAAAO//uVY/XVc3CAMDKPHVpUwAAABn/9qLTWBog1QAAACz7bt0O1JROw0AAADz8bVMCwAACV5RMiL27aRWAgAAg//PiDZUXEYCAAAAu/+lcRIAAADh8ahpQWVkXRoAACH22ZRKUExTMgAAAKz20mgoAAAATVs9Fr/5tHUeAAAA/+6jTUVfWykAAABb/8uNNwAAAKX913VIXniBUAAAAOD/oFgxRllNDgYND/v3lUIDAAARgmpIb//klTsAAADB/9JqOlZOQw8AAAD086ldCQAACvfuqFQuUF5DAAAAcP/Eg0lMXUweAAAA2P/JeB0AAABcYlMr9P+weSEAAA3/+5BRZ2RYJwAAAID/3plCAAAAmue8kzNVeYpbAwAA1v+rXklgXUwKAAAS//+iRgIAAAt3bUF3/9ifUAAAAK7/vnc9U1I8CQAAANThuHcfAAAA7+qrUj9teGoVAABa/96PQEBUWisAAADH/9uOIwAAAFdpXinY/819KwAAAP/wpFViYVcoAAAAUP/2lkEAAACJ676NRFmAiFQAAADk/6VeMVBbUAoAAAD99KxTAAAABXBqVTwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABj49pJKWlZMX/TqjTtPXUGf4s9/NjkqCKn/z2wfBQAAzv+zZ0BGMQvd5Z9CSFVAPvjTlko8OCh37MGNOT9OQ7z/yoRHV1wnpv+qaDRaSCPu/6lVLEY4LePknEwAAAB96M+JQT47JpPf0Hg1ODYaoPOdXiEfKA6/85tTFRQMA+PbkldGUEdJ/+mPPTdILqfsyHg2ODQnm9q3dCgUDgDK8JxZO0I5IODbkk49QDhD/8mNPjk7MHfjuoI2QUQys+mvZDg5QyDD/b5aKURKIujzoEwuOS0v8eijRwAAAIPu0Hs3Qj4lo97CeTg+ORK09aVPJyclELDPmU4eEgYc3ul9NTFANWD1zIQqOUw7o/KmVxtAQim3+qtwJDUyHtTqmk8vRUYl49iOODE0M1D45YQ4OTgzlvHagjpFUTq4+LFoKlFUK9D/qmYrQDoh/+udQiIsKUb/8II3AgAAm/LGgCc0OzSk/9JzMT47HMPyplgdLzMi0PemUBwdGSPt3ZROQUhIaf/qkzU7Szee/8OJMEJFIKj2smkgIyML1/CaVipCRCLf0pxTLjtAZP/JgjZHRjaF4sR7Mj1FNLvtu2khTlcvsOugaTdXSzHK5Z1KOT0tPPnjoz4FBwCG/8yUNjw9M6ffwngvPDkpwPOpXSEfKCC196RiGAgFFPDqi05ARj9B//ysOkZZSIn/4YtATU4urf/LhSgBAADM/75zSWJcP+r/vGVGV1Mp//+pWz9GP2/+95RFUm9LqvvXgTI6TDGw/9BsLEJDJND/xWQ1MSgS//+2VwAAAD//8qRPUlo3kf/woERLVj+6/8d+Jz1UQ87/zn0eIygS4P6tZTNVVTP7/6lfQ01MYv/7ikA1ORyl7+mTMAAAALr/z3dJWVMotP/KaDtaVx37/7ViUFpTRf/6kUs5YWKf/9t/K01JQa7/vGwuR08vyPWtaDUxKRLA4pBMEAAAFpGDVDEmJx0ncF4vFhISCyMuIhIBAAAABwsEAAAAAAAAAAAA");
        /// <summary>
        /// Property IDs are cached once, so material lookups and property-block writes do not hash
        /// the names each frame.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color"), EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Keyed by Light, so a lamp found again by a later rescan is not added twice and keeps its
        /// first Original.
        /// </summary>
        private readonly Dictionary<Light, Lamp> lamps = new Dictionary<Light, Lamp>();
        private readonly List<Surface> surfaces = new List<Surface>();
        private readonly MaterialPropertyBlock surfaceBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Dim amounts stay in 0..1, so the -1 start makes the first DimSurfaces call always apply.
        /// </summary>
        private float lastSurfaceDim = -1f;
        /// <summary>
        /// This is the show's start point, passed with Plugin.Clock to Plugin.Elapsed to get the
        /// seconds t used by Update.
        /// </summary>
        private double at;
        private int sceneHandle;
        /// <summary>
        /// pulse is the smoothed Energy. nextScan is the unscaled time of the next lamp rescan.
        /// </summary>
        private float pulse, quality, nextScan;
        private bool restored;
        private Material beamMaterial, glowMaterial, smokeMaterial;
        private Texture2D smokeTexture;
        private Light[] lights;
        private LineRenderer[] beams, glows;
        private ParticleSystem smoke;
        private Type playerType, grabType;
        private bool ambientCaptured, ambientReleased;
        private float ambientOriginal, ambientApplied;
        private Color skyOriginal, skyApplied, equatorOriginal, equatorApplied, groundOriginal, groundApplied;
        private Light heroLight;
        private Light[] stageFill;
        private ConfigEntry<bool> strobes;
        /// <summary>
        /// Maps seconds to a fractional beat index at 0.390725 s per beat, which is 153.56 beats
        /// per minute, with beat 0 at 0.32638 s. For example, t = 1.10783 gives 2.0.
        /// </summary>
        public static float TrackBeat(float seconds) { return (seconds - 0.32638f) / 0.390725f; }
        /// <summary>
        /// Applies 1-2-1 weights to Energy at ±50 ms, one table sample either side. The weights sum
        /// to 1, so the result stays within 0..1.
        /// </summary>
        public static float DanceAccent(float seconds)
        {
            return 0.25f * Energy(seconds - 0.05f) + 0.5f * Energy(seconds) + 0.25f * Energy(seconds + 0.05f);
        }
        /// <summary>
        /// Original is the intensity when captured and Applied is the last value written. Released
        /// marks a lamp that something else changed; it is never touched again.
        /// </summary>
        private sealed class Lamp
        {
            public float Original, Applied;
            public bool Released;
        }

        /// <summary>
        /// Stores one material slot of one renderer. Slot selects the per-material property block,
        /// and ColorId is whichever colour property the material had.
        /// </summary>
        private sealed class Surface
        {
            public MeshRenderer Renderer;
            public int Slot, ColorId;
            public Color Original, Applied;
            public bool Emission, Released;
            public Color OriginalEmission, AppliedEmission;
        }

        // Another mod's or the game's portable light (like the flashlight) is never mistaken for a fixed lamp.
        private bool IsPortable(Transform tr)
        {
            // A destroyed transform counts as portable, so it is excluded. Anything under the
            // rig's parent (the NPC itself), under a camera or under a Rigidbody is also excluded.
            if (!tr || tr.IsChildOf(transform.parent) || tr.GetComponentInParent<Camera>() || tr.GetComponentInParent<Rigidbody>()) return true;
            if (playerType != null && tr.GetComponentInParent(playerType)) return true;
            if (grabType != null && tr.GetComponentInParent(grabType)) return true;
            // Walks up to the root so that a matching name on any ancestor excludes the object.
            // The match is a case-insensitive substring test.
            for (Transform t = tr; t; t = t.parent)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("flashlight") || n.Contains("headlight") || n.Contains("fenrolio") || n.Contains("player") || n.Contains("portable")) return true;
            }
            return false;
        }

        /// <summary>
        /// Casts up to 5 m upward from 1.05 m above the point. It keeps the nearest non-portable
        /// hit whose normal faces down (normal.y ≤ -0.4) and hangs the fixture 0.1 m below it.
        /// RaycastAll returns hits in no set order, so the shrinking ceiling value picks the
        /// minimum. With no ceiling hit, the fixture sits 2.8 m up. Example: a ceiling 1.8 m above
        /// the start gives a fixture 2.75 m above the point.
        /// </summary>
        private Vector3 CeilingFixture(Vector3 horizontal)
        {
            Vector3 start = horizontal + Vector3.up * 1.05f;
            float ceiling = 5f;
            Vector3 fixture = horizontal + Vector3.up * 2.8f;
            RaycastHit[] hits = Physics.RaycastAll(start, Vector3.up, 5f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                if (!hits[i].collider || hits[i].normal.y > -0.4f || hits[i].distance >= ceiling || IsPortable(hits[i].collider.transform)) continue;
                ceiling = hits[i].distance;
                fixture = hits[i].point - Vector3.up * 0.1f;
            }
            return fixture;
        }

        private LineRenderer NewBeam(Transform parent, string name, Material material, float start, float end)
        {
            // With no material, no beam is made. Update and FinaleLights test each beam before
            // using it.
            if (!material) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer beam = go.AddComponent<LineRenderer>();
            beam.sharedMaterial = material;
            beam.positionCount = 2;
            // World space lets Update write the world-space fixture and target positions directly.
            beam.useWorldSpace = true;
            beam.startWidth = start;
            beam.endWidth = end;
            // Starts hidden until Update has set real endpoints.
            beam.enabled = false;
            return beam;
        }

        private void CaptureSurfaces()
        {
            // Only loaded scene surfaces within 32 m of the rig - never the player, items or an unloading scene.
            MeshRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                MeshRenderer mr = renderers[ri];
                // 1024 is 32 m squared. Renderers that already carry a property block are skipped,
                // because RestoreSurfaces clears the slot's whole block.
                if (!mr || !mr.enabled || !mr.gameObject.scene.IsValid() || !mr.gameObject.scene.isLoaded || IsPortable(mr.transform) || mr.HasPropertyBlock() || mr.bounds.SqrDistance(transform.position) > 1024f) continue;
                Material[] mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    // Queue 3000 and above is the transparent range. Those slots are skipped, like
                    // colours with alpha below 0.95.
                    if (!m || m.renderQueue >= 3000) continue;
                    // Prefers _BaseColor and falls back to _Color. A material with neither is
                    // skipped.
                    int colorId = m.HasProperty(BaseColorId) ? BaseColorId : m.HasProperty(ColorId) ? ColorId : -1;
                    if (colorId == -1) continue;
                    Color c = m.GetColor(colorId);
                    if (c.a < 0.95f) continue;
                    // Applied starts equal to Original, so the first change check in DimSurfaces
                    // matches.
                    Surface surface = new Surface { Renderer = mr, Slot = i, ColorId = colorId, Original = c, Applied = c, Emission = m.HasProperty(EmissionId) };
                    if (surface.Emission) surface.OriginalEmission = surface.AppliedEmission = m.GetColor(EmissionId);
                    surfaces.Add(surface);
                }
            }
            Debug.Log("Fenrolio concert: captured " + surfaces.Count + " static material slots for temporary dimming.");
        }

        /// <summary>
        /// Writes dimmed colours through per-slot property blocks and leaves the shared materials
        /// unchanged. Calls whose amount moved less than 0.015 since the last write are skipped.
        /// Example: amount 0.5 gives a colour factor of 0.62 and an emission factor of 0.55.
        /// </summary>
        private void DimSurfaces(float amount)
        {
            if (Mathf.Abs(lastSurfaceDim - amount) < 0.015f) return;
            lastSurfaceDim = amount;
            for (int si = 0; si < surfaces.Count; si++)
            {
                Surface s = surfaces[si];
                if (s.Released || !s.Renderer) continue;
                surfaceBlock.Clear();
                s.Renderer.GetPropertyBlock(surfaceBlock, s.Slot);
                // An empty block means this is the first write. A non-empty block no longer
                // holding the last written colour means another writer has taken the slot, so the
                // slot is released for good.
                if (!surfaceBlock.isEmpty && (surfaceBlock.GetColor(s.ColorId) != s.Applied || (s.Emission && surfaceBlock.GetColor(EmissionId) != s.AppliedEmission))) { s.Released = true; continue; }
                float m = Mathf.Lerp(1f, 0.24f, amount);
                s.Applied = DimColor(s.Original, m);
                surfaceBlock.SetColor(s.ColorId, s.Applied);
                if (s.Emission) { s.AppliedEmission = DimColor(s.OriginalEmission, Mathf.Lerp(1f, 0.1f, amount)); surfaceBlock.SetColor(EmissionId, s.AppliedEmission); }
                s.Renderer.SetPropertyBlock(surfaceBlock, s.Slot);
            }
        }

        /// <summary>
        /// Clears a slot's block only if it still holds exactly this rig's colours. The list is
        /// then emptied, so a second call does nothing.
        /// </summary>
        private void RestoreSurfaces()
        {
            for (int si = 0; si < surfaces.Count; si++)
            {
                Surface s = surfaces[si];
                if (s.Released || !s.Renderer) continue;
                surfaceBlock.Clear();
                s.Renderer.GetPropertyBlock(surfaceBlock, s.Slot);
                if (surfaceBlock.isEmpty || surfaceBlock.GetColor(s.ColorId) != s.Applied) continue;
                if (s.Emission && surfaceBlock.GetColor(EmissionId) != s.AppliedEmission) continue;
                s.Renderer.SetPropertyBlock(null, s.Slot);
            }
            surfaces.Clear();
        }

        /// <summary>
        /// The rig lives under the NPC, so IsPortable and IsRoomLamp exclude the NPC's own
        /// hierarchy. If setup throws, the rig is deactivated (which triggers RestoreRoom) and
        /// destroyed, and the reference is still returned.
        /// </summary>
        public static GameObject Spawn(GameObject npc, double at, float quality, ConfigEntry<bool> strobeSetting)
        {
            GameObject rig = new GameObject("Fenrolio maximum gratitude concert");
            rig.transform.SetParent(npc.transform, false);
            FestivalLights lights = rig.AddComponent<FestivalLights>();
            lights.at = at;
            lights.strobes = strobeSetting;
            // at and strobes must be set before Begin, because Begin captures state and the first
            // Update reads both.
            try { lights.Begin(quality); }
            catch (Exception e) { Debug.LogWarning("Fenrolio concert setup: " + e.Message); rig.SetActive(false); Destroy(rig); }
            return rig;
        }

        private void Begin(float q)
        {
            quality = q;
            // Update compares against this handle to end the show on a scene change, and
            // RestoreAmbient compares against it to avoid writing into another scene.
            sceneHandle = SceneManager.GetActiveScene().handle;
            // Resolved once at setup so the lamp and surface scans can skip players and grabbable items.
            playerType = AccessTools.TypeByName("PlayerAvatar");
            grabType = AccessTools.TypeByName("PhysGrabObject");
            // Sets the fixture count from quality. For example, q = 0.3 gives 4 fixtures, 0.6
            // gives 7 and 1.0 gives 10.
            int count = q < 0.5f ? 4 : q < 0.9f ? 7 : 10;
            lights = new Light[count];
            beams = new LineRenderer[count];
            glows = new LineRenderer[count];
            Shader shader = Shader.Find("Sprites/Default");
            if (shader) beamMaterial = new Material(shader);
            Shader additive = Shader.Find("Legacy Shaders/Particles/Additive");
            // Fall back to a normal alpha blend if the additive built-in comes back null or unsupported.
            if (additive && additive.isSupported) glowMaterial = new Material(additive);
            else if (shader) glowMaterial = new Material(shader);
            for (int i = 0; i < count; i++)
            {
                float angle = i * Mathf.PI * 2f / count;
                GameObject fixture = new GameObject("Ceiling concert fixture");
                fixture.transform.SetParent(transform, false);
                // Fixtures are spaced evenly on a 1.35 m ring around the rig, each hung under
                // whatever ceiling is above its ring point.
                fixture.transform.position = CeilingFixture(transform.position + new Vector3(Mathf.Cos(angle) * 1.35f, 0f, Mathf.Sin(angle) * 1.35f));
                Light l = fixture.AddComponent<Light>();
                // Intensity stays 0 until Update drives it.
                l.type = LightType.Spot; l.range = 5f; l.spotAngle = 30f; l.shadows = LightShadows.None; l.intensity = 0f;
                lights[i] = l;
                beams[i] = NewBeam(fixture.transform, "Neon core", beamMaterial, 0.036f, 0.025f);
                glows[i] = NewBeam(fixture.transform, "Neon glow", glowMaterial, 0.15f, 0.105f);
            }
            GameObject hero = new GameObject("Concert hero spotlight");
            hero.transform.SetParent(transform, false);
            hero.transform.position = CeilingFixture(transform.position + transform.forward * 0.45f);
            heroLight = hero.AddComponent<Light>();
            heroLight.type = LightType.Spot; heroLight.range = 5.5f; heroLight.spotAngle = 54f; heroLight.shadows = LightShadows.None;
            heroLight.intensity = 0f;
            heroLight.color = new Color(1f, 0.95f, 0.8f);
            // Point wash in front of the performer - lights the body directly (a spot needs a wall to light up).
            int fillCount = q < 0.5f ? 1 : 2;
            stageFill = new Light[fillCount];
            for (int fi = 0; fi < fillCount; fi++)
            {
                GameObject fill = new GameObject("Concert stage wash");
                fill.transform.SetParent(transform, false);
                // One wash sits centred; with two, they sit 0.85 m to either side. Each is 1.05 m
                // up and 0.6 m forward of the rig.
                fill.transform.position = transform.position + transform.right * (fillCount == 1 ? 0f : fi == 0 ? -0.85f : 0.85f) + Vector3.up * 1.05f + transform.forward * 0.6f;
                Light wash = fill.AddComponent<Light>();
                wash.type = LightType.Point;
                wash.range = 3.2f;
                wash.intensity = 0f;
                wash.shadows = LightShadows.None;
                wash.renderMode = LightRenderMode.ForcePixel; // a dynamic point light on a person is the exception; let it win the pixel budget
                stageFill[fi] = wash;
            }
            // The hero spotlight also claims a pixel-light slot.
            heroLight.renderMode = LightRenderMode.ForcePixel;
            MakeSmoke();
            // Original and Applied start equal, so DimRoom's first check for foreign changes
            // passes.
            ambientOriginal = ambientApplied = RenderSettings.ambientIntensity;
            skyOriginal = skyApplied = RenderSettings.ambientSkyColor;
            equatorOriginal = equatorApplied = RenderSettings.ambientEquatorColor;
            groundOriginal = groundApplied = RenderSettings.ambientGroundColor;
            ambientCaptured = true;
            // The rig's own lights are under the NPC, so IsRoomLamp rejects them even though they
            // now exist in the scene.
            CaptureLamps();
            CaptureSurfaces();
        }

        private bool IsRoomLamp(Light l)
        {
            // Keeps only enabled, non-directional lights in a loaded scene within 32 m that are
            // not under the NPC, a camera or a Rigidbody.
            if (!l || !l.isActiveAndEnabled || !l.gameObject.scene.IsValid() || !l.gameObject.scene.isLoaded || (l.transform.position - transform.position).sqrMagnitude > 1024f || l.transform.IsChildOf(transform.parent) || l.type == LightType.Directional || l.GetComponentInParent<Camera>() || l.GetComponentInParent<Rigidbody>()) return false;
            if (playerType != null && l.GetComponentInParent(playerType)) return false;
            if (grabType != null && l.GetComponentInParent(grabType)) return false;
            for (Transform t = l.transform; t; t = t.parent)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("flashlight") || n.Contains("headlight") || n.Contains("fenrolio") || n.Contains("player") || n.Contains("portable")) return false;
            }
            // A lamp already at zero is not captured, so it is never raised on restore.
            return l.intensity > 0.001f;
        }

        private void CaptureLamps()
        {
            Light[] found = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < found.Length; i++)
                if (IsRoomLamp(found[i]) && !lamps.ContainsKey(found[i])) lamps.Add(found[i], new Lamp { Original = found[i].intensity, Applied = found[i].intensity });
        }

        /// <summary>
        /// amount is Update's fadeIn, 0..1. At full, lamps drop to 3.5% of their original
        /// intensity. Example: Original 2 at amount 0.5 gives 2 × 0.5175 = 1.035.
        /// </summary>
        private void DimRoom(float amount)
        {
            foreach (KeyValuePair<Light, Lamp> item in lamps)
            {
                Light l = item.Key; Lamp lamp = item.Value;
                if (!l || lamp.Released) continue;
                // A drift above 0.002 from the last written value means another writer changed the
                // lamp. It is released and RestoreRoom leaves it alone.
                if (Mathf.Abs(l.intensity - lamp.Applied) > 0.002f) { lamp.Released = true; continue; }
                lamp.Applied = lamp.Original * Mathf.Lerp(1f, 0.035f, amount);
                l.intensity = lamp.Applied;
            }
            if (!ambientCaptured || ambientReleased) return;
            // If another mod replaces these globals, quietly respect that instead of fighting it.
            if (Mathf.Abs(RenderSettings.ambientIntensity - ambientApplied) > 0.002f || RenderSettings.ambientSkyColor != skyApplied || RenderSettings.ambientEquatorColor != equatorApplied || RenderSettings.ambientGroundColor != groundApplied)
            {
                RestoreAmbient();
                ambientReleased = true;
                return;
            }
            // At full, ambient intensity and colours drop to 16% of their originals.
            float m = Mathf.Lerp(1f, 0.16f, amount);
            ambientApplied = ambientOriginal * m;
            skyApplied = DimColor(skyOriginal, m);
            equatorApplied = DimColor(equatorOriginal, m);
            groundApplied = DimColor(groundOriginal, m);
            RenderSettings.ambientIntensity = ambientApplied;
            RenderSettings.ambientSkyColor = skyApplied;
            RenderSettings.ambientEquatorColor = equatorApplied;
            RenderSettings.ambientGroundColor = groundApplied;
        }
        /// <summary>
        /// Alpha is kept so that only brightness changes.
        /// </summary>
        private static Color DimColor(Color c, float m) { return new Color(c.r * m, c.g * m, c.b * m, c.a); }

        private void RestoreAmbient()
        {
            // Writes nothing if the active scene changed, since these RenderSettings belong to
            // whatever scene is now active.
            if (!ambientCaptured || SceneManager.GetActiveScene().handle != sceneHandle) return;
            // Each setting is restored on its own, and only if it still holds the value this rig
            // applied.
            if (Mathf.Abs(RenderSettings.ambientIntensity - ambientApplied) < 0.002f) RenderSettings.ambientIntensity = ambientOriginal;
            if (RenderSettings.ambientSkyColor == skyApplied) RenderSettings.ambientSkyColor = skyOriginal;
            if (RenderSettings.ambientEquatorColor == equatorApplied) RenderSettings.ambientEquatorColor = equatorOriginal;
            if (RenderSettings.ambientGroundColor == groundApplied) RenderSettings.ambientGroundColor = groundOriginal;
        }

        private void MakeSmoke()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            // Builds a 64×64 soft disc. Alpha falls from the centre to zero at radius 1 with
            // exponent 1.7 and is varied between 65% and 100% by Perlin noise. Corners beyond the
            // radius clamp to fully transparent.
            smokeTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                Vector2 p = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f);
                float edge = p.magnitude;
                float alpha = Mathf.Pow(Mathf.Clamp01(1f - edge), 1.7f) * (0.65f + 0.35f * Mathf.PerlinNoise(x * 0.095f, y * 0.095f));
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            smokeTexture.SetPixels32(pixels);
            smokeTexture.Apply();
            smokeMaterial = new Material(shader) { mainTexture = smokeTexture };
            GameObject fog = new GameObject("Concert floor haze");
            fog.transform.SetParent(transform, false);
            fog.transform.localPosition = Vector3.up * 0.16f;
            // The -90° X turn lays the emitter's circle horizontal, 0.16 m above the rig.
            fog.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            smoke = fog.AddComponent<ParticleSystem>();
            // Stops and clears the system so it is configured while idle and then starts fresh at
            // Play.
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = smoke.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 5.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.26f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.42f, 0.38f, 0.58f, 0.32f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Example: quality 1 allows 170 particles. Low quality is floored at 40.
            main.maxParticles = Mathf.Max(40, Mathf.RoundToInt(170f * quality));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.01f);
            ParticleSystem.ShapeModule shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 2.35f;
            ParticleSystem.EmissionModule emission = smoke.emission;
            // Emission starts at zero; Update sets the rate each frame.
            emission.rateOverTime = 0f;
            ParticleSystem.NoiseModule noise = smoke.noise;
            noise.enabled = true;
            noise.strength = 0.32f;
            noise.frequency = 0.38f;
            noise.scrollSpeed = 0.2f;
            ParticleSystem.SizeOverLifetimeModule size = smoke.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.2f));
            ParticleSystem.ColorOverLifetimeModule colour = smoke.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises to 0.75 by 20% of a particle's life, eases to 0.5 at 65% and reaches 0
            // at death.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.75f, 0.2f), new GradientAlphaKey(0.5f, 0.65f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystemRenderer smokeRenderer = smoke.GetComponent<ParticleSystemRenderer>();
            smokeRenderer.sharedMaterial = smokeMaterial;
            smokeRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            smoke.Play();
        }

        private static float Energy(float t)
        {
            // Index is 20 samples per second, clamped so times before the start read the first
            // entry and times past the end read the last. Example: t = 1.025 gives i = 20.5,
            // halfway between entries 20 and 21, and the result is divided by 255.
            float i = Mathf.Clamp(t * 20f, 0, BeatEnvelope.Length - 1);
            int n = Mathf.FloorToInt(i);
            return Mathf.Lerp(BeatEnvelope[n], BeatEnvelope[Mathf.Min(n + 1, BeatEnvelope.Length - 1)], i - n) / 255f;
        }

        /// <summary>
        /// Returns a 0..1 flash shape on qualifying beats only. It rises over the first 4.5% of the
        /// beat, holds until 17%, and falls to zero by 39%.
        /// </summary>
        private static float StrobePulse(float t, int phase, bool breakdown)
        {
            float beat = TrackBeat(t), whole = Mathf.FloorToInt(beat), position = beat - whole;
            // Every fourth beat in the breakdown, every other beat in the opening, every beat after that.
            int beatsPerFlash = breakdown ? 4 : phase == 0 ? 2 : 1;
            // Times before beat 0 never flash. With 2 beats per flash, beat 3 returns 0 and beat 4
            // flashes.
            if (whole < 0 || ((int)whole % beatsPerFlash) != 0) return 0f;
            float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(position / 0.045f));
            float down = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((position - 0.17f) / 0.22f));
            return up * down;
        }

        private void Update()
        {
            float t = (float)Plugin.Elapsed(Plugin.Clock, at);
            // Ends the show past LightsEnd, more than 2 s before the start, or after a scene
            // change. Deactivating first runs OnDisable, so the room is restored at once rather
            // than when the destroy completes.
            if (t >= LightsEnd || t < -2f || SceneManager.GetActiveScene().handle != sceneHandle)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }
            // In the 2 s before the start, the rig waits without dimming anything.
            if (t < 0f || lights == null) return;
            try
            {
                // fade stays 1 until 60 s and eases to 0 at 63 s; for example, t = 61.5 gives
                // smoothstep(0.5) = 0.5. fadeIn eases from 0 to 1 over the first 1.2 s.
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ConcertDuration - t) / 3f));
                float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.2f));
                // Dimming runs through the finale as well, held at full since fadeIn is 1 by then.
                DimRoom(fadeIn);
                DimSurfaces(fadeIn);
                // The finale returns early, so lamp rescans and the sweep code stop from here on.
                if (t >= ConcertDuration) { FinaleLights(t); return; }
                if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 1f; CaptureLamps(); }
                // Exponential smoothing toward Energy at rate 9 per second, independent of frame
                // rate. At 60 fps each frame moves about 14% of the way.
                pulse = Mathf.Lerp(pulse, Energy(t), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 9f));
                // The breakdown from 22 s to 26 s overrides the phase's gain, spin speed and
                // colours.
                bool breakdown = t >= 22f && t < 26f;
                int phase = t < DanceLoop ? 0 : t < 42f ? 1 : 2;
                bool strobe = strobes != null && strobes.Value;
                float strobeBoost = strobe ? StrobePulse(t, phase, breakdown) : 0f;
                float phaseGain = !breakdown ? (phase == 1 ? 0.9f : phase == 0 ? 0.74f : 1f) : 0.4f;
                float spinSpeed = !breakdown ? (phase == 1 ? 1.55f : phase == 0 ? 1f : 2f) : 0.55f;
                Color warm = new Color(1f, 0.74f, 0.15f), purple = new Color(0.77f, 0.22f, 1f), cyan = new Color(0.1f, 0.86f, 1f), magenta = new Color(1f, 0.2f, 0.72f), stageWhite = new Color(1f, 0.96f, 0.8f), stageNeon = new Color(0.1f, 0.86f, 1f);
                for (int i = 0; i < lights.Length; i++)
                {
                    Light l = lights[i];
                    if (!l) continue;
                    float phaseOffset = i * 1.731f;
                    // Even fixtures turn one way and odd ones the other, at spinSpeed radians per
                    // second times 1, 1.09, 1.18 or 1.27.
                    float angle = phaseOffset + (i % 2 == 0 ? 1f : -1f) * t * spinSpeed * (1f + 0.09f * (i % 4));
                    angle += Mathf.Sin(t * (1.7f + 0.14f * i) + phaseOffset) * (0.75f + phase * 0.42f);
                    angle += (Mathf.PerlinNoise(phaseOffset, t * 0.72f) - 0.5f) * (1.8f + phase * 0.7f);
                    Color c = phase == 0 ? (i % 2 == 0 ? warm : stageWhite) : phase == 1 ? (i % 2 == 0 ? magenta : purple) : (i % 3 == 0 ? cyan : i % 3 == 1 ? magenta : warm);
                    if (breakdown) c = stageNeon;
                    // The sweep radius is the phase base times a Perlin factor from 0.55 to 1.35.
                    float radius = (phase == 0 ? 1.7f : phase == 1 ? 2.1f : 2.6f) * Mathf.Lerp(0.55f, 1.35f, Mathf.PerlinNoise(phaseOffset + 12f, t * 0.83f));
                    // The target height swings between 0.12 m and 1.17 m.
                    float height = 0.12f + 1.05f * (0.5f + 0.5f * Mathf.Sin(t * (1.3f + 0.13f * i) + phaseOffset * 2f));
                    Vector3 target = transform.position + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                    Vector3 from = l.transform.position;
                    Vector3 diff = target - from;
                    if (diff.sqrMagnitude < 0.001f) continue;
                    RaycastHit hit;
                    // The beam end is clipped to the first obstacle, while the light itself still
                    // aims along the unclipped direction.
                    if (Physics.Raycast(from, diff.normalized, out hit, diff.magnitude, ~0, QueryTriggerInteraction.Ignore)) target = hit.point;
                    l.transform.rotation = Quaternion.LookRotation(diff);
                    l.color = c;
                    // With strobes on, lights sit at 30% between flashes and peak at 150%.
                    float strobeGain = strobe ? Mathf.Lerp(0.3f, 1.5f, strobeBoost) : 1f;
                    l.intensity = (1.2f + 2.8f * pulse) * phaseGain * fadeIn * fade * strobeGain;
                    l.spotAngle = phase == 2 ? 32f : 26f;
                    float beamGain = strobe ? Mathf.Lerp(0.1f, 1.65f, strobeBoost) : 1f;
                    float active = Mathf.Clamp01((0.7f + 0.3f * pulse) * phaseGain * fade * fadeIn * beamGain);
                    LineRenderer beam = beams[i];
                    if (beam)
                    {
                        beam.SetPosition(0, from);
                        beam.SetPosition(1, target);
                        // Beams appear only after 0.45 s and disappear once the fade-out is nearly
                        // done.
                        beam.enabled = t > 0.45f && fade > 0.01f;
                        Color burst = Color.Lerp(c, Color.white, 0.2f);
                        beam.startColor = new Color(burst.r, burst.g, burst.b, active);
                        beam.endColor = new Color(burst.r, burst.g, burst.b, active * 0.78f);
                    }
                    LineRenderer glow = glows[i];
                    if (glow)
                    {
                        glow.SetPosition(0, from);
                        glow.SetPosition(1, target);
                        glow.enabled = t > 0.45f && fade > 0.01f;
                        glow.startColor = new Color(c.r, c.g, c.b, active * 0.26f);
                        glow.endColor = new Color(c.r, c.g, c.b, active * 0.15f);
                    }
                }
                if (heroLight)
                {
                    // Aims at a point 0.8 m above the rig origin.
                    Vector3 p = transform.position + Vector3.up * 0.8f;
                    Vector3 d = p - heroLight.transform.position;
                    if (d.sqrMagnitude > 0.001f) heroLight.transform.rotation = Quaternion.LookRotation(d);
                    float strobeGain = strobe ? Mathf.Lerp(0.65f, 1.35f, strobeBoost) : 1f;
                    heroLight.intensity = (4f + 1.8f * pulse) * fadeIn * fade * strobeGain;
                    // Spot angle and range are re-applied every frame.
                    heroLight.spotAngle = 54f;
                    heroLight.range = 5.5f;
                }
                if (stageFill != null) for (int fi = 0; fi < stageFill.Length; fi++)
                {
                    Light wash = stageFill[fi];
                    if (!wash) continue;
                    wash.color = breakdown ? stageNeon : phase == 0 ? (fi == 0 ? warm : stageWhite) : phase == 1 ? (fi == 0 ? magenta : purple) : (fi == 0 ? cyan : magenta);
                    // A strobe flash adds up to 4.4 intensity on top of the pulse-driven base.
                    wash.intensity = (0.65f + 0.7f * pulse + (strobe ? 4.4f * strobeBoost : 0f)) * fadeIn * fade;
                }
                // Emission scales with quality and fadeIn and stops at 58 s. Particles live at
                // most 5.7 s, so the haze is gone by about 63.7 s.
                if (smoke) { ParticleSystem.EmissionModule e = smoke.emission; e.rateOverTime = t < 58f ? (breakdown ? 10f : phase == 2 ? 26f : 18f) * quality * fadeIn : 0f; }
            }
            catch (Exception e) { Debug.LogWarning("Fenrolio concert update: " + e.Message); gameObject.SetActive(false); Destroy(gameObject); }
        }

        private void FinaleLights(float t)
        {
            // From 63 s to 63.4 s, local is negative and arrive is 0, so every light is dark and
            // every beam hidden.
            float local = t - FinaleAt;
            bool strobe = strobes != null && strobes.Value;
            // A clean curtain on the cut, not an extra flicker.
            float rise = strobe ? 0.12f : 0.45f;
            // The curtain rises over 0.12 s (strobes) or 0.45 s, holds until 1 s, then falls over
            // 0.5 s. It is dark at 64.9 s, just before LightsEnd.
            float arrive = local >= 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local / rise)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((local - 1f) / 0.5f))) : 0f;
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (!l) continue;
                // The fixtures' targets start evenly spaced and rotate 0.35 rad over the first
                // second. The radius opens from 1.4 m to 4.8 m within 0.55 s, at 0.16 m height.
                float angle = i * Mathf.PI * 2f / lights.Length + 0.35f * Mathf.Clamp01(local);
                float radius = Mathf.Lerp(1.4f, 4.8f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local / 0.55f)));
                Vector3 from = l.transform.position;
                Vector3 target = transform.position + new Vector3(Mathf.Cos(angle) * radius, 0.16f, Mathf.Sin(angle) * radius);
                Vector3 diff = target - from;
                if (diff.sqrMagnitude < 0.001f) continue;
                RaycastHit hit;
                if (Physics.Raycast(from, diff.normalized, out hit, diff.magnitude, ~0, QueryTriggerInteraction.Ignore)) target = hit.point;
                Color c = i % 3 == 0 ? new Color(1f, 0.78f, 0.22f) : i % 3 == 1 ? new Color(0.15f, 0.95f, 1f) : new Color(1f, 0.25f, 0.72f);
                l.transform.rotation = Quaternion.LookRotation(diff);
                l.color = c;
                l.intensity = (strobe ? 5.5f : 2.5f) * arrive;
                l.spotAngle = 32f;
                LineRenderer beam = beams[i];
                if (beam) { beam.enabled = arrive > 0.01f; beam.SetPosition(0, from); beam.SetPosition(1, target); Color burst = Color.Lerp(c, Color.white, 0.35f); beam.startColor = new Color(burst.r, burst.g, burst.b, arrive); beam.endColor = new Color(burst.r, burst.g, burst.b, arrive * 0.82f); }
                LineRenderer glow = glows[i];
                if (glow) { glow.enabled = arrive > 0.01f; glow.SetPosition(0, from); glow.SetPosition(1, target); glow.startColor = new Color(c.r, c.g, c.b, arrive * 0.42f); glow.endColor = new Color(c.r, c.g, c.b, arrive * 0.28f); }
            }
            if (heroLight) heroLight.intensity = 3.7f * arrive;
            if (stageFill != null) foreach (Light wash in stageFill) if (wash) { wash.color = new Color(1f, 0.82f, 0.4f); wash.intensity = (strobe ? 4f : 1.8f) * arrive; }
            // Haze emission is shut off during the finale.
            if (smoke) { ParticleSystem.EmissionModule e = smoke.emission; e.rateOverTime = 0f; }
        }

        private void RestoreRoom()
        {
            // This runs once per activation, although OnDisable and OnDestroy both call it;
            // OnEnable rearms it. A lamp is reset only if it still holds the value last written.
            if (restored) return;
            restored = true;
            foreach (KeyValuePair<Light, Lamp> item in lamps)
                if (item.Key && !item.Value.Released && Mathf.Abs(item.Key.intensity - item.Value.Applied) < 0.002f) item.Key.intensity = item.Value.Original;
            // Clearing means a re-enabled rig dims only lamps found by later rescans. Surfaces are
            // captured only in Begin, so they are not dimmed again.
            lamps.Clear();
            RestoreSurfaces();
            // A released ambient is left as the other writer set it.
            if (!ambientReleased) RestoreAmbient();
        }

        /// <summary>
        /// Rearms RestoreRoom, so a rig that is disabled and re-enabled restores again on its next
        /// disable.
        /// </summary>
        private void OnEnable() { restored = false; }

        private void OnDisable() { RestoreRoom(); }

        private void OnDestroy()
        {
            RestoreRoom();
            // These materials and the texture were created at runtime and are freed here. The
            // lights, beams and haze are children of the rig and go with it.
            if (beamMaterial) Destroy(beamMaterial);
            if (glowMaterial) Destroy(glowMaterial);
            if (smokeMaterial) Destroy(smokeMaterial);
            if (smokeTexture) Destroy(smokeTexture);
        }
    }
}

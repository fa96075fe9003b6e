/*
 * Watches the game's explosion, impact, collision, raycast and damage code to detect hits on the
 * shop NPC and to voice a collectible figurine, and builds and registers that figurine as a
 * valuable cloned from a vanilla trophy. The static patch methods read the static impactOwner or
 * damageOwner plugin instance, check that a driver exists and the visit is a shop, forward
 * positions, blasts, rays and contacts to the driver's match tests, and call ReportHit on a match.
 * Reflection helpers read run and shop singletons to find the visit number, whether the level is a
 * shop, and a scene object to anchor the NPC. Shared state is a Photon room property when
 * networked and a local field offline, and three reset methods clear NPC, visit and shop state in
 * nested layers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelbeTo
{
    public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// In an online room this returns Photon's shared room time in seconds, so every client
        /// measures on one timeline; offline or outside a room it uses Unity's unscaled time, which
        /// keeps running while timeScale is zero. The two clocks have different origins, so a stamp
        /// taken in one mode is not comparable with a reading taken in the other.
        /// </summary>
        internal static double Clock
        {
            get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? PhotonNetwork.Time : Time.unscaledTime; }
        }
        // Photon room time wraps at 2^32 milliseconds. Treat differences in either
        // direction as the shortest circular interval.
        internal static double Elapsed(double now, double then)
        {
            double delta = now - then;
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                // 4294967.296 s is 2^32 ms and 2147483.648 s is half of that. For example, now = 5
                // and then = 4294967.0 give a raw delta of -4294962.0, which is below the lower
                // limit, so 4294967.296 is added and the result is 5.296 s.
                if (delta < -2147483.648) delta += 4294967.296;
                if (delta > 2147483.648) delta -= 4294967.296;
            }
            return delta;
        }
        /// <summary>
        /// Host is true whenever the game is not networked, so single-player acts as its own
        /// authority; in a room only the master client qualifies.
        /// </summary>
        bool Networked { get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } }
        bool Host { get { return !Networked || PhotonNetwork.IsMasterClient; } }
        /// <summary>
        /// Exits when a prefix skipped the original call, when no owner or driver exists, outside a
        /// shop visit, or when the size is not a positive finite number. The size is doubled and
        /// clamped into a blast radius: 0.5 gives 1.0, clamped up to 1.5; 3 gives 6; 10 gives 20,
        /// clamped down to 12.
        /// </summary>
        public static void ShopExplosionPostfix(Vector3 __0, float __1, bool __runOriginal)
        {
            Plugin plugin = impactOwner;
            if (!__runOriginal || plugin == null || plugin.driver == null || !plugin.wasShop
                || float.IsNaN(__1) || float.IsInfinity(__1) || __1 <= 0f)
                return;
            float radius = Mathf.Clamp(__1 * 2f, 1.5f, 12f);
            if (plugin.driver.MatchesBlast(__0, radius)) plugin.ReportHit();
        }
        public static void NativeImpactPostfix(Vector3 __0)
        {
            Plugin plugin = impactOwner;
            // Reports a hit when the driver says the impact point matches the NPC; the point
            // itself is not filtered here.
            if (plugin != null && plugin.driver != null && plugin.wasShop && plugin.driver.MatchesImpact(__0))
                plugin.ReportHit();
        }
        // The prefix records the native flag before vanilla code can change it; the postfix
        // reports a hit only when that flag went from false to true during the original call.
        public static void NativeCollisionPrefix(Component __instance, Collision __0, out bool __state)
        {
            // Starting at true makes the paired postfix do nothing by default. Only a contact that
            // touches a solid, with a readable flag field, replaces it with the flag's value
            // before the original call, so a reflection failure or an early return never produces
            // a report.
            __state = true;
            Plugin plugin = impactOwner;
            if (plugin == null || plugin.driver == null || !plugin.wasShop
                || __instance == null || __0 == null) return;
            try
            {
                if (!plugin.driver.TouchesSolid(__0)) return;
                if (nativeImpactFlag != null)
                    __state = (bool)nativeImpactFlag.GetValue(__instance);
                plugin.driver.ObserveHardContact(__0, __instance);
            }
            catch (Exception e) { plugin.Logger.LogDebug("Fenrolio native contact observer: " + e.Message); }
        }
        public static void NativeCollisionPostfix(Component __instance, Collision __0, bool __state)
        {
            Plugin plugin = impactOwner;
            if (plugin == null || plugin.driver == null || !plugin.wasShop
                || __instance == null || __0 == null || __state || nativeImpactFlag == null) return;
            try
            {
                // Solidity is checked again after the call, and a report needs the flag to be set
                // now while it was clear before, so contacts where the flag was already set are
                // not counted twice.
                if (plugin.driver.TouchesSolid(__0)
                    && (bool)nativeImpactFlag.GetValue(__instance))
                    plugin.ReportHit();
            }
            catch (Exception e) { plugin.Logger.LogDebug("Fenrolio native impact observer: " + e.Message); }
        }
        static bool ObserveRayResult(bool result, RaycastHit hit, Vector3 origin, Vector3 direction, float distance)
        {
            Plugin plugin = impactOwner;
            if (plugin != null && plugin.driver != null && plugin.wasShop)
            {
                // On a hit, the shot is only tested up to the hit point plus 5 cm, capped at the
                // requested distance: a distance of 100 with a hit at 3 tests 3.05, while a hit at
                // 99.98 tests 100. A miss tests the full distance, which can be infinity.
                float tested = result ? Mathf.Min(distance, hit.distance + 0.05f) : distance;
                if ((result && plugin.driver.IsSolidHit(hit.collider))
                    || plugin.driver.MatchesShot(origin, direction, tested)) plugin.ReportHit();
            }
            // The raycast outcome is returned unchanged, so callers behave exactly as with a plain
            // Physics.Raycast.
            return result;
        }
        /// <summary>
        /// Each overload mirrors one Physics.Raycast signature, performs the real cast, and then
        /// passes the outcome through the shared observer.
        /// </summary>
        public static bool ObservedRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction query)
        {
            bool result = Physics.Raycast(origin, direction, out hit, distance, mask, query);
            return ObserveRayResult(result, hit, origin, direction, distance);
        }
        public static bool ObservedRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            bool result = Physics.Raycast(origin, direction, out hit, distance, mask);
            return ObserveRayResult(result, hit, origin, direction, distance);
        }
        public static bool ObservedRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance)
        {
            bool result = Physics.Raycast(origin, direction, out hit, distance);
            return ObserveRayResult(result, hit, origin, direction, distance);
        }
        public static bool ObservedRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            bool result = Physics.Raycast(origin, direction, out hit);
            // Overloads without a distance pass infinity, matching Physics.Raycast's default, so
            // the shot match test has no length limit.
            return ObserveRayResult(result, hit, origin, direction, float.PositiveInfinity);
        }
        public static bool ObservedRaycast(Ray ray, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction query)
        {
            bool result = Physics.Raycast(ray, out hit, distance, mask, query);
            return ObserveRayResult(result, hit, ray.origin, ray.direction, distance);
        }
        public static bool ObservedRaycast(Ray ray, out RaycastHit hit, float distance, int mask)
        {
            bool result = Physics.Raycast(ray, out hit, distance, mask);
            return ObserveRayResult(result, hit, ray.origin, ray.direction, distance);
        }
        public static bool ObservedRaycast(Ray ray, out RaycastHit hit, float distance)
        {
            bool result = Physics.Raycast(ray, out hit, distance);
            return ObserveRayResult(result, hit, ray.origin, ray.direction, distance);
        }
        public static bool ObservedRaycast(Ray ray, out RaycastHit hit)
        {
            bool result = Physics.Raycast(ray, out hit);
            return ObserveRayResult(result, hit, ray.origin, ray.direction, float.PositiveInfinity);
        }
        void InstallValuableDamageVoice()
        {
            try
            {
                // Looks up BreakRPC by parameter type and name instead of by position, stores the
                // method and the two argument indices for the prefix, and takes the first overload
                // that has both. Any failure is only logged as a warning, and the hook stays
                // uninstalled.
                Type detector = AccessTools.TypeByName("PhysGrabObjectImpactDetector");
                if (detector == null) throw new InvalidOperationException("Impact detector type not found.");
                // Find BreakRPC by parameter names rather than positions: a float value loss
                // and a bool flag saying whether value is lost.
                foreach (MethodInfo m in detector.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "BreakRPC") continue;
                    int valueIndex = -1, flagIndex = -1;
                    var p = m.GetParameters();
                    for (int i = 0; i < p.Length; i++)
                    {
                        // Leading underscores are trimmed, so a parameter named _valueLost still
                        // matches.
                        var named = p[i].Name.TrimStart('_');
                        if (p[i].ParameterType == typeof(float) && named.Equals("valueLost", StringComparison.OrdinalIgnoreCase)) valueIndex = i;
                        if (p[i].ParameterType == typeof(bool) && named.Equals("loseValue", StringComparison.OrdinalIgnoreCase)) flagIndex = i;
                    }
                    if (valueIndex >= 0 && flagIndex >= 0) { damageMethod = m; damageValueIndex = valueIndex; damageFlagIndex = flagIndex; break; }
                }
                if (damageMethod == null) throw new InvalidOperationException("Compatible BreakRPC signature not found.");
                // Use a dedicated Harmony instance for this hook.
                damageHarmony = new Harmony("solralio.fenrolio.valuablevoice");
                // The owner is assigned before patching so the prefix finds a plugin as soon as
                // the hook becomes active.
                damageOwner = this;
                damageHarmony.Patch(damageMethod, prefix: new HarmonyMethod(typeof(Plugin), nameof(ValuableDamagePrefix)));
                Logger.LogInfo("Fenrolio figurine damage voice hook installed.");
            }
            catch (Exception e) { Logger.LogWarning("Fenrolio damage voice unavailable; native valuables unaffected: " + e.Message); }
        }
        /// <summary>
        /// This prefix returns void, so the original BreakRPC always runs. It reads the arguments
        /// by the indices found at install time and acts only when the lose-value flag is true and
        /// the lost value is above zero.
        /// </summary>
        public static void ValuableDamagePrefix(Component __instance, object[] __args)
        {
            Plugin p = damageOwner;
            if (p == null || __instance == null || __args == null || p.clip == null) return;
            try
            {
                if (p.damageValueIndex < 0 || p.damageFlagIndex < 0 || __args.Length <= Math.Max(p.damageValueIndex, p.damageFlagIndex)) return;
                if (!(__args[p.damageFlagIndex] is bool) || !(bool)__args[p.damageFlagIndex]) return;
                if (!(__args[p.damageValueIndex] is float) || (float)__args[p.damageValueIndex] <= 0f) return;
                FigurineDamageVoice voice = __instance.GetComponentInParent<FigurineDamageVoice>();
                // Only the marked figurine participates; all other objects are ignored.
                if (voice == null || !voice.gameObject.activeInHierarchy) return;
                float now = Time.unscaledTime;
                if (now < voice.NextVoice) return;
                // Avoid an immediate clip repetition.
                List<AudioClip> candidates = new List<AudioClip>();
                // Dialogue slots 0, 3 and 7 form the pool; empty or destroyed clips fail Unity's
                // bool check and are skipped, so the pool can hold zero to three clips.
                foreach (int index in new[] { 0, 3, 7 }) if (p.dialogue[index]) candidates.Add(p.dialogue[index]);
                if (candidates.Count == 0) return;
                // Draws from one fewer slot and shifts draws at or above the previous index up by
                // one, so the same clip never plays twice in a row. With three clips and a last
                // index of 1, Next(2) gives 0 or 1, and 1 becomes 2, so the result is 0 or 2.
                int next = candidates.Count > 1 && voice.LastVoiceIndex >= 0 && voice.LastVoiceIndex < candidates.Count
                    ? p.valuableVoiceRandom.Next(candidates.Count - 1) : p.valuableVoiceRandom.Next(candidates.Count);
                if (candidates.Count > 1 && voice.LastVoiceIndex >= 0 && voice.LastVoiceIndex < candidates.Count && next >= voice.LastVoiceIndex) next++;
                AudioClip chosen = candidates[next];
                voice.LastVoiceIndex = next;
                // The cooldown is the clip length plus 0.15 s, but at least 2.5 s: a 4 s clip
                // gives 4.15 s and a 1 s clip gives 2.5 s. The cooldown and last index advance
                // even when the gain below is zero.
                voice.NextVoice = now + Math.Max(2.5f, chosen.length + 0.15f);
                float gain = Mathf.Clamp01(p.VoiceGain);
                if (gain <= 0f) return;
                AudioSource s = voice.Voice;
                if (!s)
                {
                    s = voice.gameObject.AddComponent<AudioSource>();
                    voice.Voice = s;
                    s.playOnAwake = false;
                    s.loop = false;
                    s.spatialBlend = 1f;
                    s.rolloffMode = AudioRolloffMode.Logarithmic;
                    s.minDistance = 1.5f;
                    s.maxDistance = 15f;
                    s.dopplerLevel = 0f;
                }
                // Stopping first restarts playback with the newly chosen clip instead of
                // overlapping it.
                s.Stop();
                s.clip = chosen;
                s.volume = gain;
                s.Play();
            }
            catch (Exception e)
            {
                // Warn once; the original method still runs.
                if (!p.damageWarning) { p.damageWarning = true; p.Logger.LogWarning("Fenrolio figurine voice error: " + e.Message); }
            }
        }
        /// <summary>
        /// An early return without setting valuableFailed (no REPOLib, empty catalog, no trophy
        /// template) leaves the call retryable later. An incompatible API or a failed build sets
        /// the flag so it is not tried again.
        /// </summary>
        void TryRegisterValuable()
        {
            if (valuableRegistered || valuableFailed || !prefab) return;
            Type valuables = AccessTools.TypeByName("REPOLib.Modules.Valuables");
            if (valuables == null) return;
            MethodInfo register = AccessTools.Method(valuables, "RegisterValuable", new Type[] { typeof(GameObject), typeof(List<string>) });
            if (register == null) { valuableFailed = true; Logger.LogWarning("Fenrolio collectible: incompatible REPOLib API; shop NPC unaffected."); return; }
            GameObject template = null;
            try
            {
                PropertyInfo catalog = AccessTools.Property(valuables, "AllValuables");
                IEnumerable all = catalog == null ? null : catalog.GetValue(null, null) as IEnumerable;
                if (all == null) return;
                object chosen = null, fallback = null;
                foreach (object item in all)
                {
                    if (item == null) continue;
                    string name = Read(item, item.GetType(), "PrefabName") as string;
                    // The first "Valuable Manor Trophy" ends the search; otherwise the last
                    // "Valuable Trophy" seen serves as the fallback.
                    if (name == "Valuable Manor Trophy") { chosen = item; break; }
                    if (name == "Valuable Trophy") fallback = item;
                }
                if (chosen == null) chosen = fallback;
                if (chosen != null) template = Read(chosen, chosen.GetType(), "Prefab") as GameObject;
            }
            catch (Exception e) { Logger.LogDebug("Fenrolio collectible waiting for vanilla presets: " + e.Message); return; }
            if (!template) return;
            GameObject custom = null;
            try
            {
                // Use a vanilla trophy as the template so the figurine keeps the native
                // physics and valuable components.
                Type valuableType = AccessTools.TypeByName("ValuableObject");
                Type physType = AccessTools.TypeByName("PhysGrabObject");
                if (valuableType == null || physType == null || !template.GetComponent(valuableType)
                    || !template.GetComponent(physType) || !template.GetComponent<Rigidbody>())
                    throw new InvalidOperationException("Trophy template is missing native physics or valuable components.");
                // Keep the template parent inactive so the registered prefab never lives in the world.
                valuableTemplates = new GameObject("Fenrolio Valuable Templates");
                valuableTemplates.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(valuableTemplates);
                custom = UnityEngine.Object.Instantiate(template, valuableTemplates.transform, false);
                custom.name = "Valuable Fenrolio Figurine";
                custom.transform.localPosition = Vector3.zero;
                custom.transform.localRotation = Quaternion.identity;
                custom.transform.localScale = Vector3.one;
                custom.SetActive(true);
                // Give the figurine a fixed value of 5000 through a cloned value preset.
                Component valuable = custom.GetComponent(valuableType);
                FieldInfo presetField = AccessTools.Field(valuableType, "valuePreset");
                UnityEngine.Object preset = presetField == null ? null : presetField.GetValue(valuable) as UnityEngine.Object;
                if (!preset)
                    throw new InvalidOperationException("Native valuable value preset missing.");
                // The preset is cloned so the shared vanilla preset used by real trophies keeps
                // its range. Min and max are both set to 5000, converted to whatever numeric type
                // each field has.
                figurineValuePreset = UnityEngine.Object.Instantiate(preset);
                figurineValuePreset.name = "Fenrolio $5000 Value";
                FieldInfo vmin = AccessTools.Field(figurineValuePreset.GetType(), "valueMin");
                FieldInfo vmax = AccessTools.Field(figurineValuePreset.GetType(), "valueMax");
                if (vmin == null || vmax == null) throw new InvalidOperationException("Native valuable value range missing.");
                vmin.SetValue(figurineValuePreset, Convert.ChangeType(5000, vmin.FieldType, CI));
                vmax.SetValue(figurineValuePreset, Convert.ChangeType(5000, vmax.FieldType, CI));
                presetField.SetValue(valuable, figurineValuePreset);
                FieldInfo directValue = AccessTools.Field(valuableType, "dollarValueOverride");
                // The direct override is written only if that field exists; otherwise the cloned
                // preset alone fixes the value.
                if (directValue != null) directValue.SetValue(valuable, Convert.ChangeType(5000, directValue.FieldType, CI));

                // Measure the template's enabled solid colliders in its local space.
                Bounds bounds = new Bounds();
                bool haveBounds = false;
                foreach (Collider collider in custom.GetComponentsInChildren<Collider>(true))
                {
                    if (collider.isTrigger || !collider.enabled) continue;
                    BoxCollider box = collider as BoxCollider;
                    SphereCollider sphere = collider as SphereCollider;
                    CapsuleCollider capsule = collider as CapsuleCollider;
                    // Spheres contribute a cube of their diameter. Capsules use the diameter on
                    // two axes and the height, at least the diameter, on their direction axis:
                    // radius 0.1, height 0.5, direction 1 gives (0.2, 0.5, 0.2). Mesh colliders
                    // use their mesh bounds, and other collider types are ignored.
                    if (box) AddBounds(ref bounds, ref haveBounds, new Bounds(box.center, box.size), box.transform, custom.transform);
                    else if (sphere) AddBounds(ref bounds, ref haveBounds, new Bounds(sphere.center, Vector3.one * sphere.radius * 2f), sphere.transform, custom.transform);
                    else if (capsule)
                    {
                        Vector3 size = Vector3.one * capsule.radius * 2f;
                        size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                        AddBounds(ref bounds, ref haveBounds, new Bounds(capsule.center, size), capsule.transform, custom.transform);
                    }
                    else
                    {
                        MeshCollider mesh = collider as MeshCollider;
                        if (mesh && mesh.sharedMesh) AddBounds(ref bounds, ref haveBounds, mesh.sharedMesh.bounds, mesh.transform, custom.transform);
                    }
                }
                // Any axis under 1 cm aborts the build, which also guards the division when the
                // model is scaled below.
                if (!haveBounds || bounds.size.x < 0.01f || bounds.size.y < 0.01f || bounds.size.z < 0.01f)
                    throw new InvalidOperationException("No usable trophy collider bounds.");

                // The trophy's own renderers, hidden once the statuette is in place.
                Renderer[] trophyRenderers = custom.GetComponentsInChildren<Renderer>(true);

                // Statuette: a still copy of the NPC model without animation, audio or colliders.
                GameObject model = UnityEngine.Object.Instantiate(prefab, custom.transform, false);
                model.name = "Fenrolio Statue Model";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;
                foreach (Animator animator in model.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                foreach (AudioSource source in model.GetComponentsInChildren<AudioSource>(true)) { source.playOnAwake = false; source.enabled = false; }
                // With animation, audio and colliders disabled, the statuette is only visual, and
                // physics comes solely from the trophy's colliders.
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;

                // Fit the model's mesh bounds into 95% of the collider bounds and align centres.
                Bounds modelBounds = new Bounds();
                bool haveModel = false;
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                        AddBounds(ref modelBounds, ref haveModel, renderer.localBounds, renderer.transform, model.transform);
                    // Blend shape weights are reset to zero after the renderer's bounds have been
                    // added.
                    if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                        for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                            skinned.SetBlendShapeWeight(i, 0f);
                }
                if (!haveModel || modelBounds.size.x < 0.01f || modelBounds.size.y < 0.01f || modelBounds.size.z < 0.01f)
                    throw new InvalidOperationException("No valid figurine mesh bounds.");
                const float statuetteFit = 0.95f; // headroom; never grow above the valuable collider
                // The smallest per-axis ratio keeps every axis inside the colliders. For collider
                // bounds (0.4, 0.6, 0.3) and model bounds (0.8, 2.0, 0.5) the ratios are 0.5, 0.3
                // and 0.6, giving 0.95 × 0.3 = 0.285.
                float scale = statuetteFit * Mathf.Min(bounds.size.x / modelBounds.size.x,
                    Mathf.Min(bounds.size.y / modelBounds.size.y, bounds.size.z / modelBounds.size.z));
                model.transform.localScale = Vector3.one * scale;
                // Model bounds were measured at unit scale and identity rotation, so subtracting
                // the scaled centre puts the statuette's centre on the collider centre.
                model.transform.localPosition = bounds.center - modelBounds.center * scale;
                Transform root = custom.transform.Find("Object");
                // Reparenting with worldPositionStays true keeps the placement just computed while
                // the statuette follows the "Object" child.
                if (root) model.transform.SetParent(root, true);
                foreach (Renderer renderer in trophyRenderers)
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = false;

                custom.AddComponent<FigurineDamageVoice>();

                List<string> categories = new List<string> { "Valuables - Generic" };
                // A null return from the registration call is treated as a rejection and handled
                // in the catch block.
                object returned = register.Invoke(null, new object[] { custom, categories });
                if (returned == null) throw new InvalidOperationException("REPOLib rejected the custom valuable.");
                valuableRegistered = true;
                Logger.LogInfo("Registered Valuable Fenrolio Figurine in generic spawn pool; native trophy physics retained; starting value $5000. Height=" + (modelBounds.size.y * scale).ToString("F2", CI));
            }
            catch (Exception e)
            {
                valuableFailed = true;
                // Destroying the template parent also removes the clone beneath it; the cloned
                // preset is not in the hierarchy, so it is destroyed separately.
                if (valuableTemplates) UnityEngine.Object.Destroy(valuableTemplates);
                else if (custom) UnityEngine.Object.Destroy(custom);
                if (figurineValuePreset) UnityEngine.Object.Destroy(figurineValuePreset);
                Logger.LogWarning("Fenrolio collectible registration failed; shop NPC unaffected: " + e);
            }
        }
        // Grow an AABB in the target's local space by the eight corners of a box given in
        // another transform's local space.
        static void AddBounds(ref Bounds result, ref bool initialized, Bounds local, Transform from, Transform to)
        {
            // The three loops produce all eight sign combinations of the extents. Each corner goes
            // from the source's local space to world space and then into the target's local space.
            // The first corner seeds a zero-size box so the default box at the origin is never
            // included.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 point = to.InverseTransformPoint(from.TransformPoint(local.center
                            + Vector3.Scale(local.extents, new Vector3(x, y, z))));
                        if (!initialized) { result = new Bounds(point, Vector3.zero); initialized = true; }
                        else result.Encapsulate(point);
                    }
        }
        /// <summary>
        /// Tries a field first and then a property, through AccessTools lookups; a null instance
        /// reads a static member. Returns null when the type is null or neither member exists.
        /// </summary>
        static object Read(object instance, Type type, string name)
        {
            if (type == null) return null;
            FieldInfo field = AccessTools.Field(type, name);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = AccessTools.Property(type, name);
            return property == null ? null : property.GetValue(instance, null);
        }
        int Visit()
        {
            object run = Read(null, runType, "instance");
            // int.MinValue marks "no visit". That covers a missing run singleton, one that Unity
            // reports as destroyed, and a levelsCompleted value that is not an int.
            if (run == null || (run is UnityEngine.Object && !(UnityEngine.Object)run)) return int.MinValue;
            object value = Read(run, runType, "levelsCompleted");
            return value is int ? (int)value : int.MinValue;
        }
        bool IsShopVisit()
        {
            // A false or throwing result from the direct shop check falls through to the
            // comparison below instead of deciding the answer.
            try { if (isShopMethod != null && (bool)isShopMethod.Invoke(null, null)) return true; } catch {}
            try
            {
                object run = Read(null, runType, "instance");
                if (run == null || (run is UnityEngine.Object && !(UnityEngine.Object)run)) return false;
                UnityEngine.Object current = Read(run, runType, "levelCurrent") as UnityEngine.Object;
                UnityEngine.Object shopLevel = Read(run, runType, "levelShop") as UnityEngine.Object;
                // The shop is detected when the current level and the shop level are the same live
                // object reference.
                return current && shopLevel && current == shopLevel;
            }
            catch { return false; }
        }
        // An anchor must be active and belong to a valid, loaded scene.
        static bool UsableShopAnchor(Component c)
        {
            return c && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()
                   && c.gameObject.scene.isLoaded;
        }
        Component FindShopCounter()
        {
            try
            {
                object shop = Read(null, shopType, "instance");
                if (shop == null || (shop is UnityEngine.Object && !(UnityEngine.Object)shop)) return null;
                object point = Read(shop, shopType, "extractionPoint");
                Component component = point as Component;
                GameObject go = point as GameObject;
                // The extraction point may be stored as a component or as a GameObject; a
                // GameObject is reduced to its transform so both pass through the same anchor
                // check.
                if (!component && go) component = go.transform;
                if (UsableShopAnchor(component)) return component;
            }
            catch {}
            return null;
        }
        Component FindRadio()
        {
            if (radioType == null) return null;
            // FindObjectsOfType returns only active objects; the first one that also passes the
            // anchor check wins.
            foreach (UnityEngine.Object o in FindObjectsOfType(radioType))
            {
                Component c = o as Component;
                if (UsableShopAnchor(c)) return c;
            }
            return null;
        }
        // Prefer the radio, then the shop counter, then any shop extraction point.
        Component FindShopAnchor()
        {
            Component radio = FindRadio();
            if (radio) return radio;
            Component counter = FindShopCounter();
            if (counter) return counter;
            // The last fallback scans every instance of the type that declares the shop flag field
            // and returns the first usable one whose flag is true.
            if (extractionIsShop != null)
            foreach (UnityEngine.Object o in FindObjectsOfType(extractionIsShop.DeclaringType))
            {
                Component c = o as Component;
                if (UsableShopAnchor(c) && (bool)extractionIsShop.GetValue(c)) return c;
            }
            return null;
        }
        string RoomState()
        {
            // Offline, the locally published string stands in for the room property; online, the
            // result is null when the key is absent or not a string.
            if (!Networked) return published;
            object value;
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out value) ? value as string : null;
        }
        void Send(string value)
        {
            // Only this plugin's key is written; Photon merges it into the room's existing
            // properties. Offline this does nothing.
            if (!Networked) return;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            props[RoomKey] = value;
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }
        /// <summary>
        /// The NPC is deactivated before Destroy because Destroy is deferred to the end of the
        /// frame, so it disappears at once. lastExtractionAt is set to negative infinity so any
        /// later elapsed-time check passes.
        /// </summary>
        void ClearNpc() { ResetGroupDance(); if (npc) { npc.SetActive(false); Destroy(npc); } npc = null; driver = null; nameplate = null; nameText = null; applied = null; localWaves = null; armedExtraction = null; armedUntil = 0f; lastExtractionAt = float.NegativeInfinity; }
        /// <summary>
        /// lastHit becomes NaN, so comparisons with it are false until a real hit is stored.
        /// readyAt holds further work back for 2 s of unscaled time.
        /// </summary>
        void ResetVisit() { ClearNpc(); anchor = null; published = null; localHit = null; lastHit = double.NaN; nextHitRequest = 0f; readyAt = Time.unscaledTime + 2f; nextPublish = 0f; }
        /// <summary>
        /// The visit and scene markers go back to the same int.MinValue sentinel that Visit
        /// returns, and in a networked game the host also clears the shared room state by
        /// publishing an empty string.
        /// </summary>
        void ResetShopForReload() { ResetVisit(); wasShop = false; localVisit = int.MinValue; localShopScene = int.MinValue; nextScan = 0f; if (Networked && Host) Send(""); }
    }
}

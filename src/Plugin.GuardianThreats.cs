/*
 * Works out on the host which enemy is threatening which player. It does this by patching native
 * enemy methods with Harmony postfixes and by polling enemy and controller state through
 * reflection. Each postfix resolves an enemy and a player and hands them to RecordGuardianThreat,
 * which keeps one timestamped threat per enemy in guardianThreats and may call
 * ObserveGuardianChase at once. GuardianChasing and GuardianTarget later combine those records
 * with cached enum state probes and reflected target fields; a record counts as fresh for 1.25
 * seconds. InstallGuardianThreatHooks relies on guardianPlayerType, guardianEnemyType and
 * guardianHarmony being set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
using TMPro;

namespace PelbeTo {
  public sealed partial class Plugin : BaseUnityPlugin, IOnEventCallback {
    /// <summary>
    /// Installs four groups of postfixes. Each group has its own try, and species vision hooks have
    /// one per method, so one failing group or method does not stop the rest from being patched.
    /// </summary>
    private void InstallGuardianThreatHooks() {
      try {
        Type vision = AccessTools.TypeByName("EnemyVision");
        // Only the VisionTrigger overload taking an int and the player type is patched.
        // GuardianVisionPostfix binds the player as __1, so this parameter order is required.
        MethodInfo visionMethod = vision == null || guardianPlayerType == null ? null :
          AccessTools.Method(vision, "VisionTrigger", new Type[] { typeof(int), guardianPlayerType });
        if (visionMethod != null) {
          guardianHarmony.Patch(visionMethod, postfix: new HarmonyMethod(typeof(Plugin), "GuardianVisionPostfix"));
          Logger.LogInfo("Fenrolio guardian: native player vision hook ready.");
        } else Logger.LogWarning("Fenrolio guardian: native player vision signature unavailable; state detection remains enabled.");
      } catch (Exception e) { Logger.LogWarning("Fenrolio guardian vision hook unavailable: " + e.Message); }
      try {
        int chaseHooks = 0;
        // Every SetChaseTarget overload whose first parameter is the player type is patched,
        // because GuardianTargetPostfix binds that first argument as __0. A null guardianEnemyType
        // throws here and ends up in the catch below.
        foreach (MethodInfo method in guardianEnemyType.GetMethods(BindingFlags.Instance |
                  BindingFlags.Public | BindingFlags.NonPublic))
          if (method.Name == "SetChaseTarget") {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 0 || parameters[0].ParameterType != guardianPlayerType) continue;
            guardianHarmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), "GuardianTargetPostfix"));
            chaseHooks++;
          }
        Logger.LogInfo("Fenrolio guardian: native chase target hooks=" + chaseHooks);
      } catch (Exception e) { Logger.LogWarning("Fenrolio guardian target hook unavailable: " + e.Message); }
      int visionHooks = 0;
      foreach (string visionTypeName in GuardianVisionHunters) {
        Type visionType = AccessTools.TypeByName(visionTypeName);
        if (visionType == null) continue;
        // DeclaredOnly restricts the search to methods declared on the listed type itself, so a
        // method inherited from a shared base is not patched again through each listed species.
        foreach (MethodInfo method in visionType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic)) {
          // Harmony cannot patch abstract or open generic methods, so those are skipped. Only void
          // methods named OnVision, OnVisionTrigger or OnVisionTriggered are hooked.
          if (method.ReturnType != typeof(void) || method.IsAbstract || method.ContainsGenericParameters ||
              (method.Name != "OnVision" && method.Name != "OnVisionTrigger" &&
               method.Name != "OnVisionTriggered")) continue;
          try {
            guardianHarmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin),
              "GuardianAcquiredPostfix"));
            visionHooks++;
          } catch (Exception e) { Logger.LogWarning("Fenrolio guardian acquisition hook unavailable for " +
            visionTypeName + ": " + e.Message); }
        }
      }
      Logger.LogInfo("Fenrolio guardian: species vision acquisition hooks=" + visionHooks);
      // HurtCollider.PlayerHurt reports enemy damage dealt to a player.
      try {
        Type hurtCollider = AccessTools.TypeByName("HurtCollider");
        int hurtPatches = 0;
        // Uses the same filter as the chase hooks: the first parameter must be the player type so
        // GuardianDamagePostfix can read it as __0.
        if (hurtCollider != null) foreach (MethodInfo method in hurtCollider.GetMethods(BindingFlags.Instance |
                  BindingFlags.Public | BindingFlags.NonPublic)) {
          if (method.Name != "PlayerHurt") continue;
          ParameterInfo[] parameters = method.GetParameters();
          if (parameters.Length == 0 || parameters[0].ParameterType != guardianPlayerType) continue;
          guardianHarmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), "GuardianDamagePostfix"));
          hurtPatches++;
        }
        Logger.LogInfo("Fenrolio guardian: native enemy damage fallback hooks=" + hurtPatches);
      } catch (Exception e) { Logger.LogWarning("Fenrolio guardian damage fallback unavailable: " + e.Message); }
    }

    /// <summary>
    /// Runs after PlayerHurt, with __0 as the hurt player. Like the other postfixes, it does
    /// nothing unless the original ran, an owner plugin exists, the guardian is available and this
    /// client is the host.
    /// </summary>
    public static void GuardianDamagePostfix(Component __instance, Component __0, bool __runOriginal) {
      Plugin owner = guardianOwner;
      if (!__runOriginal || !owner || !owner.guardianAvailable || !owner.Host || !__instance) return;
      try {
        Type type = __instance.GetType();
        FieldInfo detectionOnly = OptionalGuardianField(type, "detectionOnly");
        // Colliders flagged detectionOnly are ignored even though PlayerHurt ran.
        if (detectionOnly != null && detectionOnly.GetValue(__instance) is bool && (bool)detectionOnly.GetValue(__instance)) return;
        FieldInfo damage = OptionalGuardianField(type, "playerDamage");
        FieldInfo kills = OptionalGuardianField(type, "playerKill");
        // A collider counts only if it deals damage or kills. For example, playerDamage 0 with
        // playerKill false returns here, while playerDamage 10 continues.
        if (!(damage != null && Convert.ToInt32(damage.GetValue(__instance)) > 0 ||
              kills != null && kills.GetValue(__instance) is bool && (bool)kills.GetValue(__instance))) return;
        FieldInfo hostField = OptionalGuardianField(type, "enemyHost");
        Component enemy = hostField == null ? null : hostField.GetValue(__instance) as Component;
        // enemyHost may be missing or hold something other than the enemy type, so its type is
        // checked before the parent search is used instead.
        if (!enemy || !owner.guardianEnemyType.IsInstanceOfType(enemy)) enemy = __instance.GetComponentInParent(owner.guardianEnemyType);
        if (enemy) owner.RecordGuardianThreat(enemy, __0, "native-enemy-hit");
      } catch (Exception e) {
        // guardianWarned is shared by every postfix, so only the first exception from any of them
        // is logged.
        if (!owner.guardianWarned) { owner.guardianWarned = true; owner.Logger.LogWarning(
          "Fenrolio guardian hit event: " + e.Message); }
      }
    }

    /// <summary>
    /// Searches the source's ancestors for the enemy first. Failing that, it looks under the
    /// surrounding parent object, including inactive children, and returns null if neither search
    /// finds one.
    /// </summary>
    private Component GuardianEnemyOf(Component source) {
      Component found = source.GetComponentInParent(guardianEnemyType);
      if (!found && guardianParentType != null) {
        // Fall back to the Enemy held under the surrounding EnemyParent.
        Component owner = source.GetComponentInParent(guardianParentType);
        if (owner) found = owner.GetComponentInChildren(guardianEnemyType, true);
      }
      return found;
    }

    /// <summary>
    /// Returns null when the vision field is unknown, the enemy has no vision component, or the
    /// stored player is not valid.
    /// </summary>
    private Component GuardianVisionPlayer(Component enemy) {
      // Read the player last reported by the enemy's EnemyVision.
      Component vision = guardianVisionField == null ? null : guardianVisionField.GetValue(enemy) as Component;
      if (!vision) return null;
      FieldInfo field = OptionalGuardianField(vision.GetType(), "onVisionTriggeredPlayer");
      return field == null ? null : ValidGuardianPlayer(field.GetValue(vision));
    }

    /// <summary>
    /// The patched species methods have differing signatures, so the arguments are scanned through
    /// __args. The first argument that is a valid player wins; otherwise the enemy's last
    /// vision-triggered player is used.
    /// </summary>
    public static void GuardianAcquiredPostfix(Component __instance, object[] __args, bool __runOriginal) {
      Plugin owner = guardianOwner;
      if (!__runOriginal || !owner || !owner.guardianAvailable || !owner.Host || !__instance) return;
      try {
        Component enemy = owner.GuardianEnemyOf(__instance);
        if (!enemy) return;
        Component player = null;
        if (__args != null) foreach (object argument in __args) {
          player = owner.ValidGuardianPlayer(argument);
          if (player) break;
        }
        if (!player) player = owner.GuardianVisionPlayer(enemy);
        if (player) owner.RecordGuardianThreat(enemy, player, "native-species-vision");
      } catch (Exception e) {
        if (!owner.guardianWarned) { owner.guardianWarned = true; owner.Logger.LogWarning(
          "Fenrolio guardian acquisition event: " + e.Message); }
      }
    }

    /// <summary>
    /// __1 is the player argument of VisionTrigger. The enemy is resolved from the vision
    /// component's hierarchy.
    /// </summary>
    public static void GuardianVisionPostfix(Component __instance, Component __1, bool __runOriginal) {
      Plugin owner = guardianOwner;
      if (!__runOriginal || !owner || !owner.guardianAvailable || !owner.Host || !__instance) return;
      try {
        Component enemy = owner.GuardianEnemyOf(__instance);
        if (enemy) owner.RecordGuardianThreat(enemy, __1, "native-vision");
      } catch (Exception e) {
        if (!owner.guardianWarned) { owner.guardianWarned = true; owner.Logger.LogWarning(
          "Fenrolio guardian vision event: " + e.Message); }
      }
    }

    /// <summary>
    /// SetChaseTarget is declared on the enemy type, so __instance is already the enemy and needs
    /// no lookup.
    /// </summary>
    public static void GuardianTargetPostfix(Component __instance, Component __0, bool __runOriginal) {
      Plugin owner = guardianOwner;
      if (!__runOriginal || !owner || !owner.guardianAvailable || !owner.Host || !__instance) return;
      try { owner.RecordGuardianThreat(__instance, __0, "native-chase-target"); }
      catch (Exception e) { if (!owner.guardianWarned) { owner.guardianWarned = true;
        owner.Logger.LogWarning("Fenrolio guardian target event: " + e.Message); } }
    }

    /// <summary>
    /// Keeps one threat per enemy, and the newest record normally replaces the old one. Calls are
    /// ignored outside a level or for players that are not valid.
    /// </summary>
    private void RecordGuardianThreat(Component enemy, Component player, string source) {
      if (!GuardianInLevel() || !ValidGuardianPlayer(player)) return;
      SyncGuardianContext();
      GuardianThreat previous;
      // Plain vision does not overwrite a fresh stronger event.
      if (source == "native-vision" && guardianThreats.TryGetValue(enemy, out previous) &&
          previous.Source != "native-vision" && Time.unscaledTime - previous.At <= 1.25f) return;
      guardianThreats[enemy] = new GuardianThreat { Player = player, At = Time.unscaledTime, Source = source };
      if (guardianEnabled.Value && EffectiveGuardianChance > 0) {
        // Chase targets and hits are observed at once.
        if (source == "native-chase-target" || source == "native-enemy-hit") {
          // The enemy's guardianObservedAt entry is removed first, so ObserveGuardianChase sees no
          // earlier observation time for it.
          guardianObservedAt.Remove(enemy);
          ObserveGuardianChase(enemy);
        }
      }
    }

    /// <summary>
    /// Compares the enum state's name as a string, so these names must match the controllers' enum
    /// member names exactly.
    /// </summary>
    private static bool LoomApproachState(string state) {
      return state == "ChooseTarget" || state == "GoToTarget" || state == "MoveToPlayer" ||
        state == "SeekPlayer" || state == "Follow" || state == "Move" || state == "PlayerGoTo";
    }

    /// <summary>
    /// Casts from 0.8 above the enemy to 0.6 above the player. It returns false with no player or
    /// beyond maxDistance, and true when the two points are under 0.05 apart.
    /// </summary>
    private bool LoomClearApproach(Component enemy, Component player, float maxDistance) {
      if (!player) return false;
      Vector3 from = enemy.transform.position + Vector3.up * .8f;
      Vector3 to = player.transform.position + Vector3.up * .6f;
      Vector3 delta = to - from;
      float distance = delta.magnitude;
      if (distance > maxDistance) return false;
      if (distance < .05f) return true;
      // RaycastAll hits arrive in no particular order, so every hit is checked. All layers are
      // tested and triggers are ignored.
      foreach (RaycastHit hit in Physics.RaycastAll(from, delta / distance, distance, ~0,
          QueryTriggerInteraction.Ignore)) {
        if (!hit.collider || hit.collider.transform.IsChildOf(player.transform) ||
            hit.collider.transform.IsChildOf(enemy.transform)) continue;
        if (guardianParentType != null) {
          Component owner = enemy.GetComponentInParent(guardianParentType);
          if (owner && hit.collider.GetComponentInParent(guardianParentType) == owner) continue;
        }
        if (guardianPlayerType != null && hit.collider.GetComponentInParent(guardianPlayerType)) continue;
        // Colliders of the player, of the enemy, of the enemy's parent object or of any player
        // never block. Any other collider more than 0.03 along the ray does.
        if (hit.distance > .03f) return false;
      }
      return true;
    }

    /// <summary>
    /// Limits FindObjectsOfType to once per 0.25 s. guardianPlayersRefresh is shared with
    /// LoomApproachTarget, which sets it 0.35 s ahead instead.
    /// </summary>
    private void RefreshGuardianPlayers() {
      if (guardianPlayerType == null || Time.unscaledTime < guardianPlayersRefresh) return;
      guardianPlayersRefresh = Time.unscaledTime + .25f;
      guardianNearbyPlayers = UnityEngine.Object.FindObjectsOfType(guardianPlayerType);
    }

    /// <summary>
    /// Compares squared distances. Returns null when no cached player is valid.
    /// </summary>
    private Component NearestGuardianPlayer(Component enemy) {
      RefreshGuardianPlayers();
      float best = float.PositiveInfinity;
      Component nearest = null;
      foreach (UnityEngine.Object candidate in guardianNearbyPlayers) {
        Component player = ValidGuardianPlayer(candidate);
        if (!player) continue;
        float sqr = (player.transform.position - enemy.transform.position).sqrMagnitude;
        if (sqr < best) { best = sqr; nearest = player; }
      }
      return nearest;
    }

    /// <summary>
    /// Hits within 0.04 of either end are ignored, so geometry touching an endpoint does not block.
    /// For example, with distance 5 a hit at 4.97 is skipped. Colliders on non-kinematic
    /// rigidbodies are skipped as well.
    /// </summary>
    private bool GuardianClearPath(Vector3 from, Vector3 to) {
      // Static geometry between the two points blocks the path; enemies, players,
      // grabbable objects and moving bodies do not.
      Vector3 delta = to - from;
      float distance = delta.magnitude;
      if (distance < .08f) return true;
      foreach (RaycastHit hit in Physics.RaycastAll(from, delta / distance, distance, ~0,
          QueryTriggerInteraction.Ignore)) {
        Collider collider = hit.collider;
        if (!collider || hit.distance < .04f || hit.distance > distance - .04f ||
            (collider.attachedRigidbody && !collider.attachedRigidbody.isKinematic)) continue;
        if (guardianEnemyType != null && collider.GetComponentInParent(guardianEnemyType)) continue;
        if (guardianParentType != null && collider.GetComponentInParent(guardianParentType)) continue;
        if (guardianPlayerType != null && collider.GetComponentInParent(guardianPlayerType)) continue;
        if (guardianGrabType != null && collider.GetComponentInParent(guardianGrabType)) continue;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Tries an explicit target first: the enemy's target field, then the listed fields on the
    /// controller. If such a target exists it must be reachable within 10 units, and if it is not,
    /// null is returned without considering other players.
    /// </summary>
    private Component LoomApproachTarget(Component enemy, Component controller) {
      Component destination = guardianTargetField == null ? null :
        ValidGuardianPlayer(guardianTargetField.GetValue(enemy));
      if (!destination) {
        foreach (string name in new[] { "targetPlayer", "playerTarget", "targetPlayerAvatar",
            "TargetPlayerAvatar", "targetAvatar", "playerAvatar", "playerToTarget",
            "playerTargetAvatar" }) {
          FieldInfo field = OptionalGuardianField(controller.GetType(), name);
          if (field == null || !guardianPlayerType.IsAssignableFrom(field.FieldType)) continue;
          destination = ValidGuardianPlayer(field.GetValue(controller));
          if (destination) break;
        }
      }
      if (destination) return LoomClearApproach(enemy, destination, 10f) ? destination : null;
      // Refreshes the shared player cache when the refresh time has passed, the same job
      // RefreshGuardianPlayers does but with its own 0.35 s interval.
      if (Time.unscaledTime >= guardianPlayersRefresh) {
        guardianPlayersRefresh = Time.unscaledTime + .35f;
        guardianNearbyPlayers = guardianPlayerType == null ? new UnityEngine.Object[0] :
          UnityEngine.Object.FindObjectsOfType(guardianPlayerType);
      }
      // Starts at 64 (8 squared), so only players nearer than 8 units with a clear approach can be
      // chosen; the nearest of these wins.
      float best = 8f * 8f;
      foreach (UnityEngine.Object candidate in guardianNearbyPlayers) {
        Component player = ValidGuardianPlayer(candidate);
        if (!player) continue;
        float sqr = (player.transform.position - enemy.transform.position).sqrMagnitude;
        if (sqr >= best || !LoomClearApproach(enemy, player, 8f)) continue;
        destination = player;
        best = sqr;
      }
      return destination;
    }

    /// <summary>
    /// Decides whether the enemy is pursuing, and fills detail with Type:State pairs joined by
    /// semicolons plus markers such as loom-early-approach. The checks run in this order: the
    /// enemy's own chase state or a fresh hit, a fresh chase target, the independent species, any
    /// controller pursuit, the inactive enemy states, and last the vision-hunter case.
    /// </summary>
    private bool GuardianChasing(Component enemy, out string detail) {
      detail = "";
      bool selfPursuit = guardianStateField != null && ChaseState(Convert.ToString(guardianStateField.GetValue(enemy)));
      List<GuardianStateProbe> probes;
      // Probes are built once per enemy and cached, so controllers added to the enemy later are
      // not picked up.
      if (!guardianProbes.TryGetValue(enemy, out probes)) {
        probes = new List<GuardianStateProbe>();
        Component searchRoot = enemy;
        // Search the whole EnemyParent only while this enemy is its single Enemy.
        if (guardianParentType != null) { Component owner = enemy.GetComponentInParent(guardianParentType);
          if (owner) { Component[] enemies = owner.GetComponentsInChildren(guardianEnemyType, true);
            // When the parent object holds several enemies, the search stays under this enemy so
            // another enemy's controllers are not probed.
            if (enemies.Length == 1 && enemies[0] == enemy) searchRoot = owner; } }
        foreach (MonoBehaviour behaviour in searchRoot.GetComponentsInChildren<MonoBehaviour>(true)) {
          // Accepts only MonoBehaviours whose type name starts with Enemy, excluding the enemy
          // itself, that have an enum currentState or CurrentState field.
          if (!behaviour || behaviour == enemy || !behaviour.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal)) continue;
          Component owner = behaviour.GetComponentInParent(guardianEnemyType);
          // Controllers that belong to a different enemy are skipped.
          if (owner && owner != enemy) continue;
          FieldInfo state = OptionalGuardianField(behaviour.GetType(), "currentState") ??
            OptionalGuardianField(behaviour.GetType(), "CurrentState");
          if (state == null || !state.FieldType.IsEnum) continue;
          probes.Add(new GuardianStateProbe { Controller = behaviour, State = state });
        }
        guardianProbes[enemy] = probes;
      }
      bool controllerPursuit = false, independentSpecies = false, independentPursuit = false, visionHunter = false;
      foreach (GuardianStateProbe probe in probes) {
        if (!probe.Controller || !probe.Controller.gameObject.activeInHierarchy) continue;
        string type = probe.Controller.GetType().Name;
        string state = Convert.ToString(probe.State.GetValue(probe.Controller));
        bool chase = GuardianControllerPursuit(probe.Controller, state);
        // Example detail: EnemyShadow:GoToTarget;loom-early-approach.
        detail += (detail.Length == 0 ? "" : ";") + type + ":" + state;
        // A weak pursuit state counts only with a target not taken from plain vision.
        if (chase && WeakGuardianState(type, state)) {
          Component targetPlayer = GuardianTarget(enemy, out string targetSource);
          // These strings must match the sources of a fresh plain-vision threat and of the vision
          // fallback in GuardianTarget, or weak states would also accept plain-vision targets.
          chase = targetPlayer && targetSource != "native-vision" && targetSource != "EnemyVision.onVisionTriggeredPlayer";
        }
        // An approaching EnemyShadow counts as pursuit while the enemy itself is
        // active and a reachable player is in view.
        if (!chase && type == "EnemyShadow" && LoomApproachState(state)) {
          // Requires the enemy itself to be outside None, Spawn, Despawn and Stunned before early
          // approach counts.
          string loomState = guardianStateField == null ? "" :
            Convert.ToString(guardianStateField.GetValue(enemy));
          if (loomState != "None" && loomState != "Spawn" && loomState != "Despawn" &&
              loomState != "Stunned" && guardianPlayerType != null) {
            Component visibleTarget = LoomApproachTarget(enemy, probe.Controller);
            if (visibleTarget) { chase = true; detail += ";loom-early-approach"; }
          }
        }
        // If any of these types is present, its own pursuit alone decides the result at the
        // independentSpecies check. Pursuit from other controllers and the vision-hunter fallback are
        // then never reached.
        if (type == "EnemyElsa" || type == "EnemyDuck" || type == "EnemyThinMan" ||
            type == "EnemyBirthdayBoy" || type == "EnemyHeartHugger") {
          independentSpecies = true; independentPursuit |= chase;
        } else controllerPursuit |= chase;
        // Marks the enemy as a vision hunter if any of its controller types is listed in
        // GuardianVisionHunters; this is used in the last check below.
        visionHunter |= GuardianVisionHunters.Contains(type);
      }
      // A hit within the last 1.25 s on a still valid player counts as pursuit at once, just like
      // the enemy's own chase state.
      bool nativeHit = guardianThreats.TryGetValue(enemy, out GuardianThreat damageThreat) &&
        damageThreat.Source == "native-enemy-hit" &&
        Time.unscaledTime - damageThreat.At <= 1.25f && ValidGuardianPlayer(damageThreat.Player);
      if (selfPursuit || nativeHit) return true;
      // Shares the same per-enemy record; only its source decides which of the later checks can
      // use it.
      bool nativeTarget = guardianThreats.TryGetValue(enemy, out GuardianThreat target) &&
        Time.unscaledTime - target.At <= 1.25f && ValidGuardianPlayer(target.Player);
      if (nativeTarget && target.Source == "native-chase-target") {
        detail += ";native-chase-target";
        return true;
      }
      if (independentSpecies) return independentPursuit;
      if (controllerPursuit) return true;
      string enemyState = guardianStateField == null ? "" : Convert.ToString(guardianStateField.GetValue(enemy));
      // An enemy that is inactive, spawning, despawning or stunned cannot count as chasing through
      // vision alone.
      if (enemyState == "None" || enemyState == "Spawn" || enemyState == "Despawn" || enemyState == "Stunned") return false;
      if (nativeTarget && visionHunter && (target.Source == "native-species-vision" ||
          target.Source == "native-vision")) {
        detail += ";" + target.Source;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Walks from the given type toward its base types and returns the first field with that name.
    /// Returns null when no type declares one.
    /// </summary>
    private static FieldInfo OptionalGuardianField(Type type, string name) {
      for (Type cursor = type; cursor != null; cursor = cursor.BaseType) {
        // Walk base types explicitly so private fields declared there are found too.
        FieldInfo field = cursor.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance |
          BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) return field;
      }
      return null;
    }

    /// <summary>
    /// Returns null for anything that is not a live Component of the player type, is inactive in
    /// the hierarchy, or has a true dead flag. The dead flag is read only when the field is a bool.
    /// </summary>
    private Component ValidGuardianPlayer(object value) {
      Component player = value as Component;
      if (!player || guardianPlayerType == null || !guardianPlayerType.IsInstanceOfType(player) ||
          !player.gameObject.activeInHierarchy) return null;
      if (guardianPlayerDead != null && guardianPlayerDead.FieldType == typeof(bool) &&
          (bool)guardianPlayerDead.GetValue(player)) return null;
      return player;
    }

    /// <summary>
    /// Looks for the target in priority order: a fresh threat record, the enemy's target field, the
    /// cached controller probes, then the vision component. source names where the player came
    /// from, and stays none when null is returned.
    /// </summary>
    private Component GuardianTarget(Component enemy, out string source) {
      source = "none";
      GuardianThreat threat;
      if (guardianThreats.TryGetValue(enemy, out threat) && Time.unscaledTime - threat.At <= 1.25f &&
          ValidGuardianPlayer(threat.Player)) {
        source = threat.Source;
        return threat.Player;
      }
      Component player = guardianTargetField == null ? null : ValidGuardianPlayer(guardianTargetField.GetValue(enemy));
      if (player) { source = "Enemy.TargetPlayerAvatar"; return player; }
      List<GuardianStateProbe> probes;
      // Probes exist only after GuardianChasing has run for this enemy; until then this step is
      // skipped.
      if (guardianProbes.TryGetValue(enemy, out probes)) foreach (GuardianStateProbe probe in probes) {
        if (!probe.Controller) continue;
        Type type = probe.Controller.GetType();
        string state = Convert.ToString(probe.State.GetValue(probe.Controller));
        // An approaching EnemyShadow yields its target even when its controller is not in a
        // pursuit state.
        if (type.Name == "EnemyShadow" && LoomApproachState(state) && guardianPlayerType != null) {
          player = LoomApproachTarget(enemy, probe.Controller);
          if (player) { source = "loom-early-approach"; return player; }
        }
        if (!GuardianControllerPursuit(probe.Controller, state)) continue;
        // Caches the player-typed fields per controller type. An empty array is cached too, so
        // each type's fields are looked up only once.
        if (!guardianTargetFields.TryGetValue(type, out FieldInfo[] fields)) {
          List<FieldInfo> accepted = new List<FieldInfo>();
          foreach (string name in new[] { "targetPlayer","playerTarget","targetPlayerAvatar",
                   "TargetPlayerAvatar","_targetPlayer","_target","targetAvatar","playerAvatar" }) {
            FieldInfo field = OptionalGuardianField(type, name);
            if (field != null && guardianPlayerType != null && guardianPlayerType.IsAssignableFrom(field.FieldType))
              accepted.Add(field);
          }
          fields = accepted.ToArray();
          guardianTargetFields[type] = fields;
        }
        foreach (FieldInfo field in fields) {
          player = ValidGuardianPlayer(field.GetValue(probe.Controller));
          if (player) { source = type.Name + "." + field.Name; return player; }
        }
      }
      Component vision = guardianVisionField == null ? null : guardianVisionField.GetValue(enemy) as Component;
      if (vision) { FieldInfo visionField = OptionalGuardianField(vision.GetType(), "onVisionTriggeredPlayer");
        player = visionField == null ? null : ValidGuardianPlayer(visionField.GetValue(vision));
        if (player) { source = "EnemyVision.onVisionTriggeredPlayer"; return player; } }
      return null;
    }

    private Component GuardianHealth(Component enemy) {
      // Reads the enemy's Health member through Read first, then falls back to searching
      // components.
      Component health = Read(enemy, guardianEnemyType, "Health") as Component;
      // Prefer the enemy's own Health before searching its children.
      if (!health) health = enemy.GetComponent(guardianHealthType);
      if (!health) health = enemy.GetComponentInChildren(guardianHealthType, true);
      // Otherwise take the parent's Health only when it holds exactly one Enemy
      // and one Health.
      if (!health && guardianParentType != null) {
        Component owner = enemy.GetComponentInParent(guardianParentType);
        if (owner) {
          Component[] enemies = owner.GetComponentsInChildren(guardianEnemyType, true);
          Component[] healths = owner.GetComponentsInChildren(guardianHealthType, true);
          // Example: a parent holding two enemies, or one enemy with two Health components, gives
          // no result, so another enemy's Health is never returned.
          if (enemies.Length == 1 && enemies[0] == enemy && healths.Length == 1) health = healths[0];
        }
      }
      return health;
    }
  }
}

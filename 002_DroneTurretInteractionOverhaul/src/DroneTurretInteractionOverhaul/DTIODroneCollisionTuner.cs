/*
 * Periodically makes drones pass through players and undoes it when they should be solid again. On
 * each game update, at most once per ScanInterval, it checks every active drone and either ghosts
 * it or restores it. Ghosting turns on no-clip, makes the drone's interaction box a trigger, and
 * tells physics to ignore collisions between drone and player body colliders. Every change is
 * recorded in shared static tables (ignored pairs, original trigger flags, per-entity ghost state,
 * focus timers), so RestoreDrone and RestoreAll can undo it, and world or game shutdown calls
 * RestoreAll. A look-based fallback makes the drone solid and idle for interaction after the owner
 * keeps looking at it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All state is static and shared by every drone; nothing happens until Register hooks the game
    /// events.
    /// </summary>
    public static class DTIODroneCollisionTuner
    {
        public static bool Enabled = true;
        public static bool DebugLogEnabled = false;
        /// <summary>
        /// When true, ShouldGhost also requires no pending order, no interaction pause, and either
        /// following or an active loot job; when false, only the Comfort behaviour check applies.
        /// </summary>
        public static bool GhostOnlyWhileFollowing = true;
        /// <summary>
        /// Minimum seconds between scans, so 0.1 gives at most about ten scans per second
        /// regardless of frame rate.
        /// </summary>
        public static float ScanInterval = 0.1f;
        /// <summary>
        /// Seconds of continuous owner focus before the fallback forces the drone into interaction.
        /// </summary>
        public static float FocusToInteractionSeconds = 1f;
        /// <summary>
        /// Seconds the owner must look away before a forced interaction is released.
        /// </summary>
        public static float UnfocusToGhostSeconds = 2f;
        /// <summary>
        /// Maximum angle, in degrees, between the owner's look direction and the direction to the
        /// drone.
        /// </summary>
        public static float FocusConeDegrees = 10f;
        /// <summary>
        /// Maximum perpendicular distance from the look ray to the drone, in the same units as
        /// entity positions.
        /// </summary>
        public static float FocusConeRadius = 1.8f;

        private static bool registered;
        /// <summary>
        /// Zero means no scan has run yet, so the first update scans immediately; RestoreAll resets
        /// it to zero.
        /// </summary>
        private static float lastScanTime;

        /// <summary>
        /// Pairs for which Physics.IgnoreCollision was turned on; the set stops duplicate calls and
        /// lets restore undo each pair.
        /// </summary>
        private static readonly HashSet<CollisionPair> IgnoredPairs = new HashSet<CollisionPair>();
        /// <summary>
        /// Maps each tuned interaction collider to its isTrigger value from before tuning, so
        /// restoring writes back the original rather than a fixed value.
        /// </summary>
        private static readonly Dictionary<Collider, bool> TunedInteractionColliders = new Dictionary<Collider, bool>();
        /// <summary>
        /// Last no-clip value applied per entity id, so setNoClip is only called when the value
        /// changes.
        /// </summary>
        private static readonly Dictionary<int, bool> DroneGhostState = new Dictionary<int, bool>();
        /// <summary>
        /// Focus timers per drone entity id; entries are created on demand and cleared only by
        /// RestoreAll.
        /// </summary>
        private static readonly Dictionary<int, InteractionFocusState> InteractionFocusStates = new Dictionary<int, InteractionFocusState>();
        /// <summary>
        /// Reused scratch lists: entries are collected here first and removed afterwards, because a
        /// HashSet or Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<CollisionPair> PairsToRemove = new List<CollisionPair>();
        private static readonly List<Collider> TunedCollidersToRemove = new List<Collider>();

        /// <summary>
        /// Idempotent: repeated calls return early, so handlers are never registered twice.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
            DebugLog(
                "registered"
                + " enabled=" + Enabled
                + " ghostOnlyWhileFollowing=" + GhostOnlyWhileFollowing
                + " focusToInteraction=" + FocusToInteractionSeconds.ToCultureInvariantString()
                + " unfocusToGhost=" + UnfocusToGhostSeconds.ToCultureInvariantString());
        }

        /// <summary>
        /// Runs on every game update but only scans when enabled, a world exists and the scan
        /// interval has passed.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!Enabled)
            {
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                return;
            }

            float time = Time.time;
            // Example: last scan at 5.00 with interval 0.1 skips an update at 5.05 and scans at
            // 5.10.
            if (lastScanTime > 0f && time - lastScanTime < ScanInterval)
            {
                return;
            }

            lastScanTime = time;
            ApplyForActiveDrones(world);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            RestoreAll();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            RestoreAll();
        }

        /// <summary>
        /// Undoes every ignored pair and writes back each recorded trigger flag, then empties all
        /// tables. Because DroneGhostState is cleared, the next SetDroneGhostState call for any
        /// drone calls setNoClip again.
        /// </summary>
        public static void RestoreAll()
        {
            foreach (CollisionPair pair in IgnoredPairs)
            {
                pair.Restore();
            }

            foreach (KeyValuePair<Collider, bool> entry in TunedInteractionColliders)
            {
                if (entry.Key != null)
                {
                    entry.Key.isTrigger = entry.Value;
                }
            }

            IgnoredPairs.Clear();
            TunedInteractionColliders.Clear();
            DroneGhostState.Clear();
            InteractionFocusStates.Clear();
            PairsToRemove.Clear();
            TunedCollidersToRemove.Clear();
            lastScanTime = 0f;
            DebugLog("restored all ignored collision pairs");
        }

        /// <summary>
        /// Prunes stale records first, then runs each drone through an ordered chain: lifecycle
        /// block, interaction lease, focus fallback and ShouldGhost. Only a drone that passes every
        /// step is ghosted.
        /// </summary>
        private static void ApplyForActiveDrones(World world)
        {
            // Pairs whose colliders were destroyed or disabled are restored and dropped; Restore
            // skips the physics call if either side is null.
            PairsToRemove.Clear();
            foreach (CollisionPair pair in IgnoredPairs)
            {
                if (!pair.IsUsable)
                {
                    pair.Restore();
                    PairsToRemove.Add(pair);
                }
            }
            for (int i = 0; i < PairsToRemove.Count; i++)
            {
                IgnoredPairs.Remove(PairsToRemove[i]);
            }

            // Destroyed or disabled tuned colliders are forgotten without writing back their
            // trigger flag.
            TunedCollidersToRemove.Clear();
            foreach (KeyValuePair<Collider, bool> entry in TunedInteractionColliders)
            {
                if (entry.Key == null || !entry.Key.enabled)
                {
                    TunedCollidersToRemove.Add(entry.Key);
                }
            }
            for (int i = 0; i < TunedCollidersToRemove.Count; i++)
            {
                TunedInteractionColliders.Remove(TunedCollidersToRemove[i]);
            }

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int d = 0; d < drones.Count; d++)
            {
                EntityDrone drone = drones[d];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
                {
                    continue;
                }

                // Either condition fully restores the drone and skips the rest of its checks.
                if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "collision-update")
                    || !DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
                {
                    RestoreDrone(drone, "lifecycle-blocked");
                    continue;
                }

                // A held lease always keeps the drone out of ghosting. Only when there is no
                // connection manager or it is not the server is the interaction collider also
                // forced solid.
                if (DTIODroneInteractionLeaseRuntime.IsHeld(drone))
                {
                    ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
                    if (connectionManager == null || !connectionManager.IsServer)
                    {
                        ApplyInteractionHold(drone, "explicit-interaction-lease");
                    }
                    continue;
                }

                // The focus fallback is only evaluated when there is no active direct ghost
                // motion, so staring at the drone cannot interrupt that motion. A false
                // pauseWhileFocused means only a forced interaction counts here.
                bool hasActiveDirectGhostMotion = DTIODronePursuitExecutor.HasActiveDirectGhostMotion(drone);
                bool hasInteractionFallback = false;
                if (!hasActiveDirectGhostMotion)
                {
                    UpdateInteractionFocusFallback(drone, drone.Owner, false, "collision-scan", out hasInteractionFallback);
                }

                if (hasInteractionFallback)
                {
                    RestoreDrone(drone, "interaction-fallback-active");
                    continue;
                }

                if (!ShouldGhost(drone))
                {
                    RestoreDrone(drone, "state=" + drone.state + " order=" + drone.OrderState);
                    continue;
                }

                // Ghost state and no-clip are set before checking colliders, so no-clip is on even
                // for a drone with no colliders.
                SetDroneGhostState(drone, true, "state=" + drone.state + " order=" + drone.OrderState);
                Collider[] droneColliders = drone.GetComponentsInChildren<Collider>(true);
                if (droneColliders == null || droneColliders.Length == 0)
                {
                    continue;
                }
                // Tuning runs before IgnorePairs, so the interaction collider is already a trigger
                // and is skipped as a body collider.
                TuneInteractionCollider(drone);

                List<EntityPlayer> players = world.GetPlayers();
                if (players == null)
                {
                    continue;
                }

                for (int p = 0; p < players.Count; p++)
                {
                    EntityPlayer player = players[p];
                    if (player == null || player.IsDead() || player.IsMarkedForUnload())
                    {
                        continue;
                    }

                    // A belongsPlayerId of -1 ignores collisions with every player; otherwise only
                    // with the owning player.
                    if (drone.belongsPlayerId != -1 && player.entityId != drone.belongsPlayerId)
                    {
                        continue;
                    }

                    // The true argument includes colliders on inactive children.
                    Collider[] playerColliders = player.GetComponentsInChildren<Collider>(true);
                    IgnorePairs(droneColliders, playerColliders);
                }
            }
        }

        /// <summary>
        /// Runs the focus state machine for one drone. The out value reports whether the fallback
        /// currently forces interaction. The return value is that flag, or the owner's current
        /// focus when pauseWhileFocused is set. The collision scan calls it with pauseWhileFocused
        /// false; public callers may pass true to pause while the owner looks.
        /// </summary>
        public static bool UpdateInteractionFocusFallback(
            EntityDrone drone,
            EntityAlive owner,
            bool pauseWhileFocused,
            string reason,
            out bool forceInteraction)
        {
            forceInteraction = false;
            // Returns false without touching any timer when the owner is gone or PlayerInteraction
            // behaviour is not allowed.
            if (owner == null
                || owner.IsDead()
                || owner.IsMarkedForUnload()
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.PlayerInteraction,
                    out string _))
            {
                return false;
            }

            InteractionFocusState focusState;
            if (!InteractionFocusStates.TryGetValue(drone.entityId, out focusState))
            {
                focusState = new InteractionFocusState();
                InteractionFocusStates[drone.entityId] = focusState;
            }

            float time = Time.time;
            // Elapsed time is clamped to 0.25 s and is zero on the first call. Example: calls at
            // 10.0 and 10.6 add only 0.25, so long gaps cannot open or release the fallback early.
            float deltaTime = focusState.LastUpdateTime > 0f
                ? Mathf.Clamp(time - focusState.LastUpdateTime, 0f, 0.25f)
                : 0f;
            focusState.LastUpdateTime = time;

            bool focused = IsOwnerLookingNearDrone(owner, drone);
            if (focusState.ForceInteraction && ShouldGhost(drone))
            {
                // Do not keep a stale focus timer from a previous non-follow state.
                // The player must look at the follow/ghost drone for another second.
                focusState.ForceInteraction = false;
                focusState.FocusSeconds = 0f;
                focusState.UnfocusSeconds = 0f;
                focusState.SuppressReopenUntilUnfocused = true;
                DebugLog(
                    "interaction fallback released drone=" + drone.entityId
                    + " owner=" + owner.entityId
                    + " reason=entered-follow");
                forceInteraction = false;
                return false;
            }

            // After a release on entering follow, the owner must look away once before timing
            // restarts; while still focused, both counters stay pinned at zero.
            if (focusState.SuppressReopenUntilUnfocused)
            {
                if (focused)
                {
                    focusState.FocusSeconds = 0f;
                    focusState.UnfocusSeconds = 0f;
                    forceInteraction = false;
                    return false;
                }

                focusState.SuppressReopenUntilUnfocused = false;
                DebugLog(
                    "interaction fallback follow suppression cleared drone=" + drone.entityId
                    + " owner=" + owner.entityId
                    + " reason=unfocused-after-follow");
            }

            if (focused)
            {
                // Focus must be continuous. Example: with scans every 0.1 s, ten consecutive
                // focused calls reach 1.0 and open the fallback.
                focusState.FocusSeconds += deltaTime;
                focusState.UnfocusSeconds = 0f;

                if (!focusState.ForceInteraction
                    && focusState.FocusSeconds >= FocusToInteractionSeconds)
                {
                    // Asks the coordinator to move the drone to Idle under PlayerInteraction. An
                    // exception counts as a refusal, and a refusal returns false while keeping
                    // FocusSeconds, so the transition is retried on the next focused call.
                    bool transitionAccepted = false;
                    try
                    {
                        transitionAccepted = DTIODroneBehaviorCoordinator.TryTransitionState(
                            drone,
                            DTIODroneBehaviorOwner.PlayerInteraction,
                            EntityDrone.State.Idle,
                            false,
                            "interaction-focus-fallback");
                    }
                    catch
                    {
                    }

                    if (!transitionAccepted)
                    {
                        return false;
                    }

                    // Marks the drone as forced and undoes its ghosting immediately, so it is
                    // solid for the owner to interact with.
                    focusState.ForceInteraction = true;
                    RestoreDrone(drone, "interaction-fallback-focus-1s");
                    DebugLog(
                        "interaction fallback opened drone=" + drone.entityId
                        + " owner=" + owner.entityId
                        + " focusSeconds=" + focusState.FocusSeconds.ToCultureInvariantString()
                        + " reason=" + reason);
                }
                else if (!focusState.ForceInteraction && focusState.NextLogTime <= time)
                {
                    focusState.NextLogTime = time + 0.5f;
                    DebugLog(
                        "interaction fallback focusing drone=" + drone.entityId
                        + " owner=" + owner.entityId
                        + " focusSeconds=" + focusState.FocusSeconds.ToCultureInvariantString()
                        + " needed=" + FocusToInteractionSeconds.ToCultureInvariantString());
                }
            }
            else
            {
                // Any unfocused call resets focus progress; the unfocus counter only runs while
                // interaction is forced. Example: 2 s needs about twenty 0.1 s scans in a row.
                focusState.FocusSeconds = 0f;
                if (focusState.ForceInteraction)
                {
                    focusState.UnfocusSeconds += deltaTime;
                    if (focusState.UnfocusSeconds >= UnfocusToGhostSeconds)
                    {
                        focusState.ForceInteraction = false;
                        focusState.UnfocusSeconds = 0f;
                        focusState.SuppressReopenUntilUnfocused = false;
                        DebugLog(
                            "interaction fallback released drone=" + drone.entityId
                            + " owner=" + owner.entityId
                            + " reason=unfocused-2s");
                    }
                }
            }

            forceInteraction = focusState.ForceInteraction;
            return focusState.ForceInteraction || (pauseWhileFocused && focused);
        }

        /// <summary>
        /// Counts as looking near the drone only if the drone lies within FocusConeDegrees of the
        /// look direction and within FocusConeRadius of the ray. Example: 10 ahead and 1 sideways
        /// gives about 5.7° and passes. At 2 sideways the angle is about 11.3° and fails; 20 ahead
        /// and 3 sideways passes the angle at about 8.5° but fails the 1.8 radius.
        /// </summary>
        private static bool IsOwnerLookingNearDrone(EntityAlive owner, EntityDrone drone)
        {
            Ray lookRay = owner.GetLookRay();
            Vector3 toDrone = drone.position - lookRay.origin;
            float distance = toDrone.magnitude;
            // A drone at the ray origin is treated as focused, which also avoids dividing by a
            // near-zero distance.
            if (distance <= 0.001f)
            {
                return true;
            }

            Vector3 lookDirection = lookRay.direction.normalized;
            Vector3 droneDirection = toDrone / distance;
            float angle = Vector3.Angle(lookDirection, droneDirection);
            if (angle > FocusConeDegrees)
            {
                return false;
            }

            float forwardDistance = Vector3.Dot(toDrone, lookDirection);
            if (forwardDistance < 0f)
            {
                return false;
            }

            // The closest point is relative to the ray origin, like toDrone, so their difference
            // is the perpendicular offset.
            Vector3 closestPointOnRay = lookDirection * forwardDistance;
            return (toDrone - closestPointOnRay).magnitude <= FocusConeRadius;
        }

        /// <summary>
        /// Priority order: a held lease prevents ghosting, active direct ghost motion forces it,
        /// and combat authority prevents it. Only then do the behaviour and state checks decide.
        /// </summary>
        private static bool ShouldGhost(EntityDrone drone)
        {
            if (DTIODroneInteractionLeaseRuntime.IsHeld(drone))
            {
                return false;
            }

            // Active direct ghost motion is stronger than follow/autoloot.
            if (DTIODronePursuitExecutor.HasActiveDirectGhostMotion(drone))
            {
                return true;
            }

            // Active combat ownership wins over the follow/autoloot ghost fallback.
            if (DTIODroneTacticalContextRuntime.HasCombatAuthority(drone))
            {
                return false;
            }

            if (!GhostOnlyWhileFollowing)
            {
                return DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Comfort,
                    out string diagnostic);
            }

            // Strict mode: the drone must pass the Comfort check, have no auto-loot interaction
            // pause, have no pending order, and be either following or running a loot job.
            return drone != null
                && DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Comfort,
                    out string ownerDiagnostic)
                && !DTIODroneAutoLootRuntime.IsInteractionPaused(drone)
                && drone.OrderState == EntityDrone.Orders.None
                && (drone.state == EntityDrone.State.Following
                    || DTIODroneAutoLootRuntime.IsLootJobActive(drone));
        }

        /// <summary>
        /// Undoes ghosting, then forces an enabled trigger interaction collider solid even if it
        /// was never tuned; that change is not recorded in TunedInteractionColliders.
        /// </summary>
        public static void ApplyInteractionHold(EntityDrone drone, string reason)
        {
            if (drone == null)
            {
                return;
            }

            RestoreDrone(drone, reason);
            BoxCollider interactionCollider = drone.interactionCollider;
            if (interactionCollider != null && interactionCollider.enabled && interactionCollider.isTrigger)
            {
                interactionCollider.isTrigger = false;
                DebugLog(
                    "interaction lease collider restored drone=" + drone.entityId
                    + " trigger=False reason=" + reason);
            }
        }

        /// <summary>
        /// Reverses every ghosting effect for one drone; safe to call on a drone that was never
        /// ghosted.
        /// </summary>
        public static void RestoreDrone(EntityDrone drone, string reason)
        {
            if (drone == null)
            {
                return;
            }

            try
            {
                // Called directly because SetDroneGhostState below skips setNoClip when the
                // recorded state is already false. Exceptions are swallowed.
                drone.setNoClip(false);
            }
            catch
            {
            }

            BoxCollider interactionCollider = drone.interactionCollider;
            if (interactionCollider != null)
            {
                bool wasTrigger;
                if (TunedInteractionColliders.TryGetValue(interactionCollider, out wasTrigger))
                {
                    interactionCollider.isTrigger = wasTrigger;
                    TunedInteractionColliders.Remove(interactionCollider);
                    DebugLog(
                        "interaction collider restored drone=" + drone.entityId
                        + " trigger=" + wasTrigger
                        + " reason=" + reason);
                }
            }

            // Only pairs that involve the drone's current child colliders are restored here; pairs
            // with other colliders wait for the stale-pair pruning.
            Collider[] droneColliders = drone.GetComponentsInChildren<Collider>(true);
            if (droneColliders != null && droneColliders.Length != 0)
            {
                PairsToRemove.Clear();

                foreach (CollisionPair pair in IgnoredPairs)
                {
                    if (pair.ContainsAny(droneColliders))
                    {
                        pair.Restore();
                        PairsToRemove.Add(pair);
                    }
                }

                for (int i = 0; i < PairsToRemove.Count; i++)
                {
                    IgnoredPairs.Remove(PairsToRemove[i]);
                }

                if (PairsToRemove.Count > 0)
                {
                    DebugLog(
                        "restored ignored pairs drone=" + drone.entityId
                        + " count=" + PairsToRemove.Count
                        + " reason=" + reason);
                }
                PairsToRemove.Clear();
            }

            SetDroneGhostState(drone, false, reason);
        }

        /// <summary>
        /// Records the new state before calling setNoClip, so a swallowed failure still counts as
        /// applied and is not retried until the state changes.
        /// </summary>
        private static void SetDroneGhostState(EntityDrone drone, bool ghost, string reason)
        {
            bool previous;
            if (DroneGhostState.TryGetValue(drone.entityId, out previous) && previous == ghost)
            {
                return;
            }

            DroneGhostState[drone.entityId] = ghost;
            try
            {
                drone.setNoClip(ghost);
            }
            catch
            {
            }

            DebugLog(
                "ghost state drone=" + drone.entityId
                + " ghost=" + ghost
                + " noClip=" + ghost
                + " reason=" + reason);
        }

        /// <summary>
        /// The first tuning records the original trigger flag and makes the collider a trigger.
        /// Later calls only reassert the trigger if something reset it, keeping the first recorded
        /// original.
        /// </summary>
        private static void TuneInteractionCollider(EntityDrone drone)
        {
            BoxCollider interactionCollider = drone != null ? drone.interactionCollider : null;
            if (interactionCollider == null || !interactionCollider.enabled)
            {
                return;
            }

            if (!TunedInteractionColliders.ContainsKey(interactionCollider))
            {
                TunedInteractionColliders.Add(interactionCollider, interactionCollider.isTrigger);
                interactionCollider.isTrigger = true;
                DebugLog(
                    "interaction collider trigger enabled drone=" + drone.entityId
                    + " collider=" + ColliderPath(interactionCollider)
                    + " size=" + interactionCollider.size
                    + " center=" + interactionCollider.center
                    + " preservesRaycastInteraction=True blocksBody=False");
                return;
            }

            if (!interactionCollider.isTrigger)
            {
                interactionCollider.isTrigger = true;
            }
        }

        /// <summary>
        /// Only enabled, non-trigger colliders on both sides are paired, and each new pair gets
        /// exactly one IgnoreCollision call.
        /// </summary>
        private static void IgnorePairs(Collider[] droneColliders, Collider[] playerColliders)
        {
            if (playerColliders == null)
            {
                return;
            }

            for (int d = 0; d < droneColliders.Length; d++)
            {
                Collider droneCollider = droneColliders[d];
                if (!IsBodyCollider(droneCollider))
                {
                    continue;
                }

                for (int p = 0; p < playerColliders.Length; p++)
                {
                    Collider playerCollider = playerColliders[p];
                    if (!IsBodyCollider(playerCollider))
                    {
                        continue;
                    }

                    // Pairs are ordered drone-first, matching the order-sensitive equality in
                    // CollisionPair.
                    CollisionPair pair = new CollisionPair(droneCollider, playerCollider);
                    // Add returns false for a pair already recorded, so duplicates cause no extra
                    // physics call or log line.
                    if (IgnoredPairs.Add(pair))
                    {
                        Physics.IgnoreCollision(droneCollider, playerCollider, true);
                        DebugLog(
                            "ignore pair droneCollider=" + ColliderPath(droneCollider)
                            + " playerCollider=" + ColliderPath(playerCollider)
                            + " droneLayer=" + droneCollider.gameObject.layer
                            + " playerLayer=" + playerCollider.gameObject.layer);
                    }
                }
            }
        }

        private static bool IsBodyCollider(Collider collider)
        {
            return collider != null
                && collider.enabled
                && !collider.isTrigger;
        }

        /// <summary>
        /// Builds a root-to-leaf name path for log output, such as "Root/Body/Hitbox", falling back
        /// to the plain name if reading the hierarchy throws.
        /// </summary>
        private static string ColliderPath(Collider collider)
        {
            if (collider == null)
            {
                return "<null>";
            }

            try
            {
                Transform transform = collider.transform;
                string path = transform != null ? transform.name : collider.name;
                while (transform != null && transform.parent != null)
                {
                    transform = transform.parent;
                    path = transform.name + "/" + path;
                }
                return path;
            }
            catch
            {
                return collider.name;
            }
        }

        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Out("[DTIO.DroneCollision] " + (message ?? string.Empty));
            }
        }

        /// <summary>
        /// Per-drone focus timers and flags used only by UpdateInteractionFocusFallback.
        /// </summary>
        private sealed class InteractionFocusState
        {
            public float FocusSeconds;
            public float UnfocusSeconds;
            public float LastUpdateTime;
            public float NextLogTime;
            public bool ForceInteraction;
            public bool SuppressReopenUntilUnfocused;
        }

        /// <summary>
        /// An ordered drone/player collider pair used as a HashSet key; swapping the two colliders
        /// gives a different pair.
        /// </summary>
        private struct CollisionPair : IEquatable<CollisionPair>
        {
            private readonly Collider a;
            private readonly Collider b;

            public CollisionPair(Collider first, Collider second)
            {
                a = first;
                b = second;
            }

            /// <summary>
            /// False once either collider is destroyed or disabled, which makes
            /// ApplyForActiveDrones restore and drop the pair.
            /// </summary>
            public bool IsUsable
            {
                get { return a != null && b != null && a.enabled && b.enabled; }
            }

            public void Restore()
            {
                if (a != null && b != null)
                {
                    Physics.IgnoreCollision(a, b, false);
                }
            }

            /// <summary>
            /// True if either collider of the pair appears in the array; null entries are skipped.
            /// </summary>
            public bool ContainsAny(Collider[] colliders)
            {
                if (colliders == null)
                {
                    return false;
                }

                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider != null && (collider == a || collider == b))
                    {
                        return true;
                    }
                }
                return false;
            }

            public bool Equals(CollisionPair other)
            {
                return a == other.a && b == other.b;
            }

            public override bool Equals(object obj)
            {
                return obj is CollisionPair && Equals((CollisionPair)obj);
            }

            public override int GetHashCode()
            {
                // Null sides hash as zero; multiplying by 397 before the XOR keeps (a, b) and (b,
                // a) from always colliding.
                return (a != null ? a.GetHashCode() : 0) * 397
                    ^ (b != null ? b.GetHashCode() : 0);
            }
        }
    }
}

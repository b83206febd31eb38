/*
 * Harmony patches that adjust drone and player behaviour in several places. A prospector effect
 * raises the loot-respawn value and lowers positive map-encumbrance values, and it rolls a coin
 * reward the first time an empty container or loot bag gets filled on open. Opening or closing
 * drone dialogs, storage and service windows pauses or resumes drone work through
 * `DTIODroneAutoLootRuntime.RequestInteractionState`. While the drone is paused, a server-side
 * update patch keeps it holding still, and it also repairs drones under a Stay order that drifted
 * into Idle or Follow. Ownership checks fall back to the local platform user, and drone lists are
 * sorted by entity id.
 */
using System.Runtime.CompilerServices;
 using System;
using System.Collections.Generic;
using System.Linq;
using Platform;
using HarmonyLib;
using LogLibrary;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.GetValue))]
    public static class Patch_DTIODroneProspector_EffectManager_GetValue
    {
        /// <summary>
        /// Adjusts the value after the original has computed it, and only for an entity whose
        /// prospector is active. Any other passive effect passes through unchanged.
        /// </summary>
        private static void Postfix(PassiveEffects _passiveEffect, EntityAlive _entity, ref float __result)
        {
            if (!DTIODroneProspectorRuntime.IsProspectorActive(_entity))
            {
                return;
            }

            if (_passiveEffect == PassiveEffects.LootRespawnDays)
            {
                // For example, a respawn value of 10 days becomes 13.
                __result *= 1.3f;
                return;
            }

            // Only positive encumbrance is reduced, so zero or negative results pass through
            // unchanged.
            if (_passiveEffect == PassiveEffects.MapEncumbrance && __result > 0f)
            {
                // For example, 0.5 becomes 0.35, while 0.06 becomes 0.042 and is raised to the
                // floor of 0.05.
                __result = Mathf.Max(0.05f, __result * 0.7f);
            }
        }
    }

    [HarmonyPatch(typeof(LootManager), nameof(LootManager.LootContainerOpened))]
    public static class Patch_DTIODroneProspector_LootContainerOpened
    {
        /// <summary>
        /// This runs before the original fills the container, so it can record whether this is a
        /// first open. That means untouched, empty, and backed by an existing loot list. Harmony
        /// hands `__state` to this patch's Postfix.
        /// </summary>
        private static void Prefix(ITileEntityLootable _tileEntity, out bool __state)
        {
            __state = _tileEntity != null &&
                      !_tileEntity.bTouched &&
                      _tileEntity.IsEmpty() &&
                      LootContainer.GetLootContainer(_tileEntity.lootListName, true) != null;
        }

        private static void Postfix(LootManager __instance, ITileEntityLootable _tileEntity, int _entityIdThatOpenedIt, bool __state)
        {
            // The container must have been eligible beforehand and be marked touched now, which
            // shows that the original actually opened it. Later opens fail the prefix check, so
            // the reward is rolled at most once per first fill.
            if (!__state || _tileEntity == null || !_tileEntity.bTouched)
            {
                return;
            }

            DTIODroneProspectorRuntime.TryRollCoinReward(__instance, _entityIdThatOpenedIt);
        }
    }

    [HarmonyPatch(typeof(LootManager), nameof(LootManager.LootBagOpened))]
    public static class Patch_DTIODroneProspector_LootBagOpened
    {
        /// <summary>
        /// Same first-open test as for containers, except that the loot list comes from the bag
        /// owner. A null owner therefore makes the bag ineligible.
        /// </summary>
        private static void Prefix(Bag _bag, Entity _bagOwner, out bool __state)
        {
            __state = _bag != null &&
                      _bagOwner != null &&
                      !_bag.Touched &&
                      _bag.IsEmpty() &&
                      LootContainer.GetLootContainer(_bagOwner.GetLootList(), true) != null;
        }

        private static void Postfix(LootManager __instance, Bag _bag, int _entityIdThatOpenedIt, bool __state)
        {
            // The bag must now be touched, which shows that the original processed this open.
            if (!__state || _bag == null || !_bag.Touched)
            {
                return;
            }

            DTIODroneProspectorRuntime.TryRollCoinReward(__instance, _entityIdThatOpenedIt);
        }
    }

    internal static class DTIODroneInteractionPatches
    {
        /// <summary>
        /// Prefers the drone's owner when that owner is the local player; otherwise falls back to
        /// the primary player's UI entity. The result can be null, for example with no drone owner
        /// and no UI.
        /// </summary>
        internal static EntityPlayerLocal ResolveLocalPlayer(EntityDrone drone)
        {
            EntityPlayerLocal local = drone != null ? drone.Owner as EntityPlayerLocal : null;
            if (local != null)
            {
                return local;
            }

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            return ui != null ? ui.entityPlayer : null;
        }

        internal static void SetPaused(EntityDrone drone, EntityPlayerLocal player, bool paused, string source)
        {
            // Ownership goes through `belongsToPlayerId`, which the postfix further down widens
            // with a local-owner fallback. A null drone or player turns the request into a no-op.
            if (drone == null || player == null || !drone.belongsToPlayerId(player.entityId))
            {
                return;
            }

            DTIODroneAutoLootRuntime.RequestInteractionState(drone, player, paused, source);
        }

        internal static EntityDrone.State GetInteractionHoldState(EntityDrone drone)
        {
            // Under a Stay order the drone holds in Sentry; for any other order it holds in Idle.
            return drone != null && drone.OrderState == EntityDrone.Orders.Stay
                ? EntityDrone.State.Sentry
                : EntityDrone.State.Idle;
        }

        internal static void EnforceInteractionHoldState(EntityDrone drone, string source)
        {
            // Each step needs the coordinator's permission. A manual heal takes precedence: it
            // gives up the hold and returns before a hold state is forced.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.PlayerInteraction, out _))
            {
                return;
            }

            if (DTIODroneMedicRuntime.IsManualHealPriorityActive(drone))
            {
                DTIODroneBehaviorCoordinator.YieldInteractionStateHold(drone, "manual-heal-priority");
                return;
            }

            EntityDrone.State desiredState = GetInteractionHoldState(drone);
            if (!DTIODroneBehaviorCoordinator.TryAcquireInteractionStateHold(drone, desiredState))
            {
                return;
            }

            // If the drone is already in the hold state with no target, nothing is done, so this
            // per-update call does not re-run the transition every frame.
            if (drone.GetState() == desiredState && drone.GetAttackTarget() == null)
            {
                return;
            }

            EntityDrone.State previousState = drone.GetState();
            // Target, path and collision tuning are cleared before the transition, so the drone
            // does not keep chasing or moving along a stale path once it holds.
            drone.SetAttackTarget(null, 0);
            drone.clearCurrentPath();
            DTIODroneCollisionTuner.RestoreDrone(drone, "player-interaction-hold");
            if (!DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.PlayerInteraction, desiredState, true, "interaction-hold-" + source))
            {
                return;
            }

            // Only Sentry holds count as stay repairs for the throttled evidence log.
            if (desiredState == EntityDrone.State.Sentry)
            {
                LogStayRepair(drone, previousState, source, "interaction");
            }
        }

        internal static void EnforceStayOrderInvariant(EntityDrone drone, string phase)
        {
            // Applies only to drones under a Stay order, and only when the OrderRecovery owner may
            // run.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.OrderRecovery, out _) || drone.OrderState != EntityDrone.Orders.Stay)
            {
                return;
            }

            EntityDrone.State actualState = drone.GetState();
            // Only Idle and Follow count as drift from Stay. Other states, such as Sentry or Loot,
            // are left alone.
            if (actualState != EntityDrone.State.Idle && actualState != EntityDrone.State.Follow)
            {
                return;
            }

            EntityDrone.State queuedState = drone.transitionState;
            // A queued Teleport, Heal, Loot or Shutdown is kept, so those pending transitions win
            // over the Stay repair.
            if (queuedState == EntityDrone.State.Teleport || queuedState == EntityDrone.State.Heal ||
                queuedState == EntityDrone.State.Loot || queuedState == EntityDrone.State.Shutdown)
            {
                return;
            }

            // The queued transition, path and motion are cleared and noclip is turned off before
            // forcing Sentry, so nothing left over moves the drone after the repair.
            drone.transitionState = EntityDrone.State.None;
            drone.clearCurrentPath();
            drone.motion = Vector3.zero;
            drone.setNoClip(false);
            DTIODroneCollisionTuner.RestoreDrone(drone, "stay-order-invariant-" + phase);
            if (!DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.OrderRecovery, EntityDrone.State.Sentry, true, "stay-invariant-" + phase))
            {
                return;
            }

            LogStayRepair(drone, actualState, phase, "order-invariant");
        }

        /// <summary>
        /// Repair bookkeeping per drone entity id, used to throttle the evidence log.
        /// </summary>
        private static readonly Dictionary<int, StayRepairEvidence> stayRepairEvidence = new Dictionary<int, StayRepairEvidence>();

        private struct StayRepairEvidence
        {
            public float LastLogTime;
            public int RepairCount;
        }

        /// <summary>
        /// A missing entry reads as the default struct (count 0, time 0). The count always
        /// increases, but a log line is written only on the first repair or when at least 10
        /// seconds of real time have passed since the last line. For example, repairs at 0 s, 4 s
        /// and 11 s write lines at 0 s and 11 s, the second one showing count=3.
        /// </summary>
        private static void LogStayRepair(EntityDrone drone, EntityDrone.State previous, string source, string mechanism)
        {
            stayRepairEvidence.TryGetValue(drone.entityId, out StayRepairEvidence evidence);
            evidence.RepairCount++;
            float now = Time.realtimeSinceStartup;
            if (evidence.RepairCount == 1 || now - evidence.LastLogTime >= 10f)
            {
                DTIOLog.Evidence("stay-invariant repaired drone=" + drone.entityId + " previous=" + previous +
                    " queued=" + drone.transitionState + " phase=" + source + " mechanism=" + mechanism +
                    " count=" + evidence.RepairCount);
                evidence.LastLogTime = now;
            }

            // Stored back because the struct is a value copy; without this the count and time
            // would be lost.
            stayRepairEvidence[drone.entityId] = evidence;
        }

        internal static void RestoreCommandState(EntityDrone drone, string source)
        {
            // Resuming needs both the PlayerInteraction owner's permission and a successful
            // release of the interaction hold. If either fails, the drone keeps its current state.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.PlayerInteraction, out _))
            {
                return;
            }

            if (!DTIODroneBehaviorCoordinator.TryReleaseInteractionStateHold(drone, source))
            {
                return;
            }

            // Returns to the state the standing order implies: Sentry for Stay, Follow otherwise.
            EntityDrone.State desiredState = drone.OrderState == EntityDrone.Orders.Stay
                ? EntityDrone.State.Sentry
                : EntityDrone.State.Follow;
            if (drone.GetState() != desiredState)
            {
                EntityDrone.State previousState = drone.GetState();
                drone.clearCurrentPath();
                if (!DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.PlayerInteraction, desiredState, true, "interaction-restore-" + source))
                {
                    return;
                }

                if (desiredState == EntityDrone.State.Follow)
                {
                    // Noclip is enabled for Follow only after the transition succeeds.
                    drone.setNoClip(true);
                }

                if (desiredState == EntityDrone.State.Sentry)
                {
                    LogStayRepair(drone, previousState, source, "command-restore");
                }
            }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.startInteraction))]
    internal static class Patch_DTIODroneInteraction_StartInteraction
    {
        private static void Prefix(EntityDrone __instance)
        {
            // Entering any drone interaction pauses the drone; the matching stop patches below
            // resume it.
            DTIODroneInteractionPatches.SetPaused(__instance, DTIODroneInteractionPatches.ResolveLocalPlayer(__instance), true, "start-interaction");
        }
    }

    /// <summary>
    /// Patched by method name string rather than nameof.
    /// </summary>
    [HarmonyPatch(typeof(EntityDrone), "startDialog")]
    internal static class Patch_DTIODroneInteraction_StartDialog
    {
        private static void Prefix(EntityDrone __instance, Entity _entityFocusing)
        {
            // Uses the focusing entity when it is the local player; otherwise it resolves the
            // player from the drone.
            EntityPlayerLocal player = _entityFocusing as EntityPlayerLocal ?? DTIODroneInteractionPatches.ResolveLocalPlayer(__instance);
            DTIODroneInteractionPatches.SetPaused(__instance, player, true, "start-dialog");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OpenStorageFromDialog))]
    internal static class Patch_DTIODroneInteraction_OpenStorage
    {
        private static void Prefix(EntityDrone __instance, Entity _entityFocusing)
        {
            EntityPlayerLocal player = _entityFocusing as EntityPlayerLocal ?? DTIODroneInteractionPatches.ResolveLocalPlayer(__instance);
            DTIODroneInteractionPatches.SetPaused(__instance, player, true, "open-storage");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.StopUIInteraction))]
    internal static class Patch_DTIODroneInteraction_StopUIInteraction
    {
        private static void Prefix(EntityDrone __instance)
        {
            // Stopping a UI interaction and stopping an interaction each request a resume, under
            // different source tags.
            DTIODroneInteractionPatches.SetPaused(__instance, DTIODroneInteractionPatches.ResolveLocalPlayer(__instance), false, "stop-ui-interaction");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.stopInteraction))]
    internal static class Patch_DTIODroneInteraction_StopInteraction
    {
        private static void Prefix(EntityDrone __instance)
        {
            DTIODroneInteractionPatches.SetPaused(__instance, DTIODroneInteractionPatches.ResolveLocalPlayer(__instance), false, "stop-interaction");
        }
    }

    [HarmonyPatch(typeof(XUiC_DroneWindowGroup), nameof(XUiC_DroneWindowGroup.OnOpen))]
    internal static class Patch_DTIODroneInteraction_ServiceOpen
    {
        private static void Postfix(XUiC_DroneWindowGroup __instance)
        {
            // The drone is read from the window group. When it is null, SetPaused does nothing.
            EntityDrone drone = __instance != null ? __instance.CurrentVehicleEntity : null;
            DTIODroneInteractionPatches.SetPaused(drone, DTIODroneInteractionPatches.ResolveLocalPlayer(drone), true, "service-open");
        }
    }

    [HarmonyPatch(typeof(XUiC_DroneWindowGroup), nameof(XUiC_DroneWindowGroup.OnClose))]
    internal static class Patch_DTIODroneInteraction_ServiceClose
    {
        /// <summary>
        /// Runs as a prefix so the drone is read from the window before its close logic runs.
        /// </summary>
        private static void Prefix(XUiC_DroneWindowGroup __instance)
        {
            EntityDrone drone = __instance != null ? __instance.CurrentVehicleEntity : null;
            DTIODroneInteractionPatches.SetPaused(drone, DTIODroneInteractionPatches.ResolveLocalPlayer(drone), false, "service-close");
        }
    }

    // Keep the drone controlled while the owner handles any container.
    [HarmonyPatch(typeof(TEFeatureStorage), nameof(TEFeatureStorage.OnBlockActivated))]
    internal static class Patch_DTIOAutoLoot_OwnerContainerActivation
    {
        /// <summary>
        /// Runs first among prefixes, so the pre-lock is requested before other patches react to
        /// the activation.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(EntityPlayerLocal _player, Vector3i _blockPos)
        {
            DTIODroneAutoLootRuntime.RequestOwnerLootInteractionPreLock(_player, _blockPos, true, "container-activation");
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(EntityPlayerLocal _player, Vector3i _blockPos, bool __result)
        {
            // A false result means the activation was refused, so the pre-lock just requested is
            // withdrawn.
            if (!__result)
            {
                DTIODroneAutoLootRuntime.RequestOwnerLootInteractionPreLock(_player, _blockPos, false, "container-activation-rejected");
            }
        }
    }

    // The server applies the pre-lock once it grants the container lock.
    [HarmonyPatch(typeof(TEFeatureStorage), nameof(TEFeatureStorage.OnLockedServer))]
    internal static class Patch_DTIOAutoLoot_OwnerContainerLockedServer
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(TEFeatureStorage __instance, bool _success, int _lockingPlayerID)
        {
            // On the server, a granted lock applies the pre-lock for the locking player at the
            // storage's world position.
            if (_success && __instance != null)
            {
                DTIODroneAutoLootRuntime.ApplyOwnerLootInteractionPreLockOnServer(_lockingPlayerID, __instance.ToWorldPos(), false, "container-lock-granted");
            }
        }
    }

    [HarmonyPatch(typeof(TEFeatureStorage), nameof(TEFeatureStorage.OnLockedLocal))]
    internal static class Patch_DTIOAutoLoot_OwnerContainerLockedLocal
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(TEFeatureStorage __instance, bool _success)
        {
            // On the client, a refused lock withdraws the pre-lock. No drone is passed, so the
            // player comes from the primary UI.
            if (!_success && __instance != null)
            {
                DTIODroneAutoLootRuntime.RequestOwnerLootInteractionPreLock(DTIODroneInteractionPatches.ResolveLocalPlayer(null), __instance.ToWorldPos(), false, "container-lock-rejected");
            }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OnUpdateEntity))]
    internal static class Patch_DTIODroneInteraction_HoldState
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(EntityDrone __instance)
        {
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Server only. When damage shutdown is enforced (true), the stay repair is skipped for
            // this update.
            if (cm != null && cm.IsServer && !DTIODroneBehaviorCoordinator.EnforceDamageShutdown(__instance, "entity-pre-update"))
            {
                DTIODroneInteractionPatches.EnforceStayOrderInvariant(__instance, "pre-update");
            }
        }

        [HarmonyPostfix]
        // Keep safety repairs ahead of other postfixes.
        [HarmonyPriority(Priority.First)]
        private static void Postfix(EntityDrone __instance)
        {
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null || !cm.IsServer || __instance == null)
            {
                return;
            }
            if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(__instance, "entity-post-update"))
            {
                return;
            }

            DTIODroneInteractionPatches.EnforceStayOrderInvariant(__instance, "post-update");
            // Only stale looting holds are cleared here. A fresh Loot assignment in the same
            // update deliberately survives for the active auto-loot coordinator to service.
            if (DTIODroneAutoLootRuntime.IsInteractionPaused(__instance) &&
                    __instance.GetState() != EntityDrone.State.Loot)
            {
                // Re-applies the hold for a drone whose interaction is still paused, unless it has
                // just entered Loot.
                DTIODroneInteractionPatches.EnforceInteractionHoldState(__instance, "OnUpdateEntity");
            }
        }
    }

    public static class DTIODroneOwnershipRuntime
    {
        private static readonly HashSet<int> LoggedFallbackDrones = new HashSet<int>();

        /// <summary>
        /// The fallback holds only on a non-dedicated, enabled runtime, for the primary player's
        /// id, and when the drone recognises the local platform user as its owner.
        /// </summary>
        public static bool IsLocalOwnerFallback(EntityDrone drone, int playerEntityId)
        {
            if (!DTIOEnvironment.RuntimeEnabled || GameManager.IsDedicatedServer ||
                    drone == null || GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return false;
            }

            var localPlayer = GameManager.Instance.World.GetPrimaryPlayer();
            if (localPlayer == null || localPlayer.entityId != playerEntityId)
            {
                return false;
            }
            PlatformUserIdentifierAbs localOwnerId = PlatformManager.InternalLocalUserIdentifier;
            if (localOwnerId == null || !drone.IsOwner(localOwnerId))
            {
                return false;
            }

            // `HashSet.Add` returns true only the first time, so each drone is logged once per
            // session.
            if (LoggedFallbackDrones.Add(drone.entityId))
            {
                DTIOLog.Evidence("ownership fallback accepted drone=" + drone.entityId + " localPlayer=" + playerEntityId + " pending=" + drone.isOwnerSyncPending);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.belongsToPlayerId))]
    public static class Patch_DTIODroneOwnership_EntityDrone_BelongsToPlayerId
    {
        [HarmonyPostfix]
        public static void Postfix(EntityDrone __instance, int id, ref bool __result)
        {
            // Can only turn false into true; a true result from the original is never changed.
            if (!__result && DTIODroneOwnershipRuntime.IsLocalOwnerFallback(__instance, id))
            {
                __result = true;
            }
        }
    }

    internal static class DTIOStableDroneOrdering
    {
        /// <summary>
        /// Sorts the list in place; a null list is a no-op.
        /// </summary>
        public static void SortByDeploymentOrder(List<EntityDrone> drones)
        {
            if (drones == null)
            {
                return;
            }

            // EntityId is the stable order source for automatic and manual work.
            drones.Sort(CompareByEntityId);
        }

        /// <summary>
        /// Equal references compare as 0, and nulls sort last. For example, ids [7, null, 3] end up
        /// as [3, 7, null].
        /// </summary>
        private static int CompareByEntityId(EntityDrone a, EntityDrone b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;
            return a.entityId.CompareTo(b.entityId);
        }
    }
}

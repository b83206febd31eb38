/*
 * Hooks the game's drone cargo bag, drone warehouse storage and their bag and loot windows through
 * Harmony patches, and hands nearly all of the work to DTIODroneCargoRuntime. DTIOStorageOwnership
 * decides whether a bag controller shows a drone's own bag, or whether a loot controller shows
 * warehouse storage. On a listen-server host, a drone sync carrying flag 8 is sent to the server
 * as a package when the local player holds the drone's lock and has its bag window open. After
 * LoadMods, the bag is resized to a negotiated capacity, and stacks lost when the load shortened
 * the bag are put back. The paging patches capture grid layouts before SetBag or SetSlots and
 * configure paging afterwards; the prefixes skip the vanilla refresh, lock or move-all logic
 * whenever the runtime says it handled the call.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOStorageOwnership
    {
        /// <summary>
        /// True only when the resolved drone, its window group and the controller all refer to the
        /// same bag, so a window still bound to a replaced bag is rejected.
        /// </summary>
        public static bool IsOwnedDroneBag(XUiC_BagContainer controller)
        {
            EntityDrone drone = ResolveOwnedDrone(controller);
            XUiC_BagStorageWindowGroup bagStorageGroup = ResolveBagStorageGroup(controller);
            return drone != null
                && drone.bag != null
                && controller != null
                && controller.Bag != null
                && bagStorageGroup != null
                && bagStorageGroup.Bag == drone.bag
                && controller.Bag == drone.bag;
        }

        /// <summary>
        /// Returns null when there is no window group, or when the group's Entity is not an
        /// EntityDrone.
        /// </summary>
        public static EntityDrone ResolveOwnedDrone(XUiC_BagContainer controller)
        {
            XUiC_BagStorageWindowGroup group = ResolveBagStorageGroup(controller);
            return group?.Entity as EntityDrone;
        }

        public static bool IsOwnedWarehouse(XUiC_LootContainer controller)
        {
            // The cast gives null for any tile entity that is not TEFeatureStorage, so those
            // containers are never treated as warehouses; the loot list name is compared without
            // regard to case.
            TEFeatureStorage storage = controller?.localTileEntity as TEFeatureStorage;
            return storage != null
                && storage.items != null
                && string.Equals(storage.lootListName, "dtioDroneWarehouseStorage", StringComparison.OrdinalIgnoreCase);
        }

        private static XUiC_BagStorageWindowGroup ResolveBagStorageGroup(XUiC_BagContainer controller)
        {
            if (controller == null || controller.WindowGroup == null)
            {
                return null;
            }

            // The window group's controller may be the bag storage group itself, or it may only
            // contain the group as a child, so both layouts are handled.
            XUiController owner = controller.WindowGroup.Controller;
            return owner as XUiC_BagStorageWindowGroup
                ?? (owner == null ? null : owner.GetChildByType<XUiC_BagStorageWindowGroup>());
        }
    }

    public static class DTIODroneStorageBridge
    {
        /// <summary>
        /// A true result means the package has already been sent here, and the SendSyncData prefix
        /// then skips the vanilla send. The call goes ahead only when the runtime is enabled, flag
        /// 8 is set in syncFlags and the game is not a dedicated server.
        /// </summary>
        public static bool TryRouteListenServerBagSync(EntityDrone drone, ushort syncFlags)
        {
            if (!DTIOEnvironment.RuntimeEnabled
                || drone == null
                || (syncFlags & 8) == 0
                || GameManager.IsDedicatedServer)
            {
                return false;
            }

            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // IsServer and IsClient are both true only on a listen-server host, so plain clients
            // and servers take the vanilla path.
            if (connection == null || !connection.IsServer || !connection.IsClient)
            {
                return false;
            }

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            XUi xui = ui != null ? ui.xui : null;
            XUiController windowGroup = xui != null ? xui.FindWindowGroupByName(XUiC_BagStorageWindowGroup.ID) : null;
            XUiC_BagStorageWindowGroup bagStorageGroup = windowGroup != null
                ? windowGroup.GetChildByType<XUiC_BagStorageWindowGroup>()
                : null;
            // The open bag window must show this exact drone and its bag, in both the group and
            // its container window; if any check fails, vanilla sync runs unchanged.
            if (bagStorageGroup == null
                || bagStorageGroup.Entity != drone
                || bagStorageGroup.Bag != drone.bag
                || bagStorageGroup.containerWindow == null
                || bagStorageGroup.containerWindow.Bag != drone.bag)
            {
                return false;
            }

            LockManager lockManager = LockManager.Instance;
            // Without a lock held by the local player, the skip is logged and vanilla sync runs.
            if (lockManager == null || !lockManager.IsLockedByLocalPlayer(drone, 0))
            {
                DTIOLog.Storage("host-bag-sync", "route=skipped reason=no-local-lock drone=" + drone.entityId + " flags=" + syncFlags + " bag=" + RuntimeHelpers.GetHashCode(drone.bag));
                return false;
            }

            int primaryPlayerId = GameManager.Instance.World.GetPrimaryPlayerId();
            // The package uses the primary player's id and the same syncFlags that were passed to
            // SendSyncData.
            EntityDrone.NetPackageDroneDataSync package = NetPackageManager
                .GetPackage<EntityDrone.NetPackageDroneDataSync>()
                .Setup(drone, primaryPlayerId, syncFlags);
            connection.SendToServer(package);
            DTIOLog.Storage("host-bag-sync", "route=send-to-server drone=" + drone.entityId + " player=" + primaryPlayerId + " flags=" + syncFlags + " bag=" + RuntimeHelpers.GetHashCode(drone.bag) + " slots=" + drone.bag.SlotCount);
            return true;
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.Update), new Type[] { typeof(float) })]
    public static class Patch_DTIOStorageBridge_XUiC_BagContainer_Update
    {
        // Runs last, so the audit sees the bag after every other postfix has run.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(XUiC_BagContainer __instance)
        {
            DTIODroneCargoRuntime.AuditBagProjection(__instance, "update");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.SendSyncData), new Type[] { typeof(ushort) })]
    public static class Patch_DTIOStorageHostAuthority_EntityDrone_SendSyncData
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static bool Prefix(EntityDrone __instance, ushort syncFlags)
        {
            // Exactly one path sends the data: when the routed send succeeds, returning false
            // skips vanilla SendSyncData.
            return !DTIODroneStorageBridge.TryRouteListenServerBagSync(__instance, syncFlags);
        }
    }

    // Monitor vanilla bag mutations.
    [HarmonyPatch(typeof(Bag), nameof(Bag.SetSlots), new Type[] { typeof(ItemStack[]) })]
    public static class Patch_DTIOStorageMonitor_Bag_SetSlots
    {
        // The state filled here reaches the postfix through Harmony's __state. The First and Last
        // priorities make the monitor wrap every other patch's changes to the slots.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix(Bag __instance, out DTIODroneCargoRuntime.BagSetSlotsMonitorState __state)
        {
            DTIODroneCargoRuntime.BeforeBagSetSlots(__instance, out __state);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Bag __instance, ItemStack[] _slots, DTIODroneCargoRuntime.BagSetSlotsMonitorState __state)
        {
            DTIODroneCargoRuntime.AfterBagSetSlots(__instance, _slots, __state);
        }
    }

    // Negotiate the bag size after LoadMods; an occupied tail lost by the
    // shortened bag is restored into the resized one.
    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.LoadMods))]
    public static class Patch_DTIODroneCargo_EntityDrone_LoadMods
    {
        /// <summary>
        /// Carries the pre-load slot snapshot from the prefix to the finalizer.
        /// </summary>
        public sealed class LoadModsState
        {
            public ItemStack[] Slots;
        }

        [HarmonyPrefix]
        public static void Prefix(EntityDrone __instance, out LoadModsState __state)
        {
            DTIODroneCargoRuntime.RegisterDroneBag(__instance, "loadmods-prefix");
            // The snapshot is taken before LoadMods runs, so the finalizer can compare the old
            // length with the loaded length.
            ItemStack[] snapshot = __instance != null && __instance.bag != null ? __instance.bag.GetSlots() : null;
            __state = new LoadModsState { Slots = DTIODroneCargoRuntime.CloneSlots(snapshot) };
        }

        /// <summary>
        /// A finalizer runs even when LoadMods throws. In that case, when the runtime is disabled
        /// or when there is no bag, it does nothing and passes the exception on; its own failures
        /// are caught and only logged.
        /// </summary>
        [HarmonyFinalizer]
        public static Exception Finalizer(EntityDrone __instance, LoadModsState __state, Exception __exception)
        {
            if (__exception != null || !DTIOEnvironment.RuntimeEnabled || __instance == null || __instance.bag == null)
            {
                return __exception;
            }

            try
            {
                ItemStack[] loadedSlots = __instance.bag.GetSlots();
                int postLoadCapacity = loadedSlots != null ? loadedSlots.Length : 0;

                DTIODroneCargoRuntime.RecordExternalCapacityFloor(__instance, postLoadCapacity);

                ItemValue advancedCargoModule;
                bool advancedCargo = DTIODroneCargoRuntime.HasAdvancedCargoModule(__instance, out advancedCargoModule);
                EntityPlayer owner = __instance.Owner as EntityPlayer;
                // Zero or less falls back to max(32 + module bonus, external floor); for example,
                // a bonus of 8 with a floor of 36 gives max(40, 36) = 40.
                int desired = DTIOArtificialIntelligenceRuntime.GetDesiredBagSlots(__instance, owner);
                if (desired <= 0)
                {
                    desired = Mathf.Max(32 + DTIODroneCargoRuntime.GetInstalledCapacityBonus(__instance), DTIODroneCargoRuntime.GetExternalCapacityFloor(__instance));
                }

                ItemStack[] preLoadSlots = __state != null ? __state.Slots : null;
                // Checked only when the load shrank the bag, and it can only raise desired: with
                // desired 40 and a preserved capacity of 45, desired becomes 45.
                if (preLoadSlots != null && postLoadCapacity < preLoadSlots.Length)
                {
                    int preservedCapacity = DTIODroneCargoRuntime.GetRequiredPreservedCapacity(preLoadSlots, desired);
                    if (preservedCapacity > desired)
                    {
                        desired = preservedCapacity;
                        DTIOLog.DebugLog("[Cargo] LoadMods shortened cargo with occupied tail; preserving lost slots. drone=" + __instance.entityId + " preservedCapacity=" + preservedCapacity);
                    }
                }

                // The same raise-only check is made against the slots as loaded, so the resize
                // never cuts into what the runtime reports as occupied.
                int currentOccupiedCapacity = DTIODroneCargoRuntime.GetRequiredPreservedCapacity(loadedSlots, desired);
                if (currentOccupiedCapacity > desired)
                {
                    desired = currentOccupiedCapacity;
                    DTIOLog.Storage("capacity-preserve", "drone=" + __instance.entityId + " reason=occupied-post-load-tail preservedCapacity=" + currentOccupiedCapacity);
                }

                DTIODroneCargoRuntime.ResizeBag(__instance, desired);

                ItemStack[] resizedSlots = __instance.bag.GetSlots();
                bool restoredTail = false;
                // Walks the indices the load dropped that still exist after the resize. With 48
                // old slots, 40 loaded and 45 resized, it checks indices 40 to 44. Only non-empty
                // old stacks are copied, and only into empty slots, so nothing is overwritten.
                if (preLoadSlots != null && resizedSlots != null && postLoadCapacity < preLoadSlots.Length)
                {
                    int limit = Mathf.Min(preLoadSlots.Length, resizedSlots.Length);
                    for (int i = postLoadCapacity; i < limit; i++)
                    {
                        ItemStack oldStack = preLoadSlots[i];
                        if (oldStack == null || oldStack.IsEmpty() || resizedSlots[i] != null && !resizedSlots[i].IsEmpty())
                        {
                            continue;
                        }

                        resizedSlots[i] = oldStack.Clone();
                        restoredTail = true;
                    }

                    if (restoredTail)
                    {
                        // Writes the restored slots back and marks the bag and stats as changed.
                        // On the server, SendSyncData(8) then passes through the SendSyncData
                        // prefix above like any other sync.
                        DTIODroneCargoRuntime.SetSlotsOwned(__instance, resizedSlots, "loadmods-tail-restore");
                        __instance.bag.Touched = true;
                        __instance.bPlayerStatsChanged = true;
                        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        if (connection != null && connection.IsServer)
                        {
                            __instance.SendSyncData(8);
                        }
                    }
                }

                Transform freightBox = __instance.transform.FindInChilds("freightBox");
                // The freight box is only switched on here when an advanced cargo module is
                // present, never switched off.
                if (freightBox != null && advancedCargo)
                {
                    freightBox.gameObject.SetActive(true);
                }

                DTIOLog.DebugLog("[Cargo] loadmods drone=" + __instance.entityId
                    + " advanced=" + advancedCargo
                    + " moduleBonus=" + DTIODroneCargoRuntime.GetInstalledCapacityBonus(__instance)
                    + " postLoad=" + postLoadCapacity
                    + " desired=" + desired
                    + " actual=" + __instance.bag.SlotCount
                    + " restoredTail=" + restoredTail);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and __exception, which is null on this path, is
                // returned, so LoadMods still counts as successful.
                DTIOLog.Warn("Cargo capacity negotiation after LoadMods failed: " + ex.Message);
            }

            return __exception;
        }
    }

    // Prepare the binding before the new Bag is installed. The paging update
    // remains a Postfix so the bind itself has completed before paging is
    // configured.
    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.SetBag))]
    public static class Patch_DTIOPaging_XUiC_BagContainer_SetBag
    {
        [HarmonyPrefix]
        public static void Prefix(XUiC_BagContainer __instance, Bag _bag, out DTIODroneCargoRuntime.GridLayoutSnapshot __state)
        {
            // Binding is prepared before vanilla installs the new bag, and the layout captured now
            // is compared with the layout after SetBag in the postfix.
            DTIODroneCargoRuntime.PrepareBagBinding(__instance, _bag);
            __state = DTIODroneCargoRuntime.CaptureBagGridLayout(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(XUiC_BagContainer __instance, DTIODroneCargoRuntime.GridLayoutSnapshot __state)
        {
            DTIODroneCargoRuntime.GridLayoutSnapshot current = DTIODroneCargoRuntime.CaptureBagGridLayout(__instance);
            DTIODroneCargoRuntime.ConfigureBagPaging(__instance, __state, current);
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemStack), nameof(XUiC_ItemStack.HandleStackSwap))]
    public static class Patch_DTIOPaging_XUiC_ItemStack_HandleStackSwap
    {
        // Swallow the exception only when the paging runtime recovers the
        // swap; any other exception is passed on.
        [HarmonyFinalizer]
        public static Exception Finalizer(XUiC_ItemStack __instance, Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            // A null return tells Harmony to swallow the exception; the exception is dropped only
            // when the runtime reports the swap as recovered.
            return DTIODroneCargoRuntime.TryRecoverPagedEmptySlotStackSwap(__instance, __exception) ? null : __exception;
        }
    }


    [HarmonyPatch]
    public static class Patch_DTIOPaging_XUiC_BagContainer_GetBindingValueInternal
    {
        public static MethodBase TargetMethod()
        {
            // Harmony patches the method returned here, looked up by name with the (ref string,
            // string) signature.
            return AccessTools.Method(typeof(XUiC_BagContainer), "GetBindingValueInternal", new Type[] { typeof(string).MakeByRefType(), typeof(string) });
        }

        [HarmonyPrefix]
        public static bool Prefix(XUiC_BagContainer __instance, ref string _value, string _bindingName, ref bool __result)
        {
            // Only the container_slots binding is intercepted; every other binding falls through
            // to vanilla.
            if (!string.Equals(_bindingName, "container_slots", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            int projectedSlots;
            if (!DTIODroneCargoRuntime.TryGetProjectedContainerSlotCount(__instance, out projectedSlots))
            {
                return true;
            }

            // Supplies the projected slot count and reports success, then returns false so vanilla
            // does not overwrite the value.
            _value = projectedSlots.ToString();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), "HandleBagSlotChangedEvent")]
    public static class Patch_DTIOPaging_XUiC_BagContainer_HandleBagSlotChangedEvent
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_BagContainer __instance, int _slotNumber, ItemStack _stack)
        {
            // The runtime's answer is passed straight through: false drops vanilla handling of
            // this slot change.
            return DTIODroneCargoRuntime.AcceptPagedBagSlotChange(__instance, _slotNumber, _stack);
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.OnBagItemChangedInternal))]
    public static class Patch_DTIOPaging_XUiC_BagContainer_OnBagItemChangedInternal
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_BagContainer __instance)
        {
            // A true result from RefreshBagPage means the paged refresh is done, so vanilla is
            // skipped.
            return !DTIODroneCargoRuntime.RefreshBagPage(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.OnClose))]
    public static class Patch_DTIOPaging_XUiC_BagContainer_OnClose
    {
        [HarmonyPostfix]
        public static void Postfix(XUiC_BagContainer __instance)
        {
            // Paging state is removed after vanilla has closed the container.
            DTIODroneCargoRuntime.RemoveBagPaging(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_ContainerStandardControls), nameof(XUiC_ContainerStandardControls.MoveAll))]
    public static class Patch_DTIOPaging_XUiC_ContainerStandardControls_MoveAll
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_ContainerStandardControls __instance)
        {
            // When the runtime has moved the paged drone bag itself, vanilla MoveAll is skipped.
            return !DTIODroneCargoRuntime.TryMoveAllPagedDroneBag(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), nameof(Entity.OnBagModified))]
    public static class Patch_DTIOBeyondStorage_Entity_OnBagModified
    {
        [HarmonyPostfix]
        public static void Postfix(Entity __instance)
        {
            // The cast gives null for any entity that is not a drone, and null is passed on to the
            // runtime in that case.
            DTIODroneCargoRuntime.NotifyExternalDroneBagMutation(__instance as EntityDrone);
        }
    }

    [HarmonyPatch(typeof(XUiC_Backpack), "RefreshBackpackSlots")]
    public static class Patch_DTIOMazriq_XUiC_Backpack_RefreshBackpackSlots
    {
        [HarmonyPostfix]
        public static void Postfix(XUiC_Backpack __instance)
        {
            // Runs after vanilla has refreshed the backpack slots, so the runtime's lock states
            // are applied last.
            DTIODroneCargoRuntime.RefreshPagedPlayerBackpackLocks(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.ApplyLockedSlotStates))]
    public static class Patch_DTIOPaging_XUiC_BagContainer_ApplyLockedSlotStates
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_BagContainer __instance, PackedBoolArray _lockedSlots)
        {
            // Vanilla lock application runs only when the runtime did not handle the locks for a
            // paged bag.
            return !DTIODroneCargoRuntime.ApplyPagedLockedSlotStates(__instance, _lockedSlots);
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), nameof(XUiC_BagContainer.UpdateLockedSlots))]
    public static class Patch_DTIOPaging_XUiC_BagContainer_UpdateLockedSlots
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_BagContainer __instance, XUiC_ContainerStandardControls _csc)
        {
            // Vanilla lock updating is skipped when the runtime has updated a paged bag's locks.
            return !DTIODroneCargoRuntime.UpdatePagedLockedSlots(__instance, _csc);
        }
    }

    [HarmonyPatch(typeof(XUiC_LootContainer), nameof(XUiC_LootContainer.SetSlots))]
    public static class Patch_DTIOPaging_XUiC_LootContainer_SetSlots
    {
        [HarmonyPrefix]
        public static void Prefix(XUiC_LootContainer __instance, out DTIODroneCargoRuntime.GridLayoutSnapshot __state)
        {
            // Layout before SetSlots, paired in the postfix with the layout after it, mirrors the
            // SetBag patch for loot containers.
            __state = DTIODroneCargoRuntime.CaptureLootGridLayout(__instance);
        }

        [HarmonyPostfix]
        public static void Postfix(XUiC_LootContainer __instance, DTIODroneCargoRuntime.GridLayoutSnapshot __state)
        {
            DTIODroneCargoRuntime.GridLayoutSnapshot current = DTIODroneCargoRuntime.CaptureLootGridLayout(__instance);
            DTIODroneCargoRuntime.ConfigureLootPaging(__instance, __state, current);
        }
    }

    [HarmonyPatch(typeof(XUiC_LootContainer), "OnTileEntityChanged")]
    public static class Patch_DTIOPaging_XUiC_LootContainer_OnTileEntityChanged
    {
        [HarmonyPrefix]
        public static bool Prefix(XUiC_LootContainer __instance)
        {
            // Vanilla tile-entity refresh runs only when RefreshLootPage reports that it did not
            // refresh a page.
            return !DTIODroneCargoRuntime.RefreshLootPage(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_LootContainer), nameof(XUiC_LootContainer.OnClose))]
    public static class Patch_DTIOPaging_XUiC_LootContainer_OnClose
    {
        [HarmonyPostfix]
        public static void Postfix(XUiC_LootContainer __instance)
        {
            // Loot paging state is cleared after vanilla closes the container.
            DTIODroneCargoRuntime.RemoveLootPaging(__instance);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All state is held in static tables keyed by controller, bag or drone, so every window and
    /// drone that passes through these methods shares it.
    /// </summary>
    public static class DTIODroneCargoRuntime
    {
        public const string AdvancedCargoModifierName = "modDTIODroneAdvancedCargoModule";
        public const string VanillaCargoModifierName = "modRoboticDroneCargoMod";
        public const string CapacityProperty = "DTIODroneCargoCapacityBonus";
        public const string IdleDrainMultiplierProperty = "DTIODroneCargoIdleDrainMultiplier";
        /// <summary>
        /// Default advanced-module capacity bonus, used when the module's tiered property cannot be
        /// read.
        /// </summary>
        public const int CapacityBonus = 100;
        /// <summary>
        /// Extra slots added by each installed copy of the vanilla cargo mod.
        /// </summary>
        public const int VanillaCargoCapacityBonus = 8;
        public const int WarehousePageColumns = 10;
        public const int WarehousePageRows = 8;
        /// <summary>
        /// Slots per warehouse page: 10 columns × 8 rows = 80.
        /// </summary>
        public const int WarehousePageSlots = WarehousePageColumns * WarehousePageRows;
        public const string WarehouseLootListName = "dtioDroneWarehouseStorage";

        /// <summary>
        /// Paging bookkeeping for one bag or loot controller; it is kept in BagPages or LootPages
        /// and reused each time that controller is configured again.
        /// </summary>
        private sealed class PageState
        {
            /// <summary>
            /// Bag the projection was built for; every paging operation checks it with
            /// ReferenceEquals against controller.Bag, so a rebound controller stops paging until
            /// it is configured again.
            /// </summary>
            public Bag BoundBag;
            /// <summary>
            /// Zero-based page index; the label shows Page + 1.
            /// </summary>
            public int Page;
            /// <summary>
            /// Slots per page; 0 means paging is not in effect for this controller.
            /// </summary>
            public int PageSize;
            public bool Active;
            /// <summary>
            /// Re-entrancy guard set while Apply*Page rewrites the controllers, so refresh and
            /// slot-change callbacks raised during that work are ignored.
            /// </summary>
            public bool Applying;
            /// <summary>
            /// Ensures the missing-pager warning is logged only once per controller state.
            /// </summary>
            public bool MissingPagerWarningIssued;
            /// <summary>
            /// SourceColumns and SourceRows hold the grid size that RestoreBagHostLayout or
            /// RestoreWarehouseHostLayout writes back; the window sizes are used only for bags.
            /// </summary>
            public int SourceColumns;
            public int SourceRows;
            public int SourceWindowHeight;
            public int SourceWindowWidth;
            /// <summary>
            /// True while a bag layout snapshot has not yet been restored; RestoreBagHostLayout
            /// clears it, so a second restore does nothing.
            /// </summary>
            public bool HasBagHostLayoutSnapshot;
            /// <summary>
            /// True while the warehouse grid is forced to the 10×8 viewport and its original size
            /// still needs restoring.
            /// </summary>
            public bool OwnsWarehouseViewport;
            /// <summary>
            /// Pager controls found by id under the window group; paging is only enabled when all
            /// four were found.
            /// </summary>
            public XUiController Pager;
            public XUiController Previous;
            public XUiController Next;
            public XUiV_Label Label;
            /// <summary>
            /// A locked stack that has just left its slot and is waiting for a destination slot to
            /// inherit the lock.
            /// </summary>
            public PendingLockedItemMove PendingLockedMove;
            /// <summary>
            /// Last audit signature, used to suppress repeated identical page-projection log lines.
            /// </summary>
            public string LastProjectionSignature;
        }

        /// <summary>
        /// Stores a clone of the stack taken from a locked slot; ExpiresAt is realtimeSinceStartup
        /// plus 3 seconds.
        /// </summary>
        private sealed class PendingLockedItemMove
        {
            public int SourceSlot;
            public ItemStack Stack;
            public float ExpiresAt;
        }

        /// <summary>
        /// Attached to a Bag through a ConditionalWeakTable, so it lives only as long as the bag
        /// and lets the SetSlots hooks map a bag back to its drone.
        /// </summary>
        private sealed class DroneBagMonitorState
        {
            public EntityDrone Drone;
            public int LastKnownSlots;
            public bool RegisteredLogged;
        }

        /// <summary>
        /// Smallest slot count recorded for a drone after loading; see RecordExternalCapacityFloor.
        /// </summary>
        private sealed class CapacityFloorState
        {
            public int Slots;
        }

        /// <summary>
        /// Passed from BeforeBagSetSlots to AfterBagSetSlots so the second call can compare slot
        /// counts and name the source of the change.
        /// </summary>
        public sealed class BagSetSlotsMonitorState
        {
            public EntityDrone Drone;
            public int BeforeSlots;
            public string Source;
        }

        /// <summary>
        /// Non-null only while SetSlotsOwned is running on this thread; a SetSlots seen with it
        /// null is reported as "vanilla-or-external".
        /// </summary>
        [ThreadStatic]
        private static string capacityMutationSource;

        /// <summary>
        /// Grid size in columns and rows; 0 stands for a missing grid, and RestoreGridLayout
        /// ignores such snapshots.
        /// </summary>
        public sealed class GridLayoutSnapshot
        {
            public int Columns;
            public int Rows;
        }

        /// <summary>
        /// Keyed by controller instance. An entry is created on first configure and then reused
        /// with its pager lookups and button handlers; the remove methods reset the entry but leave
        /// it in place.
        /// </summary>
        private static readonly Dictionary<XUiC_BagContainer, PageState> BagPages = new Dictionary<XUiC_BagContainer, PageState>();
        private static readonly Dictionary<XUiC_LootContainer, PageState> LootPages = new Dictionary<XUiC_LootContainer, PageState>();
        /// <summary>
        /// Bags known to belong to drones, filled by RegisterDroneBag and AfterBagSetSlots.
        /// </summary>
        private static readonly ConditionalWeakTable<Bag, DroneBagMonitorState> TrackedDroneBags = new ConditionalWeakTable<Bag, DroneBagMonitorState>();
        private static readonly ConditionalWeakTable<EntityDrone, CapacityFloorState> ExternalCapacityFloors = new ConditionalWeakTable<EntityDrone, CapacityFloorState>();
        /// <summary>
        /// Drone entity id to the Time.time before which another bag-modified evidence line is
        /// skipped.
        /// </summary>
        private static readonly Dictionary<int, float> NextExternalBagEvidenceAt = new Dictionary<int, float>();
        /// <summary>
        /// Makes the paged-backpack lock refresh log appear only once per session.
        /// </summary>
        private static bool pagedBackpackLockRefreshLogged;

        /// <summary>
        /// Returns the first mod whose item name matches the advanced cargo module name, ignoring
        /// case; module stays null when the result is false.
        /// </summary>
        public static bool HasAdvancedCargoModule(EntityDrone drone, out ItemValue module)
        {
            module = null;
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
                return false;
            foreach (ItemValue modification in drone.OriginalItemValue.Modifications)
            {
                if (modification != null && modification.ItemClass != null && string.Equals(modification.ItemClass.GetItemName(), AdvancedCargoModifierName, StringComparison.OrdinalIgnoreCase))
                {
                    module = modification;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The module's tiered IdleDrainMultiplierProperty, defaulting to 3 and clamped to at least
        /// 1; drones without the module always get 1.
        /// </summary>
        public static float GetIdleDrainMultiplier(EntityDrone drone)
        {
            ItemValue module;
            return HasAdvancedCargoModule(drone, out module)
                ? Mathf.Max(1f, DTIOModuleQualityRuntime.ReadTieredFloatProperty(module, IdleDrainMultiplierProperty, 3f))
                : 1f;
        }

        /// <summary>
        /// Base slots come from the "roboticDrone" loot container size, which is 0 if that
        /// container is not found, plus 8 per vanilla cargo mod. Example: with a 8×4 container and
        /// two vanilla mods this gives 32 + 16 = 48.
        /// </summary>
        public static int GetNormalCapacity(EntityDrone drone)
        {
            LootContainer lootContainer = LootContainer.GetLootContainer("roboticDrone", true);
            return (lootContainer == null ? 0 : lootContainer.size.x * lootContainer.size.y)
                 + CountInstalledModifier(drone, VanillaCargoModifierName) * VanillaCargoCapacityBonus;
        }

        /// <summary>
        /// Overwrites any earlier floor with the larger of the normal capacity and the capacity
        /// seen after loading, so the floor never falls below normal capacity.
        /// </summary>
        public static void RecordExternalCapacityFloor(EntityDrone drone, int postLoadCapacity)
        {
            if (drone == null)
                return;
            CapacityFloorState state = ExternalCapacityFloors.GetOrCreateValue(drone);
            state.Slots = Mathf.Max(GetNormalCapacity(drone), postLoadCapacity);
        }

        /// <summary>
        /// Normal capacity, or the recorded floor when that is larger; a null drone or a drone with
        /// no record gets the normal capacity.
        /// </summary>
        public static int GetExternalCapacityFloor(EntityDrone drone)
        {
            int normal = GetNormalCapacity(drone);
            CapacityFloorState state;
            return drone != null && ExternalCapacityFloors.TryGetValue(drone, out state)
                ? Mathf.Max(normal, state.Slots)
                : normal;
        }

        /// <summary>
        /// Vanilla mods give 8 each, and the advanced module adds its rounded tiered capacity
        /// property, defaulting to 100 and never negative. Example: one vanilla mod plus an
        /// advanced module reading 100 gives 108.
        /// </summary>
        public static int GetInstalledCapacityBonus(EntityDrone drone)
        {
            int bonus = CountInstalledModifier(drone, VanillaCargoModifierName) * VanillaCargoCapacityBonus;
            ItemValue module;
            if (HasAdvancedCargoModule(drone, out module))
                bonus += Mathf.Max(0, Mathf.RoundToInt(DTIOModuleQualityRuntime.ReadTieredFloatProperty(module, CapacityProperty, CapacityBonus)));
            return bonus;
        }

        /// <summary>
        /// Checks whether any slot at index capacity or above holds a non-empty stack; a negative
        /// capacity is treated as 0, and a missing drone or bag gives false.
        /// </summary>
        public static bool HasItemsBeyond(EntityDrone drone, int capacity)
        {
            ItemStack[] slots = drone != null && drone.bag != null ? drone.bag.GetSlots() : null;
            if (slots == null)
                return false;
            for (int i = Mathf.Max(0, capacity); i < slots.Length; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shrinks the bag after the advanced module is gone, but only once every slot past the
        /// target is empty, so no stack is dropped. While the module is still installed, nothing
        /// happens.
        /// </summary>
        public static void TryFinalizePendingShrink(EntityDrone drone)
        {
            if (drone == null || drone.bag == null)
                return;

            ItemValue module;
            if (HasAdvancedCargoModule(drone, out module))
                return;

            EntityPlayer owner = drone.Owner as EntityPlayer;
            int desired = DTIOArtificialIntelligenceRuntime.GetDesiredBagSlots(drone, owner);
            // When no desired size is available, the fallback is 32 plus the installed bonus,
            // raised to the external floor when that is larger.
            if (desired <= 0)
                desired = Mathf.Max(32 + GetInstalledCapacityBonus(drone), GetExternalCapacityFloor(drone));

            ItemStack[] slots = drone.bag.GetSlots();
            // Returns when the bag is already at or below the target, or when items remain past
            // it, so the shrink is tried again on a later call. Example: 140 slots with the target
            // at 40 and items only in slots 0–39 shrinks to 40.
            if (slots == null || slots.Length <= desired || HasItemsBeyond(drone, desired))
                return;

            // Copies only the first desired slots; the check above has already proven that the
            // rest are empty.
            ItemStack[] resized = ItemStack.CreateArray(desired);
            for (int i = 0; i < desired; i++)
                resized[i] = slots[i];
            // Resizes through SetSlotsOwned so the capacity-change log names "pending-shrink" as
            // the source.
            SetSlotsOwned(drone, resized, "pending-shrink");
            drone.bag.Touched = true;
            drone.bPlayerStatsChanged = true;

            drone.SendSyncData(8);
            DTIOLog.DebugLog("[Cargo] pending shrink completed drone=" + drone.entityId + " slots=" + desired);
        }

        /// <summary>
        /// Links the bag to its drone for the SetSlots hooks and refreshes the last known slot
        /// count; the registration line is logged only once per bag.
        /// </summary>
        public static void RegisterDroneBag(EntityDrone drone, string phase)
        {
            if (drone == null || drone.bag == null)
                return;
            DroneBagMonitorState state = TrackedDroneBags.GetOrCreateValue(drone.bag);
            state.Drone = drone;
            state.LastKnownSlots = drone.bag.SlotCount;
            if (!state.RegisteredLogged)
            {
                state.RegisteredLogged = true;
                DTIOLog.Storage("bag-register", "phase=" + phase + " drone=" + drone.entityId + " slots=" + drone.bag.SlotCount + " bag=" + RuntimeHelpers.GetHashCode(drone.bag));
            }
        }

        /// <summary>
        /// Tags the SetSlots call with source for the duration of the call. The previous value is
        /// restored in finally, so nested calls and exceptions leave the outer tag intact.
        /// </summary>
        public static void SetSlotsOwned(EntityDrone drone, ItemStack[] slots, string source)
        {
            if (drone == null || drone.bag == null || slots == null)
                return;
            RegisterDroneBag(drone, source);
            string previous = capacityMutationSource;
            capacityMutationSource = source;
            try { drone.bag.SetSlots(slots); }
            finally { capacityMutationSource = previous; }
        }

        /// <summary>
        /// Captures the slot count before SetSlots runs, but only for bags registered to a drone;
        /// for any other bag state stays null and AfterBagSetSlots does nothing.
        /// </summary>
        public static void BeforeBagSetSlots(Bag bag, out BagSetSlotsMonitorState state)
        {
            state = null;
            DroneBagMonitorState monitor;
            if (bag == null || !TrackedDroneBags.TryGetValue(bag, out monitor) || monitor.Drone == null)
                return;
            state = new BagSetSlotsMonitorState
            {
                Drone = monitor.Drone,
                BeforeSlots = bag.SlotCount,
                Source = capacityMutationSource
            };
        }

        /// <summary>
        /// Records the new slot count, taken from the array length when one is given, and logs a
        /// capacity change only when the count actually differs, together with the count the AI
        /// runtime currently wants.
        /// </summary>
        public static void AfterBagSetSlots(Bag bag, ItemStack[] slots, BagSetSlotsMonitorState state)
        {
            if (bag == null || state == null || state.Drone == null)
                return;
            int after = slots != null ? slots.Length : bag.SlotCount;
            DroneBagMonitorState monitor = TrackedDroneBags.GetOrCreateValue(bag);
            monitor.Drone = state.Drone;
            monitor.LastKnownSlots = after;
            if (state.BeforeSlots == after)
                return;
            EntityPlayer owner = state.Drone.Owner as EntityPlayer;
            int expected = DTIOArtificialIntelligenceRuntime.GetDesiredBagSlots(state.Drone, owner);
            string source = string.IsNullOrEmpty(state.Source) ? "vanilla-or-external" : state.Source;
            DTIOLog.Storage("capacity-change", "drone=" + state.Drone.entityId + " before=" + state.BeforeSlots
                + " after=" + after + " expected=" + expected + " source=" + source
                + " ownerResolved=" + (owner != null));
        }

        /// <summary>
        /// Returns true when the controller type supplies its own storage backend or maps item
        /// controllers to slots out of order. Remapping SlotNumber per page would then conflict
        /// with that mapping, so the caller leaves paging to the controller.
        /// </summary>
        private static bool TryFindExternalProjectionCapability(XUiC_BagContainer controller, out string reason)
        {
            reason = null;
            if (controller == null)
                return false;

            Type controllerType = controller.GetType();
            if (OverridesStorageMethod(controllerType, "GetSlots", Type.EmptyTypes)
                || OverridesStorageMethod(controllerType, "UpdateBackend", new[] { typeof(ItemStack[]) })
                || OverridesStorageMethod(controllerType, "SetStacks", new[] { typeof(ItemStack[]) }))
            {
                reason = "controller-backend-override:" + controllerType.FullName;
                return true;
            }

            XUiC_ItemStack[] controllers = controller.GetItemStackControllers();
            if (controllers != null)
            {
                for (int index = 0; index < controllers.Length; index++)
                {
                    XUiC_ItemStack stackController = controllers[index];
                    // Paging assumes controller i shows slot i before any offset is applied; any
                    // other mapping is reported as non-sequential.
                    if (stackController != null && stackController.SlotNumber != index)
                    {
                        reason = "non-sequential-slot-map:" + controllerType.FullName;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// GetMethod returns the most-derived matching method, so a declaring type other than
        /// XUiC_BagContainer means a subclass defines that method. The base type itself always
        /// gives false.
        /// </summary>
        private static bool OverridesStorageMethod(Type runtimeType, string methodName, Type[] argumentTypes)
        {
            if (runtimeType == null || runtimeType == typeof(XUiC_BagContainer))
                return false;
            var method = runtimeType.GetMethod(
                methodName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                argumentTypes,
                null);
            return method != null && method.DeclaringType != typeof(XUiC_BagContainer);
        }

        /// <summary>
        /// Counts every matching mod, ignoring case, so duplicate copies each add to the total.
        /// </summary>
        private static int CountInstalledModifier(EntityDrone drone, string modifierName)
        {
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
                return 0;
            int count = 0;
            foreach (ItemValue modification in drone.OriginalItemValue.Modifications)
            {
                if (modification != null && modification.ItemClass != null && string.Equals(modification.ItemClass.GetItemName(), modifierName, StringComparison.OrdinalIgnoreCase))
                    count++;
            }
            return count;
        }

        public static GridLayoutSnapshot CaptureBagGridLayout(XUiC_BagContainer controller)
        {
            return CaptureGridLayout(controller != null ? controller.grid : null);
        }

        public static GridLayoutSnapshot CaptureLootGridLayout(XUiC_LootContainer controller)
        {
            return CaptureGridLayout(controller != null ? controller.ViewComponent as XUiV_Grid : null);
        }

        private static GridLayoutSnapshot CaptureGridLayout(XUiV_Grid grid)
        {
            return new GridLayoutSnapshot
            {
                Columns = grid != null ? grid.Columns : 0,
                Rows = grid != null ? grid.Rows : 0
            };
        }

        /// <summary>
        /// Snapshots with non-positive sizes are ignored, so an unknown layout never shrinks the
        /// grid to nothing.
        /// </summary>
        private static void RestoreGridLayout(XUiV_Grid grid, GridLayoutSnapshot layout)
        {
            if (grid == null || layout == null || layout.Columns <= 0 || layout.Rows <= 0)
                return;
            grid.Columns = layout.Columns;
            grid.Rows = layout.Rows;
        }

        /// <summary>
        /// Runs before a controller is bound to another bag. It unhooks the old bag's change event
        /// and the slot handlers, restores the window layout and resets the projection. It does
        /// nothing unless a bag was bound before.
        /// </summary>
        public static void PrepareBagBinding(XUiC_BagContainer controller, Bag incomingBag)
        {
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state) || state == null || state.BoundBag == null)
                return;

            state.BoundBag.OnBackpackItemsChangedInternal -= controller.OnBagItemChangedInternal;
            DetachBagSlotHandlers(controller);
            RestoreBagHostLayout(controller, state);

            ClearBagProjectionState(state);
            DTIOLog.Storage("bag-rebind", "oldBagDetached=True incomingBag=" + (incomingBag != null ? RuntimeHelpers.GetHashCode(incomingBag).ToString() : "null"));
        }

        /// <summary>
        /// Chooses one of these modes, in order: not an owned drone bag gives disabled; no visible
        /// controllers gives disabled; a custom controller gives external-owned; a bag that fits
        /// gives native-full; missing pager controls gives disabled with a warning; anything else
        /// gives DTIO paging. Every early exit leaves a single page with the pager hidden.
        /// </summary>
        public static void ConfigureBagPaging(
            XUiC_BagContainer controller,
            GridLayoutSnapshot sourceLayout,
            GridLayoutSnapshot boundLayout)
        {
            if (!IsOwnedDroneBagController(controller))
            {
                DisablePaging(controller, BagPages);
                return;
            }

            EntityDrone ownedDrone = GetOwnedDrone(controller);
            RegisterDroneBag(ownedDrone, "storage-open");

            int total = controller.Bag.GetSlots().Length;
            XUiC_ItemStack[] itemControllers = controller.GetItemStackControllers();
            int controllerCount = itemControllers != null ? itemControllers.Length : 0;
            // Page size is the smaller of the controller count and the bound grid's columns ×
            // rows. Example: an 8×10 grid with 80 controllers and a 140-slot bag gives 80-slot
            // pages, so 2 pages.
            int pageSize = GetVisibleControllerCapacity(boundLayout, controllerCount);
            PageState state = GetOrCreateState(
                controller,
                BagPages,
                "dtioBagPager",
                "dtioBagPagePrev",
                "dtioBagPageNext",
                "dtioBagPageLabel",
                () => ChangeBagPage(controller, -1),
                () => ChangeBagPage(controller, 1));

            // Resets the state to page 0 with paging inactive and snapshots the bound grid and
            // window size, so a later restore returns the window to this layout.
            state.BoundBag = controller.Bag;
            state.Page = 0;
            state.PageSize = 0;
            state.Active = false;
            state.SourceColumns = boundLayout != null ? boundLayout.Columns : 0;
            state.SourceRows = boundLayout != null ? boundLayout.Rows : 0;
            state.SourceWindowHeight = controller.window != null ? controller.window.Height : 0;
            state.SourceWindowWidth = controller.windowWidth;
            state.HasBagHostLayoutSnapshot = true;
            string controllerTypeName = controller.GetType().FullName;
            if (controllerCount <= 0 || pageSize <= 0)
            {
                DTIOLog.Storage(
                    "capability-negotiation",
                    "drone="
                    + (ownedDrone != null ? ownedDrone.entityId : -1)
                    + " mode=disabled reason=no-visible-item-controllers controller="
                    + controllerTypeName + " backingSlots=" + total + " layout=" + FormatLayout(boundLayout)
                    + " sourceLayout=" + FormatLayout(sourceLayout));
                UpdatePager(state, 1);
                return;
            }

            string blockingReason;
            if (TryFindExternalProjectionCapability(controller, out blockingReason))
            {
                DTIOLog.Storage("capability-negotiation", "drone=" + (ownedDrone != null ? ownedDrone.entityId : -1)
                    + " mode=external-owned reason=" + blockingReason + " controller=" + controllerTypeName
                    + " backingSlots=" + total + " controllers=" + controllerCount + " visibleCapacity=" + pageSize
                    + " layout=" + FormatLayout(boundLayout) + " sourceLayout=" + FormatLayout(sourceLayout));
                UpdatePager(state, 1);
                return;
            }

            if (total <= pageSize)
            {
                DTIOLog.Storage("capability-negotiation", "drone=" + (ownedDrone != null ? ownedDrone.entityId : -1)
                    + " mode=native-full reason=visible-capacity-covers-bag controller=" + controllerTypeName
                    + " backingSlots=" + total + " controllers=" + controllerCount + " visibleCapacity=" + pageSize
                    + " layout=" + FormatLayout(boundLayout) + " sourceLayout=" + FormatLayout(sourceLayout));
                UpdatePager(state, 1);
                return;
            }

            // PageSize is set before the pager check, but Active stays false on that path, so
            // IsActiveOwnedBagProjection still rejects the controller.
            state.PageSize = pageSize;

            if (!HasPagerControls(state))
            {
                RestoreBagHostLayout(controller, state);
                DTIOLog.Storage("capability-negotiation", "drone=" + (ownedDrone != null ? ownedDrone.entityId : -1)
                    + " mode=disabled reason=missing-dtio-pager controller=" + controllerTypeName
                    + " backingSlots=" + total + " controllers=" + controllerCount + " visibleCapacity=" + pageSize
                    + " layout=" + FormatLayout(boundLayout) + " sourceLayout=" + FormatLayout(sourceLayout));
                WarnMissingPagerOnce(state, "Drone Bag", total, controllerCount);
                UpdatePager(state, 1);
                return;
            }

            state.Active = true;
            DTIOLog.Storage("capability-negotiation", "drone=" + (ownedDrone != null ? ownedDrone.entityId : -1)
                + " mode=dtio-paging reason=insufficient-visible-capacity controller=" + controllerTypeName
                + " backingSlots=" + total + " controllers=" + controllerCount + " visibleCapacity=" + pageSize
                + " pageSize=" + state.PageSize + " pages=" + GetPageCount(total, state.PageSize)
                + " layout=" + FormatLayout(boundLayout) + " sourceLayout=" + FormatLayout(sourceLayout));
            DTIOLog.DebugLog("[Cargo] bag paging configured slots=" + total
                + " sourceLayout=" + FormatLayout(sourceLayout)
                + " boundLayout=" + FormatLayout(boundLayout)
                + " controllers=" + controllerCount + " pageSize=" + state.PageSize
                + " pages=" + GetPageCount(total, state.PageSize));
            // Draws the first page right away; PageSize and Active must already be set because
            // ApplyBagPage checks both.
            ApplyBagPage(controller, state);
        }

        /// <summary>
        /// Multiplies in long so that very large column and row counts cannot overflow, then clamps
        /// to int and to the controller count.
        /// </summary>
        private static int GetVisibleControllerCapacity(GridLayoutSnapshot layout, int controllerCount)
        {
            if (controllerCount <= 0 || layout == null || layout.Columns <= 0 || layout.Rows <= 0)
                return 0;
            long capacity = (long)layout.Columns * layout.Rows;
            if (capacity <= 0)
                return 0;
            return Math.Min(controllerCount, capacity > int.MaxValue ? int.MaxValue : (int)capacity);
        }

        /// <summary>
        /// Writes back only the snapshot values that are positive, then clears the snapshot flag so
        /// the layout is restored at most once per configure.
        /// </summary>
        private static void RestoreBagHostLayout(XUiC_BagContainer controller, PageState state)
        {
            if (controller == null || state == null || !state.HasBagHostLayoutSnapshot)
                return;
            if (controller.grid != null && state.SourceColumns > 0 && state.SourceRows > 0)
            {
                controller.grid.Columns = state.SourceColumns;
                controller.grid.Rows = state.SourceRows;
            }
            if (controller.window != null && state.SourceWindowHeight > 0)
                controller.window.Height = state.SourceWindowHeight;
            if (state.SourceWindowWidth > 0)
                controller.windowWidth = state.SourceWindowWidth;
            state.HasBagHostLayoutSnapshot = false;
        }

        /// <summary>
        /// Detaching these handlers keeps the old controllers from writing their stacks into a bag
        /// they no longer show.
        /// </summary>
        private static void DetachBagSlotHandlers(XUiC_BagContainer controller)
        {
            XUiC_ItemStack[] itemControllers = controller != null ? controller.GetItemStackControllers() : null;
            if (itemControllers == null)
                return;
            for (int i = 0; i < itemControllers.Length; i++)
            {
                if (itemControllers[i] != null)
                    itemControllers[i].SlotChangedEvent -= controller.HandleBagSlotChangedEvent;
            }
        }

        /// <summary>
        /// Resets the state to an unbound, inactive, single-page projection and hides the pager,
        /// whose label then reads "1 / 1".
        /// </summary>
        private static void ClearBagProjectionState(PageState state)
        {
            if (state == null)
                return;
            state.Page = 0;
            state.PageSize = 0;
            state.Active = false;
            state.Applying = false;
            state.BoundBag = null;
            state.HasBagHostLayoutSnapshot = false;
            state.PendingLockedMove = null;
            state.LastProjectionSignature = null;
            UpdatePager(state, 1);
        }

        /// <summary>
        /// Paging applies only while it is active with a positive page size, the bag is still the
        /// one that was bound, and the controller still belongs to an owned drone bag.
        /// </summary>
        private static bool IsActiveOwnedBagProjection(XUiC_BagContainer controller, PageState state)
        {
            return controller != null
                && state != null
                && state.Active
                && state.PageSize > 0
                && controller.Bag != null
                && ReferenceEquals(state.BoundBag, controller.Bag)
                && IsOwnedDroneBagController(controller);
        }

        /// <summary>
        /// Returns false when paging is not in effect or a page is being applied, so the caller can
        /// fall back to its own refresh. In lock mode the visible lock toggles are saved first, so
        /// the redraw does not lose them.
        /// </summary>
        public static bool RefreshBagPage(XUiC_BagContainer controller)
        {
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state) || state.Applying
                || !IsActiveOwnedBagProjection(controller, state))
                return false;

            if (controller.UserLockMode)
                UpdatePagedLockedSlots(controller, controller.standardControls);
            ApplyBagPage(controller, state);
            if (controller.onBagModified != null)
                controller.onBagModified();
            return true;
        }

        /// <summary>
        /// Reports how many slots the current page shows. Example: a 140-slot bag, 80-slot pages
        /// and page index 1 give start 80 and a count of min(80, 60) = 60.
        /// </summary>
        public static bool TryGetProjectedContainerSlotCount(XUiC_BagContainer controller, out int slotCount)
        {
            slotCount = 0;
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state) || !IsActiveOwnedBagProjection(controller, state))
                return false;
            int start = state.Page * state.PageSize;
            slotCount = Mathf.Min(state.PageSize, Mathf.Max(0, controller.Bag.SlotCount - start));
            return true;
        }

        /// <summary>
        /// Returns false to block a change to a slot outside the current page and redraws the page
        /// to undo what the UI showed. Changes are always accepted when paging is not in effect,
        /// but the lock-follow bookkeeping still runs. Example: on page 0 with 80-slot pages, slot
        /// 85 is blocked.
        /// </summary>
        public static bool AcceptPagedBagSlotChange(XUiC_BagContainer controller, int slotNumber, ItemStack stack)
        {
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state) || !IsActiveOwnedBagProjection(controller, state))
            {
                TrackPagedLockedItemMove(controller, slotNumber, stack);
                return true;
            }
            int offset = state.Page * state.PageSize;
            int end = Mathf.Min(controller.Bag.SlotCount, offset + state.PageSize);
            // The page end is clipped to the bag size, so on the last page the hidden controllers
            // past the bag end are out of range as well.
            if (slotNumber < offset || slotNumber >= end)
            {
                DTIOLog.Storage("slot-boundary", "blocked=True page=" + (state.Page + 1)
                    + " offset=" + offset + " end=" + end + " slot=" + slotNumber
                    + " bag=" + RuntimeHelpers.GetHashCode(controller.Bag));
                ApplyBagPage(controller, state);
                return false;
            }
            TrackPagedLockedItemMove(controller, slotNumber, stack);
            return true;
        }

        /// <summary>
        /// Tears down the projection when the window closes: it unhooks the bag event, restores the
        /// layout, detaches slot handlers and drops any pending lock move. The state entry stays in
        /// BagPages for reuse.
        /// </summary>
        public static void RemoveBagPaging(XUiC_BagContainer controller)
        {
            if (controller == null)
                return;
            PageState state;
            if (BagPages.TryGetValue(controller, out state))
            {
                if (state.BoundBag != null)
                    state.BoundBag.OnBackpackItemsChangedInternal -= controller.OnBagItemChangedInternal;
                RestoreBagHostLayout(controller, state);
                DetachBagSlotHandlers(controller);
                ClearPendingLockedItemMove(state, "close");
                ClearBagProjectionState(state);
            }
        }

        /// <summary>
        /// Warehouse version of paging. The grid is always forced to a 10×8 viewport, and paging is
        /// enabled only when the backing items exceed that page and the pager controls exist;
        /// otherwise the original grid size is restored.
        /// </summary>
        public static void ConfigureLootPaging(
            XUiC_LootContainer controller,
            GridLayoutSnapshot sourceLayout,
            GridLayoutSnapshot boundLayout)
        {
            if (!IsOwnedWarehouseController(controller))
            {
                DisablePaging(controller, LootPages);
                return;
            }

            int total = controller.localTileEntity.items.Length;
            XUiC_ItemStack[] itemControllers = controller.GetItemStackControllers();
            int controllerCount = itemControllers != null ? itemControllers.Length : 0;
            PageState state = GetOrCreateState(
                controller,
                LootPages,
                "dtioLootPager",
                "dtioLootPagePrev",
                "dtioLootPageNext",
                "dtioLootPageLabel",
                () => ChangeLootPage(controller, -1),
                () => ChangeLootPage(controller, 1));
            // When the warehouse is rebound while still open, the grid already shows the forced
            // 10×8 size, so the source layout taken earlier is kept rather than replaced by the
            // forced size.
            bool reboundWhileWarehouseIsOpen = state.OwnsWarehouseViewport;
            if (!reboundWhileWarehouseIsOpen)
            {
                state.SourceColumns = sourceLayout != null ? sourceLayout.Columns : 0;
                state.SourceRows = sourceLayout != null ? sourceLayout.Rows : 0;
                state.OwnsWarehouseViewport = false;
            }
            state.Page = 0;
            // The page size is at most 80 and also limited by the number of controllers, so a grid
            // with fewer controllers gets smaller pages.
            state.PageSize = ApplyWarehouseViewport(controller, state, controllerCount);
            state.Active = false;

            // Covers both a zero page size and a warehouse whose items fit on one page; either way
            // the forced viewport is undone.
            if (state.PageSize <= 0 || total <= state.PageSize)
            {
                RestoreWarehouseHostLayout(controller, state);
                UpdatePager(state, 1);
                return;
            }

            if (!HasPagerControls(state))
            {
                RestoreWarehouseHostLayout(controller, state);
                WarnMissingPagerOnce(state, "DTIO warehouse", total, state.PageSize);
                UpdatePager(state, 1);
                return;
            }

            state.Active = true;
            DTIOLog.Storage("warehouse-paging", "backingSlots=" + total
                + " sourceLayout=" + FormatLayout(sourceLayout) + " boundLayout=" + FormatLayout(boundLayout)
                + " viewport=" + WarehousePageColumns + "x" + WarehousePageRows + " controllers=" + controllerCount
                + " pageSize=" + state.PageSize + " pages=" + GetPageCount(total, state.PageSize)
                + " viewportRebind=" + reboundWhileWarehouseIsOpen);
            ApplyLootPage(controller, state);
        }

        /// <summary>
        /// Sets the grid to 10×8 when the view is a grid and marks the viewport as owned in every
        /// case, so RestoreWarehouseHostLayout will run later.
        /// </summary>
        private static int ApplyWarehouseViewport(XUiC_LootContainer controller, PageState state, int controllerCount)
        {
            XUiV_Grid grid = controller != null ? controller.ViewComponent as XUiV_Grid : null;
            if (grid != null)
            {
                grid.Columns = WarehousePageColumns;
                grid.Rows = WarehousePageRows;
            }
            if (state != null)
                state.OwnsWarehouseViewport = true;
            return Mathf.Min(Mathf.Max(0, controllerCount), WarehousePageSlots);
        }

        /// <summary>
        /// Restores the captured grid size only while this state owns the viewport. Because
        /// RestoreGridLayout ignores non-positive sizes, a missing source layout leaves the grid as
        /// it is, but ownership is still cleared.
        /// </summary>
        private static void RestoreWarehouseHostLayout(XUiC_LootContainer controller, PageState state)
        {
            if (controller == null || state == null || !state.OwnsWarehouseViewport)
                return;
            RestoreGridLayout(
                controller.ViewComponent as XUiV_Grid,
                new GridLayoutSnapshot
                {
                    Columns = state.SourceColumns,
                    Rows = state.SourceRows
                });
            state.OwnsWarehouseViewport = false;
        }

        private static string FormatLayout(GridLayoutSnapshot layout)
        {
            return layout == null ? "unknown" : layout.Columns + "x" + layout.Rows;
        }

        /// <summary>
        /// Returns false when the warehouse is not paged or a page is being applied, so the caller
        /// can fall back to its own refresh.
        /// </summary>
        public static bool RefreshLootPage(XUiC_LootContainer controller)
        {
            PageState state;
            if (controller == null
                || !LootPages.TryGetValue(controller, out state)
                || !state.Active
                || state.Applying
                || !IsOwnedWarehouseController(controller))
                return false;
            ApplyLootPage(controller, state);
            return true;
        }

        /// <summary>
        /// Restores the grid, resets to page 0 and deactivates paging; PageSize is left as it is,
        /// but the Active check blocks any later apply.
        /// </summary>
        public static void RemoveLootPaging(XUiC_LootContainer controller)
        {
            if (controller == null)
                return;
            PageState state;
            if (LootPages.TryGetValue(controller, out state))
            {
                RestoreWarehouseHostLayout(controller, state);
                state.Page = 0;
                state.Active = false;
                state.Applying = false;
                UpdatePager(state, 1);
            }
        }

        /// <summary>
        /// Shared teardown for controllers that no longer qualify for paging; the runtime type
        /// decides which host-layout restore runs.
        /// </summary>
        private static void DisablePaging<T>(T controller, Dictionary<T, PageState> states)
            where T : XUiController
        {
            PageState state;
            if (controller != null && states.TryGetValue(controller, out state))
            {
                XUiC_BagContainer bagProjection = controller as XUiC_BagContainer;
                if (bagProjection != null)
                    RestoreBagHostLayout(bagProjection, state);
                XUiC_LootContainer lootProjection = controller as XUiC_LootContainer;
                if (lootProjection != null)
                    RestoreWarehouseHostLayout(lootProjection, state);
                state.Page = 0;
                state.Active = false;
                state.Applying = false;
                UpdatePager(state, 1);
            }
        }

        private static bool IsOwnedDroneBagController(XUiC_BagContainer controller)
        {
            return DTIOStorageOwnership.IsOwnedDroneBag(controller);
        }

        private static EntityDrone GetOwnedDrone(XUiC_BagContainer controller)
        {
            return DTIOStorageOwnership.ResolveOwnedDrone(controller);
        }

        private static bool IsOwnedWarehouseController(XUiC_LootContainer controller)
        {
            return DTIOStorageOwnership.IsOwnedWarehouse(controller);
        }

        /// <summary>
        /// All four controls are required; with any of them missing the user could not change
        /// pages, so paging stays off.
        /// </summary>
        private static bool HasPagerControls(PageState state)
        {
            return state != null && state.Pager != null && state.Previous != null && state.Next != null && state.Label != null;
        }

        /// <summary>
        /// The warning fires once per state, not once per open, so a layout without pager controls
        /// logs a single line.
        /// </summary>
        private static void WarnMissingPagerOnce(PageState state, string storageName, int total, int visible)
        {
            if (state == null || state.MissingPagerWarningIssued)
                return;
            state.MissingPagerWarningIssued = true;
            DTIOLog.Warn("[Cargo] " + storageName + " has " + total + " slots but only " + visible + " visible controls and the DTIO pager controls are missing. Paging was disabled to avoid unsafe slot remapping.");
        }

        /// <summary>
        /// Returns the existing state unchanged, so controls are looked up and button handlers
        /// subscribed only once per controller. Lookups start from the window group's controller
        /// when there is one, or from the controller itself.
        /// </summary>
        private static PageState GetOrCreateState<T>(
            T controller,
            Dictionary<T, PageState> states,
            string pagerId,
            string previousId,
            string nextId,
            string labelId,
            Action previousAction,
            Action nextAction)
            where T : XUiController
        {
            PageState state;
            if (states.TryGetValue(controller, out state))
                return state;

            state = new PageState();
            states[controller] = state;

            XUiController root = controller.WindowGroup != null ? controller.WindowGroup.Controller : controller;
            state.Pager = root != null ? root.GetChildById(pagerId) : null;
            state.Previous = root != null ? root.GetChildById(previousId) : null;
            state.Next = root != null ? root.GetChildById(nextId) : null;
            XUiController label = root != null ? root.GetChildById(labelId) : null;
            state.Label = label != null ? label.ViewComponent as XUiV_Label : null;

            if (state.Previous != null)
                state.Previous.OnPress += delegate { previousAction(); };
            if (state.Next != null)
                state.Next.OnPress += delegate { nextAction(); };

            return state;
        }

        /// <summary>
        /// Moves one page back or forward, clamped to the valid range; a move past either end does
        /// nothing. Before leaving the page it saves the visible lock toggles, drops any pending
        /// lock move and clears hover state.
        /// </summary>
        private static void ChangeBagPage(XUiC_BagContainer controller, int delta)
        {
            PageState state;
            if (!BagPages.TryGetValue(controller, out state) || controller.Bag == null)
                return;
            if (!state.Active || state.PageSize <= 0)
                return;

            int pageCount = GetPageCount(controller.Bag.GetSlots().Length, state.PageSize);
            // Example: a 140-slot bag with 80-slot pages has 2 pages, so Next on page index 1
            // clamps to 1 and returns early.
            int nextPage = Mathf.Clamp(state.Page + delta, 0, pageCount - 1);
            if (nextPage == state.Page)
                return;

            UpdatePagedLockedSlots(controller, controller.standardControls);
            ClearPendingLockedItemMove(state, "page-change");
            state.Page = nextPage;
            ((XUiC_ItemStackGrid)controller).ClearHoveredItems();
            ApplyBagPage(controller, state);
        }

        /// <summary>
        /// Same as ChangeBagPage but for warehouse items; there are no lock flags to save.
        /// </summary>
        private static void ChangeLootPage(XUiC_LootContainer controller, int delta)
        {
            PageState state;
            if (!LootPages.TryGetValue(controller, out state) || controller.localTileEntity == null || controller.localTileEntity.items == null)
                return;
            if (!state.Active || state.PageSize <= 0)
                return;

            int pageCount = GetPageCount(controller.localTileEntity.items.Length, state.PageSize);
            int nextPage = Mathf.Clamp(state.Page + delta, 0, pageCount - 1);
            if (nextPage == state.Page)
                return;

            state.Page = nextPage;
            ((XUiC_ItemStackGrid)controller).ClearHoveredItems();
            ApplyLootPage(controller, state);
        }

        /// <summary>
        /// Remaps the fixed controllers to the current page: controller i shows absolute slot
        /// Page*PageSize + i. The guards make sure only an active, owned and still-bound projection
        /// is drawn and that it is not drawn while already being applied.
        /// </summary>
        private static void ApplyBagPage(XUiC_BagContainer controller, PageState state)
        {
            ItemStack[] slots = controller.Bag != null ? controller.Bag.GetSlots() : null;
            if (slots == null || state == null || !state.Active || state.PageSize <= 0 || state.Applying
                || !ReferenceEquals(state.BoundBag, controller.Bag) || !IsOwnedDroneBagController(controller))
                return;

            ((XUiC_ItemStackGrid)controller).items = slots;

            int pageCount = GetPageCount(slots.Length, state.PageSize);
            // Clamps the page again because the bag may have shrunk since the page was chosen.
            state.Page = Mathf.Clamp(state.Page, 0, pageCount - 1);
            int offset = state.Page * state.PageSize;
            XUiC_ItemStack[] itemControllers = ((XUiC_ItemStackGrid)controller).GetItemStackControllers();
            XUiC_ItemInfoWindow infoWindow = controller.xui.GetChildByType<XUiC_ItemInfoWindow>();

            state.Applying = true;
            try
            {
                // Handlers are removed before the controllers are refilled, so displaying a stack
                // does not fire a slot change back into the bag.
                for (int i = 0; i < itemControllers.Length; i++)
                    itemControllers[i].SlotChangedEvent -= controller.HandleBagSlotChangedEvent;

                for (int i = 0; i < itemControllers.Length; i++)
                {
                    XUiC_ItemStack itemController = itemControllers[i];
                    int absoluteSlot = offset + i;
                    // Example: page index 1, 80-slot pages and a 140-slot bag make controllers
                    // 0–59 show slots 80–139; controllers 60–79 get SlotNumber -1 and are hidden.
                    if (i < state.PageSize && absoluteSlot < slots.Length)
                    {
                        itemController.SlotNumber = absoluteSlot;
                        itemController.InfoWindow = infoWindow;
                        itemController.StackLocation = XUiC_ItemStack.StackLocationTypes.LootContainer;
                        itemController.UnlockStack();
                        PackedBoolArray lockedSlots = controller.Bag.LockedSlots;
                        // Lock icons come from the bag's lock array at the absolute slot; slots
                        // past the end of that array show as unlocked.
                        itemController.UserLockedSlot = lockedSlots != null && absoluteSlot < lockedSlots.Length && lockedSlots[absoluteSlot];
                        SetDisplayedItemStack(itemController, slots[absoluteSlot]);
                        itemController.ViewComponent.IsVisible = true;
                    }
                    else
                    {
                        itemController.SlotNumber = -1;
                        itemController.UserLockedSlot = false;
                        SetDisplayedItemStack(itemController, ItemStack.Empty);
                        itemController.ViewComponent.IsVisible = false;
                    }
                }

                UpdatePager(state, pageCount);
                controller.RefreshBindings();
                if (controller.WindowGroup != null && controller.WindowGroup.Controller != null)
                    controller.WindowGroup.Controller.SetAllChildrenDirty();
                // Visibility is set a second time after the binding refresh so that the final
                // visible set matches the page.
                for (int i = 0; i < itemControllers.Length; i++)
                {
                    int absoluteSlot = offset + i;
                    itemControllers[i].ViewComponent.IsVisible = i < state.PageSize && absoluteSlot < slots.Length;
                }
                AuditBagProjection(controller, "apply");
            }
            finally
            {
                // Runs in finally so handlers come back and Applying is cleared even if drawing
                // throws. Only controllers on the page get a handler, so hidden controllers never
                // write to the bag.
                for (int i = 0; i < itemControllers.Length; i++)
                {
                    int absoluteSlot = offset + i;
                    if (i < state.PageSize && absoluteSlot < slots.Length)
                        itemControllers[i].SlotChangedEvent += controller.HandleBagSlotChangedEvent;
                }
                state.Applying = false;
            }
        }

        /// <summary>
        /// Compares what the controllers actually show with what the page should show and logs the
        /// counts. It logs only when the signature of bag, page and counts changes, so repeated
        /// refreshes of the same state stay quiet.
        /// </summary>
        public static void AuditBagProjection(XUiC_BagContainer controller, string phase)
        {
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state) || !state.Active || state.PageSize <= 0
                || state.Applying || !ReferenceEquals(state.BoundBag, controller.Bag) || !IsOwnedDroneBagController(controller))
                return;
            ItemStack[] slots = controller.Bag != null ? controller.Bag.GetSlots() : null;
            XUiC_ItemStack[] itemControllers = controller.GetItemStackControllers();
            if (slots == null || itemControllers == null)
                return;

            int offset = state.Page * state.PageSize;
            int expectedVisible = Mathf.Min(state.PageSize, Mathf.Max(0, slots.Length - offset));
            int visible = 0;
            int active = 0;
            int validHidden = 0;
            int invalidVisible = 0;
            int firstVisible = -1;
            int lastVisible = -1;
            for (int i = 0; i < itemControllers.Length; i++)
            {
                XUiC_ItemStack itemController = itemControllers[i];
                bool controllerVisible = itemController != null && itemController.ViewComponent != null && itemController.ViewComponent.IsVisible;
                bool viewActive = itemController != null && itemController.ViewComponent != null
                    && itemController.ViewComponent.UiTransform != null
                    && itemController.ViewComponent.UiTransform.gameObject.activeInHierarchy;
                if (controllerVisible)
                {
                    visible++;
                    if (firstVisible < 0)
                        firstVisible = itemController.SlotNumber;
                    lastVisible = itemController.SlotNumber;
                }
                if (viewActive)
                    active++;
                // validHidden counts controllers that should show a slot but are hidden or
                // inactive; invalidVisible counts controllers past the page that are still visible
                // or active.
                if (i < expectedVisible)
                {
                    if (!controllerVisible || !viewActive)
                        validHidden++;
                }
                else if (controllerVisible || viewActive)
                {
                    invalidVisible++;
                }
            }
            string signature = RuntimeHelpers.GetHashCode(controller.Bag).ToString()
                + ":" + state.Page + ":" + offset + ":" + expectedVisible + ":" + visible + ":" + active
                + ":" + validHidden + ":" + invalidVisible + ":" + firstVisible + ":" + lastVisible;
            if (string.Equals(state.LastProjectionSignature, signature, StringComparison.Ordinal))
                return;
            state.LastProjectionSignature = signature;
            DTIOLog.Storage("page-projection", "phase=" + (phase ?? string.Empty)
                + " bag=" + RuntimeHelpers.GetHashCode(controller.Bag)
                + " page=" + (state.Page + 1) + " offset=" + offset
                + " backingSlots=" + slots.Length + " pageSize=" + state.PageSize
                + " expectedVisible=" + expectedVisible + " visible=" + visible
                + " active=" + active + " validHidden=" + validHidden
                + " invalidVisible=" + invalidVisible + " firstSlot=" + firstVisible
                + " lastSlot=" + lastVisible);
        }

        /// <summary>
        /// Warehouse version of ApplyBagPage with no lock handling. Hidden controllers keep their
        /// previous SlotNumber and only have their display cleared; because they get no slot-change
        /// handler, they cannot write to the items.
        /// </summary>
        private static void ApplyLootPage(XUiC_LootContainer controller, PageState state)
        {
            ItemStack[] slots = controller.localTileEntity != null ? controller.localTileEntity.items : null;
            if (slots == null || state == null || !state.Active || state.PageSize <= 0 || state.Applying || !IsOwnedWarehouseController(controller))
                return;

            ((XUiC_ItemStackGrid)controller).items = slots;

            int pageCount = GetPageCount(slots.Length, state.PageSize);
            state.Page = Mathf.Clamp(state.Page, 0, pageCount - 1);
            int offset = state.Page * state.PageSize;
            XUiC_ItemStack[] itemControllers = ((XUiC_ItemStackGrid)controller).GetItemStackControllers();
            XUiC_ItemInfoWindow infoWindow = controller.xui.GetChildByType<XUiC_ItemInfoWindow>();

            state.Applying = true;
            try
            {
                for (int i = 0; i < itemControllers.Length; i++)
                    itemControllers[i].SlotChangedEvent -= controller.HandleLootSlotChangedEvent;

                for (int i = 0; i < itemControllers.Length; i++)
                {
                    XUiC_ItemStack itemController = itemControllers[i];
                    int absoluteSlot = offset + i;
                    if (i < state.PageSize && absoluteSlot < slots.Length)
                    {
                        itemController.SlotNumber = absoluteSlot;
                        itemController.InfoWindow = infoWindow;
                        itemController.StackLocation = XUiC_ItemStack.StackLocationTypes.LootContainer;
                        SetDisplayedItemStack(itemController, slots[absoluteSlot]);
                        itemController.ViewComponent.IsVisible = true;
                    }
                    else
                    {
                        SetDisplayedItemStack(itemController, ItemStack.Empty);
                        itemController.ViewComponent.IsVisible = false;
                    }
                }

                UpdatePager(state, pageCount);
                controller.WindowGroup.Controller.SetAllChildrenDirty();
            }
            finally
            {
                for (int i = 0; i < itemControllers.Length; i++)
                {
                    int absoluteSlot = offset + i;
                    if (i < state.PageSize && absoluteSlot < slots.Length)
                        itemControllers[i].SlotChangedEvent += controller.HandleLootSlotChangedEvent;
                }
                state.Applying = false;
            }
        }

        /// <summary>
        /// Rounds up, treats a page size below 1 as 1 and never returns less than 1. Example: 140
        /// slots with 80-slot pages gives 1.75, rounded up to 2; 0 slots gives 1.
        /// </summary>
        private static int GetPageCount(int totalSlots, int pageSize)
        {
            return Mathf.Max(1, Mathf.CeilToInt(totalSlots / (float)Mathf.Max(1, pageSize)));
        }

        /// <summary>
        /// A null stack is shown as empty; only non-empty stacks are snappable for drag and drop.
        /// </summary>
        private static void SetDisplayedItemStack(XUiC_ItemStack controller, ItemStack stack)
        {
            if (controller == null)
                return;

            controller.setItemStack(stack ?? ItemStack.Empty);
            controller.updateBackgroundTexture();
            if (controller.ViewComponent != null)
                controller.ViewComponent.IsSnappable = !controller.itemStack.IsEmpty();
            controller.IsDirty = true;
        }

        /// <summary>
        /// Recovers from a NullReferenceException raised when a dragged stack is dropped on a
        /// visible empty slot of an active paged drone bag. It retries SwapItem once and reports
        /// success only if the slot then holds a stack. Any other exception or situation returns
        /// false.
        /// </summary>
        public static bool TryRecoverPagedEmptySlotStackSwap(XUiC_ItemStack itemController, Exception exception)
        {
            if (!(exception is NullReferenceException) || itemController == null || itemController.ViewComponent == null
                || !itemController.ViewComponent.IsVisible || itemController.SlotNumber < 0)
                return false;

            XUiC_BagContainer bagController = itemController.GetParentByType<XUiC_BagContainer>();
            PageState state;
            if (bagController == null || bagController.Bag == null
                || !BagPages.TryGetValue(bagController, out state) || !state.Active || state.Applying
                || !ReferenceEquals(state.BoundBag, bagController.Bag)
                || !IsOwnedDroneBagController(bagController)
                || itemController.SlotNumber >= bagController.Bag.SlotCount || itemController.ItemStack == null || !itemController.ItemStack.IsEmpty()
                || itemController.xui == null || itemController.xui.DragAndDropWindow == null)
                return false;
            ItemStack incomingStack = itemController.xui.DragAndDropWindow.CurrentStack;
            // The dragged stack must be non-empty with a resolvable item class, both for the retry
            // and for the item name in the log.
            if (incomingStack == null || incomingStack.IsEmpty() || incomingStack.itemValue == null || incomingStack.itemValue.ItemClassOrMissing == null)
                return false;

            try
            {
                int slot = itemController.SlotNumber;
                string itemName = incomingStack.itemValue.ItemClassOrMissing.GetItemName();
                itemController.SwapItem();
                bool recovered = itemController.ItemStack != null && !itemController.ItemStack.IsEmpty();
                if (recovered)
                    DTIOLog.Storage("stack-swap-recovered", "slot=" + slot + " item=" + itemName + " exception=" + exception.GetType().Name);
                return recovered;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Paged Drone Bag stack-swap recovery failed: " + ex.GetType().Name + ":" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes a lock follow its item when the item is moved. First, when a locked, non-empty
        /// slot is emptied, the source is unlocked and a clone is kept for 3 seconds. Then a
        /// different slot receiving an equal itemValue is locked and the pending move is cleared.
        /// The previous stack is read from the bag, so this must run before the new stack is
        /// written.
        /// </summary>
        public static void TrackPagedLockedItemMove(XUiC_BagContainer controller, int absoluteSlot, ItemStack newStack)
        {
            PageState state;
            if (controller == null || controller.Bag == null || !BagPages.TryGetValue(controller, out state) || !state.Active || state.Applying
                || !ReferenceEquals(state.BoundBag, controller.Bag)
                || !IsOwnedDroneBagController(controller)
                || absoluteSlot < 0 || absoluteSlot >= controller.Bag.SlotCount)
                return;
            // A pending move older than 3 seconds is dropped first, so a late, unrelated placement
            // does not inherit the lock.
            ExpirePendingLockedItemMove(state);

            ItemStack[] slots = controller.Bag.GetSlots();
            ItemStack previousStack = slots != null && absoluteSlot < slots.Length ? slots[absoluteSlot] : null;
            PackedBoolArray locks = controller.Bag.LockedSlots;
            // Example: slot 5 is locked and holds an item, and newStack is empty, so slot 5 is
            // unlocked and remembered; if slot 90 then receives the same itemValue within 3
            // seconds, slot 90 becomes locked.
            bool sourceEmptied = locks != null && absoluteSlot < locks.Length && locks[absoluteSlot]
                && previousStack != null && !previousStack.IsEmpty()
                && (newStack == null || newStack.IsEmpty());
            if (sourceEmptied)
            {
                locks[absoluteSlot] = false;
                if (controller.standardControls != null)
                    controller.standardControls.LockedSlots = locks;
                state.PendingLockedMove = new PendingLockedItemMove
                {
                    SourceSlot = absoluteSlot,
                    Stack = previousStack.Clone(),
                    ExpiresAt = Time.realtimeSinceStartup + 3f
                };
                DTIOLog.Evidence("lock-follow source=" + absoluteSlot
                    + " item=" + DTIOMultiplayerDiagnostics.DescribeStack(previousStack));
                return;
            }

            PendingLockedItemMove pending = state.PendingLockedMove;
            if (pending == null || absoluteSlot == pending.SourceSlot || newStack == null || newStack.IsEmpty()
                || pending.Stack == null || pending.Stack.IsEmpty() || !newStack.itemValue.Equals(pending.Stack.itemValue))
                return;
            // The destination may lie past the end of the lock array, so the array is created or
            // resized to the bag size before it is indexed.
            if (locks == null)
            {
                locks = new PackedBoolArray(controller.Bag.SlotCount);
                controller.Bag.LockedSlots = locks;
            }
            else if (locks.Length != controller.Bag.SlotCount)
            {
                locks.Length = controller.Bag.SlotCount;
            }
            locks[absoluteSlot] = true;
            if (controller.standardControls != null)
                controller.standardControls.LockedSlots = locks;
            state.PendingLockedMove = null;
            DTIOLog.Evidence("lock-follow destination=" + absoluteSlot + " source=" + pending.SourceSlot
                + " item=" + DTIOMultiplayerDiagnostics.DescribeStack(newStack));
        }

        private static void ExpirePendingLockedItemMove(PageState state)
        {
            if (state != null && state.PendingLockedMove != null && Time.realtimeSinceStartup > state.PendingLockedMove.ExpiresAt)
                ClearPendingLockedItemMove(state, "timeout");
        }

        /// <summary>
        /// Logs why the pending move was dropped, for example timeout, page-change or close.
        /// </summary>
        private static void ClearPendingLockedItemMove(PageState state, string reason)
        {
            if (state == null || state.PendingLockedMove == null)
                return;
            DTIOLog.Evidence("lock-follow cleared source=" + state.PendingLockedMove.SourceSlot + " reason=" + reason);
            state.PendingLockedMove = null;
        }

        /// <summary>
        /// Sets each controller's lock icon from the full-bag lock array, indexed by the
        /// controller's absolute slot; hidden controllers always show as unlocked. Returns false
        /// when paging is not in effect, so the caller applies locks its own way.
        /// </summary>
        public static bool ApplyPagedLockedSlotStates(XUiC_BagContainer controller, PackedBoolArray lockedSlots)
        {
            PageState state;
            if (controller == null || !BagPages.TryGetValue(controller, out state)
                || !state.Active || !ReferenceEquals(state.BoundBag, controller.Bag) || !IsOwnedDroneBagController(controller))
                return false;
            XUiC_ItemStack[] controllers = controller.GetItemStackControllers();
            for (int i = 0; i < controllers.Length; i++)
            {
                int absoluteSlot = controllers[i].SlotNumber;
                controllers[i].UserLockedSlot = controllers[i].ViewComponent.IsVisible
                    && lockedSlots != null && absoluteSlot >= 0 && absoluteSlot < lockedSlots.Length && lockedSlots[absoluteSlot];
            }
            return true;
        }

        /// <summary>
        /// Copies the visible controllers' lock toggles into the full-bag lock array held by the
        /// controls and leaves entries for other pages unchanged. The array is created or resized
        /// to the bag's slot count first.
        /// </summary>
        public static bool UpdatePagedLockedSlots(XUiC_BagContainer controller, XUiC_ContainerStandardControls controls)
        {
            PageState state;
            if (controller == null || controls == null || controller.Bag == null
                || !BagPages.TryGetValue(controller, out state) || !state.Active || !ReferenceEquals(state.BoundBag, controller.Bag)
                || !IsOwnedDroneBagController(controller))
                return false;
            int slotCount = controller.Bag.SlotCount;
            PackedBoolArray lockedSlots = controls.LockedSlots ?? new PackedBoolArray(slotCount);
            if (lockedSlots.Length != slotCount)
                lockedSlots.Length = slotCount;
            XUiC_ItemStack[] controllers = controller.GetItemStackControllers();
            for (int i = 0; i < controllers.Length; i++)
            {
                int absoluteSlot = controllers[i].SlotNumber;
                if (controllers[i].ViewComponent.IsVisible && absoluteSlot >= 0 && absoluteSlot < lockedSlots.Length)
                    lockedSlots[absoluteSlot] = controllers[i].UserLockedSlot;
            }
            controls.LockedSlots = lockedSlots;
            return true;
        }

        /// <summary>
        /// Take-all for a paged drone bag. It moves stacks from every backing slot on every page,
        /// not only the visible page, skipping slots that StackSortUtil.IsIgnoredSlot reports with
        /// the current locks. Returns true whenever a paged controller matches these controls, even
        /// if nothing moved.
        /// </summary>
        public static bool TryMoveAllPagedDroneBag(XUiC_ContainerStandardControls controls)
        {
            if (controls == null)
                return false;

            XUiC_BagContainer controller = null;
            PageState state = null;
            // Uses the first active, still-bound, owned drone bag controller that shares these
            // standard controls.
            foreach (var entry in BagPages)
            {
                if (entry.Key != null && ReferenceEquals(entry.Key.standardControls, controls)
                    && entry.Value != null && entry.Value.Active && ReferenceEquals(entry.Value.BoundBag, entry.Key.Bag)
                    && IsOwnedDroneBagController(entry.Key))
                {
                    controller = entry.Key;
                    state = entry.Value;
                    break;
                }
            }
            if (controller == null || state == null || controller.Bag == null || controller.xui == null || controller.xui.PlayerInventory == null)
                return false;

            // Saves the visible lock toggles first so locks changed on the current page are
            // respected.
            UpdatePagedLockedSlots(controller, controls);
            ItemStack[] slots = controller.Bag.GetSlots();
            if (slots == null)
                return true;

            // Works on a clone and writes it to the bag only if something changed, so a take-all
            // that moves nothing leaves the bag untouched.
            ItemStack[] updated = ItemStack.Clone(slots);
            IInventory inventory = controller.xui.PlayerInventory;
            PackedBoolArray locks = controller.Bag.LockedSlots;
            bool allMoved = true;
            bool changed = false;
            int movedItems = 0;
            int visited = 0;

            for (int i = 0; i < updated.Length; i++)
            {
                if (StackSortUtil.IsIgnoredSlot(0, locks, i) || updated[i] == null || updated[i].IsEmpty())
                    continue;

                visited++;
                ItemStack remainder = updated[i].Clone();
                int before = remainder.count;
                // Tops up existing inventory stacks first, then adds whatever is left as a new
                // stack; a true result from AddItem counts the remainder as fully moved.
                inventory.TryStackItem(0, remainder);
                if (remainder.count > 0 && inventory.AddItem(remainder))
                    remainder = ItemStack.Empty;
                if (remainder.count <= 0)
                    remainder = ItemStack.Empty;
                else
                    allMoved = false;

                int after = remainder.IsEmpty() ? 0 : remainder.count;
                // Only slots whose count went down are written back. Example: 50 in a slot with 30
                // moved leaves a remainder of 20, adds 30 to movedItems and sets allMoved to
                // false.
                if (after != before)
                {
                    changed = true;
                    movedItems += before - after;
                    updated[i] = remainder;
                }
            }

            if (changed)
            {
                controller.Bag.SetSlots(updated);
                controller.Bag.Touched = true;
            }
            if (controls.MoveAllDone != null)
                controls.MoveAllDone(allMoved, changed);
            DTIOLog.Evidence("paged-take-all slots=" + updated.Length + " pages=" + GetPageCount(updated.Length, state.PageSize)
                + " visitedStacks=" + visited + " movedItems=" + movedItems
                + " allMoved=" + allMoved + " locked=" + CountLockedSlots(locks));
            return true;
        }

        /// <summary>
        /// Registers the drone's bag on every call, but logs the evidence line for a drone at most
        /// once every 2 seconds of game time.
        /// </summary>
        public static void NotifyExternalDroneBagMutation(EntityDrone drone)
        {
            if (!DTIOEnvironment.RuntimeEnabled || drone == null || drone.bag == null)
                return;
            RegisterDroneBag(drone, "entity-on-bag-modified");
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            float nextEvidenceAt;
            if (!NextExternalBagEvidenceAt.TryGetValue(drone.entityId, out nextEvidenceAt)
                || Time.time >= nextEvidenceAt)
            {
                NextExternalBagEvidenceAt[drone.entityId] = Time.time + 2f;
                DTIOLog.Storage(
                    "bag-modified-callback",
                    "drone=" + drone.entityId + " slots=" + drone.bag.SlotCount
                    + " server=" + (connectionManager != null && connectionManager.IsServer));
            }
        }

        /// <summary>
        /// Reapplies lock icons on a player backpack whose backing stacks outnumber its visible
        /// controls, so the icons match the page shown. It looks for the enclosing backpack window
        /// through at most 10 parents, then in the window group.
        /// </summary>
        public static void RefreshPagedPlayerBackpackLocks(XUiC_Backpack backpack)
        {
            if (!DTIOEnvironment.RuntimeEnabled || backpack == null || backpack.xui == null || backpack.xui.PlayerInventory == null)
                return;
            ItemStack[] slots = backpack.xui.PlayerInventory.GetBackpackItemStacks();
            XUiC_ItemStack[] controls = backpack.GetItemStackControllers();
            if (slots == null || controls == null || slots.Length <= controls.Length)
                return;

            XUiController parent = backpack.Parent;
            XUiC_BackpackWindow window = null;
            for (int depth = 0; parent != null && depth < WarehousePageColumns; parent = parent.Parent, depth++)
            {
                window = parent as XUiC_BackpackWindow;
                if (window != null)
                    break;
            }
            if (window == null && backpack.WindowGroup != null && backpack.WindowGroup.Controller != null)
                window = backpack.WindowGroup.Controller.GetChildByType<XUiC_BackpackWindow>();
            if (window == null || window.standardControls == null)
                return;
            window.ApplyLockedSlotStates(window.standardControls.LockedSlots);
            if (!pagedBackpackLockRefreshLogged)
            {
                pagedBackpackLockRefreshLogged = true;
                DTIOLog.Evidence("paged-player-lock-refresh backingSlots=" + slots.Length + " visibleControls=" + controls.Length);
            }
        }

        private static int CountLockedSlots(PackedBoolArray lockedSlots)
        {
            if (lockedSlots == null)
                return 0;
            int count = 0;
            for (int i = 0; i < lockedSlots.Length; i++)
            {
                if (lockedSlots[i])
                    count++;
            }
            return count;
        }

        public static bool HasItemsBeyond(ItemStack[] slots, int capacity)
        {
            if (slots == null)
                return false;

            for (int i = Mathf.Max(0, capacity); i < slots.Length; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns one past the last non-empty slot at or above minimumCapacity, or minimumCapacity
        /// when there is none. Example: a minimum of 40 with the last item in slot 57 gives 58. A
        /// null or shorter array also gives minimumCapacity.
        /// </summary>
        public static int GetRequiredPreservedCapacity(ItemStack[] slots, int minimumCapacity)
        {
            if (slots == null)
                return minimumCapacity;

            for (int i = slots.Length - 1; i >= minimumCapacity; i--)
            {
                if (slots[i] != null && !slots[i].IsEmpty())
                    return i + 1;
            }

            return minimumCapacity;
        }

        public static ItemStack[] CloneSlots(ItemStack[] slots)
        {
            if (slots == null)
                return null;

            return ItemStack.Clone(slots);
        }

        /// <summary>
        /// Resizes to exactly desiredCapacity, copying the first min(old, new) slots, so stacks
        /// past a smaller size are dropped; callers check HasItemsBeyond or
        /// GetRequiredPreservedCapacity first. Only the server sends the sync data.
        /// </summary>
        public static void ResizeBag(EntityDrone drone, int desiredCapacity)
        {
            // A non-positive target or an unchanged size returns without touching the bag.
            if (drone == null || drone.bag == null || desiredCapacity <= 0 || drone.bag.SlotCount == desiredCapacity)
                return;

            ItemStack[] slots = drone.bag.GetSlots();
            ItemStack[] resized = ItemStack.CreateArray(desiredCapacity);
            int copyCount = slots != null ? Mathf.Min(slots.Length, resized.Length) : 0;
            for (int i = 0; i < copyCount; i++)
                resized[i] = slots[i];

            SetSlotsOwned(drone, resized, "capacity-owner-resize");
            drone.bag.Touched = true;
            drone.bPlayerStatsChanged = true;

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer)
                drone.SendSyncData(8);
        }

        /// <summary>
        /// The pager controls are shown only when there is more than one page, but the label text
        /// is always updated, as "page / count".
        /// </summary>
        private static void UpdatePager(PageState state, int pageCount)
        {
            bool visible = pageCount > 1;

            if (state.Pager != null && state.Pager.ViewComponent != null)
                state.Pager.ViewComponent.IsVisible = visible;

            if (state.Previous != null && state.Previous.ViewComponent != null)
                state.Previous.ViewComponent.IsVisible = visible;

            if (state.Next != null && state.Next.ViewComponent != null)
                state.Next.ViewComponent.IsVisible = visible;

            if (state.Label != null)
                state.Label.Text = (state.Page + 1) + " / " + pageCount;
        }
    }
}

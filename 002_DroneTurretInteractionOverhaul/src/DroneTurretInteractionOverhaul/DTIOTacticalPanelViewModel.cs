/*
 * Holds immutable view-model snapshots for a tactical drone panel: one card per drone, an
 * auto-loot section, a whole-panel model that groups them with a fleet header and footer, and a
 * diff struct that decides which screen regions changed between two panel snapshots. The
 * constructors normalize their inputs once. Null strings become empty, fill ratios are clamped to
 * 0..1, counts are floored at zero, and every incoming sequence is copied into a new read-only
 * list. Each ContentEquals compares two snapshots by value. DTIOTacticalPanelRenderDiff.Compare
 * calls these per region to build a flag mask and a count of changed components.
 * DTIOTacticalPanelFormat turns ratios and minute values into display strings using the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable snapshot of one drone card. Every field is readonly and set only in the
    /// constructor, so two instances can be compared safely with ContentEquals to decide whether
    /// the card needs to be redrawn.
    /// </summary>
    public sealed class DTIOTacticalDroneCardViewModel
    {
        public readonly int EntityId;
        public readonly bool Visible;
        public readonly bool Focused;
        public readonly bool Online;
        public readonly bool Shutdown;
        public readonly string Name;
        public readonly int AvatarId;
        /// <summary>
        /// Colors are stored as packed integers. When the caller omits them, the constructor
        /// defaults are 0xD9F7FF and 0xE6F7FF.
        /// </summary>
        public readonly int AvatarColorRgb;
        public readonly int NameColorRgb;
        /// <summary>
        /// Never negative, because the constructor floors it at zero.
        /// </summary>
        public readonly int IdentityRevision;
        public readonly string Status;
        public readonly string Health;
        public readonly string Ammo;
        public readonly string Battery;
        public readonly string Cargo;
        public readonly string Endurance;
        /// <summary>
        /// The four fill ratios, together with ReloadRatio, are always within 0..1 after
        /// construction.
        /// </summary>
        public readonly float HealthFill;
        public readonly float AmmoFill;
        public readonly float BatteryFill;
        public readonly float CargoFill;
        public readonly DTIODroneCombatPolicy CombatPolicy;
        public readonly DTIODroneCombatPolicy RequestedCombatPolicy;
        public readonly DTIOOperationPanelCommandState PolicyCommandState;
        public readonly string PolicyFeedback;
        public readonly DTIODronePanelCapability Capabilities;
        public readonly DTIOOperationPanelDrawerKind DrawerKind;
        public readonly bool DrawerExpanded;
        public readonly string DrawerTitle;
        public readonly string DrawerBody;
        public readonly string ReloadWeapon;
        public readonly string ReloadAmmoState;
        /// <summary>
        /// These lists are private copies made in the constructor. Later changes to the sequences
        /// the caller passed in do not reach the snapshot, and none of these collections is ever
        /// null.
        /// </summary>
        public readonly ReadOnlyCollection<DTIOAmmoOptionViewModel> AmmoOptions;
        public readonly ReadOnlyCollection<DTIOCargoSlotViewModel> CargoSlots;
        public readonly ReadOnlyCollection<DTIOModuleSlotViewModel> ModuleSlots;
        public readonly ReadOnlyCollection<DTIOModuleOptionViewModel> ModuleOptions;
        public readonly float ReloadRatio;
        public readonly int ReloadEstimatedCount;
        /// <summary>
        /// CargoPage is floored at 0 and CargoPageCount at 1. The two are not checked against each
        /// other, so a page index beyond the page count is kept as given.
        /// </summary>
        public readonly int CargoPage;
        public readonly int CargoPageCount;
        public readonly DTIOOperationPanelCommandState ServiceCommandState;
        public readonly string ServiceFeedback;
        public readonly DTIOOperationPanelCommandState RepairCommandState;
        public readonly string RepairFeedback;
        public readonly ReadOnlyCollection<DTIOPowerCoreSlotViewModel> PowerCoreSlots;
        public readonly ReadOnlyCollection<DTIOBatteryOptionViewModel> BatteryOptions;
        public readonly string PreferredAmmoItemName;
        public readonly bool NeedsStartup;
        public readonly DTIODroneVisualState VisualState;
        public readonly bool DamageRecovery;
        public readonly int EmergencyRepairKitCount;
        public readonly DTIOOperationPanelCommandState EmergencyCommandState;
        public readonly string EmergencyFeedback;

        /// <summary>
        /// Parameters from powerCoreSlots onward are optional, so callers can leave out the power,
        /// battery, emergency and identity data. Those fields then take empty collections, empty
        /// strings, zero counts, the Loaded visual state, the Disabled emergency command state and
        /// the default colors.
        /// </summary>
        public DTIOTacticalDroneCardViewModel(
            int entityId,
            bool visible,
            bool focused,
            bool online,
            bool shutdown,
            string name,
            string status,
            string health,
            string ammo,
            string battery,
            string cargo,
            string endurance,
            float healthFill,
            float ammoFill,
            float batteryFill,
            float cargoFill,
            DTIODroneCombatPolicy combatPolicy,
            DTIODroneCombatPolicy requestedCombatPolicy,
            DTIOOperationPanelCommandState policyCommandState,
            string policyFeedback,
            DTIODronePanelCapability capabilities,
            DTIOOperationPanelDrawerKind drawerKind,
            bool drawerExpanded,
            string drawerTitle,
            string drawerBody,
            string reloadWeapon,
            string reloadAmmoState,
            IEnumerable<DTIOAmmoOptionViewModel> ammoOptions,
            IEnumerable<DTIOCargoSlotViewModel> cargoSlots,
            IEnumerable<DTIOModuleSlotViewModel> moduleSlots,
            IEnumerable<DTIOModuleOptionViewModel> moduleOptions,
            float reloadRatio,
            int reloadEstimatedCount,
            int cargoPage,
            int cargoPageCount,
            DTIOOperationPanelCommandState serviceCommandState,
            string serviceFeedback,
            DTIOOperationPanelCommandState repairCommandState,
            string repairFeedback,
            IEnumerable<DTIOPowerCoreSlotViewModel> powerCoreSlots = null,
            IEnumerable<DTIOBatteryOptionViewModel> batteryOptions = null,
            string preferredAmmoItemName = "",
            bool needsStartup = false,
            DTIODroneVisualState visualState = DTIODroneVisualState.Loaded,
            bool damageRecovery = false,
            int emergencyRepairKitCount = 0,
            DTIOOperationPanelCommandState emergencyCommandState = DTIOOperationPanelCommandState.Disabled,
            string emergencyFeedback = "",
            int avatarId = 0,
            int avatarColorRgb = 0xD9F7FF,
            int nameColorRgb = 0xE6F7FF,
            int identityRevision = 0)
        {
            EntityId = entityId;
            Visible = visible;
            Focused = focused;
            Online = online;
            Shutdown = shutdown;
            // Null becomes empty here and for every other string field. As a result, ContentEquals
            // treats a card built with null text as equal to one built with "".
            Name = name ?? string.Empty;
            AvatarId = avatarId;
            AvatarColorRgb = avatarColorRgb;
            NameColorRgb = nameColorRgb;
            // A negative revision, for example -3, is stored as 0.
            IdentityRevision = Math.Max(0, identityRevision);
            Status = status ?? string.Empty;
            Health = health ?? string.Empty;
            Ammo = ammo ?? string.Empty;
            Battery = battery ?? string.Empty;
            Cargo = cargo ?? string.Empty;
            Endurance = endurance ?? string.Empty;
            // Clamp01 pins each fill to the 0..1 range. For example, 1.3 becomes 1 and -0.2
            // becomes 0.
            HealthFill = Clamp01(healthFill);
            AmmoFill = Clamp01(ammoFill);
            BatteryFill = Clamp01(batteryFill);
            CargoFill = Clamp01(cargoFill);
            CombatPolicy = combatPolicy;
            RequestedCombatPolicy = requestedCombatPolicy;
            PolicyCommandState = policyCommandState;
            PolicyFeedback = policyFeedback ?? string.Empty;
            Capabilities = capabilities;
            DrawerKind = drawerKind;
            DrawerExpanded = drawerExpanded;
            DrawerTitle = drawerTitle ?? string.Empty;
            DrawerBody = drawerBody ?? string.Empty;
            ReloadWeapon = reloadWeapon ?? string.Empty;
            ReloadAmmoState = reloadAmmoState ?? string.Empty;
            // A null sequence is replaced by an empty array before copying. This is why the list
            // helpers in ContentEquals never receive null collections from instances of this
            // class.
            AmmoOptions = new List<DTIOAmmoOptionViewModel>(ammoOptions ?? new DTIOAmmoOptionViewModel[0]).AsReadOnly();
            CargoSlots = new List<DTIOCargoSlotViewModel>(cargoSlots ?? new DTIOCargoSlotViewModel[0]).AsReadOnly();
            ModuleSlots = new List<DTIOModuleSlotViewModel>(moduleSlots ?? new DTIOModuleSlotViewModel[0]).AsReadOnly();
            ModuleOptions = new List<DTIOModuleOptionViewModel>(moduleOptions ?? new DTIOModuleOptionViewModel[0]).AsReadOnly();
            // ReloadRatio is clamped like the fills, but ContentEquals compares it with exact
            // equality rather than NearlyEqual.
            ReloadRatio = Clamp01(reloadRatio);
            ReloadEstimatedCount = Math.Max(0, reloadEstimatedCount);
            CargoPage = Math.Max(0, cargoPage);
            // A count of 0 or less is stored as 1. For example, cargoPageCount 0 gives
            // CargoPageCount 1.
            CargoPageCount = Math.Max(1, cargoPageCount);
            ServiceCommandState = serviceCommandState;
            ServiceFeedback = serviceFeedback ?? string.Empty;
            RepairCommandState = repairCommandState;
            RepairFeedback = repairFeedback ?? string.Empty;
            // The power-core and battery lists get the same copy-and-null-to-empty treatment as
            // the lists above, even though their parameters are optional.
            PowerCoreSlots = new List<DTIOPowerCoreSlotViewModel>(powerCoreSlots ?? new DTIOPowerCoreSlotViewModel[0]).AsReadOnly();
            BatteryOptions = new List<DTIOBatteryOptionViewModel>(batteryOptions ?? new DTIOBatteryOptionViewModel[0]).AsReadOnly();
            PreferredAmmoItemName = preferredAmmoItemName ?? string.Empty;
            NeedsStartup = needsStartup;
            VisualState = visualState;
            DamageRecovery = damageRecovery;
            // The kit count is floored at zero, like the other counts.
            EmergencyRepairKitCount = Math.Max(0, emergencyRepairKitCount);
            EmergencyCommandState = emergencyCommandState;
            EmergencyFeedback = emergencyFeedback ?? string.Empty;
        }

        /// <summary>
        /// Returns false when other is null; otherwise compares every field by value. Scalar fields
        /// come first and the element-by-element list comparisons come last, so the &amp;&amp;
        /// chain stops at the first difference before walking any collection. The four fill ratios
        /// use NearlyEqual, while ReloadRatio and the other numbers must match exactly.
        /// DTIOTacticalPanelRenderDiff.Compare relies on this to decide whether a card slot is
        /// flagged.
        /// </summary>
        public bool ContentEquals(DTIOTacticalDroneCardViewModel other)
        {
            return other != null
                   && EntityId == other.EntityId
                   && Visible == other.Visible
                   && Focused == other.Focused
                   && Online == other.Online
                   && Shutdown == other.Shutdown
                   && Name == other.Name
                   && AvatarId == other.AvatarId
                   && AvatarColorRgb == other.AvatarColorRgb
                   && NameColorRgb == other.NameColorRgb
                   && IdentityRevision == other.IdentityRevision
                   && Status == other.Status
                   && Health == other.Health
                   && Ammo == other.Ammo
                   && Battery == other.Battery
                   && Cargo == other.Cargo
                   && Endurance == other.Endurance
                   && NearlyEqual(HealthFill, other.HealthFill)
                   && NearlyEqual(AmmoFill, other.AmmoFill)
                   && NearlyEqual(BatteryFill, other.BatteryFill)
                   && NearlyEqual(CargoFill, other.CargoFill)
                   && CombatPolicy == other.CombatPolicy
                   && RequestedCombatPolicy == other.RequestedCombatPolicy
                   && PolicyCommandState == other.PolicyCommandState
                   && PolicyFeedback == other.PolicyFeedback
                   && Capabilities == other.Capabilities
                   && DrawerKind == other.DrawerKind
                   && DrawerExpanded == other.DrawerExpanded
                   && DrawerTitle == other.DrawerTitle
                   && DrawerBody == other.DrawerBody
                   && ReloadWeapon == other.ReloadWeapon
                   && ReloadAmmoState == other.ReloadAmmoState
                   && ReloadRatio == other.ReloadRatio
                   && ReloadEstimatedCount == other.ReloadEstimatedCount
                   && CargoPage == other.CargoPage
                   && CargoPageCount == other.CargoPageCount
                   && ServiceCommandState == other.ServiceCommandState
                   && ServiceFeedback == other.ServiceFeedback
                   && RepairCommandState == other.RepairCommandState
                   && RepairFeedback == other.RepairFeedback
                   && AmmoOptionsEqual(AmmoOptions, other.AmmoOptions)
                   && CargoSlotsEqual(CargoSlots, other.CargoSlots)
                   && ModuleSlotsEqual(ModuleSlots, other.ModuleSlots)
                   && ModuleOptionsEqual(ModuleOptions, other.ModuleOptions)
                   && PowerCoreSlotsEqual(PowerCoreSlots, other.PowerCoreSlots)
                   && BatteryOptionsEqual(BatteryOptions, other.BatteryOptions)
                   && PreferredAmmoItemName == other.PreferredAmmoItemName
                   && NeedsStartup == other.NeedsStartup
                   && VisualState == other.VisualState
                   && DamageRecovery == other.DamageRecovery
                   && EmergencyRepairKitCount == other.EmergencyRepairKitCount
                   && EmergencyCommandState == other.EmergencyCommandState
                   && EmergencyFeedback == other.EmergencyFeedback;
        }

        /// <summary>
        /// Pins value to the 0..1 range. Example: 0.4 stays 0.4, 2 becomes 1, and -1 becomes 0.
        /// </summary>
        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        /// <summary>
        /// Tolerance check with an absolute margin of 0.0001. For example, 0.5 and 0.50005 differ
        /// by 0.00005 and count as equal, while 0.5 and 0.5002 do not.
        /// </summary>
        private static bool NearlyEqual(float first, float second)
        {
            return Math.Abs(first - second) <= 0.0001f;
        }

        /// <summary>
        /// Order-sensitive list comparison. A null list or different lengths gives false; otherwise
        /// items are compared pairwise by index on the seven listed properties only. Any other
        /// property an item may have does not affect the result.
        /// </summary>
        private static bool AmmoOptionsEqual(
            IList<DTIOAmmoOptionViewModel> first,
            IList<DTIOAmmoOptionViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                // Item name, label, player count, remaining capacity, selection, drone count and
                // preferred flag must all match for the pair to count as equal.
                if (first[i].ItemName != second[i].ItemName
                    || first[i].Label != second[i].Label
                    || first[i].PlayerCount != second[i].PlayerCount
                    || first[i].RemainingCapacity != second[i].RemainingCapacity
                    || first[i].Selected != second[i].Selected
                    || first[i].DroneCount != second[i].DroneCount
                    || first[i].Preferred != second[i].Preferred)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same index-by-index rule as AmmoOptionsEqual. Only ChargePercent is compared with the
        /// NearlyEqual tolerance; slot index, label, empty and selected must match exactly.
        /// </summary>
        private static bool PowerCoreSlotsEqual(
            IList<DTIOPowerCoreSlotViewModel> first,
            IList<DTIOPowerCoreSlotViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].SlotIndex != second[i].SlotIndex
                    || first[i].Label != second[i].Label
                    || first[i].Empty != second[i].Empty
                    || first[i].Selected != second[i].Selected
                    || !NearlyEqual(first[i].ChargePercent, second[i].ChargePercent))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two battery lists are equal only when, at every index, the source kind and slot, item
        /// type, seed, label and selection all match.
        /// </summary>
        private static bool BatteryOptionsEqual(
            IList<DTIOBatteryOptionViewModel> first,
            IList<DTIOBatteryOptionViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].SourceKind != second[i].SourceKind
                    || first[i].SourceSlot != second[i].SourceSlot
                    || first[i].ItemType != second[i].ItemType
                    || first[i].Seed != second[i].Seed
                    || first[i].Label != second[i].Label
                    || first[i].Selected != second[i].Selected)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cargo slots are compared pairwise by index on slot index, label, empty and locked.
        /// </summary>
        private static bool CargoSlotsEqual(
            IList<DTIOCargoSlotViewModel> first,
            IList<DTIOCargoSlotViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].SlotIndex != second[i].SlotIndex
                    || first[i].Label != second[i].Label
                    || first[i].Empty != second[i].Empty
                    || first[i].Locked != second[i].Locked)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Module slots are compared pairwise by index on slot index, item name, empty and quality.
        /// </summary>
        private static bool ModuleSlotsEqual(
            IList<DTIOModuleSlotViewModel> first,
            IList<DTIOModuleSlotViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].SlotIndex != second[i].SlotIndex
                    || first[i].ItemName != second[i].ItemName
                    || first[i].Empty != second[i].Empty
                    || first[i].Quality != second[i].Quality)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Module options are compared pairwise by index on item name, quality and player count
        /// only.
        /// </summary>
        private static bool ModuleOptionsEqual(
            IList<DTIOModuleOptionViewModel> first,
            IList<DTIOModuleOptionViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].ItemName != second[i].ItemName
                    || first[i].Quality != second[i].Quality
                    || first[i].PlayerCount != second[i].PlayerCount)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Immutable snapshot of the auto-loot section of the panel. The constructor normalizes inputs
    /// the same way the drone card does, and the panel diff compares snapshots with ContentEquals.
    /// </summary>
    public sealed class DTIOTacticalAutoLootViewModel
    {
        public readonly string ProtocolState;
        public readonly string Radius;
        public readonly string Buffer;
        public readonly string RuleState;
        public readonly string RuleSummary;
        /// <summary>
        /// Always within 0..1 after construction.
        /// </summary>
        public readonly float BufferFill;
        public readonly DTIOOperationPanelAggregateState AggregateState;
        public readonly bool RuleDrawerExpanded;
        public readonly ReadOnlyCollection<DTIOLootCategoryViewModel> Categories;
        public readonly ReadOnlyCollection<DTIOLootRuleRouteViewModel> RuleRoutes;
        public readonly ReadOnlyCollection<DTIOLootSearchResultViewModel> SearchResults;
        public readonly string SearchQuery;
        public readonly string IncludeSummary;
        public readonly string BlacklistSummary;
        /// <summary>
        /// The three counts are floored at zero by the constructor.
        /// </summary>
        public readonly int CategoryTargetCount;
        public readonly int ItemTargetCount;
        public readonly int BlockedItemCount;
        public readonly DTIOLootDefaultBehavior DefaultBehavior;
        public readonly DTIOOperationPanelCommandState CommandState;
        public readonly string CommandFeedback;
        /// <summary>
        /// Stored as given, with no range check, so negative ids are kept.
        /// </summary>
        public readonly int EditingDroneId;
        public readonly string EditingTarget;
        public readonly DTIODroneAutoLootMode LootMode;
        public readonly string LootModeLabel;
        public readonly string LootModeDescription;
        public readonly bool AggressiveLocked;

        /// <summary>
        /// The last four parameters are optional. When omitted, the loot mode defaults to
        /// Conservative, the label and description to empty, and the aggressive lock to false.
        /// </summary>
        public DTIOTacticalAutoLootViewModel(
            string protocolState,
            string radius,
            string buffer,
            string ruleState,
            string ruleSummary,
            float bufferFill,
            DTIOOperationPanelAggregateState aggregateState,
            bool ruleDrawerExpanded,
            IEnumerable<DTIOLootCategoryViewModel> categories,
            IEnumerable<DTIOLootRuleRouteViewModel> ruleRoutes,
            IEnumerable<DTIOLootSearchResultViewModel> searchResults,
            string searchQuery,
            string includeSummary,
            string blacklistSummary,
            int categoryTargetCount,
            int itemTargetCount,
            int blockedItemCount,
            DTIOLootDefaultBehavior defaultBehavior,
            DTIOOperationPanelCommandState commandState,
            string commandFeedback,
            int editingDroneId,
            string editingTarget,
            DTIODroneAutoLootMode lootMode = DTIODroneAutoLootMode.Conservative,
            string lootModeLabel = "",
            string lootModeDescription = "",
            bool aggressiveLocked = false)
        {
            ProtocolState = protocolState ?? string.Empty;
            Radius = radius ?? string.Empty;
            Buffer = buffer ?? string.Empty;
            RuleState = ruleState ?? string.Empty;
            RuleSummary = ruleSummary ?? string.Empty;
            // Applies the same 0..1 clamp as Clamp01 in the card class, written inline. Example:
            // 1.25 becomes 1.
            BufferFill = Math.Max(0f, Math.Min(1f, bufferFill));
            AggregateState = aggregateState;
            RuleDrawerExpanded = ruleDrawerExpanded;
            // Each sequence is copied into a new read-only list, and null becomes an empty list.
            // The list comparers below therefore only see nulls if other code supplies them.
            Categories = new List<DTIOLootCategoryViewModel>(categories ?? new DTIOLootCategoryViewModel[0]).AsReadOnly();
            RuleRoutes = new List<DTIOLootRuleRouteViewModel>(ruleRoutes ?? new DTIOLootRuleRouteViewModel[0]).AsReadOnly();
            SearchResults = new List<DTIOLootSearchResultViewModel>(searchResults ?? new DTIOLootSearchResultViewModel[0]).AsReadOnly();
            SearchQuery = searchQuery ?? string.Empty;
            IncludeSummary = includeSummary ?? string.Empty;
            BlacklistSummary = blacklistSummary ?? string.Empty;
            // Negative counts become 0. For example, -2 gives 0.
            CategoryTargetCount = Math.Max(0, categoryTargetCount);
            ItemTargetCount = Math.Max(0, itemTargetCount);
            BlockedItemCount = Math.Max(0, blockedItemCount);
            DefaultBehavior = defaultBehavior;
            CommandState = commandState;
            CommandFeedback = commandFeedback ?? string.Empty;
            EditingDroneId = editingDroneId;
            EditingTarget = editingTarget ?? string.Empty;
            LootMode = lootMode;
            LootModeLabel = lootModeLabel ?? string.Empty;
            LootModeDescription = lootModeDescription ?? string.Empty;
            AggressiveLocked = aggressiveLocked;
        }

        /// <summary>
        /// Value comparison that returns false for a null other. BufferFill uses the same 0.0001
        /// tolerance as the card's NearlyEqual, and every other scalar must match exactly. The
        /// three list comparisons come last, so they only run when all scalars already agree.
        /// </summary>
        public bool ContentEquals(DTIOTacticalAutoLootViewModel other)
        {
            return other != null
                   && ProtocolState == other.ProtocolState
                   && Radius == other.Radius
                   && Buffer == other.Buffer
                   && RuleState == other.RuleState
                   && RuleSummary == other.RuleSummary
                   && Math.Abs(BufferFill - other.BufferFill) <= 0.0001f
                   && AggregateState == other.AggregateState
                   && RuleDrawerExpanded == other.RuleDrawerExpanded
                   && SearchQuery == other.SearchQuery
                   && IncludeSummary == other.IncludeSummary
                   && BlacklistSummary == other.BlacklistSummary
                   && CategoryTargetCount == other.CategoryTargetCount
                   && ItemTargetCount == other.ItemTargetCount
                   && BlockedItemCount == other.BlockedItemCount
                   && DefaultBehavior == other.DefaultBehavior
                   && CommandState == other.CommandState
                   && CommandFeedback == other.CommandFeedback
                   && EditingDroneId == other.EditingDroneId
                   && EditingTarget == other.EditingTarget
                   && LootMode == other.LootMode
                   && LootModeLabel == other.LootModeLabel
                   && LootModeDescription == other.LootModeDescription
                   && AggressiveLocked == other.AggressiveLocked
                   && CategoryEquals(Categories, other.Categories)
                   && RuleRouteEquals(RuleRoutes, other.RuleRoutes)
                   && SearchEquals(SearchResults, other.SearchResults);
        }

        /// <summary>
        /// Rule routes are compared pairwise by index on label, blocked flag and category.
        /// Reordering the same routes therefore counts as a change.
        /// </summary>
        private static bool RuleRouteEquals(
            IList<DTIOLootRuleRouteViewModel> first,
            IList<DTIOLootRuleRouteViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].Label != second[i].Label
                    || first[i].Blocked != second[i].Blocked
                    || first[i].Category != second[i].Category)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Categories are compared pairwise by index on token, label and enabled flag.
        /// </summary>
        private static bool CategoryEquals(
            IList<DTIOLootCategoryViewModel> first,
            IList<DTIOLootCategoryViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].Token != second[i].Token
                    || first[i].Label != second[i].Label
                    || first[i].Enabled != second[i].Enabled)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Search results are compared pairwise by index on item name, label, included and
        /// blacklisted. A different result order counts as a change.
        /// </summary>
        private static bool SearchEquals(
            IList<DTIOLootSearchResultViewModel> first,
            IList<DTIOLootSearchResultViewModel> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].ItemName != second[i].ItemName
                    || first[i].Label != second[i].Label
                    || first[i].Included != second[i].Included
                    || first[i].Blacklisted != second[i].Blacklisted)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Whole-panel snapshot that DTIOTacticalPanelRenderDiff.Compare receives as previous and
    /// current.
    /// </summary>
    public sealed class DTIOTacticalPanelViewModel
    {
        /// <summary>
        /// Floored at zero. Compare does not read it, so two snapshots with different revisions but
        /// equal content produce no changed regions.
        /// </summary>
        public readonly long RenderRevision;
        public readonly DTIOTacticalFleetViewModel Fleet;
        /// <summary>
        /// Card order matters: Compare pairs cards by index, and only the first three slots are
        /// diffed.
        /// </summary>
        public readonly ReadOnlyCollection<DTIOTacticalDroneCardViewModel> Cards;
        public readonly DTIOTacticalAutoLootViewModel AutoLoot;
        public readonly string FooterState;
        public readonly string SnapshotStamp;

        public DTIOTacticalPanelViewModel(
            long renderRevision,
            DTIOTacticalFleetViewModel fleet,
            IEnumerable<DTIOTacticalDroneCardViewModel> cards,
            DTIOTacticalAutoLootViewModel autoLoot,
            string footerState,
            string snapshotStamp)
        {
            RenderRevision = Math.Max(0L, renderRevision);
            // Stored as given, with no null replacement; unlike the strings and cards, it is not
            // normalized.
            Fleet = fleet;
            // The card sequence is copied into a new list before wrapping, so the snapshot does
            // not see later changes to the caller's sequence. A null sequence yields an empty
            // collection.
            Cards = new ReadOnlyCollection<DTIOTacticalDroneCardViewModel>(
                new List<DTIOTacticalDroneCardViewModel>(cards ?? new DTIOTacticalDroneCardViewModel[0]));
            AutoLoot = autoLoot;
            FooterState = footerState ?? string.Empty;
            SnapshotStamp = snapshotStamp ?? string.Empty;
        }
    }

    /// <summary>
    /// Result of comparing two panel snapshots. It holds a flag mask of regions to redraw, how many
    /// components changed, and the snapshot to render from. The default value has no regions and no
    /// view model.
    /// </summary>
    public struct DTIOTacticalPanelRenderDiff
    {
        public readonly DTIOTacticalPanelRenderRegion Regions;
        /// <summary>
        /// Floored at zero. A full redraw reports 6, one for each region Compare checks.
        /// </summary>
        public readonly int ChangedComponents;
        public readonly DTIOTacticalPanelViewModel ViewModel;

        public DTIOTacticalPanelRenderDiff(
            DTIOTacticalPanelRenderRegion regions,
            int changedComponents,
            DTIOTacticalPanelViewModel viewModel)
        {
            Regions = regions;
            ChangedComponents = Math.Max(0, changedComponents);
            ViewModel = viewModel;
        }

        /// <summary>
        /// Requires both a non-empty region mask and a view model. This is why the default value
        /// returned for a null current snapshot reports no changes.
        /// </summary>
        public bool HasChanges
        {
            get { return Regions != DTIOTacticalPanelRenderRegion.None && ViewModel != null; }
        }

        /// <summary>
        /// True when region shares at least one flag with Regions. If a combined mask is passed,
        /// any overlap is enough.
        /// </summary>
        public bool Includes(DTIOTacticalPanelRenderRegion region)
        {
            return (Regions & region) != DTIOTacticalPanelRenderRegion.None;
        }

        /// <summary>
        /// Builds the redraw mask by comparing region by region: the fleet header, card slots 0 to
        /// 2, auto-loot, and the footer. Each region that differs adds its flag and raises the
        /// count by one, so the count ranges from 0 to 6.
        /// </summary>
        public static DTIOTacticalPanelRenderDiff Compare(
            DTIOTacticalPanelViewModel previous,
            DTIOTacticalPanelViewModel current,
            bool force)
        {
            // With nothing to show, the result is the default diff, whose HasChanges is false.
            if (current == null)
            {
                return default;
            }

            // A forced refresh or a first render with no previous snapshot marks every region. The
            // count is set to 6, matching the six regions checked below.
            if (force || previous == null)
            {
                return new DTIOTacticalPanelRenderDiff(
                    DTIOTacticalPanelRenderRegion.All,
                    6,
                    current);
            }

            DTIOTacticalPanelRenderRegion regions = DTIOTacticalPanelRenderRegion.None;
            int changed = 0;
            // The header is flagged by comparing the fleet snapshots with their own ContentEquals.
            if (!previous.Fleet.ContentEquals(current.Fleet))
            {
                regions |= DTIOTacticalPanelRenderRegion.Header;
                changed++;
            }

            // Only three card slots exist, so cards at index 3 or later are never diffed. Example:
            // previous has 2 cards and current has 3. At index 2 the old card is null and the new
            // one is not, so DroneCard2 is flagged and changed rises by one.
            for (int index = 0; index < 3; index++)
            {
                DTIOTacticalDroneCardViewModel oldCard = index < previous.Cards.Count
                    ? previous.Cards[index]
                    : null;
                DTIOTacticalDroneCardViewModel newCard = index < current.Cards.Count
                    ? current.Cards[index]
                    : null;
                // Two missing cards count as equal. An old card with a missing new card is
                // unequal, because ContentEquals returns false for null.
                bool equal = oldCard == null
                    ? newCard == null
                    : oldCard.ContentEquals(newCard);
                if (!equal)
                {
                    // Maps the slot index to its flag: 0 to DroneCard0, 1 to DroneCard1, and
                    // anything else (only 2 here) to DroneCard2.
                    regions |= index == 0
                        ? DTIOTacticalPanelRenderRegion.DroneCard0
                        : index == 1
                            ? DTIOTacticalPanelRenderRegion.DroneCard1
                            : DTIOTacticalPanelRenderRegion.DroneCard2;
                    changed++;
                }
            }

            // Handles null the same way as the cards. Both null means equal; only previous null
            // means unequal; previous non-null defers to ContentEquals, which is false for a null
            // current.
            bool autoLootEqual;
            if (previous.AutoLoot == null)
            {
                autoLootEqual = current.AutoLoot == null;
            }
            else
            {
                autoLootEqual = previous.AutoLoot.ContentEquals(current.AutoLoot);
            }

            if (!autoLootEqual)
            {
                regions |= DTIOTacticalPanelRenderRegion.AutoLoot;
                changed++;
            }

            // The footer is flagged when either its state text or the snapshot stamp differs. Even
            // when both differ, the footer counts as only one changed component.
            if (previous.FooterState != current.FooterState
                || previous.SnapshotStamp != current.SnapshotStamp)
            {
                regions |= DTIOTacticalPanelRenderRegion.Footer;
                changed++;
            }

            // Always carries current, even when regions is None. HasChanges then returns false
            // because of the empty mask.
            return new DTIOTacticalPanelRenderDiff(regions, changed, current);
        }
    }

    /// <summary>
    /// Shared text formatting for panel values. The invariant culture keeps the decimal separator
    /// and digits the same regardless of the player's locale.
    /// </summary>
    internal static class DTIOTacticalPanelFormat
    {
        /// <summary>
        /// Clamps to 0..1, scales to a whole percentage, and rounds with format "0". Example: 0.456
        /// gives 45.6, which renders as "46%"; 1.7 is clamped and renders as "100%".
        /// </summary>
        internal static string Percent(float value)
        {
            float clamped = Math.Max(0f, Math.Min(1f, value));
            return (clamped * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Zero or negative gives "--", and 999 or more gives "999+ min". Values below 10 keep one
        /// decimal and larger values are rounded to whole minutes. Example: 4.26 gives "4.3 min",
        /// and 42.4 gives "42 min".
        /// </summary>
        internal static string Minutes(float value)
        {
            if (value <= 0f)
            {
                return "--";
            }

            if (value >= 999f)
            {
                return "999+ min";
            }

            // The format string is chosen per value, so short durations show more precision than
            // long ones.
            return value.ToString(value < 10f ? "0.0" : "0", CultureInfo.InvariantCulture) + " min";
        }
    }
}

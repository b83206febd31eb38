/*
 * Immutable snapshots of a tactical drone panel, with fleet telemetry, per-drone state and
 * auto-loot settings, gathered under one panel snapshot. Each constructor normalizes its input as
 * it builds. Negative counts become zero, percentages are clamped to 0–100, null strings become
 * empty, and incoming sequences are copied into read-only lists so later changes to the source do
 * not reach the snapshot. Each ContentEquals compares field by field, with floats matched within
 * 0.001, so two snapshots built from the same state compare equal even when they are separate
 * objects. The internal utility class holds the shared freeze, clamp and sequence-comparison
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Being a struct, this has no null case, and default(...) skips the constructor. That leaves
    /// every field at zero, which already lies inside the clamped ranges.
    /// </summary>
    public struct DTIOTacticalFleetTelemetrySnapshot
    {
        public readonly float LinkPercent;
        public readonly int PingMilliseconds;
        public readonly int OnlineUnits;
        public readonly float EstimatedDraw;
        public readonly float EstimatedEnduranceMinutes;
        public readonly float AverageBatteryPercent;

        public DTIOTacticalFleetTelemetrySnapshot(
            float linkPercent,
            int pingMilliseconds,
            int onlineUnits,
            float estimatedDraw,
            float estimatedEnduranceMinutes,
            float averageBatteryPercent)
        {
            // Clamped to 0–100, so 130 is stored as 100 and -5 as 0. Battery percent below gets
            // the same treatment.
            LinkPercent = DTIOOperationPanelContractUtility.ClampPercent(linkPercent);
            // Negative integer and float inputs are floored at zero, so -12 ms is stored as 0.
            PingMilliseconds = Math.Max(0, pingMilliseconds);
            OnlineUnits = Math.Max(0, onlineUnits);
            EstimatedDraw = Math.Max(0f, estimatedDraw);
            EstimatedEnduranceMinutes = Math.Max(0f, estimatedEnduranceMinutes);
            AverageBatteryPercent = DTIOOperationPanelContractUtility.ClampPercent(averageBatteryPercent);
        }

        /// <summary>
        /// Integer fields must match exactly. Float fields go through NearlyEqual, so a link of
        /// 99.9995 still equals 100.
        /// </summary>
        public bool ContentEquals(DTIOTacticalFleetTelemetrySnapshot other)
        {
            return DTIOOperationPanelContractUtility.NearlyEqual(LinkPercent, other.LinkPercent) &&
                PingMilliseconds == other.PingMilliseconds &&
                OnlineUnits == other.OnlineUnits &&
                DTIOOperationPanelContractUtility.NearlyEqual(EstimatedDraw, other.EstimatedDraw) &&
                DTIOOperationPanelContractUtility.NearlyEqual(EstimatedEnduranceMinutes, other.EstimatedEnduranceMinutes) &&
                DTIOOperationPanelContractUtility.NearlyEqual(AverageBatteryPercent, other.AverageBatteryPercent);
        }
    }

    /// <summary>
    /// One ammo type offered to a drone, with stock counts for the player and the drone, the
    /// capacity still free, and whether it is the preferred choice.
    /// </summary>
    public sealed class DTIOAmmoOptionSnapshot
    {
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int PlayerCount;
        public readonly int DroneCount;
        public readonly int RemainingCapacity;
        public readonly bool Preferred;

        public DTIOAmmoOptionSnapshot(
            string itemName,
            string displayName,
            int playerCount,
            int droneCount,
            int remainingCapacity,
            bool preferred = false)
        {
            // ItemName is made non-null first because DisplayName falls back to it. Passing (null,
            // null) therefore yields "" for both, and neither field is ever null.
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            // Counts below zero are floored, so -3 becomes 0. Counts are never negative after
            // construction.
            PlayerCount = Math.Max(0, playerCount);
            DroneCount = Math.Max(0, droneCount);
            RemainingCapacity = Math.Max(0, remainingCapacity);
            Preferred = preferred;
        }

        /// <summary>
        /// A null argument gives false. Strings are compared with ==, which is ordinal and
        /// case-sensitive, so "Ammo" and "ammo" differ here.
        /// </summary>
        public bool ContentEquals(DTIOAmmoOptionSnapshot other)
        {
            return other != null &&
                ItemName == other.ItemName &&
                DisplayName == other.DisplayName &&
                PlayerCount == other.PlayerCount &&
                DroneCount == other.DroneCount &&
                RemainingCapacity == other.RemainingCapacity &&
                Preferred == other.Preferred;
        }
    }

    /// <summary>
    /// One power-core slot: its position, whether it is empty, the item in it with quality, and its
    /// charge.
    /// </summary>
    public sealed class DTIOPowerCoreSlotSnapshot
    {
        public readonly int SlotIndex;
        public readonly bool Empty;
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Quality;
        public readonly float ChargePercent;

        public DTIOPowerCoreSlotSnapshot(
            int slotIndex,
            bool empty,
            string itemName,
            string displayName,
            int quality,
            float chargePercent)
        {
            // A negative slot index is stored as 0. Quality is floored the same way.
            SlotIndex = Math.Max(0, slotIndex);
            Empty = empty;
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Quality = Math.Max(0, quality);
            // Charge is clamped to 0–100 like every other percent in this file.
            ChargePercent = DTIOOperationPanelContractUtility.ClampPercent(chargePercent);
        }

        /// <summary>
        /// A null argument gives false. Every field takes part, and ChargePercent uses the 0.001
        /// tolerance.
        /// </summary>
        public bool ContentEquals(DTIOPowerCoreSlotSnapshot other)
        {
            return other != null &&
                SlotIndex == other.SlotIndex &&
                Empty == other.Empty &&
                ItemName == other.ItemName &&
                DisplayName == other.DisplayName &&
                Quality == other.Quality &&
                DTIOOperationPanelContractUtility.NearlyEqual(ChargePercent, other.ChargePercent);
        }
    }

    /// <summary>
    /// One battery that could be fitted, identified by where it comes from (kind and slot) plus
    /// item type and seed, with its name, quality and charge.
    /// </summary>
    public sealed class DTIOBatteryOptionSnapshot
    {
        public readonly int SourceKind;
        public readonly int SourceSlot;
        public readonly int ItemType;
        public readonly ushort Seed;
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Quality;
        public readonly float ChargePercent;

        public DTIOBatteryOptionSnapshot(
            int sourceKind,
            int sourceSlot,
            int itemType,
            ushort seed,
            string itemName,
            string displayName,
            int quality,
            float chargePercent)
        {
            // SourceKind is stored raw and may stay negative. SourceSlot and ItemType are floored
            // at zero.
            SourceKind = sourceKind;
            SourceSlot = Math.Max(0, sourceSlot);
            ItemType = Math.Max(0, itemType);
            Seed = seed;
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Quality = Math.Max(0, quality);
            ChargePercent = DTIOOperationPanelContractUtility.ClampPercent(chargePercent);
        }

        /// <summary>
        /// Compares all eight fields, so a different seed or source slot alone makes two options
        /// unequal.
        /// </summary>
        public bool ContentEquals(DTIOBatteryOptionSnapshot other)
        {
            return other != null &&
                SourceKind == other.SourceKind &&
                SourceSlot == other.SourceSlot &&
                ItemType == other.ItemType &&
                Seed == other.Seed &&
                ItemName == other.ItemName &&
                DisplayName == other.DisplayName &&
                Quality == other.Quality &&
                DTIOOperationPanelContractUtility.NearlyEqual(ChargePercent, other.ChargePercent);
        }
    }

    /// <summary>
    /// One cargo slot, with its item, stack count, quality and a lock flag.
    /// </summary>
    public sealed class DTIOCargoSlotSnapshot
    {
        public readonly int SlotIndex;
        public readonly bool Empty;
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Count;
        public readonly int Quality;
        public readonly bool Locked;

        public DTIOCargoSlotSnapshot(
            int slotIndex,
            bool empty,
            string itemName,
            string displayName,
            int count,
            int quality,
            bool locked)
        {
            // A negative index or count is stored as 0. Empty is taken as given and is not derived
            // from Count or ItemName.
            SlotIndex = Math.Max(0, slotIndex);
            Empty = empty;
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Count = Math.Max(0, count);
            Quality = Math.Max(0, quality);
            Locked = locked;
        }

        /// <summary>
        /// Locked takes part in the comparison, so toggling a slot's lock alone counts as a change.
        /// </summary>
        public bool ContentEquals(DTIOCargoSlotSnapshot other)
        {
            return other != null &&
                SlotIndex == other.SlotIndex &&
                Empty == other.Empty &&
                ItemName == other.ItemName &&
                DisplayName == other.DisplayName &&
                Count == other.Count &&
                Quality == other.Quality &&
                Locked == other.Locked;
        }
    }

    /// <summary>
    /// Module slot data has no ContentEquals of its own. The drone snapshot compares it through
    /// ModuleSlotSequenceEquals.
    /// </summary>
    public sealed class DTIOModuleSlotSnapshot
    {
        public readonly int SlotIndex;
        public readonly bool Empty;
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Quality;

        public DTIOModuleSlotSnapshot(int slotIndex, bool empty, string itemName, string displayName, int quality)
        {
            SlotIndex = Math.Max(0, slotIndex);
            Empty = empty;
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Quality = Math.Max(0, quality);
        }
    }

    /// <summary>
    /// A module the player could install, with its quality and how many the player holds.
    /// </summary>
    public sealed class DTIOModuleOptionSnapshot
    {
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Quality;
        public readonly int PlayerCount;

        public DTIOModuleOptionSnapshot(string itemName, string displayName, int quality, int playerCount)
        {
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Quality = Math.Max(0, quality);
            PlayerCount = Math.Max(0, playerCount);
        }
    }

    /// <summary>
    /// Full state of one drone as the panel shows it: identity and appearance, health, power,
    /// weapon and ammo, cargo, modules, power cores, batteries, behaviour settings and an authority
    /// stamp. Every collection is a read-only copy made at construction.
    /// </summary>
    public sealed class DTIOTacticalDroneSnapshot
    {
        /// <summary>
        /// Avatar ids outside 0..MaxAvatarId fall back to DefaultAvatarId.
        /// </summary>
        private const int DefaultAvatarId = 0;
        private const int MaxAvatarId = 5;
        /// <summary>
        /// Colors are packed 24-bit 0xRRGGBB ints. A value outside 0..MaxColor is replaced by the
        /// matching default.
        /// </summary>
        private const int DefaultAvatarColor = 0xD9F7FF;
        private const int DefaultNameColor = 0xE6F7FF;
        private const int MaxColor = 0xFFFFFF;

        public readonly int EntityId;
        public readonly int OwnerEntityId;
        public readonly string DisplayName;
        public readonly int AvatarId;
        public readonly int AvatarColorRgb;
        public readonly int NameColorRgb;
        public readonly int IdentityRevision;
        public readonly bool Loaded;
        public readonly bool Online;
        public readonly bool Shutdown;
        public readonly bool Destroyed;
        public readonly int Health;
        public readonly int MaxHealth;
        public readonly float BatteryPercent;
        public readonly int BatteryCount;
        public readonly float EstimatedEnduranceMinutes;
        public readonly int CompatibleAmmoTotal;
        public readonly int CompatibleAmmoCapacity;
        public readonly string WeaponItemName;
        public readonly string WeaponDisplayName;
        /// <summary>
        /// Copied in the given order, with no trimming or de-duplication, unlike FreezeStrings.
        /// </summary>
        public readonly ReadOnlyCollection<string> CompatibleAmmoItems;
        public readonly int CargoOccupied;
        public readonly int CargoCapacity;
        public readonly ReadOnlyCollection<DTIOAmmoOptionSnapshot> AmmoOptions;
        public readonly ReadOnlyCollection<DTIOCargoSlotSnapshot> CargoSlots;
        public readonly ReadOnlyCollection<DTIOModuleSlotSnapshot> ModuleSlots;
        public readonly ReadOnlyCollection<DTIOModuleOptionSnapshot> ModuleOptions;
        public readonly ReadOnlyCollection<DTIOPowerCoreSlotSnapshot> PowerCoreSlots;
        public readonly ReadOnlyCollection<DTIOBatteryOptionSnapshot> BatteryOptions;
        public readonly string PreferredAmmoItemName;
        public readonly bool StartupPromptAcknowledged;
        public readonly DTIODroneAutoLootMode AutoLootMode;
        public readonly string ActivityKey;
        public readonly DTIODroneCombatPolicy CombatPolicy;
        public readonly DTIODronePanelCapability Capabilities;
        public readonly DTIOOperationPanelAuthorityStamp AuthorityStamp;
        public readonly bool AutoLootEnabled;
        public readonly DTIOLootRuleSetContract AutoLootRuleSet;

        /// <summary>
        /// Short form for callers without weapon, module, power-core, battery or auto-loot data. It
        /// forwards to the full constructor with empty weapon names, null lists (which become
        /// empty) and auto-loot disabled with no rule set. It also passes the startup prompt as
        /// acknowledged, an empty preferred ammo name and the enum's zero value for autoLootMode.
        /// </summary>
        public DTIOTacticalDroneSnapshot(
            int entityId,
            int ownerEntityId,
            string displayName,
            bool loaded,
            bool online,
            bool shutdown,
            bool destroyed,
            int health,
            int maxHealth,
            float batteryPercent,
            int batteryCount,
            float estimatedEnduranceMinutes,
            int compatibleAmmoTotal,
            int compatibleAmmoCapacity,
            int cargoOccupied,
            int cargoCapacity,
            IEnumerable<DTIOAmmoOptionSnapshot> ammoOptions,
            IEnumerable<DTIOCargoSlotSnapshot> cargoSlots,
            string activityKey,
            DTIODroneCombatPolicy combatPolicy,
            DTIODronePanelCapability capabilities,
            DTIOOperationPanelAuthorityStamp authorityStamp,
            int avatarId = DefaultAvatarId,
            int avatarColorRgb = DefaultAvatarColor,
            int nameColorRgb = DefaultNameColor,
            int identityRevision = 0)
            : this(
                entityId,
                ownerEntityId,
                displayName,
                loaded,
                online,
                shutdown,
                destroyed,
                health,
                maxHealth,
                batteryPercent,
                batteryCount,
                estimatedEnduranceMinutes,
                compatibleAmmoTotal,
                compatibleAmmoCapacity,
                string.Empty,
                string.Empty,
                null,
                cargoOccupied,
                cargoCapacity,
                ammoOptions,
                cargoSlots,
                null,
                null,
                activityKey,
                combatPolicy,
                capabilities,
                authorityStamp,
                autoLootEnabled: false,
                autoLootRuleSet: null,
                powerCoreSlots: null,
                batteryOptions: null,
                preferredAmmoItemName: string.Empty,
                startupPromptAcknowledged: true,
                autoLootMode: default(DTIODroneAutoLootMode),
                avatarId: avatarId,
                avatarColorRgb: avatarColorRgb,
                nameColorRgb: nameColorRgb,
                identityRevision: identityRevision)
        {
        }

        /// <summary>
        /// Full constructor. Every field is normalized here, so the invariants stated on the fields
        /// hold for both constructors.
        /// </summary>
        public DTIOTacticalDroneSnapshot(
            int entityId,
            int ownerEntityId,
            string displayName,
            bool loaded,
            bool online,
            bool shutdown,
            bool destroyed,
            int health,
            int maxHealth,
            float batteryPercent,
            int batteryCount,
            float estimatedEnduranceMinutes,
            int compatibleAmmoTotal,
            int compatibleAmmoCapacity,
            string weaponItemName,
            string weaponDisplayName,
            IEnumerable<string> compatibleAmmoItems,
            int cargoOccupied,
            int cargoCapacity,
            IEnumerable<DTIOAmmoOptionSnapshot> ammoOptions,
            IEnumerable<DTIOCargoSlotSnapshot> cargoSlots,
            IEnumerable<DTIOModuleSlotSnapshot> moduleSlots,
            IEnumerable<DTIOModuleOptionSnapshot> moduleOptions,
            string activityKey,
            DTIODroneCombatPolicy combatPolicy,
            DTIODronePanelCapability capabilities,
            DTIOOperationPanelAuthorityStamp authorityStamp,
            bool autoLootEnabled,
            DTIOLootRuleSetContract autoLootRuleSet,
            IEnumerable<DTIOPowerCoreSlotSnapshot> powerCoreSlots = null,
            IEnumerable<DTIOBatteryOptionSnapshot> batteryOptions = null,
            string preferredAmmoItemName = "",
            bool startupPromptAcknowledged = true,
            DTIODroneAutoLootMode autoLootMode = DTIODroneAutoLootMode.Conservative,
            int avatarId = DefaultAvatarId,
            int avatarColorRgb = DefaultAvatarColor,
            int nameColorRgb = DefaultNameColor,
            int identityRevision = 0)
        {
            EntityId = entityId;
            OwnerEntityId = ownerEntityId;
            DisplayName = displayName ?? string.Empty;
            // Example: avatarId 3 is kept, while 7 or -1 becomes 0.
            AvatarId = avatarId >= 0 && avatarId <= MaxAvatarId
                ? avatarId
                : DefaultAvatarId;
            // Example: 0x00FF00 is kept. Both -1 and 0x1000000 fall outside 0..0xFFFFFF and become
            // 0xD9F7FF. Name color works the same with its own default.
            AvatarColorRgb = avatarColorRgb >= 0 && avatarColorRgb <= MaxColor
                ? avatarColorRgb
                : DefaultAvatarColor;
            NameColorRgb = nameColorRgb >= 0 && nameColorRgb <= MaxColor
                ? nameColorRgb
                : DefaultNameColor;
            // A negative revision is stored as 0.
            IdentityRevision = Math.Max(0, identityRevision);
            Loaded = loaded;
            Online = online;
            Shutdown = shutdown;
            Destroyed = destroyed;
            // Health and MaxHealth are floored separately. Health is not capped at MaxHealth.
            Health = Math.Max(0, health);
            MaxHealth = Math.Max(0, maxHealth);
            BatteryPercent = DTIOOperationPanelContractUtility.ClampPercent(batteryPercent);
            BatteryCount = Math.Max(0, batteryCount);
            EstimatedEnduranceMinutes = Math.Max(0f, estimatedEnduranceMinutes);
            CompatibleAmmoTotal = Math.Max(0, compatibleAmmoTotal);
            CompatibleAmmoCapacity = Math.Max(0, compatibleAmmoCapacity);
            WeaponItemName = weaponItemName ?? string.Empty;
            // WeaponItemName is normalized first so this fallback never yields null.
            WeaponDisplayName = weaponDisplayName ?? WeaponItemName;
            // A null source becomes an empty list. Otherwise the items are copied as they are,
            // nulls and duplicates included, so the snapshot keeps its contents even if the
            // caller's sequence changes later.
            CompatibleAmmoItems = new ReadOnlyCollection<string>(
                new List<string>(compatibleAmmoItems ?? new string[0]));
            CargoOccupied = Math.Max(0, cargoOccupied);
            CargoCapacity = Math.Max(0, cargoCapacity);
            // The ammo and cargo helpers only copy. Nulls and duplicate entries survive, unlike
            // the drone list in FreezeDrones.
            AmmoOptions = DTIOOperationPanelContractUtility.FreezeAmmoOptions(ammoOptions);
            CargoSlots = DTIOOperationPanelContractUtility.FreezeCargoSlots(cargoSlots);
            // The module, power-core and battery lists get the same treatment: null becomes empty,
            // otherwise the items are copied verbatim.
            ModuleSlots = new ReadOnlyCollection<DTIOModuleSlotSnapshot>(
                new List<DTIOModuleSlotSnapshot>(moduleSlots ?? new DTIOModuleSlotSnapshot[0]));
            ModuleOptions = new ReadOnlyCollection<DTIOModuleOptionSnapshot>(
                new List<DTIOModuleOptionSnapshot>(moduleOptions ?? new DTIOModuleOptionSnapshot[0]));
            PowerCoreSlots = new ReadOnlyCollection<DTIOPowerCoreSlotSnapshot>(
                new List<DTIOPowerCoreSlotSnapshot>(powerCoreSlots ?? new DTIOPowerCoreSlotSnapshot[0]));
            BatteryOptions = new ReadOnlyCollection<DTIOBatteryOptionSnapshot>(
                new List<DTIOBatteryOptionSnapshot>(batteryOptions ?? new DTIOBatteryOptionSnapshot[0]));
            PreferredAmmoItemName = preferredAmmoItemName ?? string.Empty;
            StartupPromptAcknowledged = startupPromptAcknowledged;
            AutoLootMode = autoLootMode;
            // ActivityKey is made non-null so the ordinal compare in ContentEquals never sees
            // null.
            ActivityKey = activityKey ?? string.Empty;
            CombatPolicy = combatPolicy;
            Capabilities = capabilities;
            AuthorityStamp = authorityStamp;
            AutoLootEnabled = autoLootEnabled;
            // The rule set is stored by reference and may be null. ContentEquals treats two nulls
            // as equal.
            AutoLootRuleSet = autoLootRuleSet;
        }

        /// <summary>
        /// Checks every field of the snapshot. Display name and activity key are compared
        /// ordinally, and the compatible-ammo list case-insensitively. Module slots and options are
        /// compared without their DisplayName, so a display rename alone does not make two
        /// snapshots differ. For the rule set, two nulls count as equal; otherwise the left set's
        /// ContentEquals decides.
        /// </summary>
        public bool ContentEquals(DTIOTacticalDroneSnapshot other)
        {
            return other != null &&
                EntityId == other.EntityId &&
                OwnerEntityId == other.OwnerEntityId &&
                string.Equals(DisplayName, other.DisplayName, StringComparison.Ordinal) &&
                AvatarId == other.AvatarId &&
                AvatarColorRgb == other.AvatarColorRgb &&
                NameColorRgb == other.NameColorRgb &&
                IdentityRevision == other.IdentityRevision &&
                Loaded == other.Loaded &&
                Online == other.Online &&
                Shutdown == other.Shutdown &&
                Destroyed == other.Destroyed &&
                Health == other.Health &&
                MaxHealth == other.MaxHealth &&
                DTIOOperationPanelContractUtility.NearlyEqual(BatteryPercent, other.BatteryPercent) &&
                BatteryCount == other.BatteryCount &&
                DTIOOperationPanelContractUtility.NearlyEqual(
                    EstimatedEnduranceMinutes,
                    other.EstimatedEnduranceMinutes) &&
                CompatibleAmmoTotal == other.CompatibleAmmoTotal &&
                CompatibleAmmoCapacity == other.CompatibleAmmoCapacity &&
                WeaponItemName == other.WeaponItemName &&
                WeaponDisplayName == other.WeaponDisplayName &&
                StringSequenceEquals(CompatibleAmmoItems, other.CompatibleAmmoItems) &&
                CargoOccupied == other.CargoOccupied &&
                CargoCapacity == other.CargoCapacity &&
                DTIOOperationPanelContractUtility.AmmoOptionSequenceEquals(
                    AmmoOptions,
                    other.AmmoOptions) &&
                DTIOOperationPanelContractUtility.CargoSlotSequenceEquals(
                    CargoSlots,
                    other.CargoSlots) &&
                ModuleSlotSequenceEquals(ModuleSlots, other.ModuleSlots) &&
                ModuleOptionSequenceEquals(ModuleOptions, other.ModuleOptions) &&
                PowerCoreSequenceEquals(PowerCoreSlots, other.PowerCoreSlots) &&
                BatteryOptionSequenceEquals(BatteryOptions, other.BatteryOptions) &&
                PreferredAmmoItemName == other.PreferredAmmoItemName &&
                StartupPromptAcknowledged == other.StartupPromptAcknowledged &&
                AutoLootMode == other.AutoLootMode &&
                string.Equals(ActivityKey, other.ActivityKey, StringComparison.Ordinal) &&
                CombatPolicy == other.CombatPolicy &&
                Capabilities == other.Capabilities &&
                AuthorityStamp.AuthorityEquals(other.AuthorityStamp) &&
                AutoLootEnabled == other.AutoLootEnabled &&
                ((AutoLootRuleSet == null && other.AutoLootRuleSet == null) ||
                 (AutoLootRuleSet != null &&
                  AutoLootRuleSet.ContentEquals(other.AutoLootRuleSet)));
        }

        /// <summary>
        /// Order matters and case does not, so ["Ammo","Bolt"] equals ["ammo","BOLT"] but not
        /// ["Bolt","Ammo"]. Two null lists count as unequal, but the constructor never leaves these
        /// fields null.
        /// </summary>
        private static bool StringSequenceEquals(IList<string> first, IList<string> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (!string.Equals(first[i], second[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares position, emptiness, item name (case-sensitive) and quality. DisplayName is not
        /// part of the check.
        /// </summary>
        private static bool ModuleSlotSequenceEquals(
            IList<DTIOModuleSlotSnapshot> first,
            IList<DTIOModuleSlotSnapshot> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].SlotIndex != second[i].SlotIndex ||
                    first[i].Empty != second[i].Empty ||
                    first[i].ItemName != second[i].ItemName ||
                    first[i].Quality != second[i].Quality)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares item name, quality and player count only. A change confined to DisplayName is
        /// not detected.
        /// </summary>
        private static bool ModuleOptionSequenceEquals(
            IList<DTIOModuleOptionSnapshot> first,
            IList<DTIOModuleOptionSnapshot> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].ItemName != second[i].ItemName ||
                    first[i].Quality != second[i].Quality ||
                    first[i].PlayerCount != second[i].PlayerCount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same length, then each pair is compared with DTIOPowerCoreSlotSnapshot.ContentEquals in
        /// order.
        /// </summary>
        private static bool PowerCoreSequenceEquals(
            IList<DTIOPowerCoreSlotSnapshot> first,
            IList<DTIOPowerCoreSlotSnapshot> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (!first[i].ContentEquals(second[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same length, then each pair is compared with DTIOBatteryOptionSnapshot.ContentEquals in
        /// order.
        /// </summary>
        private static bool BatteryOptionSequenceEquals(
            IList<DTIOBatteryOptionSnapshot> first,
            IList<DTIOBatteryOptionSnapshot> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (!first[i].ContentEquals(second[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Fleet-wide auto-loot view: aggregate enabled state, rule consistency, scan radius, shared
    /// cargo use and the rule set.
    /// </summary>
    public sealed class DTIOTacticalAutoLootSnapshot
    {
        public readonly DTIOOperationPanelAggregateState EnabledState;
        public readonly DTIOOperationPanelRuleConsistency RuleConsistency;
        public readonly float ScanRadius;
        public readonly int SharedCargoOccupied;
        public readonly int SharedCargoCapacity;
        public readonly DTIOLootRuleSetContract RuleSet;

        public DTIOTacticalAutoLootSnapshot(
            DTIOOperationPanelAggregateState enabledState,
            DTIOOperationPanelRuleConsistency ruleConsistency,
            float scanRadius,
            int sharedCargoOccupied,
            int sharedCargoCapacity,
            DTIOLootRuleSetContract ruleSet)
        {
            EnabledState = enabledState;
            RuleConsistency = ruleConsistency;
            // A negative radius or cargo figure is stored as 0.
            ScanRadius = Math.Max(0f, scanRadius);
            SharedCargoOccupied = Math.Max(0, sharedCargoOccupied);
            SharedCargoCapacity = Math.Max(0, sharedCargoCapacity);
            // Stored by reference, and null is allowed.
            RuleSet = ruleSet;
        }

        /// <summary>
        /// The scan radius uses the 0.001 tolerance. For the rule set, two nulls count as equal;
        /// otherwise the left set's ContentEquals decides.
        /// </summary>
        public bool ContentEquals(DTIOTacticalAutoLootSnapshot other)
        {
            return other != null &&
                EnabledState == other.EnabledState &&
                RuleConsistency == other.RuleConsistency &&
                DTIOOperationPanelContractUtility.NearlyEqual(ScanRadius, other.ScanRadius) &&
                SharedCargoOccupied == other.SharedCargoOccupied &&
                SharedCargoCapacity == other.SharedCargoCapacity &&
                ((RuleSet == null && other.RuleSet == null) ||
                 (RuleSet != null && RuleSet.ContentEquals(other.RuleSet)));
        }
    }

    /// <summary>
    /// Top-level snapshot combining authority stamp, fleet telemetry, the drone list and the
    /// auto-loot view.
    /// </summary>
    public sealed class DTIOTacticalPanelSnapshot
    {
        public readonly DTIOOperationPanelAuthorityStamp AuthorityStamp;
        public readonly DTIOTacticalFleetTelemetrySnapshot FleetTelemetry;
        public readonly ReadOnlyCollection<DTIOTacticalDroneSnapshot> Drones;
        public readonly DTIOTacticalAutoLootSnapshot AutoLoot;

        public DTIOTacticalPanelSnapshot(
            DTIOOperationPanelAuthorityStamp authorityStamp,
            DTIOTacticalFleetTelemetrySnapshot fleetTelemetry,
            IEnumerable<DTIOTacticalDroneSnapshot> drones,
            DTIOTacticalAutoLootSnapshot autoLoot)
        {
            AuthorityStamp = authorityStamp;
            FleetTelemetry = fleetTelemetry;
            // After FreezeDrones the list holds no nulls, no negative ids and no repeated
            // EntityId. That is what lets FindDrone return the single match.
            Drones = DTIOOperationPanelContractUtility.FreezeDrones(drones);
            AutoLoot = autoLoot;
        }

        /// <summary>
        /// Linear scan for the drone with this EntityId. Returns null when none matches, which
        /// includes any negative id since those were dropped at construction.
        /// </summary>
        public DTIOTacticalDroneSnapshot FindDrone(int entityId)
        {
            for (int i = 0; i < Drones.Count; i++)
            {
                if (Drones[i] != null && Drones[i].EntityId == entityId)
                {
                    return Drones[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The cheaper authority and telemetry checks run before the per-drone walk, so most
        /// mismatches exit early.
        /// </summary>
        public bool ContentEquals(DTIOTacticalPanelSnapshot other)
        {
            if (other == null ||
                !AuthorityStamp.AuthorityEquals(other.AuthorityStamp) ||
                !FleetTelemetry.ContentEquals(other.FleetTelemetry) ||
                !DTIOOperationPanelContractUtility.DroneSequenceEquals(Drones, other.Drones))
            {
                return false;
            }

            // && binds tighter than ||, so this reads as (both null) or (this non-null and its
            // ContentEquals agrees).
            return AutoLoot == null && other.AutoLoot == null ||
                AutoLoot != null && AutoLoot.ContentEquals(other.AutoLoot);
        }
    }

    /// <summary>
    /// Shared helpers for building and comparing snapshots: read-only copies of sequences,
    /// order-sensitive list equality, percent clamping and float tolerance.
    /// </summary>
    internal static class DTIOOperationPanelContractUtility
    {
        /// <summary>
        /// Builds a trimmed, de-duplicated read-only list. Example: [" Ammo ", "ammo", null, "",
        /// "Bolt"] becomes ["Ammo", "Bolt"], where the first spelling wins and the case-insensitive
        /// duplicate and blanks are dropped.
        /// </summary>
        internal static ReadOnlyCollection<string> FreezeStrings(IEnumerable<string> values)
        {
            var frozen = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                foreach (string value in values)
                {
                    // Null and whitespace-only entries collapse to "" and are skipped by the
                    // length test. seen.Add is reached only for non-empty names.
                    string name = (value ?? string.Empty).Trim();
                    if (name.Length > 0 && seen.Add(name))
                    {
                        frozen.Add(name);
                    }
                }
            }

            return frozen.AsReadOnly();
        }

        /// <summary>
        /// Copies drones in order, keeping only the first snapshot for each non-negative EntityId.
        /// </summary>
        internal static ReadOnlyCollection<DTIOTacticalDroneSnapshot> FreezeDrones(
            IEnumerable<DTIOTacticalDroneSnapshot> values)
        {
            var frozen = new List<DTIOTacticalDroneSnapshot>();
            var seenEntityIds = new HashSet<int>();
            if (values != null)
            {
                foreach (DTIOTacticalDroneSnapshot value in values)
                {
                    // Example: ids [3, null, -1, 3, 7] give [3, 7]. The second 3 is discarded even
                    // if its content differs from the first.
                    if (value != null && value.EntityId >= 0 && seenEntityIds.Add(value.EntityId))
                    {
                        frozen.Add(value);
                    }
                }
            }

            return frozen.AsReadOnly();
        }

        /// <summary>
        /// A plain read-only copy. Null input gives an empty list, and null elements are kept.
        /// </summary>
        internal static ReadOnlyCollection<DTIOAmmoOptionSnapshot> FreezeAmmoOptions(
            IEnumerable<DTIOAmmoOptionSnapshot> values)
        {
            return new List<DTIOAmmoOptionSnapshot>(values ?? new DTIOAmmoOptionSnapshot[0]).AsReadOnly();
        }

        internal static ReadOnlyCollection<DTIOCargoSlotSnapshot> FreezeCargoSlots(
            IEnumerable<DTIOCargoSlotSnapshot> values)
        {
            return new List<DTIOCargoSlotSnapshot>(values ?? new DTIOCargoSlotSnapshot[0]).AsReadOnly();
        }

        /// <summary>
        /// The same list instance is equal to itself. Otherwise the lists must match in length and
        /// element by element in order. A null element matches only a null, and two non-null
        /// elements must satisfy ContentEquals.
        /// </summary>
        internal static bool AmmoOptionSequenceEquals(
            IList<DTIOAmmoOptionSnapshot> first,
            IList<DTIOAmmoOptionSnapshot> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                bool left = first[i] != null;
                bool right = second[i] != null;
                // The left && clause runs only when both sides are non-null, so ContentEquals is
                // never called on a null element.
                if (left != right || left && !first[i].ContentEquals(second[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rules as AmmoOptionSequenceEquals, applied to cargo slots.
        /// </summary>
        internal static bool CargoSlotSequenceEquals(
            IList<DTIOCargoSlotSnapshot> first,
            IList<DTIOCargoSlotSnapshot> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                bool left = first[i] != null;
                bool right = second[i] != null;
                if (left != right || left && !first[i].ContentEquals(second[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when any entry of the second list appears in the first, ignoring case. A null or
        /// empty list on either side gives false.
        /// </summary>
        internal static bool HasOverlap(IList<string> first, IList<string> second)
        {
            if (first == null || second == null || first.Count == 0 || second.Count == 0)
            {
                return false;
            }

            // The first list goes into a case-insensitive set, so each lookup from the second list
            // is a hash check rather than a scan.
            var values = new HashSet<string>(first, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < second.Count; i++)
            {
                if (values.Contains(second[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Order-sensitive and case-insensitive, like StringSequenceEquals on the drone snapshot.
        /// Unlike that one, it treats the same instance, including two nulls, as equal.
        /// </summary>
        internal static bool SequenceEquals(IList<string> first, IList<string> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                if (!string.Equals(first[i], second[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The same instance is equal to itself. Otherwise lengths must match and each position
        /// must be both null or pass DTIOTacticalDroneSnapshot.ContentEquals. A reordered drone
        /// list therefore compares as unequal.
        /// </summary>
        internal static bool DroneSequenceEquals(
            IList<DTIOTacticalDroneSnapshot> first,
            IList<DTIOTacticalDroneSnapshot> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Count; i++)
            {
                bool firstNull = first[i] == null;
                bool secondNull = second[i] == null;
                if (firstNull != secondNull || (!firstNull && !first[i].ContentEquals(second[i])))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: -3 gives 0, 42.5 stays 42.5 and 180 gives 100.
        /// </summary>
        internal static float ClampPercent(float value)
        {
            return value < 0f ? 0f : value > 100f ? 100f : value;
        }

        /// <summary>
        /// Absolute tolerance of 0.001. 50.0004 versus 50 counts as equal, while 50.002 versus 50
        /// does not.
        /// </summary>
        internal static bool NearlyEqual(float first, float second)
        {
            return Math.Abs(first - second) < 0.001f;
        }
    }
}

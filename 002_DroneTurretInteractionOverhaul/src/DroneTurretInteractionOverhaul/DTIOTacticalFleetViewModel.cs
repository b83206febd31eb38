/*
 * Immutable display records for a tactical drone panel. Each constructor normalizes its input
 * once, so readers never need their own checks: null strings become empty, counts, indexes and
 * qualities are raised to at least zero, and a charge fraction is clamped into 0..1. The fleet row
 * is a struct with its own field-by-field comparison. The other records are sealed classes with
 * readonly fields.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Fleet summary row with six preformatted strings. A default instance skips the constructor,
    /// so its fields are null rather than empty.
    /// </summary>
    public struct DTIOTacticalFleetViewModel
    {
        public readonly string Link;
        public readonly string Ping;
        public readonly string Units;
        public readonly string Draw;
        public readonly string Endurance;
        public readonly string AverageBattery;

        public DTIOTacticalFleetViewModel(string link, string ping, string units,
            string draw, string endurance, string averageBattery)
        {
            Link = link ?? string.Empty; Ping = ping ?? string.Empty; Units = units ?? string.Empty;
            Draw = draw ?? string.Empty; Endurance = endurance ?? string.Empty; AverageBattery = averageBattery ?? string.Empty;
        }
        /// <summary>
        /// Compares all six strings with ordinal, case-sensitive ==. A default instance (null
        /// fields) does not equal a constructed one whose fields are empty strings.
        /// </summary>
        public bool ContentEquals(DTIOTacticalFleetViewModel other)
        {
            return Link == other.Link && Ping == other.Ping && Units == other.Units && Draw == other.Draw && Endurance == other.Endurance && AverageBattery == other.AverageBattery;
        }
    }

    /// <summary>
    /// One selectable ammo type. Counts and capacity are kept non-negative, and droneCount and
    /// preferred are optional with defaults of 0 and false.
    /// </summary>
    public sealed class DTIOAmmoOptionViewModel
    {
        public readonly string ItemName;
        public readonly string Label;
        public readonly int PlayerCount;
        public readonly int RemainingCapacity;
        public readonly bool Selected;
        public readonly int DroneCount;
        public readonly bool Preferred;
        public DTIOAmmoOptionViewModel(string itemName, string label, int playerCount,
            int remainingCapacity, bool selected, int droneCount = 0, bool preferred = false)
        {
            ItemName = itemName ?? string.Empty; Label = label ?? string.Empty;
            // Negative counts collapse to zero. For example, a playerCount of -3 is stored as 0,
            // so a label can print counts without sign handling.
            PlayerCount = Math.Max(0, playerCount); RemainingCapacity = Math.Max(0, remainingCapacity);
            Selected = selected; DroneCount = Math.Max(0, droneCount); Preferred = preferred;
        }
    }

    /// <summary>
    /// One power-core slot, with its charge held as a fraction.
    /// </summary>
    public sealed class DTIOPowerCoreSlotViewModel
    {
        public readonly int SlotIndex;
        public readonly string Label;
        public readonly bool Empty;
        public readonly bool Selected;
        public readonly float ChargePercent;
        public DTIOPowerCoreSlotViewModel(int slotIndex, string label, bool empty, bool selected, float chargePercent)
        {
            SlotIndex = Math.Max(0, slotIndex); Label = label ?? string.Empty;
            // Charge is clamped into 0..1 by Max(0, Min(1, x)). An input of 1.4 becomes 1, and
            // -0.2 becomes 0.
            Empty = empty; Selected = selected; ChargePercent = Math.Max(0f, Math.Min(1f, chargePercent));
        }
    }

    /// <summary>
    /// One battery the player could supply, identified by where it sits and by its item type and
    /// seed.
    /// </summary>
    public sealed class DTIOBatteryOptionViewModel
    {
        public readonly int SourceKind;
        public readonly int SourceSlot;
        public readonly int ItemType;
        public readonly ushort Seed;
        public readonly string Label;
        public readonly bool Selected;
        public DTIOBatteryOptionViewModel(int sourceKind, int sourceSlot, int itemType,
            ushort seed, string label, bool selected)
        {
            // SourceKind is stored as given. The slot and item type are floored at zero.
            SourceKind = sourceKind; SourceSlot = Math.Max(0, sourceSlot); ItemType = Math.Max(0, itemType);
            Seed = seed; Label = label ?? string.Empty; Selected = selected;
        }
    }

    /// <summary>
    /// One cargo slot, with empty and locked flags.
    /// </summary>
    public sealed class DTIOCargoSlotViewModel
    {
        public readonly int SlotIndex;
        public readonly string Label;
        public readonly bool Empty;
        public readonly bool Locked;
        public DTIOCargoSlotViewModel(int slotIndex, string label, bool empty, bool locked)
        {
            SlotIndex = Math.Max(0, slotIndex); Label = label ?? string.Empty; Empty = empty; Locked = locked;
        }
    }

    /// <summary>
    /// One installed-module slot. Quality is floored at zero.
    /// </summary>
    public sealed class DTIOModuleSlotViewModel
    {
        public readonly int SlotIndex;
        public readonly string Label;
        public readonly string ItemName;
        public readonly bool Empty;
        public readonly int Quality;
        public DTIOModuleSlotViewModel(int slotIndex, string label, string itemName, bool empty, int quality)
        {
            SlotIndex = Math.Max(0, slotIndex); Label = label ?? string.Empty;
            ItemName = itemName ?? string.Empty; Empty = empty; Quality = Math.Max(0, quality);
        }
    }

    /// <summary>
    /// One module the player holds, with its quality and how many the player has.
    /// </summary>
    public sealed class DTIOModuleOptionViewModel
    {
        public readonly string ItemName;
        public readonly string Label;
        public readonly int Quality;
        public readonly int PlayerCount;
        public DTIOModuleOptionViewModel(string itemName, string label, int quality, int playerCount)
        {
            ItemName = itemName ?? string.Empty; Label = label ?? string.Empty;
            Quality = Math.Max(0, quality); PlayerCount = Math.Max(0, playerCount);
        }
    }

    /// <summary>
    /// One loot category toggle, keyed by a token string.
    /// </summary>
    public sealed class DTIOLootCategoryViewModel
    {
        public readonly string Token;
        public readonly string Label;
        public readonly bool Enabled;
        public DTIOLootCategoryViewModel(string token, string label, bool enabled)
        {
            Token = token ?? string.Empty; Label = label ?? string.Empty; Enabled = enabled;
        }
    }

    /// <summary>
    /// One item from a loot search, flagged as included and/or blacklisted.
    /// </summary>
    public sealed class DTIOLootSearchResultViewModel
    {
        public readonly string ItemName;
        public readonly string Label;
        public readonly bool Included;
        public readonly bool Blacklisted;
        public DTIOLootSearchResultViewModel(string itemName, string label, bool included, bool blacklisted)
        {
            ItemName = itemName ?? string.Empty; Label = label ?? string.Empty;
            Included = included; Blacklisted = blacklisted;
        }
    }

    /// <summary>
    /// One routing line of a loot rule, marking whether it blocks and whether it targets a
    /// category.
    /// </summary>
    public sealed class DTIOLootRuleRouteViewModel
    {
        public readonly string Label;
        public readonly bool Blocked;
        public readonly bool Category;
        public DTIOLootRuleRouteViewModel(string label, bool blocked, bool category)
        {
            Label = label ?? string.Empty; Blocked = blocked; Category = category;
        }
    }
}

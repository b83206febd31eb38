/*
 * Declares the value sets used for drone airspace navigation: the result of checking a line of
 * fire to a target, the progress of building an airspace, and the kind of boundary met. The first
 * three are byte-sized states that exclude one another.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOAimSolutionState : byte
    {
        Invalid,
        OutOfRange,
        Clear,
        ClearableObstacle,
        ClosedDoor,
        OpenDoorBlocked,
        SolidBlocked,
        NoTargetCollider,
    }

    internal enum DTIOAirspaceBuildState : byte
    {
        Pending,
        Ready,
        PartialBudget,
        Failed,
    }

    internal enum DTIOAirspaceBoundaryKind : byte
    {
        Solid,
        Glass,
        AuthorizedDoor,
        UnauthorizedDoor,
        PhysicalDoorBlock,
        PartialShape,
        TooNarrow,
        Hazard,
        UnityCollider,
        Unknown,
        OutsideRadius,
        OutsideBudget,
        InvalidData,
        Portal,
    }

    /// <summary>
    /// These are bit flags in a ushort, so one cell can combine several. Open | Water is 3, and
    /// bits 11 to 15 are unused.
    /// </summary>
    [System.Flags]
    internal enum DTIOAirspaceCellFlags : ushort
    {
        None = 0,
        Open = 1 << 0,
        Water = 1 << 1,
        Partial = 1 << 2,
        PlayerStandable = 1 << 3,
        DroneClear = 1 << 4,
        Hazard = 1 << 5,
        UnityObstacle = 1 << 6,
        Unknown = 1 << 7,
        PlayerPortalTransit = 1 << 8,
        Portal = 1 << 9,
        TruncatedBySafetyBudget = 1 << 10,
    }
}

/*
 * Declares the shared vocabulary for airspace route planning: byte-backed enums for portal, cell,
 * route, segment and door-traversal states, plus four interfaces. The interfaces divide the work
 * into reading the world, judging legality for a movement profile, resolving portal access, and
 * planning a route. TryPlan takes an owner view, request, movement profile and budget, and returns
 * a route state with a proof and diagnostics through out parameters. A profile reports a cost for
 * each legal open-neighbor step or portal it allows.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOAirspacePortalState : byte
    {
        Open,
        ConditionalOpen,
        Blocked,
        PhysicalBlocked,
        UnknownHardBoundary
    }

    /// <summary>
    /// OutsideRadius and OutsideBudget also appear in DTIOAirspaceRouteState but at different
    /// numbers (here 5 and 6, there 3 and 4), so casting between the two enums does not keep names.
    /// </summary>
    internal enum DTIOAirspaceCellState : byte
    {
        Unmapped,
        Open,
        Portal,
        Blocked,
        UnknownHardBoundary,
        OutsideRadius,
        OutsideBudget
    }

    internal enum DTIOAirspaceMovementProfileKind : byte
    {
        Player,
        Drone
    }

    internal enum DTIOAirspaceRouteState : byte
    {
        Approved,
        Pending,
        Rejected,
        OutsideRadius,
        OutsideBudget,
        Unmapped,
        StaleRevision,
        NoStart,
        NoGoal,
        NoRoute,
        NotCommitted
    }

    internal enum DTIOAirspaceRouteTaskKind : byte
    {
        CombatPursuit,
        SleeperRaid,
        FollowOwner
    }

    internal enum DTIOAirspaceRouteSegmentKind : byte
    {
        Open,
        Vertical,
        ConditionalPortal
    }

    internal interface IDTIOAirspaceMovementProfile
    {
        DTIOAirspaceMovementProfileKind Kind
        {
            get;
        }

        bool IsCellLegal(DTIOAirspaceCell cell);

        bool IsOpenNeighborLegal(DTIOAirspaceCell from, DTIOAirspaceCell to, byte direction, out float cost);

        bool IsPortalLegal(DTIOAirspacePortalDescriptor portal, DTIOAirspacePortalState portalState, out float cost);
    }

    internal interface IDTIOAirspaceWorldReader
    {
        /// <summary>
        /// The previous anchor is nullable so a search can run with no earlier anchor to stay near.
        /// </summary>
        bool TryFindStableAnchor(World world, EntityPlayer owner, Vector3? previousAnchorWorld, out Vector3i anchorCell, out string diagnostics);

        /// <summary>
        /// Takes both drone and player sizes, so one sample can serve either profile kind.
        /// </summary>
        DTIOAirspaceCellSample SampleCell(World world, Vector3i position, float droneRadius, float playerRadius, float playerHeight);

        bool IsDroneEdgeClear(World world, Vector3 startWorld, Vector3 endWorld, float droneRadius, out DTIOAirspaceBoundaryKind rejectionKind, out string diagnostics);
    }

    internal interface IDTIOAirspaceRoutePlanner
    {
        DTIOAirspaceRouteState TryPlan(DTIOAirspaceOwnerView ownerView, DTIOAirspaceRouteRequest request, IDTIOAirspaceMovementProfile movementProfile, DTIOAirspaceBudget budget, out DTIOAirspaceRouteProof proof, out string diagnostics);
    }

    internal interface IDTIOPortalCapabilityResolver
    {
        bool TryDescribePortal(World world, Vector3i traversalCell, BlockValue blockValue, out DTIOAirspacePortalBuildDescriptor descriptor);

        DTIOAirspacePortalState ResolveOwnerAccess(World world, EntityPlayer owner, DTIOAirspacePortalDescriptor descriptor, out string diagnostics);
    }

    internal enum DTIODoorTraversalExecutionState : byte
    {
        Clear,
        Approaching,
        Opening,
        Waiting,
        Blocked,
        Traversing,
        Bypassing
    }
}

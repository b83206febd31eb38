/*
 * Filters A* pathfinding so that only nodes inside a sphere around a local center, allowed by an
 * optional topology snapshot, and passing door rules are traversable. CanTraverse and
 * CanTraverseConnection both apply the sphere and topology gates first, then door checks, then
 * defer to the game's no-break provider, which also supplies every traversal cost. Door checks
 * resolve a block to its door and accept open doors, but reject closed powered doors, doors
 * needing lockpicking, and locked doors the owner may not use; the bypass flag lets the last two
 * through. Recorded rejections bump counters and a reason string that GetDiagnostics reports.
 */
using Pathfinding;
using UnityEngine;

namespace DroneTurretInteractionOverhaul;

internal sealed class DTIOPlayerNavigationTraversalProvider : ITraversalProvider
{
    /// <summary>
    /// Compared against both GraphNode.Tag and connection.tag to mark door nodes and door
    /// connections.
    /// </summary>
    private const uint DoorNodeTag = 3;
    private readonly World world;
    private readonly Vector3 centerLocal;
    /// <summary>
    /// Added to graph-local node positions to reach world coordinates for block lookups;
    /// centerLocal is already in node space, so IsInside needs no offset.
    /// </summary>
    private readonly Vector3 originAtCreation;
    /// <summary>
    /// Squared so IsInside can compare sqrMagnitude directly: radius 10 gives 100, and a node at
    /// local offset (6,0,8) has sqrMagnitude 100, so it counts as inside.
    /// </summary>
    private readonly float radiusSq;
    private readonly PlatformUserIdentifierAbs ownerUserId;
    private readonly bool bypassUnauthorizedLockedDoors;
    private readonly GamePath.TraversalProviderNoBreak noBreakProvider = new GamePath.TraversalProviderNoBreak();
    /// <summary>
    /// Replaceable through SetTopologySnapshot; null turns topology filtering off rather than
    /// blocking.
    /// </summary>
    private DTIOPlayerTopologySnapshot topologySnapshot;
    /// <summary>
    /// These counters only grow for the life of the instance; nothing here resets them.
    /// </summary>
    private int lockedDoorRejectCount;
    private int lockpickDoorRejectCount;
    private int poweredDoorRejectCount;
    private int unresolvedDoorRejectCount;
    private int doorEvaluationErrorCount;
    private string lastDoorRejection = "none";

    /// <summary>
    /// Same as the full constructor with bypass off, so locked and lockpick doors are rejected.
    /// </summary>
    internal DTIOPlayerNavigationTraversalProvider(World world, Vector3 centerLocal, Vector3 originAtCreation, float radius, PlatformUserIdentifierAbs ownerUserId, DTIOPlayerTopologySnapshot topologySnapshot)
        : this(world, centerLocal, originAtCreation, radius, ownerUserId, topologySnapshot, false)
    {
    }

    internal DTIOPlayerNavigationTraversalProvider(World world, Vector3 centerLocal, Vector3 originAtCreation, float radius, PlatformUserIdentifierAbs ownerUserId, DTIOPlayerTopologySnapshot topologySnapshot, bool bypassUnauthorizedLockedDoors)
    {
        this.world = world;
        this.centerLocal = centerLocal;
        this.originAtCreation = originAtCreation;
        this.ownerUserId = ownerUserId;
        this.topologySnapshot = topologySnapshot;
        this.bypassUnauthorizedLockedDoors = bypassUnauthorizedLockedDoors;
        radiusSq = radius * radius;
    }

    internal void SetTopologySnapshot(DTIOPlayerTopologySnapshot topologySnapshot)
    {
        this.topologySnapshot = topologySnapshot;
    }

    public bool CanTraverseConnection(Path path, Connection connection)
    {
        GraphNode sourceNode = connection.node;

        // Passes -1 as the grid direction because a connection carries no grid direction.
        if (sourceNode == null || !IsInside(sourceNode) || !CanTraverseTopology(sourceNode, -1))
        {
            return false;
        }

        // A tagged connection with a door payload is decided by the door alone, skipping both the
        // door-node check and the no-break provider.
        if (connection.tag == DoorNodeTag && connection.payload is TEFeatureDoor doorFeature)
        {
            return CanTraverseDoorFeature(doorFeature, true);
        }

        return CanTraverseDoorNode(sourceNode)
            && noBreakProvider.CanTraverseConnection(path, connection);
    }

    public bool CanTraverse(Path path, GraphNode node, int gridDirection)
    {
        // Short-circuit order keeps the block lookup for doors from running on nodes outside the
        // sphere or refused by topology.
        return node != null
            && IsInside(node)
            && CanTraverseTopology(node, gridDirection)
            && CanTraverseDoorNode(node)
            && noBreakProvider.CanTraverse(path, node, gridDirection);
    }

    public uint GetTraversalCost(Path path, GraphNode node)
    {
        return noBreakProvider.GetTraversalCost(path, node);
    }

    internal string GetDiagnostics()
    {
        // The total is the sum of the five separate counters.
        return "doorRejected=" + (lockedDoorRejectCount + lockpickDoorRejectCount + poweredDoorRejectCount + unresolvedDoorRejectCount + doorEvaluationErrorCount)
            + " locked=" + lockedDoorRejectCount
            + " lockpick=" + lockpickDoorRejectCount
            + " poweredClosed=" + poweredDoorRejectCount
            + " unresolved=" + unresolvedDoorRejectCount
            + " evaluationError=" + doorEvaluationErrorCount
            + " lastDoorRejection={" + lastDoorRejection + "} "
            + (topologySnapshot == null ? "topologySnapshot=missing" : topologySnapshot.GetDiagnostics());
    }

    /// <summary>
    /// Counts only lockpick and locked-unauthorized rejections; closed powered doors, unresolved
    /// doors and evaluation errors are excluded.
    /// </summary>
    internal int LockedDoorBarrierCount => lockedDoorRejectCount + lockpickDoorRejectCount;

    private bool IsInside(GraphNode node)
    {
        // The node's integer position is cast to Vector3 before subtracting the center.
        Vector3 delta = (Vector3)node.position - centerLocal;
        return delta.sqrMagnitude <= radiusSq;
    }

    private bool CanTraverseTopology(GraphNode node, int gridDirection)
    {
        return topologySnapshot == null || topologySnapshot.CanTraverse(node, gridDirection);
    }

    private bool CanTraverseDoorNode(GraphNode node)
    {
        // Nodes without the door tag pass this check unconditionally.
        if (node.Tag != DoorNodeTag)
        {
            return true;
        }

        try
        {
            // Local position plus originAtCreation gives a world position, which is then converted
            // to the containing block.
            Vector3i blockPosition = World.worldToBlockPos((Vector3)node.position + originAtCreation);
            return CanTraverseDoorBlock(blockPosition, world.GetBlock(blockPosition), true);
        }
        catch
        {
            // Any exception blocks the node and counts as an evaluation error, but leaves
            // lastDoorRejection unchanged.
            doorEvaluationErrorCount++;
            return false;
        }
    }

    private bool CanTraverseDoorFeature(TEFeatureDoor doorFeature, bool recordRejection)
    {
        if (doorFeature == null)
        {
            if (recordRejection)
            {
                unresolvedDoorRejectCount++;
                lastDoorRejection = "reason=null-feature ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        try
        {
            Vector3i featurePosition = doorFeature.ToWorldPos();
            return CanTraverseDoorBlock(featurePosition, world.GetBlock(featurePosition), recordRejection);
        }
        catch
        {
            if (recordRejection)
            {
                doorEvaluationErrorCount++;
                lastDoorRejection = "reason=feature-evaluation-error ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }
    }

    /// <summary>
    /// Applies the same door rules without touching counters or the rejection string, and returns
    /// false on any exception; the block is resolved here and resolved again inside
    /// CanTraverseDoorBlock.
    /// </summary>
    internal bool IsAuthorizedDoorBlock(Vector3i blockPosition, BlockValue blockValue)
    {
        try
        {
            if (!TryResolveDoorBlock(blockPosition, blockValue, out Vector3i resolvedPosition, out BlockValue resolvedValue))
            {
                return false;
            }

            return CanTraverseDoorBlock(resolvedPosition, resolvedValue, false);
        }
        catch
        {
            return false;
        }
    }

    private bool CanTraverseDoorBlock(Vector3i blockPosition, BlockValue blockValue, bool recordRejection)
    {
        if (!TryResolveDoorBlock(blockPosition, blockValue, out Vector3i resolvedPosition, out BlockValue resolved))
        {
            if (recordRejection)
            {
                unresolvedDoorRejectCount++;
                lastDoorRejection = "reason=unresolved block=" + blockPosition
                    + " blockName=" + GetBlockName(blockValue)
                    + " ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        // Powered doors are judged only by the open bit in their meta; lock state and the bypass
        // flag are never consulted for them.
        if (resolved.Block is BlockPoweredDoor)
        {
            if (BlockPoweredDoor.IsDoorOpen(resolved.meta))
            {
                return true;
            }

            if (recordRejection)
            {
                poweredDoorRejectCount++;
                lastDoorRejection = "reason=powered-closed block=" + resolvedPosition
                    + " blockName=" + GetBlockName(resolved)
                    + " isLocked=unknown userAllowed=unknown ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        // The out arguments overwrite resolvedPosition and resolved, so later messages report the
        // composite door's position and block.
        if (!DTIODoorTraversalAuthority.TryGetCompositeDoor(world, resolvedPosition, resolved, out resolvedPosition, out resolved, out TileEntityComposite composite, out TEFeatureDoor doorFeature))
        {
            if (recordRejection)
            {
                unresolvedDoorRejectCount++;
                lastDoorRejection = "reason=composite-unresolved block=" + resolvedPosition
                    + " blockName=" + GetBlockName(resolved)
                    + " ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        // An open door passes before any lock or lockpick state is read.
        if (doorFeature.IsOpen())
        {
            return true;
        }

        // Lockpick state is checked ahead of the lockable feature, so a door needing lockpicking
        // is counted as lockpick even when it is also locked.
        if (composite.TryGetSelfOrFeature<TEFeatureLockPickable>(out TEFeatureLockPickable lockPickable)
            && lockPickable != null
            && lockPickable.NeedsLockpicking())
        {
            if (bypassUnauthorizedLockedDoors)
            {
                return true;
            }

            if (recordRejection)
            {
                lockpickDoorRejectCount++;
                lastDoorRejection = "reason=lockpick-required block=" + resolvedPosition
                    + " blockName=" + GetBlockName(resolved)
                    + " isLocked=unknown userAllowed=unknown ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        bool isLocked = composite.TryGetSelfOrFeature<TEFeatureLockable>(out TEFeatureLockable lockable)
            && lockable != null
            && lockable.IsLocked();
        // False whenever the door is unlocked, and also false when no owner is known, so a locked
        // door with a null owner is treated as unauthorized.
        bool isUserAllowed = isLocked
            && ownerUserId != null
            && lockable.IsUserAllowed(ownerUserId);

        if (isLocked && !isUserAllowed)
        {
            if (bypassUnauthorizedLockedDoors)
            {
                return true;
            }

            if (recordRejection)
            {
                lockedDoorRejectCount++;
                lastDoorRejection = "reason=locked-unauthorized block=" + resolvedPosition
                    + " blockName=" + GetBlockName(resolved)
                    + " isLocked=" + isLocked
                    + " userAllowed=" + isUserAllowed
                    + " ownerResolved=" + (ownerUserId != null);
            }

            return false;
        }

        // A closed door that is neither lockpick-required nor locked against the owner is
        // traversable.
        return true;
    }

    private bool TryResolveDoorBlock(Vector3i blockPosition, BlockValue blockValue, out Vector3i resolvedPosition, out BlockValue resolvedValue)
    {
        return DTIODoorTraversalAuthority.TryResolveDoorBlock(world, blockPosition, blockValue, out resolvedPosition, out resolvedValue);
    }

    private static string GetBlockName(BlockValue blockValue)
    {
        Block block = blockValue.Block;
        // A missing Block yields the text "null" so diagnostic strings never fail on it.
        return block == null ? "null" : block.GetBlockName();
    }
}

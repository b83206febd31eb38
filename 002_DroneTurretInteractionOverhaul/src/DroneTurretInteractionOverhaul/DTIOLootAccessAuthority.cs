/*
 * Decides whether a drone may treat a fixed container as reachable by its owner, recording every
 * step in a DTIOLootAccessEvidence and logging it. EvaluateFixedContainer scans up to 32 cells
 * around the container: four vertical levels times eight horizontal neighbours. A cell is a
 * standing place when it and the cell above are open and it has a floor. A standing place becomes
 * an access point only if IsInteractionCorridorOpen finds a clear sight line to the container. The
 * nearest eight access points go to DTIOPlayerReachabilityFieldRuntime, and a Blocked result is
 * compared with a second query that ignores locked doors, to tell a locked room apart from
 * terrain. LogDecision shares the DecisionLogs dictionary to drop repeated lines, and Clear
 * empties it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// The single, player-relative decision path for a fixed container access context. It evaluates
    /// standing places, interaction corridors and player reachability (including a locked-door
    /// comparison) instead of maintaining access logic at each call site.
    /// </summary>
    public static class DTIOLootAccessAuthority
    {
        /// <summary>
        /// Tag written at the start of every log line so the lines from this decision path can be
        /// grouped.
        /// </summary>
        public const string EvidenceSession = "DTIO-LOOT-ACCESS-AUTHORITY-1.1.31-20260719";

        /// <summary>
        /// The four edge neighbours followed by the four corner neighbours of the container cell.
        /// </summary>
        private static readonly Vector3i[] HorizontalOffsets =
        {
            new Vector3i(1,0,0), new Vector3i(-1,0,0), new Vector3i(0,0,1), new Vector3i(0,0,-1),
            new Vector3i(1,0,1), new Vector3i(1,0,-1), new Vector3i(-1,0,1), new Vector3i(-1,0,-1)
        };
        /// <summary>
        /// Levels are scanned in this order: same level, one and two below, then one above.
        /// Together with the horizontal order, this decides which corridor blocker is kept as the
        /// fallback.
        /// </summary>
        private static readonly int[] VerticalOffsets = { 0, -1, -2, 1 };
        /// <summary>
        /// Fractions of a block height at which the container cell is sampled; one clear sample is
        /// enough.
        /// </summary>
        private static readonly float[] InteractionTargetHeights = { 0.25f, 0.5f, 0.75f };
        /// <summary>
        /// Cap on how many of the nearest access points are passed to the reachability queries.
        /// </summary>
        private const int MaximumAccessPoints = 8;
        /// <summary>
        /// Seconds during which an unchanged decision for the same drone and container is not
        /// logged again.
        /// </summary>
        private const float DecisionRepeatSeconds = 8f;

        public static DTIOPlayerReachabilityState EvaluateFixedContainer(
            EntityPlayer owner,
            Vector3i blockPosition,
            int droneEntityId,
            out DTIOLootAccessEvidence evidence)
        {
            // The evidence starts as Blocked with an invalid-context reason, so the early return
            // below reports exactly that.
            evidence = new DTIOLootAccessEvidence
            {
                State = DTIOPlayerReachabilityState.Blocked,
                Reason = "invalid-context",
                BlockPosition = blockPosition,
                DroneEntityId = droneEntityId,
                OwnerEntityId = owner != null ? owner.entityId : -1
            };
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || owner.IsDead() || world == null)
            {
                LogDecision(evidence);
                return evidence.State;
            }

            List<Vector3> accessPoints = new List<Vector3>();
            Vector3i fallbackBlocker = Vector3i.zero;
            string fallbackBlockerName = string.Empty;
            for (int verticalIndex = 0; verticalIndex < VerticalOffsets.Length; verticalIndex++)
            {
                int verticalOffset = VerticalOffsets[verticalIndex];
                for (int offsetIndex = 0; offsetIndex < HorizontalOffsets.Length; offsetIndex++)
                {
                    Vector3i horizontal = HorizontalOffsets[offsetIndex];
                    // Example: container at (10,5,10), offset (1,0,0) at level -1 gives body
                    // (11,4,10) and head (11,5,10); the floor is then checked at (11,3,10).
                    Vector3i body = blockPosition + new Vector3i(horizontal.x, verticalOffset, horizontal.z);
                    Vector3i head = body + Vector3i.up;
                    if (!IsStandingSpaceOpen(world, body) || !IsStandingSpaceOpen(world, head) || !HasFloorSupport(world, body))
                    {
                        continue;
                    }

                    evidence.StandingCandidateCount++;
                    // The candidate is the centre of the body cell, just above its floor: for body
                    // (11,4,10) that is (11.5,4.05,10.5).
                    Vector3 candidate = body.ToVector3() + new Vector3(0.5f, 0.05f, 0.5f);
                    Vector3i corridorBlocker;
                    string corridorBlockerName;
                    if (!IsInteractionCorridorOpen(world, candidate, blockPosition, out corridorBlocker, out corridorBlockerName))
                    {
                        // Only the first corridor blocker found in scan order is kept, so later
                        // failures do not overwrite the reported blocker.
                        if (string.IsNullOrEmpty(fallbackBlockerName))
                        {
                            fallbackBlocker = corridorBlocker;
                            fallbackBlockerName = corridorBlockerName;
                        }
                        continue;
                    }
                    evidence.CorridorCandidateCount++;
                    accessPoints.Add(candidate);
                }
            }

            // Orders access points nearest to the owner first; comparing squared distances gives
            // the same order without square roots.
            accessPoints.Sort((left, right) =>
            {
                Vector3 leftDelta = left - owner.position;
                float leftSqr = leftDelta.sqrMagnitude;
                return leftSqr.CompareTo((right - owner.position).sqrMagnitude);
            });
            // After sorting, this keeps only the eight nearest points; StandingCandidateCount and
            // CorridorCandidateCount still count every candidate found.
            if (accessPoints.Count > MaximumAccessPoints)
            {
                accessPoints.RemoveRange(MaximumAccessPoints, accessPoints.Count - MaximumAccessPoints);
            }

            if (evidence.StandingCandidateCount == 0)
            {
                // A sealed storage box has no standing place. The drone or ghost is the bounded
                // interaction vantage; waiting for a player-standable field would make every
                // direct container-only POI look like a missing loot vulnerability.
                evidence.State = DTIOPlayerReachabilityState.Reachable;
                evidence.Reason = "direct-ghost-no-standing-bypass";
                // The reported access point is the container cell's centre, for example
                // (10.5,5.5,10.5) for a block at (10,5,10).
                evidence.ReachableAccessPoint = blockPosition.ToVector3() + Vector3.one * 0.5f;
                LogDecision(evidence);
                return evidence.State;
            }
            if (accessPoints.Count == 0)
            {
                // Only treat a terrain door/blocker as transparent in direct container mode. A
                // positive locked-room result below must still remain Blocked.
                evidence.State = DTIOPlayerReachabilityState.Reachable;
                evidence.Reason = "direct-ghost-corridor-bypass";
                evidence.ReachableAccessPoint = blockPosition.ToVector3() + Vector3.one * 0.5f;
                // Standing places exist but every sight line was blocked, so the first blocker is
                // recorded for the log.
                evidence.BlockerPosition = fallbackBlocker;
                evidence.BlockerName = fallbackBlockerName;
                LogDecision(evidence);
                return evidence.State;
            }

            Vector3 reachable;
            // First query: can the owner reach any of the access points with locked doors counted
            // as barriers.
            evidence.State = DTIOPlayerReachabilityFieldRuntime.QueryAnyForLoot(owner, accessPoints, out reachable);
            evidence.ReachableAccessPoint = reachable;
            if (evidence.State == DTIOPlayerReachabilityState.Blocked)
            {
                Vector3 bypassReachable;
                // Second query: the same access points, with locked doors ignored.
                DTIOPlayerReachabilityState lockBypass = DTIOPlayerReachabilityFieldRuntime.QueryAnyIgnoringLockedDoorsForLoot(
                    owner, accessPoints, out bypassReachable);
                evidence.LockBypassState = lockBypass;
                // Reachable only once locked doors are ignored means the container sits behind
                // them, so the state stays Blocked with a locked-room reason.
                if (lockBypass == DTIOPlayerReachabilityState.Reachable)
                {
                    int barrierCount;
                    // The barrier count only feeds the log; the decision above does not depend on
                    // it.
                    DTIOPlayerReachabilityFieldRuntime.TryGetLockedDoorBarrierCount(owner, out barrierCount);
                    evidence.LockedDoorBarrierCount = barrierCount;
                    evidence.Reason = "locked-room-no-alternate-route";
                }
                else if (lockBypass == DTIOPlayerReachabilityState.Pending || lockBypass == DTIOPlayerReachabilityState.Unknown)
                {
                    // A strict blocker profile needs a committed baseline. Never convert transient
                    // nav uncertainty into a drone-range lockpick or container-reveal transition.
                    evidence.State = lockBypass;
                    // Example: a Pending comparison yields state Pending and reason
                    // "locked-room-comparison-pending".
                    evidence.Reason = "locked-room-comparison-" + lockBypass.ToString().ToLowerInvariant();
                }
                else
                {
                    // Any other comparison result, such as Blocked again, means locked doors are
                    // not what stands in the way, so the nearest access point is granted as a
                    // terrain bypass.
                    evidence.State = DTIOPlayerReachabilityState.Reachable;
                    evidence.ReachableAccessPoint = accessPoints[0];
                    evidence.Reason = "direct-ghost-terrain-bypass";
                }
            }
            else
            {
                // Example: a first query returning Unknown gives reason
                // "locked-room-check-unknown" and the state stays Unknown.
                evidence.Reason = evidence.State == DTIOPlayerReachabilityState.Reachable
                    ? "authorized-no-locked-room"
                    : "locked-room-check-" + evidence.State.ToString().ToLowerInvariant();
            }
            DTIOPlayerReachabilityState fieldState;
            int fieldNodeCount;
            Vector3 fieldCanonical;
            float fieldAge;
            // Only the node count and field age are copied into the evidence, for the log line.
            if (DTIOPlayerReachabilityFieldRuntime.TryGetDiagnostics(owner, out fieldState, out fieldNodeCount, out fieldCanonical, out fieldAge))
            {
                evidence.FieldNodeCount = fieldNodeCount;
                evidence.FieldAgeSeconds = fieldAge;
            }
            LogDecision(evidence);
            return evidence.State;
        }

        /// <summary>
        /// Forgets all logged fingerprints, so the next decision for every drone and container pair
        /// logs at once.
        /// </summary>
        public static void Clear()
        {
            DecisionLogs.Clear();
        }

        /// <summary>
        /// Trace a loot sight line from an access point's eye height to the lower, middle and
        /// upper samples of the container's canonical block. A hit on the container block itself
        /// counts as open; walls, terrain and every other block on the path block it.
        /// </summary>
        private static bool IsInteractionCorridorOpen(
            World world,
            Vector3 accessPoint,
            Vector3i blockPosition,
            out Vector3i blockerPosition,
            out string blockerName)
        {
            blockerPosition = Vector3i.zero;
            blockerName = string.Empty;
            // The eye sits 1.35 above the access point, which is itself 0.05 above the floor.
            Vector3 eye = accessPoint + new Vector3(0f, 1.35f, 0f);
            // Returns true at the first clear height. On failure, the blocker outputs hold the hit
            // from the last height sampled.
            for (int heightIndex = 0; heightIndex < InteractionTargetHeights.Length; heightIndex++)
            {
                Vector3 targetPoint = blockPosition.ToVector3() +
                    new Vector3(0.5f, InteractionTargetHeights[heightIndex], 0.5f);
                Vector3 delta = targetPoint - eye;
                float distance = delta.magnitude;
                // A target this close counts as open; this also avoids dividing by a near-zero
                // distance below.
                if (distance <= 0.05f)
                {
                    return true;
                }
                Ray ray = new Ray(eye, delta / distance);
                // The ray reaches 0.05 past the target so that a hit on the container block itself
                // is still caught.
                if (!Voxel.Raycast(world, ray, distance + 0.05f, false, false))
                {
                    return true;
                }
                // The hit is cloned from Voxel's shared hit info before it is read.
                WorldRayHitInfo hit = Voxel.voxelRayHitInfo.Clone();
                // An invalid hit or a hit on the container block means nothing stands in between.
                if (!hit.bHitValid || hit.hit.blockPos.Equals(blockPosition))
                {
                    return true;
                }
                blockerPosition = hit.hit.blockPos;
                BlockValue blocker = world.GetBlock(blockerPosition);
                blockerName = blocker.Block != null ? blocker.Block.GetBlockName() : "unknown";
            }
            return false;
        }

        private static bool HasFloorSupport(World world, Vector3i accessCell)
        {
            BlockValue floor = world.GetBlock(accessCell + new Vector3i(0, -1, 0));
            // The block below must be non-air and have a definition. A block for which
            // CanBlocksReplaceOrGroundCover is true does not count as a floor.
            return !floor.isair && floor.Block != null && !floor.Block.CanBlocksReplaceOrGroundCover();
        }

        private static bool IsStandingSpaceOpen(World world, Vector3i position)
        {
            // A cell is open when it is air, replaceable or ground cover, or a shape that is not
            // solid space; a block without a definition counts as closed.
            BlockValue block = world.GetBlock(position);
            if (block.isair)
            {
                return true;
            }
            Block definition = block.Block;
            return definition != null
                && (definition.CanBlocksReplaceOrGroundCover()
                    || (definition.shape != null && !definition.shape.IsSolidSpace));
        }

        private static void LogDecision(DTIOLootAccessEvidence evidence)
        {
            // Entries are keyed per drone and container, so different owners using the same drone
            // share one entry.
            string key = evidence.DroneEntityId + ":" + evidence.BlockPosition;
            string fingerprint = evidence.State + ":" + evidence.Reason + ":" + evidence.BlockerPosition + ":" + evidence.BlockerName;
            DecisionLogState observed;
            if (DecisionLogs.TryGetValue(key, out observed) &&
                observed != null && observed.Fingerprint == fingerprint && Time.time < observed.NextRepeatAt)
            {
                return;
            }
            // Every logged line restarts the eight-second window for its key.
            DecisionLogs[key] = new DecisionLogState(fingerprint, Time.time + DecisionRepeatSeconds);
            DTIOLog.LootAccess("decision",
                "session=" + EvidenceSession +
                " drone=" + evidence.DroneEntityId +
                " owner=" + evidence.OwnerEntityId +
                " container=" + evidence.BlockPosition +
                " result=" + evidence.State +
                " reason=" + evidence.Reason +
                " standing=" + evidence.StandingCandidateCount +
                " corridor=" + evidence.CorridorCandidateCount +
                " reachable=" + evidence.ReachableAccessPoint +
                " blocker=" + evidence.BlockerPosition +
                " blockerName=" + (evidence.BlockerName ?? string.Empty) +
                " lockedDoorBarriers=" + evidence.LockedDoorBarrierCount +
                " lockBypassState=" + evidence.LockBypassState +
                " fieldNodes=" + evidence.FieldNodeCount +
                " fieldAge=" + evidence.FieldAgeSeconds.ToCultureInvariantString("0.###"));
        }
        /// <summary>
        /// Last logged fingerprint for a key and the game time before which that fingerprint stays
        /// silent.
        /// </summary>
        private sealed class DecisionLogState
        {
            public readonly string Fingerprint;
            public readonly float NextRepeatAt;

            public DecisionLogState(string fingerprint, float nextRepeatAt)
            {
                Fingerprint = fingerprint ?? string.Empty;
                NextRepeatAt = nextRepeatAt;
            }
        }

        /// <summary>
        /// Holds one entry per drone and container pair until Clear is called.
        /// </summary>
        private static readonly Dictionary<string, DecisionLogState> DecisionLogs = new Dictionary<string, DecisionLogState>();
    }
}

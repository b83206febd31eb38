/*
 * Shared data types for the drone weak-entry radar: enums for radar direction tiers, plan phases,
 * candidate kinds and ray kinds, plus the structs and classes that carry radar results, entry
 * candidates and plans. Radar data travels as RadarHit, TangentBranch/TangentAdvance and RadarNode
 * values. Entry candidates are ranked pairwise with IsPreferredTo, and a candidate is turned into
 * a mutable WeakEntryPlan. A plan can be snapshotted into an expiring SharedTacticalResult, which
 * is stored in one SharedTacticalSet slot per kind or wrapped by a PublicCorridorCache. Structs
 * here are copied on assignment, so their mutable fields change only the copy being written.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// The byte values are pinned explicitly from 0 to 4, so Completed is the highest numeric
        /// tier.
        /// </summary>
        private enum OwnerRadarDirectionTier : byte
        {
            Primary = 0,
            Tangent = 1,
            Vertical = 2,
            Legacy = 3,
            Completed = 4
        }

        /// <summary>
        /// A freshly built WeakEntryPlan starts in ToAnchor.
        /// </summary>
        private enum WeakEntryPhase : byte
        {
            ToAnchor,
            ToExterior,
            Door,
            Firing,
            Passage
        }

        /// <summary>
        /// BreakableObstacle is value 0, so a default WeakEntryCandidate reports this kind, but its
        /// Valid stays false.
        /// </summary>
        private enum WeakEntryCandidateKind : byte
        {
            BreakableObstacle,
            ClearView,
            OpenableDoor,
            Observation
        }

        private enum RadarRayKind : byte
        {
            Relay,
            Escape,
            NormalCorrection
        }

        private partial struct TangentBranch
        {
            /// <summary>
            /// Only this constructor sets Valid to true, so a default TangentBranch stays invalid;
            /// Depth always starts at 0 here.
            /// </summary>
            internal TangentBranch(
                int side,
                Vector3 origin,
                Vector3 point,
                RelayRoute route,
                Vector3 incomingDirection,
                Vector3 surfaceNormal)
            {
                Valid = true;
                Side = side;
                Origin = origin;
                Point = point;
                Route = route;
                IncomingDirection = incomingDirection;
                SurfaceNormal = surfaceNormal;
                Depth = 0;
            }

            /// <summary>
            /// Clear distance and selection score are both passed as 0. The RadarNode constructor
            /// always sets Valid, so the node is marked valid whatever this branch's Valid holds.
            /// </summary>
            internal RadarNode ToRadarNode()
            {
                return new RadarNode(
                    Point,
                    SurfaceNormal,
                    IncomingDirection,
                    0.0f,
                    Route,
                    0.0f);
            }
        }

        /// <summary>
        /// Every field is readonly and only this constructor sets Valid, so default(TangentAdvance)
        /// is an all-zero value with Valid false.
        /// </summary>
        private struct TangentAdvance
        {
            internal readonly bool Valid;
            internal readonly Vector3 Point;
            internal readonly Vector3 Direction;
            internal readonly Vector3 SurfaceNormal;
            internal readonly RelayRoute Route;
            internal readonly float Progress;

            internal TangentAdvance(
                Vector3 point,
                Vector3 direction,
                Vector3 surfaceNormal,
                RelayRoute route,
                float progress)
            {
                Valid = true;
                Point = point;
                Direction = direction;
                SurfaceNormal = surfaceNormal;
                Route = route;
                Progress = progress;
            }
        }

        /// <summary>
        /// Readonly once built; a default RadarNode has Valid false and a zero normal, so
        /// HasSurfaceNormal is false for it too.
        /// </summary>
        private struct RadarNode
        {
            internal readonly bool Valid;
            internal readonly Vector3 Point;
            internal readonly Vector3 SurfaceNormal;
            internal readonly Vector3 IncomingDirection;
            internal readonly float ClearDistance;
            internal readonly RelayRoute Route;
            internal readonly float SelectionScore;

            /// <summary>
            /// Compares the squared length against 0.001, so normals shorter than about 0.0316
            /// count as absent; a unit normal gives 1 and true, Vector3.zero gives false.
            /// </summary>
            internal bool HasSurfaceNormal
            {
                get { return SurfaceNormal.sqrMagnitude > 0.001f; }
            }

            internal RadarNode(
                Vector3 point,
                Vector3 surfaceNormal,
                Vector3 incomingDirection,
                float clearDistance,
                RelayRoute route,
                float selectionScore)
            {
                Valid = true;
                Point = point;
                SurfaceNormal = surfaceNormal;
                IncomingDirection = incomingDirection;
                ClearDistance = clearDistance;
                Route = route;
                SelectionScore = selectionScore;
            }
        }

        /// <summary>
        /// Side is fixed at construction while Valid, Node and RaysUsed may be updated; since this
        /// is a struct, updates must be written back to wherever the branch is stored.
        /// </summary>
        private struct RadarBranch
        {
            internal bool Valid;
            internal readonly int Side;
            internal RadarNode Node;
            internal int RaysUsed;

            internal RadarBranch(int side, RadarNode node)
            {
                // Validity is taken from the node, so wrapping an invalid node yields an invalid
                // branch.
                Valid = node.Valid;
                Side = side;
                Node = node;
                RaysUsed = 0;
            }
        }

        /// <summary>
        /// Accumulates the farthest usable hit offered so far; a default value starts empty with
        /// Valid false.
        /// </summary>
        private struct SurfaceObservation
        {
            internal bool Valid;
            internal Vector3 SurfaceNormal;
            internal float HitDistance;

            internal void Offer(
                Vector3 surfaceNormal,
                float hitDistance)
            {
                // Near-zero normals are rejected, and once valid only a strictly greater distance
                // replaces the stored hit. For offers at 2.0, 1.5 and 3.0 it keeps 3.0; an equal
                // distance keeps the earlier normal. The first usable offer is taken at any
                // distance.
                if (surfaceNormal.sqrMagnitude <= 0.001f ||
                    (Valid && hitDistance <= HitDistance))
                {
                    return;
                }

                Valid = true;
                SurfaceNormal = surfaceNormal;
                HitDistance = hitDistance;
            }
        }

        /// <summary>
        /// Valid is passed in rather than forced true, so a constructed hit can still describe a
        /// miss.
        /// </summary>
        private struct RadarHit
        {
            internal readonly bool Valid;
            internal readonly bool EntityHit;
            internal readonly Entity HitEntity;
            internal readonly Vector3 Point;
            internal readonly float Distance;
            internal readonly Vector3i BlockPosition;
            internal readonly BlockValue BlockValue;
            internal readonly int ColliderLayer;
            internal readonly Vector3 SurfaceNormal;

            internal int EntityId
            {
                // Returns -1 whenever HitEntity is null, including block hits.
                get { return HitEntity != null ? HitEntity.entityId : -1; }
            }

            internal RadarHit(
                bool valid,
                bool entityHit,
                Entity hitEntity,
                Vector3 point,
                float distance,
                Vector3i blockPosition,
                BlockValue blockValue,
                int colliderLayer,
                Vector3 surfaceNormal)
            {
                Valid = valid;
                EntityHit = entityHit;
                HitEntity = hitEntity;
                Point = point;
                Distance = distance;
                BlockPosition = blockPosition;
                BlockValue = blockValue;
                ColliderLayer = colliderLayer;
                SurfaceNormal = surfaceNormal;
            }
        }

        /// <summary>
        /// A default candidate has Valid false; use the Kind-based properties below rather than
        /// comparing raw fields.
        /// </summary>
        private struct WeakEntryCandidate
        {
            internal readonly bool Valid;
            internal readonly WeakEntryCandidateKind Kind;
            internal readonly Vector3i BlockPosition;
            internal readonly BlockValue BlockValue;
            internal readonly int RemainingHealth;
            internal readonly Vector3 AnchorPoint;
            internal readonly Vector3 ExteriorPoint;
            internal readonly Vector3 PassagePoint;
            internal readonly Vector3 AimPoint;
            internal readonly Vector3 PassageDirection;
            internal readonly RelayRoute Route;
            internal readonly float RouteDistance;
            internal bool OpenableDoor { get { return Kind == WeakEntryCandidateKind.OpenableDoor; } }
            internal bool ClearView { get { return Kind == WeakEntryCandidateKind.ClearView; } }
            internal bool Observation { get { return Kind == WeakEntryCandidateKind.Observation; } }

            internal WeakEntryCandidate(
                Vector3i blockPosition,
                BlockValue blockValue,
                bool openableDoor,
                int remainingHealth,
                Vector3 anchorPoint,
                Vector3 exteriorPoint,
                Vector3 passagePoint,
                Vector3 aimPoint,
                Vector3 passageDirection,
                RelayRoute route,
                float routeDistance)
            {
                Valid = true;
                // This constructor can only produce a door or a breakable obstacle, chosen by the
                // flag.
                Kind = openableDoor ? WeakEntryCandidateKind.OpenableDoor : WeakEntryCandidateKind.BreakableObstacle;
                BlockPosition = blockPosition;
                BlockValue = blockValue;
                RemainingHealth = remainingHealth;
                AnchorPoint = anchorPoint;
                ExteriorPoint = exteriorPoint;
                PassagePoint = passagePoint;
                AimPoint = aimPoint;
                PassageDirection = passageDirection;
                Route = route;
                RouteDistance = routeDistance;
            }

            /// <summary>
            /// Builds a lower-priority clear-view routing task. It deliberately has no
            /// block identity.
            /// </summary>
            internal WeakEntryCandidate(
                Vector3 viewPoint,
                Vector3 targetPoint,
                RelayRoute route)
            {
                // All three route points collapse onto the view point and the block fields stay
                // zeroed. If the target coincides with the view point, Unity's normalized returns
                // a zero direction. RouteDistance is read from the route's TotalDistance.
                Valid = true;
                Kind = WeakEntryCandidateKind.ClearView;
                BlockPosition = Vector3i.zero;
                BlockValue = default(BlockValue);
                RemainingHealth = 0;
                AnchorPoint = viewPoint;
                ExteriorPoint = viewPoint;
                PassagePoint = viewPoint;
                AimPoint = targetPoint;
                PassageDirection =
                    (targetPoint - viewPoint).normalized;
                Route = route;
                RouteDistance = route.TotalDistance;
            }

            internal WeakEntryCandidate(
                Vector3 observationPoint,
                Vector3 targetPoint,
                RelayRoute route,
                bool observation)
            {
                // Valid follows the extra flag, which also separates this overload from the
                // clear-view one; passing false gives an invalid candidate still tagged
                // Observation.
                Valid = observation;
                Kind = WeakEntryCandidateKind.Observation;
                BlockPosition = Vector3i.zero;
                BlockValue = default(BlockValue);
                RemainingHealth = 0;
                AnchorPoint = observationPoint;
                ExteriorPoint = observationPoint;
                PassagePoint = observationPoint;
                AimPoint = targetPoint;
                PassageDirection =
                    (targetPoint - observationPoint).normalized;
                Route = route;
                RouteDistance = route.TotalDistance;
            }

            /// <summary>
            /// Ranks two candidates without checking Valid: an openable door wins first, then clear
            /// view, then lower remaining health, then shorter route. A door with 500 health beats
            /// a breakable with 50. Breakables at 120 and 80 health pick 80. At equal health 100,
            /// routes of 12.5 and 9.0 pick 9.0. Exact ties return false both ways.
            /// </summary>
            internal bool IsPreferredTo(
                WeakEntryCandidate other)
            {
                if (OpenableDoor != other.OpenableDoor)
                {
                    return OpenableDoor;
                }
                if (ClearView != other.ClearView)
                {
                    return ClearView;
                }
                // Health is compared only when neither side is clear view, since both match here;
                // an observation's 0 health beats any damaged breakable with positive health.
                if (!ClearView)
                {
                    if (RemainingHealth != other.RemainingHealth)
                    {
                        return RemainingHealth < other.RemainingHealth;
                    }
                }

                return RouteDistance < other.RouteDistance;
            }
        }

        /// <summary>
        /// Per-owner fallback promotion count for one exact remembered block.
        /// </summary>
        private sealed class FallbackBlockShotState
        {
            /// <summary>
            /// A class, so updates made through a stored reference change the one shared instance
            /// rather than a copy.
            /// </summary>
            internal int Count;
            internal float LastShotAt;
            internal Vector3i BlockPosition;
        }

        /// <summary>
        /// Holds one revision counter per shareable kind, matching SharedTacticalSet's door,
        /// clear-view and breakable slots; Observation has no counter. All counters start at 0.
        /// </summary>
        private struct SharedAttemptState
        {
            internal readonly int OwnerEntityId;
            internal readonly int TargetEntityId;
            internal int DoorRevision;
            internal int ClearViewRevision;
            internal int BreakableRevision;

            internal SharedAttemptState(int ownerEntityId, int targetEntityId)
            {
                OwnerEntityId = ownerEntityId;
                TargetEntityId = targetEntityId;
                DoorRevision = 0;
                ClearViewRevision = 0;
                BreakableRevision = 0;
            }
        }

        /// <summary>
        /// Holds at most one result per kind; Observation has no slot.
        /// </summary>
        private sealed class SharedTacticalSet
        {
            internal SharedTacticalResult Door;
            internal SharedTacticalResult ClearView;
            internal SharedTacticalResult Breakable;

            internal bool IsEmpty
            {
                get { return Door == null && ClearView == null && Breakable == null; }
            }

            /// <summary>
            /// Returns null for Observation and for any empty slot.
            /// </summary>
            internal SharedTacticalResult Get(WeakEntryCandidateKind kind)
            {
                if (kind == WeakEntryCandidateKind.OpenableDoor) return Door;
                return kind == WeakEntryCandidateKind.ClearView ? ClearView :
                    (kind == WeakEntryCandidateKind.BreakableObstacle ? Breakable : null);
            }

            /// <summary>
            /// Observation is silently ignored, and passing null clears the slot.
            /// </summary>
            internal void Set(WeakEntryCandidateKind kind, SharedTacticalResult result)
            {
                if (kind == WeakEntryCandidateKind.OpenableDoor) Door = result;
                else if (kind == WeakEntryCandidateKind.ClearView) ClearView = result;
                else if (kind == WeakEntryCandidateKind.BreakableObstacle) Breakable = result;
            }

            /// <summary>
            /// Expiry is inclusive: a result with ExpiresAt equal to now is dropped, after which
            /// IsEmpty can become true.
            /// </summary>
            internal void PruneExpired(float now)
            {
                if (Door != null && now >= Door.ExpiresAt) Door = null;
                if (ClearView != null && now >= ClearView.ExpiresAt) ClearView = null;
                if (Breakable != null && now >= Breakable.ExpiresAt) Breakable = null;
            }
        }

        /// <summary>
        /// Copies Route and AnchorPoint from the tactical result when built, so tactical must be
        /// non-null. ExpiresAt and Revision are supplied separately and may differ from the
        /// tactical result's own.
        /// </summary>
        private sealed class PublicCorridorCache
        {
            internal readonly int Revision;
            internal readonly int SourceDroneEntityId;
            internal readonly SharedTacticalResult Tactical;
            internal readonly RelayRoute Route;
            internal readonly Vector3 AnchorPoint;
            internal readonly float ExpiresAt;

            internal PublicCorridorCache(
                int revision,
                int sourceDroneEntityId,
                SharedTacticalResult tactical,
                float expiresAt)
            {
                Revision = revision;
                SourceDroneEntityId = sourceDroneEntityId;
                Tactical = tactical;
                Route = tactical.Route;
                AnchorPoint = tactical.AnchorPoint;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// An immutable snapshot of a plan's geometry, tagged with the source drone, a revision and
        /// an expiry time.
        /// </summary>
        private sealed class SharedTacticalResult
        {
            internal readonly int Revision;
            internal readonly int SourceDroneEntityId;
            internal readonly WeakEntryCandidateKind CandidateKind;
            internal readonly Vector3i BlockPosition;
            internal readonly int BlockType;
            internal readonly int ColliderLayer;
            internal readonly Vector3 AnchorPoint;
            internal readonly Vector3 ExteriorPoint;
            internal readonly Vector3 PassagePoint;
            internal readonly Vector3 AimPoint;
            internal readonly Vector3 PassageDirection;
            internal readonly RelayRoute Route;
            internal readonly float ExpiresAt;

            internal SharedTacticalResult(
                int revision,
                int sourceDroneEntityId,
                WeakEntryPlan plan,
                float expiresAt)
            {
                Revision = revision;
                SourceDroneEntityId = sourceDroneEntityId;
                CandidateKind = plan.CandidateKind;
                BlockPosition = plan.BlockPosition;
                // Keeps only the low 16 bits of the raw block data; raw 0x00030012 gives 0x0012,
                // which is 18.
                BlockType = (int)plan.BlockRawData & 0xffff;
                // This constructor always leaves the collider layer as -1.
                ColliderLayer = -1;
                AnchorPoint = plan.AnchorPoint;
                ExteriorPoint = plan.ExteriorPoint;
                PassagePoint = plan.PassagePoint;
                AimPoint = plan.AimPoint;
                PassageDirection = plan.PassageDirection;
                Route = plan.Route;
                ExpiresAt = expiresAt;
            }

            /// <summary>
            /// A null plan returns false before any field is read, because the &amp;&amp; checks
            /// run in order. Only source drone, kind, block position, route Count and anchor
            /// distance are compared; anchors 0.05 apart (squared 0.0025) match, anchors 0.2 apart
            /// (squared 0.04) do not. Aim point, passage data, revision and expiry are ignored.
            /// </summary>
            internal bool IsEquivalent(int sourceDroneEntityId, WeakEntryPlan plan)
            {
                return sourceDroneEntityId == SourceDroneEntityId && plan != null &&
                    plan.CandidateKind == CandidateKind &&
                    plan.BlockPosition == BlockPosition &&
                    plan.Route.Count == Route.Count &&
                    (plan.AnchorPoint - AnchorPoint).sqrMagnitude < 0.01f;
            }
        }

        /// <summary>
        /// Readonly fields fix the chosen entry geometry; the mutable fields below track progress,
        /// door traversal and block state while the plan runs.
        /// </summary>
        private sealed class WeakEntryPlan
        {
            internal readonly int TargetEntityId;
            internal readonly WeakEntryCandidateKind CandidateKind;
            internal readonly Vector3i BlockPosition;
            internal readonly bool OpenableDoor;
            internal readonly bool ClearView;
            internal readonly bool Observation;
            internal readonly Vector3 AnchorPoint;
            internal readonly Vector3 ExteriorPoint;
            internal readonly Vector3 PassagePoint;
            internal readonly Vector3 AimPoint;
            internal readonly Vector3 PassageDirection;
            internal readonly RelayRoute Route;
            internal readonly Vector3 PresentationOriginWorld;
            internal readonly float ExpiresAt;
            internal uint BlockRawData;
            internal int BlockDamage;
            internal int RemainingHealth;
            internal WeakEntryPhase Phase;
            internal DTIODroneFireCorridorState SourceCorridorState;
            internal Vector3i SourceBlockPosition;
            internal bool PassageVerified;
            internal bool DoorTraversalStarted;
            internal bool DoorInteriorOriginResolved;
            internal Vector3 DoorInteriorOrigin;
            internal float NextDoorInteriorScanAt;
            /// <summary>
            /// A nested plan reference, null until set.
            /// </summary>
            internal WeakEntryPlan DoorInteriorPlan;
            internal int RoutePointIndex;
            internal int VerifiedRoutePointIndex;

            internal WeakEntryPlan(
                int targetEntityId,
                WeakEntryCandidate candidate,
                Vector3 presentationOriginWorld)
            {
                TargetEntityId = targetEntityId;
                CandidateKind = candidate.Kind;
                BlockPosition = candidate.BlockPosition;
                OpenableDoor = candidate.OpenableDoor;
                ClearView = candidate.ClearView;
                Observation = candidate.Observation;
                AnchorPoint = candidate.AnchorPoint;
                ExteriorPoint = candidate.ExteriorPoint;
                PassagePoint = candidate.PassagePoint;
                AimPoint = candidate.AimPoint;
                PassageDirection = candidate.PassageDirection;
                Route = candidate.Route;
                PresentationOriginWorld = presentationOriginWorld;
                // Lifetime is fixed when the plan is built and, being readonly, is never extended.
                ExpiresAt = Time.time + PlanLifetime;
                // Clear-view and observation candidates carry a default BlockValue, so their raw
                // data and damage come from that default.
                BlockRawData = candidate.BlockValue.rawData;
                BlockDamage = candidate.BlockValue.damage;
                RemainingHealth = candidate.RemainingHealth;
                Phase = WeakEntryPhase.ToAnchor;
                // Runtime progress starts cleared: corridor state Invalid, no door traversal,
                // route index 0.
                SourceCorridorState = DTIODroneFireCorridorState.Invalid;
                SourceBlockPosition = Vector3i.zero;
                PassageVerified = false;
                DoorTraversalStarted = false;
                DoorInteriorOriginResolved = false;
                DoorInteriorOrigin = Vector3.zero;
                NextDoorInteriorScanAt = 0.0f;
                DoorInteriorPlan = null;
                RoutePointIndex = 0;
                // Starts at -1, below the first route index 0, so no route point counts as
                // verified yet.
                VerifiedRoutePointIndex = -1;
            }
        }
    }
}

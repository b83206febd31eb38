/*
 * Keeps, for each player, a cached set of pathfinding graph nodes reachable from near the player
 * within a 20-unit radius, and answers whether given access points or boxes land on that set. A
 * query first rejects anything beyond the radius, then GetOrStartField either returns a cached
 * field or builds a navigation contract and starts an asynchronous ConstantPath flood from the
 * contract's seed. When that path returns, CompleteField fills in the node sets. Normal and
 * locked-door-bypass fields live in two dictionaries keyed by entity id, and a field is rebuilt
 * once it expires or the player moves past its invalidate distance. Queries report Pending until
 * the flood finishes, and both dictionaries are cleared on world or game shutdown.
 */
using Pathfinding;
using System.Collections.Generic;
using UnityEngine;
namespace DroneTurretInteractionOverhaul {
    public static class DTIOPlayerReachabilityFieldRuntime {
        public const float Radius = 20f;
        /// <summary>
        /// Times are seconds compared against Time.time; distances are world units. A field whose
        /// contract could not be built retries after ReadyLifetimeSeconds, while a failed or thrown
        /// path retries after FailedRetrySeconds. Both invalidate distances are 3, so the loot
        /// query variants currently behave like the plain ones.
        /// </summary>
        const float ReadyLifetimeSeconds = 5f, FailedRetrySeconds = 5f, PendingTimeoutSeconds = 8f, OwnerMoveInvalidateDistance = 3f, LootOwnerMoveInvalidateDistance = 3f, AccessNodeTolerance = .85f;
        public const string EvidenceSession = "DTIO-PLAYER-REACHABILITY-FIELD-1.1.38-20260720";
        /// <summary>
        /// Cost budget handed to ConstantPath.Construct; it bounds how far the flood spreads from
        /// the seed.
        /// </summary>
        const int MaximumTraversalCost = 20000;
        /// <summary>
        /// Guards Register so the shutdown handlers are attached only once.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Normal fields keyed by owner entityId. Bypass fields sit in a separate dictionary so the
        /// two modes never overwrite each other's cache entry.
        /// </summary>
        static readonly Dictionary<int, ReachabilityField> Fields = new Dictionary<int, ReachabilityField>();
        static readonly Dictionary<int, ReachabilityField> LockBypassFields = new Dictionary<int, ReachabilityField>();
        public static void Register() {
            if (registered) return; registered = true;
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Combat("player-reachability-field-registered", "session=" + EvidenceSession + " radius=" + Radius.ToCultureInvariantString("0.###"));
        }
        /// <summary>
        /// Starts or refreshes the normal field without querying anything, so a later query may
        /// find it already Ready.
        /// </summary>
        public static void EnsureField(EntityPlayer owner) { GetOrStartField(owner); }
        /// <summary>
        /// Does nothing unless the sampling recorder is active. Passing captureCostObservation
        /// marks the normal field so its topology and path timings are recorded, or records one
        /// "field_cache_attach" sample when an existing field is reused.
        /// </summary>
        internal static void ObserveCaptureCost(EntityPlayer owner) {
            if (!DTIOSamplingRecorderRuntime.IsActive || owner == null || owner.IsDead()) return;
            GetOrStartField(owner, false, OwnerMoveInvalidateDistance, true);
        }
        /// <summary>
        /// Wraps the single point in a shared static one-element array, avoiding a list allocation
        /// per call. The array is overwritten on every call.
        /// </summary>
        public static DTIOPlayerReachabilityState Query(EntityPlayer owner, Vector3 accessPoint) {
            SingleAccessPointBuffer[0] = accessPoint;
            return QueryAny(owner, SingleAccessPointBuffer);
        }
        static readonly Vector3[] SingleAccessPointBuffer = new Vector3[1];
        public static DTIOPlayerReachabilityState QueryAny(EntityPlayer owner, IList<Vector3> accessPoints) {
            Vector3 ignored;
            return QueryAny(owner, accessPoints, out ignored);
        }
        public static DTIOPlayerReachabilityState QueryAny(EntityPlayer owner, IList<Vector3> accessPoints, out Vector3 reachableAccessPoint) {
            return QueryAnyInternal(owner, accessPoints, false, OwnerMoveInvalidateDistance, out reachableAccessPoint);
        }
        public static DTIOPlayerReachabilityState QueryAnyIgnoringLockedDoors(EntityPlayer owner, IList<Vector3> accessPoints, out Vector3 reachableAccessPoint) {
            return QueryAnyInternal(owner, accessPoints, true, OwnerMoveInvalidateDistance, out reachableAccessPoint);
        }
        public static DTIOPlayerReachabilityState QueryAnyForLoot(EntityPlayer owner, IList<Vector3> accessPoints, out Vector3 reachableAccessPoint) {
            return QueryAnyInternal(owner, accessPoints, false, LootOwnerMoveInvalidateDistance, out reachableAccessPoint);
        }
        public static DTIOPlayerReachabilityState QueryAnyIgnoringLockedDoorsForLoot(EntityPlayer owner, IList<Vector3> accessPoints, out Vector3 reachableAccessPoint) {
            return QueryAnyInternal(owner, accessPoints, true, LootOwnerMoveInvalidateDistance, out reachableAccessPoint);
        }
        /// <summary>
        /// The order of checks decides the result. A missing or dead owner or an empty list gives
        /// Blocked. If no point lies within reach, the result is OutsideRadius without ever
        /// starting a field. A missing field or a Failed field gives Unknown, a field still
        /// flooding gives Pending, and only a Ready field is searched.
        /// </summary>
        static DTIOPlayerReachabilityState QueryAnyInternal(EntityPlayer owner, IList<Vector3> accessPoints, bool bypassLockedDoors, float ownerMoveInvalidateDistance, out Vector3 reachableAccessPoint) {
            reachableAccessPoint = Vector3.zero;
            if (owner == null || owner.IsDead() || accessPoints == null || accessPoints.Count == 0) return DTIOPlayerReachabilityState.Blocked;
            // Reach is the radius plus the node tolerance. Example: r = 20.85 and sr ≈ 434.72, so
            // a point 21 units away (441) counts as out of range.
            float r = Radius + AccessNodeTolerance, sr = r * r; bool any = false;
            for (int index = 0; index < accessPoints.Count; index++) if ((accessPoints[index] - owner.position).sqrMagnitude <= sr) { any = true; break; }
            if (!any) return DTIOPlayerReachabilityState.OutsideRadius;
            // Picks the dictionary matching bypassLockedDoors and uses the caller's invalidate
            // distance, so each query flavour keeps its own cached field.
            var field = GetOrStartField(owner, bypassLockedDoors, ownerMoveInvalidateDistance);
            if (field == null) return DTIOPlayerReachabilityState.Unknown;
            if (field.State == ReachabilityFieldState.Pending) return DTIOPlayerReachabilityState.Pending;
            if (field.State != ReachabilityFieldState.Ready || AstarPath.active == null) return DTIOPlayerReachabilityState.Unknown;
            var constraint = NNConstraint.Default;
            // Restricts the nearest-node lookup to the contract's enabled tags, so a point cannot
            // snap to a node the flood was never allowed to enter.
            constraint.tags = field.Contract.EnabledTags;
            float tolerance = AccessNodeTolerance * AccessNodeTolerance;
            for (int index = 0; index < accessPoints.Count; index++) {
                var point = accessPoints[index];
                if ((point - owner.position).sqrMagnitude > sr) continue;
                // Graph coordinates are world positions minus Origin.position. The point is
                // shifted into graph space here, and the node is shifted back on the next check.
                var node = AstarPath.active.GetNearest(point - Origin.position, constraint).node;
                if (node == null || !field.ReachableNodeIndices.Contains(node.NodeIndex)) continue;
                // The nearest node counts only if it lies within 0.85 units of the point (squared
                // 0.7225). The first in-range point that passes wins, so list order decides which
                // point is reported.
                if (((Vector3)node.position + Origin.position - point).sqrMagnitude <= tolerance) { reachableAccessPoint = point; return DTIOPlayerReachabilityState.Reachable; }
            }
            return DTIOPlayerReachabilityState.Blocked;
        }
        /// <summary>
        /// Always uses the normal, non-bypass field with the default invalidate distance. A
        /// zero-thickness or inverted box on any axis returns Blocked.
        /// </summary>
        public static DTIOPlayerReachabilityState QueryBounds(EntityPlayer owner, Vector3 minimum, Vector3 maximum, out Vector3 reachablePoint) {
            reachablePoint = Vector3.zero;
            if (owner == null || owner.IsDead() || maximum.x <= minimum.x || maximum.y <= minimum.y || maximum.z <= minimum.z) return DTIOPlayerReachabilityState.Blocked;
            // Clamping the owner's position into the box gives the box's closest point to the
            // owner. Example: owner at x = 0 and a box spanning x 30..31 clamps to x = 30, which
            // is 30 units away, more than 20.85, so the result is OutsideRadius.
            const float tolerance = Radius + AccessNodeTolerance; if ((new Vector3(Mathf.Clamp(owner.position.x, minimum.x, maximum.x), Mathf.Clamp(owner.position.y, minimum.y, maximum.y), Mathf.Clamp(owner.position.z, minimum.z, maximum.z)) - owner.position).sqrMagnitude > tolerance * tolerance) return DTIOPlayerReachabilityState.OutsideRadius;
            var field = GetOrStartField(owner); if (field == null) return DTIOPlayerReachabilityState.Unknown; if (field.State == ReachabilityFieldState.Pending) return DTIOPlayerReachabilityState.Pending; if (field.State != ReachabilityFieldState.Ready) return DTIOPlayerReachabilityState.Unknown;
            float best = float.MaxValue;
            // The box test is half-open: minimum inclusive, maximum exclusive. Among the reachable
            // node positions inside the box, the one closest to the owner is returned.
            for (int index = 0; index < field.ReachableNodeWorldPositions.Count; index++) { var point = field.ReachableNodeWorldPositions[index]; if (point.x < minimum.x || point.x >= maximum.x || point.y < minimum.y || point.y >= maximum.y || point.z < minimum.z || point.z >= maximum.z) continue; float distance = (point - owner.position).sqrMagnitude; if (distance < best) { best = distance; reachablePoint = point; } }
            return best < float.MaxValue ? DTIOPlayerReachabilityState.Reachable : DTIOPlayerReachabilityState.Blocked;
        }
        /// <summary>
        /// Reads only the normal dictionary and never starts or refreshes a field. A Ready field
        /// maps to Reachable, meaning the field is usable, not that any particular point is
        /// reachable. The center falls back to the owner's position when no field exists.
        /// </summary>
        public static bool TryGetDiagnostics(EntityPlayer owner, out DTIOPlayerReachabilityState state, out int nodeCount, out Vector3 center, out float ageSeconds) {
            state = DTIOPlayerReachabilityState.Unknown; nodeCount = 0; center = owner != null ? owner.position : Vector3.zero; ageSeconds = 0f;
            if (owner == null) return false;
            ReachabilityField field;
            if (!Fields.TryGetValue(owner.entityId, out field) || field == null) return false;
            // Age runs from when the field was created, not from when it became Ready.
            center = field.CenterWorld; ageSeconds = Mathf.Max(0f, Time.time - field.StartedAt); nodeCount = field.ReachableNodeIndices.Count;
            state = field.State == ReachabilityFieldState.Pending ? DTIOPlayerReachabilityState.Pending : field.State == ReachabilityFieldState.Ready ? DTIOPlayerReachabilityState.Reachable : DTIOPlayerReachabilityState.Unknown;
            return true;
        }
        /// <summary>
        /// Reports the locked-door barrier count held by the traversal provider of a Ready normal
        /// field. Pending, failed or absent fields yield false.
        /// </summary>
        public static bool TryGetLockedDoorBarrierCount(EntityPlayer owner, out int barrierCount) {
            barrierCount = 0;
            if (owner == null) return false;
            ReachabilityField field;
            if (!Fields.TryGetValue(owner.entityId, out field) || field == null || field.State != ReachabilityFieldState.Ready || field.Contract == null || field.Contract.TraversalProvider == null) return false;
            barrierCount = field.Contract.TraversalProvider.LockedDoorBarrierCount; return true;
        }
        /// <summary>
        /// Builds a fresh route contract around the field's original center, reusing the Ready
        /// field's topology snapshot instead of sampling the topology again.
        /// </summary>
        internal static bool TryCreateRouteContract(EntityPlayer owner, out DTIOPlayerNavigationPathContract contract) {
            contract = null;
            if (owner == null || owner.IsDead()) return false;
            ReachabilityField field;
            if (!Fields.TryGetValue(owner.entityId, out field) || field == null || field.State != ReachabilityFieldState.Ready) return false;
            return DTIOPlayerNavigationCore.TryCreateContract(owner, field.CenterWorld, Radius, field.Contract.TopologySnapshot, out contract);
        }
        /// <summary>
        /// Scans every reachable node position for the one closest to the drone. The returned
        /// distance is the true distance (square root of the best squared distance).
        /// </summary>
        internal static bool TryGetNearestReachableRouteSeed(EntityPlayer owner, Vector3 droneWorldPosition, out Vector3 routeSeedWorld, out float distance) {
            routeSeedWorld = Vector3.zero;
            distance = float.MaxValue;
            if (owner == null || owner.IsDead()) return false;
            ReachabilityField field;
            if (!Fields.TryGetValue(owner.entityId, out field) || field == null || field.State != ReachabilityFieldState.Ready || field.ReachableNodeWorldPositions.Count == 0) return false;
            float bestSquared = float.MaxValue;
            for (int index = 0; index < field.ReachableNodeWorldPositions.Count; index++) {
                Vector3 candidate = field.ReachableNodeWorldPositions[index];
                float candidateDistance = (candidate - droneWorldPosition).sqrMagnitude;
                if (candidateDistance < bestSquared) {
                    bestSquared = candidateDistance;
                    routeSeedWorld = candidate;
                }
            }
            if (bestSquared == float.MaxValue) return false;
            distance = Mathf.Sqrt(bestSquared);
            return true;
        }
        static ReachabilityField GetOrStartField(EntityPlayer owner) { return GetOrStartField(owner, false, OwnerMoveInvalidateDistance); }
        static ReachabilityField GetOrStartField(EntityPlayer owner, bool bypassLockedDoors, float ownerMoveInvalidateDistance) { return GetOrStartField(owner, bypassLockedDoors, ownerMoveInvalidateDistance, false); }
        /// <summary>
        /// Reuses a cached field only if the owner is still within its invalidate distance and it
        /// has not expired. Otherwise the stale entry is removed and a new field is started. A
        /// missing or dead owner yields null.
        /// </summary>
        static ReachabilityField GetOrStartField(EntityPlayer owner, bool bypassLockedDoors, float ownerMoveInvalidateDistance, bool captureCostObservation) {
            if (owner == null || owner.IsDead()) return null;
            var fields = bypassLockedDoors ? LockBypassFields : Fields;
            ReachabilityField field;
            if (fields.TryGetValue(owner.entityId, out field) && field != null) {
                bool ownerMoved = (owner.position - field.CenterWorld).sqrMagnitude > ownerMoveInvalidateDistance * ownerMoveInvalidateDistance;
                bool expired = Time.time >= field.ExpiresAt;
                if (!ownerMoved && !expired) {
                    // Marks a reused field for cost capture only once, so repeated observation
                    // calls on the same field record a single attach sample.
                    if (captureCostObservation && !field.CaptureCostObservation) {
                        field.CaptureCostObservation = true;
                        DTIOSamplingRecorderRuntime.RecordReachabilityFieldCost(owner.entityId, "field_cache_attach", Radius, field.State != ReachabilityFieldState.Failed, 0f, field.ReachableNodeIndices.Count, field.State.ToString());
                    }
                    return field;
                }
                fields.Remove(owner.entityId);
            }
            // Returning null here leaves no entry behind, since any stale field was already
            // removed, so callers see Unknown and the next call tries again.
            if (AstarPath.active == null) return null;
            var center = owner.position;
            // A zero timestamp makes ElapsedMilliseconds report 0 when cost capture is off.
            long topologyStarted = captureCostObservation ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            DTIOPlayerNavigationPathContract contract;
            bool contractCreated = bypassLockedDoors
                ? DTIOPlayerNavigationCore.TryCreateLockedDoorBypassContract(owner, center, Radius, out contract)
                : DTIOPlayerNavigationCore.TryCreateContract(owner, center, Radius, out contract);
            if (captureCostObservation) {
                DTIOSamplingRecorderRuntime.RecordReachabilityFieldCost(
                    owner.entityId,
                    "topology_snapshot_sync",
                    Radius,
                    contractCreated,
                    ElapsedMilliseconds(topologyStarted),
                    0,
                    contractCreated ? "ready-for-constant-path" : "failed");
            }
            // If no contract can be built, a Failed placeholder is stored with no contract. Until
            // it expires, queries get Unknown instead of retrying contract creation on every call.
            if (!contractCreated) {
                field = new ReachabilityField(owner.entityId, center, Time.time, Time.time + ReadyLifetimeSeconds, null, bypassLockedDoors, ownerMoveInvalidateDistance, captureCostObservation);
                field.State = ReachabilityFieldState.Failed;
                fields[owner.entityId] = field;
                DTIOLog.Combat("player-reachability-field-deferred", "session=" + EvidenceSession + " owner=" + owner.entityId + " center=" + center + " retrySeconds=" + ReadyLifetimeSeconds.ToCultureInvariantString("0.###") + " consumer=fixed-container-loot mode=" + (bypassLockedDoors ? "locked-door-bypass" : "normal"));
                return field;
            }
            var seedWorld = contract.TopologySnapshot.SeedWorld;
            // Converts the seed to graph space using the origin recorded when the contract was
            // made, matching the offset later added back to node positions.
            var seed = seedWorld - contract.OriginAtCreation;
            // The field is stored before the path starts so CompleteField's identity check can
            // find it. It expires after PendingTimeoutSeconds, so a flood that has not returned in
            // 8 seconds is replaced on the next request, and the late result is then ignored.
            var result = new ReachabilityField(owner.entityId, center, Time.time, Time.time + PendingTimeoutSeconds, contract, bypassLockedDoors, ownerMoveInvalidateDistance, captureCostObservation); fields[owner.entityId] = result;
            try {
                result.ConstantPathStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                // The callback captures this exact field instance, which is what CompleteField
                // compares against the dictionary entry.
                var path = ConstantPath.Construct(seed, MaximumTraversalCost, completedPath => CompleteField(result, completedPath as ConstantPath));
                path.enabledTags = contract.EnabledTags;
                path.CanBreakBlocks = false;
                path.traversalProvider = contract.TraversalProvider;
                result.Path = path;
                // Queues the path without pushing it to the front of the pathfinding queue, so
                // completion arrives on a later callback, not during this call.
                AstarPath.StartPath(path, false);
                DTIOLog.Combat("player-reachability-field-start", "session=" + EvidenceSession + " owner=" + owner.entityId + " center=" + center + " radius=" + Radius.ToCultureInvariantString("0.###") + " seedWorld=" + seedWorld + " seedDistance=" + contract.TopologySnapshot.SeedDistance.ToCultureInvariantString("0.###") + " seedSameSide=True mode=" + (bypassLockedDoors ? "locked-door-bypass" : "normal") + " maxCost=" + MaximumTraversalCost + " navigationSession=" + DTIOPlayerNavigationCore.EvidenceSession);
            }
            catch (System.Exception ex) {
                // A throw while starting leaves the field Failed with the failed-retry expiry. The
                // field stays stored and is returned rather than null.
                result.State = ReachabilityFieldState.Failed;
                result.ExpiresAt = Time.time + FailedRetrySeconds;
                RecordConstantPathCost(result, false, 0, "start-exception");
                DTIOLog.Combat("player-reachability-field-error", "session=" + EvidenceSession + " owner=" + owner.entityId + " error=" + ex);
            }
            return result;
        }
        /// <summary>
        /// Applies a finished flood to its field, but only if that field is still the current entry
        /// for its owner and mode. Callbacks for fields already replaced, removed or cleared at
        /// shutdown return early.
        /// </summary>
        static void CompleteField(ReachabilityField field, ConstantPath path) {
            var fields = field != null && field.BypassLockedDoors ? LockBypassFields : Fields;
            ReachabilityField current;
            if (field == null || !fields.TryGetValue(field.OwnerEntityId, out current) || !ReferenceEquals(field, current)) return;
            field.Path = null;
            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            var player = world != null ? world.GetEntity(field.OwnerEntityId) as EntityPlayer : null;
            // Checks against the field's own invalidate distance. A missing, dead or moved owner
            // discards the field entirely, so the next query starts over from the new position.
            if (player == null || player.IsDead() || (player.position - field.CenterWorld).sqrMagnitude > field.OwnerMoveInvalidateDistance * field.OwnerMoveInvalidateDistance) {
                RecordConstantPathCost(field, false, 0, "discarded-owner-moved");
                fields.Remove(field.OwnerEntityId);
                DTIOLog.Combat("player-reachability-field-complete", "session=" + EvidenceSession + " owner=" + field.OwnerEntityId + " result=discarded-owner-moved center=" + field.CenterWorld + " current=" + (player != null ? player.position.ToString() : "missing"));
                return;
            }
            // An errored, incomplete or node-less path leaves the field Failed until
            // FailedRetrySeconds pass, and queries answer Unknown meanwhile.
            if (path == null || path.error || path.CompleteState != PathCompleteState.Complete || path.allNodes == null) {
                field.State = ReachabilityFieldState.Failed; field.ExpiresAt = Time.time + FailedRetrySeconds;
                RecordConstantPathCost(field, false, 0, path != null ? "path-failed" : "null-path");
                DTIOLog.Combat("player-reachability-field-complete", "session=" + EvidenceSession + " owner=" + field.OwnerEntityId + " result=failed error=" + (path != null ? path.errorLog : "null-path")); return;
            }
            // Node positions are shifted by the origin at contract creation, so the stored
            // positions stay in world space regardless of later origin shifts. Null entries are
            // skipped, and index and position lists are filled together.
            field.ReachableNodeIndices.Clear(); field.ReachableNodeWorldPositions.Clear();
            for (int index = 0; index < path.allNodes.Count; index++) { var node = path.allNodes[index]; if (node == null) continue; field.ReachableNodeIndices.Add(node.NodeIndex); field.ReachableNodeWorldPositions.Add((Vector3)node.position + field.Contract.OriginAtCreation); }
            // The Ready lifetime counts from completion, not from when the flood was started.
            field.State = ReachabilityFieldState.Ready; field.ExpiresAt = Time.time + ReadyLifetimeSeconds;
            RecordConstantPathCost(field, true, field.ReachableNodeIndices.Count, "ready");
            var resolvedSeed = path.startNode != null ? (Vector3)path.startNode.position + field.Contract.OriginAtCreation : Vector3.zero;
            DTIOLog.Combat("player-reachability-field-complete", "session=" + EvidenceSession + " owner=" + field.OwnerEntityId + " result=ready nodes=" + field.ReachableNodeIndices.Count + " mode=" + (field.BypassLockedDoors ? "locked-door-bypass" : "normal") + " requestedSeed=" + field.Contract.TopologySnapshot.SeedWorld + " resolvedSeed=" + resolvedSeed + " seedSnapDistance=" + Vector3.Distance(field.Contract.TopologySnapshot.SeedWorld, resolvedSeed).ToCultureInvariantString("0.###") + " elapsed=" + (Time.time - field.StartedAt).ToCultureInvariantString("0.###") + " " + field.Contract.TraversalProvider.GetDiagnostics());
        }
        /// <summary>
        /// Records the asynchronous path cost at most once per field, and only for fields marked
        /// for cost capture. The first of ready, failed, discarded or exception wins.
        /// </summary>
        static void RecordConstantPathCost(ReachabilityField field, bool success, int nodeCount, string result) {
            if (field == null || !field.CaptureCostObservation || field.ConstantPathCostRecorded) return;
            field.ConstantPathCostRecorded = true;
            DTIOSamplingRecorderRuntime.RecordReachabilityFieldCost(field.OwnerEntityId, "constant_path_async", Radius, success, ElapsedMilliseconds(field.ConstantPathStartedAt), nodeCount, result);
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. Example: a difference of 2 × Frequency ticks
        /// gives 2000 ms. A non-positive start value yields 0.
        /// </summary>
        static float ElapsedMilliseconds(long startedAt) {
            return startedAt <= 0L ? 0f : (float)((System.Diagnostics.Stopwatch.GetTimestamp() - startedAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }
        /// <summary>
        /// Dropping both dictionaries also makes any flood still in flight be ignored when its
        /// callback arrives, because the lookup in CompleteField fails.
        /// </summary>
        static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { Fields.Clear(); LockBypassFields.Clear(); }
        static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { Fields.Clear(); LockBypassFields.Clear(); }
        /// <summary>
        /// Per-owner cache entry. Identity fields are fixed at construction, while State,
        /// ExpiresAt, Path and the node sets change as the flood progresses.
        /// </summary>
        sealed class ReachabilityField {
            internal readonly int OwnerEntityId; internal readonly Vector3 CenterWorld;
            internal readonly float StartedAt;
            internal ReachabilityFieldState State; internal float ExpiresAt;
            internal ConstantPath Path; internal readonly HashSet<int> ReachableNodeIndices = new HashSet<int>();
            internal readonly DTIOPlayerNavigationPathContract Contract; internal readonly bool BypassLockedDoors; internal readonly float OwnerMoveInvalidateDistance; internal readonly List<Vector3> ReachableNodeWorldPositions = new List<Vector3>(); internal bool CaptureCostObservation; internal bool ConstantPathCostRecorded; internal long ConstantPathStartedAt;
            /// <summary>
            /// Every field starts Pending. Failure paths overwrite State right after construction.
            /// </summary>
            internal ReachabilityField(int ownerEntityId, Vector3 centerWorld, float startedAt, float expiresAt, DTIOPlayerNavigationPathContract contract, bool bypassLockedDoors, float ownerMoveInvalidateDistance, bool captureCostObservation = false) { OwnerEntityId = ownerEntityId; CenterWorld = centerWorld; StartedAt = startedAt; ExpiresAt = expiresAt; Contract = contract; BypassLockedDoors = bypassLockedDoors; OwnerMoveInvalidateDistance = ownerMoveInvalidateDistance; CaptureCostObservation = captureCostObservation; State = ReachabilityFieldState.Pending; }
        }
        /// <summary>
        /// Pending while the flood runs, Ready once the node sets are filled, Failed when the
        /// contract or path failed.
        /// </summary>
        enum ReachabilityFieldState : byte { Pending, Ready, Failed }
    }
}

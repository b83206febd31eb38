/*
 * Lets drones serving the same owner share weak-entry plans against a target, and rations radar
 * scans among them. A published plan is stored per owner/target pair in a SharedTacticalSet with
 * one slot per candidate kind. Door and clear-view plans also go into a per-owner public corridor
 * cache. Another drone adopts a result only after rebuilding a route from its own position onto
 * the shared route and revalidating the block, the policy and the fire corridor locally. The drone
 * records each revision it has tried so that it attempts a given result only once. Scans wait for
 * an owner-level round robin and for the global spacing timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Resets the drone so that initial preflight can run again against this target. It unmarks
        /// the pair, holds the target and drops the secondary scan and the per-drone cooldown.
        /// NextOwnerScanAt and nextGlobalScanAt are left untouched, so the spacing between owners
        /// and the global spacing still apply. A null drone or a negative target id does nothing.
        /// </summary>
        internal static void RequestCombatRecoveryScan(EntityDrone drone, int targetEntityId, string reason)
        {
            if (drone == null || targetEntityId < 0) return;
            ClearForDrone(drone, "combat-liveness-recovery-reset");
            CompletedInitialPreflightPairs.Remove(MakeInitialPreflightPairKey(drone.entityId, targetEntityId));
            InitialPreflightHoldTargetByDrone[drone.entityId] = targetEntityId;
            SecondaryScans.Remove(drone.entityId); NextScanAt.Remove(drone.entityId);
            DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
            Log("recovery-scan-requested", "drone=" + drone.entityId + " target=" + targetEntityId + " reason=" + (reason ?? "none") + " ownerSpacingPreserved=True globalSpacingPreserved=True");
        }
        /// <summary>
        /// Uses the same owner/target bit packing as the preflight pair keys. A null drone or a
        /// negative target is ignored.
        /// </summary>
        internal static void MarkConnectionRecoveryApplied(EntityDrone drone, int targetEntityId) { if (drone != null && targetEntityId >= 0) CompletedConnectionRecoveryPairs.Add(MakeInitialPreflightPairKey(drone.entityId, targetEntityId)); }
        internal static void Clear()
        {
            // Also resets the timers and the revision counter, so the next published result gets
            // revision 1.
            Plans.Clear(); SharedTacticalResults.Clear(); SharedAttemptsByDrone.Clear(); NextScanAt.Clear(); NextOwnerScanAt.Clear(); ScanRoundRobinCursor.Clear(); ScanRequestAt.Clear(); ScanRequestOwner.Clear(); ScanRequestTarget.Clear(); PublicCorridors.Clear(); PublicAttemptedResults.Clear(); InitialPreflightHoldTargetByDrone.Clear(); SecondaryScans.Clear(); ExplorationSessions.Clear(); FallbackBlockShots.Clear(); CompletedInitialPreflightPairs.Clear(); CompletedConnectionRecoveryPairs.Clear(); NextLogAt.Clear(); nextGlobalScanAt = 0f; nextFallbackBlockShotPruneAt = 0f; nextSharedRevision = 0;
        }
        /// <summary>
        /// Grants a scan only to the drone whose turn it is among the owner's recent requesters,
        /// and only once the global spacing has elapsed. A granted drone leaves the queue and sets
        /// the global, owner and per-drone timers. A refused drone keeps its request, which stays
        /// in the queue for 2.5 s after its last refresh.
        /// </summary>
        private static bool TryReserveOrderedScan(EntityDrone drone, EntityPlayer owner, int targetEntityId)
        {
            if (drone == null || owner == null) return false;
            int ownerId = owner.entityId;
            ScanRequestAt[drone.entityId] = Time.time; ScanRequestOwner[drone.entityId] = ownerId; ScanRequestTarget[drone.entityId] = targetEntityId;
            // Requests older than 2.5 s are not deleted here; they are only left out of the queue.
            // Sorting by entity id gives every caller for this owner the same order.
            var waiting = new List<int>(); foreach (var r in ScanRequestAt) if (ScanRequestOwner.TryGetValue(r.Key, out int requestOwnerId) && requestOwnerId == ownerId && Time.time - r.Value < 2.5f) waiting.Add(r.Key);
            waiting.Sort(); if (waiting.Count == 0 || Time.time < nextGlobalScanAt) return false;
            if (!ScanRoundRobinCursor.TryGetValue(ownerId, out int cursor)) cursor = -1;
            // The cursor holds a queue index, not a drone id. Example: queue [5, 9, 12] with
            // cursor 0 picks index 1, drone 9. With no cursor (-1) it picks index 0. If the queue
            // has shrunk, the modulo wraps: cursor 2 with 2 waiting gives (2+1+2)%2 = 1.
            int chosen = waiting[(cursor + 1 + waiting.Count) % waiting.Count]; if (chosen != drone.entityId) return false;
            ScanRoundRobinCursor[ownerId] = waiting.IndexOf(chosen); nextGlobalScanAt = Time.time + GlobalScanSpacingSeconds; NextOwnerScanAt[ownerId] = Time.time + OwnerScanSpacingSeconds; NextScanAt[drone.entityId] = Time.time + ScanCooldownSeconds;
            // Removing the request takes this drone out of the queue that other drones of this
            // owner build.
            ScanRequestAt.Remove(drone.entityId); ScanRequestOwner.Remove(drone.entityId); ScanRequestTarget.Remove(drone.entityId);
            LogThrottled("scan-round-robin-granted", ownerId + ":" + drone.entityId, "owner=" + ownerId + " drone=" + drone.entityId + " queue=" + waiting.Count + " orderIndex=" + ScanRoundRobinCursor[ownerId] + " spacing=owner-round-robin", .5f);
            return true;
        }
        /// <summary>
        /// Looks up the owner/target set and prunes expired slots, dropping the entry when nothing
        /// is left. It then tries the Door, ClearView and Breakable slots in that order, and the
        /// first adoptable one wins.
        /// </summary>
        private static bool TryAdoptSharedTacticalResult(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon, World world, DTIODroneFireCorridorResult corridor, WeakEntryPlan activePlan, out WeakEntryPlan plan)
        {
            plan = null; long key = MakeOwnerTargetPairKey(owner.entityId, target.entityId);
            if (!SharedTacticalResults.TryGetValue(key, out SharedTacticalSet set) || set == null) return false;
            set.PruneExpired(Time.time);
            if (set.IsEmpty) { SharedTacticalResults.Remove(key); return false; }
            // Attempt state is reset whenever the drone's stored owner or target differs, so
            // revisions tried against an earlier target do not block new ones.
            if (!SharedAttemptsByDrone.TryGetValue(drone.entityId, out SharedAttemptState attempt) || attempt.OwnerEntityId != owner.entityId || attempt.TargetEntityId != target.entityId) attempt = new SharedAttemptState(owner.entityId, target.entityId);
            // TryAdoptSharedSlot advances the revision fields through ref even when it rejects a
            // slot. The state is therefore written back on both the success and the failure path.
            if (TryAdoptSharedSlot(drone, owner, target, weapon, world, corridor, activePlan, set.Door, ref attempt.DoorRevision, out plan, out _) || TryAdoptSharedSlot(drone, owner, target, weapon, world, corridor, activePlan, set.ClearView, ref attempt.ClearViewRevision, out plan, out _) || TryAdoptSharedSlot(drone, owner, target, weapon, world, corridor, activePlan, set.Breakable, ref attempt.BreakableRevision, out plan, out _)) { SharedAttemptsByDrone[drone.entityId] = attempt; return true; }
            SharedAttemptsByDrone[drone.entityId] = attempt; return false;
        }
        private static bool TryAdoptPublicCorridorPrefix(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon, World world, DTIODroneFireCorridorResult corridor, out WeakEntryPlan plan, out bool wait)
        {
            // Only corridors that are blocked or still in initial preflight look for a public
            // prefix; other states return immediately without waiting.
            plan = null; wait = false; if (!IsBlockedCorridor(corridor.State) && !IsInitialPreflightCorridor(corridor.State)) return false;
            if (!PublicCorridors.TryGetValue(owner.entityId, out var cache) || cache == null || cache.Count == 0) return false;
            // Walks the cache newest first, since publishing appends to the end. It skips entries
            // that are expired, published by this drone, or already attempted by it under that
            // revision.
            for (int c = cache.Count - 1; c >= 0; c--) {
                var e = cache[c]; if (e == null || Time.time >= e.ExpiresAt || e.SourceDroneEntityId == drone.entityId || PublicAttemptedResults.Contains(MakePublicAttemptKey(drone.entityId, e.Revision))) continue;
                // Tries join indices from the route's end backward, so the first success reuses
                // the shortest remaining tail. Once one join succeeds, the method finishes on that
                // entry whatever the outcome.
                for (int i = e.Route.Count - 1; i >= 0; i--)
                {
                    if (!TryBuildSharedRouteFromJoin(drone, owner, world, e.Route, i, e.AnchorPoint, out RelayRoute route)) continue;
                    // If the anchor already has a clear shot at the target's chest, the route is
                    // adopted without a scan. The revision is marked attempted so it is not
                    // reused.
                    if (DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(drone, weapon, target, e.AnchorPoint, target.getChestPosition(), out DTIODroneFireCorridorResult fullCorridor) && fullCorridor.State == DTIODroneFireCorridorState.Clear)
                    {
                        PublicAttemptedResults.Add(MakePublicAttemptKey(drone.entityId, e.Revision));
                        var fullCandidate = new WeakEntryCandidate(e.AnchorPoint, target.getChestPosition(), route);
                        plan = new WeakEntryPlan(target.entityId, fullCandidate, drone.position) { SourceCorridorState = corridor.State, SourceBlockPosition = corridor.DoorPosition };
                        Log("public-corridor-adopted", "drone=" + drone.entityId + " sourceDrone=" + e.SourceDroneEntityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + e.Revision + " routePoints=" + route.Count + " compensationScan=False");
                        return true;
                    }
                    ScanRequestAt[drone.entityId] = Time.time; ScanRequestOwner[drone.entityId] = owner.entityId; ScanRequestTarget[drone.entityId] = target.entityId;
                    // A drone refused a scan reports wait=true, so the caller can hold instead of
                    // falling back.
                    if (!TryReserveOrderedScan(drone, owner, target.entityId)) { wait = true; return false; }
                    RadarScanMetrics metrics = default;
                    bool delegated;
                    WeakEntryPlan compensated;
                    // A compensation scan runs TryBuildPlan from the shared anchor and route. If
                    // it throws, the visual scan is cancelled before rethrowing so the visual does
                    // not stay open; the normal path closes it with CompleteScan.
                    try { delegated = TryBuildPlan(drone, owner, target, weapon, world, false, true, null, e.AnchorPoint, route, false, out compensated, ref metrics); }
                    catch { DTIODroneWeakEntryRadarVisualRuntime.CancelScan(); throw; }
                    // The revision is marked attempted even if the scan finds nothing, so this
                    // drone will not scan the same entry again.
                    DTIODroneWeakEntryRadarVisualRuntime.CompleteScan(); PublicAttemptedResults.Add(MakePublicAttemptKey(drone.entityId, e.Revision));
                    // Only a non-observation result is adopted. It is republished so that other
                    // drones can take it from the shared set.
                    if (delegated && compensated != null && !compensated.Observation) { compensated.SourceCorridorState = corridor.State; compensated.SourceBlockPosition = corridor.DoorPosition; plan = compensated; PublishSharedTacticalResult(owner, drone, target, compensated, "public-corridor-compensation"); Log("public-corridor-compensation", "drone=" + drone.entityId + " sourceDrone=" + e.SourceDroneEntityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + e.Revision + " routePoints=" + compensated.Route.Count + " compensationScan=True"); return true; }
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Adopts one shared slot after local checks, setting rejection to the reason for any
        /// refusal. Results that are missing, expired, self-published or already tried at this
        /// revision are skipped silently. The revision is recorded before validation, so a rejected
        /// result is not retried until a newer one is published.
        /// </summary>
        private static bool TryAdoptSharedSlot(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon, World world, DTIODroneFireCorridorResult corridor, WeakEntryPlan activePlan, SharedTacticalResult shared, ref int attemptedRevision, out WeakEntryPlan plan, out string rejection)
        {
            plan = null; rejection = "shared-result-unavailable";
            if (shared == null || Time.time >= shared.ExpiresAt || shared.SourceDroneEntityId == drone.entityId || attemptedRevision == shared.Revision) return false;
            attemptedRevision = shared.Revision;
            if (!TryCreateRecipientPlan(drone, owner, target, weapon, world, shared, out plan, out rejection)) { LogThrottled("shared-result-rejected", drone.entityId + ":" + shared.Revision, "drone=" + drone.entityId + " sourceDrone=" + shared.SourceDroneEntityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + shared.Revision + " candidateType=" + shared.CandidateKind + " reason=" + rejection + " damageAuthorityChanged=False", 1.25f); plan = null; return false; }
            if (!IsBetterThanCurrentBlock(world, corridor, plan)) { rejection = "shared-no-better-than-current-block"; LogThrottled("shared-result-rejected", drone.entityId + ":" + shared.Revision, "drone=" + drone.entityId + " sourceDrone=" + shared.SourceDroneEntityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + shared.Revision + " candidateType=" + shared.CandidateKind + " reason=" + rejection + " damageAuthorityChanged=False", 1.25f); plan = null; return false; }
            if (!IsPlanPreferredToActive(plan, activePlan)) { rejection = "shared-not-preferred-to-active-plan"; plan = null; return false; }
            plan.SourceCorridorState = corridor.State; plan.SourceBlockPosition = corridor.DoorPosition;
            Log("shared-result-adopted", "drone=" + drone.entityId + " sourceDrone=" + shared.SourceDroneEntityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + shared.Revision + " candidateType=" + shared.CandidateKind + " routePoints=" + plan.Route.Count + " localWeaponRange=" + weapon.Range.ToCultureInvariantString("0.###") + " localRevalidation=True damageAuthorityChanged=False");
            return true;
        }
        /// <summary>
        /// Ranks the candidate against the active plan first. Within rank 1, lower remaining health
        /// wins. Otherwise the candidate's route must be more than 0.25 shorter. Example: 10.0
        /// against an active 10.2 fails, because 10.25 is not below 10.2.
        /// </summary>
        private static bool IsPlanPreferredToActive(WeakEntryPlan candidate, WeakEntryPlan active)
        { if (candidate == null) return false; if (active == null) return true; int rank = GetSharedPlanRank(candidate), activeRank = GetSharedPlanRank(active); if (rank != activeRank) return rank > activeRank; if (rank == 1 && candidate.RemainingHealth != active.RemainingHealth) return candidate.RemainingHealth < active.RemainingHealth; return candidate.Route.TotalDistance + .25f < active.Route.TotalDistance; }
        /// <summary>
        /// Openable door 3, clear view 2, other non-observation plan 1, observation 0, null -1.
        /// </summary>
        private static int GetSharedPlanRank(WeakEntryPlan plan) { if (plan == null) return -1; if (plan.OpenableDoor) return 3; if (plan.ClearView) return 2; return plan.Observation ? 0 : 1; }
        /// <summary>
        /// Rebuilds a shared result as this drone's own plan. The anchor, exterior and passage
        /// points must all lie in the owner's activity box, and a route must join from the drone's
        /// position. Clear-view results then need body clearance and a clear local corridor. Block
        /// results need an unchanged block identity and a passing policy check.
        /// </summary>
        private static bool TryCreateRecipientPlan(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon, World world, SharedTacticalResult shared, out WeakEntryPlan plan, out string rejection)
        {
            plan = null; rejection = "shared-result-invalid";
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, shared.AnchorPoint) || !DTIODroneCombatActivityBoxRuntime.Contains(owner, shared.ExteriorPoint) || !DTIODroneCombatActivityBoxRuntime.Contains(owner, shared.PassagePoint)) { rejection = "shared-result-outside-activity-box"; return false; }
            if (!TryBuildSharedRecipientRoute(drone, owner, world, shared.Route, shared.AnchorPoint, out RelayRoute route, out _)) { rejection = "shared-short-link-rejected"; return false; }
            if (shared.CandidateKind == WeakEntryCandidateKind.ClearView)
            {
                if (!DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(shared.AnchorPoint)) { rejection = "shared-clear-view-body-blocked"; return false; }
                if (!DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(drone, weapon, target, shared.AnchorPoint, target.getChestPosition(), out DTIODroneFireCorridorResult clearViewCorridor) || clearViewCorridor.State != DTIODroneFireCorridorState.Clear) { rejection = "shared-clear-view-local-corridor-rejected"; return false; }
                var clearViewCandidate = new WeakEntryCandidate(shared.AnchorPoint, target.getChestPosition(), route);
                plan = new WeakEntryPlan(target.entityId, clearViewCandidate, drone.position); return true;
            }
            // The block at the shared position must resolve to exactly that position and keep the
            // same block type. Otherwise it has changed since publishing.
            BlockValue block = world.GetBlock(shared.BlockPosition); if (!TryResolveCandidateBlock(world, shared.BlockPosition, block, out Vector3i exact, out BlockValue exactBlock) || exact != shared.BlockPosition || exactBlock.type != shared.BlockType) { rejection = "shared-exact-block-identity-rejected"; return false; }
            // Builds the traversal provider from the owner position minus Origin.position, with
            // Origin.position passed alongside and a 20f argument. It is used only by the policy
            // classification below.
            var roleProvider = new DTIOPlayerNavigationTraversalProvider(world, owner.position - Origin.position, Origin.position, 20f, DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world), null);
            bool openable;
            int remainingHealth;
            // A door result whose door is already open skips policy classification and counts as
            // openable. Every other case must pass classification at the same position and block
            // type, and a door kind must also come back openable.
            if (shared.CandidateKind == WeakEntryCandidateKind.OpenableDoor && DTIODoorTraversalAuthority.IsDoorOpen(world, exact, exactBlock))
            {
                openable = true; remainingHealth = ResolveRemainingHealth(exactBlock);
            }
            else if (!DTIODroneObstacleBreachPolicyRuntime.TryClassifyWeakEntryCandidate(drone, target, world, shared.AnchorPoint, shared.AimPoint, shared.BlockPosition, exactBlock, shared.ColliderLayer, roleProvider, out var validated, out var validatedBlock, out openable, out remainingHealth, out var policyReason) || validated != shared.BlockPosition || validatedBlock.type != shared.BlockType || (shared.CandidateKind == WeakEntryCandidateKind.OpenableDoor && !openable))
            { rejection = "shared-block-policy-rejected:" + policyReason; return false; }
            else exactBlock = validatedBlock;
            // The candidate's distance is the rebuilt route length plus the straight leg from the
            // route's last point to the exterior point.
            var candidate = new WeakEntryCandidate(shared.BlockPosition, exactBlock, openable, remainingHealth, shared.AnchorPoint, shared.ExteriorPoint, shared.PassagePoint, shared.AimPoint, shared.PassageDirection, route, route.TotalDistance + Vector3.Distance(route.Last, shared.ExteriorPoint));
            plan = new WeakEntryPlan(target.entityId, candidate, drone.position); return true;
        }
        /// <summary>
        /// Finds a join point on the shared route that this drone can reach, then follows the
        /// route's remaining points to the destination. A route with more than
        /// SharedRouteMaximumPoints points is rejected. An empty route becomes a direct link, used
        /// only if that segment is clear.
        /// </summary>
        private static bool TryBuildSharedRecipientRoute(EntityDrone drone, EntityPlayer owner, World world, RelayRoute sharedRoute, Vector3 destination, out RelayRoute result, out int joinIndex)
        {
            result = default; joinIndex = -1;
            if (sharedRoute.Count < 0 || sharedRoute.Count > SharedRouteMaximumPoints) return false;
            if (sharedRoute.Count == 0)
            {
                if (!IsFriendlyAwareSegmentClear(drone, owner, world, drone.position, destination, "shared-short-link", out _)) return false;
                result = RelayRoute.Create(drone.position, destination); return true;
            }
            // The stride caps the number of probes. Example: 10 points with 4 probes gives stride
            // (10+3)/4 = 3, so indices 9, 6, 3 and 0 are tried.
            int stride = Math.Max(1, (sharedRoute.Count + SharedRouteMaximumJoinProbes - 1) / SharedRouteMaximumJoinProbes);
            for (int i = sharedRoute.Count - 1; i >= 0; i -= stride)
                if (TryBuildSharedRouteFromJoin(drone, owner, world, sharedRoute, i, destination, out result))
                { joinIndex = i; return true; }
            int tail = sharedRoute.Count - 1;
            // Index 0 is reached by the stride only when tail % stride == 0, so otherwise it is
            // probed separately. Example: 9 points gives stride 3 and probes 8, 5 and 2; since 8 %
            // 3 = 2, index 0 is then tried.
            if (tail % stride != 0 && TryBuildSharedRouteFromJoin(drone, owner, world, sharedRoute, 0, destination, out result))
            {
                joinIndex = 0;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Links the drone to the join point, then appends each later point. Every point must be in
        /// the activity box and every segment must be friendly-aware clear. Any failure resets
        /// result to default before returning false.
        /// </summary>
        private static bool TryBuildSharedRouteFromJoin(EntityDrone drone, EntityPlayer owner, World world, RelayRoute sharedRoute, int joinIndex, Vector3 destination, out RelayRoute result)
        {
            result = default; Vector3 join = sharedRoute.Get(joinIndex); if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, join) || !IsFriendlyAwareSegmentClear(drone, owner, world, drone.position, join, "shared-short-link", out _)) return false;
            result = RelayRoute.Create(drone.position, join); Vector3 previous = join;
            for (int i = joinIndex + 1; i < sharedRoute.Count; i++)
            {
                Vector3 point = sharedRoute.Get(i); RelayRoute next;
                if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, point) || !IsFriendlyAwareSegmentClear(drone, owner, world, previous, point, "shared-route-tail", out _) || !result.TryAppend(previous, point, out next)) { result = default; return false; }
                result = next; previous = point;
            }
            // The terminal leg is added only when the last point is more than 0.1 from the
            // destination (squared distance above 0.01).
            if ((previous - destination).sqrMagnitude > .01f) { RelayRoute next; if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, destination) || !IsFriendlyAwareSegmentClear(drone, owner, world, previous, destination, "shared-route-terminal", out _) || !result.TryAppend(previous, destination, out next)) { result = default; return false; } result = next; }
            return true;
        }
        /// <summary>
        /// Observation plans, null arguments and plans for a different target are not published.
        /// </summary>
        private static void PublishSharedTacticalResult(EntityPlayer owner, EntityDrone drone, EntityAlive target, WeakEntryPlan plan, string source)
        {
            if (owner == null || drone == null || target == null || plan == null || plan.Observation || plan.TargetEntityId != target.entityId) return;
            long key = MakeOwnerTargetPairKey(owner.entityId, target.entityId);
            if (!SharedTacticalResults.TryGetValue(key, out SharedTacticalSet set) || set == null) { set = new SharedTacticalSet(); SharedTacticalResults[key] = set; }
            // An equivalent result from the same drone with more than 2 s left is kept, so
            // repeated publishing does not churn revisions.
            set.PruneExpired(Time.time); var existing = set.Get(plan.CandidateKind); if (existing != null && existing.IsEquivalent(drone.entityId, plan) && existing.ExpiresAt - Time.time > 2f) return;
            // The counter wraps in unchecked arithmetic. For example, int.MaxValue + 1 becomes
            // negative and is reset to 1, so revisions stay positive.
            int revision = ++nextSharedRevision; if (revision <= 0) revision = nextSharedRevision = 1;
            var result = new SharedTacticalResult(revision, drone.entityId, plan, Time.time + SharedResultLifetime); set.Set(plan.CandidateKind, result);
            // Only door and clear-view plans enter the public cache. Its expired entries are
            // pruned before the append, and the oldest are dropped once the cache exceeds eight.
            if (plan.CandidateKind == WeakEntryCandidateKind.OpenableDoor || plan.CandidateKind == WeakEntryCandidateKind.ClearView)
            {
                if (!PublicCorridors.TryGetValue(owner.entityId, out var cache) || cache == null) { cache = new List<PublicCorridorCache>(); PublicCorridors[owner.entityId] = cache; }
                for (int i = cache.Count - 1; i >= 0; i--) if (cache[i] == null || Time.time >= cache[i].ExpiresAt) cache.RemoveAt(i);
                cache.Add(new PublicCorridorCache(revision, drone.entityId, result, Time.time + SharedResultLifetime)); while (cache.Count > 8) cache.RemoveAt(0);
                Log("public-corridor-published", "drone=" + drone.entityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + revision + " candidateType=" + plan.CandidateKind + " routePoints=" + plan.Route.Count + " ttl=" + 8f.ToCultureInvariantString("0.###"));
            }
            Log("shared-result-published", "drone=" + drone.entityId + " owner=" + owner.entityId + " target=" + target.entityId + " revision=" + revision + " candidateType=" + plan.CandidateKind + " source=" + (source ?? "unknown") + " routePoints=" + plan.Route.Count + " ttl=" + 8f.ToCultureInvariantString("0.###") + " damageAuthorityChanged=False");
        }
        /// <summary>
        /// The owner id goes in the high 32 bits and the target id in the low 32 bits. The uint
        /// casts keep a negative id from sign-extending into the other half. Example: owner 1 and
        /// target 2 give 0x0000000100000002.
        /// </summary>
        private static long MakeOwnerTargetPairKey(int ownerEntityId, int targetEntityId) { return (((long)(uint)ownerEntityId) << 32) | (uint)targetEntityId; }
        /// <summary>
        /// Uses the same layout, with the drone id high and the revision low, for
        /// PublicAttemptedResults.
        /// </summary>
        private static long MakePublicAttemptKey(int droneEntityId, int revision) { return (((long)(uint)droneEntityId) << 32) | (uint)revision; }
    }
}

/*
 * Searches for a relay route between a drone and a firing position on its target by growing two
 * best-first searches at once. One search starts at the drone's origin, plus an owner anchor when
 * possible, and heads toward the target's chest. The other starts from clear seeds around the
 * target and heads back toward the origin. Each side keeps its own node arena, frontier heap,
 * spatial novelty index and meeting index, and every accepted node queues candidate meeting pairs
 * against the other side. Nodes expand lazily through a ladder of direction tiers that spend
 * raycasts from one voxel budget held in the shared metrics.
 */
namespace DroneTurretInteractionOverhaul {
    using System.Collections.Generic;
    using UnityEngine;

    internal static partial class DTIODroneWeakEntryRadarRuntime {
        /// <summary>
        /// Competitive bidirectional synchronized Dijkstra.
        /// </summary>
        private static bool TryBuildBidirectionalOwnerTargetRoute(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon, World world,
                Vector3 origin, bool ownerAnchorAvailable, Vector3 ownerAnchor, ref RadarScanMetrics metrics, out RelayRoute route, out Vector3 viewPoint) {
            // The outs are set first so every early return leaves an empty route and a zero view
            // point; on success they come from the meeting-pair connection that succeeded.
            route = default(RelayRoute);
            viewPoint = Vector3.zero;
            // The chest point is the drone side's goal and the origin the seed for the target
            // side's heap, so both searches head toward each other's start.
            Vector3 targetPoint = target.getChestPosition();

            OwnerRadarNodeArena droneArena = new OwnerRadarNodeArena();
            OwnerRadarNodeArena targetArena = new OwnerRadarNodeArena();
            // Each heap is scored toward the opposite side's start with the same heuristic weight,
            // so the two minimum scores can be compared directly when choosing which side expands.
            OwnerRadarFrontier droneOpen = new OwnerRadarFrontier(droneArena, targetPoint, OwnerRadarHeuristicWeight);
            OwnerRadarFrontier targetOpen = new OwnerRadarFrontier(targetArena, origin, OwnerRadarHeuristicWeight);
            OwnerRadarSpatialIndex droneKnown = new OwnerRadarSpatialIndex(droneArena, OwnerRadarBidirectionalSpacing);
            OwnerRadarSpatialIndex targetKnown = new OwnerRadarSpatialIndex(targetArena, OwnerRadarBidirectionalSpacing);
            // The meeting indexes use their own meeting distance, separate from the novelty
            // spacing, and feed one pair queue spanning both arenas.
            OwnerRadarMeetingIndex droneMeetings = new OwnerRadarMeetingIndex(droneArena, OwnerRadarMeetingDistance);
            OwnerRadarMeetingIndex targetMeetings = new OwnerRadarMeetingIndex(targetArena, OwnerRadarMeetingDistance);
            OwnerRadarMeetingPairQueue meetingPairs = new OwnerRadarMeetingPairQueue(droneArena, targetArena);
            // These buffers are reused by every expansion and meeting query instead of being
            // allocated per step.
            List<Vector3> directions = new List<Vector3>();
            List<Vector3> legacyDirections = new List<Vector3>();
            List<OwnerRadarRaySample> sampleBuffer = new List<OwnerRadarRaySample>();
            List<OwnerRadarRefinementCandidate> refinementBuffer = new List<OwnerRadarRefinementCandidate>();
            List<int> meetingMatchBuffer = new List<int>();
            List<OwnerRadarMeetingCellCandidate> meetingCellBuffer = new List<OwnerRadarMeetingCellCandidate>(27);
            List<OwnerRadarMeetingPairCandidate> meetingPairBuffer = new List<OwnerRadarMeetingPairCandidate>(OwnerRadarLazyPairWidth);

            // Every node is registered in the frontier, the spatial index and the meeting index
            // together, so it can be expanded, deduplicated against and matched with the other
            // side.
            int droneRootId = droneArena.AddRoot(origin, Vector3.zero, Vector3.zero);
            metrics.OwnerArenaNodes++;
            droneOpen.Enqueue(droneRootId);
            droneKnown.Add(droneRootId);
            droneMeetings.Add(droneRootId);
            int ownerAnchorId = -1;
            bool ownerAnchoredDrone = false;
            // The anchor becomes a second drone-side seed only if it is more than 1.35 units from
            // the origin, lies inside the owner's combat activity box, and the straight movement
            // segment to it is clear.
            if (ownerAnchorAvailable) {
                float ownerAnchorDistance = Vector3.Distance(origin, ownerAnchor);
                if (ownerAnchorDistance > 1.35f && DTIODroneCombatActivityBoxRuntime.Contains(owner, ownerAnchor)
                        && IsOwnerRadarMovementSegmentClear(world, origin, ownerAnchor, ref metrics)) {
                    Vector3 anchorForward = (ownerAnchor - origin).normalized;
                    // The anchor is a child of the root with its forward set along
                    // origin-to-anchor, so routes through it still trace back to the drone.
                    ownerAnchorId = droneArena.AddChild(droneRootId, ownerAnchor, anchorForward, Vector3.zero);
                    metrics.OwnerArenaNodes++;
                    droneOpen.Enqueue(ownerAnchorId);
                    droneKnown.Add(ownerAnchorId);
                    droneMeetings.Add(ownerAnchorId);
                    metrics.OwnerAnchorSeeds++;
                    ownerAnchoredDrone = true;
                }
            }

            // Without at least one clear target seed the reverse search cannot start, so the
            // method fails with a reason before spending any expansion budget.
            if (!TryBuildTargetRadarSeeds(drone, owner, target, weapon, origin, targetArena, targetOpen,
                    targetKnown, targetMeetings, directions, ref metrics)) {
                metrics.OwnerLinkFailure = "target-frontier-seed-unavailable";
                return false;
            }

            // The open peak is tracked as the combined size of both heaps.
            metrics.OwnerOpenPeak = System.Math.Max(metrics.OwnerOpenPeak, droneOpen.Count + targetOpen.Count);
            // Seeds are matched against target seeds before any expansion, so a direct link can be
            // found with no frontier growth; the anchor is matched only while still active.
            QueueOwnerRadarMeetingPairs(droneArena, droneRootId, true, targetArena, targetMeetings, meetingPairs,
                meetingMatchBuffer, meetingCellBuffer, meetingPairBuffer, OwnerRadarLazyPairWidth, false, ref metrics);
            if (ownerAnchoredDrone && droneArena.IsActive(ownerAnchorId)) {
                QueueOwnerRadarMeetingPairs(droneArena, ownerAnchorId, true, targetArena, targetMeetings, meetingPairs,
                    meetingMatchBuffer, meetingCellBuffer, meetingPairBuffer, OwnerRadarLazyPairWidth, false, ref metrics);
            }

            // Incremented for Primary-tier expansions on both sides, this counter caps how many
            // nodes may begin a new Primary tier at OwnerRadarMaximumNodes.
            int expandedDroneNodes = 0;
            int expansionSteps = 0;
            // Every tier attempt increments expansionSteps, so the loop is bounded by this limit
            // as well as by the voxel budget flag.
            int stepBudget = OwnerRadarMaximumVoxelCalls;
            while (expansionSteps < stepBudget) {
                if (metrics.OwnerVoxelBudgetExhausted) {
                    break;
                }
                // Pending meeting pairs are tried before choosing a side, so a connection made by
                // the previous expansion wins before more rays are spent.
                if (TryConnectCompetitiveMeetingPair(drone, target, weapon, world, droneArena, targetArena, droneOpen, targetOpen,
                        meetingPairs, ref metrics, out route, out viewPoint)) {
                    return true;
                }
                if (metrics.OwnerVoxelBudgetExhausted) {
                    break;
                }

                int openTarget = targetOpen.Count;
                int openDrone = droneOpen.Count;
                // Stale-entry discard counts are drained into the metrics after each frontier read
                // so that none are lost.
                metrics.OwnerStaleHeapSkips += targetOpen.ConsumeStaleDiscardCount() + droneOpen.ConsumeStaleDiscardCount();
                // With both heaps empty nothing can grow, so the loop exits to the final pair
                // drain.
                if (openTarget == 0 && openDrone == 0) {
                    break;
                }

                float targetFrontierScore = openTarget > 0 ? targetOpen.MinimumScore : float.MaxValue;
                float droneFrontierScore = openDrone > 0 ? droneOpen.MinimumScore : float.MaxValue;
                metrics.OwnerStaleHeapSkips += targetOpen.ConsumeStaleDiscardCount() + droneOpen.ConsumeStaleDiscardCount();
                // The side with the lower minimum score expands, ties going to the drone side, and
                // an empty side scores float.MaxValue; for example drone 12.0 against target 9.5
                // expands the target side.
                bool expandDrone = openTarget == 0 || (openDrone > 0 && droneFrontierScore <= targetFrontierScore);
                // Every structure below is picked from the chosen side so one body serves both
                // directions, with the counter side only receiving meeting-pair queries.
                OwnerRadarFrontier activeOpen = expandDrone ? droneOpen : targetOpen;
                OwnerRadarNodeArena activeArena = expandDrone ? droneArena : targetArena;
                OwnerRadarSpatialIndex activeKnown = expandDrone ? droneKnown : targetKnown;
                OwnerRadarMeetingIndex activeMeetings = expandDrone ? droneMeetings : targetMeetings;
                OwnerRadarNodeArena counterArena = expandDrone ? targetArena : droneArena;
                OwnerRadarMeetingIndex counterMeetings = expandDrone ? targetMeetings : droneMeetings;
                Vector3 activeGoal = expandDrone ? targetPoint : origin;

                int currentBestId;
                if (!activeOpen.TryDequeue(out currentBestId)) {
                    continue;
                }

                metrics.OwnerStaleHeapSkips += activeOpen.ConsumeStaleDiscardCount();
                OwnerRadarArenaNode currentBest = activeArena.Get(currentBestId);
                OwnerRadarExpansionCursor cursor;
                // A popped node whose cursor cannot be taken is skipped; the cursor carries its
                // tier progress, collected samples and surface normal between expansions.
                if (!activeArena.TryTakeExpansionCursor(currentBestId, out cursor)) {
                    continue;
                }
                OwnerRadarDirectionTier tier = (OwnerRadarDirectionTier)cursor.NextTier;
                // The node cap only stops nodes about to begin their Primary tier; nodes resumed
                // at a later tier keep going, and a capped node is closed and its branch released.
                if (tier == OwnerRadarDirectionTier.Primary && expandedDroneNodes >= OwnerRadarMaximumNodes) {
                    cursor.NextTier = (byte)OwnerRadarDirectionTier.Completed;
                    activeArena.SaveExpansionCursor(currentBestId, cursor);
                    CompleteOwnerRadarExpansionBranch(activeArena, activeOpen, currentBestId, ref metrics);
                    continue;
                }

                // Per-node statistics are counted only on the Primary tier, so a node resumed at a
                // later tier is not counted twice.
                metrics.OwnerHeapPops++;
                if (tier == OwnerRadarDirectionTier.Primary) {
                    ++expandedDroneNodes;
                    if (expandDrone) {
                        metrics.OwnerBridgeNodes++;
                    } else {
                        metrics.OwnerTargetNodes++;
                    }
                    metrics.NodeCount++;
                    metrics.MaxDepth = System.Math.Max(metrics.MaxDepth, currentBest.Depth);
                }

                // The pair queue is checked again after the pop and before any rays are cast for
                // this node.
                if (TryConnectCompetitiveMeetingPair(drone, target, weapon, world, droneArena, targetArena, droneOpen, targetOpen,
                        meetingPairs, ref metrics, out route, out viewPoint)) {
                    return true;
                }
                if (metrics.OwnerVoxelBudgetExhausted) {
                    break;
                }

                Vector3 towardGoal = activeGoal - currentBest.Point;
                // A node practically at its goal has no direction to build a ladder from, so it is
                // closed without casting rays.
                if (towardGoal.sqrMagnitude <= 0.001f) {
                    cursor.NextTier = (byte)OwnerRadarDirectionTier.Completed;
                    activeArena.SaveExpansionCursor(currentBestId, cursor);
                    CompleteOwnerRadarExpansionBranch(activeArena, activeOpen, currentBestId, ref metrics);
                    continue;
                }

                Vector3 goalDirection = towardGoal.normalized;
                bool accepted = false;

                // The ladder tries tiers in order until one yields an accepted child, the cursor
                // reaches Completed, or the step limit or voxel budget runs out.
                while (cursor.NextTier < (byte)OwnerRadarDirectionTier.Completed && expansionSteps < stepBudget) {
                    tier = (OwnerRadarDirectionTier)cursor.NextTier;
                    expansionSteps++;
                    metrics.OwnerExpansionSteps++;
                    // A false result means the voxel budget ran out partway through the tier,
                    // since the sampler only fails when no voxel call remains.
                    if (!BuildAdaptiveOwnerRadarSamples(world, currentBest.Point, goalDirection,
                            currentBest.SurfaceNormal, currentBest.IncomingDirection, directions, legacyDirections, sampleBuffer,
                            refinementBuffer, expandDrone, tier, ref cursor, ref metrics)) {
                        break;
                    }
                    // The advanced tier and any surface normal are saved at once, so a later
                    // resume starts at the next tier even if this one adds no child.
                    activeArena.SaveExpansionCursor(currentBestId, cursor);

                    int acceptedChildren = 0;
                    for (int i = 0; i < sampleBuffer.Count; i++) {
                        OwnerRadarRaySample sample = sampleBuffer[i];
                        if (sample.Blocked && sample.Hit.EntityHit) {
                            // Raw entity data is never a seed.
                            continue;
                        }
                        // A blocked sample advances by at most three quarters of its clear
                        // distance, so a clear distance of 2 gives at most 1.5, further capped by
                        // OwnerRadarStep; a clear ray is capped by OwnerRadarClearAdvance.
                        float hitDistance = sample.ClearDistance;
                        float spacing = sample.Blocked
                                ? Mathf.Min(OwnerRadarStep, hitDistance * 0.75f)
                                : Mathf.Min(OwnerRadarClearAdvance, hitDistance * 0.75f);
                        // Steps shorter than the minimum advance are dropped, so a surface right
                        // in front of the node yields no child in that direction.
                        if (spacing < OwnerRadarMinimumAdvance) {
                            continue;
                        }

                        Vector3 direction = sample.Direction;
                        Vector3 candidate = currentBest.Point + direction * spacing;
                        // A block hit supplies a fresh surface normal; a clear ray inherits the
                        // parent's normal.
                        Vector3 normal = sample.Blocked && !sample.Hit.EntityHit
                                ? ResolveSurfaceNormal(sample.Hit.SurfaceNormal, direction)
                                : currentBest.SurfaceNormal;
                        // Cost accumulates straight-line step lengths from the side's seed, and
                        // the novelty checks compare it against nearby known nodes.
                        float candidateCost = currentBest.Cost + Vector3.Distance(currentBest.Point, candidate);
                        metrics.OwnerSpatialPrechecks++;
                        // A cheap precheck rejects near-duplicates before
                        // TryAppendBidirectionalRadarPoint does any world checks or creates a
                        // node.
                        if (!activeKnown.WouldBeNovel(candidate, direction, normal, candidateCost,
                                OwnerRadarBidirectionalSpacing, OwnerRadarApproachNoveltyDot)) {
                            metrics.BidirectionalDuplicateRejects++;
                            metrics.OwnerSpatialRejects++;
                            metrics.OwnerSpatialPreRejects++;
                            continue;
                        }
                        int childId;
                        if (!TryAppendBidirectionalRadarPoint(owner, world, activeArena, currentBestId, candidate, direction,
                                normal, out childId, ref metrics)) {
                            // When appending fails because the budget ran out, the remaining
                            // samples are abandoned; other failures just skip this sample.
                            if (metrics.OwnerVoxelBudgetExhausted) {
                                break;
                            }
                            continue;
                        }
                        metrics.OwnerArenaNodes++;
                        // The commit check repeats novelty against nodes added earlier in this
                        // loop; the child already exists in the arena, so a loser is marked
                        // dominated.
                        if (!activeKnown.TryAddNovel(childId, OwnerRadarBidirectionalSpacing,
                                OwnerRadarApproachNoveltyDot)) {
                            activeArena.MarkDominated(childId);
                            metrics.BidirectionalDuplicateRejects++;
                            metrics.OwnerSpatialRejects++;
                            metrics.OwnerSpatialCommitRejects++;
                            continue;
                        }

                        // Registering the child under its parent is what lets
                        // CompleteOwnerRadarExpansionBranch release the parent later.
                        activeOpen.Enqueue(childId);
                        activeArena.RegisterExpansionChild(currentBestId, childId);
                        activeMeetings.Add(childId);
                        metrics.OwnerFrontierAccepted++;
                        acceptedChildren++;
                        metrics.OwnerOpenPeak = System.Math.Max(metrics.OwnerOpenPeak, droneOpen.Count + targetOpen.Count);
                        DTIODroneWeakEntryRadarVisualRuntime.AddFrontierEdge(currentBest.Point, candidate);
                        // Each accepted child queues meeting pairs against the opposite side right
                        // away, so the next pair check can try the link it creates.
                        QueueOwnerRadarMeetingPairs(activeArena, childId, expandDrone, counterArena, counterMeetings,
                            meetingPairs, meetingMatchBuffer, meetingCellBuffer, meetingPairBuffer, OwnerRadarLazyPairWidth, false, ref metrics);
                    }

                    if (metrics.OwnerVoxelBudgetExhausted) {
                        break;
                    }
                    if (tier == OwnerRadarDirectionTier.Primary && acceptedChildren > 0) {
                        metrics.OwnerNodesResolvedAtPrimary++;
                    } else if (tier == OwnerRadarDirectionTier.Tangent && acceptedChildren > 0) {
                        metrics.OwnerNodesResolvedAtTangent++;
                    }
                    // Once a tier yields children the node stops laddering; its remaining tiers
                    // resume only if the branch release re-enqueues it after its children finish.
                    if (acceptedChildren > 0) {
                        metrics.OwnerDirectionFallbackSuppressions++;
                        accepted = true;
                        break;
                    }
                    // An empty tier with tiers left cascades to the next one within the same
                    // expansion.
                    if (cursor.NextTier < (byte)OwnerRadarDirectionTier.Completed) {
                        metrics.OwnerDirectionTierCascades++;
                    }
                }
                if (metrics.OwnerVoxelBudgetExhausted) {
                    break;
                }
                // A node that ran out of tiers without a child closes its branch, which may
                // release or reactivate ancestors; a node stopped by the step limit is left as it
                // is.
                if (!accepted && cursor.NextTier >= (byte)OwnerRadarDirectionTier.Completed) {
                    CompleteOwnerRadarExpansionBranch(activeArena, activeOpen, currentBestId, ref metrics);
                }
            }

            metrics.OwnerStaleHeapSkips += targetOpen.ConsumeStaleDiscardCount() + droneOpen.ConsumeStaleDiscardCount();
            // Pairs still queued when the loop ends are drained one last time, but only while
            // voxel budget remains.
            if (!metrics.OwnerVoxelBudgetExhausted && TryDrainOwnerRadarMeetingPairs(drone, target, weapon, world, droneArena, targetArena,
                    targetMeetings, meetingPairs, meetingMatchBuffer, meetingCellBuffer, meetingPairBuffer, ref metrics, out route, out viewPoint)) {
                return true;
            }
            // Running out of voxel budget is recorded as a termination once per failed search.
            if (metrics.OwnerVoxelBudgetExhausted) {
                metrics.OwnerVoxelBudgetTerminations++;
            }
            return false;
        }

        /// <summary>
        /// Releases a committed parent only after every accepted child has finished its own canonical
        /// direction ladder, then climbs the parent chain for dynamic tier reactivation.
        /// </summary>
        private static void CompleteOwnerRadarExpansionBranch(OwnerRadarNodeArena arena, OwnerRadarFrontier frontier,
                int nodeId, ref RadarScanMetrics metrics) {
            // The walk climbs the parent chain, bounded by the arena size plus one so a malformed
            // parent link cannot loop forever.
            int currentId = nodeId;
            int safety = arena.Count + 1;
            while (currentId >= 0 && safety-- > 0) {
                int parentId;
                bool shouldRelease;
                // The arena reports the parent and whether this completion leaves it free to
                // release; the walk stops if completion is refused.
                if (!arena.TryCompleteExpansionBranch(currentId, out parentId, out shouldRelease)) {
                    return;
                }
                // The walk stops at a root or while the parent still has accepted children
                // unfinished.
                if (parentId < 0 || !shouldRelease) {
                    return;
                }
                // A released parent with tiers left is re-enqueued to continue its ladder and the
                // walk ends there; a reactivation is counted only when Enqueue accepts it.
                if (arena.IsActive(parentId) && arena.GetExpansionTier(parentId) < (byte)OwnerRadarDirectionTier.Completed) {
                    if (frontier.Enqueue(parentId)) {
                        metrics.OwnerDirectionTierReactivations++;
                    }
                    return;
                }
                // A parent that had already finished every tier is itself complete, so its
                // completion may release the grandparent and the walk continues.
                currentId = parentId;
            }
        }

        private static bool TryBuildTargetRadarSeeds(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon,
                Vector3 droneOrigin, OwnerRadarNodeArena targetArena, OwnerRadarFrontier targetOpen,
                OwnerRadarSpatialIndex targetKnown, OwnerRadarMeetingIndex targetMeetings,
                List<Vector3> directions, ref RadarScanMetrics metrics) {
            Vector3 targetPoint = target.getChestPosition();
            // Seed directions fan out from the target toward the drone; if the two points
            // coincide, world forward stands in to avoid normalizing a zero vector.
            Vector3 towardDrone = droneOrigin - targetPoint;
            if (towardDrone.sqrMagnitude <= 0.001f) {
                towardDrone = Vector3.forward;
            }
            // The same direction builder as the drone side is used with zero normal and incoming
            // direction, then extra diagonals widen the seed arc.
            BuildOwnerRadarDirections(towardDrone.normalized, Vector3.zero, Vector3.zero, directions);
            AddTargetRadarSeedDiagonals(towardDrone.normalized, directions);

            float attackRange;
            ItemValue heldItem;
            string rejectionReason;
            // When the combat weapon range cannot be resolved, the weapon's own range is used,
            // never below 1.25.
            if (!DTIODroneGunRuntime.TryResolveCombatWeaponRange(drone, out attackRange, out heldItem, out rejectionReason)) {
                attackRange = Mathf.Max(1.25f, weapon.Range);
            }

            // The seed radius is the range times MinimumOutwardRelayAdvance held within 1.25 to
            // 4.5; a product of 10 gives 4.5, one of 0.8 gives 1.25.
            float primarySeedDistance = Mathf.Clamp(Mathf.Min(4.5f,
                    Mathf.Max(1.25f, attackRange * MinimumOutwardRelayAdvance)), 1.25f, 4.5f);
            // The shorter ring is tried only when the primary ring commits no seed at all.
            if (AddTargetRadarSeedsAtDistance(drone, owner, target, weapon, targetPoint, primarySeedDistance,
                    directions, targetArena, targetOpen, targetKnown, targetMeetings, ref metrics)) {
                return true;
            }

            // A coplanar wall can sit across the primary spawn arc. The shorter concentric ring
            // offers one more set of viewpoints.
            return primarySeedDistance > 1.3f
                    && AddTargetRadarSeedsAtDistance(drone, owner, target, weapon, targetPoint, 1.25f,
                        directions, targetArena, targetOpen, targetKnown, targetMeetings, ref metrics);
        }

        private static bool AddTargetRadarSeedsAtDistance(EntityDrone drone, EntityPlayer owner, EntityAlive target, DroneWeapons.Weapon weapon,
                Vector3 targetPoint, float seedDistance, List<Vector3> directions,
                OwnerRadarNodeArena targetArena, OwnerRadarFrontier targetOpen,
                OwnerRadarSpatialIndex targetKnown, OwnerRadarMeetingIndex targetMeetings, ref RadarScanMetrics metrics) {
            // Returns true once any seed is committed; each direction places its seed at the ring
            // radius, but never closer than TargetRadarSeedInset.
            bool addedAny = false;
            for (int i = 0; i < directions.Count; i++) {
                Vector3 direction = directions[i];
                Vector3 start = targetPoint + direction * Mathf.Max(TargetRadarSeedInset, seedDistance);
                metrics.OwnerSpatialPrechecks++;
                // The precheck uses zero normal and zero cost, since seeds have neither, to skip
                // directions that would duplicate an earlier seed.
                if (!targetKnown.WouldBeNovel(start, direction, Vector3.zero, 0f,
                        OwnerRadarBidirectionalSpacing, OwnerRadarApproachNoveltyDot)) {
                    metrics.BidirectionalDuplicateRejects++;
                    metrics.OwnerSpatialRejects++;
                    metrics.OwnerSpatialPreRejects++;
                    continue;
                }

                metrics.OwnerTargetRays++;
                metrics.OwnerCoarseRays++;
                metrics.OwnerTargetClearProbes++;
                DTIODroneFireCorridorResult result;
                // A seed counts only if it lies in the owner's combat activity box, the drone body
                // fits there, and the fire corridor from it to the chest evaluates Clear; the
                // checks stop at the first failure.
                bool clear = DTIODroneCombatActivityBoxRuntime.Contains(owner, start)
                        && DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(start)
                        && DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(drone, weapon, target, start, targetPoint, out result)
                        && result.State == DTIODroneFireCorridorState.Clear;
                // Rejected seeds are still drawn, flagged as blocked.
                DTIODroneWeakEntryRadarVisualRuntime.AddCoarseRay(targetPoint, start, !clear);
                if (!clear) {
                    continue;
                }

                // Seeds are roots whose forward is their outward direction; a seed that fails the
                // commit novelty check is kept in the arena but marked dominated.
                int rootId = targetArena.AddRoot(start, direction, Vector3.zero);
                metrics.OwnerArenaNodes++;
                if (!targetKnown.TryAddNovel(rootId, OwnerRadarBidirectionalSpacing,
                        OwnerRadarApproachNoveltyDot)) {
                    targetArena.MarkDominated(rootId);
                    metrics.BidirectionalDuplicateRejects++;
                    metrics.OwnerSpatialRejects++;
                    metrics.OwnerSpatialCommitRejects++;
                    continue;
                }
                targetOpen.Enqueue(rootId);
                targetMeetings.Add(rootId);
                metrics.TargetSeedCandidates++;
                addedAny = true;
            }
            return addedAny;
        }

        private static bool BuildAdaptiveOwnerRadarSamples(World world, Vector3 origin, Vector3 goalDirection,
                Vector3 surfaceNormal, Vector3 incomingDirection,
                List<Vector3> directions, List<Vector3> legacyDirections, List<OwnerRadarRaySample> samples,
                List<OwnerRadarRefinementCandidate> refinements, bool bridgeSide,
                OwnerRadarDirectionTier tier, ref OwnerRadarExpansionCursor cursor, ref RadarScanMetrics metrics) {
            // Both buffers hold only this tier's work; coarse samples from earlier tiers live in
            // the cursor instead.
            samples.Clear();
            refinements.Clear();
            // A surface normal found by an earlier Primary ray on this node overrides the node's
            // stored normal, so later tiers are built around the wall actually hit.
            if (cursor.HasSurfaceNormal) {
                surfaceNormal = cursor.CurrentSurfaceNormal;
            }
            int primaryCount;
            int tangentCount;
            int verticalCount;
            // The ladder is rebuilt from the same inputs on every call, and the three counts serve
            // as cumulative end offsets; with counts 5, 9 and 14 the Tangent tier casts indices 5
            // to 8.
            BuildOwnerRadarDirectionLadder(goalDirection, surfaceNormal, incomingDirection,
                    directions, legacyDirections, out primaryCount, out tangentCount, out verticalCount);
            int firstIndex;
            int lastExclusive;
            switch (tier) {
                case OwnerRadarDirectionTier.Primary:
                    firstIndex = 0;
                    lastExclusive = primaryCount;
                    break;
                case OwnerRadarDirectionTier.Tangent:
                    firstIndex = primaryCount;
                    lastExclusive = tangentCount;
                    break;
                case OwnerRadarDirectionTier.Vertical:
                    firstIndex = tangentCount;
                    lastExclusive = verticalCount;
                    break;
                // Any tier past Vertical takes the rest of the ladder and is recorded as a legacy
                // escalation.
                default:
                    firstIndex = verticalCount;
                    lastExclusive = directions.Count;
                    metrics.OwnerLegacyEscalations++;
                    break;
            }

            for (int i = firstIndex; i < lastExclusive; i++) {
                metrics.OwnerSampleIntents++;
                if (!AddOwnerRadarRaySample(world, origin, directions[i], false, bridgeSide, tier, samples, ref metrics)) {
                    return false;
                }

                // Each coarse sample is kept in the cursor so the Legacy tier can compare rays
                // cast during earlier expansions of this node.
                cursor.AddCoarseSample(samples[samples.Count - 1]);
                OwnerRadarRaySample newest = samples[samples.Count - 1];
                // Only a Primary ray that hits a block with a usable normal updates the cursor
                // normal, and a later such hit replaces an earlier one.
                if (tier == OwnerRadarDirectionTier.Primary && newest.Blocked && !newest.Hit.EntityHit
                        && newest.Hit.SurfaceNormal.sqrMagnitude > 0.001f) {
                    cursor.CurrentSurfaceNormal = ResolveSurfaceNormal(newest.Hit.SurfaceNormal, newest.Direction);
                    cursor.HasSurfaceNormal = true;
                }
            }

            // The Legacy tier looks for pairs of nearby coarse rays whose results disagree and
            // casts an extra ray along each pair's bisector.
            if (tier == OwnerRadarDirectionTier.Legacy) {
                int coarseCount = cursor.CoarseSampleCount;
                for (int i = 0; i < coarseCount; i++) {
                    OwnerRadarRaySample left = cursor.GetCoarseSample(i);
                    for (int j = i + 1; j < coarseCount; j++) {
                        OwnerRadarRaySample right = cursor.GetCoarseSample(j);
                        float pairDot = Vector3.Dot(left.Direction, right.Direction);
                        // Pairs further apart than OwnerRadarAdaptivePairDotMinimum are skipped,
                        // keeping bisectors between neighbouring rays.
                        if (pairDot < OwnerRadarAdaptivePairDotMinimum) {
                            continue;
                        }
                        float score = ScoreOwnerRadarDiscontinuity(left, right, pairDot);
                        if (score <= 0f) {
                            continue;
                        }
                        Vector3 bisector = left.Direction + right.Direction;
                        // A near-zero bisector means the two directions are opposite and have no
                        // usable midpoint.
                        if (bisector.sqrMagnitude <= 0.001f) {
                            continue;
                        }
                        refinements.Add(new OwnerRadarRefinementCandidate(bisector.normalized, score));
                    }
                }
                // Highest scores come first, so the cap of six spends rays on the sharpest
                // discontinuities.
                refinements.Sort(delegate(OwnerRadarRefinementCandidate left, OwnerRadarRefinementCandidate right) {
                    return right.Score.CompareTo(left.Score);
                });
                metrics.OwnerAdaptiveDiscontinuities += refinements.Count;
                int acceptedRefinements = 0;
                for (int i = 0; i < refinements.Count && acceptedRefinements < 6; i++) {
                    Vector3 refinementDirection = refinements[i].Direction;
                    // Bisectors nearly parallel to a ladder direction or to an earlier refinement
                    // are skipped; accepted ones join legacyDirections so later candidates are
                    // checked against them.
                    if (ContainsOwnerRadarDirection(legacyDirections, refinementDirection)) {
                        continue;
                    }
                    legacyDirections.Add(refinementDirection);
                    if (!AddOwnerRadarRaySample(world, origin, refinementDirection, true, bridgeSide, tier, samples, ref metrics)) {
                        return false;
                    }
                    acceptedRefinements++;
                }
            }

            // The cursor advances one tier after a full pass, so a node never repeats a tier;
            // after Legacy it reaches Completed.
            cursor.NextTier = (byte)((byte)tier + 1);
            return true;
        }

        /// <summary>
        /// Executes one first-hit voxel query and immediately converts it to Owner -> blocker/free-end evidence.
        /// </summary>
        private static bool AddOwnerRadarRaySample(World world, Vector3 origin, Vector3 direction, bool refinement,
                bool bridgeSide, OwnerRadarDirectionTier tier,
                List<OwnerRadarRaySample> samples, ref RadarScanMetrics metrics) {
            // The budget is checked before any counting or casting, so a failed call leaves the
            // sample list unchanged.
            if (!TryConsumeOwnerRadarVoxelCall(ref metrics)) {
                return false;
            }
            if (bridgeSide) {
                metrics.OwnerBridgeRays++;
            } else {
                metrics.OwnerTargetRays++;
            }
            if (refinement) {
                metrics.OwnerAdaptiveRefinementRays++;
            } else {
                switch (tier) {
                    case OwnerRadarDirectionTier.Primary:
                        metrics.OwnerLazyPrimaryRays++;
                        break;
                    case OwnerRadarDirectionTier.Tangent:
                        metrics.OwnerLazyTangentRays++;
                        break;
                    case OwnerRadarDirectionTier.Vertical:
                        metrics.OwnerLazyVerticalRays++;
                        break;
                    default:
                        metrics.OwnerLegacyFallbackRays++;
                        break;
                }
                metrics.OwnerCoarseRays++;
            }
            metrics.OwnerSampleVoxelCalls++;
            RadarHit hit;
            // A blocked ray ends at the hit point and a clear ray at full RadarRange; both
            // segments are drawn for the radar visual.
            bool blocked = TryCastFirstVoxel(world, origin, direction, RadarRange, out hit);
            Vector3 segmentEnd = blocked ? hit.Point : origin + direction * RadarRange;
            if (refinement) {
                DTIODroneWeakEntryRadarVisualRuntime.AddRefinementRay(origin, segmentEnd, blocked);
            } else {
                DTIODroneWeakEntryRadarVisualRuntime.AddCoarseRay(origin, segmentEnd, blocked);
            }
            // The clear distance backs off from the hit by OwnerRadarSurfaceClearance and is
            // floored at zero, so a hit at 3 leaves 3 minus the clearance; a clear ray keeps the
            // whole RadarRange.
            float clearDistance = blocked
                    ? Mathf.Max(0f, hit.Distance - OwnerRadarSurfaceClearance)
                    : RadarRange;
            samples.Add(new OwnerRadarRaySample(direction, blocked, hit, clearDistance, refinement));
            return true;
        }

        private static bool TryConsumeOwnerRadarVoxelCall(ref RadarScanMetrics metrics) {
            // This only reads OwnerVoxelLogicalCalls; once it reaches the maximum, the exhausted
            // flag latches true and a stop is counted only on that first transition.
            if (metrics.OwnerVoxelLogicalCalls < OwnerRadarMaximumVoxelCalls) {
                return true;
            }
            if (!metrics.OwnerVoxelBudgetExhausted) {
                metrics.OwnerVoxelBudgetStops++;
            }
            metrics.OwnerVoxelBudgetExhausted = true;
            return false;
        }

        private static float ScoreOwnerRadarDiscontinuity(OwnerRadarRaySample left, OwnerRadarRaySample right, float pairDot) {
            float score = 0f;
            // A blocked ray next to a clear one scores 4; with pairDot 0.9 the result is 4 + 0.225
            // = 4.225.
            if (left.Blocked != right.Blocked) {
                score += 4f;
            } else if (left.Blocked && right.Blocked) {
                // When both rays hit, a depth jump of 2.5 times OwnerRadarAdaptiveRangeJump adds 1
                // + 2.5, and the added part is capped at 3.
                float depthDelta = Mathf.Abs(left.ClearDistance - right.ClearDistance);
                if (depthDelta >= OwnerRadarAdaptiveRangeJump) {
                    score += 1f + Mathf.Min(3f, depthDelta / OwnerRadarAdaptiveRangeJump);
                }
                // An entity hit beside a block hit adds 2; two block hits whose normals diverge
                // past OwnerRadarAdaptiveNormalDot add 2 plus the shortfall.
                if (left.Hit.EntityHit != right.Hit.EntityHit) {
                    score += 2f;
                } else if (!left.Hit.EntityHit && !right.Hit.EntityHit
                        && left.Hit.SurfaceNormal.sqrMagnitude > 0.001f && right.Hit.SurfaceNormal.sqrMagnitude > 0.001f) {
                    float normalAlignment = Vector3.Dot(left.Hit.SurfaceNormal.normalized, right.Hit.SurfaceNormal.normalized);
                    if (normalAlignment < OwnerRadarAdaptiveNormalDot) {
                        score += 2f + (OwnerRadarAdaptiveNormalDot - normalAlignment);
                    }
                }
            }
            // Two clear rays or two matching hits score zero and produce no refinement; a positive
            // score gains up to 0.25 more for closer pairs.
            return score <= 0f ? 0f : score + Mathf.Max(0f, pairDot) * 0.25f;
        }


        private static bool ContainsOwnerRadarDirection(List<Vector3> directions, Vector3 direction) {
            for (int i = 0; i < directions.Count; i++) {
                // Directions whose dot product reaches 0.985 count as the same; the scan is linear
                // over the list.
                if (Vector3.Dot(directions[i], direction) >= 0.985f) {
                    return true;
                }
            }
            return false;
        }
    }
}

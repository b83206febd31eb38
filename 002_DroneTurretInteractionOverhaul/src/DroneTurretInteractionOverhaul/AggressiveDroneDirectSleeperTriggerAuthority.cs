/*
 * Picks sleeper-spawn volumes for a player's aggressive drones to set off, fires them once a drone
 * arrives, and builds navigation path contracts for a player. TryGetRaidCandidate scans chunks
 * around the owner for volumes that can fire either directly or through a linked trigger volume.
 * It keeps the nearest reachable endpoint as the owner's cached candidate. TryCommitRaidTrigger
 * later checks that candidate against the drone's position and touches the volume, and
 * ReportAirspaceRouteResult puts volumes on a retry cooldown from route outcomes. All of this
 * state sits in static collections keyed by owner entity id, and Clear resets it.
 * DTIOPlayerNavigationCore wraps a traversal provider, a topology snapshot and the origin captured
 * at creation into a contract.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All state is static and keyed by the owner's entity id, so every drone of one owner shares
    /// one cached candidate, one trigger cooldown and one set of per-volume retry times.
    /// </summary>
    internal static class DTIOAggressiveSleeperTriggerAuthority
    {
        internal const string EvidenceSession = "DTIO-DRONE-AGGRESSIVE-RAID-1.1.44-20260721";

        /// <summary>
        /// After a successful trigger, both the owner's next trigger time and next probe time are
        /// set this far ahead.
        /// </summary>
        private const float TriggerIntervalSeconds = 2.5f;
        /// <summary>
        /// Stored as the owner's next probe time after a scan that finds no candidate.
        /// </summary>
        private const float EmptyProbeIntervalSeconds = 1.00f;
        /// <summary>
        /// How long a freshly found candidate may be returned from the cache without rescanning.
        /// </summary>
        private const float PendingProbeIntervalSeconds = 0.25f;
        /// <summary>
        /// Cooldown for one owner-volume pair after it was blocked, failed revalidation or got a
        /// final route report.
        /// </summary>
        private const float BlockedVolumeRetrySeconds = 15f;
        /// <summary>
        /// An endpoint more than this far above or below the owner's position counts as blocked.
        /// </summary>
        private const float MaximumOwnerVerticalRaidSeparation = 6f;
        private const float EvidenceHeartbeatSeconds = 8f;
        /// <summary>
        /// Squared arrival tolerance: 0.85 × 0.85 = 0.7225, so the drone must be within 0.85 units
        /// of its required final position.
        /// </summary>
        private const float TriggerArrivalRadiusSqr = 0.7225f;

        private static readonly Dictionary<int, float> NextOwnerProbeAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextOwnerTriggerAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, DTIOAggressiveRaidCandidate> CandidateByOwner = new Dictionary<int, DTIOAggressiveRaidCandidate>();
        /// <summary>
        /// Keyed by MakeOwnerVolumeKey; a value is the Time.time before which that owner-volume
        /// pair is skipped.
        /// </summary>
        private static readonly Dictionary<long, float> VolumeRetryAt = new Dictionary<long, float>();
        private static readonly Dictionary<int, float> NextEvidenceAt = new Dictionary<int, float>();
        /// <summary>
        /// Scratch sets cleared at the start of each scan and only meaningful during it.
        /// </summary>
        private static readonly HashSet<int> VisitedVolumeIds = new HashSet<int>();
        private static readonly HashSet<long> VisitedGroupKeys = new HashSet<long>();
        /// <summary>
        /// Scratch list for PruneRetryState, since VolumeRetryAt cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<long> StaleRetryKeys = new List<long>();

        /// <summary>
        /// Returns false without scanning when spawn waves are disabled in the game stats, the
        /// owner is missing or dead, or range is not positive. Otherwise it reuses a recent cached
        /// candidate or scans every chunk touching the owner's range square. It keeps the volume
        /// whose player endpoint is closest to the owner.
        /// </summary>
        internal static bool TryGetRaidCandidate(
            World world,
            EntityPlayer owner,
            float range,
            out DTIOAggressiveRaidCandidate candidate)
        {
            candidate = default(DTIOAggressiveRaidCandidate);
            if (world == null || owner == null || owner.IsDead() || range <= 0f || !GameStats.GetBool(EnumGameStats.AISpawnWave))
            {
                return false;
            }

            float nextOwnerProbe;
            // Inside the probe window, a cached candidate that is still available is returned
            // without scanning. Otherwise the cache entry is dropped and a full scan runs even
            // though the window has not passed.
            if (NextOwnerProbeAt.TryGetValue(owner.entityId, out nextOwnerProbe) && Time.time < nextOwnerProbe)
            {
                DTIOAggressiveRaidCandidate remembered;
                if (CandidateByOwner.TryGetValue(owner.entityId, out remembered) && IsCandidateAvailable(world, remembered))
                {
                    candidate = remembered;
                    return true;
                }

                CandidateByOwner.Remove(owner.entityId);
            }

            // Expired retry entries are removed first, so the map holds only live cooldowns during
            // the scan.
            PruneRetryState();
            VisitedVolumeIds.Clear();
            VisitedGroupKeys.Clear();
            int scannedCount = 0, availableCount = 0, blockedCount = 0;
            DTIOAggressiveRaidCandidate best = default(DTIOAggressiveRaidCandidate);
            bool hasBest = false;
            float bestOwnerDistanceSqr = float.MaxValue;
            // The search area is the square of side 2 × range around the owner, converted to chunk
            // coordinates. The true distance limit is applied per endpoint further down.
            int minX = World.toChunkXZ(Utils.Fastfloor(owner.position.x - range));
            int maxX = World.toChunkXZ(Utils.Fastfloor(owner.position.x + range));
            int minZ = World.toChunkXZ(Utils.Fastfloor(owner.position.z - range));
            int maxZ = World.toChunkXZ(Utils.Fastfloor(owner.position.z + range));

            for (int chunkX = minX; chunkX <= maxX; chunkX++)
            {
                for (int chunkZ = minZ; chunkZ <= maxZ; chunkZ++)
                {
                    Chunk chunk = world.GetChunkSync(chunkX, chunkZ) as Chunk;
                    if (chunk == null)
                    {
                        continue;
                    }
                    List<int> volumeIds = chunk.GetSleeperVolumes();
                    if (volumeIds == null)
                    {
                        continue;
                    }
                    for (int offset = 0; offset < volumeIds.Count; offset++)
                    {
                        int volumeId = volumeIds[offset];
                        // A volume spanning several chunks appears in each chunk's list; the set
                        // makes it count once per scan.
                        if (!VisitedVolumeIds.Add(volumeId))
                        {
                            continue;
                        }
                        scannedCount++;

                        SleeperVolume volume;
                        // A lookup that throws skips the volume instead of aborting the scan.
                        try
                        {
                            volume = world.GetSleeperVolume(volumeId);
                        }
                        catch
                        {
                            continue;
                        }

                        bool directAvailable = IsDirectVolumeAvailable(world, volume);
                        TriggerVolume sourceTrigger = null;
                        int sourceTriggerId = -1;
                        // A volume that cannot fire directly is still eligible when an untriggered
                        // trigger volume in its prefab unlocks it; otherwise it is skipped.
                        if (!directAvailable &&
                            !TryFindLinkedTriggerVolume(
                                world,
                                volume,
                                owner.position,
                                out sourceTriggerId,
                                out sourceTrigger))
                        {
                            continue;
                        }
                        // Ungrouped volumes are keyed by their own id, so each one competes alone.
                        // Grouped volumes share one key, so a group is considered once.
                        long groupKey = MakeGroupKey(volumeId, volume);
                        if (VisitedGroupKeys.Contains(groupKey))
                        {
                            continue;
                        }

                        long ownerVolumeKey = MakeOwnerVolumeKey(owner.entityId, volumeId);
                        float retryAt;
                        // Volumes on this owner's retry cooldown are skipped and not counted as
                        // available.
                        if (VolumeRetryAt.TryGetValue(ownerVolumeKey, out retryAt) && Time.time < retryAt)
                        {
                            continue;
                        }

                        availableCount++;
                        // A direct volume uses its box widened by the sleeper trigger padding. A
                        // linked one uses the trigger volume's box shrunk by InsetTriggerBounds.
                        Vector3 playerMinimum = directAvailable
                            ? (volume.BoxMin - SleeperVolume.triggerPaddingMin).ToVector3()
                            : sourceTrigger.BoxMin.ToVector3();
                        Vector3 playerMaximum = directAvailable
                            ? (volume.BoxMax + SleeperVolume.triggerPaddingMax).ToVector3()
                            : sourceTrigger.BoxMax.ToVector3();
                        if (!directAvailable)
                        {
                            InsetTriggerBounds(ref playerMinimum, ref playerMaximum);
                        }
                        // The bounds are shifted down 0.8 so the clamp compares against the
                        // owner's feet position; the offset is added back to get the trigger
                        // point. Example: a box with y 10..13 becomes 9.2..12.2, an owner at y 9
                        // clamps to 9.2, and the trigger point is at y 10.
                        Vector3 playerFeetOffset = new Vector3(0f, 0.8f, 0f);
                        Vector3 playerMinimumPoint = playerMinimum - playerFeetOffset;
                        Vector3 playerMaximumPoint = playerMaximum - playerFeetOffset;
                        Vector3 playerEndpoint = ClosestPointInBounds(
                            owner.position,
                            playerMinimumPoint,
                            playerMaximumPoint);
                        Vector3 playerTriggerPoint = playerEndpoint + playerFeetOffset;
                        float ownerDistanceSqr =
                            (playerEndpoint - owner.position).sqrMagnitude;
                        float ownerVerticalDelta = Mathf.Abs(playerEndpoint.y - owner.position.y);
                        // CheckTrigger is applied only to direct volumes. For linked volumes the
                        // endpoint already lies inside the trigger box by construction.
                        if (ownerVerticalDelta > MaximumOwnerVerticalRaidSeparation ||
                            ownerDistanceSqr > range * range ||
                            (directAvailable && !volume.CheckTrigger(world, playerTriggerPoint)))
                        {
                            // No current same-floor endpoint. Keep the cached
                            // negative state instead of making distant or
                            // vertically separated floors eligible.
                            blockedCount++;
                            VolumeRetryAt[ownerVolumeKey] = Time.time + BlockedVolumeRetrySeconds;
                            continue;
                        }

                        // A group is marked visited only once one of its volumes passes all
                        // filters, so a blocked volume does not hide the rest of its group. Only a
                        // strictly shorter distance replaces the best, so ties keep the first
                        // found.
                        if (VisitedGroupKeys.Add(groupKey) &&
                            (!hasBest || ownerDistanceSqr < bestOwnerDistanceSqr))
                        {
                            bestOwnerDistanceSqr = ownerDistanceSqr;
                            hasBest = true;
                            // The candidate starts with Pending reachability; this method does not
                            // check whether the drone can actually reach the endpoint.
                            best = BuildCandidate(
                                volumeId,
                                volume,
                                directAvailable
                                    ? DTIOAggressiveRaidTriggerSourceKind.SleeperVolume
                                    : DTIOAggressiveRaidTriggerSourceKind.TriggerVolume,
                                directAvailable ? volumeId : sourceTriggerId,
                                DTIOPlayerReachabilityState.Pending,
                                playerEndpoint,
                                playerMinimumPoint,
                                playerMaximumPoint,
                                playerFeetOffset,
                                ownerDistanceSqr,
                                "raid-airspace-plan-required");
                        }
                    }
                }
            }

            if (hasBest)
            {
                // The new best is cached for only the short pending window, so it is re-checked
                // soon.
                NextOwnerProbeAt[owner.entityId] = Time.time + PendingProbeIntervalSeconds;
                CandidateByOwner[owner.entityId] = best;
                candidate = best;
                LogScan(owner, null, scannedCount, availableCount, blockedCount, "raid-pending");
                return true;
            }

            // No candidate: the cache entry is dropped and the empty probe time is recorded.
            CandidateByOwner.Remove(owner.entityId);
            NextOwnerProbeAt[owner.entityId] = Time.time + EmptyProbeIntervalSeconds;
            LogScan(owner, null, scannedCount, availableCount, blockedCount, "no-airspace-candidate");
            return false;
        }

        /// <summary>
        /// The checks run in this order: arguments and Aggressive policy, cached candidate match,
        /// volume still available, drone arrival, owner cooldown, then trigger-point revalidation.
        /// Each failure sets a distinct reason string and returns false. Only revalidation failure
        /// and unavailability change stored state.
        /// </summary>
        internal static bool TryCommitRaidTrigger(
            World world,
            EntityDrone drone,
            EntityPlayer owner,
            int volumeId,
            Vector3 triggerPoint,
            float range,
            out string reason)
        {
            reason = "raid-trigger-invalid";
            if (world == null ||
                drone == null ||
                owner == null ||
                owner.IsDead() ||
                volumeId < 0 ||
                range <= 0f ||
                !drone.belongsToPlayerId(owner.entityId) ||
                DTIODroneCombatPolicyRuntime.GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }

            DTIOAggressiveRaidCandidate candidate;
            // The commit must name the same volume as the owner's cached candidate; anything else
            // reports the candidate as stale.
            if (!CandidateByOwner.TryGetValue(owner.entityId, out candidate) ||
                !candidate.IsValid ||
                candidate.VolumeId != volumeId)
            {
                reason = "raid-candidate-stale";
                return false;
            }

            // A throwing lookup leaves volume null, which IsCandidateAvailable rejects.
            SleeperVolume volume;
            try
            {
                volume = world.GetSleeperVolume(volumeId);
            }
            catch
            {
                volume = null;
            }

            if (!IsCandidateAvailable(world, candidate, volume))
            {
                CandidateByOwner.Remove(owner.entityId);
                reason = "raid-volume-unavailable";
                return false;
            }

            Vector3 playerFeetOffset = candidate.PlayerFeetOffset;
            // For the candidate's own trigger point (endpoint plus feet offset), this equals
            // endpoint + 1.35 up, the hover point BuildCandidate stores. Example: endpoint y 9.2,
            // trigger y 10.0, required y 10.55.
            Vector3 requiredDroneFinalPosition = triggerPoint - playerFeetOffset + Vector3.up * 1.35f;
            if ((drone.position - requiredDroneFinalPosition).sqrMagnitude
                > TriggerArrivalRadiusSqr)
            {
                reason = "raid-drone-not-arrived";
                return false;
            }

            float nextOwnerTrigger;
            // The owner cooldown is checked only after arrival, so a drone still flying reports
            // not-arrived rather than cooldown.
            if (NextOwnerTriggerAt.TryGetValue(owner.entityId, out nextOwnerTrigger) && Time.time < nextOwnerTrigger)
            {
                reason = "raid-trigger-owner-cooldown";
                return false;
            }
            TriggerVolume commitTriggerVolume = null;
            bool directScheduleAllowsTrigger;
            // A linked trigger volume is re-resolved by id and the point must lie inside its raw
            // box. A direct volume asks the sleeper volume's own CheckTrigger.
            if (candidate.TriggerSourceKind == DTIOAggressiveRaidTriggerSourceKind.TriggerVolume)
            {
                commitTriggerVolume = GetLinkedTriggerVolume(world, volume, candidate.TriggerSourceId);
                directScheduleAllowsTrigger = commitTriggerVolume != null &&
                    IsInsideTriggerVolume(commitTriggerVolume, triggerPoint);
            }
            else
            {
                directScheduleAllowsTrigger = volume.CheckTrigger(world, triggerPoint);
            }

            // Range is measured from the trigger point, not from the feet endpoint used during the
            // scan.
            if ((triggerPoint - owner.position).sqrMagnitude > range * range ||
                !directScheduleAllowsTrigger)
            {
                // A failed revalidation puts the volume on the blocked cooldown and drops the
                // candidate, so the next scan looks elsewhere.
                VolumeRetryAt[MakeOwnerVolumeKey(owner.entityId, volumeId)] = Time.time + BlockedVolumeRetrySeconds;
                CandidateByOwner.Remove(owner.entityId);
                reason = "raid-trigger-revalidation-failed";
                return false;
            }

            // A linked source touches the trigger volume; a direct one touches the whole sleeper
            // group for the owner.
            if (commitTriggerVolume != null)
            {
                commitTriggerVolume.Touch(world, owner);
            }
            else
            {
                volume.TouchGroup(world, owner, false);
            }
            Log.Out(
                "[DTIO Sleeper Trigger] session=DTIO-AUTOLOOT-SCARCITY-FALLBACK-1.2.12-20260806 source=dtio-aggressive drone=" +
                drone.entityId.ToString(CultureInfo.InvariantCulture) +
                " owner=" + owner.entityId.ToString(CultureInfo.InvariantCulture) +
                " volume=" + volumeId.ToString(CultureInfo.InvariantCulture) +
                " group=" + volume.groupId.ToString(CultureInfo.InvariantCulture) +
                " triggerSource=" + candidate.TriggerSourceKind.ToString() +
                " triggerSourceId=" + candidate.TriggerSourceId.ToString(CultureInfo.InvariantCulture) +
                " triggerPoint=" + triggerPoint.ToString());
            // Cleared combat backoff lets the owner's drones route again at this volume's respawn
            // targets.
            InvalidateVolumeCombatBackoff(
                owner,
                volume,
                commitTriggerVolume != null
                    ? "raid-trigger-graph-triggered"
                    : "raid-triggered");
            // Both timers are pushed ahead so no further trigger is accepted for the owner during
            // the interval.
            NextOwnerTriggerAt[owner.entityId] = Time.time + TriggerIntervalSeconds;
            NextOwnerProbeAt[owner.entityId] = Time.time + TriggerIntervalSeconds;
            CandidateByOwner.Remove(owner.entityId);
            // The volume's retry entry is removed so it can be picked again once it becomes
            // available.
            VolumeRetryAt.Remove(MakeOwnerVolumeKey(owner.entityId, volumeId));
            reason =
                commitTriggerVolume != null
                    ? "raid-trigger-graph-triggered"
                    : "raid-triggered";
            DTIOLog.Combat(
                "aggressive-raid-triggered",
                "session=" + EvidenceSession +
                " drone=" + drone.entityId.ToString(CultureInfo.InvariantCulture) +
                " owner=" + owner.entityId.ToString(CultureInfo.InvariantCulture) +
                " volume=" + volumeId.ToString(CultureInfo.InvariantCulture) +
                " group=" + volume.groupId.ToString(CultureInfo.InvariantCulture) +
                " source=" + candidate.TriggerSourceKind.ToString() +
                " sourceId=" + candidate.TriggerSourceId.ToString(CultureInfo.InvariantCulture) +
                " priority=" + volume.isPriority.ToString() +
                " trigger=" + triggerPoint.ToString() +
                " interval=" + TriggerIntervalSeconds.ToCultureInvariantString("0.###"));
            return true;
        }


        /// <summary>
        /// Pending, not-committed and stale-revision states are ignored. Every other state is
        /// treated as final and puts the owner-volume pair on the blocked cooldown.
        /// </summary>
        internal static void ReportAirspaceRouteResult(
            EntityPlayer owner,
            int volumeId,
            DTIOAirspaceRouteState routeState)
        {
            if (owner == null ||
                volumeId < 0 ||
                routeState == DTIOAirspaceRouteState.NotCommitted ||
                routeState == DTIOAirspaceRouteState.Pending ||
                routeState == DTIOAirspaceRouteState.StaleRevision)
            {
                return;
            }
            // Reject a durable player-room result once. Do not scan the rest
            // of that room every frame while the group remains visible.
            VolumeRetryAt[MakeOwnerVolumeKey(owner.entityId, volumeId)] =
                Time.time + BlockedVolumeRetrySeconds;
            DTIOAggressiveRaidCandidate remembered;
            // The cached candidate is dropped only when it is for the reported volume.
            if (CandidateByOwner.TryGetValue(owner.entityId, out remembered) && remembered.VolumeId == volumeId)
            {
                CandidateByOwner.Remove(owner.entityId);
            }
            // The probe time is set to the short pending window.
            NextOwnerProbeAt[owner.entityId] = Time.time + PendingProbeIntervalSeconds;
        }

        /// <summary>
        /// Resets every collection, including cooldowns, for all owners.
        /// </summary>
        internal static void Clear()
        {
            NextOwnerProbeAt.Clear();
            NextOwnerTriggerAt.Clear();
            CandidateByOwner.Clear();
            VolumeRetryAt.Clear();
            NextEvidenceAt.Clear();
            VisitedVolumeIds.Clear();
            VisitedGroupKeys.Clear();
            StaleRetryKeys.Clear();
        }

        /// <summary>
        /// A direct volume must not be trigger-only, must not be spawned or spawning, and must not
        /// be awaiting a player touch. It needs spawn points or respawn entries. If it was cleared,
        /// its respawn time must have passed in world time.
        /// </summary>
        private static bool IsDirectVolumeAvailable(World world, SleeperVolume volume)
        {
            return volume != null &&
                !volume.IsTriggerAndNoRespawn &&
                !volume.isSpawned &&
                !volume.isSpawning &&
                volume.playerTouchedToUpdate == null &&
                (volume.spawnPointList.Count > 0 || volume.respawnMap.Count > 0) &&
                (!volume.wasCleared || world.worldTime >= volume.respawnTime);
        }

        /// <summary>
        /// Resolves the volume by id. An invalid candidate or a lookup that throws counts as
        /// unavailable.
        /// </summary>
        private static bool IsCandidateAvailable(World world, DTIOAggressiveRaidCandidate candidate)
        {
            if (!candidate.IsValid)
            {
                return false;
            }
            try
            {
                return IsCandidateAvailable(
                    world,
                    candidate,
                    world.GetSleeperVolume(candidate.VolumeId));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Linked candidates also need their stored trigger volume to still be valid; direct ones
        /// use only the direct rules.
        /// </summary>
        private static bool IsCandidateAvailable(
            World world,
            DTIOAggressiveRaidCandidate candidate,
            SleeperVolume volume)
        {
            if (candidate.TriggerSourceKind == DTIOAggressiveRaidTriggerSourceKind.TriggerVolume)
            {
                return IsLinkedSleeperAvailable(world, volume) &&
                   GetLinkedTriggerVolume(world, volume, candidate.TriggerSourceId) != null;
            }
            return IsDirectVolumeAvailable(world, volume);
        }

        /// <summary>
        /// The counterpart of IsDirectVolumeAvailable for trigger-only volumes. It also requires at
        /// least one triggered-by index and a prefab instance that can be searched for trigger
        /// volumes.
        /// </summary>
        private static bool IsLinkedSleeperAvailable(World world, SleeperVolume volume)
        {
            return volume != null &&
                volume.IsTriggerAndNoRespawn &&
                !volume.isSpawned &&
                !volume.isSpawning &&
                volume.playerTouchedToUpdate == null &&
                volume.TriggeredByIndices.Count > 0 &&
                volume.prefabInstance != null &&
                (volume.spawnPointList.Count > 0 || volume.respawnMap.Count > 0) &&
                (!volume.wasCleared || world.worldTime >= volume.respawnTime);
        }

        /// <summary>
        /// Searches only the volume's own prefab instance. A trigger volume is skipped when the
        /// world cannot map its box to an id.
        /// </summary>
        private static bool TryFindLinkedTriggerVolume(
            World world,
            SleeperVolume volume,
            Vector3 ownerPosition,
            out int triggerVolumeId,
            out TriggerVolume triggerVolume)
        {
            triggerVolumeId = -1;
            triggerVolume = null;
            if (!IsLinkedSleeperAvailable(world, volume))
            {
                return false;
            }

            // Choose the nearest untriggered trigger volume whose trigger
            // layer unlocks this sleeper.
            List<TriggerVolume> triggers = volume.prefabInstance.triggerVolumes;
            float nearestDistanceSqr = float.MaxValue;
            for (int i = 0; i < triggers.Count; i++)
            {
                TriggerVolume candidate = triggers[i];
                if (candidate == null ||
                    candidate.isTriggered ||
                    !candidate.HasAnyTriggers() ||
                    !SharesTriggerLayer(candidate, volume))
                {
                    continue;
                }
                int candidateId = world.FindTriggerVolume(candidate.BoxMin, candidate.BoxMax);
                if (candidateId < 0)
                {
                    continue;
                }
                Vector3 minimum = candidate.BoxMin.ToVector3();
                Vector3 maximum = candidate.BoxMax.ToVector3();
                InsetTriggerBounds(ref minimum, ref maximum);
                Vector3 feetOffset = new Vector3(0f, 0.8f, 0f);
                // The distance uses the same inset box and feet shift as the scan's endpoint, so
                // the nearest trigger here matches how the endpoint is measured.
                float distanceSqr = (
                    ClosestPointInBounds(
                        ownerPosition,
                        minimum - feetOffset,
                        maximum - feetOffset) - ownerPosition).sqrMagnitude;
                // Only a strictly closer trigger replaces the current one, so ties keep the
                // earlier entry.
                if (distanceSqr >= nearestDistanceSqr)
                {
                    continue;
                }
                nearestDistanceSqr = distanceSqr;
                triggerVolumeId = candidateId;
                triggerVolume = candidate;
            }
            return triggerVolume != null;
        }

        /// <summary>
        /// Returns null unless the trigger volume with this id is still untriggered, belongs to the
        /// same prefab instance and still unlocks this sleeper.
        /// </summary>
        private static TriggerVolume GetLinkedTriggerVolume(
            World world,
            SleeperVolume volume,
            int triggerVolumeId)
        {
            if (!IsLinkedSleeperAvailable(world, volume) || triggerVolumeId < 0)
            {
                return null;
            }

            TriggerVolume candidate;
            try
            {
                candidate = world.GetTriggerVolume(triggerVolumeId);
            }
            catch
            {
                return null;
            }

            return candidate != null &&
                !candidate.isTriggered &&
                candidate.PrefabInstance == volume.prefabInstance &&
                candidate.HasAnyTriggers() &&
                SharesTriggerLayer(candidate, volume)
                ? candidate
                : null;
        }

        /// <summary>
        /// True when any index this trigger volume sets appears in the sleeper's triggered-by list;
        /// empty lists give false.
        /// </summary>
        private static bool SharesTriggerLayer(TriggerVolume source, SleeperVolume volume)
        {
            for (int i = 0; i < source.TriggersIndices.Count; i++)
            {
                if (volume.TriggeredByIndices.Contains(source.TriggersIndices[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests the raw trigger box rather than the inset one. A point chosen inside the inset box
        /// therefore passes with 0.15 units of margin.
        /// </summary>
        private static bool IsInsideTriggerVolume(TriggerVolume source, Vector3 triggerPoint)
        {
            // The minimum bound is inclusive, the maximum bound exclusive.
            return triggerPoint.x >= source.BoxMin.x && triggerPoint.x < source.BoxMax.x &&
                triggerPoint.y >= source.BoxMin.y && triggerPoint.y < source.BoxMax.y &&
                triggerPoint.z >= source.BoxMin.z && triggerPoint.z < source.BoxMax.z;
        }

        /// <summary>
        /// Each axis shrinks by 0.15 on both sides. Example: x 4..8 becomes 4.15..7.85.
        /// </summary>
        private static void InsetTriggerBounds(ref Vector3 minimum, ref Vector3 maximum)
        {
            const float boundaryInset = 0.15f;
            InsetAxis(ref minimum.x, ref maximum.x, boundaryInset);
            InsetAxis(ref minimum.y, ref maximum.y, boundaryInset);
            InsetAxis(ref minimum.z, ref maximum.z, boundaryInset);
        }

        private static void InsetAxis(ref float minimum, ref float maximum, float inset)
        {
            // Axes 0.3 wide or narrower collapse to their center instead of inverting. Example: y
            // 5..5.2 becomes 5.1..5.1.
            if (maximum - minimum > inset * 2f)
            {
                minimum += inset;
                maximum -= inset;
                return;
            }
            float center = (minimum + maximum) * 0.5f;
            minimum = center;
            maximum = center;
        }

        /// <summary>
        /// Stores three derived points: the feet endpoint, the drone hover point 1.35 above it
        /// (matching TryCommitRaidTrigger's arrival target) and the trigger point. A null volume
        /// yields group 0 and not priority.
        /// </summary>
        private static DTIOAggressiveRaidCandidate BuildCandidate(
            int volumeId,
            SleeperVolume volume,
            DTIOAggressiveRaidTriggerSourceKind triggerSourceKind,
            int triggerSourceId,
            DTIOPlayerReachabilityState reachability,
            Vector3 playerEndpoint,
            Vector3 playerMinimum,
            Vector3 playerMaximum,
            Vector3 playerFeetOffset,
            float ownerDistanceSqr,
            string reason)
        {
            return new DTIOAggressiveRaidCandidate(
                volumeId,
                volume == null
                    ? 0
                    : volume.groupId,
                triggerSourceKind,
                triggerSourceId,
                volume != null && volume.isPriority,
                reachability,
                playerEndpoint,
                playerEndpoint + Vector3.up * 1.35f,
                playerEndpoint + playerFeetOffset,
                playerMinimum,
                playerMaximum,
                playerFeetOffset,
                ownerDistanceSqr,
                reason);
        }

        /// <summary>
        /// Returns the point itself when it is inside the box, otherwise the nearest point on the
        /// box, clamped per axis.
        /// </summary>
        private static Vector3 ClosestPointInBounds(
            Vector3 point,
            Vector3 minimum,
            Vector3 maximum)
        {
            return new Vector3(
                Mathf.Clamp(point.x, minimum.x, maximum.x),
                Mathf.Clamp(point.y, minimum.y, maximum.y),
                Mathf.Clamp(point.z, minimum.z, maximum.z));
        }

        /// <summary>
        /// The owner id fills the high 32 bits and the volume id the low 32 bits. The uint cast
        /// stops a negative id from sign-extending over the owner bits. Example: owner 3, volume 7
        /// gives 12884901895.
        /// </summary>
        private static long MakeOwnerVolumeKey(int ownerEntityId, int volumeId)
        {
            return ((long)ownerEntityId << 32) | (uint)volumeId;
        }

        /// <summary>
        /// Clears the fleet coordinator's route backoff for every target id in the volume's respawn
        /// map. A null volume or map does nothing.
        /// </summary>
        private static void InvalidateVolumeCombatBackoff(
            EntityPlayer owner,
            SleeperVolume volume,
            string reason)
        {
            if (volume == null || volume.respawnMap == null)
            {
                return;
            }
            foreach (int target in volume.respawnMap.Keys)
            {
                DTIODroneFleetCoordinatorRuntime.InvalidateCombatRouteBackoffForTarget(
                    owner,
                    target,
                    reason);
            }
        }

        /// <summary>
        /// Grouped volumes get the prefab instance hash in the high 32 bits plus the low 16 bits of
        /// groupId. Ungrouped or prefab-less volumes fall back to their volume id.
        /// </summary>
        private static long MakeGroupKey(int volumeId, SleeperVolume volume)
        {
            if (volume == null || volume.groupId == 0 || volume.prefabInstance == null)
            {
                return volumeId;
            }
            return ((long)((uint)volume.prefabInstance.GetHashCode()) << 32) + ((ushort)volume.groupId);
        }

        /// <summary>
        /// Collect-then-remove, so entries whose time is at or before now are deleted without
        /// changing the dictionary mid-enumeration.
        /// </summary>
        private static void PruneRetryState()
        {
            StaleRetryKeys.Clear();
            foreach (KeyValuePair<long, float> entry in VolumeRetryAt)
            {
                if (entry.Value <= Time.time)
                {
                    StaleRetryKeys.Add(entry.Key);
                }
            }
            for (int i = 0; i < StaleRetryKeys.Count; i++)
            {
                VolumeRetryAt.Remove(StaleRetryKeys[i]);
            }
        }

        /// <summary>
        /// Logs at most once per owner every 8 seconds; calls inside that window are dropped. A
        /// null drone prints as fleet.
        /// </summary>
        private static void LogScan(
            EntityPlayer owner,
            EntityDrone drone,
            int scannedCount,
            int availableCount,
            int blockedCount,
            string result)
        {
            float nextEvidence;
            if (NextEvidenceAt.TryGetValue(owner.entityId, out nextEvidence) && Time.time < nextEvidence)
            {
                return;
            }
            NextEvidenceAt[owner.entityId] = Time.time + EvidenceHeartbeatSeconds;
            DTIOLog.Combat(
                "aggressive-direct-trigger-scan",
                "session=" + EvidenceSession +
                " drone=" + (drone != null ? drone.entityId.ToString(CultureInfo.InvariantCulture) : "fleet") +
                " owner=" + owner.entityId.ToString(CultureInfo.InvariantCulture) +
                " result=" + result +
                " scanned=" + scannedCount.ToString(CultureInfo.InvariantCulture) +
                " available=" + availableCount.ToString(CultureInfo.InvariantCulture) +
                " blocked=" + blockedCount.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Immutable bundle from DTIOPlayerNavigationCore. OriginAtCreation records the origin offset
    /// in effect when the provider was built with an origin-relative center.
    /// </summary>
    internal sealed class DTIOPlayerNavigationPathContract
    {
        internal readonly Vector3 CenterWorld;
        internal readonly Vector3 OriginAtCreation;
        internal readonly float Radius;
        internal readonly int EnabledTags;
        internal readonly DTIOPlayerNavigationTraversalProvider TraversalProvider;
        internal readonly DTIOPlayerTopologySnapshot TopologySnapshot;

        internal DTIOPlayerNavigationPathContract(
            Vector3 centerWorld,
            Vector3 originAtCreation,
            float radius,
            int enabledTags,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            DTIOPlayerTopologySnapshot topologySnapshot)
        {
            CenterWorld = centerWorld;
            OriginAtCreation = originAtCreation;
            Radius = radius;
            EnabledTags = enabledTags;
            TraversalProvider = traversalProvider;
            TopologySnapshot = topologySnapshot;
        }
    }

    internal static class DTIOPlayerNavigationCore
    {
        internal const string EvidenceSession = "DTIO-PLAYER-NAVIGATION-CORE-1.1.38-20260720";

        /// <summary>
        /// Builds a fresh topology snapshot, with locked doors not bypassed.
        /// </summary>
        internal static bool TryCreateContract(
            EntityPlayer owner,
            Vector3 centerWorld,
            float radius,
            out DTIOPlayerNavigationPathContract contract)
        {
            return TryCreateContract(
                owner,
                centerWorld,
                radius,
                null,
                true,
                false,
                out contract);
        }

        /// <summary>
        /// Same as the plain overload but lets the traversal provider bypass locked doors the owner
        /// is not authorized for.
        /// </summary>
        internal static bool TryCreateLockedDoorBypassContract(
            EntityPlayer owner,
            Vector3 centerWorld,
            float radius,
            out DTIOPlayerNavigationPathContract contract)
        {
            return TryCreateContract(
                owner,
                centerWorld,
                radius,
                null,
                true,
                true,
                out contract);
        }

        /// <summary>
        /// Reuses a caller-supplied snapshot instead of building one, and fails when it is null.
        /// </summary>
        internal static bool TryCreateContract(
            EntityPlayer owner,
            Vector3 centerWorld,
            float radius,
            DTIOPlayerTopologySnapshot topologySnapshot,
            out DTIOPlayerNavigationPathContract contract)
        {
            return TryCreateContract(
                owner,
                centerWorld,
                radius,
                topologySnapshot,
                false,
                false,
                out contract);
        }

        /// <summary>
        /// Fails with a null contract when the owner is missing or dead, no world exists, or radius
        /// is not positive. It also fails when a snapshot cannot be built or none was supplied.
        /// </summary>
        private static bool TryCreateContract(
            EntityPlayer owner,
            Vector3 centerWorld,
            float radius,
            DTIOPlayerTopologySnapshot topologySnapshot,
            bool buildTopologySnapshot,
            bool bypassUnauthorizedLockedDoors,
            out DTIOPlayerNavigationPathContract contract)
        {
            contract = null;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || owner.IsDead() || world == null || radius <= 0f)
            {
                return false;
            }

            // Origin.position is read once. The provider receives the center minus this origin,
            // and the contract keeps both values.
            Vector3 originAtCreation = Origin.position;
            PlatformUserIdentifierAbs ownerUserId = ResolveOwnerUserId(owner, world);
            DTIOPlayerNavigationTraversalProvider traversalProvider =
                new DTIOPlayerNavigationTraversalProvider(
                    world,
                    centerWorld - originAtCreation,
                    originAtCreation,
                    radius,
                    ownerUserId,
                    topologySnapshot,
                    bypassUnauthorizedLockedDoors);
            // The snapshot is built with the provider itself and then attached to it. The provider
            // therefore starts without a snapshot in this path.
            if (buildTopologySnapshot)
            {
                if (!DTIOPlayerTopologySnapshot.TryBuild(
                    owner,
                    world,
                    centerWorld,
                    radius,
                    traversalProvider,
                    out topologySnapshot))
                {
                    return false;
                }
                traversalProvider.SetTopologySnapshot(topologySnapshot);
            }
            else if (topologySnapshot == null)
            {
                return false;
            }

            contract = new DTIOPlayerNavigationPathContract(
                centerWorld,
                originAtCreation,
                radius,
                BuildEnabledTags(owner),
                traversalProvider,
                topologySnapshot);
            return true;
        }

        /// <summary>
        /// Builds a bitmask starting from 265, adding 16 for ladder-capable owners and 4 for owners
        /// at most 1 unit tall. Example: both apply gives 265 | 16 | 4 = 285.
        /// </summary>
        private static int BuildEnabledTags(EntityPlayer owner)
        {
            int tags = 265;
            if (owner != null && owner.bCanClimbLadders)
            {
                tags |= 16;
            }
            if (owner != null && owner.height <= 1f)
            {
                tags |= 4;
            }
            return tags;
        }

        /// <summary>
        /// The local primary player gets the platform's internal local identifier. Other owners are
        /// looked up among connected clients by entity id. The result is null when no connection
        /// manager or matching client exists. Owner and world must be non-null.
        /// </summary>
        internal static PlatformUserIdentifierAbs ResolveOwnerUserId(EntityPlayer owner, World world)
        {
            EntityPlayerLocal localPlayer = world.GetPrimaryPlayer();
            if (localPlayer != null && localPlayer.entityId == owner.entityId)
            {
                return Platform.PlatformManager.InternalLocalUserIdentifier;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            ClientInfo ownerInfo = connectionManager != null ? connectionManager.Clients.ForEntityId(owner.entityId) : null;
            return ownerInfo != null ? ownerInfo.InternalId : null;
        }
    }
}

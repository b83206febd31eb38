/*
 * Decides whether a drone may loot a container inside a POI, depending on how far the owning
 * player has explored it. ObservePlayer records, per player entity id, each sleeper volume that a
 * point 0.8 above the player has entered. Evaluate calls ObservePlayer first and then inspects the
 * volumes that contain the container's centre. A priority volume must be visited and cleared, an
 * ordinary one only visited, and a container outside all volumes must be touched or within 5.5 of
 * the player. Decision lines and container-block lines share one dedup dictionary with an
 * eight-second window, and Clear resets it together with the visited sets.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOPoiExplorationAuthority
    {
        public const string EvidenceSession = "DTIO-POI-EXPLORATION-AUTHORITY-1.1.32-20260719";
        /// <summary>
        /// Inclusive distance, from the player's position to the container centre, within which a
        /// container counts as locally revealed.
        /// </summary>
        private const float UnmappedContainerRevealDistance = 5.5f;
        private const float DecisionHeartbeatSeconds = 8f;
        /// <summary>
        /// Visited volumes per player entity id. Entries are only ever added here and are removed
        /// only by Clear.
        /// </summary>
        private static readonly Dictionary<int, HashSet<SleeperVolume>> VisitedVolumesByPlayer =
            new Dictionary<int, HashSet<SleeperVolume>>();
        /// <summary>
        /// Last logged signature and next allowed log time per key, shared by LogDecision and
        /// LogContainerBlock.
        /// </summary>
        private static readonly Dictionary<string, DecisionObservation> DecisionObservations =
            new Dictionary<string, DecisionObservation>(System.StringComparer.Ordinal);
        private struct DecisionObservation
        {
            public readonly string Signature;
            public readonly float NextLogAt;
            public DecisionObservation(string signature, float nextLogAt)
            {
                Signature = signature;
                NextLogAt = nextLogAt;
            }
        }

        public static void ObservePlayer(EntityPlayer player, PrefabInstance prefab)
        {
            if (player == null || prefab == null || prefab.sleeperVolumes == null)
            {
                return;
            }
            HashSet<SleeperVolume> visited;
            if (!VisitedVolumesByPlayer.TryGetValue(player.entityId, out visited))
            {
                visited = new HashSet<SleeperVolume>();
                VisitedVolumesByPlayer[player.entityId] = visited;
            }
            // Membership is tested at a point 0.8 above the player's position rather than at the
            // feet.
            Vector3 position = player.position + new Vector3(0f, 0.8f, 0f);
            for (int index = 0; index < prefab.sleeperVolumes.Count; index++)
            {
                SleeperVolume volume = prefab.sleeperVolumes[index];
                // Add returns false for a volume already recorded, so each volume is logged once
                // per player until Clear.
                if (volume == null || !Contains(volume, position) || !visited.Add(volume))
                {
                    continue;
                }
                DTIOLog.PoiExploration("player-visited",
                    "session=" + EvidenceSession +
                    " owner=" + player.entityId.ToString(CultureInfo.InvariantCulture) +
                    " prefab=" + SafePrefabName(prefab) +
                    " volumeMin=" + volume.BoxMin +
                    " volumeMax=" + volume.BoxMax +
                    " group=" + volume.groupId.ToString(CultureInfo.InvariantCulture) +
                    " priority=" + volume.isPriority +
                    " cleared=" + volume.wasCleared);
            }
        }

        public static DTIOPoiLootDecision Evaluate(
            EntityPlayer player,
            PrefabInstance prefab,
            Vector3i containerPosition,
            bool containerTouched,
            int droneEntityId,
            out DTIOPoiExplorationEvidence evidence)
        {
            evidence = new DTIOPoiExplorationEvidence();
            // Without a player there is no exploration to check, so access is refused.
            if (player == null)
            {
                evidence.Reason = "owner-missing";
                LogDecision(player, prefab, containerPosition, droneEntityId, DTIOPoiLootDecision.Blocked, evidence);
                return DTIOPoiLootDecision.Blocked;
            }
            // A container outside any prefab is not governed by POI exploration and is allowed.
            if (prefab == null)
            {
                evidence.Reason = "outside-poi-authority";
                LogDecision(player, prefab, containerPosition, droneEntityId, DTIOPoiLootDecision.Allowed, evidence);
                return DTIOPoiLootDecision.Allowed;
            }
            // Recording first lets the volume the player is standing in count in this same call.
            ObservePlayer(player, prefab);
            List<SleeperVolume> volumes = prefab.sleeperVolumes;
            if (volumes == null || volumes.Count == 0)
            {
                return EvaluateLocalReveal(player, prefab, containerPosition, containerTouched, droneEntityId, "prefab-without-sleeper-volume", out evidence);
            }

            // Volumes are tested against the container's cell centre, such as (3.5,2.5,7.5) for
            // block (3,2,7).
            Vector3 canonicalPosition = containerPosition.ToVector3() + Vector3.one * 0.5f;
            SleeperVolume firstUnrevealedPriority = null;
            SleeperVolume firstHolder = null;
            SleeperVolume firstOrdinaryVolume = null;
            HashSet<SleeperVolume> visited;
            VisitedVolumesByPlayer.TryGetValue(player.entityId, out visited);
            for (int index = 0; index < volumes.Count; index++)
            {
                SleeperVolume volume = volumes[index];
                if (volume == null || !Contains(volume, canonicalPosition))
                {
                    continue;
                }
                bool playerVisited = visited != null && visited.Contains(volume);
                // A priority volume that contains the container takes over the decision from any
                // ordinary volume.
                if (volume.isPriority)
                {
                    firstUnrevealedPriority = volume;
                    if (!playerVisited)
                    {
                        // An unvisited priority volume ends the scan and will block.
                        break;
                    }
                    if (IsPriorityVolumeCleared(volume))
                    {
                        // A visited and cleared priority volume stays selected, but the scan goes
                        // on. Example: [P1 visited and cleared, P2 unvisited] ends on P2 and
                        // blocks; [P1 visited and cleared, O1] keeps P1 and allows.
                        continue;
                    }
                    break;
                }
                if (firstOrdinaryVolume == null)
                {
                    firstOrdinaryVolume = volume;
                }
                // Each visited ordinary volume overwrites the previous one, so this ends on the
                // last visited match in list order.
                if (playerVisited)
                {
                    firstHolder = volume;
                }
            }
            if (firstUnrevealedPriority != null)
            {
                evidence.Volume = firstUnrevealedPriority;
                evidence.IsPriority = true;
                evidence.PlayerVisited = visited != null && visited.Contains(firstUnrevealedPriority);
                evidence.WasCleared = IsPriorityVolumeCleared(firstUnrevealedPriority);
                // Allowed only when the player has visited the selected priority volume and it is
                // cleared.
                bool allowed = evidence.PlayerVisited && evidence.WasCleared;
                evidence.Reason = !evidence.PlayerVisited
                    ? "priority-volume-not-player-visited"
                    : !evidence.WasCleared
                        ? "priority-volume-not-cleared"
                        : "priority-volume-cleared";
                DTIOPoiLootDecision priorityDecision = allowed
                    ? DTIOPoiLootDecision.Allowed
                    : DTIOPoiLootDecision.Blocked;
                LogDecision(player, prefab, containerPosition, droneEntityId, priorityDecision, evidence);
                return priorityDecision;
            }
            if (firstOrdinaryVolume != null)
            {
                // The evidence shows a visited volume when one exists, otherwise the first
                // containing one.
                evidence.Volume = firstHolder ?? firstOrdinaryVolume;
                evidence.PlayerVisited = firstHolder != null;
                // For ordinary volumes the cleared flag is only reported; the decision rests on
                // the visit alone.
                evidence.WasCleared = evidence.Volume.wasCleared;
                evidence.Reason = evidence.PlayerVisited
                    ? "ordinary-volume-player-visited"
                    : "ordinary-volume-not-player-visited";
                DTIOPoiLootDecision ordinaryDecision = evidence.PlayerVisited
                    ? DTIOPoiLootDecision.Allowed
                    : DTIOPoiLootDecision.Blocked;
                LogDecision(player, prefab, containerPosition, droneEntityId, ordinaryDecision, evidence);
                return ordinaryDecision;
            }
            // The container lies in the prefab but in none of its volumes, so proximity or touch
            // decides.
            return EvaluateLocalReveal(player, prefab, containerPosition, containerTouched, droneEntityId, "unmapped-container", out evidence);
        }

        public static void Clear()
        {
            VisitedVolumesByPlayer.Clear();
            DecisionObservations.Clear();
        }

        public static void LogContainerBlock(EntityPlayer player, Vector3i containerPosition, int droneEntityId, string reason)
        {
            int ownerId = player != null ? player.entityId : -1;
            // The "container-block:" prefix keeps these keys apart from LogDecision keys in the
            // shared dictionary.
            string key = "container-block:"
                + ownerId.ToString(CultureInfo.InvariantCulture) + ":"
                + droneEntityId.ToString(CultureInfo.InvariantCulture) + ":"
                + containerPosition;
            // Only the reason forms the fingerprint, so the same reason repeats at most once every
            // eight seconds per key.
            string fingerprint = reason ?? string.Empty;
            DecisionObservation observed;
            if (DecisionObservations.TryGetValue(key, out observed) &&
                observed.Signature == fingerprint && Time.time < observed.NextLogAt)
            {
                return;
            }
            DecisionObservations[key] = new DecisionObservation(fingerprint, Time.time + DecisionHeartbeatSeconds);
            DTIOLog.PoiExploration("container-blocked",
                "session=" + EvidenceSession +
                " drone=" + droneEntityId.ToString(CultureInfo.InvariantCulture) +
                " owner=" + ownerId.ToString(CultureInfo.InvariantCulture) +
                " container=" + containerPosition +
                " reason=" + fingerprint);
        }

        private static bool IsPriorityVolumeCleared(SleeperVolume volume)
        {
            return volume != null && volume.wasCleared;
        }

        private static DTIOPoiLootDecision EvaluateLocalReveal(
            EntityPlayer player,
            PrefabInstance prefab,
            Vector3i containerPosition,
            bool containerTouched,
            int droneEntityId,
            string reasonPrefix,
            out DTIOPoiExplorationEvidence evidence)
        {
            // The player is non-null here, because Evaluate returns before calling this method
            // when it is null.
            evidence = new DTIOPoiExplorationEvidence();
            // Unvisited PoI containers are sealed everywhere, not only inside a mapped
            // SleeperVolume. Direct interaction is allowed only for a touched container or
            // when the player is locally revealing nearby loot.
            Vector3 canonical = containerPosition.ToVector3() + Vector3.one * 0.5f;
            float distance = Vector3.Distance(player.position, canonical);
            // Example: container (0,0,0) has centre (0.5,0.5,0.5); a player at (4.5,0.5,3.5) is
            // exactly 5 away, so it counts as revealed.
            bool revealed = containerTouched || distance <= UnmappedContainerRevealDistance;
            evidence.PlayerVisited = revealed;
            // Touch takes precedence in the reason even when the player is also within range.
            evidence.Reason = containerTouched
                ? reasonPrefix + "-player-touched"
                : revealed
                    ? reasonPrefix + "-near-player"
                    : reasonPrefix + "-not-revealed";
            DTIOPoiLootDecision decision = revealed
                ? DTIOPoiLootDecision.Allowed
                : DTIOPoiLootDecision.Blocked;
            LogDecision(player, prefab, containerPosition, droneEntityId, decision, evidence);
            return decision;
        }

        private static bool Contains(SleeperVolume volume, Vector3 position)
        {
            // Min is inclusive and max exclusive. With BoxMin (0,0,0) and BoxMax (10,5,10), a
            // point at y=5 is outside.
            return position.x >= volume.BoxMin.x && position.x < volume.BoxMax.x &&
                   position.y >= volume.BoxMin.y && position.y < volume.BoxMax.y &&
                   position.z >= volume.BoxMin.z && position.z < volume.BoxMax.z;
        }

        private static void LogDecision(
            EntityPlayer player,
            PrefabInstance prefab,
            Vector3i containerPosition,
            int droneEntityId,
            DTIOPoiLootDecision decision,
            DTIOPoiExplorationEvidence evidence)
        {
            int ownerId = player != null ? player.entityId : -1;
            string key = ownerId.ToString(CultureInfo.InvariantCulture) + ":"
                + droneEntityId.ToString(CultureInfo.InvariantCulture) + ":"
                + containerPosition;
            // The volume bounds are not part of the fingerprint, so a change only in the selected
            // volume does not log again within the window.
            string fingerprint = decision.ToString() + "|" + (evidence.Reason ?? string.Empty) + "|"
                + evidence.PlayerVisited.ToString() + "|" + evidence.IsPriority.ToString() + "|"
                + evidence.WasCleared.ToString();
            DecisionObservation observed;
            if (DecisionObservations.TryGetValue(key, out observed) &&
                observed.Signature == fingerprint && Time.time < observed.NextLogAt)
            {
                return;
            }
            DecisionObservations[key] = new DecisionObservation(fingerprint, Time.time + DecisionHeartbeatSeconds);
            SleeperVolume volume = evidence.Volume;
            DTIOLog.PoiExploration("decision",
                "session=" + EvidenceSession +
                " drone=" + droneEntityId.ToString(CultureInfo.InvariantCulture) +
                " owner=" + ownerId.ToString(CultureInfo.InvariantCulture) +
                " prefab=" + SafePrefabName(prefab) +
                " container=" + containerPosition +
                " result=" + decision +
                " reason=" + (evidence.Reason ?? string.Empty) +
                " volumeMin=" + (volume != null ? volume.BoxMin.ToString() : "none") +
                " volumeMax=" + (volume != null ? volume.BoxMax.ToString() : "none") +
                " group=" + (volume != null ? volume.groupId.ToString(CultureInfo.InvariantCulture) : "none") +
                " priority=" + evidence.IsPriority +
                " playerVisited=" + evidence.PlayerVisited +
                " cleared=" + evidence.WasCleared);
        }

        private static string SafePrefabName(PrefabInstance prefab)
        {
            // Gives "none" for a missing prefab or an empty name, so log lines always carry a
            // value.
            return prefab != null && !string.IsNullOrEmpty(prefab.name) ? prefab.name : "none";
        }
    }
}

/*
 * Holds the data types exchanged by fleet decision-making, plus one piece of logic: a backoff
 * ledger that tracks retry deadlines. The ledger keeps one entry per long key, each holding a
 * target id, a retry time and a fingerprint of the conditions under which the backoff was set.
 * IsBackedOff treats an entry as active only while its time has not arrived and the caller's
 * current fingerprint still matches, and it removes the entry the moment either check fails. Each
 * mutation can report a transition record to an optional observer. The remaining classes are plain
 * field holders: the policy, the per-decision and per-drone snapshots, raid candidates, route
 * results, directives, route query traces and result counters.
 */
using System;
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Production builds a new instance on every read, so a caller that edits its copy does not
    /// affect others.
    /// </summary>
    public sealed class DTIOFleetDecisionPolicy
    {
        public static DTIOFleetDecisionPolicy Production
        {
            get { return new DTIOFleetDecisionPolicy(); }
        }
        public string PolicyId = "state_aware_backoff_v4";
        public DTIOKernelRaidGate RaidGate;
        public int DistinctAssignmentBypassPriorityTier = 1;
        public int PassiveTerminalYieldPriorityTier = 5;
        public DTIOTerminalSleepingAction TerminalSleepingAction =
            DTIOTerminalSleepingAction.LoadedSleeperRaid;
        public bool DirectFireCorridorReadyBypassesRoute;
        public bool DirectAggressiveAssaultBypassesRoute = true;
        public bool DirectAggressiveRaidBypassesRoute = true;
    }

    /// <summary>
    /// Captures the conditions under which a combat-route backoff was recorded. A change in any
    /// field ends the backoff early.
    /// </summary>
    public struct DTIOCombatRouteBackoffFingerprint
    {
        public bool IsSleeping;
        public int PriorityTier;
        public int TargetCellX;
        public int TargetCellY;
        public int TargetCellZ;
        public long TopologyRevision;
        public long PermissionRevision;
        /// <summary>
        /// Checks fields in a fixed order and reports only the first difference. Example: if both
        /// priority tier and topology revision differ, the reason is "priority-tier-changed". On a
        /// match the reason is the empty string.
        /// </summary>
        internal bool Matches(DTIOCombatRouteBackoffFingerprint other, out string changeReason)
        {
            if (IsSleeping != other.IsSleeping)
            {
                changeReason = "sleeper-state-changed";
                return false;
            }
            if (PriorityTier != other.PriorityTier)
            {
                changeReason = "priority-tier-changed";
                return false;
            }
            if (TargetCellX != other.TargetCellX
                || TargetCellY != other.TargetCellY
                || TargetCellZ != other.TargetCellZ)
            {
                changeReason = "target-cell-changed";
                return false;
            }
            if (TopologyRevision != other.TopologyRevision)
            {
                changeReason = "topology-revision-changed";
                return false;
            }
            if (PermissionRevision != other.PermissionRevision)
            {
                changeReason = "permission-revision-changed";
                return false;
            }
            changeReason = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Keyed backoff store. Transition records take the drone id from the key's upper 32 bits: a
    /// key of (12L &lt;&lt; 32) | 345 reports drone 12.
    /// </summary>
    public sealed class DTIOCombatRouteBackoffLedger
    {
        public int Count { get { return entries.Count; } }
        /// <summary>
        /// Overload without an observer. It passes retryAt as the observation time and "remember"
        /// as the reason.
        /// </summary>
        public void Remember(
            long key,
            int targetEntityId,
            float retryAt,
            DTIOCombatRouteBackoffFingerprint fingerprint)
        {
            Remember(key, targetEntityId, retryAt, fingerprint,
                retryAt, "remember", null);
        }
        /// <summary>
        /// Replaces any existing entry for the key outright. The write is reported with no current
        /// fingerprint.
        /// </summary>
        public void Remember(
            long key,
            int targetEntityId,
            float retryAt,
            DTIOCombatRouteBackoffFingerprint fingerprint,
            float observationUnityTime,
            string reason,
            Action<DTIOCombatRouteBackoffTransition> observer)
        {
            entries[key] = new Entry
            {
                TargetEntityId = targetEntityId,
                RetryAt = retryAt,
                Fingerprint = fingerprint,
            };
            Observe(observer, key, targetEntityId, "write", reason,
                observationUnityTime, retryAt, fingerprint, false,
                default(DTIOCombatRouteBackoffFingerprint));
        }
        public bool IsBackedOff(
            long key,
            float now,
            DTIOCombatRouteBackoffFingerprint current,
            out string status)
        {
            return IsBackedOff(key, now, current, out status, null);
        }
        /// <summary>
        /// Removal is lazy: expired or invalidated entries are deleted here when queried. Expiry is
        /// checked before the fingerprint, and reaching RetryAt exactly counts as expired. Example:
        /// RetryAt 10 at now 10 gives "expired" and false.
        /// </summary>
        public bool IsBackedOff(
            long key,
            float now,
            DTIOCombatRouteBackoffFingerprint current,
            out string status,
            Action<DTIOCombatRouteBackoffTransition> observer)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry))
            {
                status = "missing";
                return false;
            }
            if (now >= entry.RetryAt)
            {
                entries.Remove(key);
                status = "expired";
                Observe(observer, key, entry.TargetEntityId, "expire",
                    "ttl-expired", now, entry.RetryAt, entry.Fingerprint,
                    true, current);
                return false;
            }
            string fingerprintChange;
            // A still-running backoff is dropped as soon as the situation it was recorded for has
            // changed. The status carries the reason, for example
            // "invalidated:target-cell-changed".
            if (!entry.Fingerprint.Matches(current, out fingerprintChange))
            {
                entries.Remove(key);
                status = "invalidated:" + fingerprintChange;
                Observe(observer, key, entry.TargetEntityId, "invalidate",
                    fingerprintChange, now, entry.RetryAt, entry.Fingerprint,
                    true, current);
                return false;
            }
            status = "active";
            return true;
        }
        /// <summary>
        /// Overload with observation time 0 and no observer.
        /// </summary>
        public int InvalidateTarget(int targetEntityId)
        {
            return InvalidateTarget(targetEntityId, 0.0f, "target-invalidated", null);
        }
        /// <summary>
        /// Collects matching keys first and removes them afterwards, because removing entries while
        /// enumerating a Dictionary throws. Returns how many keys matched the target.
        /// </summary>
        public int InvalidateTarget(
            int targetEntityId,
            float observationUnityTime,
            string reason,
            Action<DTIOCombatRouteBackoffTransition> observer)
        {
            staleKeys.Clear();
            foreach (KeyValuePair<long, Entry> item in entries)
            {
                if (item.Value.TargetEntityId == targetEntityId)
                    staleKeys.Add(item.Key);
            }
            for (int i = 0; i < staleKeys.Count; i++)
            {
                long key = staleKeys[i];
                Entry entry;
                // Skips a collected key that is no longer present when its turn comes.
                if (!entries.TryGetValue(key, out entry))
                    continue;
                entries.Remove(key);
                Observe(observer, key, entry.TargetEntityId, "invalidate",
                    reason, observationUnityTime, entry.RetryAt,
                    entry.Fingerprint, false,
                    default(DTIOCombatRouteBackoffFingerprint));
            }
            int invalidated = staleKeys.Count;
            staleKeys.Clear();
            return invalidated;
        }
        public void Prune(float now)
        {
            Prune(now, null);
        }
        /// <summary>
        /// Removes every entry whose RetryAt is at or before now, using the same boundary as
        /// IsBackedOff. Expiries are reported with the reason "prune-expired".
        /// </summary>
        public void Prune(
            float now,
            Action<DTIOCombatRouteBackoffTransition> observer)
        {
            staleKeys.Clear();
            foreach (KeyValuePair<long, Entry> item in entries)
            {
                if (now >= item.Value.RetryAt)
                    staleKeys.Add(item.Key);
            }
            for (int i = 0; i < staleKeys.Count; i++)
            {
                long key = staleKeys[i];
                Entry entry;
                if (!entries.TryGetValue(key, out entry))
                    continue;
                entries.Remove(key);
                Observe(observer, key, entry.TargetEntityId, "expire",
                    "prune-expired", now, entry.RetryAt,
                    entry.Fingerprint, false,
                    default(DTIOCombatRouteBackoffFingerprint));
            }
            staleKeys.Clear();
        }
        /// <summary>
        /// Reports every current entry to the observer as a "write" without changing the ledger.
        /// Does nothing when there is no observer.
        /// </summary>
        public void ObserveCurrent(
            float observationUnityTime,
            string reason,
            Action<DTIOCombatRouteBackoffTransition> observer)
        {
            if (observer == null) return;
            foreach (KeyValuePair<long, Entry> item in entries)
            {
                Entry entry = item.Value;
                Observe(observer, item.Key, entry.TargetEntityId, "write",
                    reason, observationUnityTime, entry.RetryAt,
                    entry.Fingerprint, false,
                    default(DTIOCombatRouteBackoffFingerprint));
            }
        }
        /// <summary>
        /// No-op without an observer. Null action and reason become empty strings. The drone id is
        /// the key shifted right by 32 bits and cast to int.
        /// </summary>
        private static void Observe(
            Action<DTIOCombatRouteBackoffTransition> observer,
            long key,
            int targetEntityId,
            string action,
            string reason,
            float observationUnityTime,
            float untilUnityTime,
            DTIOCombatRouteBackoffFingerprint fingerprint,
            bool hasCurrentFingerprint,
            DTIOCombatRouteBackoffFingerprint currentFingerprint)
        {
            if (observer == null) return;
            observer(new DTIOCombatRouteBackoffTransition
            {
                Key = key,
                DroneEntityId = (int)(key >> 32),
                TargetEntityId = targetEntityId,
                Action = action ?? string.Empty,
                Reason = reason ?? string.Empty,
                ObservationUnityTime = observationUnityTime,
                UntilUnityTime = untilUnityTime,
                Fingerprint = fingerprint,
                HasCurrentFingerprint = hasCurrentFingerprint,
                CurrentFingerprint = currentFingerprint,
            });
        }
        /// <summary>
        /// Empties the ledger without reporting any transitions.
        /// </summary>
        public void Clear()
        {
            entries.Clear();
            staleKeys.Clear();
        }
        private readonly Dictionary<long, Entry> entries =
            new Dictionary<long, Entry>();
        /// <summary>
        /// Scratch list reused by InvalidateTarget and Prune, and cleared before and after each
        /// use.
        /// </summary>
        private readonly List<long> staleKeys = new List<long>();
        private struct Entry
        {
            internal int TargetEntityId;
            internal float RetryAt;
            internal DTIOCombatRouteBackoffFingerprint Fingerprint;
        }
    }

    /// <summary>
    /// Inputs captured for one fleet decision. The Drones list reference is fixed, but its contents
    /// are filled per decision.
    /// </summary>
    public sealed class DTIOFleetDecisionSnapshot
    {
        public long DecisionId;
        public int OwnerEntityId;
        public long PreviousRevision;
        public long TopologyRevision;
        public long PermissionRevision;
        public float UnityTime;
        public ulong WorldTime;
        public int RawHostileCount;
        public string CaptureId = string.Empty;
        public readonly List<DTIOFleetDroneSnapshot> Drones =
            new List<DTIOFleetDroneSnapshot>();
    }

    /// <summary>
    /// Per-drone facts for a decision. Entity-id fields default to -1 and string fields to empty
    /// rather than null.
    /// </summary>
    public sealed class DTIOFleetDroneSnapshot
    {
        public int DroneEntityId;
        public bool IsAggressive;
        public bool CanReceiveCombat;
        public DTIOKernelTaskFamily BackgroundFamily;
        public bool LootEnabled;
        public bool LootJobActive;
        public bool LogisticsReserved;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float MotionX;
        public float MotionY;
        public float MotionZ;
        public string Policy = string.Empty;
        public string UnavailableReason = string.Empty;
        public int PreviousSubjectEntityId = -1;
        public string PreviousFamily = string.Empty;
        public int CurrentAttackTargetEntityId = -1;
        public string DroneState = string.Empty;
        public bool TacticalDirectivePresent;
        public string TacticalDirectiveFamily = string.Empty;
        public long TacticalDirectiveRevision;
        public int TacticalDirectiveSubjectEntityId = -1;
        public long TacticalDirectiveRouteProofId;
        public bool TacticalTokenPresent;
        public long TacticalTokenId;
        public string TacticalTokenFamily = string.Empty;
        public string TacticalTokenResources = string.Empty;
        public string TacticalTokenTask = string.Empty;
        public string StateLeaseOwner = string.Empty;
        public string MotionLeaseOwner = string.Empty;
        public string DoorActionPhase = string.Empty;
        public readonly List<DTIOFleetCombatCandidateFact> CombatCandidates =
            new List<DTIOFleetCombatCandidateFact>();
    }

    /// <summary>
    /// Raid opportunity facts. The six float fields are the minimum and maximum corners of a player
    /// box, and the id fields default to -1.
    /// </summary>
    public sealed class DTIOFleetRaidCandidateFact
    {
        public bool Available;
        public bool IsValid;
        public float PlayerMinimumX;
        public float PlayerMinimumY;
        public float PlayerMinimumZ;
        public float PlayerMaximumX;
        public float PlayerMaximumY;
        public float PlayerMaximumZ;
        public int VolumeId = -1;
        public string TriggerSourceKind = string.Empty;
        public int TriggerSourceId = -1;
        public int LoadedTargetEntityId = -1;
        public string Reason = string.Empty;
    }

    /// <summary>
    /// IsTerminal is derived from the two flags: a result that is neither ready nor pending is
    /// terminal. RuntimePayload is an untyped slot.
    /// </summary>
    public sealed class DTIOFleetRouteResult
    {
        public bool IsReady;
        public bool IsPending;
        public bool IsTerminal
        {
            get { return !IsReady && !IsPending; }
        }
        public string State = string.Empty;
        public long TopologyRevision;
        public long PermissionRevision;
        public long RouteProofId;
        public string Diagnostics = string.Empty;
        public object RuntimePayload;
    }

    /// <summary>
    /// PriorityTier starts at int.MaxValue, and SubjectEntityId at -1 until a subject is assigned.
    /// </summary>
    public sealed class DTIOFleetDecisionDirective
    {
        public int DroneEntityId;
        public DTIOKernelTaskFamily Family;
        public int SubjectEntityId = -1;
        public DTIOKernelCombatReadiness Readiness;
        public DTIOFleetRouteResult Route;
        public int PriorityTier = int.MaxValue;
        public string Reason = string.Empty;
    }

    public sealed class DTIOFleetRouteQueryTrace
    {
        public int DroneEntityId;
        public DTIOKernelTaskFamily Family;
        public int SubjectEntityId;
        public int PriorityTier;
        public long TopologyRevision;
        public long PermissionRevision;
        public long RouteProofId;
        public string State = string.Empty;
        public string Diagnostics = string.Empty;
    }

    /// <summary>
    /// Output of a fleet decision: probe requests, counters, directives, route query traces, and a
    /// list of contract-violation messages.
    /// </summary>
    public sealed class DTIOFleetDecisionResult
    {
        public bool RaidProbeRequested;
        public bool LoadedSleeperProbeRequested;
        public bool RaidCandidateAvailable;
        public int LoadedSleeperProbeTargetEntityId = -1;
        public int CombatCount;
        public int RaidCount;
        public int ActionVacuumCount;
        public int DroppedLoadedSleeperOpportunityCount;
        public string PolicyId = string.Empty;
        public readonly List<DTIOFleetDecisionDirective> Directives =
            new List<DTIOFleetDecisionDirective>();
        public readonly List<DTIOFleetRouteQueryTrace> RouteQueries =
            new List<DTIOFleetRouteQueryTrace>();
        public readonly List<string> HardContractViolations =
            new List<string>();
    }
}

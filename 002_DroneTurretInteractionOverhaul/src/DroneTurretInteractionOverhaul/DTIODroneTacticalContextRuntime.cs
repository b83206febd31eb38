/*
 * Keeps, per drone entity id, the latest fleet directive and at most one active execution token,
 * and decides which task families a drone may run. PublishFleetDirective replaces the stored
 * directive and drops the drone's token when the directive's execution identity or revision
 * changes. TryAcquireExecutionToken reuses or issues a token only when the directive's combat
 * authority and family allow the requested family, and IsTokenCurrent later rechecks a held token
 * against the stored token and the current directive. Register hooks world and game shutdown so
 * that every map and the token counter are cleared between sessions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneTacticalContextRuntime
    {
        internal const string EvidenceSession = "DTIO-TACTICAL-CONTEXT-1.1.55-20260722";
        /// <summary>
        /// Seconds that must pass before another "tactical-token-blocked" line is written for the
        /// same drone, family and reason key. It is compared against Time.time in LogBlocked.
        /// </summary>
        private const float BlockedLogInterval = 1f;

        /// <summary>
        /// Pre-incremented before use, so the first token after a reset gets id 1. Clear sets it
        /// back to zero, so ids can repeat across worlds.
        /// </summary>
        private static long nextTokenId;
        /// <summary>
        /// Keyed by drone entity id and holds the latest published directive, which is stored even
        /// when it is unchanged.
        /// </summary>
        private static readonly Dictionary<int, DTIODroneTacticalDirective> Directives = new Dictionary<int, DTIODroneTacticalDirective>();
        /// <summary>
        /// Keyed by drone entity id and holds only the most recently acquired token. A new
        /// acquisition overwrites the entry, which makes the older token fail IsTokenCurrent.
        /// </summary>
        private static readonly Dictionary<int, DTIODroneAuthorityToken> Tokens = new Dictionary<int, DTIODroneAuthorityToken>();
        /// <summary>
        /// Maps "drone:family:reason" to the Time.time before which repeats are suppressed. Each
        /// distinct key stays until Clear.
        /// </summary>
        private static readonly Dictionary<string, float> NextBlockedLogAt = new Dictionary<string, float>();
        private static bool registered;

        internal static void Register()
        {
            // Stops the shutdown handlers from being registered twice when Register is called
            // again.
            if (registered) return;
            registered = true;
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Fleet("tactical-context-registered", "session=" + EvidenceSession);
        }

        internal static void PublishFleetDirective(EntityDrone drone, DTIOFleetDirective directive)
        {
            if (drone == null || directive == null) return;
            DTIODroneTacticalDirective next = new DTIODroneTacticalDirective(directive);
            DTIODroneTacticalDirective previous;
            // changed is true when no previous directive exists or the published fields differ.
            // The next two flags are also true when previous is null.
            bool changed = !Directives.TryGetValue(drone.entityId, out previous) || !previous.PublishedDirectiveEquals(next);
            bool executionIdentityChanged = previous == null || !previous.ExecutionIdentityEquals(next);
            bool revisionChanged = previous == null || previous.Revision != next.Revision;
            // This is only considered when the directive counts as unchanged, so a difference in
            // the route proof alone is logged without touching the token.
            bool proofChanged = !changed && previous != null && previous.RouteProofId != next.RouteProofId;
            // The directive is stored unconditionally, so values outside the equality checks, such
            // as the route proof id, always reflect the newest publication.
            Directives[drone.entityId] = next;
            if (changed)
            {
                DTIODroneAuthorityToken staleToken;
                // A changed directive whose execution identity and revision both match keeps its
                // token. Only an identity or revision change revokes it.
                if ((executionIdentityChanged || revisionChanged) && Tokens.TryGetValue(drone.entityId, out staleToken))
                {
                    string cause = executionIdentityChanged ? "execution-identity-changed" : "execution-revision-changed";
                    DTIOLog.Fleet("tactical-token-rejected-stale", "session=" + EvidenceSession + " drone=" + drone.entityId + " token=" + staleToken.TokenId + " tokenRevision=" + staleToken.DirectiveRevision + " directiveRevision=" + next.Revision + " ownerPlanRevision=" + next.OwnerPlanRevision + " fromFamily=" + staleToken.Family + " toFamily=" + next.Family + " tokenSubject=" + staleToken.SubjectEntityId + " directiveSubject=" + next.SubjectEntityId + " tokenReadiness=" + (previous != null ? previous.CombatReadiness.ToString() : "unknown") + " directiveReadiness=" + next.CombatReadiness + " cause=" + cause);
                    // After this removal, the old token fails IsTokenCurrent, and the next
                    // TryAcquireExecutionToken issues a token bound to the new directive.
                    Tokens.Remove(drone.entityId);
                }
                DTIOLog.Fleet("tactical-context-transition", "session=" + EvidenceSession + " owner=" + next.OwnerEntityId + " drone=" + next.DroneEntityId + " from=" + (previous != null ? previous.Family.ToString() : "none") + " to=" + next.Family + " revision=" + next.Revision + " subject=" + next.SubjectEntityId + " readiness=" + next.CombatReadiness + " proof=" + next.RouteProofId + " reason=" + next.Reason);
            }
            else if (proofChanged)
            {
                DTIOLog.Fleet("tactical-route-proof-updated", "session=" + EvidenceSession + " owner=" + next.OwnerEntityId + " drone=" + next.DroneEntityId + " revision=" + next.Revision + " family=" + next.Family + " subject=" + next.SubjectEntityId + " previousProof=" + previous.RouteProofId + " proof=" + next.RouteProofId);
            }
        }

        internal static void Invalidate(EntityDrone drone, string reason)
        {
            if (drone == null) return;
            Invalidate(drone.entityId, reason);
        }

        /// <summary>
        /// Removes the directive and the token together. A log line is written only if a directive
        /// existed, so a token with no directive is removed silently.
        /// </summary>
        internal static void Invalidate(int droneEntityId, string reason)
        {
            DTIODroneTacticalDirective previous;
            bool present = Directives.TryGetValue(droneEntityId, out previous);
            Directives.Remove(droneEntityId);
            Tokens.Remove(droneEntityId);
            if (present)
                DTIOLog.Fleet("tactical-context-transition", "session=" + EvidenceSession + " owner=" + previous.OwnerEntityId + " drone=" + droneEntityId + " from=" + previous.Family + " to=none reason=" + (reason ?? "invalidated"));
        }

        /// <summary>
        /// Returns false when the drone has no stored directive.
        /// </summary>
        internal static bool HasCombatAuthority(EntityDrone drone)
        {
            DTIODroneTacticalDirective directive;
            return TryGetCurrentDirective(drone, out directive) &&
                   directive.IsCombatAuthority;
        }

        /// <summary>
        /// Every tactical field is reset before filling. A null drone or missing entries therefore
        /// leave the snapshot empty instead of carrying values from an earlier capture.
        /// </summary>
        internal static void PopulateCaptureAuthority(EntityDrone drone, DTIOFleetDroneSnapshot snapshot)
        {
            if (snapshot == null) return;
            snapshot.TacticalDirectivePresent = false;
            snapshot.TacticalDirectiveFamily = string.Empty;
            snapshot.TacticalDirectiveSubjectEntityId = -1;
            snapshot.TacticalDirectiveRevision = 0L;
            snapshot.TacticalDirectiveRouteProofId = 0L;
            snapshot.TacticalTokenPresent = false;
            snapshot.TacticalTokenId = 0L;
            snapshot.TacticalTokenFamily = string.Empty;
            snapshot.TacticalTokenResources = string.Empty;
            snapshot.TacticalTokenTask = string.Empty;
            if (drone == null) return;

            DTIODroneTacticalDirective directive;
            if (Directives.TryGetValue(drone.entityId, out directive) && directive != null)
            {
                snapshot.TacticalDirectivePresent = true;
                snapshot.TacticalDirectiveFamily = directive.Family.ToString();
                snapshot.TacticalDirectiveSubjectEntityId = directive.SubjectEntityId;
                snapshot.TacticalDirectiveRevision = directive.Revision;
                snapshot.TacticalDirectiveRouteProofId = directive.RouteProofId;
            }
            DTIODroneAuthorityToken token;
            if (Tokens.TryGetValue(drone.entityId, out token) && token != null)
            {
                snapshot.TacticalTokenPresent = true;
                snapshot.TacticalTokenId = token.TokenId;
                snapshot.TacticalTokenFamily = token.Family.ToString();
                snapshot.TacticalTokenResources = token.Resources.ToString();
                snapshot.TacticalTokenTask = token.Task;
            }
        }

        /// <summary>
        /// Succeeds only for a directive with combat authority, Pending readiness and a Combat or
        /// Raid family. Each failed check returns a reason naming it, and family stays Companion.
        /// </summary>
        internal static bool TryGetPendingRegroupFamily(EntityDrone drone, out DTIOFleetTaskFamily family, out string reason)
        {
            family = DTIOFleetTaskFamily.Companion;
            reason = string.Empty;
            DTIODroneTacticalDirective directive;
            if (!TryGetCurrentDirective(drone, out directive))
            {
                reason = "no-directive";
                return false;
            }
            if (!directive.IsCombatAuthority)
            {
                reason = "no-combat-authority";
                return false;
            }
            if (directive.CombatReadiness != DTIOFleetCombatReadiness.Pending)
            {
                reason = "combat-readiness-" + directive.CombatReadiness;
                return false;
            }
            if (directive.Family != DTIOFleetTaskFamily.Combat && directive.Family != DTIOFleetTaskFamily.Raid)
            {
                reason = "directive-family-" + directive.Family;
                return false;
            }
            family = directive.Family;
            return true;
        }

        /// <summary>
        /// With no directive, any family may run. Under combat authority, only Combat and Raid
        /// pass. Unlike CanAcquireFamily, this does not compare the requested family with the
        /// directive's own family.
        /// </summary>
        internal static bool CanRunFleetTask(EntityDrone drone, DTIOFleetTaskFamily family, out string reason)
        {
            reason = string.Empty;
            if (drone == null)
            {
                reason = "null-drone";
                return false;
            }
            DTIODroneTacticalDirective directive;
            if (!TryGetCurrentDirective(drone, out directive)) return true;
            if (directive.IsCombatAuthority && family != DTIOFleetTaskFamily.Combat && family != DTIOFleetTaskFamily.Raid)
            {
                reason = "fleet-combat-authority-revision-" + directive.Revision;
                return false;
            }
            return true;
        }

        internal static bool TryAcquireExecutionToken(EntityDrone drone, DTIOFleetTaskFamily family, DTIOTacticalResource resources, string task, out DTIODroneAuthorityToken token, out string reason)
        {
            token = null;
            reason = string.Empty;
            if (drone == null)
            {
                reason = "null-drone";
                return false;
            }
            DTIODroneTacticalDirective directive;
            if (!TryGetCurrentDirective(drone, out directive))
            {
                // Without a directive, the token is stamped with a placeholder Companion directive
                // and is not stored in Tokens. IsTokenCurrent therefore rejects it, and
                // ReleaseToken ignores it.
                token = new DTIODroneAuthorityToken(++nextTokenId, EmptyDirective(drone), family, resources, task);
                return true;
            }
            if (!CanAcquireFamily(directive, family, out reason))
            {
                LogBlocked(drone, directive, family, resources, task, reason);
                return false;
            }
            DTIODroneAuthorityToken existing;
            // Reuses the stored token only when it has the same directive identity and family, the
            // same task (null counts as empty) and every requested resource bit. For example, held
            // bits 0b11 cover a request for 0b01.
            if (Tokens.TryGetValue(drone.entityId, out existing) && existing != null && MatchesDirectiveIdentity(existing, directive) && existing.Family == family)
            {
                if (existing.Task == (task ?? string.Empty) && (existing.Resources & resources) == resources)
                {
                    token = existing;
                    return true;
                }
            }
            // A token from the same directive identity blocks a lower-ranked request; for example,
            // a held Combat (3) blocks Companion (2). Equal ranks, such as Combat and Raid, and a
            // different task in the same family replace it instead. A token from an older identity
            // never blocks.
            if (existing != null && MatchesDirectiveIdentity(existing, directive) && TaskRank(existing.Family) > TaskRank(family))
            {
                reason = "resource-owned-by-" + existing.Family;
                LogBlocked(drone, directive, family, resources, task, reason);
                return false;
            }
            // The new token replaces whatever was stored for the drone, so the previous holder's
            // IsTokenCurrent checks start failing.
            token = new DTIODroneAuthorityToken(++nextTokenId, directive, family, resources, task);
            Tokens[drone.entityId] = token;
            DTIOLog.Fleet("tactical-token-acquired", "session=" + EvidenceSession + " owner=" + directive.OwnerEntityId + " drone=" + drone.entityId + " token=" + token.TokenId + " revision=" + token.DirectiveRevision + " family=" + family + " resources=" + resources + " subject=" + token.SubjectEntityId + " proof=" + token.RouteProofId + " task=" + token.Task);
            return true;
        }

        /// <summary>
        /// In order, the token must belong to this drone, cover the required resources, still be
        /// the drone's stored token, match the current directive's identity and still be an allowed
        /// family.
        /// </summary>
        internal static bool IsTokenCurrent(EntityDrone drone, DTIODroneAuthorityToken token, DTIOTacticalResource requiredResources)
        {
            if (drone == null || token == null || token.DroneEntityId != drone.entityId || (token.Resources & requiredResources) != requiredResources) return false;
            DTIODroneAuthorityToken active;
            if (!Tokens.TryGetValue(drone.entityId, out active) || active == null || active.TokenId != token.TokenId) return false;
            DTIODroneTacticalDirective directive;
            string reason;
            return TryGetCurrentDirective(drone, out directive) && MatchesDirectiveIdentity(token, directive) && CanAcquireFamily(directive, token.Family, out reason);
        }

        /// <summary>
        /// The route proof id is not compared, so a proof-only update leaves tokens valid.
        /// </summary>
        private static bool MatchesDirectiveIdentity(DTIODroneAuthorityToken token, DTIODroneTacticalDirective directive)
        {
            return token != null && directive != null && token.OwnerEntityId == directive.OwnerEntityId && token.DroneEntityId == directive.DroneEntityId && token.SubjectEntityId == directive.SubjectEntityId && token.DirectiveRevision == directive.Revision;
        }

        /// <summary>
        /// Removes the token only if it is still the active one. Releasing a superseded or
        /// unregistered token does nothing, so it cannot drop a newer holder's token.
        /// </summary>
        internal static void ReleaseToken(EntityDrone drone, DTIODroneAuthorityToken token, string reason)
        {
            if (drone == null || token == null) return;
            DTIODroneAuthorityToken active;
            if (Tokens.TryGetValue(drone.entityId, out active) && active != null && active.TokenId == token.TokenId)
            {
                Tokens.Remove(drone.entityId);
                DTIOLog.Fleet("tactical-token-released", "session=" + EvidenceSession + " drone=" + drone.entityId + " token=" + token.TokenId + " revision=" + token.DirectiveRevision + " family=" + token.Family + " reason=" + (reason ?? "released"));
            }
        }

        private static bool TryGetCurrentDirective(EntityDrone drone, out DTIODroneTacticalDirective directive)
        {
            directive = null;
            // A null value stored under the drone's id is treated the same as no entry.
            return drone != null && Directives.TryGetValue(drone.entityId, out directive) && directive != null;
        }

        /// <summary>
        /// A null directive allows any family. Combat authority limits requests to Combat and Raid.
        /// Raid needs a Raid directive, and Combat is allowed under a Combat or Raid directive.
        /// Other families pass unless combat authority applies.
        /// </summary>
        private static bool CanAcquireFamily(DTIODroneTacticalDirective directive, DTIOFleetTaskFamily family, out string reason)
        {
            reason = string.Empty;
            if (directive == null) return true;
            if (directive.IsCombatAuthority && family != DTIOFleetTaskFamily.Combat && family != DTIOFleetTaskFamily.Raid)
            {
                reason = "fleet-combat-authority";
                return false;
            }
            // A new Raid role must match a fleet-authorized Raid.
            if (family == DTIOFleetTaskFamily.Raid && directive.Family != DTIOFleetTaskFamily.Raid)
            {
                reason = "directive-family-" + directive.Family;
                return false;
            }
            if (family == DTIOFleetTaskFamily.Combat && directive.Family != DTIOFleetTaskFamily.Combat && directive.Family != DTIOFleetTaskFamily.Raid)
            {
                reason = "directive-family-" + directive.Family;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used only to decide whether an existing token blocks a new family. Combat and Raid are
        /// equal, so neither displaces the other by rank, and families not listed here rank 0.
        /// </summary>
        private static int TaskRank(DTIOFleetTaskFamily family)
        {
            switch (family)
            {
                case DTIOFleetTaskFamily.Combat:
                    return 3;
                case DTIOFleetTaskFamily.Raid:
                    return 3;
                case DTIOFleetTaskFamily.Companion:
                    return 2;
                case DTIOFleetTaskFamily.Loot:
                case DTIOFleetTaskFamily.Logistics:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Builds a Companion directive with readiness None for the drone and its owner (owner id 0
        /// when the drone has no owner). It only stamps tokens issued when no fleet directive
        /// exists.
        /// </summary>
        private static DTIODroneTacticalDirective EmptyDirective(EntityDrone drone)
        {
            return new DTIODroneTacticalDirective(new DTIOFleetDirective(drone.Owner != null ? drone.Owner.entityId : 0, drone.entityId, DTIOFleetTaskFamily.Companion, -1, DTIOFleetCombatReadiness.None, Vector3.zero, Vector3.zero, Vector3.zero, 0L, 0L, (DTIOAirspaceRouteProof)null, "unbound-before-fleet-frame"));
        }

        private static void LogBlocked(EntityDrone drone, DTIODroneTacticalDirective directive, DTIOFleetTaskFamily family, DTIOTacticalResource resources, string task, string reason)
        {
            string key = drone.entityId + ":" + family + ":" + reason;
            float nextAt;
            // The first occurrence of a key logs immediately. Repeats within BlockedLogInterval of
            // the last logged one are dropped.
            if (NextBlockedLogAt.TryGetValue(key, out nextAt) && Time.time < nextAt) return;
            NextBlockedLogAt[key] = Time.time + BlockedLogInterval;
            DTIOLog.Fleet("tactical-token-blocked", "session=" + EvidenceSession + " owner=" + (directive != null ? directive.OwnerEntityId : 0) + " drone=" + drone.entityId + " revision=" + (directive != null ? directive.Revision : 0L) + " effective=" + (directive != null ? directive.Family.ToString() : "none") + " requested=" + family + " resources=" + resources + " task=" + (task ?? string.Empty) + " reason=" + reason);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { Clear(); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { Clear(); }
        /// <summary>
        /// Resets the token counter along with the maps, so state from one world never reaches the
        /// next.
        /// </summary>
        private static void Clear()
        {
            Directives.Clear();
            Tokens.Clear();
            NextBlockedLogAt.Clear();
            nextTokenId = 0L;
        }
    }
}

/*
 * Holds immutable snapshots used by drone tactical control: a directive copied from a fleet
 * directive and stamped with its publish time, and an authority token issued against such a
 * directive. Two equality checks separate "same task for the same drone" from "same published
 * revision of that task".
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIODroneTacticalDirective
    {
        internal readonly int OwnerEntityId;
        internal readonly int DroneEntityId;
        internal readonly DTIOFleetTaskFamily Family;
        internal readonly int SubjectEntityId;
        internal readonly DTIOFleetCombatReadiness CombatReadiness;
        internal readonly long Revision;
        internal readonly long OwnerPlanRevision;
        internal readonly long RouteProofId;
        internal readonly float PublishedAt;
        internal readonly string Reason;

        internal DTIODroneTacticalDirective(DTIOFleetDirective directive)
        {
            OwnerEntityId = directive.OwnerEntityId;
            DroneEntityId = directive.DroneEntityId;
            Family = directive.Family;
            SubjectEntityId = directive.SubjectEntityId;
            CombatReadiness = directive.CombatReadiness;
            Revision = directive.Revision;
            OwnerPlanRevision = directive.OwnerPlanRevision;
            RouteProofId = directive.RouteProofId;
            // Stamped from Time.time when the snapshot is built, not copied from the source
            // directive.
            PublishedAt = Time.time;
            Reason = directive.Reason ?? string.Empty;
        }

        /// <summary>
        /// Combat requires a positive subject id while Raid accepts zero, so a Raid with subject 0
        /// is combat authority but a Combat with subject 0 is not.
        /// </summary>
        internal bool IsCombatAuthority
        {
            get
            {
                return (Family == DTIOFleetTaskFamily.Combat && SubjectEntityId > 0) ||
                    (Family == DTIOFleetTaskFamily.Raid && SubjectEntityId >= 0);
            }
        }

        /// <summary>
        /// Ignores revisions, readiness, route proof, publish time and reason, so a republished
        /// directive for the same task still counts as the same execution.
        /// </summary>
        internal bool ExecutionIdentityEquals(DTIODroneTacticalDirective other)
        {
            return other != null &&
                OwnerEntityId == other.OwnerEntityId &&
                DroneEntityId == other.DroneEntityId &&
                Family == other.Family &&
                SubjectEntityId == other.SubjectEntityId;
        }

        /// <summary>
        /// Adds revision and combat readiness to the identity; owner plan revision and route proof
        /// are not compared.
        /// </summary>
        internal bool PublishedDirectiveEquals(DTIODroneTacticalDirective other)
        {
            return ExecutionIdentityEquals(other) &&
                Revision == other.Revision &&
                CombatReadiness == other.CombatReadiness;
        }
    }

    internal sealed class DTIODroneAuthorityToken
    {
        internal readonly long TokenId;
        internal readonly int OwnerEntityId;
        internal readonly int DroneEntityId;
        internal readonly DTIOFleetTaskFamily Family;
        internal readonly DTIOTacticalResource Resources;
        internal readonly int SubjectEntityId;
        internal readonly long DirectiveRevision;
        internal readonly long RouteProofId;
        internal readonly float IssuedAt;
        internal readonly string Task;

        /// <summary>
        /// Family is passed separately and may differ from the directive's. A null directive yields
        /// owner and drone ids of 0, subject -1 and zero revision and route proof.
        /// </summary>
        internal DTIODroneAuthorityToken(
            long tokenId,
            DTIODroneTacticalDirective directive,
            DTIOFleetTaskFamily family,
            DTIOTacticalResource resources,
            string task)
        {
            TokenId = tokenId;
            OwnerEntityId = directive != null ? directive.OwnerEntityId : 0;
            DroneEntityId = directive != null ? directive.DroneEntityId : 0;
            Family = family;
            Resources = resources;
            SubjectEntityId = directive != null ? directive.SubjectEntityId : -1;
            DirectiveRevision = directive != null ? directive.Revision : 0L;
            RouteProofId = directive != null ? directive.RouteProofId : 0L;
            IssuedAt = Time.time;
            Task = task ?? string.Empty;
        }
    }
}

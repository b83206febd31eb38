/*
 * Lists combat sound cues with None at zero. Also defines an external shot authorization, which
 * pairs a combat authority revision and target id with the muzzle, aim point and direction it
 * approves.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal enum DTIODroneCombatSoundCue : byte
    {
        None = 0,
        ThreatDetected,
        SearchPulse,
        RouteConfirmed,
        BreachConfirmed,
        PurgeConfirmed,
        WeaponArm,
        RaidConfirmed,
        TargetNeutralized,
        InfectionWarning
    }

    internal struct DTIODroneExternalShotAuthorization
    {
        internal long CombatAuthorityRevision;
        internal int TargetId;
        internal Vector3 Muzzle;
        internal Vector3 AuthorizedAimPoint;
        internal Vector3 AuthorizedDirection;
    }
}

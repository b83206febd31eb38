/*
 * Defines fire-corridor verdicts for a drone shot and a public oracle that plans combat or raid
 * routes for a drone entity id from a candidate fact.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIODroneFireCorridorState : byte
    {
        Invalid = 0,
        OutOfRange,
        Clear,
        ClearableObstacle,
        ClosedDoor,
        OpenDoorBlocked,
        SolidBlocked
    }

    public interface IDTIOFleetRouteOracle
    {
        DTIOFleetRouteResult PlanCombat(int droneEntityId, DTIOFleetCombatCandidateFact candidate);
        DTIOFleetRouteResult PlanRaid(int droneEntityId, DTIOFleetRaidCandidateFact candidate);
    }
}

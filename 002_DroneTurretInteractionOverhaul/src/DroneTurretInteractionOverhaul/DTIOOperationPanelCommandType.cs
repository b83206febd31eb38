/*
 * Names the panel target kinds and the panel command types. Both number implicitly from None at 0,
 * so None is the default and inserting a member renumbers every later one.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOOperationPanelTargetKind
    {
        None,
        DeployedTurret,
        Drone
    }

    public enum DTIOOperationPanelCommandType : byte
    {
        None,
        SetCombatPolicy,
        RepairDrone,
        TransferCompatibleAmmo,
        OpenDroneStorage,
        SetAutoLootEnabled,
        ApplyLootRuleSet,
        RecallDrone,
        TakeDrone,
        RenameDrone,
        InstallDroneModule,
        UninstallDroneModule,
        InstallPowerCore,
        RemovePowerCore,
        UnloadVirtualAmmo,
        SetPreferredAmmo,
        AcknowledgeStartupPrompt,
        EmergencyRepairDrone,
        DiscardDamagedDrone
    }
}

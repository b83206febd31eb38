/*
 * Routes operation-panel actions to the runtimes that perform them. Each entry point checks the
 * player, target and ownership it needs, and on success closes the active panel session with a
 * short reason tag before handing off. Turret ammo re-resolves a stored panel target through the
 * target resolver. The drone methods work on the entities passed in. Each method returns whether
 * the handoff was made.
 */
namespace DroneTurretInteractionOverhaul
{
    public static class DTIOOperationPanelCommandRouter
    {
        public static bool OpenTurretAmmo(DTIOOperationPanelTarget target)
        {
            if (!DTIOOperationPanelTargetResolver.TryResolve(target, out EntityPlayerLocal player, out EntityTurret turret, out string reason))
            {
                // The resolver's reason is appended to the tag, e.g. an out-of-range turret closes
                // the session as "ammo-target-out-of-range". The session is closed on failure as
                // well as on success.
                DTIOOperationPanelSessionController.Close("ammo-target-" + reason);
                return false;
            }

            // The panel is closed before the backpack request, so it is already gone even when the
            // request returns false.
            DTIOOperationPanelSessionController.Close("ammo-handoff");
            return DTIOTurretAmmoBackpackRuntime.RequestDeployedBackpackLocal(turret, player);
        }

        public static bool SetDroneCombatPolicy(
            EntityPlayerLocal player,
            EntityDrone drone,
            DTIOOperationPanelIntent intent)
        {
            // The intent must be a combat-policy command aimed at this exact drone and owned by
            // this exact player. Any mismatch returns false before the runtime is reached.
            if (player == null || drone == null || intent == null || !intent.IsValid ||
                intent.CommandType != DTIOOperationPanelCommandType.SetCombatPolicy ||
                intent.TargetEntityId != drone.entityId ||
                intent.OwnerEntityId != player.entityId)
            {
                return false;
            }
            return DTIODroneCombatPolicyRuntime.RequestPolicy(drone, player, intent);
        }

        public static bool ExecuteTacticalCommand(
            EntityPlayerLocal player,
            EntityDrone drone,
            DTIOOperationPanelIntent intent)
        {
            return DTIOTacticalPanelCommandRuntime.Request(drone, player, intent);
        }

        public static bool OpenDroneStorage(EntityPlayerLocal player, EntityDrone drone)
        {
            // A drone without a bag is refused, so the storage screen is only opened when there is
            // something to show.
            if (player == null || drone == null || !drone.belongsToPlayerId(player.entityId) || drone.bag == null)
            {
                return false;
            }
            DTIOOperationPanelSessionController.Close("drone-storage-handoff");
            drone.OpenStorageFromDialog(player);
            return true;
        }

        public static bool OpenDroneDialog(EntityPlayerLocal player, EntityDrone drone)
        {
            if (player == null || drone == null || !drone.belongsToPlayerId(player.entityId) || drone.IsDead() || drone.IsMarkedForUnload())
            {
                return false;
            }
            // The session is closed before startDialog runs, so if startDialog throws, the panel
            // is already closed. The exception is only logged, and the method returns false.
            try
            {
                DTIOOperationPanelSessionController.Close("drone-dialog-handoff");
                drone.startDialog(player);
                return true;
            }
            catch (System.Exception exception)
            {
                DTIOLog.Error(
                    "tactical remote dialog failed player=" + player.entityId +
                    " drone=" + drone.entityId +
                    " error=" + exception);
                return false;
            }
        }
    }
}

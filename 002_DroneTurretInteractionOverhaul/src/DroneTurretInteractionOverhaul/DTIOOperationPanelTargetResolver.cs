/*
 * Decides whether the local player may operate a deployed junk turret. Its two entry points share
 * the same owner and distance checks. TryCreateDeployedTurretTarget turns live entities into a
 * target that stores only ids. TryResolve turns such a stored target back into live entities and
 * re-runs every check, so a panel opened earlier fails once the turret dies, changes hands or
 * drifts out of reach. Checks run in a fixed order, and the first failure sets the reason.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOOperationPanelTargetResolver
    {
        /// <summary>
        /// These reason strings are returned to callers, which add them to session-close tags and
        /// log lines.
        /// </summary>
        public const string InvalidPlayer = "invalid-player";
        public const string InvalidTarget = "invalid-target";
        public const string WrongOwner = "wrong-owner";
        public const string OutOfRange = "out-of-range";
        public const string TargetUnavailable = "target-unavailable";

        public static bool TryCreateDeployedTurretTarget(
            EntityTurret turret,
            EntityPlayerLocal player,
            out DTIOOperationPanelTarget target,
            out string reason)
        {
            target = default(DTIOOperationPanelTarget);
            reason = string.Empty;
            if (player == null || player.IsDead())
            {
                reason = InvalidPlayer;
                return false;
            }
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || turret.IsDead() || turret.IsMarkedForUnload())
            {
                reason = InvalidTarget;
                return false;
            }
            if (!IsOwner(turret, player.entityId))
            {
                reason = WrongOwner;
                return false;
            }
            if (!IsWithinInteractionRange(turret, player))
            {
                reason = OutOfRange;
                return false;
            }

            target = new DTIOOperationPanelTarget(
                DTIOOperationPanelTargetKind.DeployedTurret,
                turret.entityId,
                player.entityId);
            return true;
        }

        public static bool TryResolve(
            DTIOOperationPanelTarget target,
            out EntityPlayerLocal player,
            out EntityTurret turret,
            out string reason)
        {
            player = null;
            turret = null;
            reason = string.Empty;
            // Any other target kind fails with the same reason as a malformed target.
            if (!target.IsValid || target.Kind != DTIOOperationPanelTargetKind.DeployedTurret)
            {
                reason = InvalidTarget;
                return false;
            }

            GameManager gameManager = GameManager.Instance;
            World world = gameManager != null ? gameManager.World : null;
            // Only the primary player is considered, and it must be the owner stored in the
            // target. A target created for another player never resolves on this client.
            player = world?.GetPrimaryPlayer();
            if (player == null || player.entityId != target.OwnerEntityId || player.IsDead())
            {
                reason = InvalidPlayer;
                return false;
            }

            // The entity is looked up by id on every call. If the id no longer maps to an
            // EntityTurret, the cast yields null, and TargetUnavailable is reported here where
            // TryCreate would report InvalidTarget.
            turret = world.GetEntity(target.EntityId) as EntityTurret;
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || turret.IsDead() || turret.IsMarkedForUnload())
            {
                reason = TargetUnavailable;
                return false;
            }
            if (!IsOwner(turret, player.entityId))
            {
                reason = WrongOwner;
                return false;
            }
            if (!IsWithinInteractionRange(turret, player))
            {
                reason = OutOfRange;
                return false;
            }
            return true;
        }

        public static bool IsOwner(EntityTurret turret, int playerEntityId)
        {
            // Ownership matches either the turret's stored player id or its Owner entity. A
            // negative player id never owns anything.
            return turret != null && playerEntityId >= 0 &&
                (turret.belongsPlayerId == playerEntityId || (turret.Owner != null && turret.Owner.entityId == playerEntityId));
        }

        private static bool IsWithinInteractionRange(EntityTurret turret, EntityPlayerLocal player)
        {
            if (turret == null || player == null) return false;
            // Compares squared distances. For example, with an interaction distance of 4, a
            // squared distance of 16 passes and 16.1 fails.
            float interactionDistance = Constants.cPlayerInteractDistance;
            return turret.GetDistanceSq(player) <= interactionDistance * interactionDistance;
        }
    }
}

/*
 * Keeps drones from targeting players. When the runtime is enabled and the instance is a drone,
 * Harmony prefixes on EntityAlive's SetRevengeTarget, SetAttackTarget and SetAttackTargetClient
 * replace a player argument with null before the original runs. SanitizeTargets clears player
 * targets that a drone already holds. A player is always removed as a revenge target, but may stay
 * the attack target when DTIODroneMedicRuntime authorizes that player as a heal target. Blocks are
 * logged at most once per 2 s per drone.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODronePlayerSafetyRuntime
    {
        /// <summary>
        /// Maps each drone entity id to the earliest time its next block message may be written.
        /// </summary>
        private static readonly Dictionary<int, float> NextLogTimeByDrone = new Dictionary<int, float>();

        public static void SanitizeTargets(EntityDrone drone)
        {
            if (!DTIOEnvironment.RuntimeEnabled || (object)drone == null)
            {
                return;
            }

            EntityAlive revenge = drone.GetRevengeTarget();
            if (revenge is EntityPlayer)
            {
                LogBlocked(drone, revenge, "sanitize-revenge");
                drone.SetRevengeTarget(null);
            }

            EntityAlive attack = drone.GetAttackTarget();
            // Clearing goes through the patched SetAttackTarget, so passing null there also clears
            // the drone's authorized heal targets.
            if (attack is EntityPlayer && !DTIODroneMedicRuntime.IsAuthorizedHealTarget(drone, attack))
            {
                LogBlocked(drone, attack, "sanitize-attack");
                drone.SetAttackTarget(null, 0);
            }
        }

        public static void LogBlocked(EntityDrone drone, EntityAlive player, string source)
        {
            if ((object)drone == null)
            {
                return;
            }

            float now = Time.time;
            float nextLogTime;
            // For example, a block logged at 30.0 s suppresses further messages for that drone
            // until 32.0 s, whatever their source.
            if (NextLogTimeByDrone.TryGetValue(drone.entityId, out nextLogTime) && now < nextLogTime)
            {
                return;
            }

            NextLogTimeByDrone[drone.entityId] = now + 2f;
            DTIOLog.Out("[PlayerSafety] blocked drone player-target drone=" + drone.entityId + " player=" + (player != null ? player.entityId : -1) + " source=" + source);
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "SetRevengeTarget")]
    public static class Patch_DTIODronePlayerSafety_EntityAlive_SetRevengeTarget
    {
        [HarmonyPrefix]
        public static void Prefix(EntityAlive __instance, ref EntityAlive _other)
        {
            EntityDrone drone = __instance as EntityDrone;
            if (!DTIOEnvironment.RuntimeEnabled || (object)drone == null || !(_other is EntityPlayer))
            {
                return;
            }

            DTIODronePlayerSafetyRuntime.LogBlocked(drone, _other, "set-revenge");
            // Because the parameter is passed by ref, the original method still runs but receives
            // null instead of the player.
            _other = null;
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "SetAttackTarget")]
    public static class Patch_DTIODronePlayerSafety_EntityAlive_SetAttackTarget
    {
        [HarmonyPrefix]
        public static void Prefix(EntityAlive __instance, ref EntityAlive _attackTarget, ref int _attackTargetTime)
        {
            EntityDrone drone = __instance as EntityDrone;
            if (!DTIOEnvironment.RuntimeEnabled || (object)drone == null)
            {
                return;
            }

            // A null target passes through unchanged, and the medic runtime is also asked to clear
            // the drone's authorized heal targets.
            if ((object)_attackTarget == null)
            {
                DTIODroneMedicRuntime.ClearAuthorizedHealTargets(drone, "attack-target-cleared");
                return;
            }

            if (!(_attackTarget is EntityPlayer))
            {
                return;
            }

            if (!DTIODroneMedicRuntime.IsAuthorizedHealTarget(drone, _attackTarget))
            {
                DTIODronePlayerSafetyRuntime.LogBlocked(drone, _attackTarget, "set-attack");
                _attackTarget = null;
                // The target time is zeroed together with the target.
                _attackTargetTime = 0;
            }
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "SetAttackTargetClient")]
    public static class Patch_DTIODronePlayerSafety_EntityAlive_SetAttackTargetClient
    {
        [HarmonyPrefix]
        public static void Prefix(EntityAlive __instance, ref EntityAlive _attackTarget)
        {
            EntityDrone drone = __instance as EntityDrone;
            if (!DTIOEnvironment.RuntimeEnabled || (object)drone == null)
            {
                return;
            }

            EntityPlayer player = _attackTarget as EntityPlayer;
            // Non-player targets and authorized heal targets pass unchanged; this client-side path
            // blocks without logging.
            if ((object)player == null || DTIODroneMedicRuntime.IsAuthorizedHealTarget(drone, player))
            {
                return;
            }

            _attackTarget = null;
        }
    }
}

/*
 * Caps how many junk drones a player may own and gives each of the local player's drones its own
 * map marker, by patching three EntityDrone methods at runtime with Harmony. Register runs
 * TryPatch once; each prefix class then forwards to a TryOverride method on the runtime class and
 * returns its negation, so a true result skips the native method and uses the override's __result,
 * while false lets the native method run unchanged. The shared Enabled flag gates every override,
 * and TryPatch clears it when neither validity patch can be applied or that patching throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Vanilla drone deploy is limited by EntityDrone.IsValidForLocalPlayer and
    /// EntityDrone.isValidForEntity. This patch keeps the vanilla UI/deploy
    /// path but changes the cap to a configurable multiple drone limit.
    /// </summary>
    public static class DTIODroneDeployLimitRuntime
    {
        /// <summary>
        /// Checked first by all three overrides; TryPatch may set it to false, after which every
        /// prefix falls through to the native method.
        /// </summary>
        public static bool Enabled = true;
        public static bool DebugLogEnabled = false;
        /// <summary>
        /// Compared with strict less-than, so with 3 a player owning 2 drones may deploy and one
        /// owning 3 is denied; 0 or a negative value denies every deploy.
        /// </summary>
        public static int MaxOwnedDrones = 3;

        /// <summary>
        /// Makes Register idempotent: a second call returns before TryPatch, so the methods are not
        /// patched twice.
        /// </summary>
        private static bool registered;
        private static bool localPatchApplied;
        private static bool entityPatchApplied;
        private static bool navObjectPatchApplied;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            TryPatch();
            DebugLog(
                "registered enabled=" + Enabled +
                " maxOwnedDrones=" + MaxOwnedDrones +
                " localPatchApplied=" + localPatchApplied +
                " entityPatchApplied=" + entityPatchApplied +
                " navObjectPatchApplied=" + navObjectPatchApplied);
        }

        private static void TryPatch()
        {
            // The flags only become true after a successful Patch call, so a partial earlier
            // attempt retries just when at least one target is still unpatched.
            if (localPatchApplied && entityPatchApplied && navObjectPatchApplied)
            {
                return;
            }

            try
            {
                Harmony harmony = new Harmony("com.dtio.robotics.drone.deploylimit");

                // Local client path used by the Drone Control tile to decide whether to show Build/Deploy.
                MethodInfo localMethod = AccessTools.Method(typeof(EntityDrone), "IsValidForLocalPlayer", Type.EmptyTypes);
                MethodInfo localPrefix = AccessTools.Method(typeof(Patch_DTIODroneDeployLimit_IsValidForLocalPlayer), "Prefix");
                if (localMethod != null && localPrefix != null)
                {
                    harmony.Patch(localMethod, new HarmonyMethod(localPrefix));
                    localPatchApplied = true;
                }
                else
                {
                    DebugLog("local patch target missing target=" + (localMethod == null ? "NULL" : localMethod.ToString()) +
                        " prefix=" + (localPrefix == null ? "NULL" : localPrefix.ToString()));
                }

                // Server/host path used by the Drone Control tile BuildDrone action.
                MethodInfo entityMethod = AccessTools.Method(typeof(EntityDrone), "isValidForEntity", new Type[] { typeof(int) });
                MethodInfo entityPrefix = AccessTools.Method(typeof(Patch_DTIODroneDeployLimit_isValidForEntity), "Prefix");
                if (entityMethod != null && entityPrefix != null)
                {
                    harmony.Patch(entityMethod, new HarmonyMethod(entityPrefix));
                    entityPatchApplied = true;
                }
                else
                {
                    DebugLog("entity patch target missing target=" + (entityMethod == null ? "NULL" : entityMethod.ToString()) +
                        " prefix=" + (entityPrefix == null ? "NULL" : entityPrefix.ToString()));
                }

                // If only one of the two validity checks could be patched, limiting stays enabled
                // for that side alone.
                if (!localPatchApplied && !entityPatchApplied)
                {
                    Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Enabled = false;
                DebugLog("patch failed; deploy limit disabled error=" + ex);
            }

            // Independent patch attempt: if this fails, deploy limiting remains active
            // and drone map markers keep the vanilla behaviour.
            try
            {
                // Uses its own Harmony instance and try block, so a failure here leaves the
                // validity patches and Enabled untouched.
                Harmony harmony = new Harmony("com.dtio.robotics.drone.navobjects");
                MethodInfo navMethod = AccessTools.Method(typeof(EntityDrone), "HandleNavObject", Type.EmptyTypes);
                MethodInfo navPrefix = AccessTools.Method(typeof(Patch_DTIODroneDeployLimit_HandleNavObject), "Prefix");
                if (navMethod != null && navPrefix != null)
                {
                    harmony.Patch(navMethod, new HarmonyMethod(navPrefix));
                    navObjectPatchApplied = true;
                }
                else
                {
                    DebugLog("nav-object patch target missing target=" + (navMethod == null ? "NULL" : navMethod.ToString()) +
                        " prefix=" + (navPrefix == null ? "NULL" : navPrefix.ToString()));
                }
            }
            catch (Exception ex)
            {
                DebugLog("nav-object patch failed; map markers use vanilla behavior error=" + ex);
            }
        }

        /// <summary>
        /// When this returns false, result is left as the caller passed it and the native check
        /// decides.
        /// </summary>
        public static bool TryOverrideIsValidForLocalPlayer(ref bool result)
        {
            return TryOverrideIsValidForPlayer(ResolveLocalPlayer(), ref result);
        }

        public static bool TryOverrideIsValidForEntity(int entityId, ref bool result)
        {
            // Any missing world or unresolvable entity returns false, so the native
            // isValidForEntity still runs.
            if (!Enabled || GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return false;
            }

            global::EntityAlive player = GameManager.Instance.World.GetEntity(entityId) as global::EntityAlive;
            if (player == null)
            {
                return false;
            }

            try
            {
                int owned = CountOwnedDrones(player);
                // Unlike the local-player path, no tooltip is shown here; only the boolean is set.
                result = owned < MaxOwnedDrones;
                DebugLog("server deploy " + (result ? "allowed" : "denied") +
                    " player=" + entityId + " ownedDrones=" + owned + " max=" + MaxOwnedDrones);
                return true;
            }
            catch (Exception ex)
            {
                // Returning false after an exception hands the decision back to the native method
                // rather than denying the deploy.
                DebugLog("server deploy limit override failed player=" + entityId + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the marker was handled here, including removal for drones of other
        /// players, so the native HandleNavObject is skipped in both cases.
        /// </summary>
        public static bool TryOverrideHandleNavObject(EntityDrone drone)
        {
            if (!Enabled || drone == null || GameManager.Instance == null || GameManager.Instance.World == null || NavObjectManager.Instance == null)
            {
                return false;
            }

            try
            {
                World world = GameManager.Instance.World;
                // A drone owned by anyone other than the local player has any existing marker
                // unregistered and cleared, leaving other players' drones without a marker on this
                // client.
                if (!world.IsLocalPlayer(drone.belongsPlayerId))
                {
                    if (drone.NavObject != null)
                    {
                        NavObjectManager.Instance.UnRegisterNavObject(drone.NavObject);
                        drone.NavObject = null;
                    }
                    return true;
                }

                // A failed lookup throws into the catch below, which falls back to the native
                // handling.
                EntityClass entityClass = EntityClass.list[drone.entityClass];
                if (entityClass != null && !string.IsNullOrEmpty(entityClass.NavObject))
                {
                    // Assigns the marker on every call where the class defines a NavObject name;
                    // classes without one leave drone.NavObject as it was.
                    drone.NavObject = NavObjectManager.Instance.RegisterNavObject(entityClass.NavObject, drone, "", false);
                }

                EntityPlayerLocal primary = world.GetPrimaryPlayer();
                if (primary != null)
                {
                    // The follow flag passed is true only while the drone's order is Follow.
                    primary.Waypoints.UpdateEntityDroneWayPoint(drone, drone.OrderState == EntityDrone.Orders.Follow, false);
                }

                return true;
            }
            catch (Exception ex)
            {
                DebugLog("nav-object override failed drone=" + drone.entityId + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shared by the local-player patch; besides setting result it shows the max-drones tooltip
        /// to the player when the cap is reached.
        /// </summary>
        private static bool TryOverrideIsValidForPlayer(EntityPlayerLocal localPlayer, ref bool result)
        {
            if (!Enabled || localPlayer == null)
            {
                return false;
            }

            try
            {
                int owned = CountOwnedDrones(localPlayer);
                // Example: MaxOwnedDrones 3 and owned 3 denies with the tooltip; owned 2 allows.
                if (owned >= MaxOwnedDrones)
                {
                    GameManager.ShowTooltip(localPlayer, Localization.Get("xuiMaxDeployedDronesReached"), string.Empty, "ui_denied");
                    result = false;
                    DebugLog("deploy denied player=" + localPlayer.entityId + " ownedDrones=" + owned + " max=" + MaxOwnedDrones);
                }
                else
                {
                    result = true;
                    DebugLog("deploy allowed player=" + localPlayer.entityId + " ownedDrones=" + owned + " max=" + MaxOwnedDrones);
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugLog("deploy limit override failed player=" + (localPlayer != null ? localPlayer.entityId : -1) + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Null when there is no game or world yet, which makes the local override return false.
        /// </summary>
        private static global::EntityPlayerLocal ResolveLocalPlayer()
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return null;
            }

            return GameManager.Instance.World.GetPrimaryPlayer();
        }

        /// <summary>
        /// Counts entries from the player's owned junk-drone list whose class resolves to
        /// entityJunkDrone. Example: entries with ClassId -1, entityJunkDrone and entityJunkDrone
        /// give 2, because the first is skipped.
        /// </summary>
        private static int CountOwnedDrones(global::EntityAlive player)
        {
            int owned = 0;
            List<global::OwnedEntityData> entities = player.GetOwnedEntities(global::EntityClass.junkDroneClass);
            // A null list counts as zero owned drones, which always passes the cap if
            // MaxOwnedDrones is positive.
            if (entities == null)
            {
                return 0;
            }

            foreach (global::OwnedEntityData data in entities)
            {
                if (data.ClassId == -1 || global::EntityClass.list[data.ClassId] == null)
                {
                    continue;
                }

                // Matching on the class name means owned entries of other classes returned for
                // this query are not counted.
                if (global::EntityClass.list[data.ClassId].entityClassName == "entityJunkDrone")
                {
                    owned++;
                }
            }
            return owned;
        }

        /// <summary>
        /// Writes nothing unless DebugLogEnabled is set, so the string building above costs only
        /// concatenation when logging is off.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Multiplayer("deploy-gate", message);
            }
        }
    }

    /// <summary>
    /// Not attribute-annotated; TryPatch applies this prefix to IsValidForLocalPlayer by looking up
    /// its Prefix method by name.
    /// </summary>
    public static class Patch_DTIODroneDeployLimit_IsValidForLocalPlayer
    {
        /// <summary>
        /// Harmony skips the original when a bool prefix returns false, so a handled override
        /// replaces the native result.
        /// </summary>
        public static bool Prefix(ref bool __result)
        {
            return !DTIODroneDeployLimitRuntime.TryOverrideIsValidForLocalPlayer(ref __result);
        }
    }

    /// <summary>
    /// Applied by TryPatch to isValidForEntity(int); the entityId parameter is bound by name to the
    /// patched method's argument.
    /// </summary>
    public static class Patch_DTIODroneDeployLimit_isValidForEntity
    {
        public static bool Prefix(int entityId, ref bool __result)
        {
            return !DTIODroneDeployLimitRuntime.TryOverrideIsValidForEntity(entityId, ref __result);
        }
    }

    /// <summary>
    /// Registers/clears one NavObject per drone belonging to the local player,
    /// so each deployed drone gets its own map marker.
    /// </summary>
    public static class Patch_DTIODroneDeployLimit_HandleNavObject
    {
        /// <summary>
        /// A false return from the override, such as when disabled or after an exception, lets the
        /// native HandleNavObject run.
        /// </summary>
        public static bool Prefix(EntityDrone __instance)
        {
            return !DTIODroneDeployLimitRuntime.TryOverrideHandleNavObject(__instance);
        }
    }
}

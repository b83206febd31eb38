/*
 * Derives drone module stats from item quality clamped to tiers 1 to 6, by reading pipe-separated
 * per-tier values from item properties. For repair support, it scans a player's operational drones
 * that carry a repair module and takes the highest bonus, not the sum. That bonus is cached per
 * player entity id for a quarter second. Two Harmony patches consume it: one divides repair and
 * craft times by (1 + bonus), and the other temporarily scales a repair action's repairAmount and
 * restores it in a finalizer. The cache is cleared on world and game shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Runtime helpers for drone modules whose ItemDrone quality tier changes their stats.
    /// Drone module qualities use tiers 1-6.
    /// </summary>
    public static class DTIOModuleQualityRuntime
    {
        public const int MinimumTier = 1;
        public const int MaximumTier = 6;
        public const string RepairSupportBonusProperty = "DTIODroneRepairSupportBonus";
        /// <summary>
        /// Lets repeated lookups within 0.25 s of Time.time reuse one scan over all drones.
        /// </summary>
        private const float CacheSeconds = 0.25f;

        private struct RepairSupportCache
        {
            public readonly float ExpiresAt;
            public readonly float Bonus;

            public RepairSupportCache(float expiresAt, float bonus)
            {
                ExpiresAt = expiresAt;
                Bonus = bonus;
            }
        }

        /// <summary>
        /// Keyed by player entity id. Entries are replaced when they expire but are only removed by
        /// the shutdown handlers.
        /// </summary>
        private static readonly Dictionary<int, RepairSupportCache> RepairSupportByPlayer =
            new Dictionary<int, RepairSupportCache>();
        private static bool registered = false;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Out("[ModuleQuality] registered tiers=" + MinimumTier + "-" + MaximumTier +
                " repairSupport=highest-only.");
        }

        /// <summary>
        /// Quality is cast to int and clamped, so quality 0 and a null item both give tier 1, and 9
        /// gives 6.
        /// </summary>
        public static int GetTier(ItemValue itemValue)
        {
            return itemValue != null ? Mathf.Clamp((int)itemValue.Quality, MinimumTier, MaximumTier) : MinimumTier;
        }

        /// <summary>
        /// A value with pipes is indexed by tier minus one, clamped to the last part. Example:
        /// "0.3|0.4|0.5" gives 0.4 at tier 2 and 0.5 at tier 5. A value without pipes applies to
        /// every tier. A missing key, an empty value, a parse failure or an exception all return
        /// defaultValue.
        /// </summary>
        public static float ReadTieredFloatProperty(ItemValue itemValue, string key, float defaultValue)
        {
            try
            {
                if (itemValue == null || itemValue.ItemClass == null || itemValue.ItemClass.Properties == null ||
                    !itemValue.ItemClass.Properties.Values.ContainsKey(key))
                {
                    return defaultValue;
                }

                string raw = itemValue.ItemClass.Properties.Values[key];
                if (string.IsNullOrEmpty(raw)) return defaultValue;

                string[] parts = raw.Split('|');
                string value = parts.Length > 1
                    ? parts[Mathf.Clamp(GetTier(itemValue) - 1, 0, parts.Length - 1)]
                    : raw;
                float parsed;
                return float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)
                    ? parsed
                    : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns the first mod whose item class defines propertyName. Otherwise it returns false,
        /// with module set to ItemValue.None.
        /// </summary>
        public static bool TryGetInstalledModule(EntityDrone drone, string propertyName, out ItemValue module)
        {
            module = ItemValue.None;
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods()) return false;

            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            if (mods == null) return false;

            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue candidate = mods[i];
                if (candidate == null || candidate.IsEmpty() || candidate.ItemClass == null ||
                    candidate.ItemClass.Properties == null ||
                    !candidate.ItemClass.Properties.Values.ContainsKey(propertyName))
                {
                    continue;
                }

                module = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Non-players and dead players get 0 without touching the cache.
        /// </summary>
        public static float GetRepairSupportBonus(EntityAlive entity)
        {
            EntityPlayer player = entity as EntityPlayer;
            if (player == null || player.IsDead()) return 0f;

            float now = Time.time;
            RepairSupportCache cached;
            // A cached entry is used only while Time.time is strictly before its expiry.
            if (RepairSupportByPlayer.TryGetValue(player.entityId, out cached) && now < cached.ExpiresAt)
            {
                return cached.Bonus;
            }

            float bonus = FindHighestRepairSupportBonus(player);
            RepairSupportByPlayer[player.entityId] = new RepairSupportCache(now + CacheSeconds, bonus);
            return bonus;
        }

        private static float FindHighestRepairSupportBonus(EntityPlayer player)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return 0f;

            float highest = 0f;
            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload() ||
                    !drone.belongsToPlayerId(player.entityId) || !DTIODroneBatteryRuntime.IsOperational(drone))
                {
                    continue;
                }

                ItemValue module;
                // A repair module is recognised by having a property with this key. Its tiered
                // bonus is read from RepairSupportBonusProperty.
                if (!TryGetInstalledModule(drone, "DTIODroneRepairModule", out module)) continue;

                float value = ReadTieredFloatProperty(module, RepairSupportBonusProperty, 0f);
                highest = Mathf.Max(highest, value);
            }

            // The highest single bonus is clamped to the range 0 to 2.
            return Mathf.Clamp(highest, 0f, 2f);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            RepairSupportByPlayer.Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            RepairSupportByPlayer.Clear();
        }
    }

    [HarmonyPatch(typeof(EffectManager), "GetValue")]
    public static class Patch_DTIOModuleQuality_EffectManager_GetValue
    {
        /// <summary>
        /// Throttles the diagnostic log below to at most once every 0.75 s.
        /// </summary>
        private static float nextDiagnosticAt = 0f;

        private static void Postfix(PassiveEffects _passiveEffect, EntityAlive _entity, ref float __result)
        {
            if (_passiveEffect != PassiveEffects.RepairItemTime && _passiveEffect != PassiveEffects.CraftTime) return;

            float bonus = DTIOModuleQualityRuntime.GetRepairSupportBonus(_entity);
            if (bonus <= 0f) return;

            float before = __result;
            // Example: 10 s with a bonus of 0.5 becomes 10 / 1.5 ≈ 6.67 s. The result never drops
            // below 0.01.
            __result = Mathf.Max(0.01f, __result / (1f + bonus));

            if (Time.time >= nextDiagnosticAt)
            {
                nextDiagnosticAt = Time.time + 0.75f;
                // Logged only. For example, a bonus of 0.5 gives round(5) - 2 = 3.
                int inferredTier = Mathf.Clamp(Mathf.RoundToInt(bonus * 10f) - 2, 1, 6);
                DTIOLog.Out("[ModuleQuality] repair-support-time effect=" + _passiveEffect +
                    " player=" + (_entity != null ? _entity.entityId : -1) +
                    " inferredTier=" + inferredTier +
                    " bonus=" + bonus.ToCultureInvariantString() +
                    " before=" + before.ToCultureInvariantString() +
                    " after=" + __result.ToCultureInvariantString());
            }
        }
    }

    /// <summary>Applies repair support bonuses only to drone repair interactions.</summary>
    [HarmonyPatch(typeof(ItemActionRepair), "ExecuteAction")]
    public static class Patch_DTIOModuleQuality_ItemActionRepair_ExecuteAction
    {
        /// <summary>
        /// The original repairAmount is saved in __state before any check so the finalizer can
        /// restore it. Example: 100 with a bonus of 0.3 becomes 130 for this call. Released actions
        /// or missing data leave it unchanged.
        /// </summary>
        private static void Prefix(ItemActionRepair __instance, ItemActionData _actionData, bool _bReleased, out float __state)
        {
            __state = __instance != null ? __instance.repairAmount : 0f;
            if (__instance == null || _bReleased || _actionData == null || _actionData.invData == null) return;

            float bonus = DTIOModuleQualityRuntime.GetRepairSupportBonus(_actionData.invData.holdingEntity);
            if (bonus > 0f) __instance.repairAmount = __state * (1f + bonus);
        }

        /// <summary>
        /// Restores the saved amount whether or not ExecuteAction threw. Returning __exception
        /// unchanged lets Harmony rethrow any exception.
        /// </summary>
        private static Exception Finalizer(ItemActionRepair __instance, float __state, Exception __exception)
        {
            if (__instance != null) __instance.repairAmount = __state;
            return __exception;
        }
    }
}

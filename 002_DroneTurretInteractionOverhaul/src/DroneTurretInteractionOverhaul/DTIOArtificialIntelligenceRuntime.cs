/*
 * Ties one perk's level (0 to 6) to drone behaviour: the level sets an auto-loot radius, a
 * bag-size bonus and the level each drone recipe needs. Buying each perk level requires a level-5
 * prerequisite perk and a chip item of that tier. After Register, a game-update handler runs on
 * the server every two seconds. It walks all drones and resizes each drone's bag toward the slot
 * count its player owner's level allows, but never below the highest occupied slot. The refresh
 * timer is shared state and is reset on world and game shutdown. Two Harmony patches rewrite this
 * perk's buy tooltip and replace its CanPurchase check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOArtificialIntelligenceRuntime
    {
        public const string ArtificialIntelligencePerkName = "perkDTIOArtificialIntelligence";
        public const string RoboticsInventorPerkName = "perkTurrets";
        public const int MaximumLevel = 6;
        public const int BaseBagSlots = 32;
        public const int CargoBagSlots = 8;
        public const int MaximumSupportedBagSlots = 180;
        private const float RefreshIntervalSeconds = 2f;
        /// <summary>
        /// Both tables have seven entries, one for each level from 0 to 6. GetLevel clamps to
        /// MaximumLevel, so indexing them with its result stays in range.
        /// </summary>
        private static readonly float[] AutoLootRadiusByLevel = new float[] { 0f, 8f, 10f, 12f, 14f, 16f, 18f };
        /// <summary>
        /// Added to BaseBagSlots, this gives the slot counts in the Register log. For example,
        /// level 6 gives 32 + 40 = 72.
        /// </summary>
        private static readonly int[] BagBonusByLevel = new int[] { 0, 5, 10, 15, 20, 25, 40 };
        /// <summary>
        /// Lookup ignores case. Any name not listed needs level 0, as reported by
        /// GetRequiredLevelForRecipe.
        /// </summary>
        private static readonly Dictionary<string, int> RecipeUnlockLevelByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "modDTIODroneMachineGunWeaponMod", 2 },
            { "modDTIODroneSMGWeaponMod", 2 },
            { "modDTIODroneShotgunWeaponMod", 3 },
            { "modDTIODroneSniperWeaponMod", 3 },
            { "modDTIODroneSolarPanel", 3 },
            { "modDTIODroneRepairModule", 4 },
            { "modDTIODroneBloodMoonConverter", 4 },
            { "modDTIODroneProspectorModule", 4 },
            { "modDTIODroneLauncherWeaponMod", 5 },
            { "modDTIODroneGunRapidCyclerKit", 5 },
            { "modDTIODroneGunStabilizerKit", 5 },
            { "modDTIODroneGunHeavyBarrelKit", 5 },
            { "modDTIODroneGunShockKit", 6 },
            { "modDTIODroneGunImpactDriverKit", 6 },
            { "modDTIODroneGunIncendiaryKit", 6 },
            { "modDTIODroneGunAdvancedRapidCyclerKit", 6 },
            { "modDTIODroneGunAdvancedHeavyBarrelKit", 6 },
            { "modDTIODroneGunAdvancedStabilizerKit", 6 }
        };
        /// <summary>
        /// Guards Register so the event handlers are attached only once.
        /// </summary>
        private static bool registered = false;
        /// <summary>
        /// Counts down by frame time. Setting it to 0 makes the next server update refresh at once.
        /// </summary>
        private static float refreshTimer = 0f;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Out("AI progression runtime registered; maxLevel=" + MaximumLevel +
                " bagSlots=32/37/42/47/52/57/72 cargoModuleMax=" + MaximumSupportedBagSlots +
                " lootRadius=0/8/10/12/14/16/18");
        }

        /// <summary>
        /// Uses CalculatedLevel clamped to 0 to 6. A missing owner, progression or perk gives 0,
        /// and so does an exception from CalculatedLevel. GetRawLevel below reads the stored Level
        /// instead and has no exception guard.
        /// </summary>
        public static int GetLevel(EntityAlive owner)
        {
            if (owner == null || owner.Progression == null) return 0;
            ProgressionValue pv = owner.Progression.GetProgressionValue(ArtificialIntelligencePerkName);
            if (pv == null) return 0;
            try { return Mathf.Clamp(pv.CalculatedLevel(owner), 0, MaximumLevel); }
            catch { return 0; }
        }

        public static int GetRawLevel(EntityAlive owner)
        {
            if (owner == null || owner.Progression == null) return 0;
            ProgressionValue pv = owner.Progression.GetProgressionValue(ArtificialIntelligencePerkName);
            return pv == null ? 0 : Mathf.Clamp(pv.Level, 0, MaximumLevel);
        }

        public static bool HasMaximumRoboticsInventor(EntityAlive owner)
        {
            if (owner == null || owner.Progression == null) return false;
            // The prerequisite is explicit and independent of the AI purchase cap. Turrets
            // remains the Robotics Inventor progression backing and must reach level 5 before
            // Artificial Intelligence can be purchased.
            ProgressionValue pv = owner.Progression.GetProgressionValue(RoboticsInventorPerkName);
            return pv != null && pv.CalculatedLevel(owner) >= 5;
        }

        public static bool IsAutoLootUnlocked(EntityAlive owner)
        {
            return GetLevel(owner) >= 1;
        }

        public static float GetAutoLootRadius(EntityAlive owner)
        {
            return AutoLootRadiusByLevel[GetLevel(owner)];
        }

        public static int GetBagBonus(EntityAlive owner)
        {
            return BagBonusByLevel[GetLevel(owner)];
        }

        /// <summary>
        /// Takes the larger of the progression slots and two floors, then clamps between 32 and a
        /// maximum that rises above 180 only when a floor does. Example: level 3 with an installed
        /// bonus of 8 gives 32 + 15 + 8 = 55. With floors of 0 and 40, max(55, 40) = 55 and
        /// clamp(55, 32, 180) = 55. If a floor were 200, both the result and the maximum become
        /// 200.
        /// </summary>
        public static int GetDesiredBagSlots(EntityDrone drone, EntityPlayer owner)
        {
            if (drone == null || owner == null) return 0;
            int level = GetLevel(owner);
            int progressionSlots = BaseBagSlots + BagBonusByLevel[level] + DTIODroneCargoRuntime.GetInstalledCapacityBonus(drone);
            int externalFloor = DTIODroneCargoRuntime.GetExternalCapacityFloor(drone);
            // When the drone has no bag, null slots are passed to the preservation check.
            int itemPreservationFloor = DTIODroneCargoRuntime.GetRequiredPreservedCapacity(drone.bag != null ? drone.bag.GetSlots() : null, 0);
            int maximum = Mathf.Max(MaximumSupportedBagSlots, Mathf.Max(externalFloor, itemPreservationFloor));
            return Mathf.Clamp(Mathf.Max(progressionSlots, Mathf.Max(externalFloor, itemPreservationFloor)), BaseBagSlots, maximum);
        }

        /// <summary>
        /// Resizes only this player's drones, skipping dead ones and ones marked for unload.
        /// </summary>
        public static void RefreshOwnedDrones(EntityPlayer owner)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || world == null) return;

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload() ||
                    !drone.belongsToPlayerId(owner.entityId))
                {
                    continue;
                }
                ApplyProgressionState(drone, owner);
            }
        }

        /// <summary>
        /// The owner is taken from drone.Owner. An owner that is not an EntityPlayer becomes null,
        /// so ApplyProgressionState does nothing.
        /// </summary>
        public static void ApplyBagSize(EntityDrone drone)
        {
            ApplyProgressionState(drone, drone != null ? drone.Owner as EntityPlayer : null);
        }

        private static void ApplyProgressionState(EntityDrone drone, EntityPlayer owner)
        {
            // Only the server resizes bags. Clients, and drones without an owner or bag, return
            // here.
            if (!HasServerAuthority() || drone == null || owner == null || drone.bag == null) return;

            int level = GetLevel(owner);
            // At level 0 the auto-loot lock is enforced. The bag is still resized afterward, down
            // toward the 32-slot base.
            if (level <= 0)
            {
                DTIODroneAutoLootRuntime.EnforceProgressionLock(drone, owner);
            }
            int desired = GetDesiredBagSlots(drone, owner);
            ItemStack[] current = drone.bag.GetSlots();

            // A bag with no slot array gets a fresh one of the desired size. This branch sends no
            // sync data.
            if (current == null)
            {
                DTIODroneCargoRuntime.SetSlotsOwned(drone, ItemStack.CreateArray(desired), "progression-initialize");
                LogResize(drone, owner, 0, desired, level);
                return;
            }

            // Scans from the end to find the index of the last non-empty slot, or -1 if the bag is
            // empty.
            int highestItem = -1;
            for (int z = current.Length - 1; z >= 0; z--)
            {
                ItemStack stack = current[z];
                if (stack != null && !stack.IsEmpty())
                {
                    highestItem = z;
                    break;
                }
            }

            // Shrinking never drops an occupied slot. Example: desired 37 with an item at index 50
            // gives 51 slots. An unchanged length returns without logging or syncing.
            int targetSlots = Mathf.Max(desired, highestItem + 1);
            if (current.Length == targetSlots) return;

            ItemStack[] replacement = ItemStack.CreateArray(targetSlots);
            // When shrinking, every slot past the new length is empty by the scan above, so
            // copying only the prefix loses no items.
            int copyCount = Mathf.Min(current.Length, replacement.Length);
            for (int z = 0; z < copyCount; z++) replacement[z] = current[z];
            DTIODroneCargoRuntime.SetSlotsOwned(drone, replacement, "progression-resize");
            LogResize(drone, owner, current.Length, targetSlots, level);

            // The server check is repeated before flagging stats and sending sync data for the
            // drone.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer) return;
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData((ushort)(1 << 7));
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Progression and storage authority are server-owned.
            if (!DTIOEnvironment.RuntimeEnabled || !HasServerAuthority() ||
                GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return;
            }

            // With a 2 s interval, a frame that brings the timer to 0 or below triggers one pass
            // and rearms it.
            refreshTimer -= Time.deltaTime;
            if (refreshTimer > 0f) return;
            refreshTimer = RefreshIntervalSeconds;

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(GameManager.Instance.World);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload()) continue;
                ApplyBagSize(drone);
            }
        }

        private static bool HasServerAuthority()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        public static int GetRequiredLevelForRecipe(string recipeName)
        {
            int level;
            return string.IsNullOrEmpty(recipeName) || !RecipeUnlockLevelByName.TryGetValue(recipeName, out level) ? 0 : level;
        }

        /// <summary>
        /// The tier is clamped, so tier 0 names the T1 chip and tier 9 names the T6 chip.
        /// </summary>
        public static string GetSmartChipItemName(int tier)
        {
            return "itemDTIOSmartChipT" + Mathf.Clamp(tier, 1, MaximumLevel).ToString();
        }

        /// <summary>
        /// True when the chip count in the inventory plus the bag is above zero. A chip name that
        /// resolves to nothing or to an empty item gives false.
        /// </summary>
        public static bool HasSmartChip(EntityPlayer player, int tier)
        {
            if (player == null || player.inventory == null || player.bag == null) return false;
            ItemValue chip = ItemClass.GetItem(GetSmartChipItemName(tier), false);
            return chip != null && !chip.IsEmpty() &&
                player.inventory.GetItemCount(chip, false, -1, -1, true) +
                player.bag.GetItemCount(chip, -1, -1, true) > 0;
        }

        /// <summary>
        /// Takes one chip from the inventory if it holds any, otherwise from the bag. Success
        /// requires DecItem to report exactly one removed.
        /// </summary>
        public static bool TryConsumeSmartChip(EntityPlayer player, int tier)
        {
            if (!HasSmartChip(player, tier)) return false;
            ItemValue chip = ItemClass.GetItem(GetSmartChipItemName(tier), false);
            if (player.inventory.GetItemCount(chip, false, -1, -1, true) > 0)
                return player.inventory.DecItem(chip, 1, false, null) == 1;
            return player.bag.DecItem(chip, 1, false, null) == 1;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            refreshTimer = 0f;
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            refreshTimer = 0f;
        }

        /// <summary>
        /// A null drone or owner is logged as -1.
        /// </summary>
        private static void LogResize(EntityDrone drone, EntityPlayer owner, int oldSlots, int newSlots, int level)
        {
            DTIOLog.Out("AI bag resize drone=" + (drone != null ? drone.entityId : -1) +
                " owner=" + (owner != null ? owner.entityId : -1) + " aiLevel=" + level +
                " oldSlots=" + oldSlots + " newSlots=" + newSlots);
        }
    }

    [HarmonyPatch]
    public static class Patch_DTIOArtificialIntelligence_XUiC_SkillPerkLevel_GetBindingValueInternal
    {
        /// <summary>
        /// Selects the GetBindingValueInternal overload taking (ref string, string).
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(XUiC_SkillPerkLevel), "GetBindingValueInternal",
                new Type[] { typeof(string).MakeByRefType(), typeof(string) });
        }
        /// <summary>
        /// Acts only on this perk's "buytooltip" binding, and only when the perk's current level is
        /// below the row's level. It then replaces the tooltip with one naming that row's chip.
        /// Example: row 4 while the perk is at 2 names the T4 chip and passes 3; row 1 uses the T1
        /// format with no level argument.
        /// </summary>
        private static void Postfix(XUiC_SkillPerkLevel __instance, ref string _value, string _bindingName, ref bool __result)
        {
            ProgressionValue skill = __instance != null ? __instance.CurrentSkill : null;
            if (skill == null || !string.Equals(skill.Name, DTIOArtificialIntelligenceRuntime.ArtificialIntelligencePerkName, StringComparison.OrdinalIgnoreCase)) return;
            int displayLevel = Mathf.Clamp(__instance.Level, 1, DTIOArtificialIntelligenceRuntime.MaximumLevel);
            if (!string.Equals(_bindingName, "buytooltip", StringComparison.Ordinal)) return;
            if (skill.Level >= displayLevel) return;
            string chip = DTIOLocalization.Get("itemDTIOSmartChipT" + displayLevel.ToString());
            _value = displayLevel == 1
                ? DTIOLocalization.Format("dtioAIChipPurchaseTooltipT1", chip)
                : DTIOLocalization.Format("dtioAIChipPurchaseTooltipTN", chip, displayLevel - 1);
            __result = true;
        }
    }

    [HarmonyPatch(typeof(ProgressionValue), "CanPurchase", new Type[] { typeof(EntityAlive), typeof(int) })]
    public static class Patch_DTIOArtificialIntelligence_ProgressionValue_CanPurchase
    {
        // For this perk, the original CanPurchase is skipped by returning false. Purchase is
        // allowed only for the very next level up to 6, by a player with the prerequisite, holding
        // a chip of that tier. Example: at level 2, buying 3 needs a T3 chip, and buying 4 is
        // refused. This check does not consume the chip.
        private static bool Prefix(ProgressionValue __instance, EntityAlive _ea, int _level, ref bool __result)
        {
            if (!string.Equals(__instance != null ? __instance.Name : null, DTIOArtificialIntelligenceRuntime.ArtificialIntelligencePerkName, StringComparison.OrdinalIgnoreCase)) return true;
            EntityPlayer player = _ea as EntityPlayer;
            int currentLevel = __instance != null ? __instance.Level : 0;
            __result = player != null && DTIOArtificialIntelligenceRuntime.HasMaximumRoboticsInventor(player) &&
                _level == currentLevel + 1 && _level <= DTIOArtificialIntelligenceRuntime.MaximumLevel &&
                DTIOArtificialIntelligenceRuntime.HasSmartChip(player, _level);
            return false;
        }
    }
}

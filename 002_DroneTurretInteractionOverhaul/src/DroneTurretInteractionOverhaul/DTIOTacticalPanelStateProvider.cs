/*
 * Builds a read-only snapshot of the local player's owned drones for the tactical panel. TryBuild
 * first collects the roster, then fills one per-drone snapshot for each entry. Loaded drones get
 * battery, power cores, cargo, modules, ammo, auto-loot and capability data; unloaded ones get a
 * remote placeholder. Fleet telemetry and auto-loot consistency are summed across the loaded
 * drones. All working lists are shared static buffers, cleared and refilled for each drone, and
 * the same list objects are handed to every drone snapshot. Calls must therefore not overlap, and
 * Reset empties every buffer along with the remembered ammo log state.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
namespace DroneTurretInteractionOverhaul
{
    public static class DTIOTacticalPanelStateProvider
    {
        public static bool TryBuild(
            EntityPlayerLocal player,
            long projectionSequence,
            out DTIOTacticalPanelSnapshot snapshot,
            out string reason)
        {
            snapshot = null;
            reason = string.Empty;
            // Returns false with a short reason code instead of throwing. Callers get
            // "dedicated-server" or "player-unavailable".
            if (GameManager.IsDedicatedServer) { reason = "dedicated-server"; return false; }
            if (player == null || player.IsDead() || GameManager.Instance == null || GameManager.Instance.World == null) { reason = "player-unavailable"; return false; }
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // This counts as the server side when there is no connection manager or when it
            // reports IsServer. Only then do stamps carry the current UTC ticks; otherwise they
            // carry 0.
            bool serverProjection = connection == null || connection.IsServer;
            // Fleet-level stamp uses false and revision -1. Per-drone stamps below use true and
            // the drone's combat-policy revision.
            DTIOOperationPanelAuthorityStamp authority = new DTIOOperationPanelAuthorityStamp(
                1,
                false,
                -1L,
                projectionSequence,
                serverProjection ? DateTime.UtcNow.Ticks : 0L);
            // Roster is refilled by the recall runtime. Its entries may or may not have a loaded
            // drone entity.
            DTIODroneRecallRuntime.CollectOwnedDrones(player, Roster);
            DTIODroneEmergencyRecoveryRuntime.RequestStatusRefresh(player);
            // Clears the shared output list, since it still holds the previous call's snapshots.
            DroneSnapshots.Clear();
            int availableCount = 0;
            int batteryCountForAverage = 0;
            float batteryPercentTotal = 0f;
            float batterySecondsTotal = 0f;
            float drawTotal = 0f;
            int readyAmmoTotal = 0;
            int neededAmmoTotal = 0;
            int autoLootAvailable = 0;
            int autoLootEnabled = 0;
            DTIOLootRuleSetContract aggregateRules = null;
            bool rulesMixed = false;
            for (int i = 0; i < Roster.Count; i++)
            {
                DTIODroneRosterEntry entry = Roster[i];
                EntityDrone drone = entry.Drone;
                // Entries without a loaded drone become remote or damaged placeholders. They count
                // toward no average, draw or total.
                if (drone == null) { DroneSnapshots.Add(BuildRemoteSnapshot(entry, player.entityId, authority)); continue; }
                ++availableCount;
                DTIODroneBatteryRuntime.DroneBatteryStatus batteryStatus;
                bool batteryAvailable = DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out batteryStatus);
                DTIOVirtualStoreSnapshot virtualStore;
                bool virtualStoreAvailable = DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out virtualStore);
                // Power cores and battery options are rebuilt for each drone into the same shared
                // lists. Battery options depend only on the player, so every drone gets identical
                // contents.
                ReadPowerCores(virtualStoreAvailable ? virtualStore : null, PowerCoreSlots);
                BuildBatteryOptions(player, BatteryOptions);
                // The battery average and remaining total only include drones whose battery status
                // could be read.
                if (batteryAvailable) { ++batteryCountForAverage; batteryPercentTotal += batteryStatus.Percent; batterySecondsTotal += batteryStatus.Remaining; }
                float draw = EstimateDrawPerSecond(drone); drawTotal += draw;
                int cargoOccupied, cargoCapacity;
                ReadCargo(drone, out cargoOccupied, out cargoCapacity, CargoSlots);
                ReadModules(player, drone, ModuleSlots, ModuleOptions);
                // The auto-loot snapshot's ready and needed totals are built from occupied and
                // total cargo slots, summed across drones.
                readyAmmoTotal += cargoOccupied; neededAmmoTotal += cargoCapacity;

                ItemValue weaponMod;
                bool weaponAvailable = DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod);
                int ammo = 0, ammoNeeded = 0;
                string ammoName = string.Empty, ammoLabel = string.Empty;
                if (weaponAvailable)
                {
                    DTIODroneGunRuntime.ReadAmmoItems(weaponMod, AmmoItems);
                    // Ammo types come from the installed weapon mod. The observed count is floored
                    // at zero, and the reference amount comes from the virtual store's capacity.
                    ammo = Math.Max(0, DTIODroneGunRuntime.CountDroneAmmo(drone, AmmoItems));
                    ammoNeeded = DTIODroneVirtualStoreRuntime.GetAmmoCapacity(drone);
                    ammoName = weaponMod.ItemClass != null ? weaponMod.ItemClass.GetItemName() : string.Empty;
                    ammoLabel = DTIODroneAutoLootRuntime.GetItemDisplayName(ammoName);
                    // The log signature is the weapon name plus the reference amount, with the
                    // observed count left out. "gunMod:300" therefore logs once, and logs again
                    // only when the weapon or capacity changes, not as ammo is spent.
                    string ammoState = ammoName + ":" + ammoNeeded.ToString();
                    string priorState;
                    if (!AmmoLogSignatures.TryGetValue(drone.entityId, out priorState)
                        || !string.Equals(priorState, ammoState, StringComparison.Ordinal))
                    {
                        AmmoLogSignatures[drone.entityId] = ammoState;
                        DTIOLog.OperationPanel(
                            "ammo-reference",
                            "drone=" + drone.entityId.ToString()
                            + " weapon=" + ammoName
                            + " observed=" + ammo.ToString()
                            + " reference=" + ammoNeeded.ToString());
                    }
                }
                else AmmoItems.Clear();
                BuildAmmoOptions(player, drone, AmmoItems, AmmoOptions, virtualStoreAvailable ? virtualStore.PreferredAmmoItemName : string.Empty);

                // Unlocking is per player but is counted per drone. When unlocked,
                // autoLootAvailable ends equal to the number of loaded drones; otherwise it stays
                // 0.
                bool unlocked = DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player);
                bool autoLootEnabledForDrone = false;
                DTIOLootRuleSetContract droneRules = null;
                if (unlocked)
                {
                    ++autoLootAvailable;
                    autoLootEnabledForDrone = DTIODroneAutoLootRuntime.IsEnabled(drone);
                    if (autoLootEnabledForDrone) ++autoLootEnabled;
                    droneRules = DTIODroneAutoLootRuntime.GetRuleSet(drone);
                    // The first unlocked drone's rule set becomes the fleet aggregate. Any later
                    // drone whose rules differ in content flags the fleet as mixed, while the
                    // aggregate keeps the first drone's rules.
                    if (aggregateRules == null) aggregateRules = droneRules;
                    else if (!aggregateRules.ContentEquals(droneRules)) rulesMixed = true;
                }

                // Every loaded drone gets these base capabilities. The rest depend on a bag,
                // modules, a weapon, unlocked auto-loot and an emergency state.
                DTIODronePanelCapability capability = DTIODronePanelCapability.CombatPolicy
                    | DTIODronePanelCapability.Repair | DTIODronePanelCapability.Recall | DTIODronePanelCapability.Take | DTIODronePanelCapability.Rename;
                if (drone.bag != null) capability |= DTIODronePanelCapability.BackpackPreview | DTIODronePanelCapability.BackpackMutation;
                if (ModuleSlots.Count > 0 || ModuleOptions.Count > 0) capability |= DTIODronePanelCapability.Modules;
                if (weaponAvailable) capability |= DTIODronePanelCapability.Reload;
                if (unlocked) capability |= DTIODronePanelCapability.AutoLoot;
                bool emergency = DTIODroneBehaviorCoordinator.IsDamageShutdown(drone)
                    || drone.GetState() == EntityDrone.State.Dismantling;
                if (emergency) capability |= DTIODronePanelCapability.EmergencyRecovery;
                // Minutes equal remaining divided by draw per second, divided by 60. With a
                // Remaining of 3000 and an idle draw of 250/300, that is 3000 / 0.8333 / 60 = 60.
                // The 0.0001 floor avoids dividing by a near-zero draw.
                float durationMinutes = draw > 0.00010f && batteryAvailable
                    ? batteryStatus.Remaining / draw / 60f : 0f;
                DTIOOperationPanelAuthorityStamp droneAuthority = new DTIOOperationPanelAuthorityStamp(
                    1,
                    true,
                    DTIODroneCombatPolicyRuntime.GetAuthorityRevision(drone),
                    projectionSequence,
                    serverProjection ? DateTime.UtcNow.Ticks : 0L);
                // AmmoItems, AmmoOptions, CargoSlots, ModuleSlots, ModuleOptions, PowerCoreSlots
                // and BatteryOptions are the shared buffers. They are refilled for the next drone
                // in this loop.
                DroneSnapshots.Add(new DTIOTacticalDroneSnapshot(
                    entry.EntityId, player.entityId, entry.DisplayName, true, true, emergency, drone.IsDead(),
                    Math.Max(0, drone.Health), Math.Max(0, drone.GetMaxHealth()),
                    batteryAvailable ? batteryStatus.Percent : 0f, batteryAvailable ? batteryStatus.BatteryCount : 0,
                    durationMinutes, ammo, ammoNeeded, ammoName, ammoLabel, AmmoItems,
                    cargoOccupied, cargoCapacity, AmmoOptions, CargoSlots, ModuleSlots, ModuleOptions,
                    ResolveActivityKey(drone), DTIODroneCombatPolicyRuntime.GetPolicy(drone), capability,
                    droneAuthority, autoLootEnabledForDrone, droneRules, PowerCoreSlots, BatteryOptions,
                    virtualStoreAvailable ? virtualStore.PreferredAmmoItemName : string.Empty,
                    !virtualStoreAvailable || virtualStore.StartupPromptAcknowledged,
                    DTIODroneAutoLootRuntime.GetMode(drone), entry.AvatarId, entry.AvatarColorRgb,
                    entry.NameColorRgb, entry.IdentityRevision));
            }
            // A plain mean of battery percent over drones with a readable battery, or 0 when there
            // are none.
            float averageBattery = batteryCountForAverage > 0 ? batteryPercentTotal / batteryCountForAverage : 0f;
            // Fleet endurance uses summed remaining over summed draw, not the mean of each drone's
            // minutes.
            float droneDurationMinutes = drawTotal > 0.00010f
                ? batterySecondsTotal / drawTotal / 60f : 0f;
            // Scales per-second draw by 60/50. One idle drone at 0.8333 per second gives 0.8333 *
            // 60 / 50 = 1.0.
            float unitDraw = drawTotal * 60f / 50f;
            // Link quality is fixed, not measured: 1 on the server side and 0.90 for a connected
            // client.
            float ping = serverProjection
                ? 1f
                : connection != null ? 0.90f : 0f;
            DTIOTacticalFleetTelemetrySnapshot fleet = new DTIOTacticalFleetTelemetrySnapshot(
                ping, 0, availableCount, unitDraw, droneDurationMinutes, averageBattery);
            DTIOOperationPanelAggregateState aggregateState = ResolveAggregateState(autoLootAvailable, autoLootEnabled);
            // Missing means no drone had auto-loot unlocked. Mixed means at least two unlocked
            // drones had differing rule content.
            DTIOOperationPanelRuleConsistency consistency = autoLootAvailable <= 0
                ? DTIOOperationPanelRuleConsistency.Missing
                : rulesMixed ? DTIOOperationPanelRuleConsistency.Mixed : DTIOOperationPanelRuleConsistency.Consistent;
            DTIOTacticalAutoLootSnapshot autoLoot = new DTIOTacticalAutoLootSnapshot(
                aggregateState, consistency, DTIOArtificialIntelligenceRuntime.GetAutoLootRadius(player),
                readyAmmoTotal, neededAmmoTotal, aggregateRules);
            // The snapshot receives the shared DroneSnapshots list, which the next TryBuild clears
            // and refills.
            snapshot = new DTIOTacticalPanelSnapshot(authority, fleet, DroneSnapshots, autoLoot);
            return true;
        }
        /// <summary>
        /// Clears every shared buffer and the ammo log signatures. After this, the next build logs
        /// an ammo reference again for each drone.
        /// </summary>
        public static void Reset()
        {
            Roster.Clear(); AmmoItems.Clear(); AutoLootTargets.Clear(); DroneSnapshots.Clear();
            CategoryTargets.Clear(); ExactTargets.Clear(); AmmoOptions.Clear(); CargoSlots.Clear();
            ModuleSlots.Clear(); ModuleOptions.Clear(); PowerCoreSlots.Clear(); BatteryOptions.Clear();
            SingleAmmo.Clear(); AmmoLogSignatures.Clear();
        }

        /// <summary>
        /// Builds a placeholder for a roster entry with no loaded entity. If a recovery status
        /// exists for this owner and is marked damaged, the placeholder shows its health and allows
        /// Rename and EmergencyRecovery, stamped with the recovery revision plus the fleet's
        /// sequence and ticks. Otherwise it is a bare remote entry that allows only Rename.
        /// </summary>
        private static DTIOTacticalDroneSnapshot BuildRemoteSnapshot(DTIODroneRosterEntry entry, int ownerEntityId, DTIOOperationPanelAuthorityStamp authority)
        {
            DTIODroneEmergencyStatus recovery;
            if (DTIODroneEmergencyRecoveryRuntime.TryGetStatus(entry.EntityId, out recovery)
                && recovery.OwnerEntityId == ownerEntityId && recovery.Damaged)
            {
                DTIOOperationPanelAuthorityStamp recoveryAuthority = new DTIOOperationPanelAuthorityStamp(
                    1,
                    true,
                    recovery.AuthorityRevision,
                    authority.ProjectionSequence,
                    authority.GeneratedAtServerTicks);
                return new DTIOTacticalDroneSnapshot(entry.EntityId, ownerEntityId, entry.DisplayName,
                    false, false, true, false, recovery.Health, recovery.MaxHealth, 0f, 0, 0f, 0, 0,
                    0, 0, null, null, "dtioTacticalDroneDamagedStatus", DTIODroneCombatPolicy.Unspecified, DTIODronePanelCapability.Rename | DTIODronePanelCapability.EmergencyRecovery, recoveryAuthority, entry.AvatarId, entry.AvatarColorRgb, entry.NameColorRgb, entry.IdentityRevision);
            }
            return new DTIOTacticalDroneSnapshot(entry.EntityId, ownerEntityId, entry.DisplayName,
                false, false, false, false, 0, 0, 0f, 0, 0f, 0, 0, 0, 0,
                null, null, "dtioTacticalStatusRemote", DTIODroneCombatPolicy.Unspecified, DTIODronePanelCapability.Rename, authority, entry.AvatarId, entry.AvatarColorRgb, entry.NameColorRgb, entry.IdentityRevision);
        }
        /// <summary>
        /// Estimates draw from a base idle rate of 250/300 ≈ 0.833 per second. Attacking, by state
        /// or by the gun runtime, multiplies it by 5 to ≈ 4.17. Otherwise the cargo runtime's idle
        /// multiplier scales it, and the result is floored at zero.
        /// </summary>
        private static float EstimateDrawPerSecond(EntityDrone drone)
        {
            if (drone == null) return 0f;
            const float baseIdle = 250f / 300f;
            float draw = drone.GetState() == EntityDrone.State.Attack
                         || DTIODroneGunRuntime.IsActivelyAttacking(drone)
                ? baseIdle * 5f
                : baseIdle * DTIODroneCargoRuntime.GetIdleDrainMultiplier(drone);
            return Math.Max(0f, draw);
        }
        /// <summary>
        /// Capacity is the bag's slot count, and occupied is the number of non-empty stacks. Every
        /// slot, empty or not, gets an entry, with a name, count and quality only when filled.
        /// </summary>
        private static void ReadCargo(EntityDrone drone, out int occupied, out int capacity, List<DTIOCargoSlotSnapshot> cargoSlots)
        {
            occupied = 0; capacity = 0; cargoSlots.Clear();
            if (drone == null || drone.bag == null) return;
            ItemStack[] stacks = drone.bag.GetSlots();
            if (stacks == null) return;
            capacity = stacks.Length;
            for (int i = 0; i < stacks.Length; i++)
            {
                ItemStack stack = stacks[i]; bool empty = stack == null || stack.IsEmpty();
                if (!empty) ++occupied;
                string itemName = !empty && stack.itemValue != null && stack.itemValue.ItemClass != null ? stack.itemValue.ItemClass.GetItemName() : string.Empty;
                cargoSlots.Add(new DTIOCargoSlotSnapshot(i, empty, itemName,
                    empty ? string.Empty : DTIODroneAutoLootRuntime.GetItemDisplayName(itemName),
                    empty ? 0 : stack.count, !empty && stack.itemValue != null ? stack.itemValue.Quality : 0, false));
            }
        }
        /// <summary>
        /// Builds one option per known ammo name, skipping names ItemClass cannot resolve. The
        /// player count sums inventory and bag. Remaining capacity is drone-wide, so every option
        /// shows the same value. The preferred match ignores case.
        /// </summary>
        private static void BuildAmmoOptions(EntityPlayerLocal player, EntityDrone drone, List<string> allowedAmmo, List<DTIOAmmoOptionSnapshot> output, string preferredAmmo)
        {
            output.Clear(); if (player == null || drone == null || allowedAmmo == null) return;
            for (int i = 0; i < allowedAmmo.Count; i++)
            {
                string itemName = allowedAmmo[i]; ItemValue value = ItemClass.GetItem(itemName, false);
                if (value == null || value.IsEmpty()) continue;
                int playerCount = (player.inventory != null ? player.inventory.GetItemCount(value) : 0)
                    + (player.bag != null ? player.bag.GetItemCount(value) : 0);
                // CountDroneAmmo takes a list, so a one-element shared list counts only this ammo
                // type.
                SingleAmmo.Clear(); SingleAmmo.Add(itemName);
                int droneCount = DTIODroneGunRuntime.CountDroneAmmo(drone, SingleAmmo);
                int remaining = DTIODroneVirtualStoreRuntime.GetAmmoRemainingCapacity(drone);
                output.Add(new DTIOAmmoOptionSnapshot(
                    itemName,
                    DTIODroneAutoLootRuntime.GetItemDisplayName(itemName),
                    playerCount,
                    droneCount,
                    remaining, string.Equals(itemName, preferredAmmo, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Always yields exactly three slots. A null store or a missing core index produces an
        /// empty slot with zero charge.
        /// </summary>
        private static void ReadPowerCores(DTIOVirtualStoreSnapshot store, List<DTIOPowerCoreSlotSnapshot> output)
        {
            output.Clear();
            for (int i = 0; i < 3; i++)
            {
                DTIOVirtualPowerCoreSnapshot core = store != null && i < store.PowerCores.Count ? store.PowerCores[i] : null;
                output.Add(new DTIOPowerCoreSlotSnapshot(
                    i,
                    core == null || core.Empty,
                    core != null ? core.ItemName : string.Empty,
                    core != null ? core.DisplayName : string.Empty,
                    core != null ? core.Quality : 0,
                    core != null ? core.Percent : 0f));
            }
        }

        /// <summary>
        /// Source kind 1 marks slots from player.inventory and 2 marks slots from player.bag. Slot
        /// numbers are indexes within that source.
        /// </summary>
        private static void BuildBatteryOptions(EntityPlayerLocal player, List<DTIOBatteryOptionSnapshot> output)
        {
            output.Clear();
            if (player == null) return;
            AddBatteryOptions(player.inventory != null ? player.inventory.GetSlots() : null, 1, output);
            AddBatteryOptions(player.bag != null ? player.bag.GetSlots() : null, 2, output);
        }

        private static void AddBatteryOptions(
            ItemStack[] stacks,
            int sourceKind,
            List<DTIOBatteryOptionSnapshot> output)
        {
            for (int slot = 0; stacks != null && slot < stacks.Length; slot++)
            {
                ItemStack stack = stacks[slot];
                if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.ItemClass == null) continue;
                // Only items named carBattery qualify, compared without regard to case.
                if (!string.Equals(stack.itemValue.ItemClass.GetItemName(), "carBattery", StringComparison.OrdinalIgnoreCase)) continue;
                ItemValue value = stack.itemValue;
                float capacity = Math.Max(0f, (float)value.MaxUseTimes);
                // Charge is the unused share of MaxUseTimes. With MaxUseTimes 100 and UseTimes 25,
                // it is (100 - 25) / 100 = 0.75. A capacity of 0.01 or less gives 0.
                float percent = capacity > 0.01f ? Mathf.Clamp01((capacity - value.UseTimes) / capacity) : 0f;
                string itemName = value.ItemClass.GetItemName();
                output.Add(new DTIOBatteryOptionSnapshot(
                    sourceKind, slot, value.type, value.Seed, itemName,
                    DTIODroneAutoLootRuntime.GetItemDisplayName(itemName), value.Quality, percent));
            }
        }

        private static void ReadModules(EntityPlayerLocal player, EntityDrone drone, List<DTIOModuleSlotSnapshot> slots, List<DTIOModuleOptionSnapshot> options)
        {
            slots.Clear(); options.Clear();
            // Installed modules come from the drone's original item value. Each Modifications
            // entry becomes one slot, including empty ones.
            if (drone == null || drone.OriginalItemValue == null) return;
            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            for (int i = 0; mods != null && i < mods.Length; i++)
            {
                ItemValue mod = mods[i]; bool empty = mod == null || mod.IsEmpty() || mod.ItemClass == null;
                string name = empty ? string.Empty : mod.ItemClass.GetItemName();
                slots.Add(new DTIOModuleSlotSnapshot(i, empty, name, empty ? string.Empty : DTIODroneAutoLootRuntime.GetItemDisplayName(name), empty ? 0 : mod.Quality));
            }
            // Held-module options are built only when both inventory and bag exist. Installed
            // slots above are filled regardless.
            if (player == null || player.inventory == null || player.bag == null) return;
            // Keys are "name#quality" compared without case, so the same module at different
            // qualities lists separately.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ItemValue> representatives = new Dictionary<string, ItemValue>(StringComparer.OrdinalIgnoreCase);
            AddModuleStacks(player.inventory.GetSlots(), drone, counts, representatives);
            AddModuleStacks(player.bag.GetSlots(), drone, counts, representatives);
            foreach (KeyValuePair<string, int> pair in counts)
            {
                // Each option uses a clone of the first stack seen for its key, with the count
                // summed over all matching stacks.
                ItemValue value = representatives[pair.Key]; string itemName = value.ItemClass.GetItemName();
                options.Add(new DTIOModuleOptionSnapshot(itemName, DTIODroneAutoLootRuntime.GetItemDisplayName(itemName), value.Quality, pair.Value));
            }
            // Sorted by display name ignoring case, then by ascending quality.
            options.Sort((left, right) => { int cmp = string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase); return cmp == 0 ? left.Quality.CompareTo(right.Quality) : cmp; });
        }
        private static void AddModuleStacks(ItemStack[] stacks, EntityDrone drone, Dictionary<string, int> counts, Dictionary<string, ItemValue> representatives)
        {
            for (int i = 0; stacks != null && i < stacks.Length; i++)
            {
                ItemStack stack = stacks[i];
                if (stack == null || stack.IsEmpty() || stack.itemValue == null || !(stack.itemValue.ItemClass is ItemClassModifier)) continue;
                ItemClassModifier modifier = stack.itemValue.ItemClass as ItemClassModifier;
                if (!IsCompatibleModule(modifier, drone)) continue;
                string key = modifier.GetItemName() + "#" + stack.itemValue.Quality.ToString();
                // Each stack adds at least 1, even when its count is 0 or negative.
                int count; counts.TryGetValue(key, out count); counts[key] = count + Math.Max(1, stack.count);
                if (!representatives.ContainsKey(key)) representatives[key] = stack.itemValue.Clone();
            }
        }

        private static bool IsCompatibleModule(ItemClassModifier modifier, EntityDrone drone)
        {
            return DTIOTacticalPanelCommandRuntime.IsCompatibleModule(modifier, drone);
        }


        /// <summary>
        /// Returns the first matching status key in priority order: shutdown, logistics, healing,
        /// attacking, looting, quiet, stay, follow, then standby. For example, a drone in Attack
        /// state that is also in quiet mode reports attacking.
        /// </summary>
        private static string ResolveActivityKey(EntityDrone drone)
        {
            if (drone == null) return "dtioTacticalStatusRemote";
            if (DTIODroneBehaviorCoordinator.IsDamageShutdown(drone)
                || drone.GetState() == EntityDrone.State.Dismantling) return "dtioHudShutdown";
            DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus logistics;
            if (DTIODroneBaseLogisticsRuntime.TryGetHudStatus(drone, out logistics))
            {
                if (logistics == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.Charging) return "dtioHudCharging";
                if (logistics == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.WaitingForCharge) return "dtioHudChargingQueued";
                if (logistics == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.Unloading) return "dtioHudUnloading";
            }
            if (DTIODroneMedicRuntime.IsHealOperationActive(drone)) return "dtioHudHealing";
            EntityAlive attackTarget = drone.GetAttackTarget();
            if (drone.GetState() == EntityDrone.State.Attack || (attackTarget != null && !attackTarget.IsDead())) return "dtioHudAttacking";
            if (DTIODroneAutoLootRuntime.IsLootJobActive(drone)) return "dtioAutoLootStatusActive";
            if (drone.isQuietMode) return "dtioHudQuiet";
            if (drone.OrderState == EntityDrone.Orders.Stay || drone.GetState() == EntityDrone.State.Idle) return "dtioHudStay";
            if (drone.OrderState == EntityDrone.Orders.Follow || drone.GetState() == EntityDrone.State.Random) return "dtioHudFollowing";
            return "dtioHudStandby";
        }
        /// <summary>
        /// Three available with one enabled gives Mixed. Three of three gives On, zero enabled
        /// gives Off, and none available gives Unavailable.
        /// </summary>
        private static DTIOOperationPanelAggregateState ResolveAggregateState(int available, int enabled)
        {
            if (available <= 0) return DTIOOperationPanelAggregateState.Unavailable;
            if (enabled <= 0) return DTIOOperationPanelAggregateState.Off;
            return enabled < available ? DTIOOperationPanelAggregateState.Mixed : DTIOOperationPanelAggregateState.On;
        }
        /// <summary>
        /// Shared scratch lists reused by every TryBuild call and for each drone within it. Reset
        /// empties them.
        /// </summary>
        private static readonly List<DTIODroneRosterEntry> Roster = new List<DTIODroneRosterEntry>();
        private static readonly List<string> AmmoItems = new List<string>();
        private static readonly List<string> AutoLootTargets = new List<string>();
        private static readonly List<DTIOTacticalDroneSnapshot> DroneSnapshots = new List<DTIOTacticalDroneSnapshot>();
        private static readonly List<string> CategoryTargets = new List<string>();
        private static readonly List<string> ExactTargets = new List<string>();
        private static readonly List<DTIOAmmoOptionSnapshot> AmmoOptions = new List<DTIOAmmoOptionSnapshot>();
        private static readonly List<DTIOCargoSlotSnapshot> CargoSlots = new List<DTIOCargoSlotSnapshot>();
        private static readonly List<DTIOModuleSlotSnapshot> ModuleSlots = new List<DTIOModuleSlotSnapshot>();
        private static readonly List<DTIOModuleOptionSnapshot> ModuleOptions = new List<DTIOModuleOptionSnapshot>();
        private static readonly List<DTIOPowerCoreSlotSnapshot> PowerCoreSlots = new List<DTIOPowerCoreSlotSnapshot>();
        private static readonly List<DTIOBatteryOptionSnapshot> BatteryOptions = new List<DTIOBatteryOptionSnapshot>();
        private static readonly List<string> SingleAmmo = new List<string>();
        /// <summary>
        /// Last logged ammo signature per drone entity id. It gains an entry for each armed drone
        /// seen and is emptied only by Reset.
        /// </summary>
        private static readonly Dictionary<int, string> AmmoLogSignatures =
            new Dictionary<int, string>();
    }
}

/*
 * Runs a server-side power model for drones: about once per second it applies charge from modules
 * and drain from activity, and turns that into behaviour. Drones with no charge are held in place,
 * and drones with charge get their earlier order back. Energy itself is read and changed through
 * DTIODroneVirtualStoreRuntime. This class keeps only per-drone bookkeeping in States, which is
 * pruned as drones disappear and cleared on shutdown. A repair module spends energy to restore the
 * owner's held weapon. For remote owners this goes out as a slot|type|seed package, and
 * ApplyRepairPackage checks it again on the client. Two Harmony patches block attacking and
 * following while a drone is not operational.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneBatteryRuntime
    {
        /// <summary>
        /// A snapshot of a drone's power built from the virtual store's figures. The constructor
        /// clamps Remaining and Capacity to at least zero and LowestPercent to 0..1, so callers can
        /// compare them without sign checks.
        /// </summary>
        public struct DroneBatteryStatus
        {
            public readonly int BatteryCount;
            public readonly float Remaining;
            public readonly float Capacity;
            public readonly float LowestPercent;

            /// <summary>
            /// BatteryCount is stored as given. A zero or negative count is caught later by
            /// HasBattery rather than here.
            /// </summary>
            public DroneBatteryStatus(int batteryCount, float remaining, float capacity, float lowestPercent)
            {
                BatteryCount = batteryCount;
                Remaining = Mathf.Max(0f, remaining);
                Capacity = Mathf.Max(0f, capacity);
                LowestPercent = Mathf.Clamp01(lowestPercent);
            }

            /// <summary>
            /// Capacity must exceed EmptyEpsilon (0.01), so a capacity such as 0.005 counts as no
            /// battery even with a positive count.
            /// </summary>
            public bool HasBattery
            {
                get { return BatteryCount > 0 && Capacity > EmptyEpsilon; }
            }

            /// <summary>
            /// Charge implies a battery. A remaining value of 0.01 or less reads as empty, which
            /// matches the epsilon used when draining.
            /// </summary>
            public bool HasCharge
            {
                get { return HasBattery && Remaining > EmptyEpsilon; }
            }

            /// <summary>
            /// The capacity guard prevents division by zero. For example, 2500 remaining of 5000
            /// gives 0.5, and with no capacity the result is 0.
            /// </summary>
            public float Percent
            {
                get { return Capacity > EmptyEpsilon ? Mathf.Clamp01(Remaining / Capacity) : 0f; }
            }
        }

        /// <summary>
        /// Per-drone bookkeeping keyed by entity id. ForcedStay and RestoreOrder remember the order
        /// the drone had before power ran out. NextRepairCheckAt throttles weapon repair.
        /// LastStatusCode suppresses repeated status logs. PoweredFollowSentryChecks counts
        /// consecutive ticks in which a powered follower sits in Sentry.
        /// </summary>
        private sealed class DronePowerState
        {
            public bool ForcedStay;
            public EntityDrone.Orders RestoreOrder = EntityDrone.Orders.Stay;
            public float NextRepairCheckAt;
            /// <summary>
            /// Starts at -1, which matches none of the codes 0, 1 or 2, so the first update of
            /// every drone always logs its status.
            /// </summary>
            public int LastStatusCode = -1;
            public int PoweredFollowSentryChecks;
        }

        public const string BatteryItemName = "carBattery";
        /// <summary>
        /// Property keys looked up on the item classes of the drone's installed mods to detect each
        /// module.
        /// </summary>
        public const string SolarModuleProperty = "DTIODroneSolarPanel";
        public const string BloodMoonModuleProperty = "DTIODroneBloodMoonConverter";
        public const string RepairModuleProperty = "DTIODroneRepairModule";
        /// <summary>
        /// One percent of a tier-one capacity is 50 energy units. The rates below are expressed in
        /// those percent units per minute, converted to per second.
        /// </summary>
        public const float TierOneCapacity = 5000f;
        public const float TierOnePercentUnit = 50f;
        /// <summary>
        /// Idle drain is 1% per minute, about 0.833 per second. Attack drain is 5% per minute,
        /// about 4.167 per second.
        /// </summary>
        public const float IdleDrainPerSecond = TierOnePercentUnit / 60f;
        public const float AttackDrainPerSecond = TierOnePercentUnit * 5f / 60f;
        /// <summary>
        /// Default solar charge is 3% per minute (2.5 per second) in clear weather and 1% per
        /// minute in bad weather. A blood moon converter defaults to 5% per minute. Module
        /// properties can override each of these.
        /// </summary>
        public const float SolarClearChargePerSecond = TierOnePercentUnit * 3f / 60f;
        public const float SolarBadWeatherChargePerSecond = TierOnePercentUnit / 60f;
        public const float BloodMoonChargePerSecond = TierOnePercentUnit * 5f / 60f;
        /// <summary>
        /// Looting costs 1% of a tier-one capacity. The default repair cost of 2000 is 40% of
        /// tier-one capacity.
        /// </summary>
        public const float SuccessfulLootCost = 50f;
        public const float RepairCost = 2000f;

        private const float UpdateIntervalSeconds = 1f;
        /// <summary>
        /// Caps the elapsed time fed into one tick. A long stall then applies at most 5 seconds of
        /// charge or drain rather than the full gap.
        /// </summary>
        private const float MaximumElapsedSeconds = 5f;
        /// <summary>
        /// The threshold below which energy amounts and capacities are treated as zero throughout
        /// the class.
        /// </summary>
        private const float EmptyEpsilon = 0.01f;
        private const float WeatherRainThreshold = 0.05f;
        private const float WeatherCloudThreshold = 0.65f;
        private const float WeatherWindThreshold = 0.65f;
        /// <summary>
        /// A held weapon is repaired only when its fraction of uses left falls below this value.
        /// </summary>
        private const float RepairThreshold = 0.5f;
        private const float RepairCheckIntervalSeconds = 1f;

        private static readonly Dictionary<int, DronePowerState> States = new Dictionary<int, DronePowerState>();
        /// <summary>
        /// Reused each tick to hold the ids of drones still present, so that states for vanished
        /// drones can be pruned.
        /// </summary>
        private static readonly List<int> SeenDroneIds = new List<int>();
        private static readonly FastTags<TagGroup.Global> WeaponItemTags = FastTags<TagGroup.Global>.Parse("weapon,meleeWeapon,rangedWeapon");
        private static readonly FastTags<TagGroup.Global> DroneWeaponModifierTags = FastTags<TagGroup.Global>.Parse("droneWeapon,dtioDroneExclusiveWeaponSlot");
        /// <summary>
        /// Guards Register so that event handlers are added only once.
        /// </summary>
        private static bool registered;
        private static float updateTimer;
        private static float lastUpdateTime;

        public static bool DebugLogEnabled;

        /// <summary>
        /// Idempotent. A second call returns at once, so the GameUpdate, WorldShuttingDown and
        /// GameShutdown handlers never run twice per event.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            DTIODroneAutoLootRuntime.EnsureNetPackageRegistered();
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DebugLog("registered tier1Capacity=" + TierOneCapacity.ToCultureInvariantString()
                + " idlePerMinute=" + TierOnePercentUnit.ToCultureInvariantString()
                + " attackPerMinute=" + (TierOnePercentUnit * 5f).ToCultureInvariantString());
        }

        /// <summary>
        /// A drone is operational only when the behaviour coordinator allows its tasks and its
        /// battery status reports charge. A failed status lookup counts as not operational. The
        /// Harmony patches below rely on this check.
        /// </summary>
        public static bool IsOperational(EntityDrone drone)
        {
            if (!DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
            {
                return false;
            }

            DroneBatteryStatus status;
            return TryGetBatteryStatus(drone, out status) && status.HasCharge;
        }

        /// <summary>
        /// Returns false and a default status, with zero batteries and no charge, when the virtual
        /// store has no power data for the drone. Callers that ignore the return value still see
        /// HasBattery and HasCharge as false.
        /// </summary>
        public static bool TryGetBatteryStatus(EntityDrone drone, out DroneBatteryStatus status)
        {
            status = default(DroneBatteryStatus);

            DTIOVirtualPowerStatus power;
            if (!DTIODroneVirtualStoreRuntime.TryGetPowerStatus(drone, out power))
            {
                return false;
            }

            status = new DroneBatteryStatus(power.CoreCount, power.Remaining, power.Capacity, power.LowestPercent);
            return true;
        }

        /// <summary>
        /// Drains a fraction of the drone's total capacity and reports how much energy actually
        /// left the store.
        /// </summary>
        internal static bool TryConsumeCapacityPercent(EntityDrone drone, float fraction, bool allowPartial, out float consumedAmount)
        {
            consumedAmount = 0f;
            DroneBatteryStatus statusBefore;
            if (!TryGetBatteryStatus(drone, out statusBefore) || !statusBefore.HasBattery || statusBefore.Capacity <= EmptyEpsilon)
            {
                return false;
            }

            // The fraction is clamped to 0..1. For example, with a capacity of 5000, a fraction of
            // 0.1 requests 500 and a fraction of 2 requests the full 5000.
            float requestedAmount = statusBefore.Capacity * Mathf.Clamp01(fraction);
            if (requestedAmount <= EmptyEpsilon || !TryConsumeEnergy(drone, requestedAmount, true, allowPartial))
            {
                return false;
            }

            // Starts from the requested amount, then replaces it with the measured drop in
            // Remaining when a fresh status is available. With partial consumption and only 300
            // left, a 500 request therefore reports 300.
            consumedAmount = requestedAmount;
            DroneBatteryStatus statusAfter;
            if (TryGetBatteryStatus(drone, out statusAfter))
            {
                consumedAmount = Mathf.Max(0f, statusBefore.Remaining - statusAfter.Remaining);
            }
            return consumedAmount > EmptyEpsilon;
        }

        /// <summary>
        /// Takes the fixed loot cost. Partial payment is allowed, so a nearly empty battery is
        /// drained rather than refusing, unless the store itself reports failure.
        /// </summary>
        public static bool TryConsumeLootCharge(EntityDrone drone)
        {
            bool consumed = TryConsumeEnergy(drone, SuccessfulLootCost, true, true);
            if (!consumed)
            {
                DebugLog("loot charge exhausted drone=" + SafeDroneId(drone));
            }

            return consumed;
        }

        public static bool HasSolarModule(EntityDrone drone)
        {
            return HasInstalledModule(drone, SolarModuleProperty);
        }

        public static bool HasBloodMoonConverter(EntityDrone drone)
        {
            return HasInstalledModule(drone, BloodMoonModuleProperty);
        }

        public static bool HasRepairModule(EntityDrone drone)
        {
            return HasInstalledModule(drone, RepairModuleProperty);
        }

        /// <summary>
        /// A mod counts as a weapon module only if its item class lacks the repair module property
        /// and it either carries one of the drone weapon tags or defines DTIODroneWeaponType.
        /// TryRepairHeldWeapon refuses to repair while this returns true.
        /// </summary>
        public static bool HasInstalledWeaponModule(EntityDrone drone)
        {
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
            {
                return false;
            }

            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            if (mods == null)
            {
                return false;
            }

            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                // Mods that are null, have no item class or properties, or carry the repair
                // property are passed over without the weapon checks.
                if (mod == null || mod.ItemClass == null || mod.ItemClass.Properties == null || !mod.ItemClass.Properties.Values.ContainsKey(RepairModuleProperty))
                {
                    ItemClassModifier modifier = mod != null ? mod.ItemClass as ItemClassModifier : null;
                    if (modifier != null && modifier.HasAnyTags(DroneWeaponModifierTags))
                    {
                        return true;
                    }

                    if (mod != null && mod.ItemClass != null && mod.ItemClass.Properties != null && mod.ItemClass.Properties.Values.ContainsKey("DTIODroneWeaponType"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs when the FollowMode prefix blocks following. The status lookup result is ignored
        /// because a failed lookup leaves HasBattery false, which selects the battery-required
        /// text.
        /// </summary>
        public static void NotifyFollowBlocked(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            DroneBatteryStatus status;
            TryGetBatteryStatus(drone, out status);
            // The localized text goes only to the debug log. The bubble shows the fixed "power"
            // key.
            string message = DTIOLocalization.Get(status.HasBattery ? "dtioHudPowerDepleted" : "dtioHudBatteryRequired");
            DTIODroneSpeechBubbleRuntime.ShowImmediate(drone, "power", new Color(1f, 0.22f, 0.15f, 0.98f), 3f);
            DebugLog("follow blocked drone=" + drone.entityId + " reason=" + message);
        }

        /// <summary>
        /// Client side of a remote repair. It acts only when the package is addressed to this
        /// machine's primary player, so other clients ignore it.
        /// </summary>
        public static void ApplyRepairPackage(int playerEntityId, int droneEntityId, string payload)
        {
            EntityPlayerLocal localPlayer = GetLocalPlayer();
            if (localPlayer == null || localPlayer.entityId != playerEntityId)
            {
                return;
            }

            int slotIndex;
            int itemType;
            ushort seed;
            // A payload that does not parse into exactly slot, type and seed is logged and dropped
            // without touching the inventory.
            if (!TryParseRepairPayload(payload, out slotIndex, out itemType, out seed))
            {
                DebugLog("repair package rejected player=" + playerEntityId + " reason=payload payload=" + (payload ?? string.Empty));
                return;
            }

            // ApplyRepairToInventory checks again that the slot still holds the same item type and
            // seed. An item swapped since the server's repair is left alone and no bubble is
            // shown.
            if (ApplyRepairToInventory(localPlayer, slotIndex, itemType, seed))
            {
                EntityDrone drone = GameManager.Instance != null && GameManager.Instance.World != null
                    ? GameManager.Instance.World.GetEntity(droneEntityId) as EntityDrone
                    : null;
                if (drone != null)
                {
                    DTIODroneSpeechBubbleRuntime.ShowImmediate(drone, "repair", new Color(0.34f, 1f, 0.66f, 0.98f), 3f);
                }

                DebugLog("repair package applied player=" + playerEntityId + " drone=" + droneEntityId + " slot=" + slotIndex);
            }
        }

        /// <summary>
        /// Game-update hook that paces battery simulation. It runs only on the server with a live
        /// world, so clients never change energy themselves.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!DTIOEnvironment.RuntimeEnabled || GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return;
            }

            ConnectionManager connections = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connections == null || !connections.IsServer)
            {
                return;
            }

            // A countdown using frame time. The body below runs roughly once per
            // UpdateIntervalSeconds, however fast frames arrive.
            updateTimer -= Time.deltaTime;
            if (updateTimer > 0f)
            {
                return;
            }

            updateTimer = UpdateIntervalSeconds;
            float now = Time.time;
            // Elapsed time is wall time since the previous tick, clamped to 0..5 seconds. The
            // first tick after start or reset uses 1 second because lastUpdateTime is 0. For
            // example, ticks at 10.0 and 11.2 give 1.2, and a gap of 9 seconds gives 5.
            float elapsed = lastUpdateTime > 0f ? Mathf.Clamp(now - lastUpdateTime, 0f, MaximumElapsedSeconds) : UpdateIntervalSeconds;
            lastUpdateTime = now;
            UpdateAllDrones(GameManager.Instance.World, elapsed, now);
        }

        /// <summary>
        /// Walks all registered drones. It updates each eligible one and then drops DronePowerState
        /// entries for drones not seen this pass.
        /// </summary>
        private static void UpdateAllDrones(World world, float elapsed, float now)
        {
            SeenDroneIds.Clear();
            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
                {
                    continue;
                }

                // Drones under damage shutdown or with tasks disallowed are still recorded as
                // seen. Their power state survives the pass, but no energy changes apply to them.
                if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "battery-update") || !DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
                {
                    SeenDroneIds.Add(drone.entityId);
                    continue;
                }

                SeenDroneIds.Add(drone.entityId);

                // Each drone is isolated in its own try block, so one failure is logged and the
                // remaining drones still update.
                try
                {
                    UpdateDrone(world, drone, elapsed, now);
                }
                catch (Exception exception)
                {
                    DTIOLog.Warn("[Battery] update failed drone=" + drone.entityId + " error=" + exception);
                }
            }

            // Pruning runs only when there are more states than drones seen. Dead, unloaded or
            // missing drones are not added to SeenDroneIds, so their entries are removed here.
            if (States.Count > SeenDroneIds.Count)
            {
                List<int> removed = new List<int>();
                foreach (KeyValuePair<int, DronePowerState> pair in States)
                {
                    if (!SeenDroneIds.Contains(pair.Key))
                    {
                        removed.Add(pair.Key);
                    }
                }

                for (int i = 0; i < removed.Count; i++)
                {
                    States.Remove(removed[i]);
                }
            }
        }

        /// <summary>
        /// One tick for one drone. It creates state on first sight, applies net charge minus drain
        /// for the elapsed time, and may run a weapon repair. It then enforces stay or follow from
        /// the resulting charge and logs any status change.
        /// </summary>
        private static void UpdateDrone(World world, EntityDrone drone, float elapsed, float now)
        {
            if (!DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
            {
                return;
            }

            DronePowerState state;
            if (!States.TryGetValue(drone.entityId, out state))
            {
                state = new DronePowerState();
                States[drone.entityId] = state;
            }

            DTIODroneCargoRuntime.TryFinalizePendingShrink(drone);

            DroneBatteryStatus currentStatus;
            TryGetBatteryStatus(drone, out currentStatus);
            bool hasCharge = currentStatus.HasCharge;

            float drainRate = 0f;
            // Drain applies only while the drone has charge and is not actively charging at a
            // base. Attacking uses the flat attack rate, while idle drain is scaled by the cargo
            // multiplier.
            if (hasCharge && !DTIODroneBaseLogisticsRuntime.IsActivelyCharging(drone))
            {
                drainRate = IsAttacking(drone) ? AttackDrainPerSecond : IdleDrainPerSecond * DTIODroneCargoRuntime.GetIdleDrainMultiplier(drone);
            }

            float chargeRate = GetChargeRate(world, drone);
            float netPerSecond = chargeRate - drainRate;
            // Net energy for this tick. For example, an idle drone with multiplier 1 in clear
            // daytime with default solar gets 2.5 - 0.833 = 1.667 per second, so a 1 second tick
            // adds about 1.667. An attacking drone without modules loses about 4.167. Amounts
            // within ±0.01 are skipped.
            float amount = netPerSecond * elapsed;
            if (amount > EmptyEpsilon)
            {
                AddExternalEnergy(drone, amount, true);
            }
            else if (amount < -EmptyEpsilon)
            {
                TryConsumeEnergy(drone, -amount, true, true);
            }

            DroneBatteryStatus afterStatus;
            TryGetBatteryStatus(drone, out afterStatus);
            // Repair is tried at most once per RepairCheckIntervalSeconds and only while charge
            // remains after this tick's drain.
            if (afterStatus.HasCharge && now >= state.NextRepairCheckAt)
            {
                state.NextRepairCheckAt = now + RepairCheckIntervalSeconds;
                TryRepairHeldWeapon(drone);
            }

            // Status is read again because a repair may have consumed energy. The stay or follow
            // decision then sees the final level.
            DroneBatteryStatus statusAfter;
            TryGetBatteryStatus(drone, out statusAfter);
            ApplyOperationalState(drone, state, statusAfter);
            LogStatusTransition(drone, state, statusAfter, chargeRate, drainRate);
        }

        /// <summary>
        /// Sums per-second charge from the installed modules. Solar counts only in daytime, and the
        /// blood moon converter counts whenever the current world day equals the blood moon day.
        /// Module values are per minute, floored at zero and divided by 60.
        /// </summary>
        private static float GetChargeRate(World world, EntityDrone drone)
        {
            float rate = 0f;
            ItemValue solar;
            if (world != null && world.IsDaytime() && DTIOModuleQualityRuntime.TryGetInstalledModule(drone, SolarModuleProperty, out solar))
            {
                float perMinute = IsBadSolarWeather(drone)
                    ? DTIOModuleQualityRuntime.ReadTieredFloatProperty(solar, "DTIODroneSolarBadWeatherPerMinute", TierOnePercentUnit)
                    : DTIOModuleQualityRuntime.ReadTieredFloatProperty(solar, "DTIODroneSolarClearPerMinute", TierOnePercentUnit * 3f);
                rate += Mathf.Max(0f, perMinute) / 60f;
            }

            ItemValue bloodMoon;
            // Compares whole days, so the converter charges for the entire blood moon day,
            // daylight hours included.
            if (world != null
                && GameUtils.WorldTimeToDays(world.worldTime) == GameStats.GetInt(EnumGameStats.BloodMoonDay)
                && DTIOModuleQualityRuntime.TryGetInstalledModule(drone, BloodMoonModuleProperty, out bloodMoon))
            {
                float perMinute = DTIOModuleQualityRuntime.ReadTieredFloatProperty(bloodMoon, "DTIODroneBloodMoonPerMinute", TierOnePercentUnit * 5f);
                rate += Mathf.Max(0f, perMinute) / 60f;
            }

            return rate;
        }

        /// <summary>
        /// Bad weather means rain or snow above 0.05, cloud thickness of at least 0.65, wind of at
        /// least 0.65, or a storm in the biome the owner stands on. Without a weather manager the
        /// weather counts as clear.
        /// </summary>
        private static bool IsBadSolarWeather(EntityDrone drone)
        {
            WeatherManager weather = WeatherManager.Instance;
            if (weather == null)
            {
                return false;
            }

            if (weather.GetCurrentRainfallPercent() > WeatherRainThreshold
                || weather.GetCurrentSnowfallPercent() > WeatherRainThreshold
                || weather.GetCurrentCloudThicknessPercent() >= WeatherCloudThreshold
                || WeatherManager.GetWindSpeed() >= WeatherWindThreshold)
            {
                return true;
            }

            // The storm check uses the owner's biome, not the drone's, and is skipped when the
            // drone has no owner.
            EntityAlive owner = drone != null ? drone.Owner : null;
            BiomeDefinition biome = owner != null ? owner.biomeStandingOn : null;
            return biome != null && weather.IsStorming(biome.m_BiomeType);
        }

        /// <summary>
        /// Any of three signals counts as attacking: the gun runtime's active flag, the Attacking
        /// state, or a live attack target. A target that is set but dead does not count.
        /// </summary>
        private static bool IsAttacking(EntityDrone drone)
        {
            if (drone == null)
            {
                return false;
            }

            if (DTIODroneGunRuntime.IsActivelyAttacking(drone))
            {
                return true;
            }

            if (drone.GetState() == EntityDrone.State.Attacking)
            {
                return true;
            }

            EntityAlive target = drone.GetAttackTarget();
            return target != null && !target.IsDead();
        }

        /// <summary>
        /// Turns charge into orders. An empty battery forces Stay. Restored charge re-applies the
        /// remembered Follow, and a powered follower stuck in Sentry is nudged back to Following.
        /// </summary>
        private static void ApplyOperationalState(EntityDrone drone, DronePowerState state, DroneBatteryStatus status)
        {
            if (!DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
            {
                return;
            }

            if (!status.HasCharge)
            {
                ForceStay(drone, state);
                return;
            }

            if (state.ForcedStay)
            {
                state.PoweredFollowSentryChecks = 0;
                // Follow is restored only if the coordinator grants the transition. On refusal
                // ForcedStay stays true and the attempt repeats next tick. A remembered Stay
                // simply clears the flag.
                if (state.RestoreOrder == EntityDrone.Orders.Follow)
                {
                    if (!DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.Battery, EntityDrone.State.Following, false, "battery-restored"))
                    {
                        return;
                    }

                    state.ForcedStay = false;
                    drone.setOrders(EntityDrone.Orders.Follow);
                    drone.SendSyncData(16384 | 32768);
                    DebugLog("power restored drone=" + drone.entityId + " restoredOrder=Follow");
                }
                else
                {
                    state.ForcedStay = false;
                    DebugLog("power restored drone=" + drone.entityId + " restoredOrder=Stay");
                }
            }
            else if (drone.OrderState == EntityDrone.Orders.Follow && drone.GetState() == EntityDrone.State.Sentry)
            {
                // Requires two consecutive powered ticks in Sentry while ordered to Follow, about
                // 2 seconds at the 1 second interval, before forcing Following. Any other
                // situation resets the count to zero.
                state.PoweredFollowSentryChecks++;
                if (state.PoweredFollowSentryChecks >= 2
                    && DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.Battery, EntityDrone.State.Following, false, "powered-follow-sentry-calibration"))
                {
                    state.PoweredFollowSentryChecks = 0;
                    drone.setOrders(EntityDrone.Orders.Follow);
                    drone.SendSyncData(16384 | 32768);
                    DebugLog("powered follow calibrated drone=" + drone.entityId + " previousState=Sentry");
                }
            }
            else
            {
                state.PoweredFollowSentryChecks = 0;
            }
        }

        /// <summary>
        /// Stops all combat and pathing and pins the drone at its current position with a Stay
        /// order. It runs every tick while empty, so the order is re-applied if something else
        /// changes it.
        /// </summary>
        private static void ForceStay(EntityDrone drone, DronePowerState state)
        {
            if (!DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
            {
                return;
            }

            // The previous order is captured only on the first empty tick. Later ticks would
            // otherwise record the forced Stay and lose the Follow to restore.
            if (!state.ForcedStay)
            {
                state.ForcedStay = true;
                state.RestoreOrder = drone.OrderState;
            }

            state.PoweredFollowSentryChecks = 0;
            DTIODroneGunRuntime.SetActiveAttack(drone, false);
            drone.SetRevengeTarget(null);
            drone.SetAttackTarget(null, 0);
            drone.OnPathInterupted();
            DTIODroneCollisionTuner.RestoreDrone(drone, "battery-empty");

            // The order change and sync are sent only when the drone is not already Stay in Sentry
            // and the coordinator allows the transition.
            if (drone.OrderState != EntityDrone.Orders.Stay || drone.GetState() != EntityDrone.State.Sentry)
            {
                if (!DTIODroneBehaviorCoordinator.TryTransitionState(drone, DTIODroneBehaviorOwner.Battery, EntityDrone.State.Sentry, false, "battery-empty"))
                {
                    return;
                }

                drone.SentryPos = drone.position;
                drone.setOrders(EntityDrone.Orders.Stay);
                drone.SendSyncData(16384 | 32768);
                DebugLog("forced stay drone=" + drone.entityId + " previousOrder=" + state.RestoreOrder);
            }
        }

        /// <summary>
        /// Restores the owner's held weapon to full durability for a tiered energy cost. Drones
        /// with a weapon module installed never do this.
        /// </summary>
        private static bool TryRepairHeldWeapon(EntityDrone drone)
        {
            ItemValue repairModule;
            if (!DTIOModuleQualityRuntime.TryGetInstalledModule(drone, RepairModuleProperty, out repairModule) || HasInstalledWeaponModule(drone))
            {
                return false;
            }

            EntityPlayer player = drone != null ? drone.Owner as EntityPlayer : null;
            if (player == null || player.IsDead() || player.inventory == null)
            {
                return false;
            }

            // Only the item in the owner's current holding slot is considered, and the slot index
            // must be inside the inventory.
            int slotIndex = player.inventory.holdingItemIdx;
            if (slotIndex < 0 || slotIndex >= player.inventory.GetItemCount())
            {
                return false;
            }

            ItemStack stack = player.inventory.GetItem(slotIndex);
            if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.ItemClass == null)
            {
                return false;
            }

            if (!stack.itemValue.ItemClass.HasAnyTags(WeaponItemTags))
            {
                return false;
            }

            // Items without durability (MaxUseTimes of 0 or less) are skipped. So are items at or
            // above half their uses left. For example, 0.3 uses left qualifies and 0.5 does not.
            if (stack.itemValue.MaxUseTimes <= 0 || stack.itemValue.PercentUsesLeft >= RepairThreshold)
            {
                return false;
            }

            // The cost comes from the module's tiered property, defaulting to 2000 and floored at
            // zero. It must be paid in full because partial consumption is disabled here.
            float repairEnergyCost = Mathf.Max(0f, DTIOModuleQualityRuntime.ReadTieredFloatProperty(repairModule, "DTIODroneRepairEnergyCost", RepairCost));
            if (!TryConsumeEnergy(drone, repairEnergyCost, true, false))
            {
                DebugLog("repair skipped drone=" + drone.entityId + " player=" + player.entityId
                    + " reason=insufficient-charge tier=" + DTIOModuleQualityRuntime.GetTier(repairModule));
                return false;
            }

            int itemType = stack.itemValue.type;
            ushort seed = stack.itemValue.Seed;
            // The item type and seed captured here identify the exact stack. The same pair is sent
            // to a remote client so it can confirm the stack before changing it.
            if (!ApplyRepairToInventory(player, slotIndex, itemType, seed))
            {
                DebugLog("repair failed drone=" + drone.entityId + " player=" + player.entityId + " reason=inventory-mismatch");
                return false;
            }

            ConnectionManager connections = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Repairs on a remote player's inventory are also sent to that player's client as a
            // BatteryRepair package. For a local owner, the speech bubble is shown directly
            // instead.
            if (connections != null && connections.IsServer && player.isEntityRemote)
            {
                DTIODroneAutoLootRuntime.EnsureNetPackageRegistered();
                string payload = BuildRepairPayload(slotIndex, itemType, seed);
                connections.SendPackage(NetPackageManager
                    .GetPackage<NetPackageDTIODroneAutoLoot>()
                    .SetupState(DTIODroneAutoLootMessageType.BatteryRepair, player.entityId, drone.entityId, false, payload),
                    false, player.entityId, -1, -1, null, 192, false);
            }
            else
            {
                DTIODroneSpeechBubbleRuntime.ShowImmediate(drone, "repair", new Color(0.34f, 1f, 0.66f, 0.98f), 3f);
            }

            DebugLog("repair complete drone=" + drone.entityId + " player=" + player.entityId + " itemType=" + itemType
                + " slot=" + slotIndex + " cost=" + repairEnergyCost.ToCultureInvariantString()
                + " tier=" + DTIOModuleQualityRuntime.GetTier(repairModule));
            return true;
        }

        /// <summary>
        /// Resets the stack's use count to zero in a cloned stack, writes it back and flags the
        /// toolbelt and player stats as changed.
        /// </summary>
        private static bool ApplyRepairToInventory(EntityPlayer player, int slotIndex, int expectedType, ushort expectedSeed)
        {
            if (player == null || player.inventory == null || slotIndex < 0 || slotIndex >= player.inventory.GetItemCount())
            {
                return false;
            }

            ItemStack stack = player.inventory.GetItem(slotIndex);
            // Rejects the write if the slot now holds a different item type or seed, or an item
            // without durability, so the wrong item is never repaired.
            if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.type != expectedType || stack.itemValue.Seed != expectedSeed || stack.itemValue.MaxUseTimes <= 0)
            {
                return false;
            }

            ItemStack repairedStack = stack.Clone();
            repairedStack.itemValue.UseTimes = 0f;
            player.inventory.SetItem(slotIndex, repairedStack);
            player.inventory.CallOnToolbeltChangedInternal();
            player.bPlayerStatsChanged = true;
            return true;
        }

        /// <summary>
        /// Thin wrappers over the virtual store. The sync flag is not passed on, and allowPartial
        /// decides whether a shortfall drains what remains or fails.
        /// </summary>
        private static bool TryConsumeEnergy(EntityDrone drone, float amount, bool sync, bool allowPartial)
        {
            return DTIODroneVirtualStoreRuntime.TryConsumeEnergy(drone, amount, allowPartial);
        }

        internal static float AddExternalEnergy(EntityDrone drone, float amount, bool sync)
        {
            return DTIODroneVirtualStoreRuntime.AddEnergy(drone, amount);
        }

        /// <summary>
        /// A module is installed when any mod's item class defines the property with a value other
        /// than "false" (any case) or "0". For example, "true" or "2" counts, while "FALSE" does
        /// not.
        /// </summary>
        private static bool HasInstalledModule(EntityDrone drone, string propertyName)
        {
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
            {
                return false;
            }

            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            if (mods == null)
            {
                return false;
            }

            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                string value;
                if (mod != null
                    && mod.ItemClass != null
                    && mod.ItemClass.Properties != null
                    && mod.ItemClass.Properties.Values.TryGetValue(propertyName, out value)
                    && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
                    && value != "0")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Logs only when the coarse status changes: 0 for missing battery, 1 for empty, 2 for
        /// powered. A drone that stays powered logs once rather than every tick.
        /// </summary>
        private static void LogStatusTransition(EntityDrone drone, DronePowerState state, DroneBatteryStatus status, float chargeRate, float drainRate)
        {
            int code = status.HasBattery ? (status.HasCharge ? 2 : 1) : 0;
            if (state.LastStatusCode == code)
            {
                return;
            }

            state.LastStatusCode = code;
            DebugLog("status drone=" + drone.entityId
                + " batteries=" + status.BatteryCount + " remaining=" + status.Remaining.ToCultureInvariantString()
                + " capacity=" + status.Capacity.ToCultureInvariantString()
                + " percent=" + (status.Percent * 100f).ToCultureInvariantString()
                + " chargeRate=" + chargeRate.ToCultureInvariantString()
                + " drainRate=" + drainRate.ToCultureInvariantString()
                + " state=" + (!status.HasBattery ? "missing" : (status.HasCharge ? "powered" : "empty")));
        }

        /// <summary>
        /// Encodes the repair target as invariant-culture numbers joined by '|'. For example, slot
        /// 3, type 1234 and seed 77 give "3|1234|77", which TryParseRepairPayload reverses.
        /// </summary>
        private static string BuildRepairPayload(int slotIndex, int itemType, ushort seed)
        {
            return slotIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + itemType.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + seed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool TryParseRepairPayload(string payload, out int slotIndex, out int itemType, out ushort seed)
        {
            slotIndex = -1;
            itemType = 0;
            seed = 0;
            string[] parts = (payload ?? string.Empty).Split('|');
            // Exactly three parts are required, and the seed must fit a ushort. "3|1234" or
            // "3|1234|70000" is rejected, leaving slot -1.
            return parts.Length == 3
                && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out slotIndex)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out itemType)
                && ushort.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out seed);
        }

        private static EntityPlayerLocal GetLocalPlayer()
        {
            return GameManager.Instance == null || GameManager.Instance.World == null ? null : GameManager.Instance.World.GetPrimaryPlayer();
        }

        private static int SafeDroneId(EntityDrone drone)
        {
            return drone != null ? drone.entityId : -1;
        }

        /// <summary>
        /// Both shutdown paths reset the same static state, so nothing carries over into the next
        /// world.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            ResetState();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ResetState();
        }

        private static void ResetState()
        {
            States.Clear();
            SeenDroneIds.Clear();
            DTIODroneGunRuntime.ClearActiveAttacks();
            // Zeroing both timers makes the first tick of the next session run at once, with the
            // default 1 second elapsed.
            updateTimer = 0f;
            lastUpdateTime = 0f;
        }

        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Multiplayer("battery", message);
            }
        }
    }

    /// <summary>
    /// Postfix on the CanAttack getter. It only ever turns true into false, for drones that are not
    /// operational, and never grants attacking.
    /// </summary>
    [HarmonyPatch(typeof(EntityDrone), "get_CanAttack")]
    public static class Patch_DTIODroneBattery_EntityDrone_CanAttack
    {
        private static void Postfix(EntityDrone __instance, ref bool __result)
        {
            if (__result && !DTIODroneBatteryRuntime.IsOperational(__instance))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Prefix on FollowMode. Returning false skips the original method, so a drone without charge
    /// or allowed tasks shows the power bubble and does not follow.
    /// </summary>
    [HarmonyPatch(typeof(EntityDrone), "FollowMode")]
    public static class Patch_DTIODroneBattery_EntityDrone_FollowMode
    {
        private static bool Prefix(EntityDrone __instance)
        {
            if (DTIODroneBatteryRuntime.IsOperational(__instance))
            {
                return true;
            }

            DTIODroneBatteryRuntime.NotifyFollowBlocked(__instance);
            return false;
        }
    }
}

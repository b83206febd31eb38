/*
 * Runs on the server and sends drones that follow their owner to a nearby owned warehouse block to
 * unload cargo, or to a charging station block to refill their batteries. A throttled game-update
 * handler first drops jobs whose drone is gone. For every other live drone it either advances the
 * drone's current job, or scans the chunks around the owner and starts a new job. A job flies the
 * drone in no-clip to a dock point above the target block, holds it there, and then either moves
 * one bag slot per transfer tick or turns station fuel into battery energy per charge tick. Static
 * dictionaries keyed by drone entity id or block position hold jobs, reservations, cooldowns and
 * scan timers, and a world or game shutdown clears them all. The drone item's metadata mirrors
 * each drone's status for the HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All state in this class is static and shared across the process. Register must run once
    /// before any update happens, and later calls do nothing.
    /// </summary>
    public static class DTIODroneBaseLogisticsRuntime
    {
        /// <summary>
        /// Values are stored as plain integers in the drone item's metadata. TryGetHudStatus
        /// rejects anything outside 1..WaitingForCharge, so any new value must either come last or
        /// that bound must change with it.
        /// </summary>
        public enum DroneLogisticsStatus
        {
            None = 0,
            Unloading = 1,
            Charging = 2,
            WaitingForCharge = 3
        }

        /// <summary>
        /// Block names are compared case-insensitively against the world's block names, both during
        /// scans and when a running job's target is checked again.
        /// </summary>
        public const string ChargingStationBlockName = "cntDTIODroneChargingStation";
        public const string WarehouseBlockName = "cntDTIODroneWarehouse";
        /// <summary>
        /// All radii are horizontal distances from the owner to a block centre, compared as
        /// squares. A job can only start inside the enter radius, and it only ends once the owner
        /// moves past the larger exit radius, which leaves 15 blocks of hysteresis.
        /// </summary>
        public const float BaseEnterRadius = 30f;
        public const float BaseExitRadius = 45f;
        /// <summary>
        /// One installed engine fills a battery of any capacity in this many seconds. More engines
        /// multiply the rate, and the rate never drops below 1 energy per second per engine.
        /// </summary>
        public const float FullChargeSeconds = 120f;
        /// <summary>
        /// Energy units added to a charge job's budget for each unit of station fuel burned.
        /// </summary>
        public const float EnergyPerGasCan = 250f;
        public const float TransferIntervalSeconds = 0.15f;
        public const float ChargeIntervalSeconds = 0.5f;
        /// <summary>
        /// A drone needs charging when its lowest battery is at or below 90 percent. The check adds
        /// a 0.001 tolerance, so 0.9005 still counts.
        /// </summary>
        public const float RechargeThresholdFraction = 0.90f;
        public const float ChargeCompletionCooldownSeconds = 30f;
        /// <summary>
        /// Blocks per second. This is multiplied by the update's elapsed time, so at the normal 0.1
        /// s cadence the drone moves 0.8 blocks per update.
        /// </summary>
        public const float FlightSpeed = 8f;
        public const float DockArrivalDistance = 0.18f;
        /// <summary>
        /// Used by GetChargingStationWatts, so three engines report 300 W.
        /// </summary>
        public const ushort ChargingWattsPerEngine = 100;

        /// <summary>
        /// Holds at most one job per drone entity id. A drone that has an entry here counts as
        /// reserved by this runtime.
        /// </summary>
        private static readonly Dictionary<int, LogisticsJob> Jobs = new Dictionary<int, LogisticsJob>();
        /// <summary>
        /// Earliest time a drone without a job may scan again. Scans normally wait 0.75 s between
        /// runs, and RemoveJob resets this to 0.25 s.
        /// </summary>
        private static readonly Dictionary<int, float> NextScanAtByDrone = new Dictionary<int, float>();
        /// <summary>
        /// Holds the post-charge cooldown deadline, which UpdateCharge sets when a charge
        /// completes. A drone with no entry here may charge at once.
        /// </summary>
        private static readonly Dictionary<int, float> NextChargeAllowedAtByDrone = new Dictionary<int, float>();
        /// <summary>
        /// Keeps the charge-scan debug line to one print per drone every 5 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> NextChargeDiagnosticAtByDrone = new Dictionary<int, float>();
        /// <summary>
        /// Drones that have already started an unload during the current warehouse visit. A drone's
        /// entry is removed only once its owner leaves the exit range of every owned warehouse.
        /// </summary>
        private static readonly HashSet<int> UnloadConsumedForCurrentVisit = new HashSet<int>();
        /// <summary>
        /// Maps a station block position to the single drone allowed to use it. The entry is
        /// written in StartJob and removed in RemoveJob only by the drone that holds it.
        /// </summary>
        private static readonly Dictionary<Vector3i, int> ChargingReservations = new Dictionary<Vector3i, int>();
        private static readonly Dictionary<Vector3i, int> WarehouseReservations = new Dictionary<Vector3i, int>();
        /// <summary>
        /// A reused scratch list, so that UpdateAll never removes entries from Jobs while it is
        /// iterating over them.
        /// </summary>
        private static readonly List<int> StaleDroneIds = new List<int>();
        /// <summary>
        /// Drones whose charge-blocked message has already been logged. An entry is removed
        /// whenever the denial no longer applies, so the message prints once per episode of denial.
        /// </summary>
        private static readonly HashSet<int> ChargeAuthorizationDeniedLogged = new HashSet<int>();
        private const float UpdateIntervalSeconds = 0.1f;
        private const float InfrastructureScanIntervalSeconds = 0.75f;
        /// <summary>
        /// A radius of 2 chunks means the scan covers a 5 by 5 block of chunks centred on the
        /// owner's chunk.
        /// </summary>
        private const int ChunkScanRadius = 2;
        /// <summary>
        /// Tolerance used when deciding that a battery is full or that an energy amount is
        /// effectively zero.
        /// </summary>
        private const float FullEpsilon = 0.01f;
        /// <summary>
        /// Metadata key on the drone item that holds the integer DroneLogisticsStatus.
        /// </summary>
        private const string StatusMetadataKey = "DTIOBaseLogisticsStatus";

        private static bool registered;
        /// <summary>
        /// Counts down by frame time. OnGameUpdate only runs a full update once this reaches zero
        /// or goes below it.
        /// </summary>
        private static float updateTimer;

        // Weapon ammunition, batteries and medical supplies stay in the drone;
        // Unload never treats them as salvage cargo.
        private static readonly HashSet<string> ProtectedItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "carBattery",
            "ammo762mmBulletBall", "ammo762mmBulletHP", "ammo762mmBulletAP", "ammoRocketHE", "ammoRocketFrag",
            "medicalFirstAidBandage", "medicalFirstAidKit",
            "itemDTIODroneTraumaNanogel", "itemDTIODroneOsteoFoam", "itemDTIODroneSeptiPurge",
            "itemDTIODronePanacea", "itemDTIODroneCombatStim", "itemDTIODroneBallisticSerum",
            "itemDTIODroneKineticSerum", "itemDTIODroneIndustrialCatalyst"
        };

        public static bool DebugLogEnabled = false;

        /// <summary>
        /// Mutable per-drone job record. It is created only by StartJob and removed only by
        /// RemoveJob or ResetState.
        /// </summary>
        private sealed class LogisticsJob
        {
            public LogisticsJobType Type;
            public Vector3i BlockPosition;
            /// <summary>
            /// World point where the drone hovers. It is computed once at the start from the block
            /// position and the job type.
            /// </summary>
            public Vector3 DockPosition;
            /// <summary>
            /// Earliest time of the next unload transfer. It is set to the start time, so the first
            /// transfer happens as soon as the drone docks.
            /// </summary>
            public float NextTransferAt;
            public float NextChargeAt;
            /// <summary>
            /// Bag index where the next unloadable-slot search begins. It moves forward after each
            /// transfer and wraps back to 0 at the end of the bag.
            /// </summary>
            public int NextBagSlot;
            /// <summary>
            /// Energy already paid for with burned fuel but not yet put into the battery. It
            /// carries over between charge intervals.
            /// </summary>
            public float FuelEnergyBudget;
            public float TotalEnergyAdded;
            /// <summary>
            /// These flags make sure each HUD message is sent at most once per job.
            /// </summary>
            public bool FullWarningShown;
            public bool NoFuelWarningShown;
            public bool StartMessageShown;
            public bool CompletionMessageShown;
            /// <summary>
            /// Becomes true once the drone reaches DockPosition. After that, MoveToDock and
            /// MaintainReservedDrone only keep the drone held in place.
            /// </summary>
            public bool Docked;
        }

        /// <summary>
        /// The result of one scan around the owner: the nearest usable warehouse and station, plus
        /// flags that say why a station could not be used.
        /// </summary>
        private sealed class InfrastructureScan
        {
            public TileEntityPowerSource ChargingStation;
            public TileEntityComposite Warehouse;

            // Set when an owned warehouse lies within the exit radius.
            public bool WarehouseWithinExitRange;

            /// <summary>
            /// Set when an owned station in the enter radius is reserved by another drone and is
            /// also switched on with fuel. This is what triggers the WaitingForCharge status.
            /// </summary>
            public bool ChargingStationBusy;
            /// <summary>
            /// Set when any station in the enter radius fails the ownership and party check. The
            /// position and owner recorded are those of the last such station found.
            /// </summary>
            public bool ChargingStationOwnerDenied;
            public Vector3i DeniedChargingStationPosition;
            public PlatformUserIdentifierAbs DeniedChargingStationOwner;
        }

        private enum LogisticsJobType
        {
            Unload = 0,
            Charge = 1
        }

        /// <summary>
        /// Hooks the game update and the two shutdown events. The registered flag keeps handlers
        /// from being added twice if this is called again.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DebugLog("registered enterRadius=" + BaseEnterRadius.ToCultureInvariantString()
                + " exitRadius=" + BaseExitRadius.ToCultureInvariantString()
                + " fullChargeSeconds=" + FullChargeSeconds.ToCultureInvariantString()
                + " energyPerGas=" + EnergyPerGasCan.ToCultureInvariantString());
        }

        /// <summary>
        /// Returns true when the drone has a job in this process, or when its saved status says
        /// Charging or Unloading. WaitingForCharge does not count as reserved.
        /// </summary>
        public static bool IsDroneReserved(EntityDrone drone)
        {
            if (drone == null)
            {
                return false;
            }

            if (Jobs.ContainsKey(drone.entityId))
            {
                return true;
            }

            DroneLogisticsStatus status;
            return TryGetHudStatus(drone, out status)
                && (status == DroneLogisticsStatus.Charging
                    || status == DroneLogisticsStatus.Unloading);
        }

        /// <summary>
        /// Pins a docked drone to its dock point so it stays still. It acts only on the server and
        /// only for a job that has already docked. If damage shutdown or the behaviour coordinator
        /// blocks logistics, the job is dropped without restoring Follow.
        /// </summary>
        public static void MaintainReservedDrone(EntityDrone drone)
        {
            if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
            {
                return;
            }

            ConnectionManager connectionManager = ConnectionManager.Instance;
            if (connectionManager == null || !connectionManager.IsServer)
            {
                return;
            }

            LogisticsJob job;
            if (!Jobs.TryGetValue(drone.entityId, out job) || job == null || !job.Docked)
            {
                return;
            }

            // This default is the reason reported when EnforceDamageShutdown returns true, because
            // CanRunBehavior is then skipped and never sets its out value.
            string blockReason = "damage-shutdown";
            if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "base-logistics-maintain")
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    out blockReason))
            {
                RemoveJob(drone.entityId, drone, "maintain-blocked-" + blockReason, false);
                return;
            }

            // 0.0004 is the squared distance of 0.02 blocks. Smaller drift is ignored, so the
            // drone is not repositioned on every call.
            if ((drone.position - job.DockPosition).sqrMagnitude > 0.0004f)
            {
                drone.SetPosition(job.DockPosition, true);
            }

            HoldDocked(drone);
        }

        /// <summary>
        /// True only while a charge job exists and its completion has not yet been announced.
        /// </summary>
        public static bool IsActivelyCharging(EntityDrone drone)
        {
            LogisticsJob job;
            return drone != null
                && Jobs.TryGetValue(drone.entityId, out job)
                && job.Type == LogisticsJobType.Charge
                && !job.CompletionMessageShown;
        }

        /// <summary>
        /// Reads the status saved in metadata. A missing key, zero, or an out-of-range value all
        /// return false with status None.
        /// </summary>
        public static bool TryGetHudStatus(EntityDrone drone, out DroneLogisticsStatus status)
        {
            status = DroneLogisticsStatus.None;
            if (drone == null || drone.OriginalItemValue == null)
            {
                return false;
            }

            int raw;
            if (!drone.OriginalItemValue.TryGetMetadata(StatusMetadataKey, out raw)
                || raw <= 0 || raw > (int)DroneLogisticsStatus.WaitingForCharge)
            {
                return false;
            }

            status = (DroneLogisticsStatus)raw;
            return true;
        }

        /// <summary>
        /// Runs only on the server and only while the runtime is enabled and a world exists. The
        /// timer limits full updates to about one every 0.1 s.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!DTIOEnvironment.RuntimeEnabled
                || GameManager.Instance == null
                || GameManager.Instance.World == null)
            {
                return;
            }

            ConnectionManager connectionManager = ConnectionManager.Instance;
            if (connectionManager == null || !connectionManager.IsServer)
            {
                return;
            }

            updateTimer -= Time.deltaTime;
            if (updateTimer > 0f)
            {
                return;
            }

            // Overshoot past zero is added to the elapsed time. For example, a timer at 0.1 with a
            // 0.3 s frame falls to -0.2, which gives 0.3 s. The clamp to 0.1..0.5 keeps a long
            // hitch from moving a flying drone more than 4 blocks in one step.
            float elapsed = UpdateIntervalSeconds - Mathf.Min(0f, updateTimer);
            updateTimer = UpdateIntervalSeconds;
            UpdateAll(GameManager.Instance.World, Mathf.Clamp(elapsed, UpdateIntervalSeconds, 0.5f));
        }

        /// <summary>
        /// First collects and removes jobs whose drone is missing, dead or unloading. It then
        /// visits every registered drone, and cancels or clears the status of any drone the
        /// lifecycle rules block, before handing the rest to UpdateDrone.
        /// </summary>
        private static void UpdateAll(World world, float elapsed)
        {
            StaleDroneIds.Clear();
            foreach (KeyValuePair<int, LogisticsJob> pair in Jobs)
            {
                EntityDrone drone = world.GetEntity(pair.Key) as EntityDrone;
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
                {
                    StaleDroneIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < StaleDroneIds.Count; i++)
            {
                // A null drone is passed here, so only the job and its reservation are cleared. No
                // status write or state change is attempted.
                RemoveJob(StaleDroneIds[i], null, "stale-drone", false);
            }

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
                {
                    continue;
                }

                // When a drone has no job, its status is still reset to None. That way a status
                // saved earlier does not keep showing on the HUD.
                if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "base-logistics-update")
                    || !DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
                {
                    if (Jobs.ContainsKey(drone.entityId))
                    {
                        RemoveJob(drone.entityId, drone, "lifecycle-blocked", false);
                    }
                    else
                    {
                        SetStatus(drone, DroneLogisticsStatus.None);
                    }

                    continue;
                }

                // An exception cancels only this drone's job and restores Follow, so the loop
                // carries on with the other drones.
                try
                {
                    UpdateDrone(world, drone, elapsed);
                }
                catch (Exception ex)
                {
                    DTIOLog.Warn(
                        "[BaseLogistics] update failed drone="
                        + drone.entityId
                        + " error="
                        + ex);
                    RemoveJob(drone.entityId, drone, "exception", true);
                }
            }
        }

        /// <summary>
        /// Checks the gates in order: behaviour permission, owner and Follow order, player
        /// interaction, then combat. Each failed gate cancels the existing job or clears the
        /// status. After that, an existing job is advanced; otherwise a throttled scan may start an
        /// unload, which comes first, then a charge, or set a waiting status.
        /// </summary>
        private static void UpdateDrone(World world, EntityDrone drone, float elapsed)
        {
            // If the owner is not an EntityPlayer, this is null and the gate below cancels any job
            // the drone has.
            EntityPlayer owner = drone.Owner as EntityPlayer;
            LogisticsJob existingJob;
            Jobs.TryGetValue(drone.entityId, out existingJob);

            string blockReason;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    out blockReason))
            {
                if (existingJob != null)
                {
                    RemoveJob(drone.entityId, drone, "behavior-blocked-" + blockReason, false);
                }
                else
                {
                    SetStatus(drone, DroneLogisticsStatus.None);
                }

                return;
            }

            if (owner == null || owner.IsDead() || owner.IsMarkedForUnload()
                || drone.OrderState != EntityDrone.Orders.Follow)
            {
                if (existingJob != null)
                {
                    RemoveJob(drone.entityId, drone, "owner-or-order-invalid", true);
                }
                else
                {
                    SetStatus(drone, DroneLogisticsStatus.None);
                }

                return;
            }

            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone))
            {
                if (existingJob != null)
                {
                    RemoveJob(drone.entityId, drone, "player-interaction", true);
                }
                else
                {
                    SetStatus(drone, DroneLogisticsStatus.None);
                }

                return;
            }

            if (HasCombatOrServiceConflict(drone, owner))
            {
                if (existingJob != null)
                {
                    RemoveJob(drone.entityId, drone, "combat-or-service", true);
                }
                else
                {
                    SetStatus(drone, DroneLogisticsStatus.None);
                }

                return;
            }

            if (existingJob != null)
            {
                UpdateJob(world, drone, owner, existingJob, elapsed);
                return;
            }

            // An active auto-loot job stops new logistics jobs from starting. It does not affect a
            // logistics job that is already running.
            if (DTIODroneAutoLootRuntime.IsLootJobActive(drone))
            {
                SetStatus(drone, DroneLogisticsStatus.None);
                return;
            }

            float nextScanAt;
            if (NextScanAtByDrone.TryGetValue(drone.entityId, out nextScanAt)
                && Time.time < nextScanAt)
            {
                return;
            }

            // The next scan time is set before scanning, so a scan that throws an exception still
            // waits the full interval before it runs again.
            NextScanAtByDrone[drone.entityId] = Time.time + InfrastructureScanIntervalSeconds;
            InfrastructureScan scan = ScanNearbyInfrastructure(world, owner, drone);

            // The one-per-visit unload is re-armed once the owner leaves the
            // warehouse exit range.
            if (!scan.WarehouseWithinExitRange && UnloadConsumedForCurrentVisit.Remove(drone.entityId))
            {
                DebugLog("unload-visit-rearmed drone=" + drone.entityId
                    + " reason=owner-left-warehouse-exit-range");
            }

            // Unloading takes priority over charging. When a warehouse qualifies, this method
            // returns here whether or not the job actually started.
            if (scan.Warehouse != null
                && !UnloadConsumedForCurrentVisit.Contains(drone.entityId)
                && HasUnloadableItems(drone))
            {
                // The visit is only marked as used after a successful start. A failure, such as
                // another drone holding a reservation or the coordinator refusing the state
                // change, is tried again on a later scan.
                if (StartJob(drone, scan.Warehouse, LogisticsJobType.Unload))
                {
                    UnloadConsumedForCurrentVisit.Add(drone.entityId);
                    DebugLog("unload-visit-consumed drone=" + drone.entityId
                        + " warehouse=" + scan.Warehouse.ToWorldPos());
                }

                return;
            }

            // Charging starts only at or below the recharge threshold and after
            // the post-charge cooldown; a busy station only yields a wait status.
            DTIODroneBatteryRuntime.DroneBatteryStatus drainedBattery;
            // The return value is ignored, so needsBase depends on HasBattery being false whenever
            // no battery is reported.
            DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out drainedBattery);
            float nextChargeAllowedAt;
            bool chargeCooldownComplete = !NextChargeAllowedAtByDrone.TryGetValue(
                    drone.entityId,
                    out nextChargeAllowedAt)
                || Time.time >= nextChargeAllowedAt;
            bool needsBase = drainedBattery.HasBattery
                && drainedBattery.LowestPercent <= RechargeThresholdFraction + 0.001f
                && chargeCooldownComplete;

            // The denial is logged only when no usable station was found. If the drone also has an
            // owned station in range, a denied station next to it is never reported.
            if (needsBase
                && scan.ChargingStation == null
                && scan.ChargingStationOwnerDenied)
            {
                if (ChargeAuthorizationDeniedLogged.Add(drone.entityId))
                {
                    DTIOLog.Logistics(
                        "charge-blocked",
                        "drone="
                        + drone.entityId
                        + " station="
                        + scan.DeniedChargingStationPosition
                        + " droneOwner="
                        + drone.OwnerID
                        + " stationOwner="
                        + (scan.DeniedChargingStationOwner != null
                            ? scan.DeniedChargingStationOwner.ToString()
                            : "NULL")
                        + " reason=owner-not-self-or-party");
                }
            }
            else
            {
                ChargeAuthorizationDeniedLogged.Remove(drone.entityId);
            }

            float nextDiagnosticAt;
            // The 0.92 diagnostic threshold is a little above the 0.90 charge threshold, so the
            // log also shows drones that are close to needing a charge.
            if (drainedBattery.HasBattery && drainedBattery.LowestPercent <= 0.92f
                && (!NextChargeDiagnosticAtByDrone.TryGetValue(
                        drone.entityId,
                        out nextDiagnosticAt)
                    || Time.time >= nextDiagnosticAt))
            {
                NextChargeDiagnosticAtByDrone[drone.entityId] =
                    Time.time + 5f;
                DebugLog("charge-scan drone=" + drone.entityId
                    + " batteries="
                    + drainedBattery.BatteryCount
                    + " aggregatePercent="
                    + drainedBattery.Percent.ToCultureInvariantString()
                    + " lowestPercent="
                    + drainedBattery.LowestPercent.ToCultureInvariantString()
                    + " cooldownComplete=" + chargeCooldownComplete
                    + " station=" + (scan.ChargingStation != null)
                    + " stationOn=" + (scan.ChargingStation != null
                        && scan.ChargingStation.IsOn)
                    + " fuel=" + (scan.ChargingStation != null
                        ? scan.ChargingStation.CurrentFuel.ToString(
                            CultureInfo.InvariantCulture)
                        : "0")
                    + " busy=" + scan.ChargingStationBusy);
            }

            // The station must be switched on and hold at least one fuel unit. Engine count is
            // checked later, in UpdateCharge. If StartJob fails, the drone waits for the next
            // scan.
            if (needsBase
                && scan.ChargingStation != null
                && scan.ChargingStation.IsOn
                && scan.ChargingStation.CurrentFuel > 0)
            {
                StartJob(drone, scan.ChargingStation, LogisticsJobType.Charge);
                return;
            }

            // A busy station only changes the HUD status. The reserving drone keeps its station
            // until RemoveJob releases it.
            if (needsBase && scan.ChargingStationBusy)
            {
                SetStatus(drone, DroneLogisticsStatus.WaitingForCharge);
                return;
            }

            SetStatus(drone, DroneLogisticsStatus.None);
        }

        /// <summary>
        /// Checks again that the target block still exists, still has the expected block name and
        /// is still owned, and that the owner is still within the exit radius. After that it flies
        /// the drone to the dock and runs the unload or charge step only once it is docked.
        /// </summary>
        private static void UpdateJob(
            World world,
            EntityDrone drone,
            EntityPlayer owner,
            LogisticsJob job,
            float elapsed)
        {
            TileEntity tile = world.GetTileEntity(job.BlockPosition);
            if (tile == null || !IsExpectedTarget(tile, job.Type)
                || !IsOwnedBy(tile, drone.OwnerID, owner))
            {
                RemoveJob(drone.entityId, drone, "target-missing-or-owner-changed", true);
                return;
            }

            // Uses the block centre. The exit radius of 45 is compared as 2025 squared blocks.
            if (HorizontalDistanceSqr(owner.position, job.BlockPosition.ToVector3() + Vector3.one * 0.5f)
                > BaseExitRadius * BaseExitRadius)
            {
                RemoveJob(drone.entityId, drone, "owner-left-base", true);
                return;
            }

            // While a player has the warehouse open, the job pauses: the drone is held still
            // wherever it is, whether mid-flight or docked, and no transfer happens.
            TileEntityComposite composite = tile as TileEntityComposite;
            if (job.Type == LogisticsJobType.Unload
                && (composite == null || composite.IsUserAccessing()))
            {
                HoldDocked(drone);
                return;
            }

            // MoveToDock returns true only once the drone has docked and the coordinator has
            // accepted the hold state.
            if (!MoveToDock(drone, job, elapsed))
            {
                return;
            }

            if (job.Type == LogisticsJobType.Unload)
            {
                UpdateUnload(drone, owner, composite, job);
            }
            else
            {
                UpdateCharge(drone, owner, tile as TileEntityPowerSource, job, elapsed);
            }
        }

        /// <summary>
        /// Moves at most one bag slot into the warehouse per 0.15 s tick. The job ends when no
        /// unloadable slot is left or when nothing from the chosen slot fits.
        /// </summary>
        private static void UpdateUnload(
            EntityDrone drone,
            EntityPlayer owner,
            TileEntityComposite warehouseTile,
            LogisticsJob job)
        {
            if (warehouseTile == null)
            {
                RemoveJob(drone.entityId, drone, "warehouse-tile-missing", true);
                return;
            }

            TEFeatureStorage storage = warehouseTile.GetFeature<TEFeatureStorage>();
            if (storage == null)
            {
                RemoveJob(drone.entityId, drone, "warehouse-storage-missing", true);
                return;
            }

            float now = Time.time;
            if (now < job.NextTransferAt)
            {
                return;
            }

            job.NextTransferAt = now + TransferIntervalSeconds;

            // The search starts at NextBagSlot and wraps around, so a full pass covers every slot
            // once before it reports -1.
            int slotIndex = FindNextUnloadableSlot(drone, job.NextBagSlot);
            if (slotIndex < 0)
            {
                DebugLog("unload-complete drone=" + drone.entityId
                    + " warehouse=" + job.BlockPosition);
                DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                    drone,
                    owner,
                    "dtioWarehouseUnloadComplete",
                    false);
                RemoveJob(drone.entityId, drone, "unload-complete", true);
                return;
            }

            // Moves the search start past this slot before the transfer. A partial transfer below
            // sets it back to this slot.
            job.NextBagSlot = slotIndex + 1;

            ItemStack[] slots = drone.bag.GetSlots();
            ItemStack source = slots[slotIndex];
            int originalCount = source.count;
            // Works on a clone, so the drone's slot is only changed after the amount actually
            // moved is known.
            ItemStack remainder = source.Clone();

            // Stack onto existing items first, then add to free slots. Any item
            // the warehouse cannot accept stays in the drone and is never discarded.
            storage.TryStackItem(0, remainder);
            // TryStackItem has already reduced the remainder by whatever it merged. AddItem only
            // places what is left into a free slot, and if it succeeds nothing remains.
            if (!remainder.IsEmpty() && remainder.count > 0 && storage.AddItem(remainder))
            {
                remainder = ItemStack.Empty;
            }

            // Worked example: a stack of 50 where stacking takes 30 and AddItem fails leaves 20
            // remaining, so 30 count as transferred.
            int remaining = remainder == null || remainder.IsEmpty() ? 0 : remainder.count;
            int transferred = Mathf.Max(0, originalCount - remaining);
            // When nothing from this slot fits, the whole unload job ends. Because the visit is
            // already marked as used, no new unload starts until the owner leaves the exit range.
            if (transferred <= 0)
            {
                if (!job.FullWarningShown)
                {
                    job.FullWarningShown = true;
                    DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                        drone,
                        owner,
                        "dtioWarehouseFull",
                        true);
                    DebugLog("warehouse-full drone=" + drone.entityId
                        + " warehouse=" + job.BlockPosition
                        + " item=" + GetItemName(source));
                }

                RemoveJob(drone.entityId, drone, "warehouse-full", true);
                return;
            }

            // Writes the leftover back, or empties the slot, then marks the bag and the warehouse
            // as changed so both are saved and synced.
            drone.bag.SetSlot(
                slotIndex,
                remaining > 0 ? remainder : ItemStack.Empty,
                false);
            drone.bag.Touched = true;
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData(8);
            warehouseTile.SetModified();

            DebugLog("unloaded drone=" + drone.entityId
                + " warehouse=" + job.BlockPosition
                + " slot=" + slotIndex.ToString(CultureInfo.InvariantCulture)
                + " item=" + GetItemName(source)
                + " count=" + transferred.ToString(CultureInfo.InvariantCulture));

            // A partial transfer retries the same slot on the next tick. If that retry moves
            // nothing, the job ends as warehouse-full.
            if (remaining > 0)
            {
                job.NextBagSlot = slotIndex;
            }
            else if (job.NextBagSlot >= drone.bag.GetSlots().Length)
            {
                job.NextBagSlot = 0;
            }
        }

        /// <summary>
        /// Each 0.5 s interval burns whole fuel units into the job's energy budget until the budget
        /// covers that interval. It then adds the smallest of three amounts: the interval target,
        /// the budget, and the energy the battery is missing. The job ends when the battery is
        /// full, the station is off or has no engines, the battery is removed, or the fuel runs
        /// out.
        /// </summary>
        private static void UpdateCharge(
            EntityDrone drone,
            EntityPlayer owner,
            TileEntityPowerSource station,
            LogisticsJob job,
            float elapsed)
        {
            if (station == null || !station.IsOn)
            {
                RemoveJob(drone.entityId, drone, "station-off", true);
                return;
            }

            DTIODroneBatteryRuntime.DroneBatteryStatus battery;
            DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out battery);
            if (!battery.HasBattery)
            {
                RemoveJob(drone.entityId, drone, "battery-removed", true);
                return;
            }

            // The battery counts as full within 0.01 of its capacity. The completion message, the
            // cooldown and the job removal all happen in this same call.
            if (battery.Remaining + FullEpsilon >= battery.Capacity)
            {
                SetStatus(drone, DroneLogisticsStatus.None);
                if (!job.CompletionMessageShown)
                {
                    job.CompletionMessageShown = true;
                    // A new charge job for this drone cannot start until 30 s after completion,
                    // even if its battery drains below the threshold sooner.
                    NextChargeAllowedAtByDrone[drone.entityId] =
                        Time.time + ChargeCompletionCooldownSeconds;
                    DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                        drone,
                        owner,
                        "dtioChargingComplete",
                        false);
                    DebugLog("charge-complete drone=" + drone.entityId
                        + " station=" + job.BlockPosition
                        + " batteries=" + battery.BatteryCount
                        + " cooldownSeconds="
                        + ChargeCompletionCooldownSeconds.ToCultureInvariantString()
                        + " rechargeThreshold="
                        + RechargeThresholdFraction.ToCultureInvariantString());
                }

                RemoveJob(drone.entityId, drone, "charge-complete", true);
                return;
            }

            // Checked on every tick, so a station with its engines removed in the middle of a
            // charge stops it.
            int engineCount = GetInstalledEngineCount(station);
            if (engineCount <= 0)
            {
                RemoveJob(drone.entityId, drone, "station-no-engine", true);
                return;
            }

            // The status is set on every tick. SetStatus only writes when the value actually
            // changes.
            SetStatus(drone, DroneLogisticsStatus.Charging);

            float now = Time.time;
            if (now < job.NextChargeAt)
            {
                return;
            }

            job.NextChargeAt = now + ChargeIntervalSeconds;

            // Each installed engine supplies one full charge per FullChargeSeconds.
            float targetRatePerSecond = Mathf.Max(1f, battery.Capacity / FullChargeSeconds) * engineCount;
            float intervalTargetEnergy = targetRatePerSecond * ChargeIntervalSeconds;

            // Burn gasoline cans into the energy budget until it covers this
            // interval; leftover budget carries over to the next interval.
            while (job.FuelEnergyBudget + FullEpsilon < intervalTargetEnergy
                && station.CurrentFuel > 0)
            {
                // The loop condition keeps CurrentFuel above zero before this point, so the ushort
                // subtraction cannot wrap around.
                station.CurrentFuel = (ushort)(station.CurrentFuel - 1);
                station.SetModified();
                station.syncNeeded = true;
                job.FuelEnergyBudget += EnergyPerGasCan;

                DebugLog("fuel-consumed drone=" + drone.entityId
                    + " station=" + job.BlockPosition
                    + " currentFuel=" + station.CurrentFuel
                    + " budget=" + job.FuelEnergyBudget.ToCultureInvariantString());
            }

            // Uses the total missing energy from the battery status, so the final intervals
            // request only what is still needed.
            float missingBatteryEnergy = Mathf.Max(0f, battery.Capacity - battery.Remaining);
            float chargeEnergy = Mathf.Min(
                intervalTargetEnergy,
                Mathf.Min(job.FuelEnergyBudget, missingBatteryEnergy));

            // Nothing to add. The job only ends here when the station has no fuel and the budget
            // is used up; otherwise it waits for the next interval.
            if (chargeEnergy <= FullEpsilon)
            {
                if (station.CurrentFuel == 0 && job.FuelEnergyBudget <= FullEpsilon)
                {
                    if (!job.NoFuelWarningShown)
                    {
                        job.NoFuelWarningShown = true;
                        DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                            drone,
                            owner,
                            "dtioChargingNoFuel",
                            true);
                    }

                    RemoveJob(drone.entityId, drone, "station-out-of-fuel", true);
                }

                return;
            }

            // The battery runtime reports how much energy it actually accepted. Only that amount
            // comes out of the budget and counts toward the total.
            float appliedEnergy = DTIODroneBatteryRuntime.AddExternalEnergy(
                drone,
                chargeEnergy,
                true);
            job.FuelEnergyBudget = Mathf.Max(0f, job.FuelEnergyBudget - appliedEnergy);
            job.TotalEnergyAdded += appliedEnergy;

            if (!job.StartMessageShown && appliedEnergy > 0f)
            {
                job.StartMessageShown = true;
                DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                    drone,
                    owner,
                    "dtioChargingStarted",
                    false);
            }
        }

        /// <summary>
        /// Starts a job only when behaviour permission is granted, no other drone holds the target,
        /// and the coordinator accepts the NoClip state. Only then does it record the reservation
        /// and the job and set the status. It returns false with no side effects in every refusal
        /// case.
        /// </summary>
        private static bool StartJob(
            EntityDrone drone,
            TileEntity target,
            LogisticsJobType type)
        {
            if (drone == null || target == null)
            {
                return false;
            }

            string blockReason;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    out blockReason))
            {
                return false;
            }

            Vector3i targetPosition = target.ToWorldPos();
            Dictionary<Vector3i, int> reservations = type == LogisticsJobType.Charge
                ? ChargingReservations
                : WarehouseReservations;
            int currentReservation;
            // A drone that already holds this target may take it again, which makes the
            // reservation idempotent.
            if (reservations.TryGetValue(targetPosition, out currentReservation)
                && currentReservation != drone.entityId)
            {
                return false;
            }

            if (!DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    EntityDrone.State.NoClip,
                    true,
                    "base-logistics-start"))
            {
                return false;
            }

            // The reservation is written only after the state change succeeds, so a refused start
            // never leaves a stale reservation behind.
            reservations[targetPosition] = drone.entityId;
            LogisticsJob job = new LogisticsJob
            {
                Type = type,
                BlockPosition = targetPosition,
                DockPosition = GetDockPosition(targetPosition, type),
                NextTransferAt = Time.time,
                NextBagSlot = 0
            };

            Jobs[drone.entityId] = job;
            SetStatus(
                drone,
                type == LogisticsJobType.Charge
                    ? DroneLogisticsStatus.Charging
                    : DroneLogisticsStatus.Unloading);
            // Clears any pathing and turns on no-clip, because flight to the dock uses direct
            // position steps instead of the AI's path.
            drone.clearCurrentPath();
            drone.setNoClip(true);

            DebugLog("job-start drone=" + drone.entityId
                + " type=" + type
                + " target=" + targetPosition
                + " dock=" + job.DockPosition);
            DTIOLog.Logistics("job-start", "drone=" + drone.entityId + " type=" + type
                + " target=" + targetPosition + " dock=" + job.DockPosition
                + " owner=" + drone.OwnerID);

            return true;
        }

        /// <summary>
        /// Removes the job, lets the drone scan again after 0.25 s, and releases the target
        /// reservation if this drone holds it. When a drone is given, it also resets the status and
        /// path. It does nothing if the drone has no job.
        /// </summary>
        private static void RemoveJob(
            int droneEntityId,
            EntityDrone drone,
            string reason,
            bool restoreFollow)
        {
            LogisticsJob job;
            if (!Jobs.TryGetValue(droneEntityId, out job))
            {
                return;
            }

            Jobs.Remove(droneEntityId);
            NextScanAtByDrone[droneEntityId] = Time.time + 0.25f;

            Dictionary<Vector3i, int> reservations = job.Type == LogisticsJobType.Charge
                ? ChargingReservations
                : WarehouseReservations;
            int reservedDroneId;
            if (reservations.TryGetValue(job.BlockPosition, out reservedDroneId)
                && reservedDroneId == droneEntityId)
            {
                reservations.Remove(job.BlockPosition);
            }

            if (drone != null)
            {
                SetStatus(drone, DroneLogisticsStatus.None);
                drone.clearCurrentPath();
                // Follow is restored only when asked for, when the drone still has the Follow
                // order, and when the coordinator accepts the change. In that case no-clip is kept
                // on.
                if (restoreFollow
                    && drone.OrderState == EntityDrone.Orders.Follow
                    && DTIODroneBehaviorCoordinator.TryTransitionState(
                        drone,
                        DTIODroneBehaviorOwner.BaseLogistics,
                        EntityDrone.State.Follow,
                        true,
                        "base-logistics-clear-" + reason))
                {
                    drone.setNoClip(true);
                }
            }

            DebugLog("job-clear drone=" + droneEntityId + " type=" + job.Type
                + " target=" + job.BlockPosition + " reason=" + reason
                + " energyAdded=" + job.TotalEnergyAdded.ToCultureInvariantString());
            DTIOLog.Logistics("job-clear", "drone=" + droneEntityId + " type=" + job.Type
                + " target=" + job.BlockPosition + " reason=" + reason
                + " energyAdded=" + job.TotalEnergyAdded.ToCultureInvariantString());
        }

        /// <summary>
        /// Steps the drone straight toward the dock at FlightSpeed per second and checks for
        /// arrival both before and after the step. For example, a dock 20 blocks away at the 0.1 s
        /// cadence takes about 25 updates. It returns true only once the drone is docked and held.
        /// </summary>
        private static bool MoveToDock(
            EntityDrone drone,
            LogisticsJob job,
            float elapsed)
        {
            if (job.Docked)
            {
                return HoldDocked(drone);
            }

            if (!DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    EntityDrone.State.NoClip,
                    true,
                    "base-logistics-flight"))
            {
                return false;
            }

            // Arrival within 0.18 blocks snaps the drone exactly onto the dock point, so later
            // drift checks begin from zero.
            if (Vector3.Distance(drone.position, job.DockPosition) <= DockArrivalDistance)
            {
                drone.SetPosition(job.DockPosition, true);
                job.Docked = true;
                if (!HoldDocked(drone))
                {
                    return false;
                }

                DebugLog("dock-complete drone=" + drone.entityId
                    + " type=" + job.Type + " dock=" + job.DockPosition);
                return true;
            }

            // Clears pathing and zeroes motion before each step, so that nothing else adds
            // movement on top of the direct position update.
            drone.clearCurrentPath();
            drone.setNoClip(true);
            drone.motion = Vector3.zero;

            // Move deterministically so arrival is stable at warehouse and
            // station row heights instead of relying on the generic combat AI.
            Vector3 next = Vector3.MoveTowards(
                drone.position,
                job.DockPosition,
                Mathf.Max(1f, FlightSpeed) * elapsed);
            drone.SetPosition(next, true);

            if (Vector3.Distance(next, job.DockPosition) <= DockArrivalDistance)
            {
                drone.SetPosition(job.DockPosition, true);
                job.Docked = true;
                if (!HoldDocked(drone))
                {
                    return false;
                }

                DebugLog("dock-complete drone=" + drone.entityId
                    + " type=" + job.Type + " dock=" + job.DockPosition);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the drone in NoClip with no path and zero motion. It returns false when the
        /// coordinator refuses the state, and callers then treat the drone as not docked for that
        /// tick.
        /// </summary>
        private static bool HoldDocked(EntityDrone drone)
        {
            if (!DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone,
                    DTIODroneBehaviorOwner.BaseLogistics,
                    EntityDrone.State.NoClip,
                    true,
                    "base-logistics-docked"))
            {
                return false;
            }

            drone.clearCurrentPath();
            drone.setNoClip(true);
            drone.motion = Vector3.zero;
            return true;
        }

        /// <summary>
        /// Reads the generator's slot count as the engine count. Unlike
        /// GetChargingStationEngineCount, this result is not capped at 6.
        /// </summary>
        private static int GetInstalledEngineCount(TileEntityPowerSource station)
        {
            PowerGenerator generator = station != null
                ? station.GetPowerItem() as PowerGenerator
                : null;

            if (generator == null)
            {
                return 0;
            }

            return Mathf.Max(0, (int)generator.SlotCount);
        }

        /// <summary>
        /// Matches a power source to the charging-station block by its block id. An id past the end
        /// of the block list counts as not a station.
        /// </summary>
        public static bool IsChargingStationPowerSource(PowerSource source)
        {
            if (source == null || source.BlockID >= Block.list.Length)
            {
                return false;
            }

            Block block = Block.list[source.BlockID];
            return block != null
                && string.Equals(block.GetBlockName(),
                    ChargingStationBlockName,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Slots × 100 W, clamped to the ushort range. A non-station returns 0.
        /// </summary>
        public static ushort GetChargingStationWatts(PowerSource source)
        {
            if (!IsChargingStationPowerSource(source))
            {
                return 0;
            }

            return (ushort)Mathf.Clamp((int)source.SlotCount * ChargingWattsPerEngine, 0, ushort.MaxValue);
        }

        /// <summary>
        /// The engine count for display, capped between 0 and 6.
        /// </summary>
        public static int GetChargingStationEngineCount(PowerSource source)
        {
            if (!IsChargingStationPowerSource(source))
            {
                return 0;
            }

            return Mathf.Clamp((int)source.SlotCount, 0, 6);
        }

        /// <summary>
        /// Example: four engines give 120 / 4 = 30 s. With no engines the result is 0 instead of a
        /// division by zero.
        /// </summary>
        public static float GetChargingStationFullChargeSeconds(PowerSource source)
        {
            int engines = GetChargingStationEngineCount(source);
            return engines > 0 ? FullChargeSeconds / engines : 0f;
        }

        /// <summary>
        /// Looks at every tile entity in the loaded chunks around the owner. It picks the nearest
        /// owned warehouse that has storage and is free or held by this drone, and the nearest
        /// owned station that is free or held by this drone, both within the enter radius. Along
        /// the way it records exit-range, busy and denied flags.
        /// </summary>
        private static InfrastructureScan ScanNearbyInfrastructure(
            World world,
            EntityPlayer owner,
            EntityDrone drone)
        {
            InfrastructureScan scan = new InfrastructureScan();
            // Casting to int truncates toward zero. That is enough here, because the value is only
            // used to pick the centre chunk.
            Vector3i ownerPosition = new Vector3i(
                (int)owner.position.x,
                (int)owner.position.y,
                (int)owner.position.z);
            int chunkX = World.toChunkXZ(ownerPosition.x);
            int chunkZ = World.toChunkXZ(ownerPosition.z);
            float bestWarehouseDistance = float.MaxValue;
            float bestStationDistance = float.MaxValue;

            for (int x = chunkX - ChunkScanRadius; x <= chunkX + ChunkScanRadius; x++)
            {
                for (int z = chunkZ - ChunkScanRadius; z <= chunkZ + ChunkScanRadius; z++)
                {
                    Chunk chunk = world.GetChunkSync(x, z) as Chunk;
                    // Chunks that are missing or not yet available are skipped, so infrastructure
                    // in them stays invisible until they load.
                    if (chunk == null || !chunk.GetAvailable())
                    {
                        continue;
                    }

                    DictionaryList<Vector3i, TileEntity> tileEntities = chunk.GetTileEntities();
                    if (tileEntities == null || tileEntities.list == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < tileEntities.list.Count; i++)
                    {
                        TileEntity tile = tileEntities.list[i];
                        if (tile == null)
                        {
                            continue;
                        }

                        Vector3i position = tile.ToWorldPos();
                        // Squared horizontal distance from the owner to the block centre, compared
                        // with squared radii below.
                        float distance = HorizontalDistanceSqr(
                            owner.position,
                            position.ToVector3() + Vector3.one * 0.5f);
                        BlockValue blockValue = world.GetBlock(position);
                        string blockName = blockValue.Block != null ? blockValue.Block.GetBlockName() : string.Empty;

                        if (string.Equals(blockName, WarehouseBlockName, StringComparison.OrdinalIgnoreCase))
                        {
                            TileEntityComposite composite = tile as TileEntityComposite;
                            if (composite != null && composite.GetFeature<TEFeatureStorage>() != null
                                && IsOwnedBy(composite, drone.OwnerID, owner))
                            {
                                // Any owned warehouse in exit range sets this flag, even one that
                                // is reserved or outside the enter radius.
                                if (distance <= BaseExitRadius * BaseExitRadius)
                                {
                                    scan.WarehouseWithinExitRange = true;
                                }

                                int reservedDroneId;
                                // Only warehouses inside the enter radius that are free or already
                                // held by this drone compete for the nearest spot.
                                if (distance <= BaseEnterRadius * BaseEnterRadius
                                    && (!WarehouseReservations.TryGetValue(position, out reservedDroneId)
                                        || reservedDroneId == drone.entityId)
                                    && distance < bestWarehouseDistance)
                                {
                                    bestWarehouseDistance = distance;
                                    scan.Warehouse = composite;
                                }
                            }
                        }
                        else if (string.Equals(blockName, ChargingStationBlockName, StringComparison.OrdinalIgnoreCase))
                        {
                            TileEntityPowerSource station = tile as TileEntityPowerSource;
                            if (station != null && distance <= BaseEnterRadius * BaseEnterRadius)
                            {
                                // The denial is recorded and this station skipped. Other stations
                                // are still checked, and an owned one can still be chosen.
                                if (!IsOwnedBy(station, drone.OwnerID, owner))
                                {
                                    scan.ChargingStationOwnerDenied = true;
                                    scan.DeniedChargingStationPosition = position;
                                    scan.DeniedChargingStationOwner = station.GetOwner();
                                    continue;
                                }

                                int reservedDroneId;
                                // A station held by another drone is never a candidate. It only
                                // counts as busy if it could actually charge.
                                if (ChargingReservations.TryGetValue(position, out reservedDroneId)
                                    && reservedDroneId != drone.entityId)
                                {
                                    if (station.IsOn && station.CurrentFuel > 0)
                                    {
                                        scan.ChargingStationBusy = true;
                                    }
                                }
                                else if (distance < bestStationDistance)
                                {
                                    bestStationDistance = distance;
                                    scan.ChargingStation = station;
                                }
                            }
                        }
                    }
                }
            }

            return scan;
        }

        /// <summary>
        /// Checks the tile type and also the block currently at that position, so a target whose
        /// block has been replaced fails the check.
        /// </summary>
        private static bool IsExpectedTarget(TileEntity tile, LogisticsJobType type)
        {
            BlockValue value = GameManager.Instance.World.GetBlock(tile.ToWorldPos());
            string blockName = value.Block != null ? value.Block.GetBlockName() : string.Empty;

            if (type == LogisticsJobType.Charge)
            {
                return tile is TileEntityPowerSource
                    && string.Equals(blockName, ChargingStationBlockName, StringComparison.OrdinalIgnoreCase);
            }

            return tile is TileEntityComposite
                && string.Equals(blockName, WarehouseBlockName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Warehouses require an exact owner match. Charging stations accept their owner, or any
        /// drone owner when the station has no owner, or a member of the station owner's party.
        /// </summary>
        private static bool IsOwnedBy(
            TileEntity tile,
            PlatformUserIdentifierAbs ownerId,
            EntityPlayer owner)
        {
            if (tile == null || ownerId == null)
            {
                return false;
            }

            TileEntityPowerSource powerSource = tile as TileEntityPowerSource;
            if (powerSource != null)
            {
                if (powerSource.IsOwner(ownerId))
                {
                    return true;
                }

                // A charging station without any owner is claimed by the drone
                // owner when running on the server.
                if (powerSource.GetOwner() == null
                    && IsExpectedTarget(powerSource, LogisticsJobType.Charge))
                {
                    ConnectionManager connectionManager = ConnectionManager.Instance;
                    if (connectionManager != null && connectionManager.IsServer)
                    {
                        powerSource.SetOwner(ownerId);
                        DTIOLog.Logistics(
                            "station-owner-recovered",
                            "station="
                                + powerSource.ToWorldPos()
                                + " owner="
                                + ownerId);
                    }

                    return true;
                }

                // Otherwise the station may serve drones of the station owner's party.
                return IsChargingStationPartyAuthorized(owner, powerSource.GetOwner());
            }

            TileEntityComposite composite = tile as TileEntityComposite;
            return composite != null && composite.Owner != null
                && composite.Owner.Equals(ownerId);
        }

        /// <summary>
        /// Succeeds only when the station owner's player entity can be resolved and belongs to the
        /// drone owner's party.
        /// </summary>
        private static bool IsChargingStationPartyAuthorized(
            EntityPlayer owner,
            PlatformUserIdentifierAbs stationOwnerId)
        {
            if (owner == null || owner.Party == null || stationOwnerId == null
                || GameManager.Instance == null)
            {
                return false;
            }

            PersistentPlayerList playerList = GameManager.Instance.GetPersistentPlayerList();
            EntityPlayer stationOwner = playerList != null
                ? playerList.GetEntityPlayerFromUserId(stationOwnerId)
                : null;
            return stationOwner != null && owner.Party.ContainsMember(stationOwner);
        }

        /// <summary>
        /// Looks for another drone with the same owner that is following, not paused, not in combat
        /// or service, and has a battery below full.
        /// </summary>
        private static bool HasAnotherDroneWaitingForCharge(
            World world,
            EntityPlayer owner,
            EntityDrone dockedDrone)
        {
            if (world == null || owner == null)
            {
                return false;
            }

            List<EntityDrone> candidates = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < candidates.Count; i++)
            {
                EntityDrone candidate = candidates[i];
                DTIODroneBatteryRuntime.DroneBatteryStatus battery;
                if (candidate == null || candidate == dockedDrone || candidate.IsDead()
                    || candidate.IsMarkedForUnload() || candidate.Owner != owner
                    || candidate.OrderState != EntityDrone.Orders.Follow
                    || DTIODroneAutoLootRuntime.IsInteractionPaused(candidate)
                    || HasCombatOrServiceConflict(candidate, owner)
                    || !DTIODroneBatteryRuntime.TryGetBatteryStatus(candidate, out battery)
                    || !battery.HasBattery || battery.Remaining + FullEpsilon >= battery.Capacity)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Attack or Heal state, a live attack target, or any enemy in range of either the owner or
        /// the drone blocks logistics work.
        /// </summary>
        private static bool HasCombatOrServiceConflict(EntityDrone drone, EntityPlayer owner)
        {
            EntityDrone.State state = drone.GetState();
            if (state == EntityDrone.State.Attack || state == EntityDrone.State.Heal)
            {
                return true;
            }

            EntityAlive attackTarget = drone.GetAttackTarget();
            if (attackTarget != null && !attackTarget.IsDead())
            {
                return true;
            }

            // Enemies near the owner or the drone also block logistics.
            return drone.GetNearestEnemyInRange(owner.position) != null
                || drone.GetNearestEnemyInRange(drone.position) != null;
        }

        private static bool HasUnloadableItems(EntityDrone drone)
        {
            return FindNextUnloadableSlot(drone, 0) >= 0;
        }

        /// <summary>
        /// Returns the first unlocked, non-empty, unprotected slot, searching from startIndex and
        /// wrapping around. With 10 slots and a start of 7 it checks 7, 8, 9, 0 through 6. Items
        /// with an empty name are skipped, and -1 means nothing is unloadable.
        /// </summary>
        private static int FindNextUnloadableSlot(EntityDrone drone, int startIndex)
        {
            if (drone == null || drone.bag == null)
            {
                return -1;
            }

            ItemStack[] slots = drone.bag.GetSlots();
            if (slots == null || slots.Length == 0)
            {
                return -1;
            }

            // The protected set is rebuilt on every call, so a change to the drone's mods takes
            // effect right away.
            HashSet<string> protectedNames = BuildProtectedItemNames(drone);
            // Clamping turns an out-of-range start into the last slot, so the search stays in
            // bounds.
            int start = Mathf.Clamp(startIndex, 0, slots.Length - 1);
            for (int offset = 0; offset < slots.Length; offset++)
            {
                int index = (start + offset) % slots.Length;
                if (IsBagSlotLocked(drone.bag, index))
                {
                    continue;
                }

                ItemStack stack = slots[index];
                if (stack == null || stack.IsEmpty())
                {
                    continue;
                }

                string itemName = GetItemName(stack);
                if (!string.IsNullOrEmpty(itemName) && !protectedNames.Contains(itemName))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// A locked-slot array that is missing or too short treats the slot as unlocked.
        /// </summary>
        private static bool IsBagSlotLocked(Bag bag, int slotIndex)
        {
            PackedBoolArray lockedSlots = bag != null ? bag.LockedSlots : null;
            return lockedSlots != null && slotIndex >= 0 && slotIndex < lockedSlots.Length
                && lockedSlots[slotIndex];
        }

        /// <summary>
        /// Combines the fixed protected names with every ammunition item name read from each of the
        /// drone item's mods, compared case-insensitively.
        /// </summary>
        private static HashSet<string> BuildProtectedItemNames(EntityDrone drone)
        {
            HashSet<string> protectedNames = new HashSet<string>(
                ProtectedItemNames,
                StringComparer.OrdinalIgnoreCase);

            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
            {
                return protectedNames;
            }

            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            if (mods == null)
            {
                return protectedNames;
            }

            List<string> ammoNames = new List<string>();
            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                if (mod == null)
                {
                    continue;
                }

                ammoNames.Clear();
                DTIODroneGunRuntime.ReadAmmoItems(mod, ammoNames);
                for (int j = 0; j < ammoNames.Count; j++)
                {
                    protectedNames.Add(ammoNames[j]);
                }
            }

            return protectedNames;
        }

        private static string GetItemName(ItemStack stack)
        {
            if (stack == null || stack.IsEmpty() || stack.itemValue == null
                || stack.itemValue.ItemClass == null)
            {
                return string.Empty;
            }

            return stack.itemValue.ItemClass.GetItemName();
        }

        /// <summary>
        /// Example: block (10, 60, -4) gives a charging dock at (10.5, 61.1, -3.5) and a warehouse
        /// dock at (10.5, 61.15, -3.5).
        /// </summary>
        private static Vector3 GetDockPosition(
            Vector3i blockPosition,
            LogisticsJobType type)
        {
            // Charging stations dock slightly lower than warehouses.
            float yOffset = type == LogisticsJobType.Charge ? 1.10f : 1.15f;

            return new Vector3(
                blockPosition.x + 0.5f,
                blockPosition.y + yOffset,
                blockPosition.z + 0.5f);
        }

        /// <summary>
        /// Ignores height, so a block above or below the owner still counts as in range.
        /// </summary>
        private static float HorizontalDistanceSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Writes the status into the drone item's metadata, which is what TryGetHudStatus and
        /// IsDroneReserved read.
        /// </summary>
        private static void SetStatus(EntityDrone drone, DroneLogisticsStatus status)
        {
            if (drone == null || drone.OriginalItemValue == null)
            {
                return;
            }

            int current;
            int next = (int)status;
            if (drone.OriginalItemValue.TryGetMetadata(StatusMetadataKey, out current)
                && current == next)
            {
                return;
            }

            // Persist and replicate only when the value changes.
            drone.OriginalItemValue.SetMetadata(StatusMetadataKey, next);
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData(128);
            DebugLog("status drone=" + drone.entityId + " value=" + status);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            ResetState();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ResetState();
        }

        /// <summary>
        /// Clears every job, reservation, timer and log-once set, so that no drone ids or block
        /// positions carry over into the next world.
        /// </summary>
        private static void ResetState()
        {
            Jobs.Clear();
            NextScanAtByDrone.Clear();
            NextChargeAllowedAtByDrone.Clear();
            NextChargeDiagnosticAtByDrone.Clear();
            UnloadConsumedForCurrentVisit.Clear();
            ChargingReservations.Clear();
            WarehouseReservations.Clear();
            StaleDroneIds.Clear();
            ChargeAuthorizationDeniedLogged.Clear();
            // Setting the timer to zero makes the first update after a reset run immediately.
            updateTimer = 0f;
        }

        /// <summary>
        /// Adds a fixed prefix and writes only when DebugLogEnabled is set. Logistics job start and
        /// clear lines are written separately through DTIOLog.Logistics in every case.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.DebugLog("[BaseLogistics] " + message);
            }
        }
    }
}

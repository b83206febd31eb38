/*
 * Wraps an externally registered drone weapon provider as a drone weapon, tracks drones, turrets
 * and loot containers in the current world, and raises hull-damage warnings for owned drones. The
 * adapter's Fire runs a fixed pipeline: provider preparation, runtime authorization, ammo
 * preparation and commit, authorized context creation, cooldown and pursuit notification, then
 * provider execution, with each rejection logged by stage. A provider exception or contract break
 * marks the adapter faulted, and that alone turns IsOperational false. The entity registry keeps
 * per-type lists in step with the attached world through its load and unload delegates, and clears
 * them when the world changes or shuts down. The hull alert runtime reads the registry's drone
 * list once per second on the server and keeps latched per-drone state so each warning is not
 * resent every scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Bridges a provider-created executor into the drone weapon base class and also answers
    /// targeting queries, deferring to the executor only when it implements the targeting
    /// interface.
    /// </summary>
    internal sealed class DTIOExternalDroneWeaponAdapter : DroneWeapons.Weapon, IDTIODroneCombatTargetingProfile
    {
        /// <summary>
        /// Floor returned by range queries when the adapter is not operational or the provider
        /// throws, and the lower clamp bound for provider-requested ranges.
        /// </summary>
        private const float MinimumTargetAcquisitionRange = 0.1f;
        private readonly DTIODroneWeaponRegistryEntryV1 registration;
        /// <summary>
        /// Own copy of the descriptor's ammo list, filled once in the constructor, so later changes
        /// to the descriptor's list do not reach ammo checks.
        /// </summary>
        private readonly List<string> compatibleAmmoItems = new List<string>();
        private IDTIODroneWeaponExecutorV1 executor;
        /// <summary>
        /// Pre-incremented per shot, so the first preparation id is 1.
        /// </summary>
        private long nextPreparationId;
        private bool initialized;
        /// <summary>
        /// Only ever set to true in this class, so once a fault is recorded the adapter stays
        /// non-operational.
        /// </summary>
        private bool faulted;
        private bool disposed;

        /// <summary>
        /// A null registration is tolerated; the identity properties then return empty strings or
        /// null and TryInitialize rejects the instance.
        /// </summary>
        internal DTIOExternalDroneWeaponAdapter(EntityAlive entity, DTIODroneWeaponRegistryEntryV1 registration)
            : base(entity)
        {
            this.registration = registration;
            if (registration != null && registration.Descriptor != null && registration.Descriptor.CompatibleAmmoItems != null)
            {
                for (int index = 0; index < registration.Descriptor.CompatibleAmmoItems.Count; index++)
                {
                    compatibleAmmoItems.Add(registration.Descriptor.CompatibleAmmoItems[index]);
                }
            }
        }

        internal string ProviderId
        {
            get { return registration == null ? string.Empty : registration.ProviderId; }
        }

        internal string WeaponTypeId
        {
            get { return registration == null ? string.Empty : registration.WeaponTypeId; }
        }

        internal DTIODroneWeaponDescriptorV1 Descriptor
        {
            get { return registration == null ? null : registration.Descriptor; }
        }

        internal string RegistrationFingerprint
        {
            get { return registration == null ? string.Empty : registration.Fingerprint; }
        }

        internal bool IsOperational
        {
            get { return initialized && !faulted && !disposed && executor != null; }
        }

        /// <summary>
        /// Runs once per instance: validates inputs, requires a drone entity, asks the factory for
        /// an executor, then initializes and equips the base weapon before marking itself
        /// initialized and tracked. A null executor fails without setting faulted, while any
        /// exception unequips, disposes the executor and sets faulted, which keeps IsOperational
        /// false for this instance.
        /// </summary>
        internal bool TryInitialize(ItemValue weaponModItem, out string diagnosticCode)
        {
            diagnosticCode = string.Empty;
            if (initialized || disposed || registration == null || registration.ProviderFactory == null ||
                weaponModItem == null || weaponModItem.ItemClass == null)
            {
                diagnosticCode = "invalid-instance-context";
                return false;
            }
            EntityDrone drone = entity as EntityDrone;
            if (drone == null)
            {
                diagnosticCode = "entity-not-drone";
                return false;
            }

            try
            {
                var context = new DTIOWeaponInstanceContextV1(
                    ProviderId,
                    WeaponTypeId,
                    drone.entityId,
                    drone.belongsPlayerId,
                    weaponModItem);
                executor = registration.ProviderFactory.Create(context);
                if (executor == null)
                {
                    diagnosticCode = "factory-returned-null";
                    return false;
                }
                // initialized is set only after Init and Equip succeed, so an exception from
                // either still lands in the catch and cleans up.
                Init();
                Equip(weaponModItem);
                initialized = true;
                DTIODroneGunRuntime.TrackExternalWeapon(this);
                return true;
            }
            catch (Exception ex)
            {
                diagnosticCode = "factory-exception:" + ex.GetType().Name;
                // Unequip only when the base already holds a mod item; its own exceptions are
                // swallowed so executor disposal still happens.
                if (modItem != null)
                {
                    try { Unequip(); } catch { }
                }
                DisposeExecutor();
                faulted = true;
                return false;
            }
        }

        /// <summary>
        /// Besides the base readiness check, requires a dry-run ammo preparation to succeed, so a
        /// drone without matching ammo does not report that it can fire.
        /// </summary>
        public override bool canFire()
        {
            EntityDrone drone = entity as EntityDrone;
            return IsOperational && drone != null && base.canFire() && HasSupportedAmmo(drone);
        }

        /// <summary>
        /// Runs only where there is no connection manager or it is the server. Preparation and
        /// authorization come before any ammo is taken, so their rejections cost nothing and,
        /// unless the provider throws, do not fault it. Once ammo is committed, a missing context,
        /// a null result, an exception or a pre-effect rejection faults the provider, since the
        /// spent ammo produced no valid shot.
        /// </summary>
        public override void Fire(EntityAlive targetEntity)
        {
            EntityDrone drone = entity as EntityDrone;
            var network = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if ((network != null && !network.IsServer) ||
                !IsOperational || drone == null || targetEntity == null ||
                targetEntity.IsDead() || !base.canFire())
            {
                return;
            }

            // The target's chest position is the aim point handed to the provider.
            Vector3 targetPosition = targetEntity.getChestPosition();
            var preparation = new DTIOShotPreparationContextV1(
                NextPreparationId(),
                ProviderId,
                WeaponTypeId,
                drone.entityId,
                drone.belongsPlayerId,
                targetEntity.entityId,
                drone.position,
                targetPosition,
                modItem);
            string rejection;
            try
            {
                if (!executor.TryPrepare(preparation, out rejection))
                {
                    LogRejected("prepare", rejection);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only an exception faults the provider here; an ordinary false from TryPrepare is
                // just logged.
                FaultProvider();
                LogRejected("prepare-exception", ex.GetType().Name);
                return;
            }

            DTIODroneExternalShotAuthorization authorization;
            if (!DTIODroneGunRuntime.TryAuthorizeExternalShot(drone, this, targetEntity, out authorization, out rejection))
            {
                LogRejected("authorization", rejection);
                return;
            }

            DTIOCompatibleAmmoPreparation ammoPreparation;
            // Uses the adapter's copied ammo list and the descriptor's exact cost; the same call
            // backs HasSupportedAmmo, so canFire and Fire agree on availability.
            if (!DTIODroneVirtualStoreRuntime.TryPrepareCompatibleAmmo(
                    drone, compatibleAmmoItems, Descriptor.ExactAmmoCost, out ammoPreparation))
            {
                LogRejected("ammo-prepare", "unavailable");
                return;
            }
            DTIOVirtualStoreCommitResult ammoCommit =
                DTIODroneVirtualStoreRuntime.CommitCompatibleAmmo(drone, ammoPreparation, true);
            if (!ammoCommit.Committed)
            {
                LogRejected("ammo-commit", ammoCommit.Status.ToString());
                return;
            }

            DTIOAuthorizedShotContextV1 context =
                DTIODroneGunRuntime.CreateAuthorizedExternalShotContext(
                    this, authorization, ammoCommit, ammoPreparation.PayloadItem);
            if (context == null)
            {
                FaultProvider();
                LogRejected("context", "creation-failed-after-ammo-commit");
                return;
            }

            // Target, cooldown and pursuit notice are applied before execution, so the cooldown
            // holds even if the executor then throws or fails.
            target = targetEntity;
            RefreshCooldown();
            DTIODronePursuitExecutor.NotifyCombatShotCommitted(drone, targetEntity);
            try
            {
                DTIOWeaponExecutionResultV1 result = executor.ExecuteAuthorized(context);
                if (result == null)
                {
                    FaultProvider();
                    LogRejected("execution", "null-result-after-ammo-commit");
                }
                else if (result.Status == DTIODroneWeaponExecutionStatusV1.RejectedBeforeIrreversibleEffect)
                {
                    FaultProvider();
                    LogRejected("execution-contract", result.DiagnosticCode);
                }
                else if (result.Status == DTIODroneWeaponExecutionStatusV1.CommittedExecutionFailed)
                {
                    LogRejected("execution-committed-failure", result.DiagnosticCode);
                }
            }
            catch (Exception ex)
            {
                FaultProvider();
                LogRejected("execution-exception", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Dry-run check: the preparation result is discarded and nothing is committed.
        /// </summary>
        internal bool HasSupportedAmmo(EntityDrone drone)
        {
            if (!IsOperational || Descriptor == null || drone == null)
            {
                return false;
            }
            DTIOCompatibleAmmoPreparation ignored;
            return DTIODroneVirtualStoreRuntime.TryPrepareCompatibleAmmo(
                drone, compatibleAmmoItems, Descriptor.ExactAmmoCost, out ignored);
        }

        /// <summary>
        /// Returns the floor when not operational, the base range when the executor has no
        /// targeting interface, and otherwise the provider's value clamped to [0.1, max(0.1,
        /// Range)]. With Range 30, a request of 50 gives 30 and a request of 0 gives 0.1; with
        /// Range 0 every request gives 0.1.
        /// </summary>
        public float GetTargetAcquisitionRange(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            if (!IsOperational)
            {
                return MinimumTargetAcquisitionRange;
            }
            var profile = executor as IDTIODroneWeaponTargetingV1;
            if (profile == null)
            {
                return base.Range;
            }
            try
            {
                // No target exists yet, so the context carries target id -1 and a zero target
                // position; a missing drone likewise becomes ids of -1 and the origin.
                var context = new DTIOWeaponTargetingContextV1(
                    drone != null ? drone.entityId : -1,
                    drone != null ? drone.belongsPlayerId : -1,
                    -1,
                    drone != null ? drone.position : Vector3.zero,
                    Vector3.zero,
                    base.Range);
                float requested = profile.GetTargetAcquisitionRange(context);
                return Mathf.Clamp(requested, MinimumTargetAcquisitionRange,
                    Mathf.Max(MinimumTargetAcquisitionRange, base.Range));
            }
            catch
            {
                FaultProvider();
                return MinimumTargetAcquisitionRange;
            }
        }

        /// <summary>
        /// Without a targeting interface any non-null target is accepted; a throwing provider is
        /// faulted and the target refused.
        /// </summary>
        public bool CanAcquireTarget(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive targetEntity)
        {
            if (!IsOperational || targetEntity == null)
            {
                return false;
            }
            var profile = executor as IDTIODroneWeaponTargetingV1;
            if (profile == null)
            {
                return true;
            }
            try
            {
                var context = new DTIOWeaponTargetingContextV1(
                    drone != null ? drone.entityId : -1,
                    drone != null ? drone.belongsPlayerId : -1,
                    targetEntity.entityId,
                    drone != null ? drone.position : Vector3.zero,
                    targetEntity.getChestPosition(),
                    base.Range);
                return profile.CanAcquireTarget(context);
            }
            catch
            {
                FaultProvider();
                return false;
            }
        }

        /// <summary>
        /// A no-op before initialization or after disposal. A throwing Cancel sets faulted directly
        /// rather than through FaultProvider, which itself calls Cancel.
        /// </summary>
        internal void Cancel(DTIODroneWeaponLifecycleReasonV1 reason)
        {
            if (!initialized || disposed || executor == null)
            {
                return;
            }
            try
            {
                executor.Cancel(reason);
            }
            catch
            {
                faulted = true;
            }
        }

        /// <summary>
        /// Idempotent. Cancel runs before disposed is set because Cancel returns early once
        /// disposed is true; the executor is then disposed and the adapter untracked.
        /// </summary>
        internal void Shutdown(DTIODroneWeaponLifecycleReasonV1 reason)
        {
            if (disposed)
            {
                return;
            }
            Cancel(reason);
            disposed = true;
            DisposeExecutor();
            DTIODroneGunRuntime.UntrackExternalWeapon(this);
        }

        /// <summary>
        /// One-shot: the flag is set before Cancel so a throwing Cancel cannot re-enter. The
        /// executor is kept until Shutdown disposes it.
        /// </summary>
        private void FaultProvider()
        {
            if (faulted || disposed)
            {
                return;
            }
            faulted = true;
            Cancel(DTIODroneWeaponLifecycleReasonV1.ProviderFaulted);
        }

        private long NextPreparationId()
        {
            return ++nextPreparationId;
        }

        /// <summary>
        /// The first string combines provider, weapon type, stage and code into a key; the second
        /// is the readable message. A null stage or code becomes empty.
        /// </summary>
        private void LogRejected(string stage, string diagnosticCode)
        {
            DTIODroneGunRuntime.LogExternalWeaponDiagnostic(
                "shot:" + ProviderId + ":" + WeaponTypeId + ":" + (stage ?? string.Empty) + ":" +
                    (diagnosticCode ?? string.Empty),
                "External weapon shot rejected provider=" + ProviderId +
                " id=" + WeaponTypeId +
                " stage=" + (stage ?? string.Empty) +
                " reason=" + (diagnosticCode ?? string.Empty) + ".");
        }

        /// <summary>
        /// The field is cleared before Dispose so IsOperational turns false even if Dispose throws;
        /// Dispose exceptions are swallowed.
        /// </summary>
        private void DisposeExecutor()
        {
            IDTIODroneWeaponExecutorV1 current = executor;
            executor = null;
            if (current == null)
            {
                return;
            }
            try
            {
                current.Dispose();
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// Per-type lists are rebuilt from the world's entity list on attach, then kept current by load
    /// and unload callbacks. The getters return the registry's own list instances, not copies.
    /// </summary>
    internal static class DTIOWorldEntityRegistry
    {
        private static readonly List<EntityDrone> Drones = new List<EntityDrone>(8);
        private static readonly List<EntityTurret> Turrets = new List<EntityTurret>(16);
        private static readonly List<EntityLootContainer> LootContainers = new List<EntityLootContainer>(32);
        /// <summary>
        /// Holds both drones and turrets; its own id set keeps entries unique.
        /// </summary>
        private static readonly List<Entity> DroneAndTurretSources = new List<Entity>(24);
        /// <summary>
        /// Id sets keep each list free of duplicates and let removal skip the list scan when an id
        /// was never added.
        /// </summary>
        private static readonly HashSet<int> DroneIds = new HashSet<int>();
        private static readonly HashSet<int> TurretIds = new HashSet<int>();
        private static readonly HashSet<int> LootContainerIds = new HashSet<int>();
        private static readonly HashSet<int> SourceIds = new HashSet<int>();
        private static bool registered;
        private static World attachedWorld;

        /// <summary>
        /// Idempotent, so repeated calls do not register the handlers twice.
        /// </summary>
        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// Each getter attaches to the given world first, so a query with a different world clears
        /// and reseeds every list before returning.
        /// </summary>
        internal static List<EntityDrone> GetDrones(World world)
        {
            EnsureAttached(world);
            return Drones;
        }

        internal static List<EntityTurret> GetTurrets(World world)
        {
            EnsureAttached(world);
            return Turrets;
        }

        internal static List<EntityLootContainer> GetLootContainers(World world)
        {
            EnsureAttached(world);
            return LootContainers;
        }

        internal static List<Entity> GetDroneAndTurretSources(World world)
        {
            EnsureAttached(world);
            return DroneAndTurretSources;
        }

        /// <summary>
        /// Follows the game's current world every update; a null world detaches and leaves the
        /// lists empty.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            EnsureAttached(GameManager.Instance != null ? GameManager.Instance.World : null);
        }

        /// <summary>
        /// The same world reference returns at once. Otherwise Detach unsubscribes and clears
        /// everything, then the new world's delegates are hooked and its existing entities seeded;
        /// the id sets absorb any entity seen by both paths.
        /// </summary>
        private static void EnsureAttached(World world)
        {
            if (ReferenceEquals(world, attachedWorld))
            {
                return;
            }
            Detach();
            if (world == null)
            {
                return;
            }

            attachedWorld = world;
            attachedWorld.EntityLoadedDelegates += OnEntityLoaded;
            attachedWorld.EntityUnloadedDelegates += OnEntityUnloaded;
            if (attachedWorld.Entities == null || attachedWorld.Entities.list == null)
            {
                return;
            }
            List<Entity> entities = attachedWorld.Entities.list;
            for (int index = 0; index < entities.Count; index++)
            {
                AddEntity(entities[index]);
            }
        }

        private static void OnEntityLoaded(Entity entity)
        {
            AddEntity(entity);
        }

        private static void OnEntityUnloaded(Entity entity, EnumRemoveEntityReason reason)
        {
            RemoveEntity(entity);
        }

        /// <summary>
        /// Checked in order drone, turret, loot container, returning at the first match. AddSource
        /// runs even when the id was already present, relying on its own set to avoid a duplicate.
        /// </summary>
        private static void AddEntity(Entity entity)
        {
            if (entity == null)
            {
                return;
            }
            var drone = entity as EntityDrone;
            if (drone != null)
            {
                if (DroneIds.Add(drone.entityId))
                {
                    Drones.Add(drone);
                }
                AddSource(drone);
                return;
            }
            var turret = entity as EntityTurret;
            if (turret != null)
            {
                if (TurretIds.Add(turret.entityId))
                {
                    Turrets.Add(turret);
                }
                AddSource(turret);
                return;
            }
            var container = entity as EntityLootContainer;
            if (container != null && LootContainerIds.Add(container.entityId))
            {
                LootContainers.Add(container);
            }
        }

        private static void AddSource(Entity source)
        {
            if (source != null && SourceIds.Add(source.entityId))
            {
                DroneAndTurretSources.Add(source);
            }
        }

        /// <summary>
        /// Dispatches on runtime type just like AddEntity, so drones and turrets leave both their
        /// own list and the combined source list.
        /// </summary>
        private static void RemoveEntity(Entity entity)
        {
            if (entity == null)
            {
                return;
            }
            int entityId = entity.entityId;
            if (entity is EntityDrone)
            {
                RemoveById(Drones, DroneIds, entityId);
                RemoveById(DroneAndTurretSources, SourceIds, entityId);
            }
            else if (entity is EntityTurret)
            {
                RemoveById(Turrets, TurretIds, entityId);
                RemoveById(DroneAndTurretSources, SourceIds, entityId);
            }
            else if (entity is EntityLootContainer)
            {
                RemoveById(LootContainers, LootContainerIds, entityId);
            }
        }

        /// <summary>
        /// The id set is checked first, so an unknown id never scans the list. The scan runs from
        /// the end, drops null entries it passes and stops at the first matching id.
        /// </summary>
        private static void RemoveById<T>(List<T> entities, HashSet<int> ids, int entityId)
            where T : Entity
        {
            if (!ids.Remove(entityId))
            {
                return;
            }
            for (int index = entities.Count - 1; index >= 0; index--)
            {
                T current = entities[index];
                if (current == null)
                {
                    entities.RemoveAt(index);
                    continue;
                }
                if (current.entityId == entityId)
                {
                    entities.RemoveAt(index);
                    return;
                }
            }
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Detach();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Detach();
        }

        /// <summary>
        /// Clears every list and set even when no world was attached, so a shutdown always leaves
        /// the registry empty.
        /// </summary>
        private static void Detach()
        {
            if (attachedWorld != null)
            {
                attachedWorld.EntityLoadedDelegates -= OnEntityLoaded;
                attachedWorld.EntityUnloadedDelegates -= OnEntityUnloaded;
                attachedWorld = null;
            }
            Drones.Clear();
            Turrets.Clear();
            LootContainers.Clear();
            DroneAndTurretSources.Clear();
            DroneIds.Clear();
            TurretIds.Clear();
            LootContainerIds.Clear();
            SourceIds.Clear();
        }
    }

    /// <summary>
    /// Per-drone latched state suppresses repeats: a low warning is sent once per dip below 20%,
    /// and a critical warning at most every 20 seconds while at or below 5%.
    /// </summary>
    internal static class DTIODroneConditionAlertRuntime
    {
        private struct HullAlertState
        {
            public bool BelowTwentyPercentLatched;
            public bool AtOrBelowFivePercent;
            public float NextCriticalAlertAt;
        }

        /// <summary>
        /// Scans are throttled by Time.time to once per interval.
        /// </summary>
        private const float HealthScanIntervalSeconds = 1.0f;
        private const float CriticalHealthRepeatSeconds = 20.0f;
        private const float LowHealthThreshold = 0.20f;
        private const float CriticalHealthThreshold = 0.05f;
        private static readonly Dictionary<int, HullAlertState> HullStates =
            new Dictionary<int, HullAlertState>();
        /// <summary>
        /// Scratch collections reused across scans to avoid per-scan allocation.
        /// </summary>
        private static readonly HashSet<int> SeenDroneIds = new HashSet<int>();
        private static readonly List<int> StaleDroneIds = new List<int>();
        private static bool registered;
        private static float nextHealthScanAt;

        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// The next scan time is advanced before the server check, so clients also return early
        /// after one check per interval.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            float now = Time.time;
            if (now < nextHealthScanAt)
            {
                return;
            }
            nextHealthScanAt = now + HealthScanIntervalSeconds;

            ConnectionManager network = SingletonMonoBehaviour<ConnectionManager>.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (network == null || !network.IsServer || world == null)
            {
                return;
            }

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            SeenDroneIds.Clear();
            for (int index = 0; index < drones.Count; index++)
            {
                EntityDrone drone = drones[index];
                EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
                // Only drones whose owner is a player they belong to are evaluated; others are not
                // marked as seen.
                if (drone == null || owner == null || !drone.belongsToPlayerId(owner.entityId))
                {
                    continue;
                }
                int maxHealth = drone.GetMaxHealth();
                // A non-positive max health drops any state and skips the drone, which also avoids
                // dividing by zero below.
                if (maxHealth <= 0)
                {
                    HullStates.Remove(drone.entityId);
                    continue;
                }
                SeenDroneIds.Add(drone.entityId);
                EvaluateHullHealth(drone, owner, maxHealth, now);
            }

            // State for drones not seen this scan is pruned after the loop, since removing entries
            // while enumerating the dictionary would throw; a drone that later returns low starts
            // fresh and alerts again.
            StaleDroneIds.Clear();
            foreach (KeyValuePair<int, HullAlertState> entry in HullStates)
            {
                if (!SeenDroneIds.Contains(entry.Key))
                {
                    StaleDroneIds.Add(entry.Key);
                }
            }
            for (int index = 0; index < StaleDroneIds.Count; index++)
            {
                HullStates.Remove(StaleDroneIds[index]);
            }
        }

        /// <summary>
        /// Example with max health 400: health 50 gives ratio 0.125, below 20%, so the first scan
        /// sends a low warning and latches it. Health 10 gives 0.025, critical, sent because the
        /// critical flag was clear, with a repeat 20 seconds later. Back at 50 the low branch finds
        /// the latch set and stays silent. At 80 the ratio is 0.20, the state is removed, and the
        /// next drop alerts again.
        /// </summary>
        private static void EvaluateHullHealth(EntityDrone drone, EntityPlayer owner, int maxHealth, float now)
        {
            int health = Mathf.Clamp(drone.Health, 0, maxHealth);
            float ratio = Mathf.Clamp01((float)health / (float)maxHealth);
            if (ratio >= LowHealthThreshold)
            {
                HullStates.Remove(drone.entityId);
                return;
            }

            HullAlertState state;
            bool hadState = HullStates.TryGetValue(drone.entityId, out state);
            bool critical = ratio <= CriticalHealthThreshold;
            bool shouldSend;
            string key;
            if (critical)
            {
                // Critical sends on first entry into the band or when the repeat time has passed;
                // the repeat time moves only when a message is actually sent.
                shouldSend = !hadState || !state.AtOrBelowFivePercent || now >= state.NextCriticalAlertAt;
                state.BelowTwentyPercentLatched = true;
                state.AtOrBelowFivePercent = true;
                if (shouldSend)
                {
                    state.NextCriticalAlertAt = now + CriticalHealthRepeatSeconds;
                }
                key = "dtioDroneHullCriticalWarning";
            }
            else
            {
                shouldSend = !hadState || !state.BelowTwentyPercentLatched;
                state.BelowTwentyPercentLatched = true;
                state.AtOrBelowFivePercent = false;
                state.NextCriticalAlertAt = 0.0f;
                key = "dtioDroneHullLowWarning";
            }

            HullStates[drone.entityId] = state;
            if (!shouldSend)
            {
                return;
            }

            // Percent is floored, so a ratio of 0.125 reports 12.
            int percent = Mathf.Clamp(Mathf.FloorToInt(ratio * 100.0f), 0, 100);
            DTIODroneAutoLootRuntime.SendRuntimeCriticalHudMessage(
                drone,
                owner,
                key,
                health.ToString(CultureInfo.InvariantCulture) + "/" + maxHealth.ToString(CultureInfo.InvariantCulture),
                percent);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Reset();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Reset();
        }

        /// <summary>
        /// Scan time goes back to zero so the next world scans on its first update.
        /// </summary>
        private static void Reset()
        {
            HullStates.Clear();
            SeenDroneIds.Clear();
            StaleDroneIds.Clear();
            nextHealthScanAt = 0.0f;
        }
    }
}

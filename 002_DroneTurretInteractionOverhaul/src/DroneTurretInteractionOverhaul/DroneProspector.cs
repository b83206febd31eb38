/*
 * Runs a drone "prospector" module with two effects. The first is a per-player check, cached
 * briefly, of whether the player owns a charged drone with the module installed; when a container
 * is opened, a player with an active prospector gets a chance at a coin stack. The second runs on
 * each client: every half second it scans the local player's active fetch and treasure quest
 * objectives, draws pulsing gold holograms over up to four target containers, and reports the
 * state to the server as a lease. While a lease stays renewed, the server drains the drone's
 * battery. Game updates drive both halves, and world or game shutdown resets all shared static
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneProspectorRuntime
    {
        public const string ModuleItemName = "modDTIODroneProspectorModule";
        public const string ModuleProperty = "DTIODroneProspectorModule";

        private const float SearchTimeMultiplier = 0.7f;
        private const float LootStageMultiplier = 1.3f;
        private const float CoinChance = 0.1f;
        private const int CoinReward = 100;
        private const float QuestDrainFraction = 0.03f;
        private const float QuestDrainInterval = 15f;
        private const float QuestLeaseLifetime = 7f;
        private const float QuestHeartbeatInterval = 5f;
        private const float QuestScanInterval = 0.5f;
        private const float ActiveCacheLifetime = 0.25f;
        private const int MaximumHighlights = 4;
        private const string HologramBundleName = "dtio_prospector_hologram.unity3d";
        /// <summary>
        /// Guards Register so the three event handlers are added only once, however many times
        /// Register is called.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Per-entity cache of the last prospector lookup, keyed by entityId. Each entry is trusted
        /// for ActiveCacheLifetime (0.25 s), which keeps frequent callers from walking every drone
        /// on each call.
        /// </summary>
        private static readonly Dictionary<int, ActiveCacheEntry> ActiveCache = new Dictionary<int, ActiveCacheEntry>();
        /// <summary>
        /// Server-side quest drain leases keyed by player entityId. An entry lives only while the
        /// client keeps renewing it within QuestLeaseLifetime.
        /// </summary>
        private static readonly Dictionary<int, QuestDrainLease> QuestLeases = new Dictionary<int, QuestDrainLease>();
        /// <summary>
        /// Client-side holograms keyed by block position. Every entry's renderers share the single
        /// highlightMaterial.
        /// </summary>
        private static readonly Dictionary<Vector3i, HighlightInstance> Highlights = new Dictionary<Vector3i, HighlightInstance>();
        /// <summary>
        /// The scratch lists and set below are cleared and refilled on each pass instead of being
        /// allocated per frame. The lease lists are also needed because QuestLeases cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<int> ExpiredPlayers = new List<int>();
        private static readonly List<QuestLeaseUpdate> QuestLeaseUpdates = new List<QuestLeaseUpdate>();
        private static readonly List<Vector3i> ExpiredHighlights = new List<Vector3i>();
        /// <summary>
        /// Pre-sized to MaximumHighlights, because CollectQuestTargets stops adding once that count
        /// is reached.
        /// </summary>
        private static readonly List<QuestHighlightTarget> QuestTargets = new List<QuestHighlightTarget>(MaximumHighlights);
        private static readonly HashSet<Vector3i> TargetPositions = new HashSet<Vector3i>();
        /// <summary>
        /// Time.time of the next allowed client quest scan. Zero makes the first update scan at
        /// once.
        /// </summary>
        private static float nextQuestScanAt;
        private static float nextQuestHeartbeatAt;
        /// <summary>
        /// The last quest state sent to the server. A new message goes out only when this state or
        /// lastQuestDroneId changes, or when a heartbeat is due. The drone id uses -1 for no drone.
        /// </summary>
        private static bool lastQuestActive;
        private static int lastQuestDroneId = -1;
        private static Material highlightMaterial;
        private static AssetBundle highlightBundle;
        /// <summary>
        /// Set once the asset bundle has been tried, so a missing or failed bundle is not searched
        /// for and loaded again on every highlight until Reset clears it.
        /// </summary>
        private static bool highlightMaterialLoadAttempted;

        /// <summary>
        /// Hooks the per-frame update and both shutdown events. The shutdown handlers call Reset,
        /// so holograms, leases and loaded assets do not outlive the world.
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
        }

        /// <summary>
        /// Returns whether the entity owns a live prospector drone that has charge. A result is
        /// reused for 0.25 s per entity; for example, a query at t=10.0 is answered from cache up
        /// to t=10.25 and recomputed after that. It returns false without caching when the runtime
        /// is disabled or no world exists.
        /// </summary>
        public static bool IsProspectorActive(EntityAlive entity)
        {
            if (!DTIOEnvironment.RuntimeEnabled || entity == null ||
                GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return false;
            }

            ActiveCacheEntry cached;
            if (ActiveCache.TryGetValue(entity.entityId, out cached) &&
                Time.time <= cached.ExpiresAt)
            {
                return cached.Active;
            }

            EntityDrone selected;
            bool active = TryFindProspectorDrone(GameManager.Instance.World, entity.entityId, out selected);
            ActiveCache[entity.entityId] = new ActiveCacheEntry
            {
                Active = active,
                DroneEntityId = active ? selected.entityId : -1,
                ExpiresAt = Time.time + ActiveCacheLifetime
            };
            return active;
        }

        /// <summary>
        /// Server handler for a player's quest-state report. The sender must resolve to an
        /// EntityPlayer, and an inactive report removes that player's lease. An active report must
        /// name a charged prospector drone owned by the sender; otherwise it is ignored.
        /// </summary>
        internal static void ApplyQuestLeaseOnServer(
            int senderEntityId,
            int requestedDroneEntityId,
            bool active)
        {
            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            if (world == null ||
                !(world.GetEntity(senderEntityId) is EntityPlayer))
            {
                return;
            }

            if (!active)
            {
                QuestLeases.Remove(senderEntityId);
                return;
            }

            EntityDrone drone = world.GetEntity(
                requestedDroneEntityId) as EntityDrone;
            if (!IsValidOwnedProspectorDrone(drone, senderEntityId, true))
            {
                return;
            }

            QuestDrainLease lease;
            // A new lease is created only when none exists or the drone changed, with its first
            // drain 15 s out. A renewal keeps the existing NextDrainAt, so heartbeats every 5 s do
            // not keep pushing the drain back.
            if (!QuestLeases.TryGetValue(senderEntityId, out lease) ||
                lease.DroneEntityId != drone.entityId)
            {
                lease = new QuestDrainLease
                {
                    DroneEntityId = drone.entityId,
                    NextDrainAt = Time.time + QuestDrainInterval
                };
            }

            // Each report extends the lease by 7 s. With the client heartbeat at 5 s, a report at
            // t=100 keeps the lease alive until t=107, and the next heartbeat is due around t=105,
            // leaving a 2 s margin.
            lease.ExpiresAt = Time.time + QuestLeaseLifetime;
            // QuestDrainLease is a struct, so the modified copy must be written back to the
            // dictionary.
            QuestLeases[senderEntityId] = lease;
        }

        /// <summary>
        /// Grants a coin reward on the machine of the local player it names. Any count other than
        /// CoinReward (100), or a player id that is not the local player, is ignored. When the
        /// inventory add returns false and the stack still holds items, the rest is dropped at the
        /// player's position. The tooltip is shown either way.
        /// </summary>
        internal static void ApplyCoinPackage(int playerEntityId, int count)
        {
            EntityPlayerLocal player = GetLocalPlayer();
            if (player == null ||
                player.entityId != playerEntityId ||
                count != CoinReward)
            {
                return;
            }

            ItemValue coin = ItemClass.GetItem("casinoCoin", false);
            if (coin == null || coin.IsEmpty() ||
                player.PlayerUI == null ||
                player.PlayerUI.xui == null ||
                player.PlayerUI.xui.PlayerInventory == null)
            {
                return;
            }

            ItemStack stack = new ItemStack(coin, count);
            if (!player.PlayerUI.xui.PlayerInventory.AddItem(stack, false) &&
                stack.count > 0 &&
                player.world != null &&
                player.world.gameManager != null)
            {
                player.world.gameManager.ItemDropServer(
                    stack,
                    player.GetPosition(),
                    Vector3.zero,
                    -1,
                    60f,
                    false);
            }

            GameManager.ShowTooltip(
                player,
                DTIOLocalization.Format("dtioHudProspectorCoins", count),
                false,
                false,
                0f);
        }

        /// <summary>
        /// Called with the loot manager and the id of whoever opened a container. A player with an
        /// active prospector wins when RandomFloat is at or below CoinChance: a roll of 0.07 awards
        /// coins, and a roll of 0.42 does not. Failures are logged rather than thrown, so they
        /// cannot interrupt the caller.
        /// </summary>
        internal static void TryRollCoinReward(LootManager lootManager, int openerEntityId)
        {
            try
            {
                if (lootManager == null || lootManager.Random == null ||
                    GameManager.Instance == null ||
                    GameManager.Instance.World == null)
                {
                    return;
                }

                EntityPlayer player = GameManager.Instance.World.GetEntity(openerEntityId)
                    as EntityPlayer;
                if (player == null || !IsProspectorActive(player) ||
                    lootManager.Random.RandomFloat > CoinChance)
                {
                    return;
                }

                ConnectionManager connectionManager =
                    SingletonMonoBehaviour<ConnectionManager>.Instance;
                // A local player (single player or the host) gets the coins directly. For a remote
                // player, the server sends a package to that player's entityId, carrying the count
                // as an invariant-culture string such as "100". A non-server client does neither.
                if (player is EntityPlayerLocal)
                {
                    ApplyCoinPackage(player.entityId, CoinReward);
                }
                else if (connectionManager != null && connectionManager.IsServer)
                {
                    DTIODroneAutoLootRuntime.EnsureNetPackageRegistered();
                    connectionManager.SendPackage(
                        NetPackageManager
                            .GetPackage<NetPackageDTIODroneAutoLoot>()
                            .SetupState(
                                DTIODroneAutoLootMessageType.ProspectorCoins,
                                player.entityId,
                                -1,
                                false,
                                CoinReward.ToString(CultureInfo.InvariantCulture)),
                        false,
                        player.entityId,
                        -1,
                        -1,
                        null,
                        192,
                        false);
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Out("[DTIO Prospector] coin award failed: " + ex.Message);
            }
        }

        /// <summary>
        /// On a listen host both branches run. A dedicated server only drains leases, and a pure
        /// client only scans and animates.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!DTIOEnvironment.RuntimeEnabled ||
                GameManager.Instance == null ||
                GameManager.Instance.World == null)
            {
                return;
            }

            ConnectionManager connectionManager =
                SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer)
            {
                UpdateServerQuestLeases(GameManager.Instance.World);
            }

            if (!GameManager.IsDedicatedServer)
            {
                UpdateLocalQuestState(GameManager.Instance.World, connectionManager);
                AnimateHighlights();
            }
        }

        /// <summary>
        /// Walks every lease once. A lease is dropped if it expired, its drone is no longer a
        /// charged owned prospector, the drain fails, or the battery has no charge after draining.
        /// A due lease drains QuestDrainFraction of capacity and is rescheduled 15 s later.
        /// </summary>
        private static void UpdateServerQuestLeases(World world)
        {
            if (QuestLeases.Count == 0)
            {
                return;
            }

            float now = Time.time;
            ExpiredPlayers.Clear();
            QuestLeaseUpdates.Clear();
            foreach (KeyValuePair<int, QuestDrainLease> pair in QuestLeases)
            {
                QuestDrainLease lease = pair.Value;
                EntityDrone drone = world.GetEntity(lease.DroneEntityId) as EntityDrone;
                if (now > lease.ExpiresAt ||
                    !IsValidOwnedProspectorDrone(drone, pair.Key, true))
                {
                    ExpiredPlayers.Add(pair.Key);
                    continue;
                }

                if (now < lease.NextDrainAt)
                {
                    continue;
                }

                float consumed;
                if (!DTIODroneBatteryRuntime.TryConsumeCapacityPercent(
                    drone,
                    QuestDrainFraction,
                    true,
                    out consumed))
                {
                    ExpiredPlayers.Add(pair.Key);
                    continue;
                }

                // This changes only the local struct copy. The copy is stored in QuestLeaseUpdates
                // and written back after enumeration ends.
                lease.NextDrainAt = now + QuestDrainInterval;
                QuestLeaseUpdates.Add(new QuestLeaseUpdate
                {
                    PlayerEntityId = pair.Key,
                    Lease = lease
                });

                DTIODroneBatteryRuntime.DroneBatteryStatus status;
                // A successful drain can still empty the battery. The player is then listed both
                // as updated and as expired, and because removals run after updates, the lease
                // ends up removed.
                if (!DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out status) ||
                    !status.HasCharge)
                {
                    ExpiredPlayers.Add(pair.Key);
                }
            }

            for (int i = 0; i < QuestLeaseUpdates.Count; i++)
            {
                QuestLeaseUpdate update = QuestLeaseUpdates[i];
                QuestLeases[update.PlayerEntityId] = update.Lease;
            }

            for (int i = 0; i < ExpiredPlayers.Count; i++)
            {
                QuestLeases.Remove(ExpiredPlayers[i]);
            }
        }

        /// <summary>
        /// Runs at most every QuestScanInterval (0.5 s). It looks up the player's prospector drone,
        /// then counts quest state as active only when that drone exists and at least one quest
        /// target was found. A message is sent when the active flag or drone id changes, or every 5
        /// s while active. The highlight refresh runs on every scan.
        /// </summary>
        private static void UpdateLocalQuestState(World world, ConnectionManager connectionManager)
        {
            float now = Time.time;
            if (now < nextQuestScanAt)
            {
                return;
            }

            nextQuestScanAt = now + QuestScanInterval;
            EntityPlayerLocal player = GetLocalPlayer();
            EntityDrone drone = null;
            bool activeDrone = player != null &&
                TryFindProspectorDrone(world, player.entityId, out drone);
            if (!activeDrone)
            {
                // Forces drone back to null when no drone qualifies, so droneEntityId below
                // becomes -1 instead of depending on the out value.
                drone = null;
            }

            QuestTargets.Clear();
            bool active = activeDrone && CollectQuestTargets(player, world, QuestTargets);
            int droneEntityId = activeDrone ? drone.entityId : -1;
            if (active != lastQuestActive ||
                droneEntityId != lastQuestDroneId ||
                (active && now >= nextQuestHeartbeatAt))
            {
                SendQuestLease(player, droneEntityId, active, connectionManager);
                nextQuestHeartbeatAt = now + QuestHeartbeatInterval;
                lastQuestActive = active;
                lastQuestDroneId = droneEntityId;
            }

            // Passing null when inactive makes RefreshHighlights remove every existing hologram.
            RefreshHighlights(active ? QuestTargets : null);
        }

        /// <summary>
        /// On a server (including a listen host) the lease is applied in-process. A client sends a
        /// ProspectorQuestState package to the server. Nothing is sent without a player or a
        /// connection manager.
        /// </summary>
        private static void SendQuestLease(
            EntityPlayerLocal player,
            int droneEntityId,
            bool active,
            ConnectionManager connectionManager)
        {
            if (player == null)
            {
                return;
            }

            if (connectionManager != null && connectionManager.IsServer)
            {
                ApplyQuestLeaseOnServer(player.entityId, droneEntityId, active);
                return;
            }

            if (connectionManager == null)
            {
                return;
            }

            DTIODroneAutoLootRuntime.EnsureNetPackageRegistered();
            connectionManager.SendToServer(
                NetPackageManager
                    .GetPackage<NetPackageDTIODroneAutoLoot>()
                    .SetupState(
                        DTIODroneAutoLootMessageType.ProspectorQuestState,
                        player.entityId,
                        droneEntityId,
                        active,
                        string.Empty),
                false);
        }

        /// <summary>
        /// Fills targets from in-progress quests in journal order, stopping at MaximumHighlights
        /// (4) across all quests. Objectives are skipped if they are complete, or if their Phase is
        /// neither 0 nor the quest's current phase. Returns true only if at least one target was
        /// added.
        /// </summary>
        private static bool CollectQuestTargets(
            EntityPlayerLocal player,
            World world,
            List<QuestHighlightTarget> targets)
        {
            if (player == null || player.QuestJournal == null ||
                player.QuestJournal.quests == null)
            {
                return false;
            }

            List<Quest> quests = player.QuestJournal.quests;
            for (int questIndex = 0;
                 questIndex < quests.Count &&
                 targets.Count < MaximumHighlights;
                 questIndex++)
            {
                Quest quest = quests[questIndex];
                if (quest == null ||
                    quest.CurrentState != Quest.QuestState.InProgress ||
                    quest.Objectives == null)
                {
                    continue;
                }

                for (int objectiveIndex = 0;
                     objectiveIndex < quest.Objectives.Count &&
                     targets.Count < MaximumHighlights;
                     objectiveIndex++)
                {
                    BaseObjective objective = quest.Objectives[objectiveIndex];
                    if (objective == null || objective.Complete)
                    {
                        continue;
                    }

                    if (objective.Phase != 0 &&
                        objective.Phase != quest.CurrentPhase)
                    {
                        continue;
                    }

                    ObjectiveFetchFromContainer fetch = objective as ObjectiveFetchFromContainer;
                    // Fetch objectives count only at CurrentValue 2 with a usable container
                    // position.
                    if (fetch != null &&
                        fetch.CurrentValue == 2 &&
                        IsValidQuestPosition(fetch.lootContainerPos))
                    {
                        BlockValue blockValue = world.GetBlock(fetch.lootContainerPos);
                        // When the world cell is air or has no block, the objective's default
                        // container block stands in, so the hologram can still show a container
                        // shape.
                        if (blockValue.isair || blockValue.Block == null)
                        {
                            if (!string.IsNullOrEmpty(fetch.defaultContainer))
                            {
                                blockValue = Block.GetBlockValue(fetch.defaultContainer, false);
                            }
                        }

                        AddQuestTarget(targets, fetch.lootContainerPos, blockValue, "fetch");
                        continue;
                    }

                    ObjectiveTreasureChest treasure = objective as ObjectiveTreasureChest;
                    // Treasure objectives count only at CurrentValue 4 and when the player is
                    // within CurrentRadius plus 0.5. With a radius of 10, a distance of 10.4
                    // qualifies and 10.6 does not. An empty cell falls back to the objective's
                    // expected block.
                    if (treasure != null &&
                        treasure.CurrentValue == 4 &&
                        treasure.currentDistance <= treasure.CurrentRadius + 0.5f &&
                        IsValidQuestPosition(treasure.neededContainerLocation))
                    {
                        BlockValue blockValue = world.GetBlock(treasure.neededContainerLocation);
                        if (blockValue.isair || blockValue.Block == null)
                        {
                            blockValue = treasure.expectedBlockValue;
                        }

                        AddQuestTarget(targets, treasure.neededContainerLocation, blockValue, "treasure");
                    }
                }
            }

            return targets.Count > 0;
        }

        /// <summary>
        /// Skips a position that is already listed, so the same container named by two objectives
        /// gets only one hologram. A linear scan is enough with at most four entries.
        /// </summary>
        private static void AddQuestTarget(
            List<QuestHighlightTarget> targets,
            Vector3i position,
            BlockValue value,
            string source)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].Position == position)
                {
                    return;
                }
            }

            targets.Add(new QuestHighlightTarget
            {
                Position = position,
                BlockValue = value,
                Source = source
            });
        }

        /// <summary>
        /// Rejects positions with any coordinate at or below -4000. For example, (-5000, 60, 10) is
        /// rejected and (120, 60, -3999) is accepted.
        /// </summary>
        private static bool IsValidQuestPosition(Vector3i position)
        {
            return position.x > -4000 && position.y > -4000 && position.z > -4000;
        }

        /// <summary>
        /// When a player owns several qualifying drones, the one with the lowest entityId is
        /// chosen. This keeps the choice stable from scan to scan, so the lease drone id does not
        /// flip between them.
        /// </summary>
        private static bool TryFindProspectorDrone(World world, int ownerEntityId, out EntityDrone selected)
        {
            selected = null;
            if (world == null)
            {
                return false;
            }

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (!IsValidOwnedProspectorDrone(drone, ownerEntityId, true))
                {
                    continue;
                }

                if (selected == null || drone.entityId < selected.entityId)
                {
                    selected = drone;
                }
            }

            return selected != null;
        }

        /// <summary>
        /// The drone must be alive, owned by ownerEntityId and have the prospector module
        /// installed. With requireCharge it must also report a battery status with charge.
        /// </summary>
        private static bool IsValidOwnedProspectorDrone(
            EntityDrone drone,
            int ownerEntityId,
            bool requireCharge)
        {
            if (drone == null || drone.IsDead() || drone.Owner == null ||
                drone.Owner.entityId != ownerEntityId)
            {
                return false;
            }

            ItemValue module;
            if (!DTIOModuleQualityRuntime.TryGetInstalledModule(
                drone,
                ModuleProperty,
                out module))
            {
                return false;
            }

            if (!requireCharge)
            {
                return true;
            }

            DTIODroneBatteryRuntime.DroneBatteryStatus status;
            return DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out status) &&
                status.HasCharge;
        }

        /// <summary>
        /// Syncs Highlights with targets. Holograms at positions no longer targeted are destroyed
        /// first. A new one is then created for any target that has none, or whose block type or
        /// rotation differs from what was drawn. A null list removes all holograms.
        /// </summary>
        private static void RefreshHighlights(List<QuestHighlightTarget> targets)
        {
            TargetPositions.Clear();
            if (targets != null)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    TargetPositions.Add(targets[i].Position);
                }
            }

            ExpiredHighlights.Clear();
            foreach (KeyValuePair<Vector3i, HighlightInstance> pair in Highlights)
            {
                if (!TargetPositions.Contains(pair.Key))
                {
                    ExpiredHighlights.Add(pair.Key);
                }
            }

            for (int i = 0; i < ExpiredHighlights.Count; i++)
            {
                DestroyHighlight(ExpiredHighlights[i]);
            }

            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                QuestHighlightTarget target = targets[i];
                HighlightInstance instance;
                if (!Highlights.TryGetValue(target.Position, out instance) ||
                    instance.BlockType != target.BlockValue.type ||
                    instance.Rotation != target.BlockValue.rotation)
                {
                    // TryGetValue leaves instance null for a missing key, so only an existing,
                    // mismatched hologram is destroyed before it is replaced.
                    if (instance != null)
                    {
                        DestroyHighlight(target.Position);
                    }

                    HighlightInstance created = CreateHighlight(target);
                    // When creation fails, the position stays absent from Highlights, so the next
                    // scan tries again.
                    if (created != null)
                    {
                        Highlights[target.Position] = created;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one hologram. A root object is placed at the block's center, relative to the
        /// current Origin. Under it goes a clone of the block's model, or a cube slightly larger
        /// than the block when the block has no model-entity shape. The copy is then stripped to
        /// visuals only, and every renderer is switched to the shared hologram material. Returns
        /// null on any failure.
        /// </summary>
        private static HighlightInstance CreateHighlight(QuestHighlightTarget target)
        {
            try
            {
                Material material = GetHighlightMaterial();
                if (material == null)
                {
                    return null;
                }

                GameObject root = new GameObject("DTIO_Prospector_Hologram");
                root.hideFlags = HideFlags.DontSave;
                Vector3 worldCenter = target.Position.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
                Vector3 currentOrigin = Origin.position;
                // Stores the position relative to Origin.position. WorldCenter and LastOrigin are
                // kept so AnimateHighlights can re-place the root when the origin moves.
                root.transform.position = worldCenter - currentOrigin;

                Transform modelTransform = null;
                Block block = target.BlockValue.Block;
                BlockShapeModelEntity shape = block != null
                    ? block.shape as BlockShapeModelEntity
                    : null;
                if (shape != null)
                {
                    modelTransform = shape.CloneModel(target.BlockValue, root.transform);
                }

                if (modelTransform == null)
                {
                    GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    fallback.name = "DTIO_Prospector_Hologram_Fallback";
                    fallback.transform.SetParent(root.transform, false);
                    fallback.transform.localScale = Vector3.one * 1.02f;
                    modelTransform = fallback.transform;
                }

                // Cloned models can contain inactive children, so everything is activated first;
                // otherwise those parts would not render.
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    transforms[i].gameObject.SetActive(true);
                }

                // Removes colliders so the hologram does not take part in physics or raycasts.
                // This also removes the collider that CreatePrimitive gave the first fallback
                // cube.
                Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    UnityEngine.Object.Destroy(colliders[i]);
                }

                // Disables every script and other Behaviour on the clone, and stops and clears
                // particle systems, so the hologram only displays the shape.
                Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    behaviours[i].enabled = false;
                }

                ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                // When nothing renderable came through, another cube is added. It is created after
                // the collider pass, so its collider has to be destroyed here.
                if (renderers.Length == 0)
                {
                    GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    fallback.name = "DTIO_Prospector_Hologram_EmptyModelFallback";
                    fallback.transform.SetParent(root.transform, false);
                    fallback.transform.localScale = Vector3.one * 1.02f;
                    Collider fallbackCollider = fallback.GetComponent<Collider>();
                    if (fallbackCollider != null)
                    {
                        UnityEngine.Object.Destroy(fallbackCollider);
                    }

                    renderers = root.GetComponentsInChildren<Renderer>(true);
                }

                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    // Every material slot is overwritten with the shared hologram material. A
                    // renderer with no slots gets one, so it still draws.
                    Material[] materials = renderers[rendererIndex].sharedMaterials;
                    if (materials == null || materials.Length == 0)
                    {
                        materials = new Material[1];
                    }

                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        materials[materialIndex] = material;
                    }

                    renderers[rendererIndex].sharedMaterials = materials;
                    renderers[rendererIndex].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderers[rendererIndex].receiveShadows = false;
                    renderers[rendererIndex].enabled = true;
                }

                return new HighlightInstance
                {
                    Root = root,
                    BlockType = target.BlockValue.type,
                    Rotation = target.BlockValue.rotation,
                    WorldCenter = worldCenter,
                    LastOrigin = currentOrigin
                };
            }
            catch (Exception ex)
            {
                DTIOLog.Out("[DTIO Prospector] highlight creation failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the cached material. Otherwise it tries the packaged bundle material, then the
        /// first built-in shader found in order, then null. Null is not cached, so a later call
        /// searches for the shaders again.
        /// </summary>
        private static Material GetHighlightMaterial()
        {
            if (highlightMaterial != null)
            {
                return highlightMaterial;
            }

            highlightMaterial = LoadPackagedHighlightMaterial();
            if (highlightMaterial != null)
            {
                ConfigureHighlightMaterial(highlightMaterial);
                return highlightMaterial;
            }

            Shader shader =
                Shader.Find("Hidden/Internal-Colored") ??
                Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }

            highlightMaterial = new Material(shader);
            highlightMaterial.name = "DTIO Prospector Gold Hologram Fallback";
            ConfigureHighlightMaterial(highlightMaterial);
            return highlightMaterial;
        }

        /// <summary>
        /// Tries the hologram bundle once until Reset. A bundle is kept in highlightBundle only
        /// when it holds a material with a supported shader; otherwise the bundle and its assets
        /// are unloaded.
        /// </summary>
        private static Material LoadPackagedHighlightMaterial()
        {
            if (highlightMaterialLoadAttempted)
            {
                return null;
            }

            highlightMaterialLoadAttempted = true;
            string bundlePath = FindHologramBundlePath();
            if (string.IsNullOrEmpty(bundlePath))
            {
                return null;
            }

            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    return null;
                }

                Material[] materials = bundle.LoadAllAssets<Material>();
                Material source = null;
                if (materials != null)
                {
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material candidate = materials[i];
                        if (candidate == null)
                        {
                            continue;
                        }

                        if (source == null)
                        {
                            source = candidate;
                        }

                        // The first non-null material is the default. A material whose name
                        // contains "Prospector Gold Hologram", ignoring case, takes priority and
                        // ends the search.
                        if (candidate.name.IndexOf("Prospector Gold Hologram", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            source = candidate;
                            break;
                        }
                    }
                }

                if (source == null || source.shader == null || !source.shader.isSupported)
                {
                    bundle.Unload(true);
                    return null;
                }

                highlightBundle = bundle;
                // Works on a copy, so later color and keyword changes do not touch the bundle's
                // asset.
                Material material = new Material(source);
                material.name = "DTIO Prospector Gold Hologram";
                return material;
            }
            catch
            {
                // A bundle that was already kept is not unloaded, because Reset owns its release.
                if (bundle != null && bundle != highlightBundle)
                {
                    bundle.Unload(true);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the first loaded mod folder whose Resources subfolder holds the bundle file, or
        /// null.
        /// </summary>
        private static string FindHologramBundlePath()
        {
            List<Mod> loadedMods = ModManager.GetLoadedMods();
            if (loadedMods == null)
            {
                return null;
            }

            for (int i = 0; i < loadedMods.Count; i++)
            {
                Mod mod = loadedMods[i];
                if (mod == null || string.IsNullOrEmpty(mod.Path))
                {
                    continue;
                }

                string candidate = System.IO.Path.Combine(
                    mod.Path,
                    "Resources",
                    HologramBundleName);
                if (System.IO.File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the material up for see-through, glowing overlay drawing. Each property is set only
        /// when the shader has it, so the same call fits the packaged shader and the built-in
        /// fallbacks.
        /// </summary>
        private static void ConfigureHighlightMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            bool usesLookup = material.HasProperty("_RampTexture") &&
                material.GetTexture("_RampTexture") != null;
            // Without a ramp texture the tint carries the gold color, with channels above 1 for
            // extra brightness. With a ramp the tint is white, so the ramp's colors show
            // unaltered. Both use alpha 0.6.
            Color fallbackTint = new Color(1.65f, 0.55f, 0.03f, 0.6f);
            Color tint = usesLookup ? new Color(1f, 1f, 1f, 0.6f) : fallbackTint;
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetOverrideTag("RenderType", "Transparent");
            SetMaterialInt(material, "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            SetMaterialInt(material, "_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            SetMaterialInt(material, "_BUILTIN_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            SetMaterialInt(material, "_BUILTIN_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // No depth writes, ZTest Always and culling off make the hologram visible through
            // walls and from inside the block, with both faces drawn.
            SetMaterialInt(material, "_ZWrite", 0);
            SetMaterialInt(material, "_BUILTIN_ZWrite", 0);
            SetMaterialInt(material, "_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            SetMaterialInt(material, "_BUILTIN_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            SetMaterialInt(material, "_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            SetMaterialInt(material, "_BUILTIN_CullMode", (int)UnityEngine.Rendering.CullMode.Off);
            SetMaterialColor(material, "_Color", tint);
            SetMaterialColor(material, "_TintColor", tint);
            SetMaterialColor(material, "_EmissionColor", new Color(1.25f, 0.42f, 0.02f, 1f));
            SetMaterialFloat(material, "_LUT", usesLookup ? 1f : 0f);
            SetMaterialFloat(material, "_USEMASK", 0f);
            SetMaterialFloat(material, "_USEMASK2", 0f);
            SetMaterialFloat(material, "_MESHEDGETRANSPARENT", 0f);
            SetMaterialFloat(material, "_Fade", 1f);
            SetMaterialFloat(material, "_AddIntensity", 0.28f);
            SetMaterialFloat(material, "_EdgeFade", 0.72f);
            SetMaterialFloat(material, "_EdgeFadeMin", 0.03f);
            SetMaterialFloat(material, "_EdgeFadeMax", 1f);
            if (material.HasProperty("_ScrollSpeed"))
            {
                material.SetVector("_ScrollSpeed", new Vector4(0f, -0.36f, 0f, 0f));
            }

            if (usesLookup)
            {
                material.EnableKeyword("_LUT");
            }
            else
            {
                material.DisableKeyword("_LUT");
            }

            material.DisableKeyword("_MESHEDGETRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
            }

            // Queue 4000 is later than Unity's transparent queue of 3000, so the hologram draws
            // after ordinary geometry.
            material.renderQueue = 4000;
        }

        private static void SetMaterialColor(Material material, string property, Color value)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, value);
            }
        }

        private static void SetMaterialFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        private static void SetMaterialInt(Material material, string property, int value)
        {
            if (material.HasProperty(property))
            {
                material.SetInt(property, value);
            }
        }

        /// <summary>
        /// Runs every frame on non-dedicated machines. pulse cycles from 0 to 1 about every 1.96 s.
        /// Because every hologram shares highlightMaterial, one set of color writes pulses them all
        /// together. Alpha swings between 0.42 and 0.64, and scale between 1.0 and 1.018.
        /// </summary>
        private static void AnimateHighlights()
        {
            if (Highlights.Count == 0 || highlightMaterial == null)
            {
                return;
            }

            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3.2f);
            // Uses the same ramp test as ConfigureHighlightMaterial, so a ramp keeps a white tint
            // and the non-ramp material keeps its gold hue.
            Color tint = highlightMaterial.HasProperty("_RampTexture") &&
                highlightMaterial.GetTexture("_RampTexture") != null
                ? new Color(1f, 1f, 1f, 0.42f + pulse * 0.22f)
                : new Color(1f, 0.58f + pulse * 0.16f, 0.04f, 0.42f + pulse * 0.22f);
            highlightMaterial.color = tint;
            if (highlightMaterial.HasProperty("_Color"))
            {
                highlightMaterial.SetColor("_Color", tint);
            }

            if (highlightMaterial.HasProperty("_TintColor"))
            {
                highlightMaterial.SetColor("_TintColor", tint);
            }

            if (highlightMaterial.HasProperty("_EmissionColor"))
            {
                highlightMaterial.SetColor(
                    "_EmissionColor",
                    new Color(0.85f + pulse * 0.65f, 0.22f + pulse * 0.34f, 0.01f + pulse * 0.05f, 1f));
            }

            if (highlightMaterial.HasProperty("_AddIntensity"))
            {
                highlightMaterial.SetFloat("_AddIntensity", 0.16f + pulse * 0.3f);
            }

            float scale = 1.0f + pulse * 0.018f;
            Vector3 currentOrigin = Origin.position;
            foreach (HighlightInstance instance in Highlights.Values)
            {
                if (instance == null || instance.Root == null)
                {
                    continue;
                }

                // Repositions a root only when the origin has moved more than 0.01 units (squared
                // distance 0.0001), keeping the hologram fixed over its block. HighlightInstance
                // is a class, so updating LastOrigin while iterating Values does not modify the
                // dictionary.
                if ((instance.LastOrigin - currentOrigin).sqrMagnitude > 0.0001f)
                {
                    instance.Root.transform.position = instance.WorldCenter - currentOrigin;
                    instance.LastOrigin = currentOrigin;
                }

                instance.Root.transform.localScale = Vector3.one * scale;
            }
        }

        private static EntityPlayerLocal GetLocalPlayer()
        {
            LocalPlayerUI current = LocalPlayerUI.GetUIForPrimaryPlayer();
            return current != null ? current.entityPlayer : null;
        }

        /// <summary>
        /// Removes the entry before destroying its object. The entry is removed even when the
        /// object is already gone.
        /// </summary>
        private static void DestroyHighlight(Vector3i position)
        {
            HighlightInstance instance;
            if (!Highlights.TryGetValue(position, out instance))
            {
                return;
            }

            Highlights.Remove(position);
            if (instance != null && instance.Root != null)
            {
                UnityEngine.Object.Destroy(instance.Root);
            }
        }

        /// <summary>
        /// Returns all static state to its initial values. It destroys the holograms and the
        /// material, and unloads any kept bundle with its assets. It also clears the load-attempt
        /// flag, so the next world tries the bundle again, and zeroes the timers, so the first
        /// update scans and reports at once.
        /// </summary>
        private static void Reset()
        {
            ActiveCache.Clear();
            QuestLeases.Clear();
            ExpiredPlayers.Clear();
            QuestLeaseUpdates.Clear();
            QuestTargets.Clear();
            TargetPositions.Clear();
            ExpiredHighlights.Clear();
            foreach (HighlightInstance instance in Highlights.Values)
            {
                if (instance != null && instance.Root != null)
                {
                    UnityEngine.Object.Destroy(instance.Root);
                }
            }

            Highlights.Clear();
            if (highlightMaterial != null)
            {
                UnityEngine.Object.Destroy(highlightMaterial);
                highlightMaterial = null;
            }

            if (highlightBundle != null)
            {
                highlightBundle.Unload(true);
                highlightBundle = null;
            }

            highlightMaterialLoadAttempted = false;
            nextQuestScanAt = 0f;
            nextQuestHeartbeatAt = 0f;
            lastQuestActive = false;
            lastQuestDroneId = -1;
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
        /// A class rather than a struct, so per-frame origin tracking can update instances in place
        /// while the Highlights values are being enumerated.
        /// </summary>
        private sealed class HighlightInstance
        {
            public GameObject Root;
            public int BlockType;
            public byte Rotation;
            public Vector3 WorldCenter;
            public Vector3 LastOrigin;
        }

        private struct ActiveCacheEntry
        {
            public bool Active;
            public int DroneEntityId;
            public float ExpiresAt;
        }

        /// <summary>
        /// Copied by value. Any change must be written back into QuestLeases to take effect.
        /// </summary>
        private struct QuestDrainLease
        {
            public int DroneEntityId;
            public float ExpiresAt;
            public float NextDrainAt;
        }

        private struct QuestHighlightTarget
        {
            public Vector3i Position;
            public BlockValue BlockValue;
            public string Source;
        }

        /// <summary>
        /// Holds a rescheduled lease until enumeration of QuestLeases has ended and it can be
        /// written back.
        /// </summary>
        private struct QuestLeaseUpdate
        {
            public int PlayerEntityId;
            public QuestDrainLease Lease;
        }
    }
}

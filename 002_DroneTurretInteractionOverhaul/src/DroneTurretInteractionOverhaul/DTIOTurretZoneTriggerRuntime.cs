/*
 * Runs a periodic scan, at most once per ScanInterval of game time, over world drones and turrets
 * that carry an item, and also draws their range rings. On the server, each source whose item has
 * registered zone trigger entries looks for live targets inside each entry's range. Every
 * source/target/zone/entry pair is tracked across passes to produce enter, stay and exit events,
 * and overlapping sources are counted as layers per zone and target, both globally and per owner.
 * Those counts and events are written to custom variables, and the entry's action runs when the
 * trigger name matches the event. All state lives in static collections that Clear resets when the
 * world or game shuts down.
 */
using System;
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOTurretZoneTriggerRuntime
    {
        /// <summary>
        /// Gates every DebugLog call and the throttled summary and visual-position logs; evidence
        /// and warning logs do not depend on it.
        /// </summary>
        public static bool DebugLogEnabled = false;
        /// <summary>
        /// When false, no default-range rings are drawn. On clients, RefreshZoneVisuals also skips
        /// all drawing unless DebugVisualizeZones is on.
        /// </summary>
        public static bool AttackRangeVisualsEnabled = true;
        /// <summary>
        /// Turns on rings for registered zone entries; DrawZoneDebug returns immediately without
        /// it.
        /// </summary>
        public static bool DebugVisualizeZones = false;
        /// <summary>
        /// Minimum seconds between summary log lines, shared by both summary methods; zero or less
        /// disables summaries.
        /// </summary>
        public static float DebugSummaryInterval = 2f;
        /// <summary>
        /// Vertical offset added above the source position so the ring sits slightly off the
        /// ground.
        /// </summary>
        public static float DebugVisualRingHeight = 0.18f;
        public static float DebugVisualRingWidth = 0.018f;
        /// <summary>
        /// Alpha used for non-drone rings, and for the tint of the shared ring material.
        /// </summary>
        public static float DebugVisualRingAlpha = 0.65f;
        /// <summary>
        /// Alpha used for drone rings, both when choosing colors and when UpdateRing overrides them
        /// for drone previews.
        /// </summary>
        public static float DroneDefaultRangeRingAlpha = 0.14f;
        public static float DroneRangeRingWidth = 0.009f;

        /// <summary>
        /// OnGameUpdate returns early until this many seconds have passed. For example, a pass at
        /// 10.0 runs, a call at 10.1 is skipped, and a call at 10.26 runs with dt 0.26.
        /// </summary>
        private const float ScanInterval = 0.25f;
        private static bool registered;
        /// <summary>
        /// Zero means no pass has run yet; the next pass then uses dt 0 instead of time since an
        /// earlier pass.
        /// </summary>
        private static float lastScanTime;
        /// <summary>
        /// Shared by DebugNoRegisteredEntriesSummary and DebugScanSummary, so the two summaries
        /// share one throttle window.
        /// </summary>
        private static float lastDebugSummaryTime;
        /// <summary>
        /// These counters are reset at the start of each Scan and reported by DebugScanSummary;
        /// lastDefaultRangeSourceCount is reset only by DrawDefaultSourceRanges and Clear.
        /// </summary>
        private static int lastSourceCount;
        private static int lastEntryCount;
        private static int lastPairCount;
        private static int lastActionCount;
        private static int lastDefaultRangeSourceCount;
        /// <summary>
        /// Created lazily by GetZoneVisualMaterial and then reused by every ring and data-flow
        /// component.
        /// </summary>
        private static UnityEngine.Material zoneVisualMaterial;
        /// <summary>
        /// Per-pair tracking that survives between passes. A pair not seen in a pass is given a
        /// final outside update in CollectExits and is then removed.
        /// </summary>
        private static readonly Dictionary<PairKey, PairRuntimeState> PairStates = new Dictionary<PairKey, PairRuntimeState>();
        /// <summary>
        /// Layer count from the previous pass for each zone/owner/target key.
        /// DTIOTurretZoneLogic.UpdateLayerCount compares against it to report changes.
        /// </summary>
        private static readonly Dictionary<LayerKey, DTIOTurretZoneLogic.LayerState> LayerStates = new Dictionary<LayerKey, DTIOTurretZoneLogic.LayerState>();
        /// <summary>
        /// Rebuilt from scratch in every Scan. An owner id of -1 marks the global count for a zone
        /// and target.
        /// </summary>
        private static readonly Dictionary<LayerKey, int> LayerCounts = new Dictionary<LayerKey, int>();
        /// <summary>
        /// Live ring objects, keyed by BuildVisualKey as source id, zone id and range joined with
        /// "|".
        /// </summary>
        private static readonly Dictionary<string, ZoneDebugVisual> ZoneVisuals = new Dictionary<string, ZoneDebugVisual>();
        /// <summary>
        /// Next time at which LogZoneVisualPosition may log each visual key again.
        /// </summary>
        private static readonly Dictionary<string, float> ZoneVisualLogTimes = new Dictionary<string, float>();
        /// <summary>
        /// Drone ids whose preview was toggled on. Drones missing from this set get no ring at all;
        /// turrets are never filtered by it.
        /// </summary>
        private static readonly HashSet<int> VisibleDroneAttackRangePreviewIds = new HashSet<int>();
        /// <summary>
        /// Keys touched since the last CleanupZoneVisuals call. Any visual whose key is absent
        /// there is destroyed.
        /// </summary>
        private static readonly HashSet<string> SeenVisualKeys = new HashSet<string>();
        private static readonly HashSet<PairKey> SeenPairs = new HashSet<PairKey>();
        /// <summary>
        /// Layer keys whose count changed in this pass. ShouldExecute reads it for the
        /// layer-changed trigger.
        /// </summary>
        private static readonly HashSet<LayerKey> ChangedLayerKeys = new HashSet<LayerKey>();
        /// <summary>
        /// Ensures one source adds at most one layer per zone and target, even when several of its
        /// entries share a zone id.
        /// </summary>
        private static readonly HashSet<LayerContributionKey> LayerContributions = new HashSet<LayerContributionKey>();
        /// <summary>
        /// Buffers reused on every pass to avoid allocating per scan; each is cleared before it is
        /// filled.
        /// </summary>
        private static readonly List<Entity> TargetBuffer = new List<Entity>(64);
        private static readonly List<DTIOTurretZoneTriggerDispatcher.Entry> EntryBuffer = new List<DTIOTurretZoneTriggerDispatcher.Entry>(16);
        private static readonly List<Observation> Observations = new List<Observation>(128);
        private static readonly List<Observation> ExitObservations = new List<Observation>(32);
        private static readonly List<PairKey> PairKeysToRemove = new List<PairKey>(32);
        private static readonly List<LayerKey> LayerKeysToRemove = new List<LayerKey>(32);
        private static readonly List<string> VisualKeysToRemove = new List<string>(16);

        /// <summary>
        /// Subscribes the update and shutdown handlers once; repeat calls return at the registered
        /// check.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
            DebugLog("runtime registered attackRangeVisuals=" + AttackRangeVisualsEnabled +
                " zoneDebug=" + DebugVisualizeZones +
                " defaultDronePreview=false scanInterval=" + ScanInterval.ToCultureInvariantString());
        }

        /// <summary>
        /// Entry point for each game update. It throttles to ScanInterval, then picks the client
        /// path (visuals only), the server path without entries (default rings only), or a full
        /// trigger scan.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            GameManager gameManager = GameManager.Instance;
            World world = gameManager != null ? gameManager.World : null;
            // With no world, such as outside a loaded game, nothing runs and lastScanTime stays
            // unchanged.
            if (world == null)
            {
                return;
            }

            float now = UnityEngine.Time.time;
            if (lastScanTime > 0f && now - lastScanTime < ScanInterval)
            {
                return;
            }

            // Elapsed time since the previous pass, clamped to zero or more, and zero on the first
            // pass after startup or Clear. It is passed to UpdatePair.
            float dt = lastScanTime > 0f ? Math.Max(0f, now - lastScanTime) : 0f;
            lastScanTime = now;
            // Clients never evaluate triggers or write variables. They only rebuild rings and then
            // drop those that were not refreshed.
            if (!IsServer())
            {
                RefreshZoneVisuals(world);
                CleanupZoneVisuals(now);
                return;
            }

            // With no registered entries at all, the server only draws default attack-range rings
            // for every source.
            if (!DTIOTurretZoneTriggerDispatcher.HasEntries)
            {
                DrawDefaultSourceRanges(world);
                DebugNoRegisteredEntriesSummary();
                CleanupZoneVisuals(now);
                return;
            }

            Scan(world, dt);
            // Cleanup runs after Scan so that rings touched during this pass survive.
            CleanupZoneVisuals(now);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        /// <summary>
        /// Resets all tracking and destroys every ring. Because lastScanTime is zeroed, the next
        /// pass runs immediately with dt 0.
        /// </summary>
        public static void Clear()
        {
            PairStates.Clear();
            LayerStates.Clear();
            LayerCounts.Clear();
            VisibleDroneAttackRangePreviewIds.Clear();
            SeenPairs.Clear();
            ChangedLayerKeys.Clear();
            LayerContributions.Clear();
            TargetBuffer.Clear();
            EntryBuffer.Clear();
            Observations.Clear();
            ExitObservations.Clear();
            PairKeysToRemove.Clear();
            LayerKeysToRemove.Clear();
            lastScanTime = 0f;
            lastDebugSummaryTime = 0f;
            lastSourceCount = 0;
            lastEntryCount = 0;
            lastPairCount = 0;
            lastActionCount = 0;
            lastDefaultRangeSourceCount = 0;
            DestroyZoneVisuals();
            DebugLog("runtime cleared");
        }

        /// <summary>
        /// Flips a drone's range preview and returns the resulting visibility. The ring itself is
        /// drawn by the next pass rather than here.
        /// </summary>
        public static bool ToggleDroneAttackRangePreview(EntityDrone drone, EntityPlayerLocal player, string source)
        {
            if (drone == null)
            {
                DebugLog("drone attack range preview skipped source=" + source + " reason=no-drone");
                return false;
            }

            // A non-owner leaves the state unchanged and gets the current visibility back. A null
            // player skips the ownership check entirely.
            if (player != null && !drone.belongsToPlayerId(player.entityId))
            {
                DebugLog("drone attack range preview skipped source=" + source + " player=" + player.entityId + " drone=" + drone.entityId + " reason=not-owned");
                return IsDroneAttackRangePreviewVisible(drone);
            }

            bool visible;
            if (VisibleDroneAttackRangePreviewIds.Contains(drone.entityId))
            {
                VisibleDroneAttackRangePreviewIds.Remove(drone.entityId);
                // The drone's rings are destroyed at once instead of waiting for
                // CleanupZoneVisuals to drop them.
                RemoveZoneVisualsForSource(drone.entityId);
                visible = false;
            }
            else
            {
                VisibleDroneAttackRangePreviewIds.Add(drone.entityId);
                visible = true;
            }

            DebugLog("drone attack range preview toggled source=" + source + " drone=" + drone.entityId + " visible=" + visible);
            LogDroneAttackRangePreview(drone, visible, source);
            return visible;
        }

        /// <summary>
        /// Writes an evidence line comparing the resolved preview range with the drone's runtime
        /// primary weapon range. When resolution fails it prints "host-fallback", the case in which
        /// DrawDefaultSourceRange falls back to the item's MaxRange.
        /// </summary>
        private static void LogDroneAttackRangePreview(EntityDrone drone, bool visible, string commandSource)
        {
            float previewRange;
            ItemValue module;
            string resolver;
            bool resolved = DTIODroneGunRuntime.TryResolveCombatWeaponRange(drone, out previewRange, out module, out resolver);
            DroneWeapons.Weapon runtimeWeapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);

            DTIOLog.Evidence("attack-range-preview" +
                " drone=" + drone.entityId +
                " visible=" + visible +
                " command=" + commandSource +
                " resolver=" + (resolved ? resolver : "host-fallback") +
                " module=" + (module != null && !module.IsEmpty() ? DTIODroneGunRuntime.SafeItemName(module) : "none") +
                " moduleQuality=" + (module != null ? module.Quality : 0) +
                " previewRange=" + (resolved ? previewRange.ToCultureInvariantString("0.###") : "host-fallback") +
                " runtimeRange=" + (runtimeWeapon != null ? runtimeWeapon.Range.ToCultureInvariantString("0.###") : "none"));
        }

        public static bool IsDroneAttackRangePreviewVisible(EntityDrone drone)
        {
            return drone != null && VisibleDroneAttackRangePreviewIds.Contains(drone.entityId);
        }

        /// <summary>
        /// One full server trigger pass. The per-pass sets and counters are cleared, every source's
        /// entries are scanned for targets, and then exits, layer changes, actions and removals are
        /// processed in a fixed order.
        /// </summary>
        private static void Scan(World world, float dt)
        {
            SeenPairs.Clear();
            LayerCounts.Clear();
            ChangedLayerKeys.Clear();
            LayerContributions.Clear();
            Observations.Clear();
            ExitObservations.Clear();
            lastSourceCount = 0;
            lastEntryCount = 0;
            lastPairCount = 0;
            lastActionCount = 0;

            List<Entity> sources = DTIOWorldEntityRegistry.GetDroneAndTurretSources(world);
            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                Entity source = sources[sourceIndex];
                ItemValue sourceItem = GetSourceItem(source);
                // Sources without a usable item are skipped entirely: no ring, no triggers.
                if (sourceItem == null || sourceItem.IsEmpty() || sourceItem.ItemClass == null)
                {
                    continue;
                }

                EntryBuffer.Clear();
                DTIOTurretZoneTriggerDispatcher.GetEntriesForSource(sourceItem, EntryBuffer);
                // A source whose item matches no entry still gets its default attack-range ring.
                if (EntryBuffer.Count == 0)
                {
                    DrawDefaultSourceRange(source, sourceItem);
                    continue;
                }

                // Owner and tags are resolved once per source and shared by all of its entries.
                EntityAlive owner = ResolveOwner(world, source);
                FastTags<TagGroup.Global> sourceTags = BuildSourceTags(source, sourceItem);
                // Makes lastSourceCount count a source once, on its first entry that passes the
                // filters, however many of its entries are valid.
                bool sourceCounted = false;
                for (int entryIndex = 0; entryIndex < EntryBuffer.Count; entryIndex++)
                {
                    DTIOTurretZoneTriggerDispatcher.Entry entry = EntryBuffer[entryIndex];
                    // Entries are skipped when the source fails its activity or owner
                    // requirements, when the source tags do not match, or when the range is zero
                    // or negative.
                    if (!IsValidSource(source, owner, entry) || !entry.MatchesSourceTags(sourceTags) || entry.Range <= 0f)
                    {
                        continue;
                    }

                    if (!sourceCounted)
                    {
                        lastSourceCount++;
                        sourceCounted = true;
                    }
                    lastEntryCount++;
                    DrawZoneDebug(source, entry);
                    ScanTargetsForEntry(world, source, owner, sourceItem, sourceTags, entry, dt);
                }
            }

            // Order matters. CollectExits needs the complete SeenPairs from all sources.
            // UpdateLayerStates needs every contribution before ChangedLayerKeys is read in
            // FireObservations. Pair removal waits until exits have been collected.
            CollectExits(world, dt);
            UpdateLayerStates();
            FireObservations(Observations);
            // Exit observations fire after in-range ones, using the layer counts of this pass,
            // which no longer include the departed pairs.
            FireObservations(ExitObservations);
            CleanupRemovedPairs();
            DebugScanSummary();
        }

        /// <summary>
        /// Finds live targets inside one entry's range around the source, records each as a seen
        /// pair, advances its state as inside, adds its layer contribution and queues an
        /// observation.
        /// </summary>
        private static void ScanTargetsForEntry(World world, Entity source, EntityAlive owner, ItemValue sourceItem, FastTags<TagGroup.Global> sourceTags, DTIOTurretZoneTriggerDispatcher.Entry entry, float dt)
        {
            UnityEngine.Vector3 center = source.GetPosition();
            float range = entry.Range;
            // The range is compared as a square to avoid a square root per target.
            float rangeSq = range * range;
            TargetBuffer.Clear();
            // Broad phase: an axis-aligned cube with side 2 × range around the source, so its
            // corners reach beyond the sphere. A range of 10 gives a 20-unit cube.
            world.GetEntitiesInBounds(typeof(EntityAlive), new UnityEngine.Bounds(center, UnityEngine.Vector3.one * range * 2f), TargetBuffer);
            for (int i = 0; i < TargetBuffer.Count; i++)
            {
                EntityAlive target = TargetBuffer[i] as EntityAlive;
                if (!IsValidTarget(source, owner, target, entry))
                {
                    continue;
                }

                // Exact sphere test. With range 10, a target 12 units away still inside the cube
                // has a squared distance of 144, which is more than 100, so it is skipped.
                if ((target.GetPosition() - center).sqrMagnitude > rangeSq)
                {
                    continue;
                }

                // The entry key is part of the pair key, so two entries with the same zone id keep
                // separate enter/stay/exit state for the same source and target.
                PairKey pairKey = new PairKey(entry.ZoneId, source.entityId, target.entityId, entry.Key);
                SeenPairs.Add(pairKey);
                lastPairCount++;
                PairRuntimeState pairState = GetPairState(pairKey, entry, source, owner, target, sourceItem, sourceTags);
                DTIOTurretZoneLogic.PairEvent pairEvent = DTIOTurretZoneLogic.UpdatePair(entry.LogicOptions, pairState.PairState, true, dt);
                // If the owner entity is not loaded, the source's belongsPlayerId stands in as
                // owner id for logging and layer keys.
                int ownerId = owner != null ? owner.entityId : source.belongsPlayerId;
                AddLayerContribution(entry, source.entityId, ownerId, target.entityId);
                if (pairEvent != DTIOTurretZoneLogic.PairEvent.None)
                {
                    DebugLog("pair " + pairEvent + " trigger=" + entry.TriggerName +
                        " zone=" + entry.ZoneId +
                        " source=" + source.entityId +
                        " owner=" + ownerId +
                        " target=" + target.entityId +
                        " range=" + entry.Range.ToCultureInvariantString());
                }
                // An observation is queued even when the event is None. The layer-changed trigger
                // still needs it, and WriteCVars runs for every observation.
                Observations.Add(new Observation(entry, source, owner, target, sourceItem, sourceTags, pairEvent, pairKey, false));
            }
        }

        /// <summary>
        /// Handles every tracked pair that was not in range this pass. Each gets an outside update,
        /// and an Exit observation is queued when that yields Exit and the target is still alive.
        /// </summary>
        private static void CollectExits(World world, float dt)
        {
            PairKeysToRemove.Clear();
            foreach (KeyValuePair<PairKey, PairRuntimeState> pair in PairStates)
            {
                if (SeenPairs.Contains(pair.Key))
                {
                    continue;
                }

                PairRuntimeState state = pair.Value;
                // The stored entry supplies the logic options, since the source may no longer
                // report this entry or may no longer exist.
                DTIOTurretZoneLogic.PairEvent pairEvent = DTIOTurretZoneLogic.UpdatePair(state.Entry.LogicOptions, state.PairState, false, dt);
                if (pairEvent == DTIOTurretZoneLogic.PairEvent.Exit)
                {
                    // The source may be gone by now. Observation and WriteCVars handle a null
                    // Source, and ResolveOwner then uses the stored owner id.
                    Entity source = world.GetEntity(pair.Key.SourceEntityId);
                    EntityAlive owner = ResolveOwner(world, source, state.LastOwnerEntityId);
                    EntityAlive target = world.GetEntity(pair.Key.TargetEntityId) as EntityAlive;
                    if (target != null && !target.IsDead())
                    {
                        ExitObservations.Add(new Observation(state.Entry, source, owner, target, state.LastItemValue, state.LastSourceTags, pairEvent, pair.Key, true));
                        DebugLog("pair Exit cleanup trigger=" + state.Entry.TriggerName +
                            " zone=" + state.Entry.ZoneId +
                            " source=" + pair.Key.SourceEntityId +
                            " owner=" + state.LastOwnerEntityId +
                            " target=" + pair.Key.TargetEntityId);
                    }
                }

                // Every unseen pair is queued, whatever UpdatePair returned. Removal is deferred
                // to CleanupRemovedPairs because PairStates is being enumerated here.
                PairKeysToRemove.Add(pair.Key);
            }
        }

        /// <summary>
        /// Compares this pass's LayerCounts against the stored LayerStates and records changed
        /// keys. Keys that vanished are driven to zero and dropped.
        /// </summary>
        private static void UpdateLayerStates()
        {
            foreach (KeyValuePair<LayerKey, int> pair in LayerCounts)
            {
                DTIOTurretZoneLogic.LayerState state;
                if (!LayerStates.TryGetValue(pair.Key, out state))
                {
                    state = new DTIOTurretZoneLogic.LayerState();
                    LayerStates[pair.Key] = state;
                }

                int previousLayers;
                int currentLayers;
                // For example, a key that had 1 layer and now has 2 reports a change and lands in
                // ChangedLayerKeys.
                if (DTIOTurretZoneLogic.UpdateLayerCount(state, pair.Value, out previousLayers, out currentLayers))
                {
                    ChangedLayerKeys.Add(pair.Key);
                    DebugLog("layer changed zone=" + pair.Key.ZoneId +
                        " owner=" + pair.Key.OwnerEntityId +
                        " target=" + pair.Key.TargetEntityId +
                        " previous=" + previousLayers +
                        " current=" + currentLayers);
                }
            }

            LayerKeysToRemove.Clear();
            foreach (KeyValuePair<LayerKey, DTIOTurretZoneLogic.LayerState> pair in LayerStates)
            {
                // A key missing from LayerCounts had no contributions this pass. A target that had
                // 2 layers and now has none reports a change from 2 and is then forgotten.
                if (!LayerCounts.ContainsKey(pair.Key))
                {
                    int previousLayers;
                    int currentLayers;
                    if (DTIOTurretZoneLogic.UpdateLayerCount(pair.Value, 0, out previousLayers, out currentLayers))
                    {
                        ChangedLayerKeys.Add(pair.Key);
                        DebugLog("layer cleared zone=" + pair.Key.ZoneId +
                            " owner=" + pair.Key.OwnerEntityId +
                            " target=" + pair.Key.TargetEntityId +
                            " previous=" + previousLayers);
                    }
                    LayerKeysToRemove.Add(pair.Key);
                }
            }

            // Removal happens after the loop because LayerStates cannot change while it is being
            // enumerated.
            for (int i = 0; i < LayerKeysToRemove.Count; i++)
            {
                LayerStates.Remove(LayerKeysToRemove[i]);
            }
        }

        /// <summary>
        /// For each observation, reads the global and per-owner layer counts, writes the variables,
        /// then runs the action if the trigger matches the event. Observations without target or
        /// entry are ignored.
        /// </summary>
        private static void FireObservations(List<Observation> observations)
        {
            for (int i = 0; i < observations.Count; i++)
            {
                Observation observation = observations[i];
                if (observation.Target == null || observation.Entry == null)
                {
                    continue;
                }

                int globalLayers = GetLayerCount(observation.Entry, -1, observation.Target.entityId);
                // Owner id resolution: the owner entity, else the source's belongsPlayerId, else
                // -1. With -1 the owner lookup hits the global key, so ownerLayers equals
                // globalLayers.
                int ownerId = observation.Owner != null ? observation.Owner.entityId : observation.Source != null ? observation.Source.belongsPlayerId : -1;
                int ownerLayers = GetLayerCount(observation.Entry, ownerId, observation.Target.entityId);
                WriteCVars(observation, globalLayers, ownerLayers);
                if (ShouldExecute(observation, globalLayers))
                {
                    ExecuteAction(observation, globalLayers, ownerLayers);
                }
            }
        }

        /// <summary>
        /// Maps the entry's trigger name, compared case-insensitively, to the pair event it fires
        /// on. Unknown names never execute, but their variables are still written.
        /// </summary>
        private static bool ShouldExecute(Observation observation, int globalLayers)
        {
            string trigger = observation.Entry.TriggerName;
            if (string.Equals(trigger, "onDTIOTurretZoneEnter", StringComparison.OrdinalIgnoreCase))
            {
                return observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Enter;
            }

            if (string.Equals(trigger, "onDTIOTurretZoneStay", StringComparison.OrdinalIgnoreCase))
            {
                return observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Stay;
            }

            if (string.Equals(trigger, "onDTIOTurretZoneExit", StringComparison.OrdinalIgnoreCase))
            {
                return observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Exit;
            }

            if (string.Equals(trigger, "onDTIOTurretZoneLayerChanged", StringComparison.OrdinalIgnoreCase))
            {
                // Layer changes are judged on the global key (owner -1) for the entry's zone and
                // the target.
                LayerKey key = new LayerKey(observation.Entry.ZoneId, -1, observation.Target.entityId);
                // The event test accepts Enter, Stay, Exit and None, so the changed key decides.
                // Each observation of a matching entry runs the action, so two sources on one
                // target can run it twice in a pass.
                return ChangedLayerKeys.Contains(key) &&
                    (observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Enter ||
                     observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Stay ||
                     observation.PairEvent == DTIOTurretZoneLogic.PairEvent.Exit ||
                     observation.PairEvent == DTIOTurretZoneLogic.PairEvent.None);
            }

            return false;
        }

        /// <summary>
        /// Runs the entry's action with the owner as actor, or the source itself when it is an
        /// EntityAlive. Targets become Other/Others, and the source item and tags are passed along.
        /// </summary>
        private static void ExecuteAction(Observation observation, int globalLayers, int ownerLayers)
        {
            EntityAlive player = observation.Owner != null ? observation.Owner : observation.Source as EntityAlive;
            if (player == null || observation.Target == null || observation.Entry.Action == null)
            {
                return;
            }

            try
            {
                // These parameters are either the actor's own MinEventContext or the shared cached
                // instance. Every relevant field is overwritten here so values left from earlier
                // use do not leak in.
                MinEventParams parms = player.MinEventContext ?? MinEventParams.CachedEventParam;
                parms.ParentType = observation.Entry.ParentType;
                parms.Self = player;
                parms.Instigator = player;
                parms.Other = observation.Target;
                parms.Others = new EntityAlive[] { observation.Target };
                parms.ItemValue = observation.SourceItem;
                // The event position is the source's position, or the target's when the source
                // entity is gone, as can happen for cleanup exits.
                parms.Position = observation.Source != null ? observation.Source.GetPosition() : observation.Target.GetPosition();
                parms.Tags = observation.SourceTags;
                parms.IsLocal = IsLocalPlayer(player);
                parms.Seed = observation.SourceItem != null ? observation.SourceItem.Seed : 0;
                parms.ProgressionValue = null;
                parms.Buff = null;

                // Eligibility is checked as an onSelfBuffUpdate event, whatever zone event
                // triggered it.
                if (observation.Entry.Action.CanExecute(MinEventTypes.onSelfBuffUpdate, parms))
                {
                    observation.Entry.Action.Execute(parms);
                    lastActionCount++;
                    DebugLog(observation.Entry.TriggerName +
                        " action executed source=" + (observation.Source != null ? observation.Source.entityId.ToString() : "<gone>") +
                        " owner=" + (observation.Owner != null ? observation.Owner.entityId.ToString() : "<none>") +
                        " target=" + observation.Target.entityId +
                        " zone=" + observation.Entry.ZoneId +
                        " layers=" + globalLayers +
                        " ownerLayers=" + ownerLayers +
                        " cleanupExit=" + observation.ExitFromCleanup);
                }
                else
                {
                    DebugLog(observation.Entry.TriggerName + " CanExecute=false source=" + (observation.Source != null ? observation.Source.entityId.ToString() : "<gone>") +
                        " target=" + observation.Target.entityId +
                        " zone=" + observation.Entry.ZoneId +
                        " layers=" + globalLayers);
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Warn(observation.Entry.TriggerName + " action failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes zone state into custom variables on the target, and the last target on the owner
        /// and on the source. Entity ids are stored as float values.
        /// </summary>
        private static void WriteCVars(Observation observation, int globalLayers, int ownerLayers)
        {
            EntityAlive target = observation.Target;
            if (target == null || target.Buffs == null)
            {
                return;
            }

            // When the source entity is gone, the id stored in the pair key is used instead.
            int sourceId = observation.Source != null ? observation.Source.entityId : observation.PairKey.SourceEntityId;
            int ownerId = observation.Owner != null ? observation.Owner.entityId : observation.Source != null ? observation.Source.belongsPlayerId : -1;
            int eventCode = EventCode(observation.PairEvent, observation.Entry);
            SetCVar(target, observation.Entry.LayerCvar, globalLayers);
            SetCVar(target, observation.Entry.OwnerLayerCvar, ownerLayers);
            // The source-count variable receives the global layer count, because each source adds
            // at most one layer per zone and target.
            SetCVar(target, observation.Entry.SourceCountCvar, globalLayers);
            SetCVar(target, "dtioTurretZoneLastSource", sourceId);
            SetCVar(target, "dtioTurretZoneLastOwner", ownerId);
            SetCVar(target, "dtioTurretZoneEvent", eventCode);

            EntityAlive owner = observation.Owner;
            // The owner's variables are written only when the owner entity is loaded and has
            // buffs.
            if (owner != null && owner.Buffs != null)
            {
                SetCVar(owner, "dtioTurretZoneLastTarget", target.entityId);
                SetCVar(owner, "dtioTurretZoneLastLayers", globalLayers);
                if (!string.IsNullOrEmpty(observation.Entry.WriteTargetIdCvar))
                {
                    SetCVar(owner, observation.Entry.WriteTargetIdCvar, target.entityId);
                }
            }

            EntityAlive sourceEntity = observation.Source as EntityAlive;
            // The source also receives the target id when it has buffs and the entry names a
            // variable.
            if (sourceEntity != null && sourceEntity.Buffs != null && !string.IsNullOrEmpty(observation.Entry.WriteTargetIdCvar))
            {
                SetCVar(sourceEntity, observation.Entry.WriteTargetIdCvar, target.entityId);
            }
        }

        /// <summary>
        /// Numeric event code: Enter 1, Stay 2, Exit 3. A layer-changed entry with any other event
        /// gives 4, and everything else gives 0.
        /// </summary>
        private static int EventCode(DTIOTurretZoneLogic.PairEvent pairEvent, DTIOTurretZoneTriggerDispatcher.Entry entry)
        {
            if (pairEvent == DTIOTurretZoneLogic.PairEvent.Enter)
            {
                return 1;
            }
            if (pairEvent == DTIOTurretZoneLogic.PairEvent.Stay)
            {
                return 2;
            }
            if (pairEvent == DTIOTurretZoneLogic.PairEvent.Exit)
            {
                return 3;
            }
            if (entry != null && string.Equals(entry.TriggerName, "onDTIOTurretZoneLayerChanged", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }
            return 0;
        }

        private static void SetCVar(EntityAlive entity, string cvar, float value)
        {
            // A null or empty variable name is a no-op, so optional entry variables that are left
            // unset are skipped.
            if (entity != null && entity.Buffs != null && !string.IsNullOrEmpty(cvar))
            {
                entity.Buffs.SetCustomVar(cvar, value);
            }
        }

        /// <summary>
        /// Drops the pairs queued by CollectExits, so a pair that leaves range appears in exactly
        /// one pass as unseen.
        /// </summary>
        private static void CleanupRemovedPairs()
        {
            for (int i = 0; i < PairKeysToRemove.Count; i++)
            {
                PairStates.Remove(PairKeysToRemove[i]);
            }
            PairKeysToRemove.Clear();
        }

        /// <summary>
        /// Fetches or creates the pair's state, then refreshes its snapshot of entry, owner, item
        /// and tags. CollectExits later relies on these values after the source may be gone.
        /// </summary>
        private static PairRuntimeState GetPairState(PairKey key, DTIOTurretZoneTriggerDispatcher.Entry entry, Entity source, EntityAlive owner, EntityAlive target, ItemValue sourceItem, FastTags<TagGroup.Global> sourceTags)
        {
            PairRuntimeState state;
            if (!PairStates.TryGetValue(key, out state))
            {
                state = new PairRuntimeState(entry);
                PairStates[key] = state;
            }

            state.Entry = entry;
            state.LastSourceEntityId = source != null ? source.entityId : key.SourceEntityId;
            state.LastOwnerEntityId = owner != null ? owner.entityId : source != null ? source.belongsPlayerId : -1;
            state.LastTargetEntityId = target != null ? target.entityId : key.TargetEntityId;
            state.LastItemValue = sourceItem;
            state.LastSourceTags = sourceTags;
            return state;
        }

        /// <summary>
        /// Adds one layer to the global key and one to the owner key the first time a source
        /// reaches a target in a zone during this pass.
        /// </summary>
        private static void AddLayerContribution(DTIOTurretZoneTriggerDispatcher.Entry entry, int sourceEntityId, int ownerEntityId, int targetEntityId)
        {
            if (entry == null)
            {
                return;
            }

            LayerContributionKey contributionKey = new LayerContributionKey(entry.ZoneId, sourceEntityId, targetEntityId);
            // Add returns false for a repeat, for example a second entry of the same source with
            // the same zone id, so nothing is counted twice.
            if (!LayerContributions.Add(contributionKey))
            {
                return;
            }

            // For example, two turrets of one owner plus one of another owner on the same target
            // and zone give global 3, the first owner 2 and the second owner 1.
            IncrementLayer(new LayerKey(entry.ZoneId, -1, targetEntityId), entry);
            IncrementLayer(new LayerKey(entry.ZoneId, ownerEntityId, targetEntityId), entry);
        }

        /// <summary>
        /// TryGetValue leaves current at 0 for a new key, so the first contribution stores 1,
        /// before the entry's MaxLayers is applied through ApplyMaxLayers.
        /// </summary>
        private static void IncrementLayer(LayerKey key, DTIOTurretZoneTriggerDispatcher.Entry entry)
        {
            int current;
            LayerCounts.TryGetValue(key, out current);
            current++;
            if (entry != null)
            {
                current = DTIOTurretZoneLogic.ApplyMaxLayers(current, entry.MaxLayers);
            }
            LayerCounts[key] = current;
        }

        /// <summary>
        /// Missing keys read as 0. The entry's MaxLayers is applied again on read, because entries
        /// sharing a zone may differ in their cap.
        /// </summary>
        private static int GetLayerCount(DTIOTurretZoneTriggerDispatcher.Entry entry, int ownerId, int targetId)
        {
            int count;
            LayerCounts.TryGetValue(new LayerKey(entry.ZoneId, ownerId, targetId), out count);
            return DTIOTurretZoneLogic.ApplyMaxLayers(count, entry.MaxLayers);
        }

        /// <summary>
        /// Only turrets and drones yield an item. Any other entity returns null and is skipped by
        /// every caller.
        /// </summary>
        private static ItemValue GetSourceItem(Entity source)
        {
            EntityTurret turret = source as EntityTurret;
            if (turret != null)
            {
                return turret.OriginalItemValue;
            }

            EntityDrone drone = source as EntityDrone;
            if (drone != null)
            {
                return drone.OriginalItemValue;
            }

            return null;
        }

        /// <summary>
        /// Source checks in order: activity requirement (alive, not unloading, and drone task
        /// runtime allowed), then owner liveness for owned sources, then the entity must be a
        /// turret or drone.
        /// </summary>
        private static bool IsValidSource(Entity source, EntityAlive owner, DTIOTurretZoneTriggerDispatcher.Entry entry)
        {
            if (source == null || entry == null)
            {
                return false;
            }

            if (entry.RequireSourceActive)
            {
                if (source.IsDead() || source.IsMarkedForUnload())
                {
                    return false;
                }
            }

            EntityDrone drone = source as EntityDrone;
            if (entry.RequireSourceActive && drone != null && !DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone))
            {
                return false;
            }

            // Unowned sources (belongsPlayerId -1) skip the owner check even when
            // RequireOwnerAlive is set.
            if (entry.RequireOwnerAlive && source.belongsPlayerId != -1)
            {
                if (owner == null || owner.IsDead() || owner.IsMarkedForUnload())
                {
                    return false;
                }
            }

            return source is EntityTurret || source is EntityDrone;
        }

        /// <summary>
        /// Rejects the source itself, its owner, and dead or unloading targets, then applies the
        /// entry's target tag filter to the target's entity and class tags.
        /// </summary>
        private static bool IsValidTarget(Entity source, EntityAlive owner, EntityAlive target, DTIOTurretZoneTriggerDispatcher.Entry entry)
        {
            if (target == null || entry == null || target == source || target == owner || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            FastTags<TagGroup.Global> targetTags = BuildEntityTags(target);
            return entry.MatchesTargetTags(targetTags);
        }

        private static EntityAlive ResolveOwner(World world, Entity source)
        {
            return ResolveOwner(world, source, source != null ? source.belongsPlayerId : -1);
        }

        /// <summary>
        /// A live source's belongsPlayerId always wins. The fallback id is used only when the
        /// source is null, as in CollectExits. An id of -1 or a missing world gives null.
        /// </summary>
        private static EntityAlive ResolveOwner(World world, Entity source, int fallbackOwnerId)
        {
            int ownerId = source != null ? source.belongsPlayerId : fallbackOwnerId;
            if (world == null || ownerId == -1)
            {
                return null;
            }
            return world.GetEntity(ownerId) as EntityAlive;
        }

        /// <summary>
        /// Combines entity tags, entity class tags and the item's class tags. Exceptions are
        /// swallowed, so partial data yields whatever tags were gathered.
        /// </summary>
        private static FastTags<TagGroup.Global> BuildSourceTags(Entity source, ItemValue sourceItem)
        {
            FastTags<TagGroup.Global> tags = BuildEntityTags(source);
            try
            {
                if (sourceItem != null && sourceItem.ItemClass != null)
                {
                    tags |= sourceItem.ItemClass.ItemTags;
                }
            }
            catch
            {
            }

            return tags;
        }

        /// <summary>
        /// Starts from empty tags, so a null entity or a failing lookup gives an empty tag set
        /// instead of an exception.
        /// </summary>
        private static FastTags<TagGroup.Global> BuildEntityTags(Entity entity)
        {
            FastTags<TagGroup.Global> tags = new FastTags<TagGroup.Global>();
            try
            {
                if (entity != null)
                {
                    tags |= entity.EntityTags;
                    if (entity.EntityClass != null)
                    {
                        tags |= entity.EntityClass.Tags;
                    }
                }
            }
            catch
            {
            }
            return tags;
        }

        private static bool IsServer()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        /// <summary>
        /// True only for the world's primary player, so a dedicated server without one always
        /// reports false.
        /// </summary>
        private static bool IsLocalPlayer(EntityAlive entity)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            return entity != null && player != null && entity.entityId == player.entityId;
        }

        /// <summary>
        /// Draws a ring for a registered zone entry when zone debugging is on. Drones whose preview
        /// is off are skipped.
        /// </summary>
        private static void DrawZoneDebug(Entity source, DTIOTurretZoneTriggerDispatcher.Entry entry)
        {
            if (!DebugVisualizeZones || source == null || entry == null || entry.Range <= 0f)
            {
                return;
            }

            if (IsDroneAttackRangePreviewHidden(source))
            {
                return;
            }

            try
            {
                // Subtracting Origin.position converts the entity's world position into scene
                // coordinates for rendering; the ring is then raised by DebugVisualRingHeight.
                UnityEngine.Vector3 center = source.GetPosition() - Origin.position +
                    UnityEngine.Vector3.up * DebugVisualRingHeight;
                float ringAlpha = GetRangeRingAlpha(source);
                UnityEngine.Color sphereColor = new UnityEngine.Color(0.55f, 0.9f, 1f, ringAlpha);
                UnityEngine.Color beamColor = new UnityEngine.Color(0.2f, 0.7f, 1f, ringAlpha * 0.6f);
                // Non-drone sources also get a circle from Utils.DrawCircleLinesHorzontal, in
                // addition to the LineRenderer ring that every source gets.
                if (!(source is EntityDrone))
                {
                    Utils.DrawCircleLinesHorzontal(center, entry.Range, sphereColor, beamColor, 48, 0.4f);
                }
                TouchZoneVisual(source, entry.ZoneId, entry.Range, sphereColor, beamColor, "zone-entry");
            }
            catch (Exception ex)
            {
                DebugLog("visualize failed source=" + source.entityId + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Draws the default ring for every source with a usable item, counting how many were drawn
        /// for the no-entries summary.
        /// </summary>
        private static void DrawDefaultSourceRanges(World world)
        {
            if (!AttackRangeVisualsEnabled || world == null)
            {
                return;
            }

            lastDefaultRangeSourceCount = 0;
            List<Entity> sources = DTIOWorldEntityRegistry.GetDroneAndTurretSources(world);
            for (int i = 0; i < sources.Count; i++)
            {
                Entity source = sources[i];
                ItemValue sourceItem = GetSourceItem(source);
                if (sourceItem == null || sourceItem.IsEmpty() || sourceItem.ItemClass == null)
                {
                    continue;
                }

                DrawDefaultSourceRange(source, sourceItem);
            }
        }

        /// <summary>
        /// Draws a source's attack-range ring. Drones use their resolved combat weapon range, and
        /// anything else, or a drone that fails to resolve, uses the item's MaxRange effect with a
        /// fallback of 8 for drones and 16 for turrets.
        /// </summary>
        private static void DrawDefaultSourceRange(Entity source, ItemValue sourceItem)
        {
            if (!AttackRangeVisualsEnabled || source == null || sourceItem == null || sourceItem.ItemClass == null)
            {
                return;
            }

            if (!(source is EntityTurret) && !(source is EntityDrone))
            {
                return;
            }

            if (IsDroneAttackRangePreviewHidden(source))
            {
                return;
            }

            try
            {
                EntityAlive owner = ResolveOwner(GameManager.Instance != null ? GameManager.Instance.World : null, source);
                float fallback = source is EntityDrone ? 8f : 16f;
                float range;
                ItemValue gunModule;
                string rangeSource;
                EntityDrone drone = source as EntityDrone;
                if (drone == null || !DTIODroneGunRuntime.TryResolveCombatWeaponRange(drone, out range, out gunModule, out rangeSource))
                {
                    range = EffectManager.GetValue(PassiveEffects.MaxRange, sourceItem, fallback, owner);
                }
                // A non-positive result falls back too, so a turret whose MaxRange evaluates to 0
                // gets a 16-unit ring.
                if (range <= 0f)
                {
                    range = fallback;
                }

                UnityEngine.Vector3 center = source.GetPosition() - Origin.position +
                    UnityEngine.Vector3.up * DebugVisualRingHeight;
                float ringAlpha = GetRangeRingAlpha(source);
                UnityEngine.Color sphereColor = new UnityEngine.Color(0.55f, 0.9f, 1f, ringAlpha);
                UnityEngine.Color beamColor = new UnityEngine.Color(0.2f, 0.7f, 1f, ringAlpha * 0.6f);
                if (!(source is EntityDrone))
                {
                    Utils.DrawCircleLinesHorzontal(center, range, sphereColor, beamColor, 48, 0.4f);
                }
                // The zone id "default-range" keeps this ring's key distinct from registered zone
                // rings on the same source.
                TouchZoneVisual(source, "default-range", range, sphereColor, beamColor, "default-range");
                lastDefaultRangeSourceCount++;
            }
            catch (Exception ex)
            {
                DebugLog("default visualize failed source=" + source.entityId + " error=" + ex.Message);
            }
        }

        private static float GetRangeRingAlpha(Entity source)
        {
            if (!(source is EntityDrone))
            {
                return DebugVisualRingAlpha;
            }

            return DroneDefaultRangeRingAlpha;
        }

        /// <summary>
        /// Drones are hidden unless toggled on; null and non-drone sources are never hidden.
        /// </summary>
        private static bool IsDroneAttackRangePreviewHidden(Entity source)
        {
            EntityDrone drone = source as EntityDrone;
            return drone != null && !VisibleDroneAttackRangePreviewIds.Contains(drone.entityId);
        }

        /// <summary>
        /// Destroys every ring of one source right away by matching the key prefix.
        /// </summary>
        private static void RemoveZoneVisualsForSource(int sourceEntityId)
        {
            if (ZoneVisuals.Count == 0)
            {
                return;
            }

            // The trailing "|" keeps source 12 from matching the keys of source 123.
            string sourcePrefix = sourceEntityId + "|";
            VisualKeysToRemove.Clear();
            foreach (KeyValuePair<string, ZoneDebugVisual> pair in ZoneVisuals)
            {
                if (pair.Key != null && pair.Key.StartsWith(sourcePrefix, StringComparison.Ordinal))
                {
                    VisualKeysToRemove.Add(pair.Key);
                }
            }

            // Keys are gathered first and removed afterwards because ZoneVisuals cannot change
            // while it is being enumerated.
            for (int i = 0; i < VisualKeysToRemove.Count; i++)
            {
                string key = VisualKeysToRemove[i];
                ZoneDebugVisual visual;
                if (ZoneVisuals.TryGetValue(key, out visual) && visual != null && visual.GameObject != null)
                {
                    UnityEngine.Object.Destroy(visual.GameObject);
                }
                ZoneVisuals.Remove(key);
                ZoneVisualLogTimes.Remove(key);
                SeenVisualKeys.Remove(key);
            }
            VisualKeysToRemove.Clear();
        }

        /// <summary>
        /// Client-side counterpart of Scan's drawing. It walks the same sources and entries and
        /// draws rings without evaluating targets or running actions.
        /// </summary>
        private static void RefreshZoneVisuals(World world)
        {
            if ((!AttackRangeVisualsEnabled && !DebugVisualizeZones) || world == null)
            {
                return;
            }

            List<Entity> sources = DTIOWorldEntityRegistry.GetDroneAndTurretSources(world);
            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                Entity source = sources[sourceIndex];
                ItemValue sourceItem = GetSourceItem(source);
                if (sourceItem == null || sourceItem.IsEmpty() || sourceItem.ItemClass == null)
                {
                    continue;
                }

                EntryBuffer.Clear();
                DTIOTurretZoneTriggerDispatcher.GetEntriesForSource(sourceItem, EntryBuffer);
                if (EntryBuffer.Count == 0)
                {
                    DrawDefaultSourceRange(source, sourceItem);
                    continue;
                }

                EntityAlive owner = ResolveOwner(world, source);
                FastTags<TagGroup.Global> sourceTags = BuildSourceTags(source, sourceItem);
                for (int entryIndex = 0; entryIndex < EntryBuffer.Count; entryIndex++)
                {
                    DTIOTurretZoneTriggerDispatcher.Entry entry = EntryBuffer[entryIndex];
                    if (!IsValidSource(source, owner, entry) || !entry.MatchesSourceTags(sourceTags) || entry.Range <= 0f)
                    {
                        continue;
                    }
                    DrawZoneDebug(source, entry);
                }
            }
        }

        /// <summary>
        /// Creates or refreshes the ring for one source, zone and range, and marks its key as seen
        /// for this pass. Dedicated servers draw nothing.
        /// </summary>
        private static void TouchZoneVisual(Entity source, string zoneId, float range, UnityEngine.Color startColor, UnityEngine.Color endColor, string reason)
        {
            if (GameManager.IsDedicatedServer || source == null || range <= 0f)
            {
                return;
            }

            // Range is part of the key, so a changed range creates a new ring. The old key then
            // goes unseen and is destroyed in cleanup.
            string key = BuildVisualKey(source, zoneId, range);
            SeenVisualKeys.Add(key);
            ZoneDebugVisual visual;
            // The ring is rebuilt when it is missing or its LineRenderer is gone. If creation
            // fails, nothing is stored and the next pass tries again.
            if (!ZoneVisuals.TryGetValue(key, out visual) || visual == null || visual.Line == null)
            {
                visual = CreateZoneVisual(key, startColor, endColor, source is EntityDrone);
                if (visual == null)
                {
                    return;
                }
                ZoneVisuals[key] = visual;
            }

            UnityEngine.Vector3 worldCenter = source.GetPosition();
            UnityEngine.Vector3 unityCenter = worldCenter - Origin.position +
                UnityEngine.Vector3.up * DebugVisualRingHeight;
            UpdateRing(visual.Line, unityCenter, range, startColor, endColor, source is EntityDrone);
            if (visual.DataFlow != null)
            {
                visual.DataFlow.SetGeometry(unityCenter, range);
            }
            // Refreshing the time keeps the ring under the 1.5-second staleness limit in
            // CleanupZoneVisuals.
            visual.LastSeenTime = UnityEngine.Time.time;
            LogZoneVisualPosition(key, source, zoneId, range, worldCenter, unityCenter, reason);
        }

        /// <summary>
        /// Builds a GameObject with a LineRenderer ring and, for drone previews, a data-flow
        /// component. It returns null if Unity throws.
        /// </summary>
        private static ZoneDebugVisual CreateZoneVisual(string key, UnityEngine.Color startColor, UnityEngine.Color endColor, bool dronePreview)
        {
            try
            {
                UnityEngine.GameObject go = new UnityEngine.GameObject("DTIO_TurretZoneRing_" + SanitizeName(key));
                go.hideFlags = UnityEngine.HideFlags.DontSave;
                UnityEngine.LineRenderer line = go.AddComponent<UnityEngine.LineRenderer>();
                line.useWorldSpace = true;
                // 97 points give 96 segments; the last point repeats the first to close the ring.
                line.positionCount = 97;
                float width = dronePreview ? DroneRangeRingWidth : DebugVisualRingWidth;
                line.startWidth = width;
                line.endWidth = width;
                line.startColor = startColor;
                line.endColor = endColor;
                UnityEngine.Material material = GetZoneVisualMaterial();
                // Without a material the renderer keeps its default material, which does not use
                // the transparent setup below.
                if (material != null)
                {
                    line.material = material;
                }
                DTIOAttackRangeDataFlowRuntime dataFlow = dronePreview
                    ? go.AddComponent<DTIOAttackRangeDataFlowRuntime>()
                    : null;
                if (dataFlow != null)
                {
                    UnityEngine.Material flowMaterial = GetZoneVisualMaterial();
                    dataFlow.Initialize(flowMaterial, width);
                }
                return new ZoneDebugVisual(go, line, dataFlow);
            }
            catch (Exception ex)
            {
                DebugLog("visual renderer create failed key=" + key + " error=" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the shared transparent material once, trying three shader names in turn. It
        /// returns null when none is found, leaving the cache empty so later calls try again.
        /// </summary>
        private static UnityEngine.Material GetZoneVisualMaterial()
        {
            if (zoneVisualMaterial != null)
            {
                return zoneVisualMaterial;
            }

            UnityEngine.Shader shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                shader = UnityEngine.Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = UnityEngine.Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                return null;
            }

            zoneVisualMaterial = new UnityEngine.Material(shader);
            zoneVisualMaterial.hideFlags = UnityEngine.HideFlags.DontSave;
            // Standard alpha blending with depth writes off and the transparent render queue 3000,
            // so rings blend over the scene instead of occluding it.
            zoneVisualMaterial.SetOverrideTag("RenderType", "Transparent");
            zoneVisualMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            zoneVisualMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            zoneVisualMaterial.SetInt("_ZWrite", 0);
            zoneVisualMaterial.DisableKeyword("_ALPHATEST_ON");
            zoneVisualMaterial.EnableKeyword("_ALPHABLEND_ON");
            zoneVisualMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            zoneVisualMaterial.renderQueue = 3000;
            // Only the color property the chosen shader actually has is set, since the fallback
            // shaders expose different names.
            if (zoneVisualMaterial.HasProperty("_TintColor"))
            {
                zoneVisualMaterial.SetColor("_TintColor", new UnityEngine.Color(0.35f, 0.85f, 1f, DebugVisualRingAlpha));
            }
            if (zoneVisualMaterial.HasProperty("_Color"))
            {
                zoneVisualMaterial.SetColor("_Color", new UnityEngine.Color(0.35f, 0.85f, 1f, DebugVisualRingAlpha));
            }
            return zoneVisualMaterial;
        }

        /// <summary>
        /// Lays out 97 points of a horizontal circle at the center's height. Drone previews replace
        /// the given colors with fixed blue tones using DroneDefaultRangeRingAlpha.
        /// </summary>
        private static void UpdateRing(UnityEngine.LineRenderer line, UnityEngine.Vector3 center, float radius, UnityEngine.Color startColor, UnityEngine.Color endColor, bool dronePreview)
        {
            line.positionCount = 97;
            float width = dronePreview ? DroneRangeRingWidth : DebugVisualRingWidth;
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = dronePreview ? new UnityEngine.Color(0.18f, 0.8f, 1f, DroneDefaultRangeRingAlpha) : startColor;
            line.endColor = dronePreview ? new UnityEngine.Color(0.08f, 0.52f, 0.92f, DroneDefaultRangeRingAlpha * 0.55f) : endColor;
            for (int i = 0; i <= 96; i++)
            {
                // The angle runs from 0 to 2π across i = 0..96. For example, i = 24 gives π/2, so
                // the point is (cx, cy, cz + r), and i = 96 lands back on the first point.
                float angle = (float)i / 96f * (UnityEngine.Mathf.PI * 2f);
                UnityEngine.Vector3 point = new UnityEngine.Vector3(
                    center.x + UnityEngine.Mathf.Cos(angle) * radius,
                    center.y,
                    center.z + UnityEngine.Mathf.Sin(angle) * radius);
                line.SetPosition(i, point);
            }
        }

        /// <summary>
        /// Destroys rings that were not touched since the last call, are broken, or are older than
        /// 1.5 seconds, then clears the seen set. Each ring must therefore be touched every pass to
        /// survive.
        /// </summary>
        private static void CleanupZoneVisuals(float now)
        {
            if (ZoneVisuals.Count == 0)
            {
                SeenVisualKeys.Clear();
                return;
            }

            List<string> staleKeys = null;
            foreach (KeyValuePair<string, ZoneDebugVisual> pair in ZoneVisuals)
            {
                ZoneDebugVisual visual = pair.Value;
                if (!SeenVisualKeys.Contains(pair.Key) || visual == null || visual.Line == null || now - visual.LastSeenTime > 1.5f)
                {
                    if (staleKeys == null)
                    {
                        staleKeys = new List<string>();
                    }
                    staleKeys.Add(pair.Key);
                }
            }

            // Stale keys are collected first and removed afterwards, because ZoneVisuals cannot
            // change while it is being enumerated.
            if (staleKeys != null)
            {
                for (int i = 0; i < staleKeys.Count; i++)
                {
                    string key = staleKeys[i];
                    ZoneDebugVisual visual;
                    if (ZoneVisuals.TryGetValue(key, out visual) && visual != null && visual.GameObject != null)
                    {
                        UnityEngine.Object.Destroy(visual.GameObject);
                    }
                    ZoneVisuals.Remove(key);
                    ZoneVisualLogTimes.Remove(key);
                }
            }

            // Clearing here starts the next pass's seen set empty, whether or not anything was
            // removed.
            SeenVisualKeys.Clear();
        }

        /// <summary>
        /// Destroys all ring objects and empties every visual collection; Clear calls it.
        /// </summary>
        private static void DestroyZoneVisuals()
        {
            foreach (KeyValuePair<string, ZoneDebugVisual> pair in ZoneVisuals)
            {
                ZoneDebugVisual visual = pair.Value;
                if (visual != null && visual.GameObject != null)
                {
                    UnityEngine.Object.Destroy(visual.GameObject);
                }
            }
            ZoneVisuals.Clear();
            ZoneVisualLogTimes.Clear();
            SeenVisualKeys.Clear();
        }

        /// <summary>
        /// One ring: its GameObject, LineRenderer, optional data-flow component and last refresh
        /// time.
        /// </summary>
        private sealed class ZoneDebugVisual
        {
            public readonly UnityEngine.GameObject GameObject;
            public readonly UnityEngine.LineRenderer Line;
            public readonly DTIOAttackRangeDataFlowRuntime DataFlow;
            public float LastSeenTime;

            public ZoneDebugVisual(UnityEngine.GameObject gameObject, UnityEngine.LineRenderer line, DTIOAttackRangeDataFlowRuntime dataFlow)
            {
                GameObject = gameObject;
                Line = line;
                DataFlow = dataFlow;
                LastSeenTime = UnityEngine.Time.time;
            }
        }

        /// <summary>
        /// Logs a ring's world, scene, transform and origin positions at most once every 5 seconds
        /// per key, and only when debug logging is on.
        /// </summary>
        private static void LogZoneVisualPosition(string key, Entity source, string zoneId, float range, UnityEngine.Vector3 worldCenter, UnityEngine.Vector3 unityCenter, string reason)
        {
            if (!DebugLogEnabled)
            {
                return;
            }

            float now = UnityEngine.Time.time;
            float nextTime;
            if (ZoneVisualLogTimes.TryGetValue(key, out nextTime) && now < nextTime)
            {
                return;
            }

            ZoneVisualLogTimes[key] = now + 5f;
            UnityEngine.Vector3 transformPos = source.transform != null ? source.transform.position : UnityEngine.Vector3.zero;
            DebugLog("visual renderer source=" + source.entityId +
                " type=" + source.GetType().Name +
                " zone=" + zoneId +
                " range=" + range.ToCultureInvariantString() +
                " worldPos=" + FormatVector(worldCenter) +
                " unityPos=" + FormatVector(unityCenter) +
                " transformPos=" + FormatVector(transformPos) +
                " origin=" + FormatVector(Origin.position) +
                " reason=" + reason);
        }

        /// <summary>
        /// For example, source 57 with the default ring gives "57|default-range|" followed by the
        /// invariant-culture range. A null zone id becomes empty.
        /// </summary>
        private static string BuildVisualKey(Entity source, string zoneId, float range)
        {
            return source.entityId + "|" + (zoneId ?? string.Empty) + "|" + range.ToCultureInvariantString();
        }

        /// <summary>
        /// Replaces characters such as "|", spaces, ":" and slashes with "_" in the GameObject
        /// name; an empty key gives "empty".
        /// </summary>
        private static string SanitizeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "empty";
            }
            return value.Replace('|', '_').Replace(' ', '_').Replace(':', '_').Replace('/', '_').Replace('\\', '_');
        }

        private static string FormatVector(UnityEngine.Vector3 v)
        {
            return "(" + v.x.ToCultureInvariantString() + "," + v.y.ToCultureInvariantString() + "," + v.z.ToCultureInvariantString() + ")";
        }

        /// <summary>
        /// Throttled summary for the no-entries path. It reports how many default rings the last
        /// DrawDefaultSourceRanges call drew.
        /// </summary>
        private static void DebugNoRegisteredEntriesSummary()
        {
            if (!DebugLogEnabled || DebugSummaryInterval <= 0f)
            {
                return;
            }

            float now = UnityEngine.Time.time;
            if (lastDebugSummaryTime > 0f && now - lastDebugSummaryTime < DebugSummaryInterval)
            {
                return;
            }
            lastDebugSummaryTime = now;
            DebugLog("no registered zone triggers; drawing attack ranges sources=" + lastDefaultRangeSourceCount +
                " attackRangeVisuals=" + AttackRangeVisualsEnabled +
                " fallback=True");
        }

        /// <summary>
        /// Throttled summary of the last scan's counters, alongside live sizes of the pair, layer
        /// and changed-layer collections.
        /// </summary>
        private static void DebugScanSummary()
        {
            if (!DebugLogEnabled || DebugSummaryInterval <= 0f)
            {
                return;
            }

            float now = UnityEngine.Time.time;
            if (lastDebugSummaryTime > 0f && now - lastDebugSummaryTime < DebugSummaryInterval)
            {
                return;
            }
            lastDebugSummaryTime = now;
            DebugLog("scan summary sources=" + lastSourceCount +
                " entries=" + lastEntryCount +
                " pairs=" + lastPairCount +
                " activePairs=" + PairStates.Count +
                " layerKeys=" + LayerCounts.Count +
                " changedLayers=" + ChangedLayerKeys.Count +
                " actions=" + lastActionCount);
        }

        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Out("[DTIO.TurretZone] " + (message ?? string.Empty));
            }
        }

        /// <summary>
        /// Identifies one tracked pair by zone, source, target and entry key. Null strings become
        /// empty so equality and hashing never fail.
        /// </summary>
        private struct PairKey : IEquatable<PairKey>
        {
            public readonly string ZoneId;
            public readonly int SourceEntityId;
            public readonly int TargetEntityId;
            public readonly string EntryKey;

            public PairKey(string zoneId, int sourceEntityId, int targetEntityId, string entryKey)
            {
                ZoneId = zoneId ?? string.Empty;
                SourceEntityId = sourceEntityId;
                TargetEntityId = targetEntityId;
                EntryKey = entryKey ?? string.Empty;
            }

            public bool Equals(PairKey other)
            {
                return SourceEntityId == other.SourceEntityId &&
                    TargetEntityId == other.TargetEntityId &&
                    string.Equals(ZoneId, other.ZoneId, StringComparison.Ordinal) &&
                    string.Equals(EntryKey, other.EntryKey, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is PairKey && Equals((PairKey)obj);
            }

            public override int GetHashCode()
            {
                // The 17/31 hash combine is unchecked, so overflow wraps instead of throwing.
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + ZoneId.GetHashCode();
                    hash = hash * 31 + SourceEntityId;
                    hash = hash * 31 + TargetEntityId;
                    hash = hash * 31 + EntryKey.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Layer bucket for a zone and target; an owner id of -1 holds the count across all owners.
        /// </summary>
        private struct LayerKey : IEquatable<LayerKey>
        {
            public readonly string ZoneId;
            public readonly int OwnerEntityId;
            public readonly int TargetEntityId;

            public LayerKey(string zoneId, int ownerEntityId, int targetEntityId)
            {
                ZoneId = zoneId ?? string.Empty;
                OwnerEntityId = ownerEntityId;
                TargetEntityId = targetEntityId;
            }

            public bool Equals(LayerKey other)
            {
                return OwnerEntityId == other.OwnerEntityId &&
                    TargetEntityId == other.TargetEntityId &&
                    string.Equals(ZoneId, other.ZoneId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is LayerKey && Equals((LayerKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + ZoneId.GetHashCode();
                    hash = hash * 31 + OwnerEntityId;
                    hash = hash * 31 + TargetEntityId;
                    return hash;
                }
            }
        }

        /// <summary>
        /// Zone, source and target, without owner or entry key, so that different entries of one
        /// source with the same zone id share one contribution.
        /// </summary>
        private struct LayerContributionKey : IEquatable<LayerContributionKey>
        {
            public readonly string ZoneId;
            public readonly int SourceEntityId;
            public readonly int TargetEntityId;

            public LayerContributionKey(string zoneId, int sourceEntityId, int targetEntityId)
            {
                ZoneId = zoneId ?? string.Empty;
                SourceEntityId = sourceEntityId;
                TargetEntityId = targetEntityId;
            }

            public bool Equals(LayerContributionKey other)
            {
                return SourceEntityId == other.SourceEntityId &&
                    TargetEntityId == other.TargetEntityId &&
                    string.Equals(ZoneId, other.ZoneId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is LayerContributionKey && Equals((LayerContributionKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + ZoneId.GetHashCode();
                    hash = hash * 31 + SourceEntityId;
                    hash = hash * 31 + TargetEntityId;
                    return hash;
                }
            }
        }

        /// <summary>
        /// Mutable per-pair record. PairState carries the logic state between passes, and the
        /// remaining fields snapshot the last in-range context for exit handling.
        /// </summary>
        private sealed class PairRuntimeState
        {
            public readonly DTIOTurretZoneLogic.PairState PairState = new DTIOTurretZoneLogic.PairState();
            public DTIOTurretZoneTriggerDispatcher.Entry Entry;
            public int LastSourceEntityId;
            public int LastOwnerEntityId;
            public int LastTargetEntityId;
            public ItemValue LastItemValue;
            public FastTags<TagGroup.Global> LastSourceTags;

            public PairRuntimeState(DTIOTurretZoneTriggerDispatcher.Entry entry)
            {
                Entry = entry;
            }
        }

        /// <summary>
        /// One queued event to apply after layer counts are settled. ExitFromCleanup is true only
        /// for exits produced by CollectExits.
        /// </summary>
        private struct Observation
        {
            public readonly DTIOTurretZoneTriggerDispatcher.Entry Entry;
            public readonly Entity Source;
            public readonly EntityAlive Owner;
            public readonly EntityAlive Target;
            public readonly ItemValue SourceItem;
            public readonly FastTags<TagGroup.Global> SourceTags;
            public readonly DTIOTurretZoneLogic.PairEvent PairEvent;
            public readonly PairKey PairKey;
            public readonly bool ExitFromCleanup;

            public Observation(DTIOTurretZoneTriggerDispatcher.Entry entry, Entity source, EntityAlive owner, EntityAlive target, ItemValue sourceItem, FastTags<TagGroup.Global> sourceTags, DTIOTurretZoneLogic.PairEvent pairEvent, PairKey pairKey, bool exitFromCleanup)
            {
                Entry = entry;
                Source = source;
                Owner = owner;
                Target = target;
                SourceItem = sourceItem;
                SourceTags = sourceTags;
                PairEvent = pairEvent;
                PairKey = pairKey;
                ExitFromCleanup = exitFromCleanup;
            }
        }
    }
}

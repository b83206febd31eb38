/*
 * Runs a server-side auto-loot loop for player-owned drones, with the per-drone settings kept as
 * metadata on the drone's item value: an enabled flag, pipe-joined rule tokens, a mode, and a
 * schema and revision. Client UI calls become requests sent as NetPackageDTIODroneAutoLoot; the
 * server or single player applies them, syncs the drone and broadcasts the result, and clients
 * mirror it and show HUD and status text. Every 0.2 s the server walks all enabled drones through
 * a fixed chain of gates, then either advances the drone's one LootJob (fly, wait, transfer) or,
 * on scan rounds, searches fixed containers through cached per-chunk tile-entity indexes and
 * loot-bag entities for the lowest-scoring match. After a transfer, leftover items are offered to
 * the owner's other drones. All jobs, cooldowns, latches, pauses and caches are static tables
 * keyed mostly by drone entity id, and they are cleared when the world or game shuts down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DroneTurretInteractionOverhaul {
    public static partial class DTIODroneAutoLootRuntime {
        /// <summary>
        /// The dialog action id and the window group id carry the same text; OpenAutoLootWindow
        /// opens the window through WindowGroupId.
        /// </summary>
        public const string AutoLootDialogActionId = "dtio_drone_autoloot";
        public const string WindowGroupId = "dtio_drone_autoloot";
        /// <summary>
        /// TryManualAddPackageMapping tries this package id first, but only when it lies inside the
        /// mapping table and that slot is empty; otherwise it takes the highest free slot.
        /// </summary>
        public const int PreferredPackageId = 32063;
        /// <summary>
        /// The enabled flag, tokens, mode, schema and revision are all stored as metadata on
        /// drone.OriginalItemValue. The flag is an int: any non-zero value means on, and a missing
        /// key means off.
        /// </summary>
        private const string EnabledMetadataKey = "DTIOAutoLootEnabled";
        /// <summary>
        /// Rule tokens are stored as one pipe-joined string, for example
        /// "cat:ammo|deny:X|default:accept", and are written only through SerializeTargets.
        /// </summary>
        private const string TargetsMetadataKey = "DTIOAutoLootTargets";
        /// <summary>
        /// The mode is stored as the enum's integer in invariant-culture text; anything ParseMode
        /// cannot read comes back as Conservative.
        /// </summary>
        private const string ModeMetadataKey = "DTIOAutoLootMode";
        private const string RuleSchemaMetadataKey = "DTIOAutoLootRuleSchema";
        private const string RuleRevisionMetadataKey = "DTIOAutoLootRuleRevision";
        /// <summary>
        /// This prefix followed by an item name blacklists that exact item. StackMatches checks it
        /// before any include, category or default rule.
        /// </summary>
        private const string DenyTokenPrefix = "deny:";
        /// <summary>
        /// When this token is present, items that match no include or category are still taken, and
        /// GetRuleSet reports DefaultBehavior Accept. Without it such items are rejected.
        /// </summary>
        private const string DefaultAcceptToken = "default:accept";
        /// <summary>
        /// The package type is added to NetPackageManager.knownPackageTypes under this name.
        /// </summary>
        private const string PackageTypeName = "NetPackageDTIODroneAutoLoot";
        /// <summary>
        /// Upper bound on stored rule tokens. SerializeTargets, ParseTargets and GetTargets stop
        /// adding at 32, and ApplyPanelRuleSetAuthoritative refuses any rule set that would exceed
        /// it.
        /// </summary>
        private const int MaxTargets = 32;
        private const int MaxSearchResults = 96;
        /// <summary>
        /// Drones are updated once per 0.2 s tick. scanTimer drops by 0.2 each tick, and a fresh
        /// search is allowed when it reaches zero; starting from 1.5 that takes eight ticks (1.5
        /// down to -0.1), so new scans run about every 1.6 s.
        /// </summary>
        private const float UpdateIntervalSeconds = 0.2f;
        private const float ScanIntervalSeconds = 1.5f;
        /// <summary>
        /// Vertical half-height of the loot domain. A position counts only if its height is within
        /// 2.1 of the owner's mid-body point, whatever the horizontal radius.
        /// </summary>
        private const float AutoLootVerticalHalfHeight = 2.1f;
        private const string PlanarDomainEvidenceSession = "DTIO-AUTOLOOT-PLANAR-DOMAIN-1.2.6-20260805";
        private const string RegressionDiagnosticSession = "DTIO-AUTOLOOT-SCARCITY-FALLBACK-1.2.12-20260806";
        /// <summary>
        /// Beyond 10 m from its owner, a drone keeps working only while its current job stays
        /// inside the domain. The same value is used as FollowDistance while a job runs.
        /// </summary>
        private const float AutoLootFreeOwnerDistance = 10f;
        /// <summary>
        /// A drone without a job must be within 8 m of its owner to keep scanning. The gap to the
        /// 10 m limit stops a drone at the edge from flipping between looting and following.
        /// </summary>
        private const float AutoLootResumeOwnerDistance = 8f;
        /// <summary>
        /// FollowDistance used when there is nothing to loot, no rules are set, or the bag is
        /// latched full.
        /// </summary>
        private const float TightFollowDistance = 5f;
        /// <summary>
        /// The drone counts as arrived within 1.4 m of the hover point; the code compares squared
        /// distances against 1.96.
        /// </summary>
        private const float LootArrivalDistance = 1.4f;
        /// <summary>
        /// Maximum age of a job counted from StartTime, covering both moving and waiting. Past it,
        /// ProcessLootJob clears the job with reason timeout.
        /// </summary>
        private const float LootJobTimeoutSeconds = 18f;
        /// <summary>
        /// If the drone is outside arrival distance and has made no progress for this many seconds,
        /// ProcessLootJob teleports it to the hover point.
        /// </summary>
        private const float LootMoveStuckSeconds = 5f;
        /// <summary>
        /// Flight speed in metres per second. MoveDroneToLootTarget steps at least 0.2 s per tick,
        /// so each tick moves the drone up to 2.8 m.
        /// </summary>
        private const float AutoLootFlightSpeed = 14f;
        /// <summary>
        /// The squared distance must shrink by more than this margin before the stuck timer resets,
        /// so small jitter does not count as progress.
        /// </summary>
        private const float LootProgressEpsilonSq = 0.04f;
        /// <summary>
        /// How long a HUD message stays visible after it is set.
        /// </summary>
        private const float HudMessageSeconds = 4f;
        /// <summary>
        /// Marks a HUD payload that carries a localization key and its arguments instead of
        /// finished text, so each client resolves it in its own language.
        /// </summary>
        private const string LocalizedHudPayloadPrefix = "L1|";
        /// <summary>
        /// Grace period after a job ends during which IsLootJobActive still reports true.
        /// </summary>
        private const float RecentLootActivitySeconds = 1.25f;
        /// <summary>
        /// Minimum gap between two scheduler dialogues for the same source-to-target drone pair.
        /// </summary>
        private const float SchedulerDialogueCooldownSeconds = 3f;
        /// <summary>
        /// A container pre-lock armed by the owner expires after this many seconds unless it is
        /// released earlier.
        /// </summary>
        private const float OwnerLootInteractionPreLockTimeoutSeconds = 5f;
        private const string DiagnosticSession = "dtio-autoloot-chain-20260709";
        private const string CooperativeLootEvidenceSession = "DTIO-LOOT-COOPERATIVE-1.1.57.4-20260723";
        private const string TransferEvidenceSession = "DTIO-LOOT-TRANSFER-DELTA-1.1.57.24-20260725";
        /// <summary>
        /// Set once Register has hooked the mod events, so repeated calls do not add the handlers
        /// twice.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// True once the package type has a package id; after that EnsureNetPackageRegistered skips
        /// the lookup.
        /// </summary>
        private static bool registeredNetPackage;
        /// <summary>
        /// Countdown to the next 0.2 s tick, reduced by frame time in OnGameUpdate.
        /// </summary>
        private static float updateTimer;
        /// <summary>
        /// Countdown to the next search round. It is reduced by the tick interval, not by frame
        /// time.
        /// </summary>
        private static float scanTimer;
        /// <summary>
        /// Counter behind NextDiagnosticChain, which gives each drone tick its own chain id in the
        /// logs.
        /// </summary>
        private static int diagnosticChainId;
        /// <summary>
        /// Rising access counter that orders cached chunk indexes for least-recently-used eviction.
        /// </summary>
        private static long chunkTileEntityIndexAccessSequence;
        /// <summary>
        /// Chain id of the drone being scanned, used by logging inside the search helpers; null
        /// outside a scan.
        /// </summary>
        private static string activeScanChain;

        /// <summary>
        /// Package registration is attempted on every call, including repeats, because the package
        /// tables may not exist yet on the first call. Event handlers are hooked only once.
        /// </summary>
        public static void Register() {
            EnsureNetPackageRegistered();
            if (registered) {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DebugLog("registered packageRegistered=" + registeredNetPackage);
        }


        /// <summary>
        /// Gives the auto-loot package a package id in three steps: add the type to the known-type
        /// table, look up an existing id, and if there is none claim a free id by hand. Returns
        /// false while the manager's tables are still null, so callers can simply try again later.
        /// </summary>
        public static bool EnsureNetPackageRegistered() {
            Type packageType = typeof(NetPackageDTIODroneAutoLoot);
            EnsureKnownPackageType(packageType);
            if (registeredNetPackage) {
                return true;
            }

            try {
                if (NetPackageManager.PackageMappings == null || NetPackageManager.packageClassToPackageId == null) {
                    return false;
                }

                if (NetPackageManager.GetPackageId(packageType) >= 0) {
                    registeredNetPackage = true;
                    return true;
                }
            } catch (KeyNotFoundException) {
            } catch (Exception ex) {
                DebugLog("package id check failed error=" + ex.Message);
            }

            return TryManualAddPackageMapping(packageType);
        }

        /// <summary>
        /// Opens the window only for a drone the player owns and only when the player has auto-loot
        /// unlocked. The drone and player ids are kept so the window can fetch the drone later
        /// through GetPendingDrone.
        /// </summary>
        public static void OpenAutoLootWindow(EntityDrone drone, EntityPlayerLocal player, LocalPlayerUI ui) {
            if (drone == null || player == null || ui == null || ui.windowManager == null) {
                DebugLog("window open skipped reason=missing-context");
                return;
            }

            if (!drone.belongsToPlayerId(player.entityId)) {
                DebugLog("window open skipped player=" + player.entityId + " drone=" + drone.entityId
                    + " reason=not-owned");
                return;
            }

            if (!DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player)) {
                GameManager.ShowTooltip(player, DTIOLocalization.Get("dtioAutoLootLocked"), false, false, 0f);
                DebugLog("window open skipped player=" + player.entityId + " drone=" + drone.entityId
                    + " reason=ai-locked");
                return;
            }

            pendingDroneId = drone.entityId;
            pendingPlayerEntityId = player.entityId;
            // Any open dialog is closed first, so the auto-loot window replaces the drone
            // conversation rather than opening on top of it.
            ui.windowManager.Close("dialog");
            ui.windowManager.Open(WindowGroupId, true);
            DebugLog("window opened player=" + player.entityId + " drone=" + drone.entityId);
        }

        /// <summary>
        /// Returns the remembered drone only to the player who opened the window. The drone is
        /// looked up again on every call, so one that died, unloaded or changed owner yields null.
        /// </summary>
        public static EntityDrone GetPendingDrone(EntityPlayerLocal player) {
            if (player == null || pendingDroneId < 0 || pendingPlayerEntityId != player.entityId) {
                return null;
            }

            return FindOwnedDroneById(player.entityId, pendingDroneId);
        }

        /// <summary>
        /// A null player clears the pending drone unconditionally; otherwise only the player who
        /// opened the window can clear it.
        /// </summary>
        public static void ClearPending(EntityPlayerLocal player) {
            if (player == null || pendingPlayerEntityId == player.entityId) {
                pendingDroneId = -1;
                pendingPlayerEntityId = -1;
            }
        }

        /// <summary>
        /// Enabled means the metadata flag is non-zero and the owner currently has auto-loot
        /// unlocked. A flag left on after the owner loses the unlock reads as disabled.
        /// </summary>
        public static bool IsEnabled(EntityDrone drone) {
            EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
            int enabledValue;
            return drone != null && owner != null
                && DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(owner)
                && drone.OriginalItemValue != null
                && drone.OriginalItemValue.TryGetMetadata(EnabledMetadataKey, out enabledValue)
                && enabledValue != 0;
        }

        /// <summary>
        /// True while the drone holds a job and for 1.25 s after the job ends. An expired grace
        /// entry is removed by the first call that finds it.
        /// </summary>
        public static bool IsLootJobActive(EntityDrone drone) {
            if (drone == null) {
                return false;
            }

            if (LootJobs.ContainsKey(drone.entityId)) {
                return true;
            }

            float until;
            if (RecentLootActivityUntil.TryGetValue(drone.entityId, out until)) {
                if (Time.time <= until) {
                    return true;
                }
                // The grace entry has expired, so it is dropped here rather than by a separate
                // sweep.
                RecentLootActivityUntil.Remove(drone.entityId);
            }

            return false;
        }

        /// <summary>
        /// Drops the grace entry and then clears the job. If a job was actually running,
        /// ClearLootJob starts a new 1.25 s grace window, so IsLootJobActive stays true briefly
        /// afterwards.
        /// </summary>
        public static void InterruptForCombat(EntityDrone drone, string reason) {
            if (drone == null) {
                return;
            }
            RecentLootActivityUntil.Remove(drone.entityId);
            ClearLootJob(drone, drone.Owner as EntityPlayer, "combat-priority-" + (reason ?? "target"));
        }

        /// <summary>
        /// A drone with no item value or no stored mode reads as Conservative.
        /// </summary>
        public static DTIODroneAutoLootMode GetMode(EntityDrone drone) {
            if (drone == null || drone.OriginalItemValue == null) {
                return DTIODroneAutoLootMode.Conservative;
            }
            string mode;
            return drone.OriginalItemValue.TryGetMetadata(ModeMetadataKey, out mode) && !string.IsNullOrEmpty(mode)
                ? ParseMode(mode) : DTIODroneAutoLootMode.Conservative;
        }

        /// <summary>
        /// Any value outside the three modes is shown as Conservative, the same as NormalizeMode.
        /// </summary>
        public static string GetModeDisplayName(DTIODroneAutoLootMode mode) {
            switch (NormalizeMode(mode)) {
                case DTIODroneAutoLootMode.Invasive: return DTIOLocalization.Get("dtioAutoLootModeInvasive");
                case DTIODroneAutoLootMode.Spoils: return DTIOLocalization.Get("dtioAutoLootModeSpoils");
                default: return DTIOLocalization.Get("dtioAutoLootModeConservative");
            }
        }

        /// <summary>
        /// Cycles Conservative, Invasive, Spoils and back to Conservative. An unknown value is
        /// treated as Conservative and therefore moves on to Invasive.
        /// </summary>
        public static DTIODroneAutoLootMode GetNextMode(DTIODroneAutoLootMode mode) {
            switch (NormalizeMode(mode)) {
                case DTIODroneAutoLootMode.Conservative: return DTIODroneAutoLootMode.Invasive;
                case DTIODroneAutoLootMode.Invasive: return DTIODroneAutoLootMode.Spoils;
                default: return DTIODroneAutoLootMode.Conservative;
            }
        }

        /// <summary>
        /// The mode is sent as its integer text. The server or a single player applies it directly.
        /// A client sends a request and also sets the mode locally at once, so its UI does not wait
        /// for the broadcast.
        /// </summary>
        public static void RequestMode(EntityDrone drone, EntityPlayerLocal player, DTIODroneAutoLootMode mode) {
            if (drone == null || player == null || !drone.belongsToPlayerId(player.entityId)) {
                return;
            }
            mode = NormalizeMode(mode);
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            string payload = ((int)mode).ToString(CultureInfo.InvariantCulture);
            if (connectionManager == null || connectionManager.IsServer) {
                ApplyModeOnServer(drone.entityId, player.entityId, payload, "local");
                return;
            }
            EnsureNetPackageRegistered();
            NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                .SetupState(DTIODroneAutoLootMessageType.RequestMode, player.entityId, drone.entityId, false, payload);
            connectionManager.SendToServer(package);
            ApplyModeLocal(drone, mode, "client-predict");
        }

        /// <summary>
        /// The drone is paused when any interaction source is recorded for it, or, on the server,
        /// when the lock manager reports the drone as locked.
        /// </summary>
        public static bool IsInteractionPaused(EntityDrone drone) {
            if (drone == null) {
                return false;
            }
            HashSet<string> sources;
            if (InteractionPauseSources.TryGetValue(drone.entityId, out sources) && sources.Count > 0) {
                return true;
            }
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer && LockManager.Instance != null && LockManager.Instance.IsLockedServer(drone, 0);
        }

        /// <summary>
        /// The pause is applied to the local record first so the local UI reacts at once, and then
        /// the server applies it. NormalizeInteractionSource strips the -local suffix again, so
        /// both sides record the same source name.
        /// </summary>
        public static void RequestInteractionState(EntityDrone drone, EntityPlayerLocal player, bool paused, string source) {
            if (drone == null || player == null || !drone.belongsToPlayerId(player.entityId)) {
                return;
            }
            ApplyInteractionStateLocal(drone, paused, (source ?? string.Empty) + "-local");
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer) {
                ApplyInteractionStateOnServer(drone.entityId, player.entityId, paused, source);
                return;
            }
            EnsureNetPackageRegistered();
            NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                .SetupState(DTIODroneAutoLootMessageType.RequestInteraction, player.entityId, drone.entityId, paused, source ?? string.Empty);
            connectionManager.SendToServer(package);
        }

        /// <summary>
        /// Asks the server to reserve, or release, one container position for the owner before the
        /// owner opens it, so the owner's drones leave that container alone.
        /// </summary>
        public static void RequestOwnerLootInteractionPreLock(EntityPlayerLocal player, Vector3i containerPosition, bool paused, string source) {
            if (player == null) {
                return;
            }
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer) {
                ApplyOwnerLootInteractionPreLockOnServer(player.entityId, containerPosition, paused, source);
                return;
            }
            EnsureNetPackageRegistered();
            NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                .SetupOwnerContainerInteractionPreLock(player.entityId, containerPosition, paused, source ?? string.Empty);
            connectionManager.SendToServer(package);
        }

        /// <summary>
        /// The payload is x|y|z with an optional |source. The split stops at four parts, so the
        /// source may itself contain pipes: "10|64|-3|ui|a" gives position (10,64,-3) and source
        /// "ui|a". Fewer than three parts, or a coordinate that is not an integer, returns false
        /// with a zero position.
        /// </summary>
        internal static bool TryParseOwnerContainerInteractionPreLockPayload(string payload, out Vector3i containerPosition, out string source) {
            containerPosition = Vector3i.zero;
            source = string.Empty;
            if (string.IsNullOrEmpty(payload)) {
                return false;
            }
            string[] parts = payload.Split(new char[] { '|' }, 4);
            int x;
            int y;
            int z;
            if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)) {
                return false;
            }
            containerPosition = new Vector3i(x, y, z);
            source = parts.Length == 4 ? parts[3] : string.Empty;
            return true;
        }

        /// <summary>
        /// Lists only include and category tokens, skipping deny and default-accept tokens.
        /// Duplicates are removed case-insensitively and the list holds at most 32 entries.
        /// </summary>
        public static void GetTargets(EntityDrone drone, List<string> output) {
            output.Clear();
            List<string> tokens = new List<string>();
            GetRuleTokens(drone, tokens);
            for (int i = 0; i < tokens.Count && output.Count < MaxTargets; i++) {
                string token = tokens[i];
                if (!IsDenyToken(token) && !IsDefaultAcceptToken(token) && !ContainsTarget(output, token)) {
                    output.Add(token);
                }
            }
        }

        /// <summary>
        /// Splits the stored tokens into a rule set. default-accept switches the default to Accept,
        /// deny tokens lose their prefix and go to the blacklist, cat: tokens become category
        /// gates, and every other token is an exact include. The order of the tokens does not
        /// change the result.
        /// </summary>
        public static DTIOLootRuleSetContract GetRuleSet(EntityDrone drone) {
            List<string> tokens = new List<string>(), gates = new List<string>(),
                includes = new List<string>(), deny = new List<string>();
            GetRuleTokens(drone, tokens);
            DTIOLootDefaultBehavior defaultBehavior = DTIOLootDefaultBehavior.Reject;
            for (int i = 0; i < tokens.Count; i++) {
                string token = tokens[i];
                if (IsDefaultAcceptToken(token)) {
                    defaultBehavior = DTIOLootDefaultBehavior.Accept;
                } else if (IsDenyToken(token)) {
                    deny.Add(token.Substring(DenyTokenPrefix.Length));
                } else if (IsCategoryTarget(token)) {
                    gates.Add(token);
                } else {
                    includes.Add(token);
                }
            }

            // The schema is at least 1, even if the stored metadata holds zero or a negative
            // value.
            int schemaVersion = 1;
            int metadataSchema;
            if (drone != null && drone.OriginalItemValue != null &&
                drone.OriginalItemValue.TryGetMetadata(RuleSchemaMetadataKey, out metadataSchema)) {
                schemaVersion = Math.Max(1, metadataSchema);
            }
            return new DTIOLootRuleSetContract(schemaVersion, defaultBehavior, gates, includes, deny);
        }

        /// <summary>
        /// Replaces the drone's rule tokens with a panel rule set on the authoritative side. A rule
        /// set flagged with conflicts, or one that needs more than 32 tokens, is rejected whole and
        /// nothing changes; unknown categories and item names are dropped silently. The enabled
        /// flag is kept as it is.
        /// </summary>
        internal static bool ApplyPanelRuleSetAuthoritative(
            EntityDrone drone,
            DTIOLootRuleSetContract ruleSet) {
            if (drone == null || drone.OriginalItemValue == null ||
                ruleSet == null || ruleSet.HasConflicts) {
                return false;
            }

            // Tokens are rebuilt in a fixed order: category gates, exact includes, deny tokens,
            // then default-accept. The same rule set therefore always produces the same stored
            // string.
            List<string> tokens = new List<string>();
            for (int i = 0; i < ruleSet.CategoryGates.Count; i++) {
                string token = NormalizeItemName(ruleSet.CategoryGates[i]);
                if (IsCategoryTarget(token) && IsKnownCategory(token)) {
                    tokens.Add(token);
                }
            }
            for (int i = 0; i < ruleSet.ExactIncludes.Count; i++) {
                string itemName = NormalizeItemName(ruleSet.ExactIncludes[i]);
                if (ItemClass.GetItemClass(itemName, false) != null &&
                    !ContainsTarget(tokens, itemName)) {
                    tokens.Add(itemName);
                }
            }
            for (int i = 0; i < ruleSet.ExactBlacklist.Count; i++) {
                string itemName = NormalizeItemName(ruleSet.ExactBlacklist[i]);
                string token = DenyTokenPrefix + itemName;
                if (ItemClass.GetItemClass(itemName, false) != null &&
                    !ContainsTarget(tokens, token)) {
                    tokens.Add(token);
                }
            }
            if (ruleSet.DefaultBehavior == DTIOLootDefaultBehavior.Accept) {
                tokens.Add(DefaultAcceptToken);
            }
            // Example: 30 includes plus 2 deny items plus default-accept make 33 tokens, so the
            // whole request fails and returns false.
            if (tokens.Count > MaxTargets) {
                return false;
            }

            bool enabled = IsEnabledMetadataSet(drone);
            ApplyStateLocal(drone, enabled, SerializeTargets(tokens), "panel-rule-authority");
            drone.OriginalItemValue.SetMetadata(
                RuleSchemaMetadataKey, Math.Max(1, ruleSet.SchemaVersion));
            // The revision is one past the panel authority's current revision. It is computed in
            // 64 bits and capped at int.MaxValue so it cannot wrap to a negative number.
            drone.OriginalItemValue.SetMetadata(
                RuleRevisionMetadataKey,
                (int)Math.Min(int.MaxValue,
                    DTIOOperationPanelAuthorityRuntime.GetRevision(drone) + 1L));
            drone.SendSyncData(128);
            return true;
        }

        /// <summary>
        /// Writes the current tokens back unchanged together with the new flag, so only the enabled
        /// state changes. Disabling still clears any job and full-bag latch through
        /// ApplyStateLocal.
        /// </summary>
        internal static void ApplyPanelEnabledAuthoritative(EntityDrone drone, bool enabled) {
            List<string> tokens = new List<string>();
            GetRuleTokens(drone, tokens);
            ApplyStateLocal(drone, enabled, SerializeTargets(tokens), "panel-enabled-authority");
            drone.SendSyncData(128);
        }

        /// <summary>
        /// Lists item classes through the game's item listing, using the trimmed query as filter or
        /// null when it is blank. Keeps up to 96 named items that fit the category token; a blank
        /// or cat:all token lets every item through.
        /// </summary>
        public static void SearchItems(string query, string categoryToken, XUi xui, List<ItemClass> output) {
            output.Clear();
            string filter = (query ?? string.Empty).Trim();
            SearchBuffer.Clear();
            ItemClass.GetItemsAndBlocks(SearchBuffer, -1, -1, null, filter.Length > 0 ? filter : null,
                false, EnumCreativeMode.Player, false, true, xui);
            for (int i = 0; i < SearchBuffer.Count && output.Count < MaxSearchResults; i++) {
                ItemClass itemClass = SearchBuffer[i];
                if (itemClass != null && !string.IsNullOrEmpty(itemClass.GetItemName())
                    && CategoryMatchesItem(itemClass, categoryToken)) {
                    output.Add(itemClass);
                }
            }
        }

        public static int GetCategoryCount() {
            return Categories.Length;
        }

        /// <summary>
        /// An index outside the category table yields an empty token instead of throwing.
        /// </summary>
        public static string GetCategoryToken(int index) {
            return index >= 0 && index < Categories.Length ? Categories[index].Token : string.Empty;
        }

        /// <summary>
        /// An index outside the category table yields an empty name instead of throwing.
        /// </summary>
        public static string GetCategoryDisplayName(int index) {
            return index >= 0 && index < Categories.Length
                ? DTIOLocalization.Get(Categories[index].LocalizationKey) : string.Empty;
        }

        /// <summary>
        /// Only checks the cat: prefix, case-insensitively. Whether the category actually exists is
        /// checked separately by IsKnownCategory.
        /// </summary>
        public static bool IsCategoryTarget(string target) {
            return !string.IsNullOrEmpty(target) && target.StartsWith("cat:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A known category token shows its localized name. An unknown cat: token falls through to
        /// the item lookup, which returns the token itself because no item has that name.
        /// </summary>
        public static string GetTargetDisplayName(string target) {
            if (IsCategoryTarget(target)) {
                for (int i = 0; i < Categories.Length; i++) {
                    if (string.Equals(Categories[i].Token, target, StringComparison.OrdinalIgnoreCase)) {
                        return DTIOLocalization.Get(Categories[i].LocalizationKey);
                    }
                }
            }
            return GetItemDisplayName(target);
        }

        /// <summary>
        /// Unknown or empty names are returned as given. For a known item the localized name is
        /// used, unless it is empty or equal to the internal name; in that case GetItemName is
        /// shown.
        /// </summary>
        public static string GetItemDisplayName(string itemName) {
            ItemClass itemClass = string.IsNullOrEmpty(itemName) ? null : ItemClass.GetItemClass(itemName, false);
            if (itemClass == null) {
                return itemName ?? string.Empty;
            }
            string localized = itemClass.GetLocalizedItemName() ?? Localization.Get(itemClass.Name, false);
            return !string.IsNullOrEmpty(localized) && localized != itemClass.Name ? localized : itemClass.GetItemName();
        }

        /// <summary>
        /// Unknown items fall back to using the name itself as the icon name.
        /// </summary>
        public static string GetItemIconName(string itemName) {
            ItemClass itemClass = string.IsNullOrEmpty(itemName) ? null : ItemClass.GetItemClass(itemName, false);
            return itemClass != null ? itemClass.GetIconName() : itemName;
        }

        /// <summary>
        /// Unknown items are drawn with a white tint, so the icon is not recoloured.
        /// </summary>
        public static Color GetItemIconTint(string itemName) {
            ItemClass itemClass = string.IsNullOrEmpty(itemName) ? null : ItemClass.GetItemClass(itemName, false);
            return itemClass != null ? itemClass.GetIconTint(null) : Color.white;
        }

        /// <summary>
        /// Only enabling is checked against the unlock; disabling always goes through. A client
        /// sends the request and applies the same state locally as a prediction, and the server's
        /// broadcast later confirms or overwrites it.
        /// </summary>
        public static void RequestState(EntityDrone drone, EntityPlayerLocal player, bool enabled, List<string> targets) {
            if (drone == null || player == null) {
                return;
            }
            if (enabled && !DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player)) {
                GameManager.ShowTooltip(player, DTIOLocalization.Get("dtioAutoLootLocked"), false, false, 0f);
                return;
            }

            string serializedTargets = SerializeTargets(targets);
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer) {
                ApplyStateOnServer(drone.entityId, player.entityId, enabled, serializedTargets, "local");
                return;
            }

            EnsureNetPackageRegistered();
            NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                .SetupState(DTIODroneAutoLootMessageType.RequestState, player.entityId, drone.entityId, enabled, serializedTargets);
            connectionManager.SendToServer(package);
            ApplyStateLocal(drone, enabled, serializedTargets, "client-predict");
        }

        /// <summary>
        /// Shorter overloads that drop the error and critical flags.
        /// </summary>
        public static bool TryGetHudMessage(EntityDrone drone, out string message) {
            bool isError;
            bool isCritical;
            return TryGetHudMessage(drone, out message, out isError, out isCritical);
        }

        public static bool TryGetHudMessage(EntityDrone drone, out string message, out bool isError) {
            bool isCritical;
            return TryGetHudMessage(drone, out message, out isError, out isCritical);
        }

        /// <summary>
        /// Returns the drone's current HUD text while it is still before its HideAt time. Expired
        /// entries stay in the dictionary but are ignored here.
        /// </summary>
        public static bool TryGetHudMessage(
            EntityDrone drone,
            out string message,
            out bool isError,
            out bool isCritical) {
            message = string.Empty;
            isError = false;
            isCritical = false;
            if (drone == null) {
                return false;
            }
            HudMessage hudMessage;
            if (!HudMessages.TryGetValue(drone.entityId, out hudMessage) || Time.time > hudMessage.HideAt) {
                return false;
            }
            message = hudMessage.Text;
            isError = hudMessage.IsError;
            isCritical = hudMessage.IsCritical;
            return !string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// On the server the job table decides. On a client the last broadcast phase counts until
        /// its HideAt, which the server refreshes on every job tick.
        /// </summary>
        public static bool TryGetLootStatus(EntityDrone drone, out string statusText) {
            statusText = string.Empty;
            if (drone == null) {
                return false;
            }

            LootJob job;
            if (LootJobs.TryGetValue(drone.entityId, out job) && job != null && job.Phase != AutoLootPhase.None) {
                statusText = DTIOLocalization.Get("dtioAutoLootStatusActive");
                return true;
            }

            ClientLootStatus clientStatus;
            if (ClientLootStatuses.TryGetValue(drone.entityId, out clientStatus)
                && Time.time <= clientStatus.HideAt
                && clientStatus.Phase != AutoLootPhase.None) {
                statusText = DTIOLocalization.Get("dtioAutoLootStatusActive");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Server side of a state request. The drone must exist and belong to the requesting
        /// player, and a request to enable is turned into disable when the owner is locked. The
        /// state is then stored, synced and broadcast to every client.
        /// </summary>
        internal static void ApplyStateOnServer(int droneEntityId, int playerEntityId, bool enabled, string serializedTargets, string source) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null) {
                DebugLog("state server skipped source=" + source + " player=" + playerEntityId
                    + " drone=" + droneEntityId + " reason=missing-or-not-owned");
                return;
            }

            EntityPlayer owner = drone.Owner as EntityPlayer;
            if (enabled && !DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(owner)) {
                enabled = false;
                DebugLog("state server rejected source=" + source + " player=" + playerEntityId
                    + " drone=" + droneEntityId + " reason=ai-locked");
            }

            ApplyStateLocal(drone, enabled, serializedTargets, source);
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData(128);

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                    .SetupState(DTIODroneAutoLootMessageType.BroadcastState, playerEntityId, droneEntityId, enabled, serializedTargets);
                connectionManager.SendPackage(package);
            }
        }

        /// <summary>
        /// Client side of the state broadcast. A drone that is not loaded, or not owned by the
        /// given player, is ignored.
        /// </summary>
        internal static void ApplyStateBroadcast(int droneEntityId, int playerEntityId, bool enabled, string serializedTargets) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone != null) {
                ApplyStateLocal(drone, enabled, serializedTargets, "broadcast");
            }
        }

        /// <summary>
        /// Applies a requested mode and broadcasts the parsed value, so a malformed payload reaches
        /// every client as Conservative.
        /// </summary>
        internal static void ApplyModeOnServer(int droneEntityId, int playerEntityId, string payload, string source) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null) { return; }
            DTIODroneAutoLootMode mode = ParseMode(payload);
            ApplyModeLocal(drone, mode, source);
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData(128);
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                connectionManager.SendPackage(NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>().SetupState(
                    DTIODroneAutoLootMessageType.BroadcastMode, playerEntityId, droneEntityId, false,
                    ((int)mode).ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Client side of the mode broadcast; it goes through ParseMode again, so the same fallback
        /// applies.
        /// </summary>
        internal static void ApplyModeBroadcast(int droneEntityId, int playerEntityId, string payload) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone != null) { ApplyModeLocal(drone, ParseMode(payload), "broadcast"); }
        }

        /// <summary>
        /// Server side of a pause request. The drone must belong to the requesting player, and the
        /// result is broadcast with the original source name.
        /// </summary>
        internal static void ApplyInteractionStateOnServer(int droneEntityId, int playerEntityId, bool paused, string source) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null) {
                return;
            }

            ApplyInteractionStateLocal(drone, paused, (source ?? string.Empty) + "-server");
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                connectionManager.SendPackage(NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                    .SetupState(DTIODroneAutoLootMessageType.BroadcastInteraction, playerEntityId, droneEntityId, paused, source ?? string.Empty));
            }
        }

        internal static void ApplyInteractionStateBroadcast(int droneEntityId, int playerEntityId, bool paused, string source) {
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone != null) {
                ApplyInteractionStateLocal(drone, paused, (source ?? string.Empty) + "-broadcast");
            }
        }

        /// <summary>
        /// A release removes the pre-lock only if it names the same position, so a late release for
        /// an older container cannot drop a newer one. Arming replaces any earlier pre-lock of the
        /// player, since there is one per player, sets a 5 s expiry, and clears the jobs of that
        /// player's drones aimed at exactly that fixed container.
        /// </summary>
        internal static void ApplyOwnerLootInteractionPreLockOnServer(int playerEntityId, Vector3i containerPosition, bool paused, string source) {
            if (playerEntityId < 0) {
                return;
            }
            if (!paused) {
                PendingContainerInteraction pending;
                if (OwnerContainerInteractionPreLocks.TryGetValue(playerEntityId, out pending)
                    && pending.Position == containerPosition) {
                    OwnerContainerInteractionPreLocks.Remove(playerEntityId);
                }
                DebugLog("container-loot-prelock released player=" + playerEntityId
                    + " pos=" + containerPosition + " source=" + (source ?? string.Empty));
                return;
            }

            OwnerContainerInteractionPreLocks[playerEntityId] = new PendingContainerInteraction(
                containerPosition,
                Time.time + OwnerLootInteractionPreLockTimeoutSeconds);
            World serverWorld = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (serverWorld != null) {
                List<EntityDrone> serverDrones = DTIOWorldEntityRegistry.GetDrones(serverWorld);
                for (int i = 0; i < serverDrones.Count; i++) {
                    EntityDrone serverDrone = serverDrones[i];
                    LootJob serverJob;
                    if (serverDrone != null && serverDrone.belongsToPlayerId(playerEntityId)
                        && LootJobs.TryGetValue(serverDrone.entityId, out serverJob)
                        && IsFixedContainerCandidateAt(serverJob != null ? serverJob.Candidate : null, containerPosition)) {
                        ClearLootJob(serverDrone, serverDrone.Owner as EntityPlayer, "owner-container-prelock-exact");
                    }
                }
            }
            DebugLog("container-loot-prelock armed player=" + playerEntityId
                + " pos=" + containerPosition + " source=" + (source ?? string.Empty));
        }

        /// <summary>
        /// Broadcasts a hold state with its revision number as the payload. Only the server sends
        /// it, and negative ids are ignored.
        /// </summary>
        internal static void BroadcastInteractionHoldOnServer(int playerEntityId, int droneEntityId, bool enabled, int revision) {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer || playerEntityId < 0 || droneEntityId < 0) {
                return;
            }
            EnsureNetPackageRegistered();
            connectionManager.SendPackage(NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>().SetupState(
                DTIODroneAutoLootMessageType.BroadcastInteractionHold, playerEntityId, droneEntityId, enabled,
                revision.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Only the local player who owns the drone shows the message; every other client receives
        /// the broadcast and drops it.
        /// </summary>
        internal static void ShowHudMessageBroadcast(int droneEntityId, int playerEntityId, string payload) {
            EntityPlayerLocal local = GetLocalPlayer();
            if (local == null || local.entityId != playerEntityId) {
                return;
            }
            EntityDrone drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone != null) {
                string text;
                bool isError, isCritical;
                DecodeHudPayload(payload, out text, out isError, out isCritical);
                ShowHudMessageLocal(drone, text, isError, isCritical);
            }
        }

        /// <summary>
        /// Phase None removes the client status. Any other phase is shown for 1.5 s, and the server
        /// resends it on every job tick to keep it alive.
        /// </summary>
        internal static void ApplyLootStatusBroadcast(int droneEntityId, int playerEntityId, string payload) {
            EntityPlayerLocal local = GetLocalPlayer();
            if (local == null || local.entityId != playerEntityId) {
                return;
            }

            AutoLootPhase phase = ParsePhase(payload);
            if (phase == AutoLootPhase.None) {
                ClientLootStatuses.Remove(droneEntityId);
            } else {
                ClientLootStatuses[droneEntityId] = new ClientLootStatus(phase, Time.time + ScanIntervalSeconds);
            }
        }

        /// <summary>
        /// Runs only on the server or host, and only when the runtime is enabled and a world
        /// exists. Every 0.2 s it updates all enabled drones, passing allowNewScan true only on
        /// ticks where scanTimer has run out.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data) {
            if (!DTIOEnvironment.RuntimeEnabled || GameManager.Instance == null || GameManager.Instance.World == null) {
                return;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer) {
                return;
            }

            updateTimer -= Time.deltaTime;
            if (updateTimer > 0f) {
                return;
            }

            updateTimer = UpdateIntervalSeconds;
            scanTimer -= UpdateIntervalSeconds;
            ScanEnabledDrones(GameManager.Instance.World, scanTimer <= 0f);
            if (scanTimer <= 0f) {
                scanTimer = ScanIntervalSeconds;
            }
        }

        /// <summary>
        /// Rebuilds the list of enabled, living, loaded drones on every tick;
        /// AssignCooperativeLootJobs later reads the same list to find helpers. The per-owner
        /// materialization budget is reset only at the start of a scan round.
        /// </summary>
        private static void ScanEnabledDrones(World world, bool allowNewScan) {
            if (allowNewScan) {
                FixedContainerMaterializedOwnersThisScanRound.Clear();
            }
            DroneBuffer.Clear();
            List<EntityDrone> candidates = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < candidates.Count; i++) {
                EntityDrone drone = candidates[i];
                if (drone != null && !drone.IsDead() && !drone.IsMarkedForUnload() && IsEnabled(drone)) {
                    DroneBuffer.Add(drone);
                }
            }
            if (allowNewScan && DebugLogEnabled) {
                StringBuilder ids = new StringBuilder();
                for (int i = 0; i < DroneBuffer.Count; i++) {
                    if (ids.Length > 0) {
                        ids.Append(',');
                    }
                    ids.Append(DroneBuffer[i].entityId.ToString(CultureInfo.InvariantCulture));
                }
                DebugLog("scan-cycle registryDrones=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                    + " enabledDrones=" + DroneBuffer.Count.ToString(CultureInfo.InvariantCulture)
                    + " enabledIds=" + (ids.Length > 0 ? ids.ToString() : "none"));
            }
            // Each drone gets a new chain id per tick and runs inside its own try block, so an
            // exception for one drone is logged and the remaining drones are still updated.
            for (int i = 0; i < DroneBuffer.Count; i++) {
                try {
                    string chain = NextDiagnosticChain();
                    DiagnosticChains[DroneBuffer[i].entityId] = chain;
                    Diag(chain, "tick drone=" + DroneBuffer[i].entityId
                        + " index=" + i.ToString(CultureInfo.InvariantCulture)
                        + " enabledCount=" + DroneBuffer.Count.ToString(CultureInfo.InvariantCulture)
                        + " allowNewScan=" + allowNewScan);
                    UpdateDroneLoot(world, DroneBuffer[i], allowNewScan);
                } catch (Exception ex) {
                    DTIOLog.Error("Drone auto-loot update failed drone="
                        + (DroneBuffer[i] != null ? DroneBuffer[i].entityId : -1) + " error=" + ex);
                }
            }
        }

        /// <summary>
        /// Per-drone state machine. Gates run in this order: damage shutdown and behavior
        /// ownership, aggressive policy, full-bag latch, availability, radius, domain, owner
        /// distance, rules, then mode. A failing gate returns, usually after clearing the job. A
        /// job that survives is advanced; otherwise a new search runs, but only on scan rounds.
        /// </summary>
        private static void UpdateDroneLoot(World world, EntityDrone drone, bool allowNewScan) {
            EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
            string behaviorReason = "damage-shutdown";
            if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "auto-loot-update")
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.AutoLoot, out behaviorReason)) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + SafeDroneId(drone) + " stage=behavior reason=" + behaviorReason);
                }
                ClearLootJob(drone, owner, "behavior-blocked-" + behaviorReason);
                return;
            }

            // The aggressive policy skips the rest of the update without calling ClearLootJob.
            if (DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + SafeDroneId(drone) + " owner=" + SafeEntityId(owner)
                        + " stage=policy reason=aggressive-runtime-suspended");
                }
                return;
            }

            // A latched full bag holds the drone near its owner until the bag contents change.
            if (HoldForLatchedFullBag(drone, owner)) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + SafeDroneId(drone)
                        + " stage=capacity reason=bag-full-latched");
                }
                return;
            }

            string availabilityReason;
            // Any reason other than ok drops the job, so combat, pauses, stay orders and docking
            // all end looting.
            if (!TryGetDroneAvailableForLoot(drone, owner, out availabilityReason)) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + SafeDroneId(drone) + " owner=" + SafeEntityId(owner)
                        + " stage=availability reason=" + availabilityReason
                        + " policy=" + DTIODroneCombatPolicyRuntime.GetPolicy(drone)
                        + " state=" + (drone != null ? drone.GetState().ToString() : "none"));
                }
                Diag(
                    ChainForDrone(drone),
                    "abort stage=availability drone=" + SafeDroneId(drone)
                        + " owner=" + SafeEntityId(owner) + " reason=" + availabilityReason);
                ClearLootJob(drone, owner, "unavailable");
                return;
            }

            // A radius of zero or less means the owner's level gives no auto-loot.
            // EnforceProgressionLock then turns the feature off if the unlock is missing.
            float scanRadius = DTIOArtificialIntelligenceRuntime.GetAutoLootRadius(owner);
            if (scanRadius <= 0f) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + SafeDroneId(drone) + " owner=" + SafeEntityId(owner)
                        + " stage=radius reason=not-unlocked-or-zero radius=" + scanRadius.ToCultureInvariantString());
                }
                DTIODroneCombatPolicyRuntime.NotifyAutoLootScanResult(drone, false);
                EnforceProgressionLock(drone, owner);
                return;
            }

            // The domain center moves with the owner, so a job can fall out of the domain when the
            // owner walks away.
            Vector3 domainCenter = GetAutoLootDomainCenter(owner);
            LootJob existingJob;
            LootJobs.TryGetValue(drone.entityId, out existingJob);
            Vector3 activeJobOrigin = existingJob != null && existingJob.Candidate != null
                ? existingJob.Candidate.GetWorldPosition() : Vector3.zero;
            List<string> targets;
            DTIODroneAutoLootMode diagnosticMode;
            PrefabInstance diagnosticOwnerPrefab, allowedPrefab;
            bool allowFixedContainers;
            HashSet<string> targetSet;
            LootCandidate candidate;

            // A job whose container has left the owner's domain is dropped before the distance
            // envelope is checked.
            if (existingJob != null) {
                if (existingJob.Candidate == null
                    || !IsWithinAutoLootDomain(domainCenter, activeJobOrigin, scanRadius)) {
                    string chain = ChainForDrone(drone);
                    Diag(chain, "job-abort drone=" + drone.entityId + " stage=domain candidatePos="
                        + activeJobOrigin + " ownerPos=" + owner.position + " domainCenter="
                        + domainCenter
                        + " radius=" + scanRadius.ToCultureInvariantString()
                        + " verticalHalfHeight=" + AutoLootVerticalHalfHeight.ToCultureInvariantString());
                    ClearLootJob(drone, owner, "candidate-left-planar-domain");
                    existingJob = null;
                }
            }

            // Owner-distance envelope: a false result has already sent the drone back to
            // following, and any job is dropped here.
            if (!MaintainAutoLootFollowEnvelope(drone, owner, existingJob, scanRadius)) {
                Diag(ChainForDrone(drone), "abort stage=envelope drone=" + drone.entityId
                    + " owner=" + owner.entityId + " distance=" + Vector3.Distance(drone.position, owner.position).ToCultureInvariantString() + " activeJob=" + LootJobs.ContainsKey(drone.entityId));
                ClearLootJob(drone, owner, "owner-distance");
                return;
            }

            targets = new List<string>();
            GetRuleTokens(drone, targets);
            // With no tokens at all nothing can match, not even default-accept, so the drone stays
            // close at 5 m and no search runs.
            if (targets.Count == 0) {
                if (allowNewScan) {
                    DebugLog("scan-gate drone=" + drone.entityId + " owner=" + owner.entityId
                        + " stage=targets reason=no-targets metadataPresent=" + HasTargetMetadata(drone));
                }
                DTIODroneCombatPolicyRuntime.NotifyAutoLootScanResult(drone, false);
                Diag(ChainForDrone(drone), "abort stage=targets drone=" + drone.entityId
                    + " owner=" + owner.entityId + " reason=no-targets metadataPresent=" + HasTargetMetadata(drone));
                ClearLootJob(drone, owner, "no-targets");
                drone.FollowDistance = TightFollowDistance;
                return;
            }

            // Conservative allows fixed containers only inside the prefab the owner stands in.
            // Invasive allows them anywhere in the domain. Spoils never allows them. Loot-bag
            // entities are allowed in every mode.
            diagnosticMode = GetMode(drone);
            diagnosticOwnerPrefab = null;
            allowedPrefab = null;
            allowFixedContainers = diagnosticMode != DTIODroneAutoLootMode.Spoils;
            if (diagnosticMode != DTIODroneAutoLootMode.Spoils) {
                diagnosticOwnerPrefab = GetOwnerPrefab(owner);
                DTIOPoiExplorationAuthority.ObservePlayer(owner, diagnosticOwnerPrefab);
            }
            // Outside any prefab, Conservative falls back to entity loot only. Inside one, a fixed
            // job whose container lies outside that prefab is dropped and the tick ends.
            if (diagnosticMode == DTIODroneAutoLootMode.Conservative) {
                allowedPrefab = diagnosticOwnerPrefab;
                if (allowedPrefab == null) {
                    allowFixedContainers = false;
                    // Candidate cannot be null here, because a job with a null candidate was
                    // already cleared at the domain check.
                    if (existingJob != null && !existingJob.Candidate.IsEntityLoot) {
                        ClearLootJob(drone, owner, "conservative-outside-poi");
                        existingJob = null;
                    }
                    drone.FollowDistance = TightFollowDistance;
                    Diag(ChainForDrone(drone), "mode-limited drone=" + drone.entityId
                        + " mode=Conservative reason=owner-outside-poi fixedContainers=False entityLoot=True");
                } else if (existingJob != null && !existingJob.Candidate.IsEntityLoot
                    && !IsPositionInsidePrefab(allowedPrefab, existingJob.Candidate.GetWorldPosition())) {
                    ClearLootJob(drone, owner, "conservative-left-poi");
                    return;
                }
            } else if (diagnosticMode == DTIODroneAutoLootMode.Spoils) {
                if (existingJob != null && !existingJob.Candidate.IsEntityLoot) {
                    ClearLootJob(drone, owner, "spoils-fixed-container");
                    existingJob = null;
                    drone.FollowDistance = TightFollowDistance;
                    Diag(ChainForDrone(drone), "mode-limited drone=" + drone.entityId
                        + " mode=Spoils reason=entity-loot-only fixedContainers=False entityLoot=True");
                }
            }
            Diag(ChainForDrone(drone), "targets drone=" + drone.entityId + " owner=" + owner.entityId
                + " state=" + drone.GetState() + " order=" + drone.OrderState + " mode=" + diagnosticMode
                + " targets=" + FormatTargets(targets));
            // Tokens go into a case-insensitive set, where StackMatches looks up exact and deny
            // tokens; "Foo" and "foo" therefore count as the same item.
            targetSet = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
            // An existing job is advanced on every tick, whatever the scan timer says.
            if (existingJob != null) {
                Diag(ChainForDrone(drone), "job-resume drone=" + drone.entityId
                    + " phase=" + existingJob.Phase
                    + " candidatePos=" + existingJob.Candidate.Position
                    + " candidateItem=" + existingJob.Candidate.ItemName);
                ProcessLootJob(world, drone, owner, existingJob, targetSet);
                return;
            }

            // No job is running, so the follow distance returns to 5 m before any search.
            drone.FollowDistance = TightFollowDistance;
            if (!allowNewScan) {
                Diag(ChainForDrone(drone), "skip stage=scan drone=" + drone.entityId + " reason=scan-timer");
                return;
            }

            // activeScanDroneId must be set before the search, because the reservation helpers use
            // it as the scanning drone's id when skipping containers and slots held by other jobs.
            activeScanChain = ChainForDrone(drone);
            activeScanDroneId = drone.entityId;
            if (FindLootCandidate(world, domainCenter, owner, drone, targetSet, allowedPrefab, allowFixedContainers, scanRadius, out candidate)) {
                DTIODroneCombatPolicyRuntime.NotifyAutoLootScanResult(drone, true);
                StartLootJob(drone, owner, candidate);
            }
            else {
                DTIODroneCombatPolicyRuntime.NotifyAutoLootScanResult(drone, false);
                // When nothing is found, an idle drone more than 4.5 m from the owner's chest is
                // sent back to follow mode.
                if (drone.GetState() == EntityDrone.State.Idle && !IsNearOwner(drone, owner, 4.5f)) {
                    Diag(ChainForDrone(drone), "scan-complete drone=" + drone.entityId + " result=no-candidate action=follow ownerDistance=" + Vector3.Distance(drone.position, owner.position).ToCultureInvariantString());
                    DTIODroneBehaviorCoordinator.TryTransitionState(
                        drone,
                        DTIODroneBehaviorOwner.AutoLoot,
                        EntityDrone.State.FollowOwner,
                        true,
                        "auto-loot-no-candidate");
                } else {
                    Diag(ChainForDrone(drone), "scan-complete drone=" + drone.entityId + " result=no-candidate action=none state=" + drone.GetState());
                }
            }
            // Reset so that logging and reservation checks outside a scan do not pick up this
            // drone's id.
            activeScanChain = null;
            activeScanDroneId = -1;
        }

        /// <summary>
        /// Finds the best candidate for one drone. Fixed containers come from cached per-chunk
        /// tile-entity indexes and are filtered by domain, prefab, block reasons and cooldowns;
        /// opened ones are searched at once and unopened ones are queued. Loot-bag entities come
        /// from a spatial query and from the world registry. The lowest score wins. Unopened
        /// containers are generated only if they could beat it, and other drones' containers are a
        /// last resort.
        /// </summary>
        private static bool FindLootCandidate(World world, Vector3 center, EntityPlayer opener, EntityDrone scanner, HashSet<string> targetSet, PrefabInstance allowedPrefab, bool allowFixedContainers, float scanRadius, out LootCandidate candidate) {
            candidate = null;
            if (world == null || opener == null) {
                return false;
            }

            LootCandidate bestCandidate = null;
            float bestScore = float.MaxValue;
            List<LootCandidate> fixedUnopenedCandidates = new List<LootCandidate>();
            float scanStart = Time.realtimeSinceStartup;
            int chunkChecks = 0;
            int loadedChunks = 0;
            int tileEntities = 0;
            int indexedTileEntities = 0;
            int yBucketCandidates = 0;
            int chunkCacheHits = 0;
            int chunkCacheRebuilds = 0;
            int chunkCacheEvictions = 0;
            float indexDurationMs = 0f;
            float rebuildDurationMs = 0f;
            float filterDurationMs = 0f;
            int fixedDomainPassed = 0;
            int fixedPrefabPassed = 0;
            int fixedLootables = 0;
            int fixedBlocked = 0;
            int fixedTargetCooldowns = 0;
            int fixedTouched = 0;
            int fixedMaterialized = 0;
            int fixedMaterializeDeferred = 0;
            int cooperativeFallback = 0;
            int cooperativeContainers = 0;
            int cooperativeSlots = 0;
            int openerEntityId = opener.entityId;
            // The chunk range covers the square of side 2r around the center; the circular domain
            // test is applied later, per tile entity.
            scanRadius = Mathf.Max(0f, scanRadius);
            int minChunkX = World.toChunkXZ(Utils.Fastfloor(center.x - scanRadius));
            int maxChunkX = World.toChunkXZ(Utils.Fastfloor(center.x + scanRadius));
            int minChunkZ = World.toChunkXZ(Utils.Fastfloor(center.z - scanRadius));
            int maxChunkZ = World.toChunkXZ(Utils.Fastfloor(center.z + scanRadius));
            // Block rows whose centers (y + 0.5) lie within the half-height. Example: a center at
            // y 65.9 gives rows 64 to 67, whose centers 64.5 to 67.5 all fall within 63.8 to 68.0.
            int minY = Mathf.CeilToInt(center.y - AutoLootVerticalHalfHeight - 0.5f);
            int maxY = Mathf.FloorToInt(center.y + AutoLootVerticalHalfHeight - 0.5f);
            Diag(activeScanChain, "scan-start drone=" + activeScanDroneId + " opener=" + openerEntityId
                + " center=" + center + " radius=" + scanRadius.ToCultureInvariantString()
                + " verticalHalfHeight=" + AutoLootVerticalHalfHeight.ToCultureInvariantString()
                + " chunks=" + minChunkX.ToString(CultureInfo.InvariantCulture) + ".." + maxChunkX.ToString(CultureInfo.InvariantCulture)
                + "," + minChunkZ.ToString(CultureInfo.InvariantCulture) + ".." + maxChunkZ.ToString(CultureInfo.InvariantCulture)
                + " fixedContainers=" + allowFixedContainers
                + " targets=" + FormatTargets(targetSet));

            if (allowFixedContainers) {
                float fixedScanStart = Time.realtimeSinceStartup;
                for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++) {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++) {
                        chunkChecks++;
                        Chunk chunk = world.GetChunkSync(chunkX, chunkZ) as Chunk;
                        if (chunk == null) {
                            continue;
                        }

                        loadedChunks++;
                        bool rebuiltChunkIndex;
                        float chunkIndexDurationMs;
                        int cacheEvictions;
                        // The index is reused across scans; only its rebuild cost and the
                        // evictions are counted here.
                        AutoLootChunkTileEntityIndex chunkIndex = GetOrBuildTileEntityIndex(chunk,
                            out rebuiltChunkIndex, out chunkIndexDurationMs, out cacheEvictions);
                        indexDurationMs += chunkIndexDurationMs;
                        chunkCacheEvictions += cacheEvictions;
                        if (chunkIndex == null) {
                            continue;
                        }

                        indexedTileEntities += chunkIndex.TotalCount;
                        if (rebuiltChunkIndex) {
                            chunkCacheRebuilds++;
                            rebuildDurationMs += chunkIndexDurationMs;
                        } else {
                            chunkCacheHits++;
                        }
                        // Only the Y buckets inside the vertical band are read, so tile entities
                        // above or below the band are never touched.
                        for (int worldY = minY; worldY <= maxY; worldY++) {
                            List<IndexedTileEntity> bucket = chunkIndex.GetBucket(worldY);
                            if (bucket == null) {
                                continue;
                            }
                            yBucketCandidates += bucket.Count;
                            for (int bucketIndex = 0; bucketIndex < bucket.Count; bucketIndex++) {
                                IndexedTileEntity indexedTileEntity = bucket[bucketIndex];
                                TileEntity tileEntity = indexedTileEntity.TileEntity;
                                if (tileEntity == null) {
                                    continue;
                                }

                                tileEntities++;
                                Vector3i blockPos = indexedTileEntity.Position;
                                // The domain and prefab checks use the block center.
                                Vector3 tilePos = blockPos.ToVector3() + Vector3.one * 0.5f;
                                if (!IsWithinAutoLootDomain(center, tilePos, scanRadius)) {
                                    continue;
                                }
                                fixedDomainPassed++;
                                if (allowedPrefab != null && !IsPositionInsidePrefab(allowedPrefab, tilePos)) {
                                    continue;
                                }

                                fixedPrefabPassed++;
                                ITileEntityLootable lootable;
                                if (!TileEntityExtensions.TryGetSelfOrFeature(tileEntity, out lootable)) {
                                    continue;
                                }

                                fixedLootables++;
                                // A non-null reason rejects the container. Lock and in-use reasons
                                // are also reported to the exploration authority. An empty
                                // container gets the 8 s empty cooldown, so later scans reject it
                                // earlier.
                                string blockReason = GetContainerBlockReason(scanner, opener, lootable, true);
                                if (blockReason != null) {
                                    fixedBlocked++;
                                    if (blockReason.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0
                                        || string.Equals(blockReason, "container-in-use", StringComparison.OrdinalIgnoreCase)) {
                                        DTIOPoiExplorationAuthority.LogContainerBlock(opener, blockPos, activeScanDroneId, blockReason);
                                    }
                                    if (string.Equals(blockReason, "empty", StringComparison.OrdinalIgnoreCase)) {
                                        MarkEmptyCooldown(lootable);
                                    }
                                    Diag(activeScanChain, "candidate-reject drone=" + activeScanDroneId
                                        + " pos=" + blockPos + " reason=" + blockReason
                                        + " touched=" + lootable.bTouched + " playerStorage=" + lootable.bPlayerStorage);
                                    continue;
                                }

                                // Skips a container that recently held nothing for this exact
                                // target set.
                                string fixedTargetCooldownReason = GetTargetNoMatchCooldownReason(lootable, targetSet);
                                if (fixedTargetCooldownReason != null) {
                                    fixedTargetCooldowns++;
                                    Diag(activeScanChain, "candidate-reject drone=" + activeScanDroneId
                                        + " pos=" + blockPos + " reason=" + fixedTargetCooldownReason
                                        + " targets=" + FormatTargets(targetSet)
                                        + " touched=" + lootable.bTouched + " playerStorage=" + lootable.bPlayerStorage);
                                    continue;
                                }
                                // An unopened container has no generated contents yet, so it is
                                // queued, scored with the 36 penalty, instead of being opened
                                // during the scan.
                                if (!lootable.bTouched) {
                                    LootCandidate unopenedCandidate = new LootCandidate(lootable, blockPos, -1, null);
                                    float unopenedScore = ScoreLootCandidate(unopenedCandidate, center, false);
                                    Diag(activeScanChain, "candidate-probe drone=" + activeScanDroneId
                                        + " pos=" + blockPos + " score=" + unopenedScore.ToCultureInvariantString()
                                        + " reason=authorized-unopened");
                                    fixedUnopenedCandidates.Add(unopenedCandidate);
                                    continue;
                                }

                                fixedTouched++;
                                Diag(activeScanChain, "candidate-allow drone=" + activeScanDroneId
                                    + " pos=" + blockPos + " reason=touched-scan playerStorage=" + lootable.bPlayerStorage);
                                // Only the first matching slot per container is returned, and the
                                // container becomes the best only if it beats the best score so
                                // far.
                                if (TryFindCandidateInMaterializedContainer(lootable, targetSet, out candidate)) {
                                    float score = ScoreLootCandidate(candidate, center, true);
                                    Diag(activeScanChain, "candidate-found drone=" + activeScanDroneId
                                        + " pos=" + candidate.Position + " slot=" + candidate.Slot.ToString(CultureInfo.InvariantCulture)
                                        + " item=" + candidate.ItemName + " score=" + score.ToCultureInvariantString());
                                    if (score < bestScore) {
                                        bestScore = score;
                                        bestCandidate = candidate;
                                    }
                                }
                            }
                        }
                    }
                }
                // Filter time is the whole fixed pass minus the time spent getting chunk indexes,
                // floored at zero.
                float fixedScanMs = (Time.realtimeSinceStartup - fixedScanStart) * 1000f;
                filterDurationMs = Mathf.Max(0f, fixedScanMs - indexDurationMs);
            }

            EntityLootBuffer.Clear();
            EntityLootSeenIds.Clear();
            // Unity Bounds take a full size, so a size of twice the radius reaches one radius out
            // in each direction, and a height of 4.2 matches the ±2.1 vertical band. The size is
            // never below 2.
            float entityQueryRadius = Mathf.Max(2f, scanRadius * 2f);
            Bounds entityLootBounds = new Bounds(center,
                new Vector3(entityQueryRadius, 4.2f, entityQueryRadius));
            world.GetEntitiesInBounds(typeof(EntityLootContainer), entityLootBounds, EntityLootBuffer);
            int entitySpatialCount = EntityLootBuffer.Count;
            for (int i = 0; i < EntityLootBuffer.Count; i++) {
                EntityLootContainer entityLoot = EntityLootBuffer[i] as EntityLootContainer;
                if (entityLoot == null || !EntityLootSeenIds.Add(entityLoot.entityId)) {
                    continue;
                }
                ConsiderEntityLootCandidate(world, entityLoot, center, openerEntityId, scanner, opener, targetSet, scanRadius, ref bestCandidate, ref bestScore);
            }

            // The registry pass catches loot entities that the spatial query missed;
            // EntityLootSeenIds keeps any entity from being considered twice.
            List<EntityLootContainer> registryLootCandidates = DTIOWorldEntityRegistry.GetLootContainers(world);
            int entityRegistryCount = registryLootCandidates.Count;
            for (int i = 0; i < registryLootCandidates.Count; i++) {
                EntityLootContainer entityLoot = registryLootCandidates[i];
                if (entityLoot == null || !EntityLootSeenIds.Add(entityLoot.entityId)) {
                    continue;
                }
                ConsiderEntityLootCandidate(world, entityLoot, center, openerEntityId, scanner, opener, targetSet, scanRadius, ref bestCandidate, ref bestScore);
            }

            // Unopened containers are tried nearest first. The loop stops at the first one that
            // cannot beat the best score, after the first materialization attempt, or when the
            // owner's budget for this round is spent. Only an authority block moves on to the next
            // container.
            fixedUnopenedCandidates.Sort(delegate(LootCandidate left, LootCandidate right) {
                return ScoreLootCandidate(left, center, false).CompareTo(
                    ScoreLootCandidate(right, center, false));
            });
            for (int candidateIndex = 0;
                    candidateIndex < fixedUnopenedCandidates.Count;
                    candidateIndex++) {
                LootCandidate fixedCandidate = fixedUnopenedCandidates[candidateIndex];
                float score = ScoreLootCandidate(fixedCandidate, center, false);
                // The list is sorted, so once one entry cannot beat the best score, no later entry
                // can either.
                if (score >= bestScore) {
                    break;
                }
                string authorityBlock = GetFixedCandidateAuthorityBlockReason(
                    scanner, opener, fixedCandidate);
                if (authorityBlock != null) {
                    DTIOLog.LootAccess("strategic-blocked", 
                        "session=DTIO-AUTOLOOT-PLANAR-DOMAIN-1.2.6-20260805"
                            + " drone=" + activeScanDroneId + " owner=" + openerEntityId
                            + " container=" + fixedCandidate.Position + " reason=" + authorityBlock);
                    continue;
                }
                LootCandidate materialized;
                bool materializedNow, materializationDeferred;
                // Generating contents counts against the owner's budget of one per scan round,
                // which all of that owner's drones share.
                if (TryMaterializeSelectedContainer(world, fixedCandidate, openerEntityId,
                        targetSet, out materialized, out materializedNow,
                        out materializationDeferred)) {
                    // A match found after generation replaces the best, keeping the unopened score
                    // that includes the 36 penalty.
                    bestCandidate = materialized;
                    bestScore = score;
                }
                if (materializedNow) {
                    fixedMaterialized++;
                }
                if (!materializationDeferred) {
                    break;
                }
                fixedMaterializeDeferred++;
                Diag(activeScanChain, "candidate-deferred drone=" + activeScanDroneId
                    + " owner=" + openerEntityId + " pos=" + fixedCandidate.Position
                    + " reason=owner-materialization-round-budget");
                break;
            }

            LootCandidate cooperativeCandidate;
            // Only when nothing else was found may the drone help with a container another drone
            // of the same owner is already looting.
            if (bestCandidate == null && TryFindScarcityCooperativeCandidate(world,
                    opener, scanner, targetSet, allowedPrefab, allowFixedContainers,
                    scanRadius, out cooperativeCandidate, out cooperativeContainers, out cooperativeSlots)) {
                bestCandidate = cooperativeCandidate;
                bestScore = ScoreLootCandidate(cooperativeCandidate, center, true);
                cooperativeFallback = 1;
            }
            if (bestCandidate != null) {
                candidate = bestCandidate;
                DebugScanResult("scan-result drone=" + activeScanDroneId + " owner=" + openerEntityId
                    + " result=candidate kind=" + (candidate.IsEntityLoot ? "entity" : "fixed")
                    + " item=" + (candidate.ItemName ?? "none") + " radius=" + scanRadius.ToCultureInvariantString()
                    + " verticalHalfHeight=" + AutoLootVerticalHalfHeight.ToCultureInvariantString()
                    + " fixedAllowed=" + allowFixedContainers
                    + " chunkChecks=" + chunkChecks + " loadedChunks=" + loadedChunks
                    + " tileEntities=" + tileEntities + " indexedTileEntities=" + indexedTileEntities
                    + " yBucketCandidates=" + yBucketCandidates
                    + " cacheHits=" + chunkCacheHits
                    + " cacheRebuilds=" + chunkCacheRebuilds
                    + " cacheEvictions=" + chunkCacheEvictions
                    + " rebuildDurationMs=" + rebuildDurationMs.ToCultureInvariantString("0.###")
                    + " indexDurationMs=" + indexDurationMs.ToCultureInvariantString("0.###")
                    + " filterDurationMs=" + filterDurationMs.ToCultureInvariantString("0.###")
                    + " fixedDomainPassed=" + fixedDomainPassed
                    + " fixedPrefabPassed=" + fixedPrefabPassed
                    + " fixedLootables=" + fixedLootables
                    + " fixedBlocked=" + fixedBlocked
                    + " fixedTargetCooldowns=" + fixedTargetCooldowns
                    + " fixedTouched=" + fixedTouched
                    + " fixedUnopened=" + fixedUnopenedCandidates.Count
                    + " fixedMaterialized=" + fixedMaterialized
                    + " fixedMaterializeDeferred=" + fixedMaterializeDeferred
                    + " cooperativeFallback=" + cooperativeFallback
                    + " cooperativeContainers=" + cooperativeContainers
                    + " cooperativeSlots=" + cooperativeSlots
                    + " entitySpatial=" + entitySpatialCount
                    + " entityRegistry=" + entityRegistryCount
                    + " entityUnique=" + EntityLootSeenIds.Count
                    + " durationMs=" + ((Time.realtimeSinceStartup - scanStart) * 1000f).ToCultureInvariantString("0.###"));
                Diag(activeScanChain, "candidate-selected drone=" + activeScanDroneId
                    + " pos=" + candidate.Position + " slot=" + candidate.Slot.ToString(CultureInfo.InvariantCulture)
                    + " item=" + candidate.ItemName + " score=" + bestScore.ToCultureInvariantString());
                return true;
            }

            DebugScanResult("scan-result drone=" + activeScanDroneId + " owner=" + openerEntityId
                + " result=no-candidate radius=" + scanRadius.ToCultureInvariantString()
                + " verticalHalfHeight=" + AutoLootVerticalHalfHeight.ToCultureInvariantString()
                + " fixedAllowed=" + allowFixedContainers
                + " chunkChecks=" + chunkChecks + " loadedChunks=" + loadedChunks
                + " tileEntities=" + tileEntities + " indexedTileEntities=" + indexedTileEntities
                + " yBucketCandidates=" + yBucketCandidates
                + " cacheHits=" + chunkCacheHits
                + " cacheRebuilds=" + chunkCacheRebuilds
                + " cacheEvictions=" + chunkCacheEvictions
                + " rebuildDurationMs=" + rebuildDurationMs.ToCultureInvariantString("0.###")
                + " indexDurationMs=" + indexDurationMs.ToCultureInvariantString("0.###")
                + " filterDurationMs=" + filterDurationMs.ToCultureInvariantString("0.###")
                + " fixedDomainPassed=" + fixedDomainPassed
                + " fixedPrefabPassed=" + fixedPrefabPassed
                + " fixedLootables=" + fixedLootables
                + " fixedBlocked=" + fixedBlocked
                + " fixedTargetCooldowns=" + fixedTargetCooldowns
                + " fixedTouched=" + fixedTouched
                + " fixedUnopened=" + fixedUnopenedCandidates.Count
                + " fixedMaterialized=" + fixedMaterialized
                + " fixedMaterializeDeferred=" + fixedMaterializeDeferred
                + " cooperativeFallback=" + cooperativeFallback
                + " cooperativeContainers=" + cooperativeContainers
                + " cooperativeSlots=" + cooperativeSlots
                + " entitySpatial=" + entitySpatialCount
                + " entityRegistry=" + entityRegistryCount
                + " entityUnique=" + EntityLootSeenIds.Count
                + " durationMs=" + ((Time.realtimeSinceStartup - scanStart) * 1000f).ToCultureInvariantString("0.###"));
            Diag(activeScanChain, "scan-end drone=" + activeScanDroneId + " result=no-candidate");
            return false;
        }

        /// <summary>
        /// Scores one loot-bag entity: domain test, block reasons (an empty bag gets the empty
        /// cooldown), contents generated if needed, then the first matching slot. It replaces the
        /// best candidate only with a strictly lower score.
        /// </summary>
        private static void ConsiderEntityLootCandidate(World world, EntityLootContainer entityLoot, Vector3 center, int openerEntityId, EntityDrone scanner, EntityPlayer opener, HashSet<string> targetSet, float scanRadius, ref LootCandidate bestCandidate, ref float bestScore) {
            if (world == null || entityLoot == null || entityLoot.IsMarkedForUnload() || entityLoot.bag == null) {
                return;
            }

            Vector3 entityPos = entityLoot.position;
            if (!IsWithinAutoLootDomain(center, entityPos, scanRadius)) {
                return;
            }

            LootCandidate quickCandidate = new LootCandidate(entityLoot, -1, null);
            string blockReason = GetCandidateBlockReason(quickCandidate, true, scanner, opener);
            if (blockReason != null) {
                if (string.Equals(blockReason, "empty", StringComparison.OrdinalIgnoreCase)) {
                    MarkEmptyCooldown(quickCandidate);
                }
                return;
            }

            if (!EnsureEntityLootInitialized(world, entityLoot, openerEntityId)) {
                return;
            }

            LootCandidate candidate;
            if (!TryFindCandidateInEntity(entityLoot, targetSet, out candidate)) {
                return;
            }

            float score = ScoreLootCandidate(candidate, center, entityLoot.bag.Touched);
            DebugLog("entity-candidate-found drone=" + activeScanDroneId + " entity=" + entityLoot.entityId
                + " item=" + candidate.ItemName + " slot=" + candidate.Slot + " score=" + score.ToCultureInvariantString());
            if (score < bestScore) {
                bestScore = score;
                bestCandidate = candidate;
            }
        }

        /// <summary>
        /// The score is the squared 3D distance to the domain center, plus 36 for an unopened fixed
        /// container. Example: an opened container 7 m away scores 49 and an unopened one 6 m away
        /// scores 72, so the opened one wins.
        /// </summary>
        private static float ScoreLootCandidate(LootCandidate candidate, Vector3 center, bool touched) {
            if (candidate == null) {
                return float.MaxValue;
            }

            Vector3 containerWorldPosition = candidate.GetWorldPosition();
            float dx = containerWorldPosition.x - center.x;
            float dy = containerWorldPosition.y - center.y;
            float dz = containerWorldPosition.z - center.z;
            float score = dx * dx + dy * dy + dz * dz;
            float unopenedPenalty = !candidate.IsEntityLoot && !touched ? 36f : 0f;
            return score + unopenedPenalty;
        }

        /// <summary>
        /// Returns the first reason a fixed container may not be looted, or null. Order: player
        /// storage, owner pre-lock, in use, this drone's full cooldown, the shared empty cooldown,
        /// jammed or quest storage, lock-authority reservation, then emptiness. An unopened
        /// container is never reported empty, because its contents have not been generated yet.
        /// </summary>
        private static string GetContainerBlockReason(EntityDrone drone, EntityPlayer owner, ITileEntityLootable lootable, bool allowTouched) {
            if (lootable == null) {
                return "null-lootable";
            }
            if (lootable.bPlayerStorage) {
                return "player-storage";
            }
            if (IsOwnerContainerInteractionPreLockActive(owner, lootable.ToWorldPos())) {
                return "owner-container-prelock-exact";
            }
            if (lootable.IsUserAccessing()) {
                return "user-accessing";
            }

            float cooldownUntil;
            // The full cooldown is kept per drone and container, so one drone with a full bag does
            // not block others; the empty cooldown below is shared by every drone.
            string fullCooldownKey = GetFullCooldownKey(drone, lootable.GetHashCode());
            if (FullContainerCooldowns.TryGetValue(fullCooldownKey, out cooldownUntil)
                && Time.time < cooldownUntil) {
                return "full-cooldown-until-" + cooldownUntil.ToCultureInvariantString();
            }
            if (EmptyContainerCooldowns.TryGetValue(lootable.GetHashCode(), out cooldownUntil)
                && Time.time < cooldownUntil) {
                return "empty-cooldown-until-" + cooldownUntil.ToCultureInvariantString();
            }

            if (lootable is TEFeatureStorage) {
                TEFeatureStorage storage = (TEFeatureStorage)lootable;
                if (storage.isJammed || storage.isQuestLoot) {
                    return storage.isJammed ? "jammed" : "quest-loot";
                }
            }

            string ownedReservationBlock = DTIOContainerLockAuthority.GetBlockReason(drone, owner, lootable);
            if (ownedReservationBlock != null) {
                return ownedReservationBlock;
            }

            if (!lootable.bTouched) {
                return null;
            }

            return lootable.IsEmpty() ? "empty" : null;
        }

        /// <summary>
        /// Only the owner's own pre-lock counts. An expired entry is removed by the first read
        /// after it expires.
        /// </summary>
        private static bool IsOwnerContainerInteractionPreLockActive(EntityPlayer owner, Vector3i containerPosition) {
            if (owner == null) {
                return false;
            }
            PendingContainerInteraction pending;
            if (!OwnerContainerInteractionPreLocks.TryGetValue(owner.entityId, out pending)) {
                return false;
            }
            if (Time.time > pending.ExpiresAt) {
                OwnerContainerInteractionPreLocks.Remove(owner.entityId);
                return false;
            }
            return pending.Position == containerPosition;
        }

        private static bool IsFixedContainerCandidateAt(LootCandidate candidate, Vector3i containerPosition) {
            return candidate != null && !candidate.IsEntityLoot && candidate.Position == containerPosition;
        }

        /// <summary>
        /// The checks for a loot-bag entity mirror those for fixed containers, with a server lock
        /// in place of the owner pre-lock. An untouched bag is not reported empty.
        /// </summary>
        private static string GetCandidateBlockReason(LootCandidate candidate, bool allowTouched, EntityDrone drone, EntityPlayer owner) {
            if (candidate == null || !candidate.IsValid()) {
                return "invalid-container";
            }
            if (candidate.Lootable != null) {
                return GetContainerBlockReason(drone, owner, candidate.Lootable, allowTouched);
            }

            EntityLootContainer entityLoot = candidate.EntityLoot;
            float cooldownUntil;
            string fullCooldownKey = GetFullCooldownKey(drone, candidate.ContainerKey);
            if (FullContainerCooldowns.TryGetValue(fullCooldownKey, out cooldownUntil)
                && Time.time < cooldownUntil) {
                return "full-cooldown-until-" + cooldownUntil.ToCultureInvariantString();
            }
            if (EmptyContainerCooldowns.TryGetValue(candidate.ContainerKey, out cooldownUntil)
                && Time.time < cooldownUntil) {
                return "empty-cooldown-until-" + cooldownUntil.ToCultureInvariantString();
            }
            if (LockManager.Instance != null && LockManager.Instance.IsLockedServer(entityLoot, 0)) {
                return "locked";
            }
            if (entityLoot.bag == null) {
                return "empty";
            }
            return entityLoot.bag.Touched && entityLoot.bag.IsEmpty() ? "empty" : null;
        }

        /// <summary>
        /// Wraps GetContainerBlockReason for fixed candidates; entity candidates and missing
        /// lootables get a fixed invalid reason.
        /// </summary>
        private static string GetFixedCandidateAuthorityBlockReason(EntityDrone drone,
                EntityPlayer owner, LootCandidate candidate) {
            if (candidate == null || candidate.Lootable == null) {
                return "invalid-fixed-container";
            }
            return GetContainerBlockReason(drone, owner, candidate.Lootable, true);
        }

        /// <summary>
        /// Generates a bag's contents through the loot manager on the owner's behalf if the bag has
        /// not been opened yet. A bag that is still empty afterwards gets the empty cooldown and
        /// returns false.
        /// </summary>
        private static bool EnsureEntityLootInitialized(World world, EntityLootContainer entityLoot, int openerEntityId) {
            if (world == null || entityLoot == null || entityLoot.bag == null) {
                return false;
            }

            if (!entityLoot.bag.Touched) {
                GameManager gameManager = GameManager.Instance;
                if (gameManager == null || gameManager.lootManager == null) {
                    LogEntityLootState(entityLoot, "loot-manager-unavailable");
                    return false;
                }

                gameManager.lootManager.LootBagOpened(entityLoot.bag, entityLoot, openerEntityId);
                DebugLog("entity-loot-initialized drone=" + activeScanDroneId + " opener=" + openerEntityId
                    + " entity=" + entityLoot.entityId + " lootList=" + entityLoot.GetLootList()
                    + " slots=" + DescribeContainerItems(entityLoot.bag.GetSlots()));
            }

            ItemStack[] slots = entityLoot.bag.GetSlots();
            if (slots == null || ItemStack.IsEmpty(slots)) {
                MarkEmptyCooldown(new LootCandidate(entityLoot, -1, null));
                LogEntityLootState(entityLoot, "empty-after-initialize");
                return false;
            }

            LogEntityLootState(entityLoot, "ready");
            return true;
        }

        /// <summary>
        /// Skips the whole bag if another drone has a job on it. Otherwise returns the first slot
        /// that is not reserved for another job and matches the targets. No match sets the 8 s
        /// no-match cooldown for this target set.
        /// </summary>
        private static bool TryFindCandidateInEntity(EntityLootContainer entityLoot, HashSet<string> targets, out LootCandidate candidate) {
            candidate = null;
            if (entityLoot == null || entityLoot.bag == null) {
                return false;
            }

            ItemStack[] slots = entityLoot.bag.GetSlots();
            if (slots == null || ItemStack.IsEmpty(slots)) {
                return false;
            }

            LootCandidate quickCandidate = new LootCandidate(entityLoot, -1, null);
            if (IsContainerAssignedToOtherJob(quickCandidate, activeScanDroneId)) {
                Diag(activeScanChain, "candidate-skip-container drone=" + activeScanDroneId
                    + " entity=" + entityLoot.entityId + " reason=container-assigned-active-job");
                return false;
            }

            for (int slot = 0; slot < slots.Length; slot++) {
                string matchedItem;
                if (IsContainerSlotReservedForOtherJob(quickCandidate,
                        slot, slots[slot], activeScanDroneId, targets)) {
                    continue;
                }
                if (StackMatches(slots[slot], targets, out matchedItem)) {
                    candidate = new LootCandidate(entityLoot, slot, matchedItem);
                    return true;
                }
            }

            MarkTargetNoMatchCooldown(quickCandidate, targets);
            LogEntityLootState(entityLoot, "no-target-match targets=" + FormatTargets(targets));
            return false;
        }

        /// <summary>
        /// Logs at most once every 3 s per entity, so repeated scans do not flood the log.
        /// </summary>
        private static void LogEntityLootState(EntityLootContainer entityLoot, string reason) {
            if (entityLoot == null) {
                return;
            }

            float nextAllowed;
            if (EntityLootDiagnosticCooldowns.TryGetValue(entityLoot.entityId, out nextAllowed)
                && Time.time < nextAllowed) {
                return;
            }

            EntityLootDiagnosticCooldowns[entityLoot.entityId] = Time.time + 3f;
            ItemStack[] slots = entityLoot.bag != null ? entityLoot.bag.GetSlots() : null;
            DebugLog("entity-loot-state entity=" + entityLoot.entityId
                + " touched=" + (entityLoot.bag != null && entityLoot.bag.Touched)
                + " reason=" + reason + " items=" + DescribeContainerItems(slots));
        }

        /// <summary>
        /// Generates the contents of one unopened container and then searches it. Returns false
        /// with materializationDeferred true if this owner already generated a container in this
        /// scan round. An already opened container is searched without generating anything.
        /// </summary>
        private static bool TryMaterializeSelectedContainer(World world,
                LootCandidate unopenedCandidate, int openerEntityId,
                HashSet<string> targets, out LootCandidate candidate,
                out bool materializedNow, out bool materializationDeferred) {
            candidate = null;
            materializedNow = false;
            materializationDeferred = false;
            if (world == null || unopenedCandidate == null || unopenedCandidate.Lootable == null) {
                return false;
            }
            ITileEntityLootable containerToMaterialize = unopenedCandidate.Lootable;
            GameManager gameManager = GameManager.Instance;
            if (!containerToMaterialize.bTouched
                    && (gameManager == null || gameManager.lootManager == null)) {
                return false;
            }

            if (!containerToMaterialize.bTouched) {
                // HashSet.Add returns false on a second attempt by the same owner within the
                // round.
                if (!FixedContainerMaterializedOwnersThisScanRound.Add(openerEntityId)) {
                    materializationDeferred = true;
                    return false;
                }
                materializedNow = true;
                BlockValue materializedBlock = world.GetBlock(
                    containerToMaterialize.ToWorldPos());
                DTIOLog.PoiExploration("materialize-selected",
                    "session=DTIO-POI-EXPLORATION-AUTHORITY-1.1.32-20260719 drone="
                        + activeScanDroneId + " owner=" + openerEntityId
                        + " container=" + containerToMaterialize.ToWorldPos()
                        + " targets=" + FormatTargets(targets));
                // The block's tags are passed to the loot manager along with the owner id.
                gameManager.lootManager.LootContainerOpened(
                    containerToMaterialize, openerEntityId,
                    materializedBlock.Block.Tags);
            }
            bool found = TryFindCandidateInMaterializedContainer(
                containerToMaterialize, targets, out candidate);
            if (materializedNow && !found) {
                DTIOLog.PoiExploration("materialize-no-match",
                    "session=DTIO-POI-EXPLORATION-AUTHORITY-1.1.32-20260719 drone="
                        + activeScanDroneId + " owner=" + openerEntityId
                        + " container=" + containerToMaterialize.ToWorldPos()
                        + " items=" + DescribeContainerItems(containerToMaterialize.items));
            }
            return found;
        }

        /// <summary>
        /// Searches an opened container for the first matching slot not reserved for another drone;
        /// the whole container is skipped if another job holds it. On no match, an empty container
        /// gets the empty cooldown and a non-empty one gets the target no-match cooldown.
        /// </summary>
        private static bool TryFindCandidateInMaterializedContainer(ITileEntityLootable lootable, HashSet<string> targets, out LootCandidate candidate) {
            candidate = null;
            if (lootable == null || !lootable.bTouched) {
                return false;
            }

            ItemStack[] slots = lootable.items;
            LootCandidate quickCandidate = new LootCandidate(lootable,
                lootable.ToWorldPos(), -1, null);
            if (IsContainerAssignedToOtherJob(quickCandidate, activeScanDroneId)) {
                Diag(activeScanChain, "candidate-skip-container drone=" + activeScanDroneId
                    + " pos=" + lootable.ToWorldPos() + " reason=container-assigned-active-job");
                return false;
            }

            int firstSlot = -1;
            string firstItem = null;
            for (int slot = 0; slots != null && slot < slots.Length; slot++) {
                if (IsContainerSlotReservedForOtherJob(quickCandidate,
                        slot, slots[slot], activeScanDroneId, targets)) {
                    Diag(activeScanChain, "candidate-skip-slot drone=" + activeScanDroneId
                        + " pos=" + lootable.ToWorldPos() + " slot=" + slot.ToString(CultureInfo.InvariantCulture)
                        + " reason=slot-assigned-active-job");
                    continue;
                }
                if (!StackMatches(slots[slot], targets, out firstItem)) {
                    continue;
                }

                firstSlot = slot;
                break;
            }

            if (firstSlot < 0) {
                if (slots == null || ItemStack.IsEmpty(slots)) {
                    MarkEmptyCooldown(lootable);
                } else {
                    MarkTargetNoMatchCooldown(quickCandidate, targets);
                }
                Diag(activeScanChain, "container-no-match drone=" + activeScanDroneId
                    + " pos=" + lootable.ToWorldPos() + " items=" + DescribeContainerItems(slots));
                return false;
            }

            candidate = new LootCandidate(lootable, lootable.ToWorldPos(), firstSlot, firstItem);
            Diag(activeScanChain, "container-match drone=" + activeScanDroneId
                + " pos=" + lootable.ToWorldPos() + " firstSlot=" + firstSlot.ToString(CultureInfo.InvariantCulture)
                + " firstItem=" + firstItem + " items=" + DescribeContainerItems(slots));
            return true;
        }

        /// <summary>
        /// Moves matching stacks from the container into the drone's bag. The candidate is checked
        /// again first, since the container may have changed since it was chosen. Matching slots
        /// are taken in order, reserved slots are skipped, and the loop stops at the first stack
        /// that does not fit completely. Returns Completed, BagFull or NoMatch.
        /// </summary>
        private static LootTransferResult TransferLootCandidate(World world, EntityDrone drone, EntityPlayer owner, LootCandidate candidate, HashSet<string> targets) {
            if (candidate == null || !candidate.IsValid()) {
                DebugLog("transfer-fail chain=" + ChainForDrone(drone) + " reason=null-candidate drone=" + SafeDroneId(drone) + " owner=" + SafeEntityId(owner));
                return LootTransferResult.NoMatch;
            }
            string blockReason = GetCandidateBlockReason(candidate, true, drone, owner);
            if (blockReason == null && !candidate.IsEntityLoot) {
                blockReason = GetFixedCandidateAuthorityBlockReason(drone, owner, candidate);
            }
            if (blockReason != null) {
                DebugLog("transfer-fail chain=" + ChainForDrone(drone) + " reason=" + blockReason + " drone=" + SafeDroneId(drone) + " owner=" + SafeEntityId(owner) + " pos=" + candidate.Position);
                return LootTransferResult.NoMatch;
            }

            ItemStack[] items = candidate.GetItems();
            if (items == null) {
                return LootTransferResult.NoMatch;
            }
            // The stored count before the transfer feeds the capacity warning afterwards.
            int liveStoredBeforeTransfer = drone.GetStoredItemCount();
            int storageCapacity = drone.StorageCapacity;
            DebugLog("transfer-start chain=" + ChainForDrone(drone) + " drone=" + SafeDroneId(drone)
                + " owner=" + SafeEntityId(owner) + " pos=" + candidate.Position
                + " targets=" + FormatTargets(targets) + " items=" + DescribeContainerItems(items));

            int movedStacks = 0;
            int movedCount = 0;
            string firstMovedItem = null;
            string fullBagItem = null;
            for (int slot = 0; slot < items.Length; slot++) {
                if (IsContainerSlotReservedForOtherJob(candidate,
                        slot, items[slot], drone.entityId, targets)) {
                    DebugLog("transfer-skip chain=" + ChainForDrone(drone)
                        + " drone=" + drone.entityId + " pos=" + candidate.Position
                        + " slot=" + slot.ToString(CultureInfo.InvariantCulture)
                        + " reason=slot-assigned-active-job");
                    continue;
                }
                string matchedItem;
                if (!StackMatches(items[slot], targets, out matchedItem)) {
                    continue;
                }

                ItemStack sourceStack = items[slot];
                int sourceCount = sourceStack.count;
                int remainingCount;
                string transferOutcome;
                // The source stack is left as it is here; the container slot is updated afterwards
                // from the remaining count.
                int moved = TryTransferStackToBag(drone.bag,
                    sourceStack, out remainingCount, out transferOutcome);
                DTIOLog.LootAccess("transfer-delta",
                    "session=DTIO-LOOT-TRANSFER-DELTA-1.1.57.24-20260725"
                        + " drone=" + drone.entityId + " owner=" + owner.entityId
                        + " container=" + candidate.Position
                        + " slot=" + slot.ToString(CultureInfo.InvariantCulture)
                        + " item=" + matchedItem
                        + " source=" + sourceCount.ToString(CultureInfo.InvariantCulture)
                        + " moved=" + moved.ToString(CultureInfo.InvariantCulture)
                        + " remaining=" + remainingCount.ToString(CultureInfo.InvariantCulture)
                        + " result=" + transferOutcome);
                // If nothing moved, the bag cannot take this item: the container goes on this
                // drone's 30 s full cooldown and the loop ends.
                if (moved <= 0) {
                    fullBagItem = matchedItem;
                    MarkFullCooldown(candidate, drone);
                    DebugLog("transfer-blocked chain=" + ChainForDrone(drone) + " drone=" + drone.entityId
                        + " owner=" + owner.entityId + " reason=" + transferOutcome + " item=" + matchedItem
                        + " count=" + sourceCount);
                    break;
                }
                // Example: the slot holds 50 and 20 move. The slot is set to a copy holding 30,
                // the full cooldown is set, and the loop stops after this partial move is counted.
                if (remainingCount <= 0) {
                    candidate.UpdateSlot(slot, ItemStack.Empty);
                } else {
                    ItemStack residual = sourceStack.Clone();
                    residual.count = remainingCount;
                    candidate.UpdateSlot(slot, residual);
                    fullBagItem = matchedItem;
                    MarkFullCooldown(candidate, drone);
                }
                movedStacks++;
                movedCount += moved;
                if (firstMovedItem == null) {
                    firstMovedItem = matchedItem;
                }
                DebugLog("looted drone=" + drone.entityId + " player=" + owner.entityId
                    + " item=" + matchedItem + " count=" + moved
                    + " remaining=" + remainingCount + " pos=" + candidate.GetWorldPosition());
                if (remainingCount > 0) {
                    break;
                }
            }

            // One battery charge is used per transfer that moved anything, however many stacks
            // moved.
            if (movedStacks > 0) {
                candidate.SetModified();
                DTIODroneBatteryRuntime.TryConsumeLootCharge(drone);
                drone.bag.Touched = true;
                drone.bPlayerStatsChanged = true;
                drone.SendSyncData(8);
                if (fullBagItem != null) {
                    LatchBagFull(drone, owner, fullBagItem);
                } else {
                    ShowFoundMessage(drone, owner, firstMovedItem, false, movedStacks, movedCount);
                }
                ShowCargoCapacityWarning(drone, owner, liveStoredBeforeTransfer, storageCapacity);
                DebugLog("transfer-complete chain=" + ChainForDrone(drone) + " drone=" + drone.entityId
                    + " owner=" + owner.entityId + " movedStacks=" + movedStacks
                    + " movedCount=" + movedCount + " fullBlocked=" + (fullBagItem != null));
                return fullBagItem == null ? LootTransferResult.Completed : LootTransferResult.BagFull;
            }

            // Nothing moved because the first matching stack did not fit. The container is still
            // marked modified, the full-bag latch is set, and BagFull ends the job.
            if (fullBagItem != null) {
                candidate.SetModified();
                LatchBagFull(drone, owner, fullBagItem);
                DebugLog("transfer-fail chain=" + ChainForDrone(drone) + " drone=" + drone.entityId
                    + " owner=" + owner.entityId + " reason=bag-full-no-stacks item=" + fullBagItem);
                return LootTransferResult.BagFull;
            }

            DebugLog("transfer-fail chain=" + ChainForDrone(drone) + " drone=" + SafeDroneId(drone)
                + " owner=" + SafeEntityId(owner) + " reason=no-matching-stacks pos=" + candidate.Position
                + " items=" + DescribeContainerItems(items));
            // The container and this target set go on the no-match cooldown so the next scans skip
            // it.
            MarkTargetNoMatchCooldown(candidate, targets);
            return LootTransferResult.NoMatch;
        }

        private static bool IsDroneAvailableForLoot(EntityDrone drone, EntityPlayer owner) {
            string reason;
            return TryGetDroneAvailableForLoot(drone, owner, out reason);
        }

        /// <summary>
        /// Returns ok, or the first reason the drone cannot loot now, checked in this order: owner
        /// present and alive, not aggressive, not reserved for base logistics, behavior ownership,
        /// battery, no combat target or pending aggressive scan, not paused, not ordered to stay,
        /// not docking or repairing, and no living attack target.
        /// </summary>
        private static bool TryGetDroneAvailableForLoot(EntityDrone drone, EntityPlayer owner, out string reason) {
            if (drone == null) {
                reason = "null-drone";
                return false;
            }
            if (owner == null) {
                reason = "null-owner";
                return false;
            }
            if (owner.IsDead()) {
                reason = "owner-dead";
                return false;
            }
            if (DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive) {
                reason = "policy-aggressive-role-no-loot";
                return false;
            }
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone)) {
                reason = "base-logistics";
                return false;
            }
            string ownershipReason;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone, DTIODroneBehaviorOwner.AutoLoot, out ownershipReason)) {
                reason = "behavior-" + ownershipReason;
                return false;
            }
            if (!DTIODroneBatteryRuntime.IsOperational(drone)) {
                reason = "battery-empty";
                return false;
            }
            EntityAlive combatTarget;
            bool hasImmediateCombatTarget =
                DTIODroneCombatPolicyRuntime.TryFindImmediateCombatTarget(
                    drone, out combatTarget);
            if (hasImmediateCombatTarget || DTIODroneCombatPolicyRuntime.ShouldSuspendLootForAggressiveScan(drone)) {
                reason = hasImmediateCombatTarget
                    ? "combat-priority-" + combatTarget.entityId.ToString(CultureInfo.InvariantCulture)
                    : "combat-priority-path-pending";
                return false;
            }
            if (IsInteractionPaused(drone)) {
                reason = "player-interaction";
                return false;
            }
            if (drone.OrderState == EntityDrone.Orders.Stay) {
                reason = "order-stay";
                return false;
            }

            EntityDrone.State state = drone.GetState();
            if (state == EntityDrone.State.RepairDocked
                || state == EntityDrone.State.RecallDocking
                || state == EntityDrone.State.Repair
            ) {
                reason = "blocked-state-" + state;
                return false;
            }

            EntityAlive attackTarget = drone.GetAttackTarget();
            if (attackTarget != null && !attackTarget.IsDead()) {
                reason = "attack-target-" + attackTarget.entityId.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            reason = "ok";
            return true;
        }

        /// <summary>
        /// Rule precedence: a deny token for the item wins, then an exact name, then any matching
        /// category, then default-accept. Example: with tokens cat:all and deny:X, an item named X
        /// does not match while every other item does. itemName is set whenever the stack has a
        /// named item class, even when the result is false.
        /// </summary>
        private static bool StackMatches(ItemStack stack, HashSet<string> targets, out string itemName) {
            itemName = null;
            if (stack == null || stack.IsEmpty() || stack.itemValue == null) {
                return false;
            }

            ItemClass itemClass = ItemClass.GetForId(stack.itemValue.type);
            itemName = itemClass != null ? itemClass.GetItemName() : null;
            if (string.IsNullOrEmpty(itemName)) {
                return false;
            }
            if (targets.Contains(DenyTokenPrefix + itemName)) {
                return false;
            }
            if (targets.Contains(itemName)) {
                return true;
            }
            foreach (string target in targets) {
                if (IsCategoryTarget(target) && CategoryMatchesItem(itemClass, target)) {
                    return true;
                }
            }
            return targets.Contains(DefaultAcceptToken);
        }

        /// <summary>
        /// Tries to stack onto existing bag slots first, then puts what is left into an empty slot,
        /// and returns the count moved. Example: a source of 50 with room for 20 on existing stacks
        /// and no empty slot gives 20 moved, 30 remaining and outcome partial-stack-residual.
        /// </summary>
        private static int TryTransferStackToBag(Bag bag, ItemStack source, out int remainingCount, out string outcome) {
            remainingCount = source != null ? source.count : 0;
            outcome = "invalid-stack";
            if (bag == null || source == null || source.IsEmpty()) {
                return 0;
            }
            if (!source.CanMoveTo(XUiC_ItemStack.StackLocationTypes.Backpack, -1)) {
                outcome = "move-not-allowed";
                return 0;
            }

            int original = source.count;
            // Works on a clone, so the container's own stack stays unchanged until the caller
            // updates the slot.
            ItemStack stackable = source.Clone();
            bag.TryStackItem(0, stackable);
            int stackedIntoExisting = original - stackable.count;
            if (stackable.count <= 0) {
                remainingCount = 0;
                outcome = "stacked-existing";
                return original;
            }

            int afterStack = stackable.count;
            if (bag.AddItem(stackable)) {
                remainingCount = 0;
                outcome = stackedIntoExisting > 0 ? "stacked-and-empty-slot" : "empty-slot";
                return original;
            }

            remainingCount = afterStack;
            outcome = stackedIntoExisting > 0 ? "partial-stack-residual" : "bag-full";
            return stackedIntoExisting;
        }

        /// <summary>
        /// Starts a job. Spoils never takes a fixed container, the follow distance loosens to 10 m,
        /// and flight control must be won, including a switch to FollowOwner if needed, before the
        /// job is stored. The first distance is recorded so progress can be measured.
        /// </summary>
        private static void StartLootJob(EntityDrone drone, EntityPlayer owner, LootCandidate candidate) {
            if (drone == null || owner == null || candidate == null) {
                return;
            }
            if (GetMode(drone) == DTIODroneAutoLootMode.Spoils && !candidate.IsEntityLoot) {
                Diag(ChainForDrone(drone), "job-reject drone=" + drone.entityId
                    + " stage=mode mode=Spoils candidate=fixed");
                return;
            }

            DTIODroneCombatPolicyRuntime.NotifyAutoLootScanResult(drone, true);
            drone.FollowDistance = AutoLootFreeOwnerDistance;
            if (!ClaimLootFlightControl(drone, true)) {
                return;
            }

            LootJob job = new LootJob(candidate);
            job.DroneEntityId = drone.entityId;
            job.LastDistanceSqr = (drone.position - candidate.GetHoverPosition()).sqrMagnitude;
            LootJobs[drone.entityId] = job;
            BroadcastLootStatus(drone, owner, AutoLootPhase.Moving);
            DebugLog("job-start chain=" + ChainForDrone(drone) + " drone=" + drone.entityId
                + " player=" + owner.entityId + " item=" + candidate.ItemName + " pos=" + candidate.Position);
        }

        /// <summary>
        /// Advances one job per tick. Each time, the container is checked again, flight control is
        /// held again, and the 18 s timeout is tested. In Moving the drone steps toward the hover
        /// point and becomes Waiting on arrival. In Waiting it transfers once the wait ends, then
        /// either retries the same container or clears the job and offers what remains to other
        /// drones.
        /// </summary>
        private static void ProcessLootJob(World world, EntityDrone drone, EntityPlayer owner, LootJob job, HashSet<string> targets) {
            string blockReason = job.Candidate == null || !job.Candidate.IsValid()
                ? "invalid-container" : GetCandidateBlockReason(job.Candidate, true, drone, owner);
            if (blockReason == null && GetMode(drone) == DTIODroneAutoLootMode.Spoils
                && !job.Candidate.IsEntityLoot) {
                blockReason = "spoils-fixed-container";
            }
            if (blockReason == null && !job.Candidate.IsEntityLoot) {
                blockReason = GetFixedCandidateAuthorityBlockReason(drone, owner, job.Candidate);
            }
            if (blockReason != null) {
                Diag(ChainForDrone(drone), "job-abort drone=" + drone.entityId + " stage=validate reason=" + blockReason
                    + " candidatePos=" + (job.Candidate != null ? job.Candidate.Position.ToString() : "null"));
                ClearLootJob(drone, owner, blockReason);
                return;
            }

            drone.FollowDistance = AutoLootFreeOwnerDistance;
            if (!ClaimLootFlightControl(drone, false)) {
                ClearLootJob(drone, owner, "flight-control-blocked");
                return;
            }
            if (Time.time - job.StartTime > LootJobTimeoutSeconds) {
                Diag(ChainForDrone(drone), "job-abort drone=" + drone.entityId + " stage=timeout elapsed="
                    + (Time.time - job.StartTime).ToCultureInvariantString());
                ClearLootJob(drone, owner, "timeout");
                return;
            }

            if (job.Phase == AutoLootPhase.Moving) {
                Vector3 hoverPosition = job.Candidate.GetHoverPosition();
                float distanceSqr = (drone.position - hoverPosition).sqrMagnitude;
                // Progress resets the stuck timer. With no progress for 5 s while outside arrival
                // distance, the drone is placed at the hover point and LastDistanceSqr is set to
                // zero.
                if (distanceSqr + LootProgressEpsilonSq < job.LastDistanceSqr) {
                    job.LastDistanceSqr = distanceSqr;
                    job.LastProgressTime = Time.time;
                } else if (distanceSqr > LootArrivalDistance * LootArrivalDistance && Time.time - job.LastProgressTime > LootMoveStuckSeconds) {
                    Diag(ChainForDrone(drone), "job-stuck-recover drone=" + drone.entityId + " stage=moving distanceSqr="
                        + distanceSqr.ToCultureInvariantString() + " lastDistanceSqr=" + job.LastDistanceSqr.ToCultureInvariantString());
                    ForceDroneToLootTarget(drone, hoverPosition);
                    job.LastDistanceSqr = 0f;
                    job.LastProgressTime = Time.time;
                }
                if (!MoveDroneToLootTarget(drone, hoverPosition)) {
                    Diag(ChainForDrone(drone), "job-moving drone=" + drone.entityId + " target=" + hoverPosition + " distance="
                        + Mathf.Sqrt(distanceSqr).ToCultureInvariantString());
                    BroadcastLootStatus(drone, owner, AutoLootPhase.Moving);
                    return;
                }

                job.Phase = AutoLootPhase.Waiting;
                job.WaitStart = Time.time;
                // The wait time depends on the owner's AI level, read at the moment of arrival.
                job.WaitSeconds = GetLootWaitSeconds(owner);
                DebugLog("job-arrived chain=" + ChainForDrone(drone) + " drone=" + drone.entityId + " target=" + hoverPosition + " waitSeconds=" + job.WaitSeconds.ToCultureInvariantString());
                BroadcastLootStatus(drone, owner, AutoLootPhase.Waiting);
                return;
            }

            if (job.Phase == AutoLootPhase.Waiting) {
                if (Time.time - job.WaitStart < job.WaitSeconds) {
                    Diag(ChainForDrone(drone), "job-waiting drone=" + drone.entityId + " elapsed="
                        + (Time.time - job.WaitStart).ToCultureInvariantString());
                    BroadcastLootStatus(drone, owner, AutoLootPhase.Waiting);
                    return;
                }

                Diag(ChainForDrone(drone), "job-transfer drone=" + drone.entityId + " candidatePos="
                    + job.Candidate.Position + " candidateItem=" + job.Candidate.ItemName);
                LootCandidate completedCandidate = job.Candidate;
                LootTransferResult result = TransferLootCandidate(world, drone, owner, completedCandidate, targets);
                Diag(ChainForDrone(drone), "job-transfer-result drone=" + drone.entityId + " result=" + result);
                // If matching items this drone may take are still in the container after a
                // complete transfer, the job stays with a wait of zero, so the next tick, 0.2 s
                // later, transfers again. The 18 s timeout still counts from the job start.
                if (result == LootTransferResult.Completed
                        && HasUnreservedMatchingLoot(completedCandidate, targets,
                            drone.entityId)) {
                    job.WaitStart = Time.time;
                    job.WaitSeconds = 0f;
                    BroadcastLootStatus(drone, owner, AutoLootPhase.Waiting);
                    DTIOLog.LootAccess("residual-retry",
                        "drone=" + drone.entityId + " owner=" + owner.entityId
                            + " container=" + completedCandidate.Position
                            + " reason=matching-items-remain-after-transfer");
                    return;
                }
                string clearReason = result == LootTransferResult.BagFull ? "bag-full"
                    : result == LootTransferResult.Completed ? "complete" : "no-match";
                ClearLootJob(drone, owner, clearReason);
                // Items are read after the transfer, so helpers are only offered what remains.
                AssignCooperativeLootJobs(world, completedCandidate,
                    owner.entityId, drone.entityId, completedCandidate.GetItems(), result);
            }
        }

        /// <summary>
        /// The level is clamped to 1..6 and used as an index: level 1 or below waits 2 s, level 3
        /// waits 1.5 s, and level 6 or above waits 1 s. Entry 0 is never used.
        /// </summary>
        private static float GetLootWaitSeconds(EntityPlayer owner) {
            int level = DTIOArtificialIntelligenceRuntime.GetLevel(owner);
            return LootWaitSecondsByAiLevel[Mathf.Clamp(level, 1, LootWaitSecondsByAiLevel.Length - 1)];
        }

        /// <summary>
        /// Moves the drone by setting its position directly, with no pathfinding, up to 14 m per
        /// step of at least 0.2 s. Example: from 10 m away the drone has covered 2.8, 5.6 and 8.4 m
        /// after three ticks and arrives on the fourth, once within 1.4 m. Returns true on arrival.
        /// </summary>
        private static bool MoveDroneToLootTarget(EntityDrone drone, Vector3 target) {
            if (drone == null) {
                return false;
            }

            if ((drone.position - target).sqrMagnitude <= LootArrivalDistance * LootArrivalDistance) {
                return true;
            }

            if (!ClaimLootFlightControl(drone, false)) {
                return false;
            }

            Vector3 currentPosition = drone.position;
            Vector3 offset = target - currentPosition;
            float distance = offset.magnitude;
            if (distance <= LootArrivalDistance) {
                return true;
            }

            Vector3 direction = offset / distance;
            float stepSeconds = Mathf.Max(Time.deltaTime, UpdateIntervalSeconds);
            Vector3 movedPosition = Vector3.MoveTowards(
                currentPosition,
                target,
                Mathf.Max(1f, AutoLootFlightSpeed) * stepSeconds);
            drone.currentSpeedFlying = AutoLootFlightSpeed;
            drone.RotateTo(direction);
            drone.SetPosition(movedPosition);
            return (movedPosition - target).sqrMagnitude <= LootArrivalDistance * LootArrivalDistance;
        }

        /// <summary>
        /// Teleports the drone to the target, turning it first unless the direction is close to
        /// zero.
        /// </summary>
        private static void ForceDroneToLootTarget(EntityDrone drone, Vector3 target) {
            if (drone == null) {
                return;
            }
            if (!ClaimLootFlightControl(drone, false)) {
                return;
            }

            Vector3 direction = target - drone.position;
            if (direction.sqrMagnitude > 0.001f) {
                drone.RotateTo(direction.normalized);
            }
            drone.SetPosition(target);
        }

        /// <summary>
        /// Claims the drone's motion for auto-loot. Behavior ownership must allow it, a start with
        /// sync true also needs a switch to FollowOwner, and a motion lease must be granted. The
        /// drone is then put on a direct, no-clip path at loot speed, so it flies through blocks.
        /// </summary>
        private static bool ClaimLootFlightControl(EntityDrone drone, bool sync) {
            if (drone == null) {
                return false;
            }

            string ownershipReason;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone, DTIODroneBehaviorOwner.AutoLoot, out ownershipReason)) {
                return false;
            }
            if (sync && drone.GetState() != EntityDrone.State.FollowOwner
                && !DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone, DTIODroneBehaviorOwner.AutoLoot,
                    EntityDrone.State.FollowOwner, true,
                    "auto-loot-direct-start")) {
                return false;
            }
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(
                    drone, DTIODroneBehaviorOwner.AutoLoot,
                    DTIODroneMotionPriority.Movement,
                    "DirectGhostLoot",
                    "auto-loot-direct-flight")) {
                return false;
            }

            drone.transitionState = EntityDrone.State.DirectPath;
            drone.setNoClip(true);
            drone.clearCurrentPath();
            drone.currentSpeedFlying = AutoLootFlightSpeed;
            return true;
        }

        /// <summary>
        /// True when some slot that no other job reserves still matches this drone's targets.
        /// </summary>
        private static bool HasUnreservedMatchingLoot(LootCandidate candidate,
                HashSet<string> targets, int droneEntityId) {
            ItemStack[] items = candidate != null ? candidate.GetItems() : null;
            for (int slot = 0; items != null && slot < items.Length; slot++) {
                string matchedItem;
                if (!IsContainerSlotReservedForOtherJob(candidate,
                        slot, items[slot], droneEntityId, targets)
                    && StackMatches(items[slot], targets, out matchedItem)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the cached index of the chunk holding a block position, so the next scan rebuilds
        /// it.
        /// </summary>
        internal static void InvalidateTileEntityChunkAt(Vector3i position) {
            InvalidateTileEntityChunk(World.toChunkXZ(position.x), World.toChunkXZ(position.z));
        }

        internal static void InvalidateTileEntityChunk(int chunkX, int chunkZ) {
            ChunkTileEntityIndexes.Remove(WorldChunkCache.MakeChunkKey(chunkX, chunkZ));
        }

        /// <summary>
        /// Drops every cached index and restarts the access counter.
        /// </summary>
        internal static void ClearTileEntityChunkCache() {
            ChunkTileEntityIndexes.Clear();
            chunkTileEntityIndexAccessSequence = 0L;
        }

        /// <summary>
        /// Returns the chunk's tile entities grouped by block y. A cached index is reused only if
        /// it was built from this very chunk object, so a chunk reloaded under the same key is
        /// rebuilt. A new index is stored, and the cache is trimmed to 64 without evicting the
        /// index just built.
        /// </summary>
        private static AutoLootChunkTileEntityIndex GetOrBuildTileEntityIndex(Chunk chunk, out bool rebuilt, out float durationMs, out int evictions) {
            float started = Time.realtimeSinceStartup;
            rebuilt = false;
            evictions = 0;
            if (chunk == null) {
                durationMs = 0f;
                return null;
            }

            AutoLootChunkTileEntityIndex cached;
            if (ChunkTileEntityIndexes.TryGetValue(chunk.Key, out cached)
                && cached != null && ReferenceEquals(cached.SourceChunk, chunk)) {
                cached.Touch(NextChunkTileEntityIndexAccessSequence());
                durationMs = (Time.realtimeSinceStartup - started) * 1000f;
                return cached;
            }

            rebuilt = true;
            AutoLootChunkTileEntityIndex index = new AutoLootChunkTileEntityIndex(
                chunk, NextChunkTileEntityIndexAccessSequence());
            DictionaryList<Vector3i, TileEntity> tileEntities = chunk.GetTileEntities();
            if (tileEntities != null && tileEntities.list != null) {
                for (int i = 0; i < tileEntities.list.Count; i++) {
                    TileEntity tileEntity = tileEntities.list[i];
                    if (tileEntity == null) {
                        continue;
                    }
                    Vector3i blockPos = tileEntity.ToWorldPos();
                    index.Add(tileEntity, blockPos);
                }
            }
            ChunkTileEntityIndexes[chunk.Key] = index;
            evictions = TrimTileEntityChunkCache(chunk.Key);
            durationMs = (Time.realtimeSinceStartup - started) * 1000f;
            return index;
        }

        /// <summary>
        /// If the counter ever reaches its maximum, the whole cache is cleared, so old and new
        /// access numbers are never compared.
        /// </summary>
        private static long NextChunkTileEntityIndexAccessSequence() {
            if (chunkTileEntityIndexAccessSequence == long.MaxValue) {
                ChunkTileEntityIndexes.Clear();
                chunkTileEntityIndexAccessSequence = 0L;
            }
            return ++chunkTileEntityIndexAccessSequence;
        }

        /// <summary>
        /// Evicts the least recently used index until the cache holds at most 64, always skipping
        /// the protected key. Stops if no other entry can be removed.
        /// </summary>
        private static int TrimTileEntityChunkCache(long protectedKey) {
            int evictions = 0;
            while (ChunkTileEntityIndexes.Count > MaximumCachedTileEntityChunks) {
                long oldestKey = protectedKey;
                long oldestSequence = long.MaxValue;
                foreach (KeyValuePair<long, AutoLootChunkTileEntityIndex> candidate
                        in ChunkTileEntityIndexes) {
                    if (candidate.Key == protectedKey || candidate.Value == null) {
                        continue;
                    }
                    if (candidate.Value.LastAccessSequence < oldestSequence) {
                        oldestKey = candidate.Key;
                        oldestSequence = candidate.Value.LastAccessSequence;
                    }
                }
                if (oldestKey == protectedKey) {
                    break;
                }
                if (ChunkTileEntityIndexes.Remove(oldestKey)) {
                    evictions++;
                }
            }
            return evictions;
        }

        /// <summary>
        /// Unlike IsLootJobActive, this ignores the grace window after a job ends.
        /// </summary>
        public static bool HasLootExecutionJob(EntityDrone drone) {
            return drone != null && LootJobs.ContainsKey(drone.entityId);
        }

        /// <summary>
        /// Hover point 0.5 m into the block horizontally and 1.15 m above its base.
        /// </summary>
        private static Vector3 GetLootHoverPosition(Vector3i blockPos) {
            return blockPos.ToVector3() + new Vector3(0.5f, 1.15f, 0.5f);
        }

        /// <summary>
        /// Keeps auto-loot inside a distance envelope. Beyond 10 m it returns true only if the
        /// active job's container lies in the domain. Between 8 and 10 m it returns true only while
        /// a job exists. Before returning false it sends the drone back to follow mode. Example: a
        /// drone 9 m away with no job is recalled; with a job it carries on.
        /// </summary>
        private static bool MaintainAutoLootFollowEnvelope(EntityDrone drone, EntityPlayer owner, LootJob activeJob, float scanRadius) {
            float ownerDistanceSqr = (drone.position - owner.position).sqrMagnitude;
            if (ownerDistanceSqr > AutoLootFreeOwnerDistance * AutoLootFreeOwnerDistance) {
                if (activeJob != null && IsWithinAutoLootDomain(GetAutoLootDomainCenter(owner),
                        activeJob.Candidate.GetWorldPosition(), scanRadius)) {
                    drone.FollowDistance = AutoLootFreeOwnerDistance;
                    return true;
                }
                drone.FollowDistance = AutoLootFreeOwnerDistance;
                if (drone.GetState() != EntityDrone.State.FollowOwner) {
                    DTIODroneBehaviorCoordinator.TryTransitionState(
                        drone,
                        DTIODroneBehaviorOwner.AutoLoot,
                        EntityDrone.State.FollowOwner,
                        true,
                        "auto-loot-owner-envelope");
                }
                return false;
            }

            if (ownerDistanceSqr > AutoLootResumeOwnerDistance * AutoLootResumeOwnerDistance
                && !LootJobs.ContainsKey(drone.entityId)) {
                drone.FollowDistance = AutoLootFreeOwnerDistance;
                if (drone.GetState() != EntityDrone.State.FollowOwner) {
                    DTIODroneBehaviorCoordinator.TryTransitionState(
                        drone,
                        DTIODroneBehaviorOwner.AutoLoot,
                        EntityDrone.State.FollowOwner,
                        true,
                        "auto-loot-owner-resume");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The domain center is the owner's mid-body point; eye height stands in when the height is
        /// not positive.
        /// </summary>
        private static Vector3 GetAutoLootDomainCenter(EntityPlayer owner) {
            if (owner == null) {
                return Vector3.zero;
            }

            float ownerHeight = owner.GetHeight();
            if (ownerHeight <= 0f) {
                ownerHeight = owner.GetEyeHeight();
            }
            return owner.position + Vector3.up * (ownerHeight * 0.5f);
        }

        /// <summary>
        /// The domain is an upright cylinder: horizontal distance at most the radius and height
        /// within 2.1. Example: radius 12, center (0,65,0), point (8,66,9). The height passes, but
        /// 64 + 81 = 145 exceeds 144, so the point is outside. A radius of zero or less contains
        /// nothing.
        /// </summary>
        private static bool IsWithinAutoLootDomain(Vector3 center, Vector3 candidatePosition, float horizontalRadius) {
            if (horizontalRadius <= 0f) {
                return false;
            }

            Vector3 delta = candidatePosition - center;
            if (Mathf.Abs(delta.y) > AutoLootVerticalHalfHeight) {
                return false;
            }
            return delta.x * delta.x + delta.z * delta.z <= horizontalRadius * horizontalRadius;
        }

        /// <summary>
        /// Fallback when the scan found nothing: looks at containers that other drones of the same
        /// owner are working on and takes the nearest matching slot not reserved for another job.
        /// Each container is checked once, under the same domain, mode, prefab, block and cooldown
        /// rules as a normal scan.
        /// </summary>
        private static bool TryFindScarcityCooperativeCandidate(World world, EntityPlayer owner, EntityDrone scanner, HashSet<string> targetSet, PrefabInstance allowedPrefab, bool allowFixedContainers, float scanRadius, out LootCandidate candidate, out int inspectedContainers, out int inspectedSlots) {
            candidate = null;
            inspectedContainers = 0;
            inspectedSlots = 0;
            // An empty target set, or no jobs at all, means there is nothing to share.
            if (world == null || owner == null || scanner == null || targetSet == null || targetSet.Count == 0 || LootJobs.Count == 0) {
                return false;
            }

            HashSet<int> activeContainers = new HashSet<int>();
            float bestScore = float.MaxValue;
            int bestContainerKey = int.MaxValue;
            int bestSlot = int.MaxValue;
            foreach (LootJob job in LootJobs.Values) {
                if (job == null || job.DroneEntityId == scanner.entityId || job.Candidate == null || !job.Candidate.IsValid()) {
                    continue;
                }
                EntityDrone activeDrone = world.GetEntity(job.DroneEntityId) as EntityDrone;
                if (activeDrone == null || !activeDrone.belongsToPlayerId(owner.entityId)) {
                    continue;
                }
                LootCandidate activeCandidate = job.Candidate;
                int activeContainerKey = activeCandidate.ContainerKey;
                if (!activeContainers.Add(activeContainerKey)
                        || !IsWithinAutoLootDomain(GetAutoLootDomainCenter(owner),
                            activeCandidate.GetWorldPosition(), scanRadius)) {
                    continue;
                }
                if (!activeCandidate.IsEntityLoot && !allowFixedContainers) {
                    continue;
                }
                if (!activeCandidate.IsEntityLoot && allowedPrefab != null && !IsPositionInsidePrefab(allowedPrefab, activeCandidate.GetWorldPosition())) {
                    continue;
                }
                string blockReason = GetCandidateBlockReason(activeCandidate,
                    true, scanner, owner);
                if (blockReason == null) {
                    blockReason = GetTargetNoMatchCooldownReason(
                        activeCandidate, targetSet);
                }
                if (blockReason == null && !activeCandidate.IsEntityLoot) {
                    blockReason = GetFixedCandidateAuthorityBlockReason(
                        scanner, owner, activeCandidate);
                }

                if (blockReason != null) {
                    continue;
                }
                inspectedContainers++;
                ItemStack[] activeItems = activeCandidate.GetItems();
                for (int i = 0; activeItems != null && i < activeItems.Length; i++) {
                    inspectedSlots++;
                    string matchedItem;

                    if (IsContainerSlotReservedForOtherJob(activeCandidate,
                            i, activeItems[i], scanner.entityId, targetSet)
                        || !StackMatches(activeItems[i], targetSet, out matchedItem)) {
                        continue;
                    }
                    LootCandidate fallback = activeCandidate.WithSlot(i, matchedItem);
                    float score = ScoreLootCandidate(fallback, GetAutoLootDomainCenter(owner), true);

                    // Nearest item first, then stable container/slot identity.
                    if (score > bestScore
                            || (Mathf.Approximately(score, bestScore)
                                && (activeContainerKey > bestContainerKey
                                    || (activeContainerKey == bestContainerKey
                                        && i >= bestSlot)))) {
                        continue;
                    }
                    candidate = fallback;
                    bestScore = score;
                    bestContainerKey = activeContainerKey;
                    bestSlot = i;
                }
            }

            if (candidate == null) {
                return false;
            }
            DTIOLog.LootAccess("cooperative-scarcity-fallback",
                "session=DTIO-AUTOLOOT-SCARCITY-FALLBACK-1.2.12-20260806"
                    + " drone=" + scanner.entityId + " owner=" + owner.entityId
                    + " container=" + candidate.Position
                    + " slot=" + candidate.Slot.ToString(CultureInfo.InvariantCulture)
                    + " item=" + candidate.ItemName
                    + " inspectedContainers=" + inspectedContainers
                    + " inspectedSlots=" + inspectedSlots
                    + " policy=distinct-container-first");
            return true;
        }

        /// <summary>
        /// Offers leftover items of a container to the owner's other drones after a job ends.
        /// Drones with specific rules get the first pass and wildcard drones the second, so
        /// specialized drones get their items first. Each helper takes at most one slot; it must be
        /// free, unlatched, in range and allowed by its mode, and it gets a normal job on that
        /// slot.
        /// </summary>
        private static void AssignCooperativeLootJobs(World world, LootCandidate container, int ownerEntityId, int sourceDroneEntityId, ItemStack[] items, LootTransferResult sourceResult) {
            // Needs at least two enabled drones in this tick's list, since the source drone is one
            // of them.
            if (world == null || container == null || !container.IsValid() || items == null || DroneBuffer.Count <= 1) {
                return;
            }

            EntityPlayer owner = world.GetEntity(ownerEntityId) as EntityPlayer;
            if (owner == null) {
                return;
            }

            float scanRadius = DTIOArtificialIntelligenceRuntime.GetAutoLootRadius(owner);
            if (!IsWithinAutoLootDomain(GetAutoLootDomainCenter(owner), container.GetWorldPosition(), scanRadius)) {
                return;
            }

            // Specialized drones get the first pass, wildcard drones the second.
            for (int pass = 0; pass < 2; pass++) {
                bool wildcardPass = pass == 1;
                for (int i = 0; i < DroneBuffer.Count; i++) {
                    EntityDrone comrade = DroneBuffer[i];
                    if (comrade == null || comrade.entityId == sourceDroneEntityId || !comrade.belongsToPlayerId(ownerEntityId) || LootJobs.ContainsKey(comrade.entityId) || BagFullLatches.ContainsKey(comrade.entityId)) {
                        continue;
                    }

                    List<string> comradeTargets = new List<string>();
                    GetRuleTokens(comrade, comradeTargets);
                    if (comradeTargets.Count == 0) {
                        Diag(activeScanChain, "cooperative-skip sourceDrone=" + sourceDroneEntityId
                            + " targetDrone=" + comrade.entityId + " reason=no-targets");
                        continue;
                    }
                    if (TargetsContainAll(comradeTargets) != wildcardPass) {
                        continue;
                    }
                    DTIODroneAutoLootMode comradeMode = GetMode(comrade);
                    if (!container.IsEntityLoot && comradeMode == DTIODroneAutoLootMode.Spoils) {
                        Diag(activeScanChain, "cooperative-skip sourceDrone=" + sourceDroneEntityId
                            + " targetDrone=" + comrade.entityId + " reason=spoils-entity-loot-only");
                        continue;
                    }
                    string fixedAuthorityReason = container.IsEntityLoot
                        ? null
                        : GetFixedCandidateAuthorityBlockReason(comrade, owner, container);
                    if (!container.IsEntityLoot && fixedAuthorityReason != null) {
                        DTIOLog.PoiExploration("cooperative-blocked",
                            "session=DTIO-POI-EXPLORATION-AUTHORITY-1.1.32-20260719 sourceDrone="
                                + sourceDroneEntityId + " targetDrone=" + comrade.entityId
                                + " owner=" + ownerEntityId + " container=" + container.Position
                                + " reason=" + fixedAuthorityReason);
                        continue;
                    }
                    // A Conservative helper may take a fixed container only inside the prefab the
                    // owner currently stands in, the same as a normal scan.
                    if (comradeMode == DTIODroneAutoLootMode.Conservative) {
                        PrefabInstance comradeOwnerPrefab = GetOwnerPrefab(owner);
                        if (!container.IsEntityLoot && (comradeOwnerPrefab == null || !IsPositionInsidePrefab(comradeOwnerPrefab, container.GetWorldPosition()))) {
                            continue;
                        }
                    }
                    float comradeAutoLootRadius = DTIOArtificialIntelligenceRuntime.GetAutoLootRadius(owner);
                    string unavailableReason;
                    // The envelope is checked with no job, so a helper must be within 8 m of its
                    // owner to be assigned.
                    if (!TryGetDroneAvailableForLoot(comrade, owner, out unavailableReason) || comradeAutoLootRadius <= 0f || !MaintainAutoLootFollowEnvelope(comrade, owner, null, comradeAutoLootRadius)) {
                        Diag(activeScanChain, "cooperative-skip sourceDrone=" + sourceDroneEntityId
                            + " targetDrone=" + comrade.entityId + " reason=unavailable-" + unavailableReason);
                        continue;
                    }

                    HashSet<string> comradeTargetSet = new HashSet<string>(comradeTargets, StringComparer.OrdinalIgnoreCase);
                    for (int itemIndex = 0; itemIndex < items.Length; itemIndex++) {
                        string matchedItem;
                        // Slots already assigned to another job, or whose stack another drone
                        // working this container would take, are left alone.
                        if (IsContainerSlotAssignedToOtherJob(container,
                                    itemIndex, comrade.entityId)
                                || IsResidualSlotCoveredByActiveJob(container,
                                    items[itemIndex], comrade.entityId)
                                || !StackMatches(items[itemIndex], comradeTargetSet, out matchedItem)) {
                            continue;
                        }

                        LootCandidate comradeCandidate = container.WithSlot(itemIndex, matchedItem);
                        StartLootJob(comrade, owner, comradeCandidate);
                        ShowSchedulerDialogue(world, owner, sourceDroneEntityId, comrade, matchedItem);
                        DTIOLog.PoiExploration("cooperative-residual-handoff",
                            "session=DTIO-LOOT-COOPERATIVE-1.1.57.4-20260723"
                                + " sourceDrone=" + sourceDroneEntityId
                                + " targetDrone=" + comrade.entityId
                                + " owner=" + ownerEntityId + " container=" + container.Position
                                + " slot=" + itemIndex.ToString(CultureInfo.InvariantCulture)
                                + " item=" + matchedItem + " sourceResult=" + sourceResult);
                        Diag(activeScanChain, "cooperative-assign sourceDrone=" + sourceDroneEntityId
                            + " targetDrone=" + comrade.entityId + " pos=" + container.GetWorldPosition()
                            + " slot=" + itemIndex + " item=" + matchedItem
                            + " targets=" + FormatTargets(comradeTargetSet)
                            + " sourceResult=" + sourceResult);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// True when another drone with a job on this container has rules that match the stack, so
        /// the stack is left for that drone.
        /// </summary>
        private static bool IsResidualSlotCoveredByActiveJob(LootCandidate container,
                ItemStack stack, int droneEntityId) {
            if (container == null || stack == null || stack.IsEmpty()
                    || GameManager.Instance == null
                    || GameManager.Instance.World == null) {
                return false;
            }

            int containerKey = container.ContainerKey;
            foreach (LootJob activeJob in LootJobs.Values) {
                if (activeJob == null || activeJob.DroneEntityId == droneEntityId
                        || activeJob.Candidate == null || !activeJob.Candidate.IsValid()
                        || activeJob.Candidate.ContainerKey != containerKey) {
                    continue;
                }
                EntityDrone activeDrone = GameManager.Instance.World.GetEntity(
                    activeJob.DroneEntityId) as EntityDrone;
                if (activeDrone == null) {
                    continue;
                }
                List<string> activeTokens = new List<string>();
                GetRuleTokens(activeDrone, activeTokens);
                if (activeTokens.Count == 0) {
                    continue;
                }
                HashSet<string> activeTargets = new HashSet<string>(activeTokens,
                    StringComparer.OrdinalIgnoreCase);
                string ignoredMatch;
                if (StackMatches(stack, activeTargets, out ignoredMatch)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a found message over the source drone and an acknowledgement over the helper, at
        /// most once per 3 s for each pair, keyed as "source&gt;target".
        /// </summary>
        private static void ShowSchedulerDialogue(World world, EntityPlayer owner, int sourceDroneEntityId, EntityDrone targetDrone, string itemName) {
            if (world == null || owner == null || targetDrone == null || sourceDroneEntityId < 0 || sourceDroneEntityId == targetDrone.entityId) {
                return;
            }

            EntityDrone sourceDrone = world.GetEntity(sourceDroneEntityId) as EntityDrone;
            if (sourceDrone == null) {
                return;
            }

            string cooldownKey = sourceDroneEntityId.ToString(CultureInfo.InvariantCulture)
                + ">" + targetDrone.entityId.ToString(CultureInfo.InvariantCulture);
            float nextAt;
            if (SchedulerDialogueCooldowns.TryGetValue(cooldownKey, out nextAt) && Time.time < nextAt) {
                return;
            }
            SchedulerDialogueCooldowns[cooldownKey] = Time.time + SchedulerDialogueCooldownSeconds;
            SendLocalizedHudMessage(sourceDrone, owner, "dtioAutoLootSchedulerFound", false, itemName, null);
            SendLocalizedHudMessage(targetDrone, owner, "dtioAutoLootSchedulerAck", false, null, null);
            DebugLog("scheduler-dialogue sourceDrone=" + sourceDrone.entityId + " targetDrone="
                + targetDrone.entityId + " item=" + itemName);
        }

        /// <summary>
        /// A slot is reserved when another job targets that exact slot. In addition, a wildcard
        /// drone (cat:all or default-accept) defers any stack that a specialized drone working the
        /// same container would take.
        /// </summary>
        private static bool IsContainerSlotReservedForOtherJob(LootCandidate container,
                int slot, ItemStack stack, int droneEntityId,
                HashSet<string> currentTargets) {
            if (IsContainerSlotAssignedToOtherJob(container, slot, droneEntityId)) {
                return true;
            }
            if (!TargetsContainAll(currentTargets) || stack == null || stack.IsEmpty()) {
                return false;
            }
            string ignoredMatch;
            return StackMatchesActiveSpecializedJob(container, stack,
                droneEntityId, out ignoredMatch);
        }

        /// <summary>
        /// Any other valid job on the same container key reserves the whole container for normal
        /// scans.
        /// </summary>
        private static bool IsContainerAssignedToOtherJob(LootCandidate container, int droneEntityId) {
            if (container == null) {
                return false;
            }
            int containerKey = container.ContainerKey;
            foreach (LootJob activeJob in LootJobs.Values) {
                if (activeJob != null && activeJob.DroneEntityId != droneEntityId && activeJob.Candidate != null
                    && activeJob.Candidate.IsValid() && activeJob.Candidate.ContainerKey == containerKey) {
                    return true;
                }
            }
            return false;
        }

        private static bool IsContainerSlotAssignedToOtherJob(LootCandidate container, int slot, int droneEntityId) {
            if (container == null) {
                return false;
            }
            int containerKey = container.ContainerKey;
            foreach (LootJob activeJob in LootJobs.Values) {
                if (activeJob != null && activeJob.Candidate != null && activeJob.Candidate.IsValid()
                    && activeJob.Candidate.ContainerKey == containerKey
                    && activeJob.Candidate.Slot == slot && activeJob.DroneEntityId != droneEntityId) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for another drone with a job on this container whose rules are specific, not
        /// wildcard, and match the stack; matchedItem receives the matched name.
        /// </summary>
        private static bool StackMatchesActiveSpecializedJob(LootCandidate container,
                ItemStack stack, int droneEntityId, out string matchedItem) {
            matchedItem = null;
            if (container == null || stack == null || stack.IsEmpty()
                    || GameManager.Instance == null || GameManager.Instance.World == null) {
                return false;
            }
            int containerKey = container.ContainerKey;
            foreach (LootJob activeJob in LootJobs.Values) {
                if (activeJob == null || activeJob.DroneEntityId == droneEntityId
                        || activeJob.Candidate == null || !activeJob.Candidate.IsValid()
                        || activeJob.Candidate.ContainerKey != containerKey) {
                    continue;
                }
                EntityDrone activeDrone = GameManager.Instance.World.GetEntity(
                    activeJob.DroneEntityId) as EntityDrone;
                if (activeDrone == null) {
                    continue;
                }
                List<string> activeTokens = new List<string>();
                GetRuleTokens(activeDrone, activeTokens);
                if (activeTokens.Count == 0 || TargetsContainAll(activeTokens)) {
                    continue;
                }
                HashSet<string> activeTargets = new HashSet<string>(activeTokens,
                    StringComparer.OrdinalIgnoreCase);
                if (StackMatches(stack, activeTargets, out matchedItem)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wildcard means cat:all or default-accept appears among the tokens.
        /// </summary>
        private static bool TargetsContainAll(IEnumerable<string> targets) {
            if (targets == null) {
                return false;
            }
            foreach (string target in targets) {
                if (string.Equals(target, "cat:all", StringComparison.OrdinalIgnoreCase)
                    || IsDefaultAcceptToken(target)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Measured to the owner's chest position, not the feet.
        /// </summary>
        private static bool IsNearOwner(EntityDrone drone, EntityPlayer owner, float distance) {
            return drone != null && owner != null && (drone.position - owner.getChestPosition()).sqrMagnitude <= distance * distance;
        }

        /// <summary>
        /// While a full-bag latch holds and the bag is unchanged, the drone stays next to its owner
        /// with no job. Any change in the bag contents, such as the owner taking items out,
        /// releases the latch.
        /// </summary>
        private static bool HoldForLatchedFullBag(EntityDrone drone, EntityPlayer owner) {
            if (drone == null || drone.bag == null) {
                return false;
            }

            BagFullLatch latch;
            if (!BagFullLatches.TryGetValue(drone.entityId, out latch)) {
                return false;
            }
            if (!string.Equals(GetBagFingerprint(drone.bag), latch.Fingerprint, StringComparison.Ordinal)) {
                BagFullLatches.Remove(drone.entityId);
                DebugLog("bag-full-cleared drone=" + drone.entityId + " reason=inventory-changed");
                return false;
            }

            ClearLootJob(drone, owner, "bag-full-hold");
            drone.clearCurrentPath();
            DTIODroneCollisionTuner.RestoreDrone(drone, "bag-full-hold");
            if (drone.OrderState == EntityDrone.Orders.Wander
                    && drone.GetState() == EntityDrone.State.Task) {
                DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone,
                    DTIODroneBehaviorOwner.AutoLoot,
                    EntityDrone.State.FollowOwner,
                    true,
                    "auto-loot-bag-full");
            }
            drone.FollowDistance = TightFollowDistance;
            return true;
        }

        /// <summary>
        /// Latches the current bag contents. The bag-full message is sent only when this
        /// fingerprint is new, so repeated full results on the same bag stay silent.
        /// </summary>
        private static void LatchBagFull(EntityDrone drone, EntityPlayer owner, string blockedItem) {
            if (drone == null || drone.bag == null) {
                return;
            }
            string fingerprint = GetBagFingerprint(drone.bag);
            BagFullLatch previous;
            bool firstLatch = !BagFullLatches.TryGetValue(drone.entityId, out previous)
                || !string.Equals(previous.Fingerprint, fingerprint, StringComparison.Ordinal);
            BagFullLatches[drone.entityId] = new BagFullLatch(fingerprint);
            if (firstLatch) {
                SendLocalizedHudMessage(drone, owner, "dtioAutoLootBagFull", true, null, null);
            }
            DebugLog("bag-full-latched drone=" + drone.entityId + " owner=" + SafeEntityId(owner)
                + " blockedItem=" + (blockedItem ?? string.Empty));
        }

        /// <summary>
        /// The fingerprint is the slot count followed by type:count for each slot, or 0 for an
        /// empty slot. Example: three slots with five items of type 12 in the first give
        /// "3|12:5|0|0".
        /// </summary>
        private static string GetBagFingerprint(Bag bag) {
            if (bag == null || bag.GetSlots() == null) {
                return "null";
            }
            ItemStack[] slots = bag.GetSlots();
            StringBuilder fingerprint = new StringBuilder(slots.Length * 10);
            fingerprint.Append(slots.Length.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < slots.Length; i++) {
                fingerprint.Append('|');
                if (slots[i] == null || slots[i].IsEmpty() || slots[i].itemValue == null) {
                    fingerprint.Append('0');
                } else {
                    fingerprint.Append(slots[i].itemValue.type.ToString(CultureInfo.InvariantCulture));
                    fingerprint.Append(':');
                    fingerprint.Append(slots[i].count.ToString(CultureInfo.InvariantCulture));
                }
            }
            return fingerprint.ToString();
        }

        private static PrefabInstance GetOwnerPrefab(EntityPlayer owner) {
            return owner != null ? GetPrefabAtPosition(owner.position) : null;
        }

        private static PrefabInstance GetPrefabAtPosition(Vector3 position) {
            if (GameManager.Instance == null) {
                return null;
            }

            DynamicPrefabDecorator decorator = GameManager.Instance.GetDynamicPrefabDecorator();
            return decorator != null ? decorator.GetPrefabAtPosition(position, null, null) : null;
        }

        /// <summary>
        /// Box test on the prefab bounds, with the far sides excluded. A null prefab means no
        /// restriction, so the result is true.
        /// </summary>
        private static bool IsPositionInsidePrefab(PrefabInstance prefab, Vector3 position) {
            if (prefab == null) {
                return true;
            }

            Vector3i origin = prefab.boundingBoxPosition;
            Vector3i size = prefab.boundingBoxSize;
            return position.x >= origin.x && position.x < origin.x + size.x
                && position.y >= origin.y && position.y < origin.y + size.y
                && position.z >= origin.z && position.z < origin.z + size.z;
        }

        /// <summary>
        /// Does nothing unless the drone had a job. Otherwise it releases the motion lease, starts
        /// the 1.25 s grace, tells clients the job ended, and clears the path unless the drone is
        /// docking for recall or repair.
        /// </summary>
        private static void ClearLootJob(EntityDrone drone, EntityPlayer owner, string reason) {
            if (drone == null) {
                return;
            }

            if (LootJobs.Remove(drone.entityId)) {
                DTIODroneBehaviorCoordinator.ReleaseMotionLease(
                    drone,
                    DTIODroneBehaviorOwner.AutoLoot,
                    "auto-loot-clear-" + reason);
                RecentLootActivityUntil[drone.entityId] = Time.time + RecentLootActivitySeconds;
                if (owner != null) {
                    BroadcastLootStatus(drone, owner, AutoLootPhase.None);
                }
                EntityDrone.State state = drone.GetState();
                bool preserveVanillaTask = state == EntityDrone.State.RecallDocking
                    || state == EntityDrone.State.RepairDocked
                    || drone.transitionState == EntityDrone.State.RecallDocking
                    || drone.transitionState == EntityDrone.State.RepairDocked;
                if (!preserveVanillaTask) {
                    drone.clearCurrentPath();
                    // A wandering drone left in Task state is moved back to FollowOwner, with
                    // no-clip kept on.
                    if (drone.OrderState == EntityDrone.Orders.Wander
                            && state == EntityDrone.State.Task && DTIODroneBehaviorCoordinator.TryTransitionState(
                                drone,
                                DTIODroneBehaviorOwner.AutoLoot,
                                EntityDrone.State.FollowOwner,
                                true,
                                "auto-loot-clear-" + reason)) {
                        drone.setNoClip(true);
                    }
                }
                DebugLog("job-clear drone=" + drone.entityId + " reason=" + reason
                    + " state=" + state + " preserveVanillaTask=" + preserveVanillaTask);
            }
        }

        /// <summary>
        /// Records the phase in the server's own status table, so a host player sees it too, and
        /// sends it to clients. Each call extends the status by 1.5 s.
        /// </summary>
        private static void BroadcastLootStatus(EntityDrone drone, EntityPlayer owner, AutoLootPhase phase) {
            if (drone == null || owner == null) {
                return;
            }

            if (phase == AutoLootPhase.None) {
                ClientLootStatuses.Remove(drone.entityId);
            } else {
                ClientLootStatuses[drone.entityId] = new ClientLootStatus(phase, Time.time + ScanIntervalSeconds);
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>().SetupLootStatus(owner.entityId, drone.entityId, ((int)phase).ToString(CultureInfo.InvariantCulture));
                connectionManager.SendPackage(package);
            }
        }

        private static void ShowFoundMessage(EntityDrone drone, EntityPlayer owner, string itemName, bool full) {
            ShowFoundMessage(drone, owner, itemName, full, 1, 0);
        }

        private static void ShowFoundMessage(EntityDrone drone, EntityPlayer owner, string itemName, bool full, int movedStacks, int movedCount) {
            if (full) {
                SendLocalizedHudMessage(drone, owner, "dtioAutoLootBagFull", true, null, null);
            } else if (movedStacks > 1) {
                SendLocalizedHudMessage(drone, owner, "dtioAutoLootFoundMultiple", false, itemName, movedCount);
            } else {
                SendLocalizedHudMessage(drone, owner, "dtioAutoLootFoundItem", false, itemName, movedCount);
            }
        }

        /// <summary>
        /// Warns when the fill crosses 80% during this transfer, or is at 95% or more. Example:
        /// capacity 20, 15 used before and 16 after gives 75% to 80%, so it warns; at 19 or 20 the
        /// warning repeats on every transfer.
        /// </summary>
        private static void ShowCargoCapacityWarning(EntityDrone drone, EntityPlayer owner, int usedSlotsBefore, int storageCapacity) {
            if (drone == null || owner == null || storageCapacity <= 0) {
                return;
            }

            int usedSlotsAfter = Mathf.Clamp(drone.GetStoredItemCount(), 0, storageCapacity);
            float ratioBefore = Mathf.Clamp01(Mathf.Max(0, usedSlotsBefore) / (float)storageCapacity);
            float ratioAfter = Mathf.Clamp01(usedSlotsAfter / (float)storageCapacity);
            bool warningBelow = ratioBefore < 0.8f && ratioAfter >= 0.8f;
            bool warningFill = ratioAfter >= 0.95f;
            if (!warningBelow && !warningFill) {
                return;
            }

            int fillPercent = Mathf.Clamp(Mathf.RoundToInt(ratioAfter * 100f), 0, 100);
            SendRuntimeCriticalHudMessage(
                drone,
                owner,
                "dtioDroneCargoCapacityWarning",
                usedSlotsAfter.ToString(CultureInfo.InvariantCulture)
                    + "/" + storageCapacity.ToString(CultureInfo.InvariantCulture),
                fillPercent);
        }

        /// <summary>
        /// Sends finished text as a HUD message for other runtimes.
        /// </summary>
        internal static void SendRuntimeHudMessage(EntityDrone drone, EntityPlayer owner, string message, bool isError) {
            SendHudMessage(drone, owner, message, isError);
        }

        internal static void SendRuntimeHudMessageKey(EntityDrone drone, EntityPlayer owner, string localizationKey, bool isError) {
            SendLocalizedHudMessage(drone, owner, localizationKey, isError, null, null);
        }

        internal static void SendRuntimeCriticalHudMessage(EntityDrone drone, EntityPlayer owner,
            string localizationKey, string currentValue, int percent) {
            SendLocalizedHudMessage(drone, owner, localizationKey, true,
                currentValue, percent, true);
        }

        private static void SendLocalizedHudMessage(EntityDrone drone, EntityPlayer owner, string localizationKey, bool isError, string itemName, int? number) {
            SendLocalizedHudMessage(drone, owner, localizationKey, isError, itemName, number, false);
        }

        /// <summary>
        /// Resolves the message in the local language and shows it here. On the server it also
        /// sends the key and arguments instead of the text, so each client resolves it in its own
        /// language.
        /// </summary>
        private static void SendLocalizedHudMessage(EntityDrone drone, EntityPlayer owner, string localizationKey, bool isError, string itemName, int? number, bool isCritical) {
            if (drone == null || owner == null || string.IsNullOrEmpty(localizationKey)) {
                return;
            }

            string localizedMessage = ResolveLocalizedHudMessage(localizationKey, itemName, number);
            DebugLog("hud-message-localized chain=" + ChainForDrone(drone)
                + " drone=" + drone.entityId + " owner=" + owner.entityId
                + " error=" + isError + " critical=" + isCritical + " key=" + localizationKey + " language=" + Localization.ActiveLanguage);
            ShowHudMessageLocal(drone, localizedMessage, isError, isCritical);

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                string payload = EncodeLocalizedHudPayload(localizationKey, isError, itemName, number, isCritical);
                NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>().SetupHudMessage(owner.entityId, drone.entityId, payload);
                connectionManager.SendPackage(package);
                DebugLog("hud-message-localized-sent chain=" + ChainForDrone(drone) + " drone=" + drone.entityId + " owner=" + owner.entityId + " key=" + localizationKey);
            }
        }

        /// <summary>
        /// Sends finished text rather than a key, so clients show it exactly as written.
        /// </summary>
        private static void SendHudMessage(EntityDrone drone, EntityPlayer owner, string message, bool isError) {
            if (drone == null || owner == null || string.IsNullOrEmpty(message)) {
                return;
            }

            DebugLog("hud-message chain=" + ChainForDrone(drone) + " drone=" + drone.entityId
                + " owner=" + owner.entityId + " error=" + isError + " message=" + message);
            ShowHudMessageLocal(drone, message, isError);

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                NetPackageDTIODroneAutoLoot package = NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>().SetupHudMessage(owner.entityId, drone.entityId, EncodeHudPayload(message, isError, false));
                connectionManager.SendPackage(package);
                DebugLog("hud-message-sent chain=" + ChainForDrone(drone) + " drone=" + drone.entityId + " owner=" + owner.entityId);
            }
        }

        private static void ShowHudMessageLocal(EntityDrone drone, string message) {
            ShowHudMessageLocal(drone, message, false);
        }

        private static void ShowHudMessageLocal(EntityDrone drone, string message, bool isError) {
            ShowHudMessageLocal(drone, message, isError, false);
        }

        /// <summary>
        /// A critical message that has not expired is not replaced by a non-critical one; a
        /// critical message replaces anything.
        /// </summary>
        private static void ShowHudMessageLocal(EntityDrone drone,
            string message, bool isError, bool isCritical) {
            if (drone == null || string.IsNullOrEmpty(message)) {
                return;
            }

            HudMessage activeMessage;
            if (!isCritical
                && HudMessages.TryGetValue(drone.entityId, out activeMessage)
                && activeMessage.IsCritical
                && Time.time <= activeMessage.HideAt) {
                return;
            }
            HudMessages[drone.entityId] = new HudMessage(
                message, Time.time + HudMessageSeconds, isError, isCritical);
            DTIODroneScreenDialogueRuntime.Ensure();
        }

        /// <summary>
        /// Prefix C, E or N marks critical, error or normal; critical takes precedence.
        /// </summary>
        private static string EncodeHudPayload(string message, bool isError, bool isCritical = false) {
            return (isCritical ? "C|" : isError
                ? "E|" : "N|") + (message ?? string.Empty);
        }

        /// <summary>
        /// Format L1|flag|key|item|number. Key and item are Base64 of UTF-8, whose alphabet has no
        /// pipe, so the payload always splits into exactly five parts. Example: an error with no
        /// item and number 3 ends in "||3" after the encoded key.
        /// </summary>
        private static string EncodeLocalizedHudPayload(string localizationKey, bool isError, string itemName, int? number, bool isCritical = false) {
            return LocalizedHudPayloadPrefix
                + (isCritical ? "C" : isError ? "E" : "N")
                + "|" + EncodeHudField(localizationKey)
                + "|" + EncodeHudField(itemName)
                + "|" + (number.HasValue ? number.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        /// <summary>
        /// Tries the localized format first, then the plain prefixes. A payload with no known
        /// prefix, or with nothing after one, is shown as given.
        /// </summary>
        private static void DecodeHudPayload(string payload, out string message, out bool isError, out bool isCritical) {
            if (TryDecodeLocalizedHudPayload(payload, out message, out isError, out isCritical)) {
                return;
            }

            isCritical = !string.IsNullOrEmpty(payload) && payload.StartsWith("C|", StringComparison.Ordinal);
            isError = isCritical || (!string.IsNullOrEmpty(payload) && payload.StartsWith("E|", StringComparison.Ordinal));
            message = string.IsNullOrEmpty(payload) || payload.Length <= 2
                || (!payload.StartsWith("E|", StringComparison.Ordinal)
                    && !payload.StartsWith("N|", StringComparison.Ordinal)
                    && !payload.StartsWith("C|", StringComparison.Ordinal))
                ? payload ?? string.Empty
                : payload.Substring(2);
        }

        /// <summary>
        /// Returns false when the prefix or the part count does not fit. Invalid Base64 throws
        /// inside the try, and then the raw payload is shown instead.
        /// </summary>
        private static bool TryDecodeLocalizedHudPayload(string payload, out string message, out bool isError, out bool isCritical) {
            message = string.Empty;
            isError = false;
            isCritical = false;
            if (string.IsNullOrEmpty(payload) || !payload.StartsWith(LocalizedHudPayloadPrefix, StringComparison.Ordinal)) {
                return false;
            }

            string[] parts = payload.Split('|');
            if (parts.Length != 5) {
                return false;
            }

            try {
                isCritical = string.Equals(parts[1], "C", StringComparison.Ordinal);
                isError = isCritical || string.Equals(parts[1], "E", StringComparison.Ordinal);
                string localizationKey = DecodeHudField(parts[2]);
                string itemName = DecodeHudField(parts[3]);
                int number;
                int? parsedNumber = int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                    ? (int?)number
                    : null;
                message = ResolveLocalizedHudMessage(localizationKey, itemName, parsedNumber);
                return !string.IsNullOrEmpty(message);
            } catch {
                message = payload;
                isError = false;
                isCritical = false;
                return true;
            }
        }

        /// <summary>
        /// Chooses the format call according to which arguments exist; the item name is localized
        /// first.
        /// </summary>
        private static string ResolveLocalizedHudMessage(string localizationKey, string itemName, int? number) {
            string localizedItemName = string.IsNullOrEmpty(itemName) ? null : GetItemDisplayName(itemName);
            if (localizedItemName != null && number.HasValue) {
                return DTIOLocalization.Format(localizationKey, localizedItemName, number.Value);
            }
            if (localizedItemName != null) {
                return DTIOLocalization.Format(localizationKey, localizedItemName);
            }
            if (number.HasValue) {
                return DTIOLocalization.Format(localizationKey, number.Value);
            }
            return DTIOLocalization.Get(localizationKey);
        }

        private static string EncodeHudField(string value) {
            return string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string DecodeHudField(string value) {
            return string.IsNullOrEmpty(value) ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// 30 s cooldown keyed by drone and container, so only this drone skips the container.
        /// </summary>
        private static void MarkFullCooldown(LootCandidate candidate, EntityDrone drone) {
            if (candidate != null) {
                FullContainerCooldowns[GetFullCooldownKey(drone, candidate.ContainerKey)] =
                    Time.time + 30f;
            }
        }

        /// <summary>
        /// The key is "droneId:containerKey", with -1 for a missing drone.
        /// </summary>
        private static string GetFullCooldownKey(EntityDrone drone, int containerKey) {
            int droneEntityId = drone != null ? drone.entityId : -1;
            return droneEntityId.ToString(CultureInfo.InvariantCulture) + ":"
                + containerKey.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 8 s cooldown keyed by container only and shared by all drones.
        /// </summary>
        private static void MarkEmptyCooldown(LootCandidate candidate) {
            if (candidate != null) {
                EmptyContainerCooldowns[candidate.ContainerKey] = Time.time + 8f;
            }
        }

        private static void MarkEmptyCooldown(ITileEntityLootable lootable) {
            if (lootable != null) {
                MarkEmptyCooldown(new LootCandidate(
                    lootable, lootable.ToWorldPos(), -1, null));
            }
        }

        /// <summary>
        /// 8 s cooldown for one container and one exact target set; a drone with different rules
        /// can still take the container.
        /// </summary>
        private static void MarkTargetNoMatchCooldown(LootCandidate candidate, HashSet<string> targets) {
            string key = GetTargetNoMatchCooldownKey(candidate, targets);
            if (!string.IsNullOrEmpty(key)) {
                TargetNoMatchContainerCooldowns[key] = Time.time + 8f;
            }
        }

        private static string GetTargetNoMatchCooldownReason(LootCandidate candidate, HashSet<string> targets) {
            string key = GetTargetNoMatchCooldownKey(candidate, targets);
            float cooldownUntil;
            if (!string.IsNullOrEmpty(key) && TargetNoMatchContainerCooldowns.TryGetValue(key, out cooldownUntil)
                && Time.time < cooldownUntil) {
                return "target-no-match-cooldown-until-" + cooldownUntil.ToCultureInvariantString();
            }
            return null;
        }

        private static string GetTargetNoMatchCooldownReason(ITileEntityLootable lootable,
                HashSet<string> targets) {
            return lootable == null ? null : GetTargetNoMatchCooldownReason(
                new LootCandidate(lootable, lootable.ToWorldPos(), -1, null),
                targets);
        }

        /// <summary>
        /// Targets are sorted case-insensitively so the same set gives the same key in any order,
        /// as containerKey|a|b. An empty or null set gives no key and therefore no cooldown.
        /// </summary>
        private static string GetTargetNoMatchCooldownKey(LootCandidate candidate, HashSet<string> targets) {
            if (candidate == null || targets == null || targets.Count == 0) {
                return null;
            }
            List<string> normalized = new List<string>(targets);
            normalized.Sort(StringComparer.OrdinalIgnoreCase);
            return candidate.ContainerKey.ToString(CultureInfo.InvariantCulture)
                + "|" + string.Join("|", normalized.ToArray());
        }

        /// <summary>
        /// Stores the enabled flag and normalized tokens. Disabling drops the latch and the job.
        /// Any change in the normalized token string also drops both, so the drone searches again
        /// under the new rules. An empty token list removes the metadata key.
        /// </summary>
        internal static void ApplyStateLocal(EntityDrone drone, bool enabled, string serializedTargets, string source) {
            if (drone == null || drone.OriginalItemValue == null) {
                return;
            }

            if (enabled) {
                drone.OriginalItemValue.SetMetadata(EnabledMetadataKey, 1);
            } else {
                drone.OriginalItemValue.RemoveMetaData(EnabledMetadataKey);
                BagFullLatches.Remove(drone.entityId);
                ClearLootJob(drone, drone.Owner as EntityPlayer, "disabled");
            }

            string oldTargets;
            drone.OriginalItemValue.TryGetMetadata(TargetsMetadataKey, out oldTargets);
            // Round-tripping through ParseTargets drops invalid and duplicate tokens and caps the
            // count, so the compared string is in canonical form.
            string normalizedTargets = SerializeTargets(ParseTargets(serializedTargets));
            if (!string.Equals(oldTargets ?? string.Empty, normalizedTargets, StringComparison.OrdinalIgnoreCase)) {
                ClearLootJob(drone, drone.Owner as EntityPlayer, "rules-change");
                BagFullLatches.Remove(drone.entityId);
            }
            if (string.IsNullOrEmpty(normalizedTargets)) {
                drone.OriginalItemValue.RemoveMetaData(TargetsMetadataKey);
            } else {
                drone.OriginalItemValue.SetMetadata(TargetsMetadataKey, normalizedTargets);
            }

            DebugLog("state applied source=" + source + " drone=" + drone.entityId + " enabled=" + enabled + " targets=" + normalizedTargets);
        }

        /// <summary>
        /// Turns auto-loot off for a drone whose owner has lost the unlock, but only if it is
        /// enabled or has a job. The tokens are kept, so enabling again restores the old rules. The
        /// server syncs and broadcasts the change.
        /// </summary>
        internal static void EnforceProgressionLock(EntityDrone drone, EntityPlayer owner) {
            if (drone == null || owner == null || drone.OriginalItemValue == null
                || DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(owner)) {
                return;
            }

            int enabled;
            if (!(drone.OriginalItemValue.TryGetMetadata(EnabledMetadataKey, out enabled) && enabled != 0)
                && !LootJobs.ContainsKey(drone.entityId)) {
                return;
            }

            List<string> tokens = new List<string>();
            GetRuleTokens(drone, tokens);
            string serialized = SerializeTargets(tokens);
            ApplyStateLocal(drone, false, serialized, "ai-progression-lock");
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer) {
                drone.bPlayerStatsChanged = true;
                drone.SendSyncData(128);
                EnsureNetPackageRegistered();
                connectionManager.SendPackage(NetPackageManager.GetPackage<NetPackageDTIODroneAutoLoot>()
                    .SetupState(DTIODroneAutoLootMessageType.BroadcastState, owner.entityId, drone.entityId, false, serialized));
            }
            DebugLog("state disabled drone=" + drone.entityId + " owner=" + owner.entityId
                + " reason=ai-progression-lock");
        }

        /// <summary>
        /// Stores the mode, and drops the job only when the mode actually changed.
        /// </summary>
        private static void ApplyModeLocal(EntityDrone drone, DTIODroneAutoLootMode mode, string source) {
            if (drone == null || drone.OriginalItemValue == null) {
                return;
            }
            mode = NormalizeMode(mode);
            DTIODroneAutoLootMode oldMode = GetMode(drone);
            drone.OriginalItemValue.SetMetadata(ModeMetadataKey, ((int)mode).ToString(CultureInfo.InvariantCulture));
            if (oldMode != mode) {
                ClearLootJob(drone, drone.Owner as EntityPlayer, "mode-change");
            }
            DebugLog("mode applied source=" + source + " drone=" + drone.entityId + " mode=" + mode);
        }

        /// <summary>
        /// Integer text 1 is Invasive and 2 is Spoils; anything else, including text that does not
        /// parse, is Conservative.
        /// </summary>
        private static DTIODroneAutoLootMode ParseMode(string payload) {
            int value;
            if (!int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                return DTIODroneAutoLootMode.Conservative;
            }
            switch (value) {
                case 1: return DTIODroneAutoLootMode.Invasive;
                case 2: return DTIODroneAutoLootMode.Spoils;
                default: return DTIODroneAutoLootMode.Conservative;
            }
        }

        private static DTIODroneAutoLootMode NormalizeMode(DTIODroneAutoLootMode mode) {
            return mode == DTIODroneAutoLootMode.Invasive || mode == DTIODroneAutoLootMode.Spoils
                ? mode : DTIODroneAutoLootMode.Conservative;
        }

        /// <summary>
        /// Keeps a set of pause sources per drone, so several UIs can hold the drone at once, and
        /// it resumes only when all of them are released. On the authoritative side a pause drops
        /// the job and holds the drone, and an empty set restores its command state.
        /// </summary>
        private static void ApplyInteractionStateLocal(EntityDrone drone, bool paused, string source) {
            if (drone == null) {
                return;
            }

            string normalizedSource = NormalizeInteractionSource(source);
            HashSet<string> pauseSources;
            if (!InteractionPauseSources.TryGetValue(drone.entityId, out pauseSources)) {
                pauseSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                InteractionPauseSources[drone.entityId] = pauseSources;
            }

            if (paused) {
                pauseSources.Add(normalizedSource);
            } else {
                ClearInteractionSource(pauseSources, normalizedSource);
                if (pauseSources.Count == 0) {
                    InteractionPauseSources.Remove(drone.entityId);
                }
            }

            bool isPaused = pauseSources.Count > 0;
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Clients only track the sources. Jobs and command state change only where there is no
            // connection manager or it is the server.
            bool authoritative = connectionManager == null || connectionManager.IsServer;
            if (isPaused) {
                if (authoritative) {
                    ClearLootJob(drone, drone.Owner as EntityPlayer, "player-interaction");
                    DTIODroneInteractionPatches.EnforceInteractionHoldState(drone, normalizedSource);
                }
            }
            else if (authoritative) {
                DTIODroneInteractionPatches.RestoreCommandState(drone, normalizedSource);
            }
            DebugLog("interaction-state source=" + normalizedSource + " drone=" + drone.entityId + " requested=" + paused
                + " paused=" + isPaused + " sources=" + string.Join("|", new List<string>(pauseSources).ToArray()));
        }

        /// <summary>
        /// Strips one -local, -server or -broadcast suffix so a pause and its release match across
        /// machines. Example: "open-storage-server" becomes "open-storage". A blank source becomes
        /// "interaction".
        /// </summary>
        private static string NormalizeInteractionSource(string source) {
            string normalized = (source ?? string.Empty).Trim();
            string[] suffixes = new string[] { "-local", "-server", "-broadcast" };
            for (int i = 0; i < suffixes.Length; i++) {
                if (normalized.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)) {
                    normalized = normalized.Substring(0, normalized.Length - suffixes[i].Length);
                    break;
                }
            }
            return string.IsNullOrEmpty(normalized) ? "interaction" : normalized;
        }

        /// <summary>
        /// Some close events release their matching open source: stop-interaction and
        /// stop-ui-interaction release the start, dialog and storage sources together. Any other
        /// source releases only itself.
        /// </summary>
        private static void ClearInteractionSource(HashSet<string> pauseSources, string source) {
            if (pauseSources == null) {
                return;
            }
            if (string.Equals(source, "stop-ui-interaction", StringComparison.OrdinalIgnoreCase)
                || string.Equals(source, "stop-interaction", StringComparison.OrdinalIgnoreCase)) {
                pauseSources.Remove("start-interaction");
                pauseSources.Remove("start-dialog");
                pauseSources.Remove("open-storage");
            }
            else if (string.Equals(source, "autoloot-window-close", StringComparison.OrdinalIgnoreCase)) pauseSources.Remove("autoloot-window-open");
            else if (string.Equals(source, "rename-window-close", StringComparison.OrdinalIgnoreCase)) pauseSources.Remove("rename-window-open");
            else if (string.Equals(source, "service-close", StringComparison.OrdinalIgnoreCase)) pauseSources.Remove("service-open");
            else pauseSources.Remove(source);
        }

        /// <summary>
        /// Trims, validates and deduplicates case-insensitively, keeping first occurrences and at
        /// most 32. Unknown item names and categories are dropped, for example an item that no
        /// longer exists.
        /// </summary>
        private static string SerializeTargets(List<string> targets) {
            if (targets == null || targets.Count == 0) {
                return string.Empty;
            }

            List<string> normalized = new List<string>();
            for (int i = 0; i < targets.Count && normalized.Count < MaxTargets; i++) {
                string itemName = NormalizeItemName(targets[i]);
                if (IsValidRuleToken(itemName) && !ContainsTarget(normalized, itemName)) {
                    normalized.Add(itemName);
                }
            }
            return string.Join("|", normalized.ToArray());
        }

        /// <summary>
        /// Splits on pipes, skipping empty parts, and applies the same checks as SerializeTargets.
        /// </summary>
        private static List<string> ParseTargets(string serializedTargets) {
            List<string> targets = new List<string>();
            if (string.IsNullOrEmpty(serializedTargets)) {
                return targets;
            }

            string[] parts = serializedTargets.Split(TargetSeparators, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && targets.Count < MaxTargets; i++) {
                string itemName = NormalizeItemName(parts[i]);
                if (IsValidRuleToken(itemName) && !ContainsTarget(targets, itemName)) {
                    targets.Add(itemName);
                }
            }
            return targets;
        }

        private static string NormalizeItemName(string itemName) {
            return (itemName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Reads tokens from metadata through ParseTargets, so stored tokens are validated again on
        /// every read.
        /// </summary>
        private static void GetRuleTokens(EntityDrone drone, List<string> output) {
            output.Clear();
            if (drone == null || drone.OriginalItemValue == null) {
                return;
            }
            string serialized;
            if (!drone.OriginalItemValue.TryGetMetadata(TargetsMetadataKey, out serialized)
                || string.IsNullOrEmpty(serialized)) {
                return;
            }

            List<string> parsed = ParseTargets(serialized);
            output.AddRange(parsed);
        }

        /// <summary>
        /// Valid tokens are default-accept, deny plus a known item, a known category, or a known
        /// item name.
        /// </summary>
        private static bool IsValidRuleToken(string token) {
            if (string.IsNullOrEmpty(token)) {
                return false;
            }
            if (IsDefaultAcceptToken(token)) {
                return true;
            }
            if (IsDenyToken(token)) {
                return ItemClass.GetItemClass(token.Substring(DenyTokenPrefix.Length), false) != null;
            }
            return IsCategoryTarget(token) && IsKnownCategory(token) || ItemClass.GetItemClass(token, false) != null;
        }

        /// <summary>
        /// Needs at least one character after the prefix.
        /// </summary>
        private static bool IsDenyToken(string token) {
            return !string.IsNullOrEmpty(token) && token.StartsWith(DenyTokenPrefix, StringComparison.OrdinalIgnoreCase)
                && token.Length > DenyTokenPrefix.Length;
        }

        private static bool IsDefaultAcceptToken(string token) {
            return string.Equals(token, DefaultAcceptToken, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsKnownCategory(string token) {
            for (int i = 0; i < Categories.Length; i++) {
                if (string.Equals(Categories[i].Token, token, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the raw flag, without the unlock check that IsEnabled applies.
        /// </summary>
        private static bool IsEnabledMetadataSet(EntityDrone drone) {
            int enabledValue;
            return drone != null && drone.OriginalItemValue != null
                && drone.OriginalItemValue.TryGetMetadata(EnabledMetadataKey, out enabledValue)
                && enabledValue != 0;
        }

        private static bool ContainsTarget(List<string> targets, string itemName) {
            for (int j = 0; j < targets.Count; j++) {
                if (string.Equals(targets[j], itemName, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up a drone by id and returns it only if it is alive, not unloading and owned by
        /// the given player; every request and broadcast handler relies on this for ownership.
        /// </summary>
        private static EntityDrone FindOwnedDroneById(int playerEntityId, int droneEntityId) {
            if (GameManager.Instance == null || GameManager.Instance.World == null) {
                return null;
            }

            EntityDrone drone = GameManager.Instance.World.GetEntity(droneEntityId) as EntityDrone;
            return drone != null && !drone.IsDead() && !drone.IsMarkedForUnload() && drone.belongsToPlayerId(playerEntityId)
                ? drone : null;
        }

        /// <summary>
        /// Primary local player, or null when there is no UI for one.
        /// </summary>
        private static EntityPlayerLocal GetLocalPlayer() {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            return ui != null ? ui.entityPlayer : null;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) {
            ResetRuntimeState();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) {
            ResetRuntimeState();
        }

        /// <summary>
        /// Clears every job, cooldown, latch, pause, cache and pending-window entry and resets
        /// timers and counters, so a new world starts empty. Runs on world and game shutdown.
        /// </summary>
        private static void ResetRuntimeState() {
            DroneBuffer.Clear();
            SearchBuffer.Clear();
            HudMessages.Clear();
            LootJobs.Clear();
            ClientLootStatuses.Clear();
            RecentLootActivityUntil.Clear();
            BagFullLatches.Clear();
            InteractionPauseSources.Clear();
            OwnerContainerInteractionPreLocks.Clear();
            SchedulerDialogueCooldowns.Clear();
            FullContainerCooldowns.Clear();
            EmptyContainerCooldowns.Clear();
            TargetNoMatchContainerCooldowns.Clear();
            EntityLootDiagnosticCooldowns.Clear();
            FixedContainerMaterializedOwnersThisScanRound.Clear();
            ChunkTileEntityIndexes.Clear();
            chunkTileEntityIndexAccessSequence = 0L;
            DTIOLootAccessAuthority.Clear();
            DTIOPoiExplorationAuthority.Clear();
            DTIODroneScreenDialogueRuntime.Shutdown();
            updateTimer = 0f;
            scanTimer = 0f;
            diagnosticChainId = 0;
            activeScanChain = null;
            activeScanDroneId = -1;
            pendingDroneId = -1;
            pendingPlayerEntityId = -1;
        }

        /// <summary>
        /// Matches an item to a category by tags, item groups and lowercase name substrings. A
        /// blank token and cat:all match everything, and so does any token other than the seven
        /// named categories. Example: an item named "resourceClay" lowercases to "resourceclay" and
        /// fits cat:minerals.
        /// </summary>
        private static bool CategoryMatchesItem(ItemClass itemClass, string categoryToken) {
            if (itemClass == null || string.IsNullOrEmpty(categoryToken) || string.Equals(categoryToken, "cat:all", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            string name = (itemClass.GetItemName() ?? string.Empty).ToLowerInvariant();
            if (string.Equals(categoryToken, "cat:materials", StringComparison.OrdinalIgnoreCase)) {
                return itemClass.HasAnyTags(MaterialTags) || HasGroup(itemClass, "Resources") || HasGroup(itemClass, "Crafting");
            }
            if (string.Equals(categoryToken, "cat:minerals", StringComparison.OrdinalIgnoreCase)) {
                return name.Contains("ore") || name.Contains("coal") || name.Contains("nitrate") || name.Contains("lead")
                    || name.Contains("shale") || name.Contains("resourceiron") || name.Contains("resourceclay") || name.Contains("resourcerock");
            }
            if (string.Equals(categoryToken, "cat:ammo", StringComparison.OrdinalIgnoreCase)) {
                return itemClass.HasAnyTags(AmmoTags) || name.StartsWith("ammo", StringComparison.OrdinalIgnoreCase);
            }
            if (string.Equals(categoryToken, "cat:equipment", StringComparison.OrdinalIgnoreCase)) {
                return itemClass.HasAnyTags(EquipmentTags) || HasGroup(itemClass, "Tools") || HasGroup(itemClass, "Weapons")
                    || HasGroup(itemClass, "Armor") || HasGroup(itemClass, "Clothing");
            }
            if (string.Equals(categoryToken, "cat:food", StringComparison.OrdinalIgnoreCase)) {
                return itemClass.HasAnyTags(FoodTags) || name.StartsWith("food", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("drink", StringComparison.OrdinalIgnoreCase) || HasGroup(itemClass, "Food") || HasGroup(itemClass, "Cooking");
            }
            if (string.Equals(categoryToken, "cat:medical", StringComparison.OrdinalIgnoreCase)) {
                return itemClass.HasAnyTags(MedicalTags) || name.Contains("medical") || name.Contains("bandage") || name.Contains("drug")
                    || HasGroup(itemClass, "Medical") || HasGroup(itemClass, "Health");
            }
            return !string.Equals(categoryToken, "cat:books", StringComparison.OrdinalIgnoreCase)
                || (itemClass.HasAnyTags(BookTags) || HasGroup(itemClass, "Books")
                    || name.StartsWith("book", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("schematic", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("skillmagazine", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The group test is a case-insensitive substring match, so "Food" also matches any longer
        /// group name that contains it.
        /// </summary>
        private static bool HasGroup(ItemClass itemClass, string group) {
            if (itemClass == null || itemClass.Groups == null || string.IsNullOrEmpty(group)) {
                return false;
            }
            for (int i = 0; i < itemClass.Groups.Length; i++) {
                string itemGroup = itemClass.Groups[i];
                if (!string.IsNullOrEmpty(itemGroup) && itemGroup.IndexOf(group, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Text that does not parse, or an integer outside the enum, becomes None, which removes
        /// the client status.
        /// </summary>
        private static AutoLootPhase ParsePhase(string payload) {
            int value;
            return int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && Enum.IsDefined(typeof(AutoLootPhase), value)
                ? (AutoLootPhase)value : AutoLootPhase.None;
        }

        /// <summary>
        /// Adds the type under its name once; errors are logged, not thrown.
        /// </summary>
        private static void EnsureKnownPackageType(Type packageType) {
            try {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(PackageTypeName)) {
                    NetPackageManager.knownPackageTypes.Add(PackageTypeName, packageType);
                }
            } catch (Exception ex) {
                DebugLog("known package registration failed error=" + ex.Message);
            }
        }

        /// <summary>
        /// Claims a package id: the preferred id if it is inside the table and empty, otherwise the
        /// highest empty slot. Registration counts only if the lookup afterwards finds an id.
        /// </summary>
        private static bool TryManualAddPackageMapping(Type packageType) {
            try {
                Type[] mappings = NetPackageManager.PackageMappings;
                if (mappings == null || mappings.Length == 0 || NetPackageManager.packageClassToPackageId == null) {
                    return false;
                }

                int freeId = PreferredPackageId < mappings.Length && mappings[PreferredPackageId] == null ? PreferredPackageId : -1;
                if (freeId < 0) {
                    for (int i = mappings.Length - 1; i >= 0; i--) {
                        if (mappings[i] == null) {
                            freeId = i;
                            break;
                        }
                    }
                }

                if (freeId < 0) {
                    return false;
                }

                NetPackageManager.AddPackageMapping(freeId, packageType);
                registeredNetPackage = NetPackageManager.GetPackageId(packageType) >= 0;
                DebugLog("package mapping added id=" + freeId.ToString(CultureInfo.InvariantCulture)
                    + " registered=" + registeredNetPackage);
                return registeredNetPackage;
            } catch (Exception ex) {
                DebugLog("package mapping failed error=" + ex);
                return false;
            }
        }

        /// <summary>
        /// Wraps back to 1 before reaching int.MaxValue.
        /// </summary>
        private static string NextDiagnosticChain() {
            diagnosticChainId++;
            if (diagnosticChainId == int.MaxValue) {
                diagnosticChainId = 1;
            }
            return diagnosticChainId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the chain from the drone's last tick, falling back to the scan chain and then to
        /// "none".
        /// </summary>
        private static string ChainForDrone(EntityDrone drone) {
            if (drone == null) {
                return activeScanChain ?? "none";
            }
            string chain;
            return DiagnosticChains.TryGetValue(drone.entityId, out chain) ? chain : (activeScanChain ?? "none");
        }

        /// <summary>
        /// Writes only when verbose logging is on, although the caller has already built the
        /// message string.
        /// </summary>
        private static void Diag(string chain, string message) {
            if (VerboseDiagnosticLogEnabled) {
                DebugLog("session=" + DiagnosticSession + " chain=" + (chain ?? "none") + " " + (message ?? string.Empty));
            }
        }

        private static string SafeDroneId(EntityDrone drone) {
            return drone != null ? drone.entityId.ToString(CultureInfo.InvariantCulture) : "null";
        }

        private static string SafeEntityId(Entity entity) {
            return entity != null ? entity.entityId.ToString(CultureInfo.InvariantCulture) : "null";
        }

        private static bool HasTargetMetadata(EntityDrone drone) {
            string serialized;
            return drone != null && drone.OriginalItemValue != null && drone.OriginalItemValue.TryGetMetadata(TargetsMetadataKey, out serialized) && !string.IsNullOrEmpty(serialized);
        }

        private static string FormatTargets(IEnumerable<string> targets) {
            if (targets == null) {
                return "<null>";
            }

            List<string> values = new List<string>();
            foreach (string target in targets) {
                if (!string.IsNullOrEmpty(target)) {
                    values.Add(target);
                }
            }
            return values.Count > 0 ? string.Join("|", values.ToArray()) : "<empty>";
        }

        /// <summary>
        /// Lists up to 12 non-empty slots as index:namexcount; an unknown type shows its numeric
        /// id.
        /// </summary>
        private static string DescribeContainerItems(ItemStack[] items) {
            if (items == null) {
                return "<null>";
            }

            List<string> parts = new List<string>();
            for (int i = 0; i < items.Length && parts.Count < 12; i++) {
                ItemStack stack = items[i];
                if (stack == null || stack.IsEmpty() || stack.itemValue == null) {
                    continue;
                }
                ItemClass itemClass = ItemClass.GetForId(stack.itemValue.type);
                string itemName = itemClass != null ? itemClass.GetItemName() : stack.itemValue.type.ToString(CultureInfo.InvariantCulture);
                parts.Add(i.ToString(CultureInfo.InvariantCulture) + ":" + itemName + "x" + stack.count.ToString(CultureInfo.InvariantCulture));
            }
            return parts.Count > 0 ? string.Join(",", parts.ToArray()) : "<empty>";
        }

        private static void DebugLog(string message) {
            if (DebugLogEnabled) { DTIOLog.Out("[DTIO.DroneAutoLoot] session=DTIO-AUTOLOOT-SCARCITY-FALLBACK-1.2.12-20260806 " + (message ?? string.Empty)); }
        }

        /// <summary>
        /// Writes to both the mod log and the game log.
        /// </summary>
        private static void DebugScanResult(string message) {
            if (!DebugLogEnabled) {
                return;
            }
            string formatted = "[DTIO.DroneAutoLoot] session=DTIO-AUTOLOOT-SCARCITY-FALLBACK-1.2.12-20260806 " + (message ?? string.Empty);
            DTIOLog.Out(formatted);
            Log.Out(formatted);
        }

        /// <summary>
        /// Indexed by the clamped AI level; see GetLootWaitSeconds.
        /// </summary>
        private static readonly float[] LootWaitSecondsByAiLevel = new float[] { 0f, 2f, 1.75f, 1.5f, 1.35f, 1.2f, 1f };
        /// <summary>
        /// Enabled drones of the current tick, rebuilt on every tick.
        /// </summary>
        private static readonly List<EntityDrone> DroneBuffer = new List<EntityDrone>();
        private static readonly List<Entity> EntityLootBuffer = new List<Entity>();
        private static readonly HashSet<int> EntityLootSeenIds = new HashSet<int>();
        /// <summary>
        /// Owners that already generated one unopened container in this scan round.
        /// </summary>
        private static readonly HashSet<int> FixedContainerMaterializedOwnersThisScanRound = new HashSet<int>();
        private static readonly List<ItemClass> SearchBuffer = new List<ItemClass>();
        private static readonly List<string> TargetBuffer = new List<string>();
        private static readonly Dictionary<int, HudMessage> HudMessages = new Dictionary<int, HudMessage>();
        /// <summary>
        /// Active jobs keyed by drone entity id, at most one per drone; only the server fills it.
        /// </summary>
        private static readonly Dictionary<int, LootJob> LootJobs = new Dictionary<int, LootJob>();
        /// <summary>
        /// Client-side phase mirror keyed by drone id, each entry with its own expiry.
        /// </summary>
        private static readonly Dictionary<int, ClientLootStatus> ClientLootStatuses = new Dictionary<int, ClientLootStatus>();
        private static readonly Dictionary<int, float> RecentLootActivityUntil = new Dictionary<int, float>();
        /// <summary>
        /// Full-bag latches keyed by drone id, holding the bag fingerprint at the time of latching.
        /// </summary>
        private static readonly Dictionary<int, BagFullLatch> BagFullLatches = new Dictionary<int, BagFullLatch>();
        /// <summary>
        /// Pause sources per drone id; an entry is removed once its set is empty.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> InteractionPauseSources = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// One pending pre-lock per player, keyed by player entity id.
        /// </summary>
        private static readonly Dictionary<int, PendingContainerInteraction> OwnerContainerInteractionPreLocks = new Dictionary<int, PendingContainerInteraction>();
        private static readonly Dictionary<string, float> SchedulerDialogueCooldowns = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> FullContainerCooldowns = new Dictionary<string, float>();
        private static readonly Dictionary<int, float> EmptyContainerCooldowns = new Dictionary<int, float>();
        private static readonly Dictionary<string, float> TargetNoMatchContainerCooldowns = new Dictionary<string, float>();
        private static readonly Dictionary<int, float> EntityLootDiagnosticCooldowns = new Dictionary<int, float>();
        private static readonly Dictionary<int, string> DiagnosticChains = new Dictionary<int, string>();
        /// <summary>
        /// Per-chunk tile-entity indexes keyed by chunk key, capped at
        /// MaximumCachedTileEntityChunks.
        /// </summary>
        private static readonly Dictionary<long, AutoLootChunkTileEntityIndex> ChunkTileEntityIndexes = new Dictionary<long, AutoLootChunkTileEntityIndex>();
        private const int MaximumCachedTileEntityChunks = 64;
        private static readonly char[] TargetSeparators = new char[] { '|' };
        /// <summary>
        /// The index order here is what GetCategoryToken and GetCategoryDisplayName expose to
        /// callers.
        /// </summary>
        private static readonly AutoLootCategory[] Categories = new AutoLootCategory[] {
            new AutoLootCategory("cat:all", "dtioAutoLootCategoryAll"),
            new AutoLootCategory("cat:materials", "dtioAutoLootCategoryMaterials"),
            new AutoLootCategory("cat:minerals", "dtioAutoLootCategoryMinerals"),
            new AutoLootCategory("cat:ammo", "dtioAutoLootCategoryAmmo"),
            new AutoLootCategory("cat:equipment", "dtioAutoLootCategoryEquipment"),
            new AutoLootCategory("cat:food", "dtioAutoLootCategoryFood"),
            new AutoLootCategory("cat:medical", "dtioAutoLootCategoryMedical"),
            new AutoLootCategory("cat:books", "dtioAutoLootCategoryBooks")
        };
        /// <summary>
        /// Tag sets used by CategoryMatchesItem alongside the group and name tests.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> MaterialTags = FastTags<TagGroup.Global>.Parse("resource,craftingIngredient,scrap100");
        private static readonly FastTags<TagGroup.Global> AmmoTags = FastTags<TagGroup.Global>.Parse("ammo");
        private static readonly FastTags<TagGroup.Global> EquipmentTags = FastTags<TagGroup.Global>.Parse("weapon,meleeWeapon,tool,armor,clothing");
        private static readonly FastTags<TagGroup.Global> FoodTags = FastTags<TagGroup.Global>.Parse("food,drink");
        private static readonly FastTags<TagGroup.Global> MedicalTags = FastTags<TagGroup.Global>.Parse("medical,drug,bandage");
        private static readonly FastTags<TagGroup.Global> BookTags = FastTags<TagGroup.Global>.Parse("books,csm");
        /// <summary>
        /// Drone being scanned, or -1; the reservation helpers treat it as "this drone".
        /// </summary>
        private static int activeScanDroneId = -1;
        private static int pendingDroneId = -1;
        private static int pendingPlayerEntityId = -1;
        /// <summary>
        /// Public logging switches, both off by default.
        /// </summary>
        public static bool DebugLogEnabled = false;
        public static bool VerboseDiagnosticLogEnabled = false;

        /// <summary>
        /// Tile entities of one chunk bucketed by block y, tied to the chunk object it was built
        /// from, with an access number used for eviction.
        /// </summary>
        private sealed class AutoLootChunkTileEntityIndex {
            internal readonly Chunk SourceChunk;
            internal int TotalCount { get; private set; }
            internal long LastAccessSequence { get; private set; }
            private readonly Dictionary<int, List<IndexedTileEntity>> byY = new Dictionary<int, List<IndexedTileEntity>>();

            internal AutoLootChunkTileEntityIndex(Chunk sourceChunk, long accessSequence) {
                SourceChunk = sourceChunk;
                LastAccessSequence = accessSequence;
            }

            internal void Touch(long accessSequence) {
                LastAccessSequence = accessSequence;
            }

            internal void Add(TileEntity tileEntity, Vector3i position) {
                List<IndexedTileEntity> bucket;
                if (!byY.TryGetValue(position.y, out bucket)) {
                    bucket = new List<IndexedTileEntity>();
                    byY[position.y] = bucket;
                }
                bucket.Add(new IndexedTileEntity(tileEntity, position));
                TotalCount++;
            }

            internal List<IndexedTileEntity> GetBucket(int worldY) {
                List<IndexedTileEntity> bucket;
                return byY.TryGetValue(worldY, out bucket) ? bucket : null;
            }
        }

        private struct IndexedTileEntity {
            internal readonly TileEntity TileEntity;
            internal readonly Vector3i Position;
            internal IndexedTileEntity(TileEntity tileEntity, Vector3i position) {
                TileEntity = tileEntity;
                Position = position;
            }
        }

        private struct HudMessage {
            public readonly string Text;
            public readonly float HideAt;
            public readonly bool IsError;
            public readonly bool IsCritical;
            public HudMessage(string text, float hideAt, bool isError, bool isCritical) {
                Text = text;
                HideAt = hideAt;
                IsError = isError;
                IsCritical = isCritical;
            }
        }

        /// <summary>
        /// Stores the bag fingerprint at the time of latching; null becomes an empty string.
        /// </summary>
        private struct BagFullLatch {
            public readonly string Fingerprint;
            public BagFullLatch(string fingerprint) {
                Fingerprint = fingerprint ?? string.Empty;
            }
        }

        private struct AutoLootCategory {
            public readonly string Token;
            public readonly string LocalizationKey;
            public AutoLootCategory(string token, string localizationKey) { Token = token; LocalizationKey = localizationKey; }
        }

        /// <summary>
        /// A pre-lock for one container position with its expiry time.
        /// </summary>
        private struct PendingContainerInteraction {
            public readonly Vector3i Position;
            public readonly float ExpiresAt;

            public PendingContainerInteraction(Vector3i position, float expiresAt) {
                Position = position;
                ExpiresAt = expiresAt;
            }
        }

        private sealed partial class LootCandidate {
            /// <summary>
            /// Exactly one of Lootable and EntityLoot is set. Slot is -1 for a candidate that names
            /// a container but no slot.
            /// </summary>
            public readonly ITileEntityLootable Lootable;
            public readonly EntityLootContainer EntityLoot;
            public readonly Vector3i Position;
            public readonly int Slot;
            public readonly string ItemName;

            public LootCandidate(ITileEntityLootable lootable, Vector3i position, int slot, string itemName) {
                Lootable = lootable;
                EntityLoot = null;
                Position = position;
                Slot = slot;
                ItemName = itemName;
            }

            public LootCandidate(EntityLootContainer entityLoot, int slot, string itemName) {
                Lootable = null;
                EntityLoot = entityLoot;
                Position = entityLoot != null ? World.worldToBlockPos(entityLoot.position) : Vector3i.zero;
                Slot = slot;
                ItemName = itemName;
            }

            /// <summary>
            /// Fixed containers use the lootable's hash code; loot bags use -entityId - 1, so
            /// entity 41 gives -42 and entity 0 gives -1. With neither source the key is 0.
            /// </summary>
            public int ContainerKey {
                get { return Lootable != null ? Lootable.GetHashCode() : (EntityLoot != null ? -EntityLoot.entityId - 1 : 0); }
            }

            public bool IsEntityLoot {
                get { return EntityLoot != null; }
            }

            /// <summary>
            /// A fixed container counts as valid as long as the reference exists; a bag must also
            /// still be loaded and hold a bag.
            /// </summary>
            public bool IsValid() {
                return Lootable != null || (EntityLoot != null && !EntityLoot.IsMarkedForUnload() && EntityLoot.bag != null);
            }

            public ItemStack[] GetItems() {
                if (Lootable != null) {
                    return Lootable.items;
                }
                return EntityLoot != null && EntityLoot.bag != null ? EntityLoot.bag.GetSlots() : null;
            }

            /// <summary>
            /// Copies the container with a new slot and item, keeping the same position.
            /// </summary>
            public LootCandidate WithSlot(int slot, string itemName) {
                return Lootable != null ? new LootCandidate(Lootable, Position, slot, itemName) : new LootCandidate(EntityLoot, slot, itemName);
            }

            /// <summary>
            /// Hover height above the container position: 1.15 for bags and 0.65 for fixed
            /// containers.
            /// </summary>
            public Vector3 GetHoverPosition() {
                Vector3 pos = GetWorldPosition();
                pos.y += EntityLoot != null ? 1.15f : 0.65f;
                return pos;
            }

            public void UpdateSlot(int slot, ItemStack stack) {
                if (Lootable != null) {
                    Lootable.UpdateSlot(slot, stack);
                    return;
                }
                if (EntityLoot != null && EntityLoot.bag != null) {
                    EntityLoot.bag.SetSlot(slot, stack, true);
                }
            }

            /// <summary>
            /// A bag left empty after looting is removed from the world.
            /// </summary>
            public void SetModified() {
                if (Lootable != null) {
                    Lootable.SetModified();
                    return;
                }
                if (EntityLoot != null && EntityLoot.bag != null) {
                    EntityLoot.bag.Touched = true;
                    if (EntityLoot.bag.IsEmpty()) {
                        EntityLoot.KillLootContainer();
                    }
                }
            }
        }

        /// <summary>
        /// Mutable state of one job. Candidate stays fixed for the whole job, so moving to another
        /// container means starting a new job.
        /// </summary>
        private sealed class LootJob {
            public readonly LootCandidate Candidate;
            public int DroneEntityId;
            public AutoLootPhase Phase;
            public float WaitStart;
            public float WaitSeconds;
            public readonly float StartTime;
            public float LastDistanceSqr;
            public float LastProgressTime;

            public LootJob(LootCandidate candidate) {
                Candidate = candidate;
                DroneEntityId = -1;
                Phase = AutoLootPhase.Moving;
                WaitStart = 0f;
                // Placeholder wait until arrival sets the real one from the owner's level.
                WaitSeconds = LootWaitSecondsByAiLevel[1];
                StartTime = Time.time;
                // float.MaxValue makes the first measured distance count as progress.
                LastDistanceSqr = float.MaxValue;
                LastProgressTime = Time.time;
            }
        }

        private struct ClientLootStatus {
            public readonly AutoLootPhase Phase;
            public readonly float HideAt;
            public ClientLootStatus(AutoLootPhase phase, float hideAt) { Phase = phase; HideAt = hideAt; }
        }

        /// <summary>
        /// The integer values are sent as the status payload: None 0, Moving 1, Waiting 2.
        /// </summary>
        private enum AutoLootPhase {
            None,
            Moving,
            Waiting
        }

        private enum LootTransferResult {
            NoMatch,
            Completed,
            BagFull
        }
    }
}

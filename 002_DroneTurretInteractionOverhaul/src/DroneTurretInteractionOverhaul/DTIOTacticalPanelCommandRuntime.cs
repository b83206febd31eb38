/*
 * Carries drone tactical-panel commands from the requesting player to the authoritative side, runs
 * them there and reports a result for each one. Request checks ownership and command type locally,
 * then either runs ApplyIntentOnServer in-process when it is the host or sends a request package
 * to the server. ApplyIntentOnServer replays cached results, checks target, ownership and
 * authority revision, and then dispatches through ExecuteCommand to one handler per command; each
 * handler snapshots the player's toolbelt and bag and restores them on failure. Results are cached
 * by operation id with a request signature, so a resent request gets the same answer. On remote
 * clients, ApplyRemoteClientInventoryDelta mirrors consumed and returned items once per operation,
 * and both caches are cleared on world or game shutdown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOTacticalPanelCommandRuntime
    {
        /// <summary>
        /// Preferred slot in the package mapping table for the request package. If that slot is
        /// already taken, EnsurePackageRegistered uses the highest free slot instead, so the actual
        /// id can differ from this value.
        /// </summary>
        public const int PreferredRequestPackageId = 32067;
        public const int PreferredResultPackageId = 32068;
        /// <summary>
        /// Reach for ammo transfer and unload. It is compared against squared distance, so 12
        /// becomes 144. The repair, power-core and module handlers write the same 12f inline, so
        /// changing this constant alone does not move their limits.
        /// </summary>
        public const float AmmoServiceRange = 12f;

        /// <summary>
        /// Upper bound for both the server replay cache and the client's set of applied inventory
        /// deltas. When either grows past 256 entries, the oldest operation id is evicted first.
        /// </summary>
        private const int CompletedOperationCapacity = 256;
        /// <summary>
        /// Keys under which the two package types are added to NetPackageManager.knownPackageTypes
        /// before any id mapping is tried.
        /// </summary>
        private const string RequestPackageTypeName = "NetPackageDTIOTacticalPanelCommandRequest";
        private const string ResultPackageTypeName = "NetPackageDTIOTacticalPanelCommandResult";
        /// <summary>
        /// Modifier tag that marks a storage modifier as the advanced tier. IsCompatibleModule uses
        /// it to decide which storage modifiers may be installed together.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> AdvancedCargoModifierTags = FastTags<TagGroup.Global>.Parse("dtioAdvancedCargo");
        /// <summary>
        /// Every read and write of the four collections below happens inside a lock on this object,
        /// including the bulk clear at shutdown.
        /// </summary>
        private static readonly object CompletedSync = new object();
        /// <summary>
        /// Maps an operation id to the signature and result of its first execution, so a resent
        /// identical request returns that stored result instead of running again.
        /// </summary>
        private static readonly Dictionary<Guid, CompletedOperation> CompletedOperations = new Dictionary<Guid, CompletedOperation>();
        /// <summary>
        /// Insertion order of CompletedOperations, used only for first-in-first-out eviction once
        /// the 256 cap is exceeded.
        /// </summary>
        private static readonly Queue<Guid> CompletedOrder = new Queue<Guid>();
        /// <summary>
        /// Client-side record of operations whose inventory delta has already been mirrored into
        /// the local player, so a second delivery of the same result does not move items twice.
        /// </summary>
        private static readonly HashSet<Guid> AppliedClientInventoryDeltaIds = new HashSet<Guid>();
        private static readonly Queue<Guid> AppliedClientInventoryDeltaOrder = new Queue<Guid>();

        /// <summary>
        /// Set before any other work in Register, so repeated calls never subscribe the shutdown
        /// handlers twice.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Cached outcome of package mapping. Once true, EnsurePackageRegistered skips the table
        /// lookups for that package type.
        /// </summary>
        private static bool requestPackageRegistered;
        private static bool resultPackageRegistered;

        /// <summary>
        /// Raised by PublishResult. On the host path it fires synchronously inside Request, before
        /// Request returns.
        /// </summary>
        public static event Action<DTIOOperationPanelResult> CommandResultReceived;

        /// <summary>
        /// Idempotent setup: the first call registers packages and shutdown handlers, and every
        /// later call returns at once. A package mapping that fails here is retried each time a
        /// client sends a request.
        /// </summary>
        public static void Register()
        {
            if (registered)
                return;

            registered = true;
            // The package table may not exist yet at this point. That case only yields a false
            // flag in the log line below, and Request calls this again before sending.
            EnsureNetPackagesRegistered();
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.OperationPanel(
                "command-runtime",
                "registered requestPackage=" + requestPackageRegistered + " resultPackage=" + resultPackageRegistered);
        }

        /// <summary>
        /// Local gate before dispatch. A false return means nothing was executed or sent and no
        /// result will follow. A true return only means the intent was handled on the host or sent
        /// to the server; the actual outcome arrives through CommandResultReceived.
        /// </summary>
        public static bool Request(EntityDrone drone, EntityPlayer player, DTIOOperationPanelIntent intent)
        {
            // These checks filter out obviously invalid intents before they reach the network. The
            // server repeats the validity, ownership and command-type checks itself, so these are
            // not the authority.
            if (drone == null
                || player == null
                || intent == null
                || !intent.IsValid
                || intent.TargetEntityId != drone.entityId
                || intent.OwnerEntityId != player.entityId
                || !drone.belongsToPlayerId(player.entityId)
                || !IsSupportedCommand(intent.CommandType))
            {
                return false;
            }

            // A missing connection manager is treated like being the server, so the command runs
            // locally.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            DTIOLog.OperationPanel(
                "intent-dispatch",
                Chain(intent) + " route=" + (connectionManager == null || connectionManager.IsServer ? "host" : "to-server"));
            if (connectionManager == null || connectionManager.IsServer)
            {
                // Host path: the command runs immediately, and its result is published to
                // CommandResultReceived subscribers before Request returns true.
                PublishResult(ApplyIntentOnServer(player.entityId, intent, "host"));
                return true;
            }

            // Client path: without both package ids mapped the intent cannot be serialized, so the
            // method reports false and sends nothing.
            if (!EnsureNetPackagesRegistered())
                return false;

            // The intent is sent without waiting for a reply. No result is produced inside this
            // method on the client path.
            connectionManager.SendToServer(
                NetPackageManager.GetPackage<NetPackageDTIOTacticalPanelCommandRequest>().Setup(intent),
                false);
            return true;
        }

        /// <summary>
        /// Server-side execution of one intent. Checks run in a fixed order, and the first failing
        /// check picks the result code: replay cache, intent validity, target and player state,
        /// ownership, authority revision, inventory authority load, then the command itself. Every
        /// outcome except a replay is stored in the replay cache and returned.
        /// </summary>
        internal static DTIOOperationPanelResult ApplyIntentOnServer(
            int senderEntityId,
            DTIOOperationPanelIntent intent,
            string source,
            ClientInfo senderClient = null)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // The player and drone are looked up from the world by the sender's entity id and the
            // intent's target id. Any lookup that fails leaves the reference null, which later
            // yields InvalidTarget.
            EntityPlayer player = world != null ? world.GetEntity(senderEntityId) as EntityPlayer : null;
            EntityDrone drone = world != null && intent != null
                ? world.GetEntity(intent.TargetEntityId) as EntityDrone
                : null;
            // Read before any change. The stale check compares against this value, and failed
            // results carry it unchanged.
            long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
            // The signature is built before the replay check, so a resend with identical content
            // matches the cached entry exactly.
            string signature = BuildSignature(senderEntityId, intent);

            DTIOOperationPanelResult replayed;
            // A known operation id returns its stored result without running again, or Duplicate
            // if the content differs. An empty id never matches, so such intents always execute.
            if (TryReplay(intent != null ? intent.OperationId : Guid.Empty, signature, out replayed))
            {
                DTIOLog.OperationPanel("server-replay", Chain(intent) + " source=" + source);
                return replayed;
            }

            DTIOOperationPanelResultCode resultCode;
            string reasonKey;
            string consumedInventoryItemName = string.Empty;
            int consumedInventoryItemCount = 0;
            string returnedInventoryItemName = string.Empty;
            int returnedInventoryItemQuality = 0;
            int returnedInventoryItemCount = 0;
            // Zero kinds and slots plus a null item string. The exact-slot fields stay unset
            // unless a power-core or ammo-unload handler fills them.
            ExactInventoryDelta exactDelta = default;

            // Branch order matters: an intent that is both malformed and aimed at a dead drone
            // reports Rejected, because this branch comes first.
            if (intent == null || !intent.IsValid || !IsSupportedCommand(intent.CommandType))
            {
                resultCode = DTIOOperationPanelResultCode.Rejected;
                reasonKey = "dtioTacticalCommandRejected";
            }
            else if (player == null || player.IsDead() || drone == null || drone.IsDead() || drone.IsMarkedForUnload() || drone.OriginalItemValue == null)
            {
                resultCode = DTIOOperationPanelResultCode.InvalidTarget;
                reasonKey = "dtioTacticalCommandInvalidTarget";
            }
            else if (intent.OwnerEntityId != senderEntityId || !drone.belongsToPlayerId(senderEntityId))
            {
                resultCode = DTIOOperationPanelResultCode.NotOwner;
                reasonKey = "dtioTacticalCommandNotOwner";
            }
            else if (intent.ExpectedAuthorityRevision < 0L || intent.ExpectedAuthorityRevision != revision)
            {
                resultCode = DTIOOperationPanelResultCode.StaleRevision;
                reasonKey = "dtioTacticalCommandStale";
                drone.SendSyncData((ushort)128);
            }
            else
            {
                // These seven commands read or change the player's toolbelt and bag, so they need
                // the server's copy of that inventory.
                bool dedicatedInventoryCommand =
                    intent.CommandType == DTIOOperationPanelCommandType.RepairDrone
                    || intent.CommandType == DTIOOperationPanelCommandType.TransferCompatibleAmmo
                    || intent.CommandType == DTIOOperationPanelCommandType.InstallDroneModule
                    || intent.CommandType == DTIOOperationPanelCommandType.UninstallDroneModule
                    || intent.CommandType == DTIOOperationPanelCommandType.InstallPowerCore
                    || intent.CommandType == DTIOOperationPanelCommandType.RemovePowerCore
                    || intent.CommandType == DTIOOperationPanelCommandType.UnloadVirtualAmmo;
                // Only when a sender ClientInfo is supplied: the player entity's toolbelt and bag
                // are first overwritten from latestPlayerData. If that data is missing, the
                // command fails with ServerError and never runs. Host calls pass no ClientInfo and
                // skip this.
                if (dedicatedInventoryCommand && senderClient != null && !LoadDedicatedInventoryAuthority(senderClient, player))
                {
                    resultCode = DTIOOperationPanelResultCode.ServerError;
                    reasonKey = "dtioTacticalInventoryAuthorityUnavailable";
                }
                else
                {
                    resultCode = ExecuteCommand(player, drone, intent, out reasonKey, out consumedInventoryItemName, out consumedInventoryItemCount, out returnedInventoryItemName, out returnedInventoryItemQuality, out returnedInventoryItemCount, out exactDelta);
                }

                // Failed commands change no revision or sync state. Only accepted ones write the
                // inventory back, advance the revision and broadcast.
                if (resultCode == DTIOOperationPanelResultCode.Accepted)
                {
                    // Writes the post-command toolbelt and bag back to latestPlayerData, mirroring
                    // the earlier load, so the change persists on the dedicated path.
                    if (dedicatedInventoryCommand && senderClient != null)
                        CommitDedicatedInventoryAuthority(senderClient, player, intent.OperationId);
                    // The result carries the advanced revision, so the client's next intent must
                    // expect this new number or it is rejected as stale.
                    revision = DTIOOperationPanelAuthorityRuntime.Advance(drone);
                    drone.bPlayerStatsChanged = true;
                    // Module install and uninstall also set flag 8; every other accepted command
                    // sends flag 128 alone.
                    ushort syncFlags = intent.CommandType == DTIOOperationPanelCommandType.InstallDroneModule
                        || intent.CommandType == DTIOOperationPanelCommandType.UninstallDroneModule
                        ? (ushort)(128 | 8)
                        : (ushort)128;
                    drone.SendSyncData(syncFlags);
                }
            }

            // A result is built for every outcome, including rejections, so the client always
            // receives a code, a reason key and the current revision.
            DTIOOperationPanelResult result = CreateResult(
                intent,
                resultCode,
                reasonKey,
                revision,
                consumedInventoryItemName,
                consumedInventoryItemCount,
                returnedInventoryItemName,
                returnedInventoryItemQuality,
                returnedInventoryItemCount,
                exactDelta);
            // Only the first result for an operation id is stored, so later calls with that id are
            // answered from the cache.
            Remember(intent != null ? intent.OperationId : Guid.Empty, signature, result);
            DTIOLog.OperationPanel(
                "server-result",
                Chain(intent) +
                " source=" + (source ?? string.Empty) +
                " result=" + resultCode +
                " revision=" + revision +
                " reason=" + reasonKey +
                " consumedItem=" + consumedInventoryItemName +
                " consumedCount=" + consumedInventoryItemCount +
                " returnedItem=" + returnedInventoryItemName +
                " returnedQuality=" + returnedInventoryItemQuality +
                " returnedCount=" + returnedInventoryItemCount);
            return result;
        }

        /// <summary>
        /// Copies the toolbelt and bag from latestPlayerData into the player entity so the command
        /// handlers work on that state. It returns false when the client data, the entity or any of
        /// the four containers is missing.
        /// </summary>
        private static bool LoadDedicatedInventoryAuthority(ClientInfo senderClient, EntityPlayer player)
        {
            PlayerDataFile data = senderClient != null ? senderClient.latestPlayerData : null;
            if (data == null || player == null || player.inventory == null || player.bag == null || data.inventory == null || data.bag == null)
                return false;
            // The true argument is passed through to SetSlots unchanged; the bag call below takes
            // no such flag.
            player.inventory.SetSlots(ItemStack.Clone(data.inventory), true);
            player.bag.SetSlots(ItemStack.Clone(data.bag.GetSlots()));
            DTIOLog.OperationPanel(
                "inventory-authority",
                "player=" + player.entityId +
                " source=latestPlayerData toolbeltSlots=" + data.inventory.Length +
                " bagSlots=" + data.bag.GetSlots().Length);
            return true;
        }

        /// <summary>
        /// Reverse of LoadDedicatedInventoryAuthority, run only after an accepted command. It
        /// stores the entity's toolbelt and bag in latestPlayerData and marks the data as modified
        /// since the last save. It returns silently if anything is missing.
        /// </summary>
        private static void CommitDedicatedInventoryAuthority(ClientInfo senderClient, EntityPlayer player, Guid operationId)
        {
            PlayerDataFile data = senderClient != null ? senderClient.latestPlayerData : null;
            if (data == null || player == null || player.inventory == null || player.bag == null)
                return;
            data.inventory = ItemStack.Clone(player.inventory.GetSlots());
            data.bag = player.bag.Clone();
            data.bModifiedSinceLastSave = true;
            DTIOLog.OperationPanel(
                "inventory-authority",
                "operation=" + operationId.ToString("N") +
                " player=" + player.entityId +
                " result=committed-latestPlayerData");
        }

        /// <summary>
        /// Results without an operation id are never raised, so subscribers can always key on
        /// OperationId.
        /// </summary>
        internal static void PublishResult(DTIOOperationPanelResult result)
        {
            if (result == null || result.OperationId == Guid.Empty)
                return;

            // Copying the delegate to a local means a subscriber removed between the null test and
            // the call cannot cause a null invocation.
            Action<DTIOOperationPanelResult> handler = CommandResultReceived;
            if (handler != null)
                handler(result);
        }

        /// <summary>
        /// Both packages are checked in separate statements, so the result package is still tried
        /// when the request package fails. The return is true only when both are mapped.
        /// </summary>
        public static bool EnsureNetPackagesRegistered()
        {
            bool requestReady = EnsurePackageRegistered(
                typeof(NetPackageDTIOTacticalPanelCommandRequest),
                RequestPackageTypeName,
                PreferredRequestPackageId,
                ref requestPackageRegistered);
            bool resultReady = EnsurePackageRegistered(
                typeof(NetPackageDTIOTacticalPanelCommandResult),
                ResultPackageTypeName,
                PreferredResultPackageId,
                ref resultPackageRegistered);
            return requestReady && resultReady;
        }

        /// <summary>
        /// Dispatches by command type. Each payload is cast with as, so a payload of the wrong type
        /// arrives as null and the handler rejects it. All out values are reset first, so handlers
        /// that never touch some of them leave empty defaults.
        /// </summary>
        private static DTIOOperationPanelResultCode ExecuteCommand(
            EntityPlayer player,
            EntityDrone drone,
            DTIOOperationPanelIntent intent,
            out string reasonKey,
            out string consumedInventoryItemName,
            out int consumedInventoryItemCount,
            out string returnedInventoryItemName,
            out int returnedInventoryItemQuality,
            out int returnedInventoryItemCount,
            out ExactInventoryDelta exactDelta)
        {
            consumedInventoryItemName = string.Empty;
            consumedInventoryItemCount = 0;
            returnedInventoryItemName = string.Empty;
            returnedInventoryItemQuality = 0;
            returnedInventoryItemCount = 0;
            exactDelta = default;

            if (intent.CommandType == DTIOOperationPanelCommandType.RepairDrone)
            {
                return RepairDrone(
                    player,
                    drone,
                    intent.Payload as DTIOEmptyOperationPanelPayload,
                    out reasonKey,
                    out consumedInventoryItemName,
                    out consumedInventoryItemCount);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.TransferCompatibleAmmo)
            {
                return TransferAmmo(
                    player,
                    drone,
                    intent.Payload as DTIOTransferCompatibleAmmoPayload,
                    out reasonKey,
                    out consumedInventoryItemName,
                    out consumedInventoryItemCount);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.SetAutoLootEnabled)
            {
                return SetAutoLootEnabled(
                    player,
                    drone,
                    intent.Payload as DTIOSetAutoLootEnabledPayload,
                    out reasonKey);
            }

            // Install and remove share one handler, which picks the branch from payload.Action
            // rather than from the intent's command type.
            if (intent.CommandType == DTIOOperationPanelCommandType.InstallPowerCore
                || intent.CommandType == DTIOOperationPanelCommandType.RemovePowerCore)
            {
                return ChangePowerCore(
                    player,
                    drone,
                    intent.Payload as DTIOPowerCorePayload,
                    out reasonKey,
                    out consumedInventoryItemName,
                    out consumedInventoryItemCount,
                    out returnedInventoryItemName,
                    out returnedInventoryItemQuality,
                    out returnedInventoryItemCount,
                    out exactDelta);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.UnloadVirtualAmmo)
            {
                return UnloadAmmo(
                    player,
                    drone,
                    intent.Payload as DTIOUnloadVirtualAmmoPayload,
                    out reasonKey,
                    out returnedInventoryItemName,
                    out returnedInventoryItemQuality,
                    out returnedInventoryItemCount,
                    out exactDelta);
            }

            // SetPreferredAmmo and AcknowledgeStartupPrompt receive no player, so they have no
            // range check.
            if (intent.CommandType == DTIOOperationPanelCommandType.SetPreferredAmmo)
            {
                return SetPreferredAmmo(
                    drone,
                    intent.Payload as DTIOSetPreferredAmmoPayload,
                    out reasonKey);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.AcknowledgeStartupPrompt)
            {
                return AcknowledgeStartupPrompt(
                    drone,
                    intent.Payload as DTIOEmptyOperationPanelPayload,
                    out reasonKey);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.ApplyLootRuleSet)
            {
                return ApplyLootRules(
                    player,
                    drone,
                    intent.Payload as DTIOApplyLootRuleSetPayload,
                    out reasonKey);
            }

            if (intent.CommandType == DTIOOperationPanelCommandType.InstallDroneModule
                || intent.CommandType == DTIOOperationPanelCommandType.UninstallDroneModule)
            {
                return ChangeDroneModule(
                    player,
                    drone,
                    intent.Payload as DTIODroneModulePayload,
                    out reasonKey,
                    out consumedInventoryItemName,
                    out consumedInventoryItemCount,
                    out returnedInventoryItemName,
                    out returnedInventoryItemQuality,
                    out returnedInventoryItemCount);
            }

            // Fallback for any command type not matched above.
            reasonKey = "dtioTacticalCommandRejected";
            return DTIOOperationPanelResultCode.Rejected;
        }

        /// <summary>
        /// Consumes one repair kit from the toolbelt or bag and repairs the drone. Checks run in
        /// order: payload and containers, 12-unit range, whether repair is needed, kit
        /// availability. The inventory snapshot is taken before the first item is removed.
        /// </summary>
        private static DTIOOperationPanelResultCode RepairDrone(
            EntityPlayer player,
            EntityDrone drone,
            DTIOEmptyOperationPanelPayload payload,
            out string reasonKey,
            out string consumedInventoryItemName,
            out int consumedInventoryItemCount)
        {
            consumedInventoryItemName = string.Empty;
            consumedInventoryItemCount = 0;
            if (payload == null
                || !payload.IsValid
                || player == null
                || drone == null
                || player.inventory == null
                || player.bag == null)
            {
                reasonKey = "dtioTacticalCommandInvalidTarget";
                return DTIOOperationPanelResultCode.InvalidTarget;
            }
            Vector3 delta = player.position - drone.position;
            // Squared comparison: a distance of 12 gives exactly 144 and is allowed, while 13
            // gives 169 and is out of range.
            if (delta.sqrMagnitude > 12f * 12f)
            {
                reasonKey = "dtioTacticalRepairOutOfRange";
                return DTIOOperationPanelResultCode.OutOfRange;
            }
            // A drone at full health is rejected before any inventory work.
            if (drone.GetRepairAmountNeeded() <= 0)
            {
                reasonKey = "dtioTacticalRepairNotNeeded";
                return DTIOOperationPanelResultCode.Rejected;
            }

            ItemValue repairKit = ItemClass.GetItem("resourceRepairKit", false);
            // The kit count is the toolbelt and bag combined, so a kit held only in the bag still
            // passes.
            if (repairKit == null
                || repairKit.IsEmpty()
                || player.inventory.GetItemCount(repairKit, false, -1, -1, true) + player.bag.GetItemCount(repairKit, -1, -1, true) <= 0)
            {
                reasonKey = "dtioTacticalRepairKitMissing";
                return DTIOOperationPanelResultCode.ResourceUnavailable;
            }

            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            try
            {
                // DecItem returns how many items it removed. The bag is tried only when the
                // toolbelt gave none, so at most one kit leaves the player.
                int removed = player.inventory.DecItem(repairKit, 1, false, null);
                if (removed == 0)
                    removed = player.bag.DecItem(repairKit, 1, false, null);
                // Anything other than exactly one kit removed is treated as a failed transaction,
                // and the snapshot is restored.
                if (removed != 1)
                {
                    RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                    reasonKey = "dtioTacticalRepairTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }

                // The repair runs only after the kit is taken, so every earlier failure needs only
                // the player inventory restored. The drone then sends sync data with flag 16.
                drone.performRepair();
                drone.SendSyncData(16);
                player.bPlayerStatsChanged = true;
                consumedInventoryItemName = "resourceRepairKit";
                consumedInventoryItemCount = 1;
                reasonKey = "dtioTacticalRepairApplied";
                DTIOLog.OperationPanel(
                    "repair-commit",
                    "player=" + player.entityId +
                    " target=" + drone.entityId +
                    " consumed=resourceRepairKit health=" + drone.Health + "/" + drone.GetMaxHealth());
                return DTIOOperationPanelResultCode.Accepted;
            }
            catch (Exception exception)
            {
                // Only the toolbelt and bag are restored here. The null drone-bag argument leaves
                // the drone's own bag alone.
                RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                DTIOLog.OperationPanel(
                    "repair-rollback",
                    "player=" + player.entityId + " target=" + drone.entityId + " error=" + exception.Message);
                reasonKey = "dtioTacticalRepairTransactionFailed";
                return DTIOOperationPanelResultCode.ServerError;
            }
        }

        /// <summary>
        /// Moves compatible ammo from the player into the drone's virtual store. The ammo must
        /// appear in the installed weapon modifier's ammo list, and the amount is bounded by what
        /// the player holds, the store's remaining capacity and the requested ratio.
        /// </summary>
        private static DTIOOperationPanelResultCode TransferAmmo(
            EntityPlayer player,
            EntityDrone drone,
            DTIOTransferCompatibleAmmoPayload payload,
            out string reasonKey,
            out string consumedInventoryItemName,
            out int consumedInventoryItemCount)
        {
            consumedInventoryItemName = string.Empty;
            consumedInventoryItemCount = 0;
            if (payload == null || !payload.IsValid || player == null || player.inventory == null || player.bag == null || drone == null
                || (player.position - drone.position).sqrMagnitude > AmmoServiceRange * AmmoServiceRange)
            {
                // The reason is rebuilt from the same checks. Out-of-range is reported only when
                // the payload is valid and both entities exist; every other cause reports invalid
                // target.
                reasonKey = (payload != null && payload.IsValid && player != null && drone != null
                    && (player.position - drone.position).sqrMagnitude > AmmoServiceRange * AmmoServiceRange)
                    ? "dtioTacticalAmmoOutOfRange"
                    : "dtioTacticalCommandInvalidTarget";
                return reasonKey == "dtioTacticalAmmoOutOfRange"
                    ? DTIOOperationPanelResultCode.OutOfRange
                    : DTIOOperationPanelResultCode.InvalidTarget;
            }
            // The item is resolved by name, and the compatibility check below compares names
            // without regard to case.
            ItemValue ammoValue = ItemClass.GetItem(payload.ItemName, false);
            var compatibleAmmo = new List<string>();
            ItemValue weaponModifier;
            // A drone without an installed weapon modifier gives ResourceUnavailable rather than
            // Incompatible.
            if (ammoValue == null
                || ammoValue.IsEmpty()
                || !DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponModifier))
            {
                reasonKey = "dtioTacticalAmmoUnavailable";
                return DTIOOperationPanelResultCode.ResourceUnavailable;
            }
            DTIODroneGunRuntime.ReadAmmoItems(weaponModifier, compatibleAmmo);
            if (!ContainsIgnoreCase(compatibleAmmo, payload.ItemName))
            {
                reasonKey = "dtioTacticalAmmoIncompatible";
                return DTIOOperationPanelResultCode.Rejected;
            }
            // Toolbelt and bag are counted together, matching the removal order below.
            int available = player.inventory.GetItemCount(ammoValue, false, -1, -1, true) + player.bag.GetItemCount(ammoValue, -1, -1, true);
            if (available <= 0)
            {
                reasonKey = "dtioTacticalAmmoUnavailable";
                return DTIOOperationPanelResultCode.ResourceUnavailable;
            }
            // Zero or negative remaining store capacity refuses the transfer before any item
            // moves.
            int capacity = DTIODroneVirtualStoreRuntime.GetAmmoRemainingCapacity(drone);
            if (capacity <= 0)
            {
                reasonKey = "dtioTacticalAmmoCapacity";
                return DTIOOperationPanelResultCode.CapacityUnavailable;
            }
            // requested = floor(available × clamp(ratio, 0, 1)), but at least 1. Example: 50 held,
            // ratio 0.3 gives 15; with 10 capacity left, 10 move. A ratio of 0 still moves 1, and
            // 1.5 is clamped so all 50 are asked for.
            int requested = Math.Max(1, Mathf.FloorToInt(available * Mathf.Clamp01(payload.RequestedRatio)));
            int transferCount = Math.Min(available, Math.Min(capacity, requested));
            if (transferCount <= 0)
            {
                reasonKey = "dtioTacticalAmmoCapacity";
                return DTIOOperationPanelResultCode.CapacityUnavailable;
            }
            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            // Ammo is first added inside the store transaction, then taken from the player, and
            // the store commits last. The using block disposes the transaction on every return
            // path, including the early ones.
            using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction storeTransaction =
                       DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
            {
                try
                {
                    // The store must accept the whole count. Any shortfall returns before a single
                    // player item is removed, so no inventory restore is needed.
                    if (storeTransaction == null || storeTransaction.AddAmmo(ammoValue, transferCount) != transferCount)
                    {
                        reasonKey = "dtioTacticalAmmoCapacity";
                        return DTIOOperationPanelResultCode.CapacityUnavailable;
                    }
                    // The toolbelt is drained first and the bag supplies the rest. Example:
                    // transfer 10 with 6 in the toolbelt removes 6, then 4 from the bag.
                    int removedInventory = player.inventory.DecItem(ammoValue, transferCount, false, null);
                    int remaining = transferCount - removedInventory;
                    int removedBag = remaining > 0 ? player.bag.DecItem(ammoValue, remaining, false, null) : 0;
                    // Commit runs only when exactly transferCount items were removed. If removal
                    // falls short or the commit fails, the player snapshot is restored.
                    if (removedInventory + removedBag != transferCount || !storeTransaction.Commit(true).Committed)
                    {
                        RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                        reasonKey = "dtioTacticalAmmoTransactionFailed";
                        return DTIOOperationPanelResultCode.ServerError;
                    }
                    player.bPlayerStatsChanged = true;
                    consumedInventoryItemName = payload.ItemName;
                    consumedInventoryItemCount = transferCount;
                    reasonKey = "dtioTacticalAmmoTransferred";
                    // The client's estimated count is only logged. The server's own transfer count
                    // is what gets reported back.
                    DTIOLog.OperationPanel(
                        "ammo-commit",
                        "player=" + player.entityId +
                        " target=" + drone.entityId +
                        " item=" + payload.ItemName +
                        " requested=" + requested +
                        " transferred=" + transferCount +
                        " clientEstimate=" + payload.ClientEstimatedCount +
                        " store=virtual");
                    return DTIOOperationPanelResultCode.Accepted;
                }
                catch (Exception exception)
                {
                    RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                    DTIOLog.OperationPanel(
                        "ammo-rollback",
                        "player=" + player.entityId + " target=" + drone.entityId + " item=" + payload.ItemName + " error=" + exception.Message);
                    reasonKey = "dtioTacticalAmmoTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }
            }
        }

        /// <summary>
        /// Installs a car battery from an exact player slot into a drone core slot, or removes the
        /// core in a slot. Any core given back is added to the player. The exact-slot and
        /// encoded-item fields are filled so a remote client can mirror the change precisely.
        /// </summary>
        private static DTIOOperationPanelResultCode ChangePowerCore(
            EntityPlayer player,
            EntityDrone drone,
            DTIOPowerCorePayload payload,
            out string reasonKey,
            out string consumedInventoryItemName,
            out int consumedInventoryItemCount,
            out string returnedInventoryItemName,
            out int returnedInventoryItemQuality,
            out int returnedInventoryItemCount,
            out ExactInventoryDelta exactDelta)
        {
            consumedInventoryItemName = string.Empty;
            consumedInventoryItemCount = 0;
            returnedInventoryItemName = string.Empty;
            returnedInventoryItemQuality = 0;
            returnedInventoryItemCount = 0;
            exactDelta = default;
            // Every payload, container or range failure shares one reason key and the
            // InvalidTarget code.
            if (payload == null || !payload.IsValid || player == null || player.inventory == null || player.bag == null || drone == null
                || (player.position - drone.position).sqrMagnitude > 12f * 12f)
            {
                reasonKey = "dtioTacticalPowerCoreInvalidTarget";
                return DTIOOperationPanelResultCode.InvalidTarget;
            }
            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction storeTransaction = DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
            {
                // Without a store transaction nothing has changed yet, so this returns without a
                // restore.
                if (storeTransaction == null)
                {
                    reasonKey = "dtioTacticalPowerCoreStoreUnavailable";
                    return DTIOOperationPanelResultCode.ServerError;
                }
                try
                {
                    ItemValue returned = ItemValue.None;
                    if (payload.Action == DTIOOperationPanelCommandType.InstallPowerCore)
                    {
                        ItemStack sourceStack;
                        // The slot must still hold the same item type and seed the client saw, and
                        // the item must be named carBattery; otherwise the intent is treated as
                        // stale.
                        if (!TryGetExactPlayerStack(player, payload.SourceKind, payload.SourceSlot, payload.ExpectedItemType, payload.ExpectedSeed, out sourceStack)
                            || sourceStack.itemValue.ItemClass == null
                            || !string.Equals(sourceStack.itemValue.ItemClass.GetItemName(), "carBattery", StringComparison.OrdinalIgnoreCase))
                        {
                            reasonKey = "dtioTacticalPowerCoreStale";
                            return DTIOOperationPanelResultCode.StaleRevision;
                        }
                        // The store may hand back a core that already sat in that slot through
                        // returned. A refusal leaves the player untouched.
                        if (!storeTransaction.InstallPowerCore(sourceStack.itemValue, payload.CoreSlot, out returned))
                        {
                            reasonKey = "dtioTacticalPowerCoreInvalidSlot";
                            return DTIOOperationPanelResultCode.Rejected;
                        }
                        // The battery is taken from the player only after the store accepted the
                        // install. One item is removed from exactly the slot the client named.
                        RemoveExactPlayerItem(player, payload.SourceKind, payload.SourceSlot);
                        consumedInventoryItemName = "carBattery";
                        consumedInventoryItemCount = 1;
                        // Records which slot, type and seed were consumed, so the client removes
                        // the same stack rather than any battery.
                        exactDelta.ConsumedSourceKind = payload.SourceKind;
                        exactDelta.ConsumedSourceSlot = payload.SourceSlot;
                        exactDelta.ConsumedItemType = payload.ExpectedItemType;
                        exactDelta.ConsumedItemSeed = payload.ExpectedSeed;
                    }
                    else if (!storeTransaction.RemovePowerCore(payload.CoreSlot, out returned))
                    {
                        reasonKey = "dtioTacticalPowerCoreEmpty";
                        return DTIOOperationPanelResultCode.ResourceUnavailable;
                    }
                    // Installing into an empty slot returns nothing, so the add-to-player step is
                    // skipped.
                    if (returned != null && !returned.IsEmpty())
                    {
                        // The returned core goes to the toolbelt first, then the bag. If both
                        // refuse, the player snapshot is restored before the store commits.
                        var returnStack = new ItemStack(returned.Clone(), 1);
                        if (!player.inventory.AddItem(returnStack) && !player.bag.AddItem(returnStack))
                        {
                            RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                            reasonKey = "dtioTacticalPowerCoreInventoryFull";
                            return DTIOOperationPanelResultCode.CapacityUnavailable;
                        }
                        // The name falls back to carBattery when the returned value has no item
                        // class.
                        returnedInventoryItemName = returned.ItemClass != null ? returned.ItemClass.GetItemName() : "carBattery";
                        returnedInventoryItemQuality = returned.Quality;
                        returnedInventoryItemCount = 1;
                        // The encoded item lets the client rebuild the returned core from the data
                        // rather than from its name and quality alone.
                        exactDelta.ReturnedItemData = DTIODroneVirtualStoreRuntime.EncodeItemValue(returned);
                    }
                    // The store commits last, so any earlier failure returns without committing.
                    if (!storeTransaction.Commit(true).Committed)
                    {
                        RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                        reasonKey = "dtioTacticalPowerCoreTransactionFailed";
                        return DTIOOperationPanelResultCode.ServerError;
                    }
                    player.bPlayerStatsChanged = true;
                    reasonKey = payload.Action == DTIOOperationPanelCommandType.InstallPowerCore
                        ? "dtioTacticalPowerCoreInstalled"
                        : "dtioTacticalPowerCoreRemoved";
                    DTIOLog.OperationPanel(
                        "power-core-commit",
                        "player=" + player.entityId + " target=" + drone.entityId +
                        " action=" + payload.Action + " coreSlot=" + payload.CoreSlot + " returned=" + returnedInventoryItemName);
                    return DTIOOperationPanelResultCode.Accepted;
                }
                catch (Exception exception)
                {
                    RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                    DTIOLog.OperationPanel("power-core-rollback", "target=" + drone.entityId + " action=" + payload.Action + " error=" + exception.Message);
                    reasonKey = "dtioTacticalPowerCoreTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }
            }
        }

        /// <summary>
        /// Takes up to the requested count of one ammo type out of the drone's store and gives it
        /// to the player. The item data of the returned ammo is encoded so the client can mirror
        /// it.
        /// </summary>
        private static DTIOOperationPanelResultCode UnloadAmmo(
            EntityPlayer player,
            EntityDrone drone,
            DTIOUnloadVirtualAmmoPayload payload,
            out string reasonKey,
            out string returnedInventoryItemName,
            out int returnedInventoryItemQuality,
            out int returnedInventoryItemCount,
            out ExactInventoryDelta exactDelta)
        {
            returnedInventoryItemName = string.Empty;
            returnedInventoryItemQuality = 0;
            returnedInventoryItemCount = 0;
            exactDelta = default;
            // Every invalid-input or out-of-range case returns the same reason key with the
            // InvalidTarget code.
            if (payload == null || !payload.IsValid || player == null || player.inventory == null || player.bag == null || drone == null
                || (player.position - drone.position).sqrMagnitude > AmmoServiceRange * AmmoServiceRange)
            {
                reasonKey = "dtioTacticalAmmoOutOfRange";
                return DTIOOperationPanelResultCode.InvalidTarget;
            }
            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction storeTransaction =
                       DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
            {
                try
                {
                    ItemValue returnedValue = ItemValue.None;
                    // The count actually removed, not payload.Count, becomes the stack size given
                    // to the player and the count reported back.
                    int removed = storeTransaction != null
                        ? storeTransaction.RemoveAmmo(payload.ItemName, payload.Count, out returnedValue)
                        : 0;
                    if (removed <= 0 || returnedValue == null || returnedValue.IsEmpty())
                    {
                        reasonKey = "dtioTacticalAmmoUnavailable";
                        return DTIOOperationPanelResultCode.ResourceUnavailable;
                    }
                    // Added to the toolbelt first, then the bag. The store commits only after the
                    // player has received the ammo.
                    var stack = new ItemStack(returnedValue.Clone(), removed);
                    if (!player.inventory.AddItem(stack) && !player.bag.AddItem(stack))
                    {
                        RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                        reasonKey = "dtioTacticalAmmoInventoryFull";
                        return DTIOOperationPanelResultCode.CapacityUnavailable;
                    }
                    if (!storeTransaction.Commit(true).Committed)
                    {
                        RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                        reasonKey = "dtioTacticalAmmoTransactionFailed";
                        return DTIOOperationPanelResultCode.ServerError;
                    }
                    // The reported name is the payload's item name, while quality and encoded data
                    // come from the value the store returned.
                    returnedInventoryItemName = payload.ItemName;
                    returnedInventoryItemQuality = returnedValue.Quality;
                    returnedInventoryItemCount = removed;
                    exactDelta.ReturnedItemData =
                        DTIODroneVirtualStoreRuntime.EncodeItemValue(returnedValue);
                    reasonKey = "dtioTacticalAmmoUnloaded";
                    return DTIOOperationPanelResultCode.Accepted;
                }
                catch (Exception exception)
                {
                    RestoreInventory(player, drone, inventoryBackup, backpackBackup, null);
                    DTIOLog.OperationPanel(
                        "ammo-unload-rollback",
                        "target=" + drone.entityId + " item=" + payload.ItemName + " error=" + exception.Message);
                    reasonKey = "dtioTacticalAmmoTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }
            }
        }

        /// <summary>
        /// Changes which ammo the drone prefers for a weapon. Every validation or store refusal
        /// reports the Incompatible reason with Rejected; only a failed commit reports ServerError.
        /// </summary>
        private static DTIOOperationPanelResultCode SetPreferredAmmo(
            EntityDrone drone,
            DTIOSetPreferredAmmoPayload payload,
            out string reasonKey)
        {
            using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction storeTransaction =
                       DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
            {
                if (payload == null || !payload.IsValid || storeTransaction == null
                    || !storeTransaction.SetPreferredAmmo(payload.WeaponItemName, payload.AmmoItemName))
                {
                    reasonKey = "dtioTacticalAmmoIncompatible";
                    return DTIOOperationPanelResultCode.Rejected;
                }
                if (!storeTransaction.Commit(true).Committed)
                {
                    reasonKey = "dtioTacticalAmmoTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }
                reasonKey = "dtioTacticalPreferredAmmoSet";
                return DTIOOperationPanelResultCode.Accepted;
            }
        }

        /// <summary>
        /// Records through the store transaction that the drone's startup prompt was acknowledged.
        /// A failed commit reports ServerError with the generic rejected key.
        /// </summary>
        private static DTIOOperationPanelResultCode AcknowledgeStartupPrompt(
            EntityDrone drone,
            DTIOEmptyOperationPanelPayload payload,
            out string reasonKey)
        {
            using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction storeTransaction =
                       DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
            {
                if (payload == null || !payload.IsValid || storeTransaction == null)
                {
                    reasonKey = "dtioTacticalCommandInvalidTarget";
                    return DTIOOperationPanelResultCode.InvalidTarget;
                }
                storeTransaction.AcknowledgeStartupPrompt();
                if (!storeTransaction.Commit(true).Committed)
                {
                    reasonKey = "dtioTacticalCommandRejected";
                    return DTIOOperationPanelResultCode.ServerError;
                }
                reasonKey = "dtioTacticalStartupAcknowledged";
                return DTIOOperationPanelResultCode.Accepted;
            }
        }


        /// <summary>
        /// Finds a stack at an exact location. Source kind 1 is the toolbelt, 2 is the bag, and any
        /// other kind fails. The slot must be in range and hold a non-empty stack whose item type
        /// and seed both match. The caller receives a clone of the stack.
        /// </summary>
        private static bool TryGetExactPlayerStack(
            EntityPlayer player,
            int sourceKind,
            int sourceSlot,
            int expectedType,
            ushort expectedSeed,
            out ItemStack stack)
        {
            stack = null;
            ItemStack[] stacks;
            switch (sourceKind)
            {
                case 1:
                    stacks = player.inventory.GetSlots();
                    break;
                case 2:
                    stacks = player.bag.GetSlots();
                    break;
                default:
                    stacks = null;
                    break;
            }
            if (stacks == null || sourceSlot < 0 || sourceSlot >= stacks.Length)
                return false;
            ItemStack candidate = stacks[sourceSlot];
            if (candidate == null || candidate.IsEmpty() || candidate.itemValue == null
                || candidate.count <= 0 || candidate.itemValue.type != expectedType
                || candidate.itemValue.Seed != expectedSeed)
            {
                return false;
            }
            // Returning a clone means the caller cannot change the slot's contents through the
            // stack it gets back.
            stack = candidate.Clone();
            return true;
        }

        /// <summary>
        /// Takes one item from a slot with no checks of its own, so callers must first validate the
        /// slot with TryGetExactPlayerStack. Kind 1 is the toolbelt; every other kind is treated as
        /// the bag.
        /// </summary>
        private static void RemoveExactPlayerItem(EntityPlayer player, int sourceKind, int sourceSlot)
        {
            ItemStack[] stacks = sourceKind == 1
                ? player.inventory.GetSlots()
                : player.bag.GetSlots();
            ItemStack existing = stacks[sourceSlot];
            // Example: a stack of 3 becomes a new stack of 2 with a cloned value; a stack of 1
            // becomes an empty stack.
            ItemStack replacement = existing.count > 1
                ? new ItemStack(existing.itemValue.Clone(), existing.count - 1)
                : ItemStack.Empty;
            if (sourceKind == 1)
                player.inventory.SetItem(sourceSlot, replacement);
            else
                player.bag.SetSlot(sourceSlot, replacement, true);
        }

        /// <summary>
        /// A non-negative SlotIndex in the payload uninstalls that slot, and a negative one
        /// installs into the first empty slot; the intent's command type does not choose the
        /// branch. Both branches back up the player inventory and the module array and restore them
        /// on any exception.
        /// </summary>
        private static DTIOOperationPanelResultCode ChangeDroneModule(
            EntityPlayer player,
            EntityDrone drone,
            DTIODroneModulePayload payload,
            out string reasonKey,
            out string consumedInventoryItemName,
            out int consumedInventoryItemCount,
            out string returnedInventoryItemName,
            out int returnedInventoryItemQuality,
            out int returnedInventoryItemCount)
        {
            consumedInventoryItemName = string.Empty;
            consumedInventoryItemCount = 0;
            returnedInventoryItemName = string.Empty;
            returnedInventoryItemQuality = 0;
            returnedInventoryItemCount = 0;
            if (payload == null
                || !payload.IsValid
                || player == null
                || player.inventory == null
                || player.bag == null
                || drone == null
                || drone.OriginalItemValue == null
                || drone.OriginalItemValue.Modifications == null
                || (player.position - drone.position).sqrMagnitude > 12f * 12f)
            {
                reasonKey = "dtioTacticalModuleInvalidTarget";
                return DTIOOperationPanelResultCode.InvalidTarget;
            }
            // This is the drone's live modification array, so writes below change the drone
            // directly. Null entries become ItemValue.None in place so later emptiness checks work
            // on every slot.
            ItemValue[] modifications = drone.OriginalItemValue.Modifications;
            NormalizeItemValuesInPlace(modifications);

            if (payload.SlotIndex >= 0)
            {
                if (payload.SlotIndex >= modifications.Length)
                {
                    reasonKey = "dtioTacticalModuleInvalidSlot";
                    return DTIOOperationPanelResultCode.InvalidTarget;
                }
                // The slot must still hold a module with the payload's name, compared without
                // regard to case; otherwise the client's view is stale.
                ItemValue existing = modifications[payload.SlotIndex];
                if (existing == null || existing.IsEmpty() || existing.ItemClass == null
                    || !string.Equals(existing.ItemClass.GetItemName(), payload.ItemName, StringComparison.OrdinalIgnoreCase))
                {
                    reasonKey = "dtioTacticalModuleStale";
                    return DTIOOperationPanelResultCode.StaleRevision;
                }
                // The returned stack is cloned from the module before its slot is cleared.
                var returnedStack = new ItemStack(existing.Clone(), 1);
                ItemStack[] playerInventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
                ItemStack[] playerBackpackBackup = ItemStack.Clone(player.bag.GetSlots());
                ItemValue[] modificationBackup = CloneItemValues(modifications);
                // Updated before each step, so the failure logs name the step that threw.
                string failurePhase = "return-player-module";
                try
                {
                    // The module is given to the player before the drone slot is cleared. If both
                    // toolbelt and bag refuse it, the method returns before the drone's modules
                    // change.
                    if (!player.inventory.AddItem(returnedStack) && !player.bag.AddItem(returnedStack))
                    {
                        reasonKey = "dtioTacticalModuleInventoryFull";
                        return DTIOOperationPanelResultCode.CapacityUnavailable;
                    }

                    failurePhase = "clear-drone-module";
                    // The slot is cleared with ItemValue.None rather than null, consistent with
                    // the normalization above.
                    modifications[payload.SlotIndex] = ItemValue.None;
                    failurePhase = "load-mods";
                    // LoadMods is called after every change to the modification array, including
                    // the rollbacks below.
                    drone.LoadMods();
                    returnedInventoryItemName = payload.ItemName;
                    returnedInventoryItemQuality = existing.Quality;
                    returnedInventoryItemCount = 1;
                    reasonKey = "dtioTacticalModuleRemoved";
                    DTIOLog.OperationPanel(
                        "module-commit",
                        "action=uninstall player=" + player.entityId +
                        " target=" + drone.entityId + " item=" + payload.ItemName + " slot=" + payload.SlotIndex);
                    return DTIOOperationPanelResultCode.Accepted;
                }
                catch (Exception exception)
                {
                    string exactFailurePhase = failurePhase;
                    DTIOLog.OperationPanel(
                        "module-transaction-failed",
                        "action=uninstall target=" + drone.entityId +
                        " failurePhase=" + exactFailurePhase +
                        " error=" + FormatExceptionForLog(exception));
                    // The rollback has its own try, so a failure while restoring is logged and the
                    // result is still ServerError.
                    try
                    {
                        player.inventory.SetSlots(playerInventoryBackup, true);
                        player.bag.SetSlots(playerBackpackBackup);
                        // The live array is replaced with the backup array rather than copied back
                        // entry by entry.
                        drone.OriginalItemValue.Modifications = modificationBackup;
                        drone.LoadMods();
                        DTIOLog.OperationPanel(
                            "module-rollback",
                            "action=uninstall target=" + drone.entityId +
                            " failurePhase=" + exactFailurePhase);
                    }
                    catch (Exception rollbackException)
                    {
                        DTIOLog.OperationPanel(
                            "module-rollback-failed",
                            "action=uninstall target=" + drone.entityId +
                            " failurePhase=" + exactFailurePhase +
                            " error=" + FormatExceptionForLog(rollbackException));
                    }
                    reasonKey = "dtioTacticalModuleTransactionFailed";
                    return DTIOOperationPanelResultCode.ServerError;
                }
            }

            ItemValue candidate;
            int sourceKind;
            int sourceSlot;
            // The first matching compatible module in the toolbelt, then the bag, is chosen.
            // Quality 0 or below matches any quality.
            if (!TryFindModule(player, drone, payload.ItemName, payload.Quality, out candidate, out sourceKind, out sourceSlot))
            {
                reasonKey = "dtioTacticalModuleUnavailable";
                return DTIOOperationPanelResultCode.ResourceUnavailable;
            }
            // A full module array gives CapacityUnavailable. Otherwise a failed compatibility
            // check gives Rejected.
            int emptySlot = FindEmptyModuleSlot(modifications);
            if (emptySlot < 0 || !IsCompatibleModule(candidate, drone))
            {
                reasonKey = emptySlot < 0 ? "dtioTacticalModuleSlotsFull" : "dtioTacticalModuleIncompatible";
                return emptySlot < 0
                    ? DTIOOperationPanelResultCode.CapacityUnavailable
                    : DTIOOperationPanelResultCode.Rejected;
            }
            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            ItemValue[] installedBackup = CloneItemValues(modifications);
            string installFailurePhase = "remove-player-module";
            try
            {
                // Order: remove one item from the player's exact slot, write a clone into the
                // empty drone slot, then call LoadMods. An exception at any step restores all
                // three backups.
                RemoveModuleAt(player, sourceKind, sourceSlot);
                installFailurePhase = "write-drone-module";
                modifications[emptySlot] = candidate.Clone();
                installFailurePhase = "load-mods";
                drone.LoadMods();
                consumedInventoryItemName = payload.ItemName;
                consumedInventoryItemCount = 1;
                reasonKey = "dtioTacticalModuleInstalled";
                DTIOLog.OperationPanel(
                    "module-commit",
                    "action=install player=" + player.entityId +
                    " target=" + drone.entityId + " item=" + payload.ItemName + " slot=" + emptySlot);
                return DTIOOperationPanelResultCode.Accepted;
            }
            catch (Exception exception)
            {
                string exactFailurePhase = installFailurePhase;
                DTIOLog.OperationPanel(
                    "module-transaction-failed",
                    "action=install target=" + drone.entityId +
                    " failurePhase=" + exactFailurePhase +
                    " error=" + FormatExceptionForLog(exception));
                try
                {
                    player.inventory.SetSlots(inventoryBackup, true);
                    player.bag.SetSlots(backpackBackup);
                    drone.OriginalItemValue.Modifications = installedBackup;
                    drone.LoadMods();
                    DTIOLog.OperationPanel(
                        "module-rollback",
                        "action=install target=" + drone.entityId +
                        " failurePhase=" + exactFailurePhase);
                }
                catch (Exception rollbackException)
                {
                    DTIOLog.OperationPanel(
                        "module-rollback-failed",
                        "action=install target=" + drone.entityId +
                        " failurePhase=" + exactFailurePhase +
                        " error=" + FormatExceptionForLog(rollbackException));
                }
                reasonKey = "dtioTacticalModuleTransactionFailed";
                return DTIOOperationPanelResultCode.ServerError;
            }
        }

        /// <summary>
        /// Scans the toolbelt, then the bag, for the first stack that matches by name, quality and
        /// compatibility. It reports the stack's location with source kind 1 for the toolbelt and 2
        /// for the bag, the same codes that RemoveExactPlayerItem uses. The value returned is the
        /// slot's own item value, not a copy.
        /// </summary>
        private static bool TryFindModule(
            EntityPlayer player,
            EntityDrone drone,
            string itemName,
            int quality,
            out ItemValue value,
            out int sourceKind,
            out int sourceSlot)
        {
            value = ItemValue.None;
            sourceKind = 0;
            sourceSlot = -1;
            ItemStack[] toolbelt = player.inventory.GetSlots();
            for (int index = 0; toolbelt != null && index < toolbelt.Length; index++)
            {
                ItemStack stack = toolbelt[index];
                if (IsMatchingModule(stack, drone, itemName, quality))
                {
                    value = stack.itemValue;
                    sourceKind = 1;
                    sourceSlot = index;
                    return true;
                }
            }
            ItemStack[] backpack = player.bag.GetSlots();
            for (int index = 0; backpack != null && index < backpack.Length; index++)
            {
                ItemStack stack = backpack[index];
                if (IsMatchingModule(stack, drone, itemName, quality))
                {
                    value = stack.itemValue;
                    sourceKind = 2;
                    sourceSlot = index;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A stack matches when it holds a modifier item with the given name, compared without
        /// regard to case, and, when quality is above 0, exactly that quality. It must also pass
        /// IsCompatibleModule for this drone.
        /// </summary>
        private static bool IsMatchingModule(ItemStack stack, EntityDrone drone, string itemName, int quality)
        {
            if (stack == null
                || stack.IsEmpty()
                || stack.itemValue == null
                || !(stack.itemValue.ItemClass is ItemClassModifier)
                || stack.itemValue.ItemClass == null
                || !string.Equals(stack.itemValue.ItemClass.GetItemName(), itemName, StringComparison.OrdinalIgnoreCase)
                || (quality > 0 && stack.itemValue.Quality != quality))
            {
                return false;
            }
            return IsCompatibleModule(stack.itemValue, drone);
        }

        private static bool IsCompatibleModule(ItemValue value, EntityDrone drone)
        {
            return IsCompatibleModule(value != null ? value.ItemClass as ItemClassModifier : null, drone);
        }

        /// <summary>
        /// The drone's item class must carry at least one of the modifier's installable tags and
        /// none of its disallowed tags. Storage modifiers then follow a tier rule; every other
        /// modifier is limited by how many installed modifiers share a tag with it.
        /// </summary>
        internal static bool IsCompatibleModule(ItemClassModifier modifier, EntityDrone drone)
        {
            if (modifier == null
                || drone == null
                || drone.OriginalItemValue == null
                || drone.OriginalItemValue.ItemClass == null
                || !drone.OriginalItemValue.ItemClass.HasAnyTags(modifier.InstallableTags)
                || drone.OriginalItemValue.ItemClass.HasAnyTags(modifier.DisallowedTags))
            {
                return false;
            }

            if (modifier.HasAnyTags(EntityDrone.StorageModifierTags))
            {
                // installedBasic becomes true for any installed storage modifier, and
                // installedStandard only for one carrying the advanced tag.
                bool candidateStandard = modifier.ModifierTags.Test_AnySet(AdvancedCargoModifierTags);
                bool installedStandard = false;
                bool installedBasic = false;
                ItemValue[] mods = drone.OriginalItemValue.Modifications;
                for (int index = 0; mods != null && index < mods.Length; index++)
                {
                    ItemClassModifier installed = mods[index] != null
                        ? mods[index].ItemClass as ItemClassModifier
                        : null;
                    if (installed != null && installed.HasAnyTags(EntityDrone.StorageModifierTags))
                    {
                        installedBasic = true;
                        if (installed.ModifierTags.Test_AnySet(AdvancedCargoModifierTags))
                            installedStandard = true;
                    }
                }
                // An advanced candidate needs no storage modifier installed at all. A non-advanced
                // candidate is refused only while an advanced one is installed. Example: with one
                // non-advanced storage modifier installed, another non-advanced one is allowed but
                // an advanced one is not.
                return candidateStandard ? !installedBasic : !installedStandard;
            }

            int count = 0;
            ItemValue[] modifications = drone.OriginalItemValue.Modifications;
            for (int index = 0; modifications != null && index < modifications.Length; index++)
            {
                ItemClassModifier installed = modifications[index] != null
                    ? modifications[index].ItemClass as ItemClassModifier
                    : null;
                if (installed != null && modifier.ModifierTags.Test_AnySet(installed.ModifierTags))
                    count++;
            }
            // Example: MaxModsAllowed 1 with one installed modifier sharing a tag gives 1 < 1, so
            // the candidate is refused.
            return count < modifier.MaxModsAllowed;
        }

        /// <summary>
        /// Returns the first slot that is null or empty, or -1 when every slot is filled or the
        /// array is null.
        /// </summary>
        private static int FindEmptyModuleSlot(ItemValue[] modifications)
        {
            for (int index = 0; modifications != null && index < modifications.Length; index++)
            {
                if (modifications[index] == null || modifications[index].IsEmpty())
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// A null array yields an empty array, and null entries become ItemValue.None, so the
        /// backup never holds nulls.
        /// </summary>
        private static ItemValue[] CloneItemValues(ItemValue[] values)
        {
            var clone = new ItemValue[values != null ? values.Length : 0];
            for (int index = 0; index < clone.Length; index++)
                clone[index] = values[index] != null ? values[index].Clone() : ItemValue.None;
            return clone;
        }

        private static void NormalizeItemValuesInPlace(ItemValue[] values)
        {
            for (int index = 0; values != null && index < values.Length; index++)
            {
                if (values[index] == null)
                    values[index] = ItemValue.None;
            }
        }

        private static void RemoveModuleAt(EntityPlayer player, int sourceKind, int sourceSlot)
        {
            RemoveExactPlayerItem(player, sourceKind, sourceSlot);
        }

        /// <summary>
        /// Flattens the full exception text, including the stack trace, onto one line by replacing
        /// carriage returns and newlines with spaces.
        /// </summary>
        private static string FormatExceptionForLog(Exception exception)
        {
            return exception != null ? exception.ToString().Replace('\r', ' ').Replace('\n', ' ') : string.Empty;
        }

        /// <summary>
        /// Needs auto-loot to be unlocked for the player; a null payload reports the same locked
        /// reason. Enabling is refused while the drone's combat policy is Aggressive, but disabling
        /// is always allowed once unlocked. No range check is made.
        /// </summary>
        private static DTIOOperationPanelResultCode SetAutoLootEnabled(
            EntityPlayer player,
            EntityDrone drone,
            DTIOSetAutoLootEnabledPayload payload,
            out string reasonKey)
        {
            if (payload == null || !DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player))
            {
                reasonKey = "dtioTacticalAutoLootLocked";
                return DTIOOperationPanelResultCode.Rejected;
            }
            if (payload.Enabled
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive)
            {
                reasonKey = "dtioTacticalAutoLootAggressiveLocked";
                return DTIOOperationPanelResultCode.Rejected;
            }

            DTIODroneAutoLootRuntime.ApplyPanelEnabledAuthoritative(drone, payload.Enabled);
            reasonKey = payload.Enabled
                ? "dtioTacticalAutoLootEnabled"
                : "dtioTacticalAutoLootDisabled";
            return DTIOOperationPanelResultCode.Accepted;
        }

        /// <summary>
        /// Applies a loot rule set when the payload is valid and auto-loot is unlocked for the
        /// player. A refusal from the auto-loot runtime is reported with the same Rejected code and
        /// reason as invalid input.
        /// </summary>
        private static DTIOOperationPanelResultCode ApplyLootRules(
            EntityPlayer player,
            EntityDrone drone,
            DTIOApplyLootRuleSetPayload payload,
            out string reasonKey)
        {
            if (payload == null
                || !payload.IsValid
                || !DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player))
            {
                reasonKey = "dtioTacticalRulesRejected";
                return DTIOOperationPanelResultCode.Rejected;
            }
            if (!DTIODroneAutoLootRuntime.ApplyPanelRuleSetAuthoritative(
                drone,
                payload.RuleSet))
            {
                reasonKey = "dtioTacticalRulesRejected";
                return DTIOOperationPanelResultCode.Rejected;
            }
            reasonKey = "dtioTacticalRulesApplied";
            return DTIOOperationPanelResultCode.Accepted;
        }


        /// <summary>
        /// Writes back whichever snapshots are given, each only when its container exists. The
        /// drone bag is restored only when a drone snapshot is passed, followed by sync data with
        /// flag 8; every call in this class passes null for it.
        /// </summary>
        private static void RestoreInventory(
            EntityPlayer player,
            EntityDrone drone,
            ItemStack[] inventory,
            ItemStack[] backpack,
            ItemStack[] droneBag)
        {
            if (player != null)
            {
                if (player.inventory != null && inventory != null)
                    player.inventory.SetSlots(ItemStack.Clone(inventory), true);
                if (player.bag != null && backpack != null)
                    player.bag.SetSlots(ItemStack.Clone(backpack));
            }
            if (drone != null && drone.bag != null && droneBag != null)
            {
                drone.bag.SetSlots(ItemStack.Clone(droneBag));
                drone.SendSyncData(8);
            }
        }

        /// <summary>
        /// Counts how many more of an item the bag could take. Each empty slot counts as one full
        /// stack, and each stack of the same type counts its remaining room. Example: max 100, two
        /// empty slots and one stack of 60 give 200 + 40 = 240.
        /// </summary>
        private static int CountBagSpaceForItem(Bag bag, ItemValue itemValue)
        {
            if (bag == null || itemValue == null || itemValue.ItemClass == null)
                return 0;

            // A max count of 0 or less is treated as a stack size of 1.
            int stackSize = Math.Max(1, itemValue.ItemClass.MaxCount);
            int capacity = 0;
            ItemStack[] slots = bag.GetSlots();
            for (int index = 0; slots != null && index < slots.Length; index++)
            {
                ItemStack stack = slots[index];
                if (stack == null || stack.IsEmpty())
                {
                    capacity += stackSize;
                }
                else if (stack.itemValue != null && stack.itemValue.type == itemValue.type)
                {
                    capacity += Math.Max(0, stackSize - stack.count);
                }
            }
            return capacity;
        }

        private static bool ContainsIgnoreCase(List<string> values, string value)
        {
            for (int index = 0; values != null && index < values.Count; index++)
            {
                if (string.Equals(values[index], value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Eleven command types are supported. Request and ApplyIntentOnServer both check this
        /// list, so a new command has to be added here and to ExecuteCommand.
        /// </summary>
        private static bool IsSupportedCommand(DTIOOperationPanelCommandType command)
        {
            return command == DTIOOperationPanelCommandType.RepairDrone
                || command == DTIOOperationPanelCommandType.TransferCompatibleAmmo
                || command == DTIOOperationPanelCommandType.SetAutoLootEnabled
                || command == DTIOOperationPanelCommandType.ApplyLootRuleSet
                || command == DTIOOperationPanelCommandType.InstallDroneModule
                || command == DTIOOperationPanelCommandType.UninstallDroneModule
                || command == DTIOOperationPanelCommandType.InstallPowerCore
                || command == DTIOOperationPanelCommandType.RemovePowerCore
                || command == DTIOOperationPanelCommandType.UnloadVirtualAmmo
                || command == DTIOOperationPanelCommandType.SetPreferredAmmo
                || command == DTIOOperationPanelCommandType.AcknowledgeStartupPrompt;
        }

        /// <summary>
        /// Packs the outcome into a result. A null intent yields empty ids and target -1. The stamp
        /// carries the current schema version, the given revision and the current UTC ticks.
        /// </summary>
        private static DTIOOperationPanelResult CreateResult(
            DTIOOperationPanelIntent intent,
            DTIOOperationPanelResultCode code,
            string reasonKey,
            long revision,
            string consumedInventoryItemName,
            int consumedInventoryItemCount,
            string returnedInventoryItemName,
            int returnedInventoryItemQuality,
            int returnedInventoryItemCount,
            ExactInventoryDelta exactDelta)
        {
            var stamp = new DTIOOperationPanelAuthorityStamp(
                DTIOOperationPanelAuthorityStamp.CurrentSchemaVersion,
                true,
                revision,
                0L,
                DateTime.UtcNow.Ticks);
            return new DTIOOperationPanelResult(
                intent != null ? intent.OperationId : Guid.Empty,
                intent != null ? intent.BatchId : Guid.Empty,
                intent != null ? intent.TargetEntityId : -1,
                code,
                reasonKey,
                stamp,
                consumedInventoryItemName,
                consumedInventoryItemCount,
                returnedInventoryItemName,
                returnedInventoryItemQuality,
                returnedInventoryItemCount,
                exactDelta.ConsumedSourceKind,
                exactDelta.ConsumedSourceSlot,
                exactDelta.ConsumedItemType,
                exactDelta.ConsumedItemSeed,
                exactDelta.ReturnedItemData);
        }

        /// <summary>
        /// Client-side mirror of an accepted result's item movement into the local player. It
        /// returns true when there is nothing to do: the result was not accepted, carries no
        /// counts, runs on the server, or was already applied. It returns false on any mismatch,
        /// after undoing partial changes.
        /// </summary>
        internal static bool ApplyRemoteClientInventoryDelta(World world, DTIOOperationPanelResult result)
        {
            if (result == null || !result.Accepted
                || (result.ConsumedInventoryItemCount <= 0 && result.ReturnedInventoryItemCount <= 0))
                return true;
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer)
                return true;
            lock (CompletedSync)
            {
                // A delivery already recorded for this operation is skipped, so the same items are
                // never removed or added twice.
                if (AppliedClientInventoryDeltaIds.Contains(result.OperationId))
                {
                    DTIOLog.OperationPanel(
                        "client-inventory-delta",
                        "operation=" + result.OperationId.ToString("N") + " result=replay-suppressed");
                    return true;
                }
            }
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            ItemValue consumedValue = !string.IsNullOrEmpty(result.ConsumedInventoryItemName)
                ? ItemClass.GetItem(result.ConsumedInventoryItemName, false) : null;
            // A consumed item whose name does not resolve locally cannot be mirrored, so the
            // method fails rather than guessing.
            if (player == null || player.inventory == null || player.bag == null
                || (result.ConsumedInventoryItemCount > 0
                    && (consumedValue == null || consumedValue.IsEmpty())))
            {
                DTIOLog.OperationPanel(
                    "client-inventory-delta",
                    "operation=" + result.OperationId.ToString("N") +
                    " item=" + result.ConsumedInventoryItemName +
                    " count=" + result.ConsumedInventoryItemCount +
                    " result=invalid-local-player");
                return false;
            }
            int available = result.ConsumedInventoryItemCount > 0
                ? player.inventory.GetItemCount(consumedValue, false, -1, -1, true)
                    + player.bag.GetItemCount(consumedValue, -1, -1, true)
                : 0;
            // If the local inventory holds fewer items than the server consumed, nothing is
            // changed and false is returned.
            if (result.ConsumedInventoryItemCount > 0
                && available < result.ConsumedInventoryItemCount)
            {
                DTIOLog.OperationPanel(
                    "client-inventory-delta",
                    "operation=" + result.OperationId.ToString("N") +
                    " item=" + result.ConsumedInventoryItemName +
                    " count=" + result.ConsumedInventoryItemCount +
                    " available=" + available + " result=mirror-mismatch");
                return false;
            }
            ItemStack[] inventoryBackup = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackBackup = ItemStack.Clone(player.bag.GetSlots());
            int inventoryCount = 0;
            int backpackCount = 0;
            // A consumed source kind above zero means the server named an exact slot. That slot
            // must still hold the same item type and seed, and exactly one item is taken from it.
            if (result.ConsumedInventoryItemCount > 0 && result.ConsumedSourceKind > 0)
            {
                ItemStack exactStack;
                if (!TryGetExactPlayerStack(
                    player,
                    result.ConsumedSourceKind,
                    result.ConsumedSourceSlot,
                    result.ConsumedItemType,
                    result.ConsumedItemSeed,
                    out exactStack))
                {
                    return false;
                }
                RemoveExactPlayerItem(
                    player,
                    result.ConsumedSourceKind,
                    result.ConsumedSourceSlot);
                if (result.ConsumedSourceKind == 1)
                    inventoryCount = 1;
                else
                    backpackCount = 1;
            }
            else
            {
                // Without an exact slot, items are removed by name: toolbelt first, then the rest
                // from the bag. Example: consumed 10 with 7 in the toolbelt removes 7, then 3 from
                // the bag.
                inventoryCount = result.ConsumedInventoryItemCount > 0
                    ? player.inventory.DecItem(consumedValue, result.ConsumedInventoryItemCount, false, null) : 0;
                int backpackRemaining = result.ConsumedInventoryItemCount - inventoryCount;
                backpackCount = backpackRemaining > 0 ? player.bag.DecItem(consumedValue, backpackRemaining, false, null) : 0;
            }
            // A count mismatch from either path restores the backups taken just before removal.
            if (inventoryCount + backpackCount != result.ConsumedInventoryItemCount)
            {
                RestoreInventory(player, null, inventoryBackup, backpackBackup, null);
                DTIOLog.OperationPanel(
                    "client-inventory-delta",
                    "operation=" + result.OperationId.ToString("N") +
                    " item=" + result.ConsumedInventoryItemName +
                    " count=" + result.ConsumedInventoryItemCount + " result=rollback");
                return false;
            }
            if (result.ReturnedInventoryItemCount > 0
                && !string.IsNullOrEmpty(result.ReturnedInventoryItemName))
            {
                ItemValue returnedValue;
                // Encoded item data is preferred. If it is absent or cannot be decoded, the item
                // is rebuilt from its name.
                if (!DTIODroneVirtualStoreRuntime.TryDecodeItemValue(
                    result.ReturnedInventoryItemData,
                    out returnedValue))
                {
                    returnedValue = ItemClass.GetItem(result.ReturnedInventoryItemName, false);
                }
                if (returnedValue == null || returnedValue.IsEmpty())
                {
                    RestoreInventory(player, null, inventoryBackup, backpackBackup, null);
                    return false;
                }
                returnedValue = returnedValue.Clone();
                // Quality from the result is applied only when no encoded data was sent; negative
                // values are raised to 0.
                if (string.IsNullOrEmpty(result.ReturnedInventoryItemData))
                    returnedValue.Quality = (ushort)Math.Max(0, result.ReturnedInventoryItemQuality);
                var returnedStack = new ItemStack(
                    returnedValue,
                    result.ReturnedInventoryItemCount);
                // The returned stack goes to the toolbelt first, then the bag. If neither takes
                // it, the whole mirror is undone, including the consumed items.
                if (!player.inventory.AddItem(returnedStack)
                    && !player.bag.AddItem(returnedStack))
                {
                    RestoreInventory(player, null, inventoryBackup, backpackBackup, null);
                    return false;
                }
            }
            if (GameManager.Instance != null)
                GameManager.Instance.LocalPlayerInventoryChanged();
            DTIOLog.OperationPanel(
                "client-inventory-delta",
                "operation=" + result.OperationId.ToString("N") +
                " consumedItem=" + result.ConsumedInventoryItemName +
                " consumedCount=" + result.ConsumedInventoryItemCount +
                " returnedItem=" + result.ReturnedInventoryItemName +
                " returnedCount=" + result.ReturnedInventoryItemCount + " result=applied");
            // The id is recorded only after a successful apply, so a failed attempt can be retried
            // by a later delivery. The set keeps at most 256 ids and drops the oldest first.
            lock (CompletedSync)
            {
                if (AppliedClientInventoryDeltaIds.Add(result.OperationId))
                {
                    AppliedClientInventoryDeltaOrder.Enqueue(result.OperationId);
                    while (AppliedClientInventoryDeltaOrder.Count > CompletedOperationCapacity)
                        AppliedClientInventoryDeltaIds.Remove(AppliedClientInventoryDeltaOrder.Dequeue());
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the log prefix that links a dispatch to its server result, and shows
        /// "operation=&lt;null&gt;" for a null intent.
        /// </summary>
        private static string Chain(DTIOOperationPanelIntent intent)
        {
            return intent != null
                ? "session=" + intent.SessionId.ToString("N") +
                    " operation=" + intent.OperationId.ToString("N") +
                    " batch=" + intent.BatchId.ToString("N") +
                    " target=" + intent.TargetEntityId.ToString(CultureInfo.InvariantCulture) +
                    " command=" + intent.CommandType +
                    " sequence=" + intent.ClientSequence +
                    " expectedRevision=" + intent.ExpectedAuthorityRevision
                : "operation=<null>";
        }

        /// <summary>
        /// Joins sender, target, command, expected revision and a payload-specific text with
        /// colons, such as "7:1234:TransferCompatibleAmmo:5:ammoName:0.5". Commands with an empty
        /// payload contribute an empty last field. Two requests count as identical only if every
        /// part matches.
        /// </summary>
        private static string BuildSignature(int senderEntityId, DTIOOperationPanelIntent intent)
        {
            if (intent == null)
                return "invalid";
            string payload = string.Empty;
            DTIOTransferCompatibleAmmoPayload ammoPayload = intent.Payload as DTIOTransferCompatibleAmmoPayload;
            DTIOSetAutoLootEnabledPayload autoLootPayload = intent.Payload as DTIOSetAutoLootEnabledPayload;
            DTIOApplyLootRuleSetPayload rulePayload = intent.Payload as DTIOApplyLootRuleSetPayload;
            DTIODroneModulePayload modulePayload = intent.Payload as DTIODroneModulePayload;
            DTIOPowerCorePayload powerCorePayload = intent.Payload as DTIOPowerCorePayload;
            DTIOUnloadVirtualAmmoPayload unloadPayload = intent.Payload as DTIOUnloadVirtualAmmoPayload;
            DTIOSetPreferredAmmoPayload preferredAmmoPayload = intent.Payload as DTIOSetPreferredAmmoPayload;
            if (ammoPayload != null)
                payload = ammoPayload.ItemName + ":" + ammoPayload.RequestedRatio.ToString("R", CultureInfo.InvariantCulture);
            else if (autoLootPayload != null)
                payload = autoLootPayload.Enabled.ToString();
            else if (rulePayload != null && rulePayload.RuleSet != null)
                payload = SerializeRuleSet(rulePayload.RuleSet);
            else if (modulePayload != null)
                payload = modulePayload.ItemName + ":" + modulePayload.Quality + ":" + modulePayload.SlotIndex;
            else if (powerCorePayload != null)
                payload = powerCorePayload.SourceKind + ":" + powerCorePayload.SourceSlot + ":" +
                    powerCorePayload.ExpectedItemType + ":" + powerCorePayload.ExpectedSeed + ":" +
                    powerCorePayload.CoreSlot;
            else if (unloadPayload != null)
                payload = unloadPayload.ItemName + ":" + unloadPayload.Count;
            else if (preferredAmmoPayload != null)
                payload = preferredAmmoPayload.WeaponItemName + ":" + preferredAmmoPayload.AmmoItemName;
            return senderEntityId + ":" + intent.TargetEntityId + ":" + intent.CommandType +
                ":" + intent.ExpectedAuthorityRevision + ":" + payload;
        }

        /// <summary>
        /// Returns the stored result when the signature matches. Otherwise it returns a Duplicate
        /// result that keeps the stored batch, target and authority stamp but carries no inventory
        /// data, so a reused operation id with new content never runs.
        /// </summary>
        private static bool TryReplay(Guid operationId, string signature, out DTIOOperationPanelResult result)
        {
            result = null;
            if (operationId == Guid.Empty)
                return false;
            lock (CompletedSync)
            {
                CompletedOperation completed;
                if (!CompletedOperations.TryGetValue(operationId, out completed))
                    return false;
                if (string.Equals(completed.Signature, signature, StringComparison.Ordinal))
                {
                    result = completed.Result;
                    return true;
                }
                result = new DTIOOperationPanelResult(
                    operationId,
                    completed.Result.BatchId,
                    completed.Result.TargetEntityId,
                    DTIOOperationPanelResultCode.Duplicate,
                    "dtioTacticalCommandDuplicate",
                    completed.Result.AuthorityStamp);
                return true;
            }
        }

        /// <summary>
        /// Adds a result only for a non-empty id that is not yet cached. Past 256 entries, the
        /// oldest ids are dropped from both the queue and the dictionary.
        /// </summary>
        private static void Remember(Guid operationId, string signature, DTIOOperationPanelResult result)
        {
            if (operationId == Guid.Empty || result == null)
                return;
            lock (CompletedSync)
            {
                if (CompletedOperations.ContainsKey(operationId))
                    return;
                CompletedOperations.Add(operationId, new CompletedOperation(signature, result));
                CompletedOrder.Enqueue(operationId);
                while (CompletedOrder.Count > CompletedOperationCapacity)
                    CompletedOperations.Remove(CompletedOrder.Dequeue());
            }
        }

        /// <summary>
        /// Produces five fields separated by ';': schema version, default behavior as an integer,
        /// then category gates, exact includes and blacklist, each joined with '|'. Example:
        /// "1;1;a|b;;c". The same text feeds BuildSignature.
        /// </summary>
        internal static string SerializeRuleSet(DTIOLootRuleSetContract rules)
        {
            if (rules == null)
                return string.Empty;
            return rules.SchemaVersion.ToString(CultureInfo.InvariantCulture) + ";" +
                ((int)rules.DefaultBehavior).ToString(CultureInfo.InvariantCulture) + ";" +
                string.Join("|", new List<string>(rules.CategoryGates).ToArray()) + ";" +
                string.Join("|", new List<string>(rules.ExactIncludes).ToArray()) + ";" +
                string.Join("|", new List<string>(rules.ExactBlacklist).ToArray());
        }

        /// <summary>
        /// Inverse of SerializeRuleSet. It needs exactly five fields with two parsable integers and
        /// returns null otherwise. A behavior of 1 means Accept; any other integer means Reject.
        /// </summary>
        internal static DTIOLootRuleSetContract DeserializeRuleSet(string value)
        {
            string[] parts = (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.None);
            int schemaVersion;
            int behavior;
            if (parts.Length != 5
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out schemaVersion)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out behavior))
            {
                return null;
            }
            return new DTIOLootRuleSetContract(
                schemaVersion,
                behavior == 1
                    ? DTIOLootDefaultBehavior.Accept
                    : DTIOLootDefaultBehavior.Reject,
                SplitList(parts[2]),
                SplitList(parts[3]),
                SplitList(parts[4]));
        }

        /// <summary>
        /// Empty segments are dropped, so "a||b" yields two entries and an empty field yields none.
        /// </summary>
        private static IEnumerable<string> SplitList(string value)
        {
            return string.IsNullOrEmpty(value)
                ? new string[0]
                : value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Always records the type name in knownPackageTypes first. It then returns true if the
        /// type is already mapped, and false if the mapping tables do not exist yet. Otherwise it
        /// takes the preferred id if that slot is free, or the highest free slot, and sets the flag
        /// only if the type then resolves to an id.
        /// </summary>
        private static bool EnsurePackageRegistered(
            Type packageType,
            string packageTypeName,
            int preferredPackageId,
            ref bool registeredFlag)
        {
            try
            {
                // The name entry is added even when the flag is already set, so it is present
                // after every call.
                if (!NetPackageManager.knownPackageTypes.ContainsKey(packageTypeName))
                    NetPackageManager.knownPackageTypes.Add(packageTypeName, packageType);
                if (registeredFlag)
                    return true;
                if (NetPackageManager.PackageMappings == null || NetPackageManager.packageClassToPackageId == null)
                    return false;
                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    registeredFlag = true;
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
            }
            catch (Exception exception)
            {
                DTIOLog.OperationPanel("package-check", "type=" + packageTypeName + " error=" + exception.Message);
            }

            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                // Example: if slot 32067 is free it is used; if it is occupied or out of range,
                // the scan starts at the last index and takes the first free one it meets going
                // down.
                int id = preferredPackageId >= 0 && preferredPackageId < mappings.Length && mappings[preferredPackageId] == null
                    ? preferredPackageId
                    : -1;
                if (id < 0)
                {
                    for (int index = mappings.Length - 1; index >= 0; index--)
                    {
                        if (mappings[index] == null)
                        {
                            id = index;
                            break;
                        }
                    }
                }
                // A table with no free slot leaves the package unmapped, and the method returns
                // false without logging.
                if (id < 0)
                    return false;

                NetPackageManager.AddPackageMapping(id, packageType);
                // Success is confirmed by looking the type up again rather than assuming
                // AddPackageMapping worked.
                registeredFlag = NetPackageManager.GetPackageId(packageType) >= 0;
                DTIOLog.OperationPanel(
                    "package-map",
                    "type=" + packageTypeName + " id=" + id + " registered=" + registeredFlag);
                return registeredFlag;
            }
            catch (Exception exception)
            {
                DTIOLog.OperationPanel("package-map", "type=" + packageTypeName + " error=" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Empties the server replay cache and the client's applied-delta record together under one
        /// lock, so the next world starts with no remembered operation ids.
        /// </summary>
        private static void ClearCompleted()
        {
            lock (CompletedSync)
            {
                CompletedOperations.Clear();
                CompletedOrder.Clear();
                AppliedClientInventoryDeltaIds.Clear();
                AppliedClientInventoryDeltaOrder.Clear();
            }
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            ClearCompleted();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ClearCompleted();
        }

        /// <summary>
        /// Immutable cache entry. A null signature is stored as an empty string, so the ordinal
        /// comparison in TryReplay works without null checks.
        /// </summary>
        private sealed class CompletedOperation
        {
            internal readonly string Signature;
            internal readonly DTIOOperationPanelResult Result;

            internal CompletedOperation(string signature, DTIOOperationPanelResult result)
            {
                Signature = signature ?? string.Empty;
                Result = result;
            }
        }

        /// <summary>
        /// Exact-slot data carried from a handler to the result. A ConsumedSourceKind of 0, the
        /// default, tells the client to remove consumed items by name. A null ReturnedItemData
        /// makes the client rebuild returned items from their name and quality.
        /// </summary>
        private struct ExactInventoryDelta
        {
            internal int ConsumedSourceKind;
            internal int ConsumedSourceSlot;
            internal int ConsumedItemType;
            internal ushort ConsumedItemSeed;
            internal string ReturnedItemData;
        }
    }
}

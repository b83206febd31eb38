/*
 * Turns the latest tactical snapshot and locally kept UI state into a panel view model, and
 * returns a render diff against the view model built last time. The local state is the focused
 * drone, the single open drawer, per-drone reload, maintenance and loot-rule drafts, and trackers
 * for commands still in flight. Each mutating entry point checks its input against the current
 * snapshot, updates that state and calls Commit, which rebuilds the whole view model and compares
 * it with the previous one. Present must supply a snapshot first; until then Commit returns an
 * empty diff. The TryBuild methods produce payloads plus an authority revision for the caller to
 * send, the Begin methods start tracking the sent intent, the Apply methods match incoming
 * results, and Tick times out or expires the trackers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All per-drone state is keyed by entity id and outlives individual snapshots. Policy trackers
    /// are dropped by TickPolicy once their drone leaves the snapshot, while reload, maintenance
    /// and loot drafts stay in their dictionaries until Reset.
    /// </summary>
    public sealed class DTIOTacticalPanelPresenter
    {
        /// <summary>
        /// Card slots built on every render; BuildViewModel pads with empty cards up to this count.
        /// JoinDisplay also uses it as the number of item names it shows before summarising the
        /// rest as "+N".
        /// </summary>
        const int VisibleCardCount = 3;
        /// <summary>
        /// Cargo slots per page. The page count is ceil(count / 8) with a minimum of 1, for example
        /// 17 slots give (17 + 7) / 8 = 3 pages and 0 slots still give 1 page.
        /// </summary>
        const int CargoPageSize = 8;
        /// <summary>
        /// The timing constants below are compared against the caller's `now` values. A tracker
        /// still Pending this long after StartedAt is turned into UnknownResult by Tick.
        /// </summary>
        const float CommandTimeoutSeconds = 5f;
        /// <summary>
        /// How long an accepted service result, a mirrored policy change or a fully accepted batch
        /// stays visible before its tracker is removed.
        /// </summary>
        const float ResultHoldSeconds = 1.2f;
        /// <summary>
        /// How long a rejected or timed-out command, or a batch with any failure, stays visible
        /// before removal.
        /// </summary>
        const float ErrorHoldSeconds = 2.5f;
        /// <summary>
        /// An accepted policy command must see the snapshot's CombatPolicy match the requested
        /// policy within this many units of StartedAt, counted from the start and not from
        /// acceptance, or it is marked stale.
        /// </summary>
        const float MirrorTimeoutSeconds = 8f;

        /// <summary>
        /// At most one policy tracker per drone. BeginPolicyCommand overwrites the entry, so a
        /// result for the replaced operation no longer matches and is dropped in ApplyPolicyResult.
        /// </summary>
        readonly Dictionary<int, PolicyCommandTracker> policyCommands = new Dictionary<int, PolicyCommandTracker>();
        /// <summary>
        /// Service trackers keyed by operation id, so one drone can have several per command type.
        /// Display and pending checks use the newest one by StartedAt.
        /// </summary>
        readonly Dictionary<Guid, ServiceCommandTracker> serviceCommands = new Dictionary<Guid, ServiceCommandTracker>();
        /// <summary>
        /// Batch trackers keyed by batch id. Each batch collects the outcomes of all operations
        /// registered under it so that acceptance can be judged for the whole set.
        /// </summary>
        readonly Dictionary<Guid, ServiceBatchTracker> serviceBatches = new Dictionary<Guid, ServiceBatchTracker>();
        /// <summary>
        /// Per-drone drafts are created on first access by GetReloadDraft and GetMaintenanceDraft
        /// and reconciled with each new snapshot in NormalizeLocalState.
        /// </summary>
        readonly Dictionary<int, ReloadDraft> reloadDrafts = new Dictionary<int, ReloadDraft>();
        readonly Dictionary<int, MaintenanceDraft> maintenanceDrafts = new Dictionary<int, MaintenanceDraft>();
        /// <summary>
        /// Scratch key lists reused by the tick methods. Keys are copied out first because removing
        /// dictionary entries while enumerating its Keys collection would throw.
        /// </summary>
        readonly List<int> policyKeys = new List<int>();
        readonly List<Guid> serviceKeys = new List<Guid>();
        readonly List<Guid> batchKeys = new List<Guid>();
        /// <summary>
        /// Loot-rule drafts per drone. The focused drone's draft is reloaded from the snapshot
        /// unless it holds unsent edits (Dirty).
        /// </summary>
        readonly Dictionary<int, LootRuleDraft> lootDrafts = new Dictionary<int, LootRuleDraft>();
        /// <summary>
        /// Latest snapshot from Present. It is null before the first Present and after Reset; while
        /// null, the UI methods return empty diffs and the TryBuild methods return false.
        /// </summary>
        DTIOTacticalPanelSnapshot snapshot;
        /// <summary>
        /// View model from the last successful Commit, used as the baseline for the next diff.
        /// Present(null) leaves it untouched because Commit returns early.
        /// </summary>
        DTIOTacticalPanelViewModel current;
        /// <summary>
        /// -1 means no drone is focused. NormalizeLocalState moves focus to the first drone when
        /// the id is missing from the snapshot.
        /// </summary>
        int focusedDroneId = -1;
        /// <summary>
        /// Only one drawer can be open across all cards: this id and drawerKind together name it,
        /// and -1 with None means closed.
        /// </summary>
        int drawerDroneId = -1;
        DTIOOperationPanelDrawerKind drawerKind;
        bool autoLootDrawerExpanded;
        /// <summary>
        /// Incremented on every Commit that has a snapshot, and stamped into each view model it
        /// builds; Reset returns it to 0.
        /// </summary>
        long renderRevision;

        public int FocusedDroneId
        {
            get { return focusedDroneId; }
        }

        /// <summary>
        /// Takes effect only before any snapshot has arrived. If the preferred id is absent from
        /// the first snapshot, NormalizeLocalState replaces it with the first drone.
        /// </summary>
        public void PreferFocus(int entityId)
        {
            if (snapshot == null && entityId >= 0) focusedDroneId = entityId;
        }

        /// <summary>
        /// Order matters: the snapshot is stored first, local state is reconciled against it, and
        /// only then is the view model rebuilt. `force` is passed through to Compare. A null or
        /// drone-less snapshot clears focus and drawer, and a null one also yields an empty diff.
        /// </summary>
        public DTIOTacticalPanelRenderDiff Present(DTIOTacticalPanelSnapshot next, bool force)
        {
            snapshot = next;
            NormalizeLocalState();
            return Commit(force);
        }

        /// <summary>
        /// Returns an empty diff for an unknown drone or the drone already focused, so repeated
        /// clicks do not rebuild. Switching focus reloads the new drone's loot draft unless it has
        /// unsent edits.
        /// </summary>
        public DTIOTacticalPanelRenderDiff FocusDrone(int entityId)
        {
            if (snapshot == null || snapshot.FindDrone(entityId) == null || focusedDroneId == entityId)
                return new DTIOTacticalPanelRenderDiff();
            focusedDroneId = entityId;
            LoadFocusedLootDraftIfClean();
            return Commit(false);
        }

        /// <summary>
        /// Asking again for the open drone and kind closes the drawer; any other valid request
        /// opens that drawer and closes whichever one was open. The drone is focused in both cases,
        /// even when the drawer closes.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ToggleDrawer(int entityId, DTIOOperationPanelDrawerKind kind)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || kind == DTIOOperationPanelDrawerKind.None || !CanOpenDrawer(drone, kind))
                return new DTIOTacticalPanelRenderDiff();
            focusedDroneId = entityId;
            if (drawerDroneId == entityId && drawerKind == kind)
            {
                drawerDroneId = -1;
                drawerKind = DTIOOperationPanelDrawerKind.None;
            }
            else
            {
                drawerDroneId = entityId;
                drawerKind = kind;
            }
            return Commit(false);
        }

        /// <summary>
        /// Needs a snapshot with an AutoLoot section. The expanded flag is global, not per drone,
        /// and survives focus changes.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ToggleAutoLootDrawer()
        {
            if (snapshot == null || snapshot.AutoLoot == null)
                return new DTIOTacticalPanelRenderDiff();
            autoLootDrawerExpanded = !autoLootDrawerExpanded;
            return Commit(false);
        }

        /// <summary>
        /// A policy command may start only for an online, intact drone with the CombatPolicy
        /// capability and a stamp allowing revision-checked commands. An existing tracker blocks it
        /// while Pending or Succeeded and still waiting for the mirror; a Rejected or UnknownResult
        /// tracker does not, so a retry can replace it during its hold.
        /// </summary>
        public bool CanBeginPolicyCommand(int entityId)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            PolicyCommandTracker tracker;
            return drone != null && drone.Online && !drone.Destroyed &&
                (drone.Capabilities & DTIODronePanelCapability.CombatPolicy) != 0 &&
                drone.AuthorityStamp.CanIssueRevisionCheckedCommand &&
                (!policyCommands.TryGetValue(entityId, out tracker) || !tracker.IsLocked);
        }

        /// <summary>
        /// Re-runs the CanBeginPolicyCommand checks and then overwrites any tracker for the drone.
        /// The new tracker starts Pending with StartedAt = now, which both timeouts are measured
        /// from.
        /// </summary>
        public DTIOTacticalPanelRenderDiff BeginPolicyCommand(DTIOOperationPanelIntent intent, DTIODroneCombatPolicy policy, float now)
        {
            if (intent == null || !intent.IsValid || !CanBeginPolicyCommand(intent.TargetEntityId))
                return new DTIOTacticalPanelRenderDiff();
            policyCommands[intent.TargetEntityId] = new PolicyCommandTracker(intent.OperationId, intent.BatchId, policy, now);
            focusedDroneId = intent.TargetEntityId;
            return Commit(false);
        }

        /// <summary>
        /// Results are matched by drone and operation id. A result for an operation that was
        /// replaced, or for a drone with no tracker, is ignored and no rebuild happens.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ApplyPolicyResult(DTIOOperationPanelResult result, float now)
        {
            if (result == null) return new DTIOTacticalPanelRenderDiff();
            PolicyCommandTracker tracker;
            if (!policyCommands.TryGetValue(result.TargetEntityId, out tracker) || tracker.OperationId != result.OperationId)
                return new DTIOTacticalPanelRenderDiff();
            tracker.Apply(result, now);
            return Commit(false);
        }

        /// <summary>
        /// Only an ammo item offered by the drone in the current snapshot can be selected; the
        /// comparison ignores case. The selection is kept per drone and also moves focus to it.
        /// </summary>
        public DTIOTacticalPanelRenderDiff SelectReloadAmmo(int entityId, string itemName)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || !ContainsAmmoOption(drone, itemName)) return new DTIOTacticalPanelRenderDiff();
            GetReloadDraft(entityId).SelectedItemName = itemName;
            focusedDroneId = entityId;
            return Commit(false);
        }

        /// <summary>
        /// The ratio is clamped to [0.05, 1], for example 0 becomes 0.05 and 1.7 becomes 1. Focus
        /// is not changed.
        /// </summary>
        public DTIOTacticalPanelRenderDiff SetReloadRatio(int entityId, float ratio)
        {
            if (snapshot == null || snapshot.FindDrone(entityId) == null) return new DTIOTacticalPanelRenderDiff();
            GetReloadDraft(entityId).Ratio = Math.Max(0.05f, Math.Min(1f, ratio));
            return Commit(false);
        }

        /// <summary>
        /// Moves by `delta` pages and clamps to the valid range. With 17 slots (3 pages), page 2
        /// plus delta 5 stays at 2, and page 0 minus 1 stays at 0.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ChangeCargoPage(int entityId, int delta)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null) return new DTIOTacticalPanelRenderDiff();
            var draft = GetReloadDraft(entityId);
            int pages = Math.Max(1, (drone.CargoSlots.Count + CargoPageSize - 1) / CargoPageSize);
            draft.CargoPage = Math.Max(0, Math.Min(pages - 1, draft.CargoPage + delta));
            return Commit(false);
        }

        /// <summary>
        /// Requires a revision-checked authority stamp, no pending reload and a selected ammo
        /// option that the player holds and the drone can still take. Both out values are reset
        /// first, so a false return leaves payload null or invalid and the revision -1.
        /// </summary>
        public bool TryBuildReloadPayload(int entityId, out DTIOTransferCompatibleAmmoPayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand ||
                HasPendingService(entityId, DTIOOperationPanelCommandType.TransferCompatibleAmmo))
                return false;
            var draft = GetReloadDraft(entityId);
            DTIOAmmoOptionSnapshot option = FindAmmoOption(drone, draft.SelectedItemName);
            if (option == null || option.PlayerCount <= 0 || option.RemainingCapacity <= 0) return false;
            // Transfer amount is floor(PlayerCount × Ratio), at least 1, capped by
            // RemainingCapacity. For example 120 held at 0.25 gives 30, capped to 20 if only 20
            // fit; 3 held at 0.05 gives floor(0.15) = 0, raised to 1.
            int amount = Math.Min(option.RemainingCapacity, Math.Max(1, (int)Math.Floor((double)(option.PlayerCount * draft.Ratio))));
            payload = new DTIOTransferCompatibleAmmoPayload(option.ItemName, draft.Ratio, amount);
            // The revision from the snapshot is handed back so the caller can send a command
            // checked against the authority state that the payload was built from.
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return payload.IsValid;
        }

        /// <summary>
        /// Unload takes the drone's whole stock of the selected ammo (DroneCount), not a ratio.
        /// Unlike reload, it also requires the drone to be online.
        /// </summary>
        public bool TryBuildUnloadPayload(int entityId, out DTIOUnloadVirtualAmmoPayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || !drone.Online || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand ||
                HasPendingService(entityId, DTIOOperationPanelCommandType.UnloadVirtualAmmo))
                return false;
            var draft = GetReloadDraft(entityId);
            DTIOAmmoOptionSnapshot option = FindAmmoOption(drone, draft.SelectedItemName);
            if (option == null || option.DroneCount <= 0) return false;
            payload = new DTIOUnloadVirtualAmmoPayload(option.ItemName, option.DroneCount);
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return payload.IsValid;
        }

        /// <summary>
        /// Repair is offered only for an online drone below max health that has the Repair
        /// capability and no pending repair. The payload carries only its command type, so success
        /// is reported directly.
        /// </summary>
        public bool TryBuildRepairPayload(int entityId, out DTIOEmptyOperationPanelPayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || !drone.Online || drone.Health >= drone.MaxHealth ||
                (drone.Capabilities & DTIODronePanelCapability.Repair) == 0 ||
                !drone.AuthorityStamp.CanIssueRevisionCheckedCommand || HasPendingService(entityId, DTIOOperationPanelCommandType.RepairDrone))
                return false;
            payload = new DTIOEmptyOperationPanelPayload(DTIOOperationPanelCommandType.RepairDrone);
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return true;
        }

        /// <summary>
        /// Both emergency command types count, so a pending emergency repair or a pending discard
        /// each make this true.
        /// </summary>
        public bool HasPendingEmergencyCommand(int entityId)
        {
            return HasPendingService(entityId, DTIOOperationPanelCommandType.EmergencyRepairDrone) ||
                HasPendingService(entityId, DTIOOperationPanelCommandType.DiscardDamagedDrone);
        }

        /// <summary>
        /// The slot is checked as a position in PowerCoreSlots. The choice is stored in the drone's
        /// maintenance draft, and the drone gets focus.
        /// </summary>
        public DTIOTacticalPanelRenderDiff SelectPowerCoreSlot(int entityId, int coreSlot)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || coreSlot < 0 || coreSlot >= drone.PowerCoreSlots.Count) return new DTIOTacticalPanelRenderDiff();
            GetMaintenanceDraft(entityId).CoreSlot = coreSlot;
            focusedDroneId = entityId;
            return Commit(false);
        }

        /// <summary>
        /// A battery is identified by source kind, source slot, item type and seed together. The
        /// draft changes only when all four match an option in the current snapshot; otherwise an
        /// empty diff is returned. Focus is not changed.
        /// </summary>
        public DTIOTacticalPanelRenderDiff SelectBatteryOption(int entityId, int sourceKind, int sourceSlot, int itemType, ushort seed)
        {
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null) return new DTIOTacticalPanelRenderDiff();
            for (int i = 0; i < drone.BatteryOptions.Count; i++)
            {
                var option = drone.BatteryOptions[i];
                if (option.SourceKind != sourceKind || option.SourceSlot != sourceSlot || option.ItemType != itemType || option.Seed != seed) continue;
                var draft = GetMaintenanceDraft(entityId);
                draft.SourceKind = sourceKind;
                draft.SourceSlot = sourceSlot;
                draft.ItemType = itemType;
                draft.Seed = seed;
                return Commit(false);
            }
            return new DTIOTacticalPanelRenderDiff();
        }

        /// <summary>
        /// `remove` picks the command type, and the pending check is done for that type only. The
        /// draft's battery and core-slot fields are copied as they stand, so deciding whether the
        /// combination is usable falls to payload.IsValid.
        /// </summary>
        public bool TryBuildPowerCorePayload(int entityId, bool remove, out DTIOPowerCorePayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            var commandType = remove ? DTIOOperationPanelCommandType.RemovePowerCore : DTIOOperationPanelCommandType.InstallPowerCore;
            if (drone == null || !drone.Online || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand ||
                HasPendingService(entityId, commandType))
                return false;
            var draft = GetMaintenanceDraft(entityId);
            payload = new DTIOPowerCorePayload(commandType, draft.SourceKind, draft.SourceSlot, draft.ItemType, draft.Seed, draft.CoreSlot);
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return payload.IsValid;
        }

        /// <summary>
        /// Needs an equipped weapon and an ammo item among the drone's options. The drone does not
        /// need to be online.
        /// </summary>
        public bool TryBuildPreferredAmmoPayload(int entityId, string itemName, out DTIOSetPreferredAmmoPayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            if (drone == null || string.IsNullOrEmpty(drone.WeaponItemName) ||
                FindAmmoOption(drone, itemName) == null || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand ||
                HasPendingService(entityId, DTIOOperationPanelCommandType.SetPreferredAmmo))
                return false;
            payload = new DTIOSetPreferredAmmoPayload(drone.WeaponItemName, itemName);
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return payload.IsValid;
        }

        /// <summary>
        /// A non-negative slotIndex means uninstall from that slot; a negative one means install
        /// itemName at `quality`. The pending check uses whichever of the two command types
        /// applies.
        /// </summary>
        public bool TryBuildModulePayload(int entityId, string itemName, int quality, int slotIndex, out DTIODroneModulePayload payload, out long authorityRevision)
        {
            payload = null;
            authorityRevision = -1L;
            var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
            var commandType = slotIndex >= 0 ? DTIOOperationPanelCommandType.UninstallDroneModule : DTIOOperationPanelCommandType.InstallDroneModule;
            if (drone == null || !drone.Online || (drone.Capabilities & DTIODronePanelCapability.Modules) == 0 ||
                !drone.AuthorityStamp.CanIssueRevisionCheckedCommand || HasPendingService(entityId, commandType))
                return false;
            payload = new DTIODroneModulePayload(itemName, quality, slotIndex);
            authorityRevision = drone.AuthorityStamp.AuthorityRevision;
            return payload.IsValid;
        }

        /// <summary>
        /// No snapshot checks here; gating is in the TryBuild and CanBegin methods. A reused
        /// operation id replaces its tracker. The first operation with a new batch id creates the
        /// batch with its command type and start time, and each operation is registered once.
        /// </summary>
        public DTIOTacticalPanelRenderDiff BeginServiceCommand(DTIOOperationPanelIntent intent, float now)
        {
            if (intent == null || !intent.IsValid) return new DTIOTacticalPanelRenderDiff();
            serviceCommands[intent.OperationId] = new ServiceCommandTracker(intent.OperationId, intent.BatchId, intent.TargetEntityId, intent.CommandType, now);
            if (intent.BatchId != Guid.Empty)
            {
                ServiceBatchTracker batch;
                if (!serviceBatches.TryGetValue(intent.BatchId, out batch))
                {
                    batch = new ServiceBatchTracker(intent.BatchId, intent.CommandType, now);
                    serviceBatches.Add(intent.BatchId, batch);
                }
                batch.Register(intent.OperationId);
            }
            return Commit(false);
        }

        /// <summary>
        /// Results must match both operation id and target drone. Each result updates its own
        /// tracker and, when batched, the batch. A loot rule set clears the draft's Dirty flag only
        /// once the whole batch is accepted, or the single unbatched command is accepted, so the
        /// next reload picks up the server's rules.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ApplyServiceResult(DTIOOperationPanelResult result, float now)
        {
            if (result == null) return new DTIOTacticalPanelRenderDiff();
            ServiceCommandTracker tracker;
            if (!serviceCommands.TryGetValue(result.OperationId, out tracker) || tracker.TargetEntityId != result.TargetEntityId)
                return new DTIOTacticalPanelRenderDiff();
            tracker.Apply(result, now);
            ServiceBatchTracker batch = null;
            // A repeated result reapplies to the tracker and extends its hold, but the batch
            // ignores operations that are no longer Pending, so its counts are not inflated.
            if (tracker.BatchId != Guid.Empty && serviceBatches.TryGetValue(tracker.BatchId, out batch))
                batch.Apply(result.OperationId, result.ResultCode, result.LocalizedReasonKey, now);
            if (tracker.CommandType == DTIOOperationPanelCommandType.ApplyLootRuleSet && ((batch != null && batch.AllAccepted) || (batch == null && result.Accepted)))
                GetLootDraft(result.TargetEntityId).Dirty = false;
            return Commit(false);
        }

        /// <summary>
        /// Checks the focused drone only. Auto-loot commands are refused while its combat policy is
        /// Aggressive, which matches the locked mode shown by BuildAutoLootViewModel.
        /// </summary>
        public bool CanIssueAutoLootCommand()
        {
            var drone = snapshot != null ? snapshot.FindDrone(focusedDroneId) : null;
            return drone != null && drone.Online && (drone.Capabilities & DTIODronePanelCapability.AutoLoot) != 0 &&
                drone.AuthorityStamp.CanIssueRevisionCheckedCommand && drone.CombatPolicy != DTIODroneCombatPolicy.Aggressive;
        }

        /// <summary>
        /// The out drone is set whenever the focused id resolves, even if the method returns false
        /// because a command is not allowed.
        /// </summary>
        public bool TryGetFocusedAutoLootTarget(out DTIOTacticalDroneSnapshot drone)
        {
            drone = snapshot != null ? snapshot.FindDrone(focusedDroneId) : null;
            return CanIssueAutoLootCommand() && drone != null;
        }

        /// <summary>
        /// Builds the contract from the focused drone's draft. With no focus, a draft stored under
        /// -1 is created and used.
        /// </summary>
        public DTIOLootRuleSetContract GetAutoLootRuleDraft()
        {
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            return new DTIOLootRuleSetContract(1, draft.DefaultBehavior, draft.Categories, draft.Includes, draft.Blacklist);
        }

        /// <summary>
        /// Only tokens from the runtime's category table are accepted, compared ignoring case.
        /// Toggling marks the draft Dirty so the next snapshot does not overwrite the edit.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ToggleAutoLootCategory(string token)
        {
            if (!IsKnownCategory(token)) return new DTIOTacticalPanelRenderDiff();
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            ToggleValue(draft.Categories, token);
            draft.Dirty = true;
            return Commit(false);
        }

        /// <summary>
        /// Flips between Accept and Reject; any other value becomes Accept. Marks the draft Dirty.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ToggleAutoLootDefault()
        {
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            draft.DefaultBehavior = draft.DefaultBehavior == DTIOLootDefaultBehavior.Accept ? DTIOLootDefaultBehavior.Reject : DTIOLootDefaultBehavior.Accept;
            draft.Dirty = true;
            return Commit(false);
        }

        /// <summary>
        /// An item can sit in only one list: it is always removed from the opposite list first. If
        /// "Rope" is in Includes, toggling it with blacklist true moves it to Blacklist; toggling
        /// again removes it, leaving it in neither. Blank names are ignored.
        /// </summary>
        public DTIOTacticalPanelRenderDiff ToggleAutoLootItem(string itemName, bool blacklist)
        {
            string normalized = (itemName ?? string.Empty).Trim();
            if (normalized.Length == 0) return new DTIOTacticalPanelRenderDiff();
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            List<string> destination = blacklist ? draft.Blacklist : draft.Includes;
            List<string> opposite = blacklist ? draft.Includes : draft.Blacklist;
            bool present = ContainsIgnoreCase(destination, normalized);
            RemoveIgnoreCase(opposite, normalized);
            if (present) RemoveIgnoreCase(destination, normalized); else destination.Add(normalized);
            draft.Dirty = true;
            return Commit(false);
        }

        /// <summary>
        /// Keeps at most the first 24 results. Search state is not part of the rule set, so the
        /// draft is not marked Dirty and Load leaves it alone.
        /// </summary>
        public DTIOTacticalPanelRenderDiff SetAutoLootSearch(string query, IList<KeyValuePair<string, string>> results)
        {
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            draft.SearchQuery = query ?? string.Empty;
            draft.SearchResults.Clear();
            for (int i = 0; results != null && i < results.Count && i < 24; i++) draft.SearchResults.Add(results[i]);
            return Commit(false);
        }

        /// <summary>
        /// Runs policy timeouts first, then service trackers, then batches. A service timeout
        /// updates its batch before the batch sweep, so a batch completed by a timeout gets a fresh
        /// hold and is not removed in that same tick. Rebuilds only if something changed.
        /// </summary>
        public DTIOTacticalPanelRenderDiff Tick(float now, Action<DTIOOperationPanelResult> timeoutSink)
        {
            bool changed = TickPolicy(now, timeoutSink);
            serviceKeys.Clear();
            foreach (Guid key in serviceCommands.Keys) serviceKeys.Add(key);
            for (int i = 0; i < serviceKeys.Count; i++)
            {
                Guid key = serviceKeys[i];
                ServiceCommandTracker tracker = serviceCommands[key];
                // A Pending tracker past the timeout becomes UnknownResult with an error hold.
                // `continue` skips the removal check, so it stays visible until that hold ends.
                if (tracker.State == DTIOOperationPanelCommandState.Pending && now - tracker.StartedAt >= CommandTimeoutSeconds)
                {
                    tracker.State = DTIOOperationPanelCommandState.UnknownResult;
                    tracker.ReasonKey = "dtioTacticalCommandTimeout";
                    tracker.HoldUntil = now + ErrorHoldSeconds;
                    if (timeoutSink != null)
                    {
                        var drone = snapshot != null ? snapshot.FindDrone(tracker.TargetEntityId) : null;
                        // A synthetic TimeoutUnknown result is reported through the sink, carrying
                        // the drone's authority stamp if the drone is still present or a default
                        // stamp otherwise. The remaining fields are filled with empty strings,
                        // zeros and -1.
                        timeoutSink(new DTIOOperationPanelResult(tracker.OperationId, tracker.BatchId, tracker.TargetEntityId, DTIOOperationPanelResultCode.TimeoutUnknown, tracker.ReasonKey, drone != null ? drone.AuthorityStamp : new DTIOOperationPanelAuthorityStamp(), "", 0, "", 0, 0, 0, -1, 0, 0, ""));
                    }
                    ServiceBatchTracker batch;
                    if (tracker.BatchId != Guid.Empty && serviceBatches.TryGetValue(tracker.BatchId, out batch))
                        batch.Apply(tracker.OperationId, DTIOOperationPanelResultCode.TimeoutUnknown, tracker.ReasonKey, now);
                    changed = true;
                    continue;
                }
                // Finished trackers (succeeded, rejected or timed out) are removed once their hold
                // has passed.
                if (tracker.State != DTIOOperationPanelCommandState.Pending && now >= tracker.HoldUntil)
                {
                    serviceCommands.Remove(key);
                    changed = true;
                }
            }
            batchKeys.Clear();
            foreach (Guid key in serviceBatches.Keys) batchKeys.Add(key);
            // A batch is removed only after every registered operation has resolved and its hold
            // has passed. Timeouts resolve operations too, so an unanswered batch still finishes
            // through the timeout path above.
            for (int i = 0; i < batchKeys.Count; i++)
            {
                ServiceBatchTracker batch = serviceBatches[batchKeys[i]];
                if (batch.Complete && now >= batch.HoldUntil)
                {
                    serviceBatches.Remove(batch.BatchId);
                    changed = true;
                }
            }
            return changed ? Commit(false) : new DTIOTacticalPanelRenderDiff();
        }

        /// <summary>
        /// Returns to the state before the first Present, clearing drafts and trackers too, so
        /// PreferFocus works again afterwards.
        /// </summary>
        public void Reset()
        {
            snapshot = null;
            current = null;
            focusedDroneId = -1;
            drawerDroneId = -1;
            drawerKind = DTIOOperationPanelDrawerKind.None;
            autoLootDrawerExpanded = false;
            policyCommands.Clear();
            serviceCommands.Clear();
            serviceBatches.Clear();
            reloadDrafts.Clear();
            maintenanceDrafts.Clear();
            policyKeys.Clear();
            serviceKeys.Clear();
            batchKeys.Clear();
            lootDrafts.Clear();
            renderRevision = 0L;
        }

        /// <summary>
        /// Policy tracker lifecycle: removed at once if its drone leaves the snapshot; Pending past
        /// the timeout becomes UnknownResult; Succeeded waits for the snapshot to mirror the
        /// requested policy, then holds; Rejected and UnknownResult are removed when their hold
        /// ends. Policy timeouts do not touch batches.
        /// </summary>
        bool TickPolicy(float now, Action<DTIOOperationPanelResult> timeoutSink)
        {
            bool changed = false;
            policyKeys.Clear();
            foreach (int key in policyCommands.Keys) policyKeys.Add(key);
            for (int i = 0; i < policyKeys.Count; i++)
            {
                int entityId = policyKeys[i];
                PolicyCommandTracker tracker = policyCommands[entityId];
                var drone = snapshot != null ? snapshot.FindDrone(entityId) : null;
                if (drone == null)
                {
                    policyCommands.Remove(entityId);
                    changed = true;
                    continue;
                }
                if (tracker.State == DTIOOperationPanelCommandState.Pending && now - tracker.StartedAt >= CommandTimeoutSeconds)
                {
                    tracker.State = DTIOOperationPanelCommandState.UnknownResult;
                    tracker.ReasonKey = "dtioTacticalPolicyTimeout";
                    tracker.HoldUntil = now + ErrorHoldSeconds;
                    // Reported through the sink like a service timeout. The drone is known to be
                    // present here, so its own stamp is used.
                    if (timeoutSink != null) timeoutSink(new DTIOOperationPanelResult(tracker.OperationId, tracker.BatchId, entityId, DTIOOperationPanelResultCode.TimeoutUnknown, tracker.ReasonKey, drone.AuthorityStamp, "", 0, "", 0, 0, 0, -1, 0, 0, ""));
                    changed = true;
                }
                else if (tracker.State == DTIOOperationPanelCommandState.Succeeded)
                {
                    if (drone.CombatPolicy == tracker.RequestedPolicy)
                    {
                        // HoldUntil 0 means the success hold has not started, since Apply sets 0
                        // on acceptance. For example, mirror first seen on the tick at 3.4 gives
                        // HoldUntil 4.6, and the tracker is removed on the first tick with now ≥
                        // 4.6.
                        if (tracker.HoldUntil <= 0f) tracker.HoldUntil = now + ResultHoldSeconds;
                        else if (now >= tracker.HoldUntil) { policyCommands.Remove(entityId); changed = true; }
                    }
                    else if (now - tracker.StartedAt >= MirrorTimeoutSeconds)
                    {
                        tracker.State = DTIOOperationPanelCommandState.UnknownResult;
                        tracker.ReasonKey = "dtioTacticalPolicyMirrorStale";
                        tracker.HoldUntil = now + ErrorHoldSeconds;
                        changed = true;
                    }
                }
                else if ((tracker.State == DTIOOperationPanelCommandState.Rejected || tracker.State == DTIOOperationPanelCommandState.UnknownResult) && now >= tracker.HoldUntil)
                {
                    policyCommands.Remove(entityId);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Reconciles local state with a new snapshot. With no drones, focus and drawer are cleared
        /// and drafts are left as they are. Otherwise focus falls back to the first drone, and the
        /// drawer closes if its drone is gone, offline or lacks the capability. Each drone's drafts
        /// are repaired to valid selections, and the focused loot draft is reloaded if clean.
        /// </summary>
        void NormalizeLocalState()
        {
            if (snapshot == null || snapshot.Drones.Count == 0)
            {
                focusedDroneId = -1;
                drawerDroneId = -1;
                drawerKind = DTIOOperationPanelDrawerKind.None;
                return;
            }
            if (snapshot.FindDrone(focusedDroneId) == null) focusedDroneId = snapshot.Drones[0].EntityId;
            var drawerDrone = snapshot.FindDrone(drawerDroneId);
            if (drawerDrone == null || !CanOpenDrawer(drawerDrone, drawerKind))
            {
                drawerDroneId = -1;
                drawerKind = DTIOOperationPanelDrawerKind.None;
            }
            for (int i = 0; i < snapshot.Drones.Count; i++)
            {
                var drone = snapshot.Drones[i];
                var draft = GetReloadDraft(drone.EntityId);
                // A missing or vanished ammo selection falls back to the first option, or to an
                // empty string when the drone offers no ammo.
                if (FindAmmoOption(drone, draft.SelectedItemName) == null)
                    draft.SelectedItemName = drone.AmmoOptions.Count > 0 ? drone.AmmoOptions[0].ItemName : string.Empty;
                int pages = Math.Max(1, (drone.CargoSlots.Count + CargoPageSize - 1) / CargoPageSize);
                draft.CargoPage = Math.Max(0, Math.Min(pages - 1, draft.CargoPage));
                var maintenance = GetMaintenanceDraft(drone.EntityId);
                // An out-of-range core slot resets to 0, including when the drone has no core
                // slots at all.
                if (maintenance.CoreSlot < 0 || maintenance.CoreSlot >= drone.PowerCoreSlots.Count) maintenance.CoreSlot = 0;
                bool batteryFound = false;
                for (int j = 0; j < drone.BatteryOptions.Count; j++)
                {
                    var option = drone.BatteryOptions[j];
                    if (option.SourceKind == maintenance.SourceKind && option.SourceSlot == maintenance.SourceSlot && option.ItemType == maintenance.ItemType && option.Seed == maintenance.Seed)
                        batteryFound = true;
                }
                // If the chosen battery is gone, the first offered battery is selected. With no
                // options the previous values stay, which are the draft defaults (source slot -1)
                // for a new draft.
                if (!batteryFound && drone.BatteryOptions.Count > 0)
                {
                    var selected = drone.BatteryOptions[0];
                    maintenance.SourceKind = selected.SourceKind;
                    maintenance.SourceSlot = selected.SourceSlot;
                    maintenance.ItemType = selected.ItemType;
                    maintenance.Seed = selected.Seed;
                }
            }
            LoadFocusedLootDraftIfClean();
        }

        /// <summary>
        /// Without a snapshot nothing is built and `current` is kept. The revision is bumped before
        /// building so every view model gets a new number, and `current` is replaced only after the
        /// diff is taken against the old one.
        /// </summary>
        DTIOTacticalPanelRenderDiff Commit(bool force)
        {
            if (snapshot == null) return new DTIOTacticalPanelRenderDiff();
            renderRevision++;
            DTIOTacticalPanelViewModel next = BuildViewModel();
            DTIOTacticalPanelRenderDiff diff = DTIOTacticalPanelRenderDiff.Compare(current, next, force);
            current = next;
            return diff;
        }

        /// <summary>
        /// Builds the fleet strip, exactly three cards, the auto-loot section, a banner and a
        /// provenance tag. Drones beyond the third get no card but still count in the banner.
        /// </summary>
        DTIOTacticalPanelViewModel BuildViewModel()
        {
            DTIOTacticalFleetTelemetrySnapshot telemetry = snapshot.FleetTelemetry;
            // Ping of 0 or less shows "--". Draw uses one decimal in the invariant culture, so
            // 2.36 becomes "2.4%/m".
            var fleet = new DTIOTacticalFleetViewModel(DTIOTacticalPanelFormat.Percent(telemetry.LinkPercent), telemetry.PingMilliseconds > 0 ? telemetry.PingMilliseconds + " ms" : "--", telemetry.OnlineUnits.ToString(CultureInfo.InvariantCulture), telemetry.EstimatedDraw.ToString("0.0", CultureInfo.InvariantCulture) + "%/m", DTIOTacticalPanelFormat.Minutes(telemetry.EstimatedEnduranceMinutes), DTIOTacticalPanelFormat.Percent(telemetry.AverageBatteryPercent));
            var cards = new List<DTIOTacticalDroneCardViewModel>();
            for (int i = 0; i < VisibleCardCount; i++)
                cards.Add(i < snapshot.Drones.Count ? BuildCard(snapshot.Drones[i]) : BuildEmptyCard());
            DTIOTacticalAutoLootViewModel autoLoot = BuildAutoLootViewModel();
            string banner = snapshot.Drones.Count == 0 ? DTIOLocalization.Get("dtioTacticalNoDrones") : DTIOLocalization.Format("dtioTacticalFleetReady", snapshot.Drones.Count);
            string provenance = "P" + snapshot.AuthorityStamp.ProjectionSequence.ToString(CultureInfo.InvariantCulture) + " / MIRROR";
            return new DTIOTacticalPanelViewModel(renderRevision, fleet, cards, autoLoot, banner, provenance);
        }

        /// <summary>
        /// Builds one card from the snapshot plus this drone's drafts and trackers. The gauge
        /// fractions are guarded against zero denominators: for example 50 of 200 health gives
        /// 0.25, and a MaxHealth of 0 gives 0.
        /// </summary>
        DTIOTacticalDroneCardViewModel BuildCard(DTIOTacticalDroneSnapshot drone)
        {
            ReloadDraft draft = GetReloadDraft(drone.EntityId);
            MaintenanceDraft maintenance = GetMaintenanceDraft(drone.EntityId);
            bool drawerOpen = drawerDroneId == drone.EntityId && drawerKind != DTIOOperationPanelDrawerKind.None;
            float health = drone.MaxHealth > 0 ? (float)drone.Health / drone.MaxHealth : 0f;
            // The ammo gauge divides the total by a per-weapon capacity, for example 250 rounds
            // with an SMG gives 250 / 1000 = 0.25. Totals above the capacity give fractions above
            // 1.
            int gaugeCapacity = ResolveAmmoGaugeCapacity(drone.WeaponItemName);
            float ammo = gaugeCapacity > 0 ? (float)drone.CompatibleAmmoTotal / gaugeCapacity : 0f;
            float cargo = drone.CargoCapacity > 0 ? (float)drone.CargoOccupied / drone.CargoCapacity : 0f;
            PolicyCommandTracker policy;
            bool policyPending = policyCommands.TryGetValue(drone.EntityId, out policy);
            ServiceCommandTracker reload = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.TransferCompatibleAmmo);
            ServiceCommandTracker install = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.InstallDroneModule);
            ServiceCommandTracker uninstall = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.UninstallDroneModule);
            // One status line is shared by reload, module install and uninstall, and the
            // maintenance types below. It shows whichever tracker started last; on equal StartedAt
            // the one picked earlier is kept.
            if (install != null && (reload == null || install.StartedAt > reload.StartedAt)) reload = install;
            if (uninstall != null && (reload == null || uninstall.StartedAt > reload.StartedAt)) reload = uninstall;
            DTIOOperationPanelCommandType[] maintenanceTypes = { DTIOOperationPanelCommandType.InstallPowerCore, DTIOOperationPanelCommandType.RemovePowerCore, DTIOOperationPanelCommandType.SetPreferredAmmo, DTIOOperationPanelCommandType.UnloadVirtualAmmo };
            for (int i = 0; i < maintenanceTypes.Length; i++)
            {
                ServiceCommandTracker tracker = FindLatestService(drone.EntityId, maintenanceTypes[i]);
                if (tracker != null && (reload == null || tracker.StartedAt > reload.StartedAt)) reload = tracker;
            }
            ServiceCommandTracker repair = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.RepairDrone);
            ServiceCommandTracker emergencyRepair = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.EmergencyRepairDrone);
            ServiceCommandTracker discard = FindLatestService(drone.EntityId, DTIOOperationPanelCommandType.DiscardDamagedDrone);
            // Shows the newer of emergency repair and discard; on equal StartedAt emergency repair
            // is shown.
            ServiceCommandTracker emergency = emergencyRepair != null && (discard == null || emergencyRepair.StartedAt >= discard.StartedAt) ? emergencyRepair : discard;
            bool emergencyRecovery = (drone.Capabilities & DTIODronePanelCapability.EmergencyRecovery) != 0;
            int repairKits = DTIODroneEmergencyRecoveryRuntime.GetKnownRepairKitCount(drone.OwnerEntityId);
            var ammoOptions = new List<DTIOAmmoOptionViewModel>();
            int selectedTransfer = 0;
            for (int i = 0; i < drone.AmmoOptions.Count; i++)
            {
                var option = drone.AmmoOptions[i];
                bool selected = string.Equals(option.ItemName, draft.SelectedItemName, StringComparison.OrdinalIgnoreCase);
                // Uses the same formula as TryBuildReloadPayload, so the preview matches the
                // amount that would be sent. When RemainingCapacity is 0 the preview is 0.
                if (selected) selectedTransfer = Math.Min(option.RemainingCapacity, Math.Max(1, (int)Math.Floor((double)(option.PlayerCount * draft.Ratio))));
                string name = Shorten(option.DisplayName, 24);
                ammoOptions.Add(new DTIOAmmoOptionViewModel(option.ItemName, name, option.PlayerCount, option.RemainingCapacity, selected, option.DroneCount, option.Preferred));
            }
            var coreSlots = new List<DTIOPowerCoreSlotViewModel>();
            for (int i = 0; i < drone.PowerCoreSlots.Count; i++)
            {
                var slot = drone.PowerCoreSlots[i];
                // Core numbers are 1-based list positions. An empty slot reads "CORE n — EMPTY"; a
                // filled one shows its quality and charge.
                string label = slot.Empty ? "CORE " + (i + 1) + "  — EMPTY" : "CORE " + (i + 1) + "  Q" + slot.Quality + "  " + DTIOTacticalPanelFormat.Percent(slot.ChargePercent);
                coreSlots.Add(new DTIOPowerCoreSlotViewModel(slot.SlotIndex, label, slot.Empty, maintenance.CoreSlot == slot.SlotIndex, slot.ChargePercent));
            }
            var batteryOptions = new List<DTIOBatteryOptionViewModel>();
            for (int i = 0; i < drone.BatteryOptions.Count; i++)
            {
                var option = drone.BatteryOptions[i]; bool selected = maintenance.SourceKind == option.SourceKind && maintenance.SourceSlot == option.SourceSlot && maintenance.ItemType == option.ItemType && maintenance.Seed == option.Seed;
                string label = Shorten(option.DisplayName, 18) + "  Q" + option.Quality + "  " + DTIOTacticalPanelFormat.Percent(option.ChargePercent);
                batteryOptions.Add(new DTIOBatteryOptionViewModel(option.SourceKind, option.SourceSlot, option.ItemType, option.Seed, label, selected));
            }
            int pages = Math.Max(1, (drone.CargoSlots.Count + CargoPageSize - 1) / CargoPageSize);
            var cargoSlots = new List<DTIOCargoSlotViewModel>();
            int firstSlot = draft.CargoPage * CargoPageSize;
            // Exactly CargoPageSize cells are always produced. Positions past the end become
            // empty, unlocked cells numbered by position: page 1 of 10 slots shows slots 8 and 9
            // and padding cells 10 to 15.
            for (int i = 0; i < CargoPageSize; i++)
            {
                int number = firstSlot + i;
                if (number < drone.CargoSlots.Count)
                {
                    var slot = drone.CargoSlots[number];
                    string label = slot.Empty ? "—" : Shorten(slot.DisplayName, 10) + " ×" + slot.Count;
                    cargoSlots.Add(new DTIOCargoSlotViewModel(slot.SlotIndex, label, slot.Empty, slot.Locked));
                }
                else cargoSlots.Add(new DTIOCargoSlotViewModel(number, "—", true, false));
            }
            var modules = new List<DTIOModuleSlotViewModel>();
            for (int i = 0; i < drone.ModuleSlots.Count; i++)
            {
                var module = drone.ModuleSlots[i];
                // An empty module slot shows "+". The quality suffix appears only for qualities
                // above 0.
                string label = module.Empty ? "+" : Shorten(module.DisplayName, 16) + (module.Quality > 0 ? "  Q" + module.Quality : string.Empty);
                modules.Add(new DTIOModuleSlotViewModel(module.SlotIndex, label, module.ItemName, module.Empty, module.Quality));
            }
            var moduleOptions = new List<DTIOModuleOptionViewModel>();
            for (int i = 0; i < drone.ModuleOptions.Count; i++)
            {
                var module = drone.ModuleOptions[i]; string label = Shorten(module.DisplayName, 22) + (module.Quality > 0 ? "  Q" + module.Quality : string.Empty) + "  ×" + module.PlayerCount;
                moduleOptions.Add(new DTIOModuleOptionViewModel(module.ItemName, label, module.Quality, module.PlayerCount));
            }
            string ammoText = FormatAmmoCount(drone.CompatibleAmmoTotal);
            string weapon = string.IsNullOrEmpty(drone.WeaponDisplayName) ? DTIOLocalization.Get("dtioTacticalNoWeapon") : drone.WeaponDisplayName;
            string compatible = BuildCompatibleAmmoDisplayText(drone.AmmoOptions);
            string ammoDetail = DTIOLocalization.Format("dtioTacticalAmmoTotalSummary", FormatAmmoCount(drone.CompatibleAmmoTotal));
            // The compatible-ammo family or name list is added on a second line only when there is
            // one to show.
            if (!string.IsNullOrEmpty(compatible)) ammoDetail = ammoDetail + "\n" + DTIOLocalization.Format("dtioTacticalCompatibleAmmo", compatible);
            // Battery count is shown against the runtime's fixed core-slot count, not against this
            // drone's PowerCoreSlots list.
            string cornerText = DTIOTacticalPanelFormat.Percent(drone.BatteryPercent) + " · " + drone.BatteryCount + "/" + DTIODroneVirtualStoreRuntime.PowerCoreSlotCount + " CORE";
            // Title and instruction follow the global drawerKind for every card. Any kind other
            // than Reload or Maintenance, including None, gets the modules texts; drawerOpen is
            // true only on the drone that owns the drawer.
            string drawerTitle = drawerKind == DTIOOperationPanelDrawerKind.Reload ? DTIOLocalization.Get("dtioTacticalReloadDrawer") : drawerKind == DTIOOperationPanelDrawerKind.Maintenance ? DTIOLocalization.Get("dtioTacticalMaintenanceDrawer") : DTIOLocalization.Get("dtioTacticalModulesDrawer");
            string drawerInstruction = drawerKind == DTIOOperationPanelDrawerKind.Reload ? DTIOLocalization.Get("dtioTacticalReloadInstruction") : drawerKind == DTIOOperationPanelDrawerKind.Maintenance ? DTIOLocalization.Get("dtioTacticalMaintenanceInstruction") : DTIOLocalization.Get("dtioTacticalModulesInstruction");
            // Status text is the damaged label for drones flagged for emergency recovery, the
            // activity text when online, and the remote label otherwise. Without a policy tracker
            // the policy fields read Unspecified, Ready and confirmed. The startup prompt is
            // raised for drones with no batteries that have not acknowledged it. The emergency
            // action is Disabled when nothing is tracked and recovery is unavailable.
            return new DTIOTacticalDroneCardViewModel(drone.EntityId, true, drone.EntityId == focusedDroneId, drone.Online, drone.Shutdown, drone.DisplayName, emergencyRecovery ? DTIOLocalization.Get("dtioTacticalDroneDamagedStatus") : (drone.Online ? DTIOLocalization.Get(drone.ActivityKey) : DTIOLocalization.Get("dtioTacticalStatusRemote")), drone.Health + " / " + drone.MaxHealth, ammoText, cornerText, drone.CargoOccupied + " / " + drone.CargoCapacity, DTIOTacticalPanelFormat.Minutes(drone.EstimatedEnduranceMinutes), health, ammo, drone.BatteryPercent, cargo, drone.CombatPolicy, policyPending ? policy.RequestedPolicy : DTIODroneCombatPolicy.Unspecified, policyPending ? policy.State : DTIOOperationPanelCommandState.Ready, policyPending ? DTIOLocalization.Get(policy.ReasonKey) : DTIOLocalization.Get("dtioTacticalPolicyConfirmed"), drone.Capabilities, drawerOpen ? drawerKind : DTIOOperationPanelDrawerKind.None, drawerOpen, drawerTitle, drawerInstruction, DTIOLocalization.Format("dtioTacticalCurrentWeapon", Shorten(weapon, 28)), ammoDetail, ammoOptions, cargoSlots, modules, moduleOptions, draft.Ratio, selectedTransfer, draft.CargoPage, pages, reload != null ? reload.State : DTIOOperationPanelCommandState.Ready, reload != null ? DTIOLocalization.Get(reload.ReasonKey) : string.Empty, repair != null ? repair.State : DTIOOperationPanelCommandState.Ready, repair != null ? DTIOLocalization.Get(repair.ReasonKey) : string.Empty, coreSlots, batteryOptions, drone.PreferredAmmoItemName, drone.BatteryCount <= 0 && !drone.StartupPromptAcknowledged, ResolveVisualState(drone), emergencyRecovery, repairKits, emergency != null ? emergency.State : emergencyRecovery ? DTIOOperationPanelCommandState.Ready : DTIOOperationPanelCommandState.Disabled, emergency != null ? DTIOLocalization.Get(emergency.ReasonKey) : string.Empty, drone.AvatarId, drone.AvatarColorRgb, drone.NameColorRgb, drone.IdentityRevision);
        }

        /// <summary>
        /// Checked in priority order, so an online drone at 1 health that is scavenging still shows
        /// Critical, and an unloaded drone shows Unloaded before its power is considered. The two
        /// activity keys are matched ignoring case.
        /// </summary>
        static DTIODroneVisualState ResolveVisualState(DTIOTacticalDroneSnapshot drone)
        {
            if (drone == null) return DTIODroneVisualState.Unloaded;
            if (drone.Destroyed || drone.Shutdown || (drone.MaxHealth > 0 && drone.Health <= 1)) return DTIODroneVisualState.Critical;
            if (!drone.Loaded || !drone.Online) return DTIODroneVisualState.Unloaded;
            if (drone.BatteryCount <= 0 || drone.BatteryPercent <= 0.001f) return DTIODroneVisualState.NoPower;
            if (string.Equals(drone.ActivityKey, "dtioAutoLootStatusActive", StringComparison.OrdinalIgnoreCase)) return DTIODroneVisualState.Scavenging;
            if (string.Equals(drone.ActivityKey, "dtioHudAttacking", StringComparison.OrdinalIgnoreCase)) return DTIODroneVisualState.Attacking;
            return DTIODroneVisualState.Loaded;
        }

        /// <summary>
        /// Builds the auto-loot section for the focused drone. Routes list selected categories
        /// first, then includes, then blacklist entries. Search results are flagged with their
        /// current list membership. The state is Unavailable without a focused drone or the
        /// AutoLoot capability, and the mode falls back to Conservative without a drone.
        /// </summary>
        DTIOTacticalAutoLootViewModel BuildAutoLootViewModel()
        {
            DTIOTacticalAutoLootSnapshot auto = snapshot.AutoLoot;
            DTIOTacticalDroneSnapshot drone = snapshot.FindDrone(focusedDroneId);
            // With no focused drone this reads, and creates if needed, the draft stored under -1.
            LootRuleDraft draft = GetLootDraft(focusedDroneId);
            var categories = new List<DTIOLootCategoryViewModel>();
            var routes = new List<DTIOLootRuleRouteViewModel>();
            for (int i = 0; i < DTIODroneAutoLootRuntime.GetCategoryCount(); i++)
            {
                string token = DTIODroneAutoLootRuntime.GetCategoryToken(i), display = DTIODroneAutoLootRuntime.GetCategoryDisplayName(i);
                bool selected = ContainsIgnoreCase(draft.Categories, token);
                categories.Add(new DTIOLootCategoryViewModel(token, display, selected));
                if (selected) routes.Add(new DTIOLootRuleRouteViewModel(display, false, true));
            }
            for (int i = 0; i < draft.Includes.Count; i++) routes.Add(new DTIOLootRuleRouteViewModel(DTIODroneAutoLootRuntime.GetItemDisplayName(draft.Includes[i]), false, false));
            for (int i = 0; i < draft.Blacklist.Count; i++) routes.Add(new DTIOLootRuleRouteViewModel(DTIODroneAutoLootRuntime.GetItemDisplayName(draft.Blacklist[i]), true, false));
            var results = new List<DTIOLootSearchResultViewModel>();
            for (int i = 0; i < draft.SearchResults.Count; i++)
            {
                KeyValuePair<string, string> result = draft.SearchResults[i]; results.Add(new DTIOLootSearchResultViewModel(result.Key, result.Value, ContainsIgnoreCase(draft.Includes, result.Key), ContainsIgnoreCase(draft.Blacklist, result.Key)));
            }
            ServiceCommandTracker autoLootCommand = FindLatestAutoLootService(focusedDroneId);
            int cargoOccupied = drone != null ? drone.CargoOccupied : 0;
            int cargoCapacity = drone != null ? drone.CargoCapacity : 0;
            DTIOOperationPanelAggregateState state = drone == null || (drone.Capabilities & DTIODronePanelCapability.AutoLoot) == 0
                ? DTIOOperationPanelAggregateState.Unavailable
                : drone.AutoLootEnabled ? DTIOOperationPanelAggregateState.On : DTIOOperationPanelAggregateState.Off;
            string editingLabel = drone != null
                ? DTIOLocalization.Format("dtioTacticalEditingDroneRules", drone.DisplayName)
                : DTIOLocalization.Get("dtioTacticalEditingDroneUnavailable");
            DTIODroneAutoLootMode mode = drone != null ? drone.AutoLootMode : DTIODroneAutoLootMode.Conservative;
            string modeToken = DTIODroneAutoLootRuntime.GetModeDisplayName(mode);
            string modeDescription;
            switch (mode)
            {
                case DTIODroneAutoLootMode.Invasive: modeDescription = DTIOLocalization.Get("dtioTacticalLootModeInvasiveDescription"); break;
                case DTIODroneAutoLootMode.Spoils: modeDescription = DTIOLocalization.Get("dtioTacticalLootModeSpoilsDescription"); break;
                default: modeDescription = DTIOLocalization.Get("dtioTacticalLootModeConservativeDescription"); break;
            }
            // Under the Aggressive policy the mode is shown as locked and the headline is replaced
            // by the locked text, matching the refusal in CanIssueAutoLootCommand.
            bool modeLocked = drone != null && drone.CombatPolicy == DTIODroneCombatPolicy.Aggressive;
            return new DTIOTacticalAutoLootViewModel(
                modeLocked ? DTIOLocalization.Get("dtioTacticalAutoLootAggressiveLocked") : AggregateText(state), (auto != null ? auto.ScanRadius : 0f).ToString("0", CultureInfo.InvariantCulture) + "M", cargoOccupied + " / " + cargoCapacity,
                drone != null && drone.AutoLootRuleSet != null ? DTIOLocalization.Get("dtioTacticalRulesFocused") : DTIOLocalization.Get("dtioTacticalRulesMissing"),
                DTIOLocalization.Format("dtioTacticalRuleSummary", draft.Categories.Count, draft.Includes.Count + draft.Blacklist.Count), cargoCapacity > 0 ? (float)cargoOccupied / cargoCapacity : 0f,
                state, autoLootDrawerExpanded, categories, routes, results, draft.SearchQuery, JoinDisplay(draft.Includes), JoinDisplay(draft.Blacklist), draft.Categories.Count, draft.Includes.Count, draft.Blacklist.Count, draft.DefaultBehavior,
                autoLootCommand != null ? autoLootCommand.State : DTIOOperationPanelCommandState.Ready, autoLootCommand != null ? DTIOLocalization.Get(autoLootCommand.ReasonKey) : string.Empty,
                drone != null ? drone.EntityId : -1, editingLabel, mode, modeToken, modeDescription, modeLocked);
        }

        /// <summary>
        /// Placeholder used to pad to three cards: entity id -1, empty-slot texts, Disabled command
        /// states, zeroed gauges and the rename runtime's default colours.
        /// </summary>
        static DTIOTacticalDroneCardViewModel BuildEmptyCard()
        {
            return new DTIOTacticalDroneCardViewModel(-1, false, false, false, false, DTIOLocalization.Get("dtioTacticalEmptySlot"), DTIOLocalization.Get("dtioTacticalNoSignal"), "--", "--", "--", "--", "--", 0f, 0f, 0f, 0, DTIODroneCombatPolicy.Normal, DTIODroneCombatPolicy.Unspecified, DTIOOperationPanelCommandState.Disabled, string.Empty, DTIODronePanelCapability.None, DTIOOperationPanelDrawerKind.None, false, string.Empty, string.Empty, string.Empty, string.Empty, null, null, null, null, 1f, 0, 0, 1, DTIOOperationPanelCommandState.Disabled, string.Empty, DTIOOperationPanelCommandState.Disabled, string.Empty, null, null, string.Empty, false, DTIODroneVisualState.Loaded, false, 0, DTIOOperationPanelCommandState.Disabled, string.Empty, 0, DTIODroneRenameRuntime.DefaultAvatarColorRgb, DTIODroneRenameRuntime.DefaultNameColorRgb, 0);
        }

        /// <summary>
        /// The draft getters never return null: a missing draft is created with defaults and stored
        /// on first access.
        /// </summary>
        ReloadDraft GetReloadDraft(int entityId)
        {
            ReloadDraft draft;
            if (!reloadDrafts.TryGetValue(entityId, out draft)) { draft = new ReloadDraft(); reloadDrafts.Add(entityId, draft); }
            return draft;
        }

        MaintenanceDraft GetMaintenanceDraft(int entityId)
        {
            MaintenanceDraft draft;
            if (!maintenanceDrafts.TryGetValue(entityId, out draft)) { draft = new MaintenanceDraft(); maintenanceDrafts.Add(entityId, draft); }
            return draft;
        }

        LootRuleDraft GetLootDraft(int entityId)
        {
            LootRuleDraft draft;
            if (!lootDrafts.TryGetValue(entityId, out draft)) { draft = new LootRuleDraft(); lootDrafts.Add(entityId, draft); }
            return draft;
        }

        /// <summary>
        /// Loads the focused drone's rules from the snapshot when the draft was never initialised
        /// or has no unsent edits. A Dirty draft keeps the user's edits across snapshots until an
        /// accepted ApplyLootRuleSet clears the flag. Search state is left as it is.
        /// </summary>
        void LoadFocusedLootDraftIfClean()
        {
            if (snapshot == null || focusedDroneId < 0) return;
            DTIOTacticalDroneSnapshot drone = snapshot.FindDrone(focusedDroneId);
            if (drone == null) return;
            LootRuleDraft draft = GetLootDraft(focusedDroneId); if (!draft.Initialized || !draft.Dirty) draft.Load(drone.AutoLootRuleSet);
        }

        /// <summary>
        /// Linear scan of all service trackers; the strict comparison keeps the first tracker found
        /// among those with equal StartedAt.
        /// </summary>
        ServiceCommandTracker FindLatestService(int entityId, DTIOOperationPanelCommandType commandType)
        {
            ServiceCommandTracker latest = null;
            foreach (ServiceCommandTracker tracker in serviceCommands.Values)
                if (tracker.TargetEntityId == entityId && tracker.CommandType == commandType && (latest == null || tracker.StartedAt > latest.StartedAt)) latest = tracker;
            return latest;
        }

        /// <summary>
        /// SetAutoLootEnabled and ApplyLootRuleSet share one status line, so the newer of the two
        /// is reported.
        /// </summary>
        ServiceCommandTracker FindLatestAutoLootService(int entityId)
        {
            ServiceCommandTracker latest = null;
            foreach (ServiceCommandTracker tracker in serviceCommands.Values)
                if (tracker.TargetEntityId == entityId && (tracker.CommandType == DTIOOperationPanelCommandType.SetAutoLootEnabled || tracker.CommandType == DTIOOperationPanelCommandType.ApplyLootRuleSet) && (latest == null || tracker.StartedAt > latest.StartedAt)) latest = tracker;
            return latest;
        }

        ServiceBatchTracker FindLatestAutoLootBatch()
        {
            ServiceBatchTracker latest = null;
            foreach (ServiceBatchTracker batch in serviceBatches.Values)
                if ((batch.CommandType == DTIOOperationPanelCommandType.SetAutoLootEnabled || batch.CommandType == DTIOOperationPanelCommandType.ApplyLootRuleSet) && (latest == null || batch.StartedAt > latest.StartedAt)) latest = batch;
            return latest;
        }

        /// <summary>
        /// Looks only at the newest tracker of the type. If an older operation of the same type is
        /// still Pending but a newer one has finished, this returns false.
        /// </summary>
        bool HasPendingService(int entityId, DTIOOperationPanelCommandType commandType)
        {
            ServiceCommandTracker tracker = FindLatestService(entityId, commandType);
            return tracker != null && tracker.State == DTIOOperationPanelCommandState.Pending;
        }

        /// <summary>
        /// Case-insensitive match on ItemName. A null drone yields null.
        /// </summary>
        static DTIOAmmoOptionSnapshot FindAmmoOption(DTIOTacticalDroneSnapshot drone, string itemName)
        {
            for (int i = 0; drone != null && i < drone.AmmoOptions.Count; i++)
                if (string.Equals(drone.AmmoOptions[i].ItemName, itemName, StringComparison.OrdinalIgnoreCase)) return drone.AmmoOptions[i];
            return null;
        }

        static bool ContainsAmmoOption(DTIOTacticalDroneSnapshot drone, string itemName) { return FindAmmoOption(drone, itemName) != null; }

        /// <summary>
        /// Offline drones open no drawer. Each kind needs its capability bit, Maintenance being
        /// gated by Repair; None and any other kind return false.
        /// </summary>
        static bool CanOpenDrawer(DTIOTacticalDroneSnapshot drone, DTIOOperationPanelDrawerKind kind)
        {
            if (drone == null || !drone.Online) return false;
            if (kind == DTIOOperationPanelDrawerKind.Modules) return (drone.Capabilities & DTIODronePanelCapability.Modules) != 0;
            if (kind == DTIOOperationPanelDrawerKind.Reload) return (drone.Capabilities & DTIODronePanelCapability.Reload) != 0;
            return kind == DTIOOperationPanelDrawerKind.Maintenance && (drone.Capabilities & DTIODronePanelCapability.Repair) != 0;
        }

        /// <summary>
        /// A token is known when it matches, ignoring case, one of the runtime's category tokens.
        /// </summary>
        static bool IsKnownCategory(string token)
        {
            for (int i = 0; i < DTIODroneAutoLootRuntime.GetCategoryCount(); i++)
                if (string.Equals(DTIODroneAutoLootRuntime.GetCategoryToken(i), token, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Removes the first match ignoring case, or adds the value when nothing was removed.
        /// </summary>
        static void ToggleValue(List<string> values, string value) { if (!RemoveIgnoreCase(values, value)) values.Add(value); }

        /// <summary>
        /// Removes only the first case-insensitive match and reports whether it removed one; a null
        /// list returns false.
        /// </summary>
        static bool RemoveIgnoreCase(List<string> values, string value)
        {
            for (int i = 0; values != null && i < values.Count; i++)
                if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase)) { values.RemoveAt(i); return true; }
            return false;
        }

        static bool ContainsIgnoreCase(IList<string> values, string value)
        {
            for (int i = 0; values != null && i < values.Count; i++) if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Mixed and On/Off map to their own texts; every other state, Unavailable included, gets
        /// the unavailable text.
        /// </summary>
        static string AggregateText(DTIOOperationPanelAggregateState state)
        {
            if (state == DTIOOperationPanelAggregateState.On) return DTIOLocalization.Get("dtioTacticalProtocolOn");
            if (state == DTIOOperationPanelAggregateState.Off) return DTIOLocalization.Get("dtioTacticalProtocolOff");
            if (state == DTIOOperationPanelAggregateState.Mixed) return DTIOLocalization.Get("dtioTacticalProtocolMixed");
            return DTIOLocalization.Get("dtioTacticalProtocolUnavailable");
        }

        static string RuleConsistencyText(DTIOOperationPanelRuleConsistency state)
        {
            if (state == DTIOOperationPanelRuleConsistency.Consistent) return DTIOLocalization.Get("dtioTacticalRulesConsistent");
            if (state == DTIOOperationPanelRuleConsistency.Mixed) return DTIOLocalization.Get("dtioTacticalRulesMixed");
            return DTIOLocalization.Get("dtioTacticalRulesMissing");
        }

        /// <summary>
        /// Truncates to `length` characters including a trailing ellipsis. "Magazine Pouch" at 10
        /// becomes the first 9 characters plus "…". A length of 1 or less keeps one character, and
        /// null becomes empty.
        /// </summary>
        static string Shorten(string value, int length)
        {
            string source = value ?? string.Empty;
            return source.Length <= length ? source : source.Substring(0, Math.Max(1, length - 1)) + "…";
        }

        static string AmmoShortLabel(string itemName)
        {
            string name = itemName ?? string.Empty;
            if (name.IndexOf("AP", StringComparison.OrdinalIgnoreCase) >= 0) return "AP";
            if (name.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0) return "HP";
            if (name.IndexOf("rocket", StringComparison.OrdinalIgnoreCase) >= 0) return "ROCKET";
            if (name.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0) return "LASER";
            if (name.IndexOf("ball", StringComparison.OrdinalIgnoreCase) >= 0) return "BALL";
            return Shorten(name, 9);
        }

        static string BuildCompatibleAmmoText(IList<string> itemNames)
        {
            if (itemNames == null || itemNames.Count == 0) return string.Empty;
            var labels = new List<string>();
            for (int i = 0; i < itemNames.Count && i < 4; i++) labels.Add(AmmoShortLabel(itemNames[i]));
            return string.Join(" / ", labels.ToArray());
        }

        /// <summary>
        /// If every option's item name contains the same family marker, a localised family label is
        /// returned, checked in the order 762, 9mm, rocket, laser. Otherwise the distinct display
        /// names, each shortened to 16, are joined with " / ", and empty labels are skipped.
        /// </summary>
        static string BuildCompatibleAmmoDisplayText(IList<DTIOAmmoOptionSnapshot> options)
        {
            if (options == null || options.Count == 0) return string.Empty;
            bool all762 = true, all9mm = true, allRocket = true, allLaser = true;
            for (int i = 0; i < options.Count; i++)
            {
                string name = options[i].ItemName ?? string.Empty;
                all762 &= name.IndexOf("762", StringComparison.OrdinalIgnoreCase) >= 0;
                all9mm &= name.IndexOf("9mm", StringComparison.OrdinalIgnoreCase) >= 0;
                allRocket &= name.IndexOf("rocket", StringComparison.OrdinalIgnoreCase) >= 0;
                allLaser &= name.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (all762) return DTIOLocalization.Get("dtioTacticalAmmoFamily762");
            if (all9mm) return DTIOLocalization.Get("dtioTacticalAmmoFamily9mm");
            if (allRocket) return DTIOLocalization.Get("dtioTacticalAmmoFamilyRocket");
            if (allLaser) return DTIOLocalization.Get("dtioTacticalAmmoFamilyLaser");
            var labels = new List<string>();
            for (int i = 0; options != null && i < options.Count; i++)
            {
                string label = Shorten(options[i].DisplayName, 16);
                if (!string.IsNullOrEmpty(label) && !labels.Contains(label)) labels.Add(label);
            }
            return string.Join(" / ", labels.ToArray());
        }

        /// <summary>
        /// The first substring found, ignoring case, decides the capacity, so the order of checks
        /// matters; names matching none of them get 1000.
        /// </summary>
        static int ResolveAmmoGaugeCapacity(string weaponItemName)
        {
            string weapon = weaponItemName ?? string.Empty;
            if (weapon.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0) return 300;
            if (weapon.IndexOf("SMG", StringComparison.OrdinalIgnoreCase) >= 0) return 1000;
            if (weapon.IndexOf("Launcher", StringComparison.OrdinalIgnoreCase) >= 0) return 50;
            if (weapon.IndexOf("Sniper", StringComparison.OrdinalIgnoreCase) >= 0) return 250;
            if (weapon.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0) return 1000;
            return 1000;
        }

        /// <summary>
        /// Negative counts display as 0. The invariant "N0" format groups thousands, so 12345
        /// becomes "12,345".
        /// </summary>
        static string FormatAmmoCount(int count)
        {
            return Math.Max(0, count).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows up to three item display names, each shortened to 12, joined by " · ", with an
        /// overflow count: five items give "A · B · C +2". An empty or null list shows "—".
        /// </summary>
        static string JoinDisplay(List<string> values)
        {
            if (values == null || values.Count == 0) return "—";
            var parts = new List<string>();
            for (int i = 0; i < values.Count && i < VisibleCardCount; i++) parts.Add(Shorten(DTIODroneAutoLootRuntime.GetItemDisplayName(values[i]), 12));
            string result = string.Join(" · ", parts.ToArray());
            return values.Count > VisibleCardCount ? result + " +" + (values.Count - VisibleCardCount) : result;
        }

        /// <summary>
        /// Ratio 1 means the full held stock. The empty selection is replaced by
        /// NormalizeLocalState on the next snapshot.
        /// </summary>
        sealed class ReloadDraft { internal string SelectedItemName = string.Empty; internal float Ratio = 1f; internal int CargoPage; }
        /// <summary>
        /// SourceKind, SourceSlot, ItemType and Seed together name one battery option. SourceSlot
        /// starts at -1 until a battery is picked or defaulted.
        /// </summary>
        sealed class MaintenanceDraft { internal int SourceKind; internal int SourceSlot = -1; internal int ItemType; internal ushort Seed; internal int CoreSlot; }
        /// <summary>
        /// Initialized tells whether rules were ever loaded; Dirty marks local edits that have not
        /// yet been confirmed by an accepted ApplyLootRuleSet.
        /// </summary>
        sealed class LootRuleDraft
        {
            internal bool Initialized, Dirty; internal DTIOLootDefaultBehavior DefaultBehavior; internal string SearchQuery = string.Empty;
            internal readonly List<string> Categories = new List<string>(), Includes = new List<string>(), Blacklist = new List<string>();
            internal readonly List<KeyValuePair<string, string>> SearchResults = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Replaces all three lists and the default from the contract; a null contract gives
            /// empty lists and Reject. Dirty and the search state are left unchanged.
            /// </summary>
            internal void Load(DTIOLootRuleSetContract rules)
            {
                Categories.Clear(); Includes.Clear(); Blacklist.Clear();
                if (rules != null) { Categories.AddRange(rules.CategoryGates); Includes.AddRange(rules.ExactIncludes); Blacklist.AddRange(rules.ExactBlacklist); DefaultBehavior = rules.DefaultBehavior; }
                else DefaultBehavior = DTIOLootDefaultBehavior.Reject;
                Initialized = true;
            }
            internal void Reset() { Categories.Clear(); Includes.Clear(); Blacklist.Clear(); SearchResults.Clear(); DefaultBehavior = DTIOLootDefaultBehavior.Reject; SearchQuery = string.Empty; Initialized = Dirty = false; }
        }

        sealed class PolicyCommandTracker
        {
            internal readonly Guid OperationId, BatchId;
            internal readonly DTIODroneCombatPolicy RequestedPolicy;
            internal readonly float StartedAt;
            internal DTIOOperationPanelCommandState State = DTIOOperationPanelCommandState.Pending;
            internal string ReasonKey = "dtioTacticalPolicyPending";
            internal float HoldUntil;
            internal PolicyCommandTracker(Guid operationId, Guid batchId, DTIODroneCombatPolicy requestedPolicy, float startedAt) { OperationId = operationId; BatchId = batchId; RequestedPolicy = requestedPolicy; StartedAt = startedAt; }
            /// <summary>
            /// Pending and Succeeded both block a new policy command, because success is final only
            /// once the snapshot mirrors it.
            /// </summary>
            internal bool IsLocked { get { return State == DTIOOperationPanelCommandState.Pending || State == DTIOOperationPanelCommandState.Succeeded; } }
            /// <summary>
            /// Acceptance sets HoldUntil to 0, so the hold starts only when TickPolicy sees the
            /// mirror. Rejection starts the error hold at once.
            /// </summary>
            internal void Apply(DTIOOperationPanelResult result, float now)
            {
                State = result.Accepted ? DTIOOperationPanelCommandState.Succeeded : DTIOOperationPanelCommandState.Rejected;
                ReasonKey = result.LocalizedReasonKey; HoldUntil = result.Accepted ? 0f : now + ErrorHoldSeconds;
            }
        }

        sealed class ServiceCommandTracker
        {
            internal readonly Guid OperationId, BatchId;
            internal readonly int TargetEntityId;
            internal readonly DTIOOperationPanelCommandType CommandType;
            internal readonly float StartedAt;
            internal DTIOOperationPanelCommandState State = DTIOOperationPanelCommandState.Pending;
            internal string ReasonKey = "dtioTacticalCommandPending";
            internal float HoldUntil;
            internal ServiceCommandTracker(Guid operationId, Guid batchId, int targetEntityId, DTIOOperationPanelCommandType commandType, float startedAt) { OperationId = operationId; BatchId = batchId; TargetEntityId = targetEntityId; CommandType = commandType; StartedAt = startedAt; }
            /// <summary>
            /// Service results need no mirror, so the hold starts at once: the short hold on
            /// acceptance, the error hold otherwise.
            /// </summary>
            internal void Apply(DTIOOperationPanelResult result, float now)
            {
                State = result.Accepted ? DTIOOperationPanelCommandState.Succeeded : DTIOOperationPanelCommandState.Rejected;
                ReasonKey = result.LocalizedReasonKey;
                HoldUntil = now + (result.Accepted ? ResultHoldSeconds : ErrorHoldSeconds);
            }
        }

        /// <summary>
        /// Tracks each registered operation's outcome plus running counts. Each operation is
        /// counted at most once, by whichever result or timeout reaches it first.
        /// </summary>
        sealed class ServiceBatchTracker
        {
            internal readonly Guid BatchId;
            internal readonly DTIOOperationPanelCommandType CommandType;
            internal readonly float StartedAt;
            readonly Dictionary<Guid, DTIOOperationPanelCommandState> operations = new Dictionary<Guid, DTIOOperationPanelCommandState>();
            internal int AcceptedCount, RejectedCount, UnknownCount;
            internal float HoldUntil;
            internal ServiceBatchTracker(Guid batchId, DTIOOperationPanelCommandType commandType, float startedAt) { BatchId = batchId; CommandType = commandType; StartedAt = startedAt; }
            internal int TotalCount { get { return operations.Count; } }
            internal int CompletedCount { get { return AcceptedCount + RejectedCount + UnknownCount; } }
            /// <summary>
            /// Complete needs at least one registered operation. For example, with 3 operations, 2
            /// accepted and 1 timed out, the batch is Complete but not AllAccepted.
            /// </summary>
            internal bool Complete { get { return TotalCount > 0 && CompletedCount >= TotalCount; } }
            internal bool AllAccepted { get { return Complete && AcceptedCount == TotalCount; } }
            internal DTIOOperationPanelCommandState State
            {
                get { if (!Complete) return DTIOOperationPanelCommandState.Pending; if (AllAccepted) return DTIOOperationPanelCommandState.Succeeded; return UnknownCount > 0 ? DTIOOperationPanelCommandState.UnknownResult : DTIOOperationPanelCommandState.Rejected; }
            }
            internal string Feedback
            {
                get { if (!Complete) return DTIOLocalization.Format("dtioTacticalBatchPending", CompletedCount, TotalCount); if (AllAccepted) return DTIOLocalization.Format("dtioTacticalBatchApplied", AcceptedCount, TotalCount); return UnknownCount > 0 ? DTIOLocalization.Format("dtioTacticalBatchUnknown", CompletedCount, TotalCount) : DTIOLocalization.Format("dtioTacticalBatchPartial", AcceptedCount, TotalCount); }
            }
            /// <summary>
            /// Registering the same operation twice has no effect, so TotalCount counts distinct
            /// operations.
            /// </summary>
            internal void Register(Guid operationId) { if (!operations.ContainsKey(operationId)) operations.Add(operationId, DTIOOperationPanelCommandState.Pending); }
            /// <summary>
            /// Unknown or already-resolved operations are ignored, so a late real result after a
            /// timeout does not count twice. Codes other than Accepted and TimeoutUnknown count as
            /// rejections. The hold starts when the last outcome arrives: short if all were
            /// accepted, the error hold otherwise.
            /// </summary>
            internal void Apply(Guid operationId, DTIOOperationPanelResultCode resultCode, string reasonKey, float now)
            {
                DTIOOperationPanelCommandState previous;
                if (!operations.TryGetValue(operationId, out previous) || previous != DTIOOperationPanelCommandState.Pending) return;
                if (resultCode == DTIOOperationPanelResultCode.Accepted) { operations[operationId] = DTIOOperationPanelCommandState.Succeeded; AcceptedCount++; }
                else if (resultCode == DTIOOperationPanelResultCode.TimeoutUnknown) { operations[operationId] = DTIOOperationPanelCommandState.UnknownResult; UnknownCount++; }
                else { operations[operationId] = DTIOOperationPanelCommandState.Rejected; RejectedCount++; }
                if (Complete) HoldUntil = now + (AllAccepted ? ResultHoldSeconds : ErrorHoldSeconds);
            }
        }
    }
}

/*
 * Runs the client-side life of two panels that never run at the same time: a turret operation
 * panel and a tactical drone panel. It covers opening, a per-frame refresh driven by the game
 * update event, and closing. Opening takes over input by pushing a private GUI action set, forcing
 * the cursor on and hiding the crosshair, and Close puts back what was saved. Tactical user
 * actions go through one shared presenter that returns render diffs; commands leave as intents
 * stamped with a per-session client sequence, and their results come back through a locked queue
 * that is drained on the update tick. All state is static, so only one session exists at a time,
 * and nothing runs each frame until Register has subscribed OnGameUpdate.
 */
using System;
using System.Collections.Generic;
using DroneTurretInteractionOverhaul.Shared.Tactical;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Static controller, so a single set of fields describes the one current session, any pending
    /// deferred open, and the shared result queue.
    /// </summary>
    public static class DTIOOperationPanelSessionController
    {
        public const string ManageCommand = "dtio_operation_panel";
        /// <summary>
        /// Seconds of unscaled time between snapshot rebuilds, so the panel state is rebuilt at
        /// most about ten times a second; setting nextRefreshAt to 0 skips the wait for one tick.
        /// </summary>
        private const float RefreshInterval = 0.1f;
        /// <summary>
        /// One presenter instance serves every tactical session; it is reset when a tactical panel
        /// opens and again in ClearSessionState, so no focus, drawer or pending-command state
        /// carries over.
        /// </summary>
        private static readonly DTIOTacticalPanelPresenter TacticalPresenter = new DTIOTacticalPanelPresenter();
        /// <summary>
        /// Every enqueue, dequeue and clear of CommandResults happens inside a lock on this object.
        /// </summary>
        private static readonly object CommandResultSync = new object();
        /// <summary>
        /// Results from both result events and from locally failed sends wait here until
        /// DrainCommandResults handles them on the update tick.
        /// </summary>
        private static readonly Queue<DTIOOperationPanelResult> CommandResults = new Queue<DTIOOperationPanelResult>();
        /// <summary>
        /// Reused search buffers: SearchTacticalAutoLoot clears both before each query, so they
        /// only ever hold the latest search.
        /// </summary>
        private static readonly List<ItemClass> TacticalSearchItems = new List<ItemClass>();
        private static readonly List<KeyValuePair<string, string>> TacticalSearchResults = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Makes Register idempotent so the event handlers are attached once.
        /// </summary>
        private static bool registered;
        private static bool isOpen;
        /// <summary>
        /// Each owns flag is true only while this class has changed that piece of state, so
        /// ReleaseInputOwnership restores only what was actually changed.
        /// </summary>
        private static bool ownsCursorOverride;
        private static bool ownsGuiActionSet;
        private static bool ownsCrosshairVisibility;
        /// <summary>
        /// Cursor and crosshair values saved at acquisition and written back on release.
        /// </summary>
        private static bool previousCursorHidden;
        private static bool previousCursorLocked;
        private static bool previousCrosshairVisible;
        private static NGuiWdwInGameHUD activeHud;
        /// <summary>
        /// Unscaled time at which the next snapshot rebuild is due; 0 means rebuild on the next
        /// update.
        /// </summary>
        private static float nextRefreshAt;
        /// <summary>
        /// Turret snapshot revision: 1 when a turret panel opens, raised by one each time an
        /// unforced rebuild finds changed content, 0 when no session is open.
        /// </summary>
        private static int revision;
        private static DTIOOperationPanelTarget activeTarget;
        private static DTIOOperationPanelSnapshot lastSnapshot;
        private static DTIOTacticalPanelSnapshot lastTacticalSnapshot;
        /// <summary>
        /// Counts tactical snapshot build attempts in this session, including failed ones, and is
        /// passed to the state provider.
        /// </summary>
        private static long tacticalProjectionSequence;
        /// <summary>
        /// Counts intents created in this session; each command gets the next value, and the count
        /// goes back to 0 when the session ends.
        /// </summary>
        private static long tacticalClientSequence;
        private static PanelSurface activeSurface = PanelSurface.None;
        /// <summary>
        /// Deferred-open request consumed by OnGameUpdate; the ids are -1 and the expiry 0 when
        /// nothing is pending.
        /// </summary>
        private static bool pendingTacticalOpen;
        private static float pendingTacticalOpenExpiresAt;
        private static int pendingTacticalPlayerId = -1;
        private static int pendingTacticalDroneId = -1;
        /// <summary>
        /// Drone whose first-deploy power window should show when the tactical panel opens.
        /// ClearSessionState does not touch it, so it survives the Close inside
        /// RequestTacticalPanelOpen; only startup handling and shutdown set it back to -1.
        /// </summary>
        private static int pendingStartupDrawerDroneId = -1;
        private static LocalPlayerUI activeUi;
        private static PlayerActionsGUI activeGuiActions;
        /// <summary>
        /// Created once on first acquisition and reused by later sessions; activeGuiActions points
        /// at it only while a session owns input.
        /// </summary>
        private static PlayerActionsGUI panelGuiActions;
        /// <summary>
        /// Throttle and running count for cursor-drift log lines, both reset on release.
        /// </summary>
        private static float nextCursorCorrectionLogAt;
        private static int cursorCorrectionCount;
        /// <summary>
        /// Guid.Empty whenever no session is active; it tags diagnostics, logs and every intent.
        /// </summary>
        private static Guid activeSessionId;
        private enum PanelSurface : byte
        {
            None = 0,
            Turret = 1,
            Tactical = 2
        }

        public static bool IsOpen => isOpen;
        public static Guid ActiveSessionId => activeSessionId;

        /// <summary>
        /// Attaches the update and both shutdown handlers and routes the policy and tactical
        /// command result events into the queue, so results are always handled on the update tick
        /// rather than when raised.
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
            DTIODroneCombatPolicyRuntime.PolicyResultReceived += QueueCommandResult;
            DTIOTacticalPanelCommandRuntime.CommandResultReceived += QueueCommandResult;
            registered = true;
        }

        /// <summary>
        /// Returns false and leaves no session on every failure. Steps run in this order:
        /// environment check, target resolution, UI check, closing any prior session, view
        /// creation, input acquisition, then the first forced snapshot; after input is taken, any
        /// failure or exception ends in Close so input is released.
        /// </summary>
        public static bool OpenDeployedTurret(EntityTurret turret, EntityPlayerLocal player)
        {
            if (GameManager.IsDedicatedServer || !DTIOEnvironment.RuntimeEnabled)
            {
                return false;
            }

            DTIOOperationPanelTarget target;
            string disposition;
            if (!DTIOOperationPanelTargetResolver.TryCreateDeployedTurretTarget(turret, player, out target, out disposition))
            {
                return false;
            }

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (!CanOpenUi(ui))
            {
                return false;
            }

            // Runs before input is acquired, so a new session never stacks its action set and
            // saved cursor values on top of a previous session's.
            Close("replace-session");

            if (!DTIOOperationPanelUnityView.EnsureCreated())
            {
                return false;
            }
            if (!AcquireInputOwnership(ui))
            {
                return false;
            }

            try
            {
                activeTarget = target;
                activeSurface = PanelSurface.Turret;
                activeSessionId = Guid.NewGuid();
                DTIOOperationPanelDiagnostics.BeginSession(activeSessionId, target.EntityId);
                // nextRefreshAt at 0 makes the first update tick rebuild without waiting the
                // refresh interval.
                revision = 1;
                nextRefreshAt = 0f;
                // Set before the first snapshot so that Close on the failure paths below treats
                // this as an open session and ends its diagnostics.
                isOpen = true;
                // A forced build skips both the content comparison and the revision bump, so the
                // first stored snapshot carries revision 1.
                if (!RefreshSnapshot(true))
                {
                    Close("initial-snapshot-failed");
                    return false;
                }

                DTIOOperationPanelUnityView.Show();
                return true;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Operation panel open failed error=" + ex.Message);
                Close("open-exception");
                return false;
            }
        }

        /// <summary>
        /// Opens the tactical panel for the given player's UI rather than the primary player's. A
        /// negative preferredDroneId is allowed; diagnostics are then keyed by the player's entity
        /// id. Like the turret path, failures after input is taken end in Close.
        /// </summary>
        public static bool OpenTacticalPanel(EntityPlayerLocal player, int preferredDroneId)
        {
            if (GameManager.IsDedicatedServer || !DTIOEnvironment.RuntimeEnabled || player == null || player.IsDead())
            {
                return false;
            }
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            if (!CanOpenUi(ui))
            {
                return false;
            }

            // A stack held in the drag-and-drop window is put back into the inventory before the
            // session changes and the panel takes input.
            SettleDragAndDropStack(ui);
            Close("replace-session");
            // Short-circuit: input is only acquired once the view exists.
            if (!DTIOTacticalPanelUnityView.EnsureCreated() || !AcquireInputOwnership(ui))
            {
                return false;
            }
            try
            {
                activeSurface = PanelSurface.Tactical;
                activeSessionId = Guid.NewGuid();
                DTIOOperationPanelDiagnostics.BeginSession(activeSessionId, preferredDroneId >= 0 ? preferredDroneId : player.entityId);
                // Reset comes before PreferFocus so the preferred drone is applied to clean
                // presenter state ahead of the first Present call.
                TacticalPresenter.Reset();
                TacticalPresenter.PreferFocus(preferredDroneId);
                tacticalProjectionSequence = 0;
                tacticalClientSequence = 0;
                nextRefreshAt = 0f;
                isOpen = true;
                if (!RefreshTacticalSnapshot(true))
                {
                    Close("initial-tactical-snapshot-failed");
                    return false;
                }
                // The startup drawer appears only when this open is for the drone queued by
                // NotifyDroneDeploymentState; an open for any other drone leaves the queued id in
                // place.
                if (pendingStartupDrawerDroneId >= 0 && pendingStartupDrawerDroneId == preferredDroneId)
                {
                    DTIOTacticalPanelUnityView.ShowStartup(preferredDroneId);
                }
                DTIOTacticalPanelUnityView.Show();
                // Records the layout used by screen width: 1280 px wide is logged as
                // compact-scaled, 1920 px as standard.
                DTIOOperationPanelDiagnostics.RecordViewBuild(activeSessionId, UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.width < 1600 ? "compact-scaled" : "standard");
                DTIOLog.OperationPanel("panel-open", "session=" + activeSessionId.ToString("N") + " preferred=" + preferredDroneId + " player=" + player.entityId);
                // The pending request is cleared only after a successful open; on failure it stays
                // set, and OnGameUpdate retries every frame until its two-second window runs out.
                ClearPendingTacticalOpen();
                return true;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Tactical panel open failed error=" + ex.Message);
                Close("tactical-open-exception");
                return false;
            }
        }

        /// <summary>
        /// Does not open anything itself. It ends the current session, puts back any dragged stack,
        /// closes modal windows, then records player, drone and a two-second deadline so a later
        /// update tick opens the panel. It returns true whenever the first guard passes; a null
        /// source gives the close reason tactical-request-.
        /// </summary>
        public static bool RequestTacticalPanelOpen(EntityPlayerLocal player, int preferredDroneId, string source)
        {
            if (GameManager.IsDedicatedServer || !DTIOEnvironment.RuntimeEnabled || player == null || player.IsDead())
            {
                return false;
            }

            Close("tactical-request-" + (source ?? string.Empty));
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            SettleDragAndDropStack(ui);
            if (ui != null && ui.windowManager != null)
            {
                // CanOpenUi refuses while any modal or cursor window is open, so they are closed
                // here ahead of the deferred open.
                ui.windowManager.CloseAllOpenModalWindows(null, false);
            }
            pendingTacticalPlayerId = player.entityId;
            pendingTacticalDroneId = preferredDroneId;
            // A request at unscaled time 100.0 stays valid through 102.0 and is dropped on the
            // first tick after that.
            pendingTacticalOpenExpiresAt = UnityEngine.Time.unscaledTime + 2f;
            pendingTacticalOpen = true;
            return true;
        }

        /// <summary>
        /// Does nothing when the UI, its xui, the drag window or its stack is missing or the stack
        /// is empty.
        /// </summary>
        private static void SettleDragAndDropStack(LocalPlayerUI ui)
        {
            XUiC_DragAndDropWindow window = ui != null && ui.xui != null ? ui.xui.DragAndDropWindow : null;
            if (window != null
                && window.CurrentStack != null
                && !window.CurrentStack.IsEmpty())
            {
                window.PlaceItemBackInInventory();
            }
        }

        /// <summary>
        /// Returns early only when no session is open and neither input nor cursor is owned, so it
        /// also cleans up input left half-acquired by a failed open. Both views are hidden
        /// whichever surface was active, and a null reason is logged as empty.
        /// </summary>
        public static void Close(string reason)
        {
            if (!isOpen && !ownsCursorOverride && !ownsGuiActionSet)
            {
                return;
            }

            // Captured before ReleaseInputOwnership resets the flags, so the log line can show
            // what was held and whether it was released.
            bool hadInput = ownsGuiActionSet;
            bool hadCursor = ownsCursorOverride;
            isOpen = false;
            DTIOOperationPanelUnityView.Hide();
            DTIOTacticalPanelUnityView.Hide();
            ReleaseInputOwnership();
            DTIOOperationPanelSessionSummary ignored;
            // The session summary is not used here; ending the diagnostics session is what
            // matters.
            DTIOOperationPanelDiagnostics.TryEndSession(activeSessionId, reason, out ignored);
            DTIOLog.OperationPanel("panel-close", "session=" + activeSessionId.ToString("N") + " reason=" + (reason ?? string.Empty) + " hadInput=" + hadInput + " hadCursor=" + hadCursor + " inputReleased=" + !ownsGuiActionSet + " cursorReleased=" + !ownsCursorOverride);
            // Runs last because the log line above still reads activeSessionId, which this resets
            // to Guid.Empty.
            ClearSessionState();
        }

        /// <summary>
        /// Only acts while a turret session is open; tactical sessions have no active turret
        /// target.
        /// </summary>
        internal static void OpenAmmoForActiveTarget()
        {
            if (isOpen
                && activeSurface == PanelSurface.Turret)
            {
                DTIOOperationPanelCommandRouter.OpenTurretAmmo(activeTarget);
            }
        }

        /// <summary>
        /// Applies the presenter's focus diff on every call, but records a target switch only when
        /// the id differs from the previous focus. Most action methods below call this first, so
        /// the drone acted on gains focus even when the action then stops at a guard.
        /// </summary>
        internal static void FocusTacticalDrone(int entityId)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                int previousFocusedDroneId = TacticalPresenter.FocusedDroneId;
                ApplyTacticalDiff(TacticalPresenter.FocusDrone(entityId));
                if (previousFocusedDroneId != entityId)
                {
                    DTIOOperationPanelDiagnostics.RecordTargetSwitch(activeSessionId, previousFocusedDroneId, entityId);
                }
            }
        }

        internal static void ToggleTacticalDrawer(int entityId, DTIOOperationPanelDrawerKind kind)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ToggleDrawer(entityId, kind));
            }
        }

        internal static void ToggleTacticalAutoLootDrawer()
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ToggleAutoLootDrawer());
            }
        }

        /// <summary>
        /// Policy changes use their own presenter path, BeginPolicyCommand and ApplyPolicyResult,
        /// and their own router call instead of SendTacticalCommand. The presenter must allow a new
        /// policy command for the drone, the snapshot and world entity must both exist, the drone
        /// must belong to the local player, and its authority stamp must allow revision-checked
        /// commands.
        /// </summary>
        internal static void RequestTacticalCombatPolicy(int entityId, DTIODroneCombatPolicy policy)
        {
            if (!isOpen
                || activeSurface != PanelSurface.Tactical
                || activeUi == null
                || activeUi.entityPlayer == null
                || lastTacticalSnapshot == null
                || !TacticalPresenter.CanBeginPolicyCommand(entityId))
            {
                return;
            }

            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot.FindDrone(entityId);
            EntityPlayerLocal player = activeUi.entityPlayer;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityDrone targetDrone = world != null
                ? world.GetEntity(entityId) as EntityDrone
                : null;
            if (drone == null
                || targetDrone == null
                || !targetDrone.belongsToPlayerId(player.entityId)
                || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand)
            {
                return;
            }

            // Raised before the diagnostics check, so an intent that diagnostics rejects still
            // uses up a sequence number.
            tacticalClientSequence++;
            DTIOSetCombatPolicyPayload payload = new DTIOSetCombatPolicyPayload(policy);
            DTIOOperationPanelIntent intent = new DTIOOperationPanelIntent(
                Guid.NewGuid(),
                Guid.Empty,
                activeSessionId,
                tacticalClientSequence,
                entityId,
                player.entityId,
                drone.AuthorityStamp.AuthorityRevision,
                DTIOOperationPanelCommandType.SetCombatPolicy,
                payload);
            // An intent that diagnostics does not record is neither shown as pending nor sent.
            if (!DTIOOperationPanelDiagnostics.TryRecordIntent(intent))
            {
                return;
            }

            // The pending state is shown before sending, so the panel reflects the request in the
            // same frame.
            ApplyTacticalDiff(TacticalPresenter.BeginPolicyCommand(intent, policy, UnityEngine.Time.unscaledTime));
            // When routing fails, a local ServerError result carrying the snapshot's stamp is
            // queued, so it reaches the presenter through the same drain path as a real reply on a
            // later tick.
            if (!DTIOOperationPanelCommandRouter.SetDroneCombatPolicy(player, targetDrone, intent))
            {
                QueueCommandResult(new DTIOOperationPanelResult(
                    intent.OperationId,
                    intent.BatchId,
                    entityId,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalPolicyServerError",
                    drone.AuthorityStamp));
            }
        }

        internal static void SelectTacticalReloadAmmo(int entityId, string itemName)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.SelectReloadAmmo(entityId, itemName));
            }
        }

        /// <summary>
        /// The presenter builds the repair payload and picks the authority revision from its own
        /// state; the command is sent only when both the drone and the payload resolve.
        /// </summary>
        internal static void RequestTacticalRepair(int entityId)
        {
            FocusTacticalDrone(entityId);
            DTIOEmptyOperationPanelPayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildRepairPayload(entityId, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                DTIOOperationPanelCommandType.RepairDrone,
                payload);
        }

        internal static void RequestTacticalEmergencyRepair(int entityId)
        {
            RequestTacticalEmergencyAction(entityId, DTIOOperationPanelCommandType.EmergencyRepairDrone);
        }

        internal static void RequestTacticalEmergencyDiscard(int entityId)
        {
            RequestTacticalEmergencyAction(entityId, DTIOOperationPanelCommandType.DiscardDamagedDrone);
        }

        /// <summary>
        /// Works from the snapshot and local player alone, with no world entity lookup, and sends
        /// through the emergency recovery runtime rather than the command router. The drone needs
        /// the EmergencyRecovery capability, must be shut down, and must have no emergency command
        /// already pending in the presenter.
        /// </summary>
        private static void RequestTacticalEmergencyAction(int entityId, DTIOOperationPanelCommandType commandType)
        {
            FocusTacticalDrone(entityId);
            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot != null ? lastTacticalSnapshot.FindDrone(entityId) : null;
            EntityPlayerLocal player = activeUi != null ? activeUi.entityPlayer : null;
            if (drone == null
                || player == null
                || (drone.Capabilities & DTIODronePanelCapability.EmergencyRecovery) == 0
                || !drone.Shutdown
                || TacticalPresenter.HasPendingEmergencyCommand(entityId))
            {
                return;
            }

            // Negative revisions are sent as 0: a stamp revision of -1 becomes 0, while 7 stays 7.
            long authorityRevision = drone.AuthorityStamp.AuthorityRevision >= 0L
                ? drone.AuthorityStamp.AuthorityRevision
                : 0L;
            DTIOEmptyOperationPanelPayload payload = new DTIOEmptyOperationPanelPayload(commandType);
            tacticalClientSequence++;
            DTIOOperationPanelIntent intent = new DTIOOperationPanelIntent(
                Guid.NewGuid(),
                Guid.Empty,
                activeSessionId,
                tacticalClientSequence,
                entityId,
                player.entityId,
                authorityRevision,
                commandType,
                payload);
            if (!DTIOOperationPanelDiagnostics.TryRecordIntent(intent))
            {
                return;
            }

            ApplyTacticalDiff(TacticalPresenter.BeginServiceCommand(intent, UnityEngine.Time.unscaledTime));
            // A failed request queues a local result whose key starts with dtioTacticalEmergency,
            // which DrainCommandResults also shows to the player as a tooltip.
            if (!DTIODroneEmergencyRecoveryRuntime.RequestAction(player, intent))
            {
                QueueCommandResult(new DTIOOperationPanelResult(
                    intent.OperationId,
                    intent.BatchId,
                    intent.TargetEntityId,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalEmergencyRecoveryFailed",
                    drone.AuthorityStamp));
            }
        }

        /// <summary>
        /// Selecting a core slot or battery only changes presenter state; nothing is sent until
        /// RequestTacticalPowerCoreChange.
        /// </summary>
        internal static void SelectTacticalPowerCoreSlot(int entityId, int coreSlot)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.SelectPowerCoreSlot(entityId, coreSlot));
            }
        }

        internal static void SelectTacticalBattery(int entityId, int sourceKind, int sourceSlot, int itemType, ushort seed)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.SelectBatteryOption(entityId, sourceKind, sourceSlot, itemType, seed));
            }
        }

        /// <summary>
        /// The command type comes from the built payload because inserting and removing a core are
        /// different command types behind the same call.
        /// </summary>
        internal static void RequestTacticalPowerCoreChange(int entityId, bool remove)
        {
            FocusTacticalDrone(entityId);
            DTIOPowerCorePayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildPowerCorePayload(entityId, remove, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                payload.CommandType,
                payload);
        }

        /// <summary>
        /// The presenter turns the item name into a payload and decides the authority revision; if
        /// it cannot, nothing is sent.
        /// </summary>
        internal static void RequestTacticalPreferredAmmo(int entityId, string itemName)
        {
            FocusTacticalDrone(entityId);
            DTIOSetPreferredAmmoPayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildPreferredAmmoPayload(entityId, itemName, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                DTIOOperationPanelCommandType.SetPreferredAmmo,
                payload);
        }

        /// <summary>
        /// Unlike the other drawer edits, this one focuses the drone first, and only inside the
        /// session guard; the ratio is passed to the presenter unchanged.
        /// </summary>
        internal static void SetTacticalReloadRatio(int entityId, float ratio)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                FocusTacticalDrone(entityId);
                ApplyTacticalDiff(TacticalPresenter.SetReloadRatio(entityId, ratio));
            }
        }

        /// <summary>
        /// Only presenter paging state changes; delta is passed as given.
        /// </summary>
        internal static void ChangeTacticalCargoPage(int entityId, int delta)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ChangeCargoPage(entityId, delta));
            }
        }

        /// <summary>
        /// Sends the transfer built from the presenter's current reload draft, including any ratio
        /// and ammo chosen above.
        /// </summary>
        internal static void RequestTacticalAmmoTransfer(int entityId)
        {
            FocusTacticalDrone(entityId);
            DTIOTransferCompatibleAmmoPayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildReloadPayload(entityId, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                DTIOOperationPanelCommandType.TransferCompatibleAmmo,
                payload);
        }

        /// <summary>
        /// Unloading follows the same build-then-send route as the transfer above.
        /// </summary>
        internal static void RequestTacticalAmmoUnload(int entityId)
        {
            FocusTacticalDrone(entityId);
            DTIOUnloadVirtualAmmoPayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildUnloadPayload(entityId, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                DTIOOperationPanelCommandType.UnloadVirtualAmmo,
                payload);
        }

        /// <summary>
        /// Hands the drone's storage to the router without closing this panel; if the window that
        /// opens counts as a modal or cursor window, the next update closes the panel with reason
        /// external-window.
        /// </summary>
        internal static void OpenTacticalBackpack(int entityId)
        {
            FocusTacticalDrone(entityId);
            EntityPlayerLocal player;
            EntityDrone drone;
            if (TryResolveTacticalDrone(entityId, out player, out drone))
            {
                DTIOLog.OperationPanel(
                    "backpack-handoff",
                    "session=" + activeSessionId.ToString("N")
                    + " target=" + entityId);
                DTIOOperationPanelCommandRouter.OpenDroneStorage(player, drone);
            }
        }

        /// <summary>
        /// Same hand-off pattern as the backpack, using the drone dialog instead.
        /// </summary>
        internal static void OpenTacticalDialog(int entityId)
        {
            FocusTacticalDrone(entityId);
            EntityPlayerLocal player;
            EntityDrone drone;
            if (TryResolveTacticalDrone(entityId, out player, out drone))
            {
                DTIOLog.OperationPanel(
                    "dialog-handoff",
                    "session=" + activeSessionId.ToString("N")
                    + " target=" + entityId);
                DTIOOperationPanelCommandRouter.OpenDroneDialog(player, drone);
            }
        }

        /// <summary>
        /// Returns false when the drone does not resolve to an owned drone in an open tactical
        /// session, or when the utility runtime does not accept the take request.
        /// </summary>
        internal static bool TakeTacticalDrone(int entityId)
        {
            FocusTacticalDrone(entityId);
            EntityPlayerLocal player;
            EntityDrone drone;
            return TryResolveTacticalDrone(entityId, out player, out drone)
                && DTIOTacticalDroneUtilityRuntime.RequestTake(drone, player);
        }

        /// <summary>
        /// Returns the preview state reported by the utility runtime and forces an immediate
        /// tactical rebuild, so the panel reflects the toggle without waiting for the refresh
        /// interval.
        /// </summary>
        internal static bool ToggleTacticalAttackRangePreview(int entityId)
        {
            FocusTacticalDrone(entityId);
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone))
            {
                return false;
            }

            bool visible = DTIOTacticalDroneUtilityRuntime.ToggleAttackRangePreview(drone, player);
            nextRefreshAt = 0f;
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                RefreshTacticalSnapshot(true);
            }

            return visible;
        }

        /// <summary>
        /// Reports false whenever the drone cannot be resolved, so it is false for every drone
        /// while no tactical session is open.
        /// </summary>
        internal static bool IsTacticalAttackRangePreviewVisible(int entityId)
        {
            EntityPlayerLocal player;
            EntityDrone drone;
            return TryResolveTacticalDrone(entityId, out player, out drone)
                && DTIOTacticalDroneUtilityRuntime.IsAttackRangePreviewVisible(drone);
        }

        /// <summary>
        /// As with power cores, the command type comes from the payload, since the presenter picks
        /// the module command from item, quality and slot.
        /// </summary>
        internal static void RequestTacticalModuleChange(int entityId, string itemName, int quality, int slotIndex)
        {
            FocusTacticalDrone(entityId);
            DTIODroneModulePayload payload;
            long authorityRevision;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TryResolveTacticalDrone(entityId, out player, out drone)
                || !TacticalPresenter.TryBuildModulePayload(entityId, itemName, quality, slotIndex, out payload, out authorityRevision))
            {
                return;
            }

            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                authorityRevision,
                payload.CommandType,
                payload);
        }

        /// <summary>
        /// Keeps the drone's current avatar and colors from the snapshot, so only the name changes.
        /// </summary>
        internal static void RequestTacticalRename(int entityId, string proposedName)
        {
            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot != null
                ? lastTacticalSnapshot.FindDrone(entityId)
                : null;
            if (drone == null)
            {
                return;
            }

            RequestTacticalIdentity(
                entityId,
                proposedName,
                drone.AvatarId,
                drone.AvatarColorRgb,
                drone.NameColorRgb);
        }

        /// <summary>
        /// Identity changes skip the intent pipeline and go straight to the rename runtime. They
        /// need an online drone with the Rename capability that resolves to the local player;
        /// clearing nextRefreshAt makes the next tick rebuild and pick up the new identity.
        /// </summary>
        internal static void RequestTacticalIdentity(int entityId, string proposedName, int avatarId, int avatarColorRgb, int nameColorRgb)
        {
            FocusTacticalDrone(entityId);
            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot != null
                ? lastTacticalSnapshot.FindDrone(entityId)
                : null;
            EntityPlayerLocal player;
            EntityDrone targetDrone;
            if (drone == null
                || !drone.Online
                || (drone.Capabilities & DTIODronePanelCapability.Rename) == 0
                || !TryResolveTacticalDrone(entityId, out player, out targetDrone))
            {
                return;
            }

            DTIOLog.OperationPanel(
                "identity",
                "session=" + activeSessionId.ToString("N")
                + " target=" + entityId
                + " route=inline-card-avatar-editor"
                + " avatar=" + avatarId
                + " avatarColor=" + avatarColorRgb
                + " nameColor=" + nameColorRgb);
            DTIODroneRenameRuntime.RequestIdentity(targetDrone, player, proposedName, avatarId, avatarColorRgb, nameColorRgb);
            nextRefreshAt = 0f;
        }

        /// <summary>
        /// Flips the value shown in the snapshot for the focused auto-loot drone: if it currently
        /// shows enabled, a disable command is sent, and the other way round.
        /// </summary>
        internal static void ToggleTacticalAutoLootProtocol()
        {
            if (!isOpen || activeSurface != PanelSurface.Tactical
                || lastTacticalSnapshot == null
                || !TacticalPresenter.CanIssueAutoLootCommand())
            {
                return;
            }

            DTIOTacticalDroneSnapshot focusedDrone;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TacticalPresenter.TryGetFocusedAutoLootTarget(out focusedDrone)
                || !TryResolveTacticalDrone(focusedDrone.EntityId, out player, out drone))
            {
                return;
            }

            bool enabled = !focusedDrone.AutoLootEnabled;
            DTIOLog.OperationPanel(
                "focused-rule-command",
                "session=" + activeSessionId.ToString("N")
                + " target=" + focusedDrone.EntityId
                + " command=" + DTIOOperationPanelCommandType.SetAutoLootEnabled
                + " enabled=" + enabled);
            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                focusedDrone.AuthorityStamp.AuthorityRevision,
                DTIOOperationPanelCommandType.SetAutoLootEnabled,
                new DTIOSetAutoLootEnabledPayload(enabled));
        }

        /// <summary>
        /// Cycles from the focused drone's current mode to the one GetNextMode returns, then reuses
        /// SetTacticalAutoLootMode and its checks.
        /// </summary>
        internal static void ToggleTacticalAutoLootMode()
        {
            if (!isOpen
                || activeSurface != PanelSurface.Tactical
                || lastTacticalSnapshot == null)
            {
                return;
            }

            DTIOTacticalDroneSnapshot target;
            if (!TacticalPresenter.TryGetFocusedAutoLootTarget(out target)
                || (target.Capabilities & DTIODronePanelCapability.AutoLoot) == 0)
            {
                return;
            }

            SetTacticalAutoLootMode(DTIODroneAutoLootRuntime.GetNextMode(target.AutoLootMode));
        }

        /// <summary>
        /// Accepts only Conservative, Invasive and Spoils; any other value is ignored. The mode
        /// goes straight to the auto-loot runtime rather than as an intent, and the next tick
        /// rebuilds to show it.
        /// </summary>
        internal static void SetTacticalAutoLootMode(DTIODroneAutoLootMode mode)
        {
            if (!isOpen || activeSurface != PanelSurface.Tactical || lastTacticalSnapshot == null
                || (mode != DTIODroneAutoLootMode.Conservative && mode != DTIODroneAutoLootMode.Invasive && mode != DTIODroneAutoLootMode.Spoils))
            {
                return;
            }

            DTIOTacticalDroneSnapshot target;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TacticalPresenter.TryGetFocusedAutoLootTarget(out target)
                || (target.Capabilities & DTIODronePanelCapability.AutoLoot) == 0
                || !TryResolveTacticalDrone(target.EntityId, out player, out drone))
            {
                return;
            }

            DTIODroneAutoLootRuntime.RequestMode(drone, player, mode);
            nextRefreshAt = 0f;
            DTIOLog.OperationPanel("focused-loot-mode", "session=" + activeSessionId.ToString("N")
                + " target=" + target.EntityId + " mode=" + mode);
        }

        /// <summary>
        /// Category, default and item toggles edit only the presenter's rule draft;
        /// ApplyTacticalAutoLootRules sends that draft.
        /// </summary>
        internal static void ToggleTacticalAutoLootCategory(string token)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ToggleAutoLootCategory(token));
            }
        }

        internal static void ToggleTacticalAutoLootDefault()
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ToggleAutoLootDefault());
            }
        }

        internal static void ToggleTacticalAutoLootItem(string itemName, bool blacklist)
        {
            if (isOpen && activeSurface == PanelSurface.Tactical)
            {
                ApplyTacticalDiff(TacticalPresenter.ToggleAutoLootItem(itemName, blacklist));
            }
        }

        /// <summary>
        /// Searches every category, keeps at most the first 24 matches as pairs of internal name
        /// and display name, hands them to the presenter and logs the count; 30 matches show 24.
        /// </summary>
        internal static void SearchTacticalAutoLoot(string query)
        {
            if (!isOpen || activeSurface != PanelSurface.Tactical || activeUi == null)
            {
                return;
            }

            TacticalSearchItems.Clear();
            TacticalSearchResults.Clear();
            DTIODroneAutoLootRuntime.SearchItems(query, "cat:all", activeUi.xui, TacticalSearchItems);
            for (int i = 0; i < TacticalSearchItems.Count && i < 24; i++)
            {
                ItemClass item = TacticalSearchItems[i];
                TacticalSearchResults.Add(new KeyValuePair<string, string>(item.GetItemName(),
                    DTIODroneAutoLootRuntime.GetItemDisplayName(item.GetItemName())));
            }
            ApplyTacticalDiff(TacticalPresenter.SetAutoLootSearch(query, TacticalSearchResults));
            DTIOLog.OperationPanel("rule-search", "session=" + activeSessionId.ToString("N")
                + " query=" + (query ?? string.Empty) + " results=" + TacticalSearchResults.Count);
        }

        /// <summary>
        /// Sends the whole rule draft as one ApplyLootRuleSet command for the focused auto-loot
        /// drone, using that drone's revision from the snapshot.
        /// </summary>
        internal static void ApplyTacticalAutoLootRules()
        {
            if (!isOpen || activeSurface != PanelSurface.Tactical || !TacticalPresenter.CanIssueAutoLootCommand())
            {
                return;
            }

            DTIOTacticalDroneSnapshot focusedDrone;
            EntityPlayerLocal player;
            EntityDrone drone;
            if (!TacticalPresenter.TryGetFocusedAutoLootTarget(out focusedDrone)
                || !TryResolveTacticalDrone(focusedDrone.EntityId, out player, out drone))
            {
                return;
            }

            DTIOLog.OperationPanel(
                "focused-rule-command",
                "session=" + activeSessionId.ToString("N")
                + " target=" + focusedDrone.EntityId
                + " command=" + DTIOOperationPanelCommandType.ApplyLootRuleSet);
            SendTacticalCommand(
                player,
                drone,
                Guid.Empty,
                focusedDrone.AuthorityStamp.AuthorityRevision,
                DTIOOperationPanelCommandType.ApplyLootRuleSet,
                new DTIOApplyLootRuleSetPayload(TacticalPresenter.GetAutoLootRuleDraft()));
        }

        /// <summary>
        /// Both out values are filled even when the result is false. True only during an open
        /// tactical session when the local player exists and the world entity is a drone owned by
        /// that player.
        /// </summary>
        private static bool TryResolveTacticalDrone(int entityId, out EntityPlayerLocal player, out EntityDrone drone)
        {
            player = activeUi != null ? activeUi.entityPlayer : null;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            drone = world != null ? world.GetEntity(entityId) as EntityDrone : null;
            return isOpen
                && activeSurface == PanelSurface.Tactical
                && player != null
                && drone != null
                && drone.belongsToPlayerId(player.entityId);
        }

        /// <summary>
        /// Queues the first-deploy power prompt for a drone of the primary player whose virtual
        /// store can be read, whose prompt is not yet acknowledged and whose power cores are all
        /// empty. Two empty cores count 0 occupied, so the prompt is queued; a single filled core
        /// stops it.
        /// </summary>
        public static void NotifyDroneDeploymentState(EntityDrone drone)
        {
            if (GameManager.IsDedicatedServer || drone == null || drone.OriginalItemValue == null)
            {
                return;
            }

            DTIOVirtualStoreSnapshot store;
            if (!DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out store)
                || store.StartupPromptAcknowledged)
            {
                return;
            }

            int occupiedCores = 0;
            for (int i = 0; i < store.PowerCores.Count; i++)
            {
                if (!store.PowerCores[i].Empty)
                {
                    occupiedCores++;
                }
            }
            if (occupiedCores > 0)
            {
                return;
            }

            EntityPlayerLocal player = GameManager.Instance != null
                && GameManager.Instance.World != null
                ? GameManager.Instance.World.GetPrimaryPlayer()
                : default(EntityPlayerLocal);
            if (player == null || !drone.belongsToPlayerId(player.entityId))
            {
                return;
            }

            // Set before RequestTacticalPanelOpen, whose Close leaves this field alone, so the
            // deferred open can still show the startup drawer.
            pendingStartupDrawerDroneId = drone.entityId;
            RequestTacticalPanelOpen(player, drone.entityId, "first-deploy-no-core");
            DTIOLog.OperationPanel(
                "startup-prompt",
                "target=" + drone.entityId + " action=queued-power-window");
        }

        /// <summary>
        /// A drone whose snapshot shows a battery counts as completed, and its prompt is
        /// acknowledged before Close, since sending needs an open session. Otherwise the drone is
        /// taken back, using the resolution worked out before closing because it fails once the
        /// session is gone.
        /// </summary>
        internal static void ExitTacticalStartup(int entityId)
        {
            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot != null
                ? lastTacticalSnapshot.FindDrone(entityId)
                : null;
            EntityPlayerLocal player;
            EntityDrone targetDrone;
            bool resolved = TryResolveTacticalDrone(entityId, out player, out targetDrone);
            bool completed = drone != null && drone.BatteryCount > 0;
            if (completed)
            {
                RequestStartupPromptAcknowledgement(entityId);
            }

            pendingStartupDrawerDroneId = -1;
            Close(completed ? "startup-complete-exit" : "startup-rollback-exit");
            if (!completed && resolved)
            {
                DTIODroneQuickRadialRuntime.RequestTake(targetDrone, player, "startup-no-core-rollback");
            }
        }

        /// <summary>
        /// Sent only when the snapshot drone exists, its stamp allows revision-checked commands,
        /// and it resolves to an owned drone in the open tactical session.
        /// </summary>
        private static void RequestStartupPromptAcknowledgement(int entityId)
        {
            DTIOTacticalDroneSnapshot drone = lastTacticalSnapshot != null
                ? lastTacticalSnapshot.FindDrone(entityId)
                : null;
            EntityPlayerLocal player;
            EntityDrone targetDrone;
            if (drone == null
                || !drone.AuthorityStamp.CanIssueRevisionCheckedCommand
                || !TryResolveTacticalDrone(entityId, out player, out targetDrone))
            {
                return;
            }

            DTIOEmptyOperationPanelPayload payload = new DTIOEmptyOperationPanelPayload(
                DTIOOperationPanelCommandType.AcknowledgeStartupPrompt);
            SendTacticalCommand(
                player,
                targetDrone,
                Guid.Empty,
                drone.AuthorityStamp.AuthorityRevision,
                DTIOOperationPanelCommandType.AcknowledgeStartupPrompt,
                payload);
        }

        /// <summary>
        /// Shared send path for tactical commands: it builds the intent with the next client
        /// sequence, lets diagnostics accept or reject it, marks it pending in the presenter and
        /// routes it. A routing failure becomes a queued ServerError result with the drone's
        /// snapshot stamp, or a default stamp when the snapshot has no such drone.
        /// </summary>
        private static void SendTacticalCommand(
            EntityPlayerLocal player,
            EntityDrone drone,
            Guid batchId,
            long authorityRevision,
            DTIOOperationPanelCommandType commandType,
            IDTIOOperationPanelIntentPayload payload)
        {
            tacticalClientSequence++;
            DTIOOperationPanelIntent intent = new DTIOOperationPanelIntent(
                Guid.NewGuid(),
                batchId,
                activeSessionId,
                tacticalClientSequence,
                drone.entityId,
                player.entityId,
                authorityRevision,
                commandType,
                payload);
            if (!DTIOOperationPanelDiagnostics.TryRecordIntent(intent))
            {
                return;
            }

            ApplyTacticalDiff(TacticalPresenter.BeginServiceCommand(intent, UnityEngine.Time.unscaledTime));
            if (!DTIOOperationPanelCommandRouter.ExecuteTacticalCommand(player, drone, intent))
            {
                QueueCommandResult(new DTIOOperationPanelResult(
                    intent.OperationId,
                    intent.BatchId,
                    intent.TargetEntityId,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalCommandServerError",
                    drone != null
                        && lastTacticalSnapshot != null
                        && lastTacticalSnapshot.FindDrone(drone.entityId) != null
                        ? lastTacticalSnapshot.FindDrone(drone.entityId).AuthorityStamp
                        : default(DTIOOperationPanelAuthorityStamp)));
            }
        }

        /// <summary>
        /// Order matters: queued results are drained even while closed, and a pending open is tried
        /// only while closed. An open session then gets its presenter tick and close checks, first
        /// cancel input, then console, then player, then external windows; input ownership is
        /// restored only while the session is still open, and last comes the throttled refresh,
        /// where a failed rebuild closes with reason target-invalid.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            DrainCommandResults();
            if (!isOpen && pendingTacticalOpen)
            {
                TryOpenPendingTacticalPanel();
            }

            if (!isOpen)
            {
                return;
            }

            if (activeSurface == PanelSurface.Tactical)
            {
                // Tick gets the diagnostics RecordResult method as a callback, so results the
                // presenter produces while ticking are recorded like queued ones.
                ApplyTacticalDiff(TacticalPresenter.Tick(
                    UnityEngine.Time.unscaledTime,
                    DTIOOperationPanelDiagnostics.RecordResult));
            }
            if (ShouldCloseFromInput())
            {
                Close("input-cancel");
                return;
            }

            if (GUIWindowConsole.IsOpen())
            {
                Close("console-open");
                return;
            }

            if (activeUi == null || activeUi.entityPlayer == null || activeUi.entityPlayer.IsDead())
            {
                Close("player-unavailable");
                return;
            }

            if (activeUi.windowManager != null)
            {
                if (activeUi.windowManager.IsModalWindowOpen()
                    || activeUi.windowManager.IsCursorWindowOpen())
                {
                    Close("external-window");
                    return;
                }
            }

            MaintainInputOwnership();
            // With a tick at 5.00 the next rebuild is due at 5.10, and ticks in between skip the
            // rebuild.
            if (UnityEngine.Time.unscaledTime >= nextRefreshAt)
            {
                nextRefreshAt = UnityEngine.Time.unscaledTime + RefreshInterval;
                if (!(activeSurface == PanelSurface.Tactical ? RefreshTacticalSnapshot(false) : RefreshSnapshot(false)))
                {
                    Close("target-invalid");
                }
            }
        }

        /// <summary>
        /// Drops the request once it expires, when no world exists, or when the stored player id no
        /// longer resolves to a living local player. Otherwise it tries to open and keeps the
        /// request for later frames if that fails.
        /// </summary>
        private static void TryOpenPendingTacticalPanel()
        {
            if (!pendingTacticalOpen)
            {
                return;
            }
            if (UnityEngine.Time.unscaledTime > pendingTacticalOpenExpiresAt
                || GameManager.Instance == null
                || GameManager.Instance.World == null)
            {
                ClearPendingTacticalOpen();
                return;
            }

            EntityPlayerLocal player = GameManager.Instance.World.GetEntity(pendingTacticalPlayerId)
                as EntityPlayerLocal;
            if (player == null || player.IsDead())
            {
                ClearPendingTacticalOpen();
                return;
            }

            OpenTacticalPanel(player, pendingTacticalDroneId);
        }

        private static void ClearPendingTacticalOpen()
        {
            pendingTacticalOpen = false;
            pendingTacticalPlayerId = -1;
            pendingTacticalDroneId = -1;
            pendingTacticalOpenExpiresAt = 0f;
        }

        /// <summary>
        /// Results can come from the two runtime events or from local send failures; null results
        /// are ignored.
        /// </summary>
        private static void QueueCommandResult(DTIOOperationPanelResult result)
        {
            if (result == null)
            {
                return;
            }

            lock (CommandResultSync)
            {
                CommandResults.Enqueue(result);
            }
        }

        /// <summary>
        /// Takes one result per pass under the lock and handles it outside the lock. Every result
        /// goes to diagnostics, and emergency-recovery keys show a tooltip even with the panel
        /// closed. In an open tactical session the result goes to both the policy and service
        /// handlers and forces a rebuild on the next tick.
        /// </summary>
        private static void DrainCommandResults()
        {
            while (true)
            {
                DTIOOperationPanelResult result;
                lock (CommandResultSync)
                {
                    if (CommandResults.Count == 0)
                    {
                        break;
                    }
                    result = CommandResults.Dequeue();
                }

                DTIOOperationPanelDiagnostics.RecordResult(result);
                if (!string.IsNullOrEmpty(result.LocalizedReasonKey)
                    && result.LocalizedReasonKey.StartsWith("dtioTacticalEmergency", StringComparison.Ordinal)
                    && activeUi != null
                    && activeUi.entityPlayer != null)
                {
                    GameManager.ShowTooltip(
                        activeUi.entityPlayer,
                        DTIOLocalization.Get(result.LocalizedReasonKey));
                }
                if (isOpen)
                {
                    if (activeSurface == PanelSurface.Tactical)
                    {
                        ApplyTacticalDiff(TacticalPresenter.ApplyPolicyResult(result, UnityEngine.Time.unscaledTime));
                        ApplyTacticalDiff(TacticalPresenter.ApplyServiceResult(result, UnityEngine.Time.unscaledTime));
                        nextRefreshAt = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the tactical state for the active player; a build failure returns false, and the
        /// update tick then closes the panel. An unforced build with unchanged content is recorded
        /// and otherwise ignored. A changed one is stored and presented, and a queued startup
        /// drawer is hidden if its drone has left the snapshot or completed once that drone shows a
        /// battery.
        /// </summary>
        private static bool RefreshTacticalSnapshot(bool force)
        {
            EntityPlayerLocal player = activeUi != null ? activeUi.entityPlayer : null;
            tacticalProjectionSequence++;
            string failureReason;
            DTIOTacticalPanelSnapshot nextSnapshot;
            if (!DTIOTacticalPanelStateProvider.TryBuild(
                    player,
                    tacticalProjectionSequence,
                    out nextSnapshot,
                    out failureReason))
            {
                return false;
            }

            // Forced builds always count as changed, so opening and preview toggles always
            // present.
            bool contentEqual = !force
                && lastTacticalSnapshot != null
                && lastTacticalSnapshot.ContentEquals(nextSnapshot);
            DTIOOperationPanelDiagnostics.RecordSnapshotBuild(activeSessionId, contentEqual);
            if (contentEqual)
            {
                return true;
            }

            lastTacticalSnapshot = nextSnapshot;
            ApplyTacticalDiff(TacticalPresenter.Present(nextSnapshot, force));
            if (pendingStartupDrawerDroneId >= 0)
            {
                DTIOTacticalDroneSnapshot startupDrone = nextSnapshot.FindDrone(pendingStartupDrawerDroneId);
                if (startupDrone == null)
                {
                    DTIOTacticalPanelUnityView.HideStartup();
                    pendingStartupDrawerDroneId = -1;
                }
                else if (startupDrone.BatteryCount > 0)
                {
                    int resolvedEntityId = pendingStartupDrawerDroneId;
                    RequestStartupPromptAcknowledgement(resolvedEntityId);
                    DTIOTacticalPanelUnityView.CompleteStartup(resolvedEntityId);
                    pendingStartupDrawerDroneId = -1;
                }
            }
            return true;
        }

        /// <summary>
        /// Diffs without changes are dropped, so neither the view nor diagnostics see empty
        /// updates.
        /// </summary>
        private static void ApplyTacticalDiff(DTIOTacticalPanelRenderDiff diff)
        {
            if (!diff.HasChanges)
            {
                return;
            }
            DTIOTacticalPanelUnityView.Apply(diff);
            DTIOOperationPanelDiagnostics.RecordRenderCommit(activeSessionId, diff.ChangedComponents);
        }

        /// <summary>
        /// The first build uses the current revision. When an unforced build finds changed content,
        /// the revision is raised and the snapshot rebuilt, so the stored snapshot carries the new
        /// number: at revision 3 a change gives a stored snapshot at revision 4. Forced builds
        /// store what they built without raising it.
        /// </summary>
        private static bool RefreshSnapshot(bool force)
        {
            string failureReason;
            DTIOOperationPanelSnapshot nextSnapshot;
            if (!DTIOOperationPanelStateProvider.TryBuild(activeTarget, revision, out nextSnapshot, out failureReason))
            {
                return false;
            }

            // The short-circuit means ContentEquals is not called on forced builds, including the
            // first build of a session.
            bool contentEqual = !force && lastSnapshot.ContentEquals(nextSnapshot);
            DTIOOperationPanelDiagnostics.RecordSnapshotBuild(activeSessionId, contentEqual);
            if (contentEqual)
            {
                return true;
            }

            if (!force)
            {
                revision++;
                if (!DTIOOperationPanelStateProvider.TryBuild(activeTarget, revision, out nextSnapshot, out failureReason))
                {
                    return false;
                }
            }
            lastSnapshot = nextSnapshot;
            DTIOOperationPanelUnityView.SetData(DTIOOperationPanelViewModel.FromSnapshot(nextSnapshot));
            DTIOOperationPanelDiagnostics.RecordRenderCommit(activeSessionId, 1);
            return true;
        }

        /// <summary>
        /// Escape, GUI Cancel or Back count as cancel, and Tab closes too. On the tactical surface
        /// a cancel first tries to dismiss a transient editor; if one was dismissed the panel stays
        /// open. Tab is never offered to the editor.
        /// </summary>
        private static bool ShouldCloseFromInput()
        {
            bool cancel = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape)
                || (activeGuiActions != null
                    && ((activeGuiActions.Cancel != null && activeGuiActions.Cancel.WasPressed)
                        || (activeGuiActions.BackButton != null && activeGuiActions.BackButton.WasPressed)));
            if (!(cancel || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab)))
            {
                return false;
            }
            if (cancel && activeSurface == PanelSurface.Tactical
                && DTIOTacticalPanelUnityView.TryCancelTransientEditor())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses when any required UI piece is missing, a modal or cursor window is open, or the
        /// cursor override is already on, which also holds while a panel session owns it.
        /// </summary>
        private static bool CanOpenUi(LocalPlayerUI ui)
        {
            GameManager gameManager = GameManager.Instance;
            return ui != null
                && ui.playerInput != null
                && ui.ActionSetManager != null
                && gameManager != null
                && ui.windowManager != null
                && !ui.windowManager.IsModalWindowOpen()
                && !ui.windowManager.IsCursorWindowOpen()
                && !gameManager.GetCursorEnabledOverride();
        }

        /// <summary>
        /// Sets activeUi first, builds the panel action set on first use from this UI's player
        /// input, pushes it, saves and unlocks the cursor, enables the cursor override and hides
        /// the crosshair. Each owns flag is set right after its change, so on an exception
        /// ReleaseInputOwnership undoes only the steps that had run.
        /// </summary>
        private static bool AcquireInputOwnership(LocalPlayerUI ui)
        {
            GameManager gameManager = GameManager.Instance;
            if (ui == null || gameManager == null)
            {
                return false;
            }

            activeUi = ui;
            if (panelGuiActions == null)
            {
                panelGuiActions = new PlayerActionsGUI();
                panelGuiActions.UserData = new PlayerActionData.ActionSetUserData(
                    ui.playerInput,
                    ui.playerInput.VehicleActions,
                    ui.playerInput.GUIActions,
                    ui.playerInput.PermanentActions);
                panelGuiActions.Enabled = false;
            }

            activeGuiActions = panelGuiActions;
            if (activeGuiActions == null)
            {
                ClearSessionState();
                return false;
            }

            try
            {
                ui.ActionSetManager.Push(activeGuiActions);
                ownsGuiActionSet = true;

                CursorControllerAbs cursor = ui.CursorController;
                if (cursor != null)
                {
                    // Saved before changing the cursor so release can restore the exact prior
                    // hidden and locked states.
                    previousCursorHidden = cursor.GetCursorHidden();
                    previousCursorLocked = cursor.Locked;
                    cursor.Locked = false;
                    cursor.SetCursorHidden(false);
                }

                gameManager.SetCursorEnabledOverride(true, true);
                ownsCursorOverride = true;
                SoftCursor.SetCursorVisible(true);
                activeHud = ui.GetComponentInChildren<NGuiWdwInGameHUD>(true);
                if (activeHud != null)
                {
                    // The crosshair is only tracked when a HUD component is found;
                    // ownsCrosshairVisibility stays false otherwise.
                    previousCrosshairVisible = activeHud.showCrosshair;
                    activeHud.showCrosshair = false;
                    ownsCrosshairVisibility = true;
                }
                DTIOLog.OperationPanel(
                    "cursor-ownership",
                    "action=acquire"
                    + " player=" + ui.entityPlayer.entityId
                    + " override=" + gameManager.GetCursorEnabledOverride()
                    + " hidden=" + (cursor != null && cursor.GetCursorHidden())
                    + " locked=" + (cursor != null && cursor.Locked)
                    + " crosshair=" + (activeHud != null && activeHud.showCrosshair));
                return true;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Operation panel input acquisition failed error=" + ex.Message);
                ReleaseInputOwnership();
                ClearSessionState();
                return false;
            }
        }

        /// <summary>
        /// Runs each tick while the session owns the cursor override. It looks for six kinds of
        /// drift: override missing, controller cursor hidden or locked, Unity cursor hidden under
        /// keyboard input, Unity cursor locked, and the crosshair shown again. If any is found it
        /// reapplies the panel's cursor state and logs at most once every two seconds with a
        /// running correction count.
        /// </summary>
        private static void MaintainInputOwnership()
        {
            if (!isOpen || !ownsCursorOverride || activeUi == null)
            {
                return;
            }

            GameManager gameManager = GameManager.Instance;
            CursorControllerAbs cursor = activeUi.CursorController;
            bool missingOverride = gameManager != null && !gameManager.GetCursorEnabledOverride();
            bool cursorHidden = cursor != null && cursor.GetCursorHidden();
            bool cursorLocked = cursor != null && cursor.Locked;
            bool unityHidden = Platform.PlatformManager.NativePlatform.Input.CurrentInputStyle == Platform.PlayerInputManager.InputStyle.Keyboard
                && !UnityEngine.Cursor.visible;
            bool unityLocked = UnityEngine.Cursor.lockState == UnityEngine.CursorLockMode.Locked;
            bool forcedHudVisible = ownsCrosshairVisibility
                && activeHud != null
                && activeHud.showCrosshair;
            if (!missingOverride && !cursorHidden && !cursorLocked && !unityHidden && !unityLocked && !forcedHudVisible)
            {
                return;
            }

            if (missingOverride)
            {
                gameManager.SetCursorEnabledOverride(true, true);
            }
            if (cursor != null)
            {
                cursor.Locked = false;
                cursor.SetCursorHidden(false);
            }
            SoftCursor.SetCursorVisible(true);
            if (forcedHudVisible)
            {
                activeHud.showCrosshair = false;
            }

            cursorCorrectionCount++;
            if (UnityEngine.Time.unscaledTime >= nextCursorCorrectionLogAt)
            {
                nextCursorCorrectionLogAt = UnityEngine.Time.unscaledTime + 2f;
                DTIOLog.OperationPanel(
                    "cursor-drift",
                    "corrected=" + cursorCorrectionCount
                    + " overrideMissing=" + missingOverride
                    + " hidden=" + cursorHidden
                    + " locked=" + cursorLocked
                    + " unityHidden=" + unityHidden
                    + " unityLocked=" + unityLocked
                    + " crosshair=" + forcedHudVisible
                    + " finalOverride=" + (gameManager != null && gameManager.GetCursorEnabledOverride())
                    + " finalVisible=" + UnityEngine.Cursor.visible
                    + " finalLock=" + UnityEngine.Cursor.lockState);
            }
        }

        /// <summary>
        /// Pops the action set when it is on top, otherwise removes it from wherever it sits in the
        /// stack. The two try blocks keep a failure in action-set removal from skipping the cursor
        /// restore, and every flag and throttle is reset afterwards whether or not the restore
        /// threw.
        /// </summary>
        private static void ReleaseInputOwnership()
        {
            try
            {
                if (ownsGuiActionSet && activeUi != null && activeUi.ActionSetManager != null && activeGuiActions != null)
                {
                    ActionSetManager manager = activeUi.ActionSetManager;
                    if (!manager.Empty && manager.Top == activeGuiActions)
                    {
                        manager.Pop();
                    }
                    else
                    {
                        manager.Remove(activeGuiActions, 0, "DTIOOperationPanel");
                    }
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Operation panel input release failed error=" + ex.Message);
            }
            ownsGuiActionSet = false;

            try
            {
                GameManager gameManager = GameManager.Instance;
                CursorControllerAbs cursor = activeUi != null ? activeUi.CursorController : null;
                // The override is switched off and the saved cursor values are restored only if
                // this session turned them on.
                if (ownsCursorOverride && gameManager != null)
                {
                    gameManager.SetCursorEnabledOverride(false, false);
                }
                if (ownsCursorOverride && cursor != null)
                {
                    cursor.SetCursorHidden(previousCursorHidden);
                    cursor.Locked = previousCursorLocked;
                }
                if (ownsCrosshairVisibility && activeHud != null)
                {
                    activeHud.showCrosshair = previousCrosshairVisible;
                }
                if (ownsCursorOverride)
                {
                    DTIOLog.OperationPanel(
                        "cursor-ownership",
                        "action=release"
                        + " override=" + (gameManager != null && gameManager.GetCursorEnabledOverride())
                        + " hidden=" + (cursor != null && cursor.GetCursorHidden())
                        + " locked=" + (cursor != null && cursor.Locked)
                        + " crosshair=" + (activeHud != null && activeHud.showCrosshair));
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Operation panel cursor release failed error=" + ex.Message);
            }
            ownsCursorOverride = false;
            ownsCrosshairVisibility = false;
            activeHud = null;
            nextCursorCorrectionLogAt = 0f;
            cursorCorrectionCount = 0;
        }

        /// <summary>
        /// Resets per-session fields only: the pending open, the startup drawer id, the result
        /// queue and the reusable panelGuiActions are left alone.
        /// </summary>
        private static void ClearSessionState()
        {
            activeTarget = default(DTIOOperationPanelTarget);
            lastSnapshot = default(DTIOOperationPanelSnapshot);
            lastTacticalSnapshot = null;
            TacticalPresenter.Reset();
            activeUi = null;
            activeGuiActions = null;
            nextRefreshAt = 0f;
            revision = 0;
            activeSessionId = Guid.Empty;
            tacticalProjectionSequence = 0;
            tacticalClientSequence = 0;
            activeSurface = PanelSurface.None;
        }

        /// <summary>
        /// Besides closing, shuts down both views, resets the state provider and drops pending
        /// opens, the queued startup drawer, queued results and diagnostics. Event handlers stay
        /// attached and registered stays true.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Close("world-shutdown");
            DTIOOperationPanelUnityView.Shutdown();
            DTIOTacticalPanelUnityView.Shutdown();
            DTIOTacticalPanelStateProvider.Reset();
            ClearPendingTacticalOpen();
            pendingStartupDrawerDroneId = -1;
            lock (CommandResultSync)
            {
                CommandResults.Clear();
            }
            DTIOOperationPanelDiagnostics.Reset();
        }

        /// <summary>
        /// Same teardown as world shutdown, with its own close reason.
        /// </summary>
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Close("game-shutdown");
            DTIOOperationPanelUnityView.Shutdown();
            DTIOTacticalPanelUnityView.Shutdown();
            DTIOTacticalPanelStateProvider.Reset();
            ClearPendingTacticalOpen();
            pendingStartupDrawerDroneId = -1;
            lock (CommandResultSync)
            {
                CommandResults.Clear();
            }
            DTIOOperationPanelDiagnostics.Reset();
        }
    }
}

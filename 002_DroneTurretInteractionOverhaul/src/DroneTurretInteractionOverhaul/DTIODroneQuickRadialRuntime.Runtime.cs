/*
 * Adds drone entries to the game's radial menus and runs their commands. Register hooks world and
 * game shutdown so the static state here is reset. AddMainMenuEntry and AddQuickActionsEntry
 * append entries only when the local player owns at least one drone. TrySetupDroneEntityData
 * replaces a drone's radial entries and installs HandleDroneRadialCommand and
 * IsDroneRadialStillValid, with a context that carries the drone and player ids. Every command
 * looks the drone up again by id before acting. RosterBuffer is shared scratch space that the
 * methods here empty after use, TacticalEntries tracks icons whose scale is overridden, and the
 * remembered dialog drone ids let dialog actions find their target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// The drone entries of the radial menus. The radial of a drone that the local
    /// player owns is built by DTIO: tactical panel, dialog, storage, rename, auto-loot and
    /// take. The game's main menu radial gets a tactical panel entry, and its quick actions
    /// radial gets a tactical panel entry and a recall of the player's drones. The drone
    /// dialog's actions dtio_drone_rename and dtio_drone_autoloot open their windows.
    /// </summary>
    public static class DTIODroneQuickRadialRuntime
    {
        // Where a recalled drone is placed, relative to its owner's feet and facing.
        public const float RecallForwardOffset = 1.5f;
        public const float RecallSideOffset = 0.75f;
        public const float RecallHeightOffset = 1.2f;

        /// <summary>
        /// Every entry this class creates draws its sprite from this one atlas.
        /// </summary>
        private const string RadialAtlas = "UIAtlas";
        private const string TacticalIconSprite = "dtio_tactical_drone_identity";
        private const string RenameIconSprite = "dtio_icon_avatar_edit";
        private const string AutoLootIconSprite = "dtio_c2_web_icon_search";
        private const string StorageIconSprite = "dtio_c2_web_icon_backpack";
        private const string RecallIconSprite = "dtio_tactical_radar_ring";
        private const string TalkIconSprite = "ui_game_symbol_talk";
        private const string TakeIconSprite = "ui_game_symbol_hand";

        /// <summary>
        /// Command indices for the entries built here; the TryHandle methods match on them, and
        /// IsTacticalCommand groups the three tactical ones.
        /// </summary>
        private const int MainMenuTacticalCommand = 9201;
        private const int QuickTacticalCommand = 9211;
        private const int QuickRecallCommand = 9212;
        private const int EntityTacticalCommand = 9221;
        private const int EntityTalkCommand = 9222;
        private const int EntityStorageCommand = 9223;
        private const int EntityRenameCommand = 9224;
        private const int EntityAutoLootCommand = 9225;
        private const int EntityTakeCommand = 9226;

        // The identity sprite is drawn larger than the game's radial glyphs.
        private const float TacticalIconScale = 0.8f;
        /// <summary>
        /// Scale used while a tactical entry is selected, in place of TacticalIconScale.
        /// </summary>
        private const float TacticalIconSelectedScale = 0.92f;
        /// <summary>
        /// Loaded drones closer than this to the player are not recalled; compared squared, so 6 m
        /// becomes 36.
        /// </summary>
        private const float RecallMinimumDistance = 6f;
        /// <summary>
        /// The drone radial stays valid only while the drone is within this distance; compared
        /// squared as 100.
        /// </summary>
        private const float DroneRadialMaximumDistance = 10f;
        /// <summary>
        /// Only paused owned drones within this radius are considered when the remembered dialog
        /// drone cannot be used.
        /// </summary>
        private const float DialogDroneSearchRadius = 8f;

        /// <summary>The context of a radial that DTIO built for one owned drone.</summary>
        private sealed class DTIODroneRadialContext : XUiC_Radial.RadialContextAbs
        {
            /// <summary>
            /// Ids rather than entity references are kept, so each use looks the drone up again and
            /// a drone that has died or unloaded is caught.
            /// </summary>
            internal readonly int DroneEntityId;
            internal readonly int PlayerEntityId;

            internal DTIODroneRadialContext(int droneEntityId, int playerEntityId)
            {
                DroneEntityId = droneEntityId;
                PlayerEntityId = playerEntityId;
            }
        }

        /// <summary>
        /// Scratch list filled by CollectOwnedDrones; each method here that fills it clears it
        /// before returning.
        /// </summary>
        private static readonly List<DTIODroneRosterEntry> RosterBuffer = new List<DTIODroneRosterEntry>();
        /// <summary>
        /// Tactical entries whose icon scale this class has overridden, kept so
        /// RestoreTacticalIconScales can reset them.
        /// </summary>
        private static readonly List<XUiC_RadialEntry> TacticalEntries = new List<XUiC_RadialEntry>();
        /// <summary>
        /// Guards Register so the shutdown handlers are added once per process.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// -1 means no drone is remembered; these two ids are set and cleared together.
        /// </summary>
        private static int dialogDroneId = -1;
        private static int dialogPlayerEntityId = -1;

        public static void Register()
        {
            // Repeat calls stop here, so handlers are never registered twice.
            if (registered)
            {
                return;
            }

            registered = true;
            // Recall is driven from these radials; its package is registered here.
            DTIODroneRecallRuntime.Register();
            // Both shutdown paths call Clear, so stale ids and entries do not survive into the
            // next world.
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Evidence("quick radial registered entries=main,quick,entity dialogActions="
                + DTIODroneRenameRuntime.RenameDialogActionId + "," + DTIODroneAutoLootRuntime.AutoLootDialogActionId);
        }

        /// <summary>Adds the tactical panel entry to the main menu radial.</summary>
        public static void AddMainMenuEntry(XUiC_Radial radial)
        {
            // ResolvePlayer accepts a null radial and falls back to the primary player, so it runs
            // before the radial null check.
            EntityPlayerLocal player = ResolvePlayer(radial);
            if (radial == null || !CanOfferDroneEntries(player))
            {
                return;
            }

            radial.CreateRadialEntry(MainMenuTacticalCommand, TacticalIconSprite, RadialAtlas, string.Empty, Label("dtioRadialTactical"), false);
            // Passes the radial's current handler, context and validity delegate back through
            // SetCommonData after the entries are added.
            RefreshCommonData(radial);
        }

        /// <summary>Adds the tactical panel and recall entries to the quick actions radial.</summary>
        public static void AddQuickActionsEntry(XUiC_Radial radial, EntityPlayerLocal player)
        {
            // A null player argument falls back to the player behind the radial, or to the primary
            // player.
            if (player == null)
            {
                player = ResolvePlayer(radial);
            }

            if (radial == null || !CanOfferDroneEntries(player))
            {
                return;
            }

            radial.CreateRadialEntry(QuickTacticalCommand, TacticalIconSprite, RadialAtlas, string.Empty, Label("dtioRadialTactical"), false);
            radial.CreateRadialEntry(QuickRecallCommand, RecallIconSprite, RadialAtlas, string.Empty, Label("dtioRadialRecall"), false);
            RefreshCommonData(radial);
        }

        /// <summary>
        /// Returns false for commands that are not its own, so the caller can handle them; returns
        /// true once the command is claimed, even with no player.
        /// </summary>
        public static bool TryHandleMainMenuCommand(XUiC_Radial radial, int commandIndex)
        {
            if (commandIndex != MainMenuTacticalCommand)
            {
                return false;
            }

            EntityPlayerLocal player = ResolvePlayer(radial);
            if (player != null)
            {
                DTIOOperationPanelSessionController.RequestTacticalPanelOpen(player, -1, "radial-main-menu");
            }

            return true;
        }

        public static bool TryHandleQuickCommand(XUiC_Radial radial, int commandIndex)
        {
            if (commandIndex != QuickTacticalCommand && commandIndex != QuickRecallCommand)
            {
                return false;
            }

            EntityPlayerLocal player = ResolvePlayer(radial);
            if (player == null)
            {
                // The command is still claimed without a player, so no other handler runs it.
                return true;
            }

            if (commandIndex == QuickTacticalCommand)
            {
                DTIOOperationPanelSessionController.RequestTacticalPanelOpen(player, -1, "radial-quick-actions");
                return true;
            }

            // The count covers only drones that were actually asked to recall; a zero result shows
            // the none-to-recall tooltip.
            int requested = RecallOwnedDrones(player, "radial-quick-recall");
            if (requested == 0)
            {
                GameManager.ShowTooltip(player, DTIOLocalization.Get("dtioRadialRecallNone"), false, false, 0f);
            }

            return true;
        }

        /// <summary>
        /// Builds the radial of a drone that the focusing local player owns. Returns false,
        /// leaving the game's radial, for any other entity or player.
        /// </summary>
        public static bool TrySetupDroneEntityData(XUiC_Radial radial, Entity entity, EntityAlive entityFocusing)
        {
            EntityDrone drone = entity as EntityDrone;
            EntityPlayerLocal player = entityFocusing as EntityPlayerLocal;
            // Any failed check leaves the game's own radial alone: not a drone, not a local
            // player, runtime off, dead or unloading, owned by someone else, or shut down by
            // damage.
            if (radial == null || drone == null || player == null || !DTIOEnvironment.RuntimeEnabled
                || drone.IsDead() || drone.IsMarkedForUnload()
                || !drone.belongsToPlayerId(player.entityId)
                || DTIODroneBehaviorCoordinator.IsDamageShutdown(drone))
            {
                return false;
            }

            // Remembers this drone so a dialog opened afterwards can find it through
            // ResolveDialogDrone.
            RememberDialogDrone(drone, player);
            // The game's entries are cleared first, so only the entries added below are shown.
            radial.ResetRadialEntries();
            radial.CreateRadialEntry(EntityTacticalCommand, TacticalIconSprite, RadialAtlas, string.Empty, Label("dtioRadialTactical"), true);
            radial.CreateRadialEntry(EntityTalkCommand, TalkIconSprite, RadialAtlas, string.Empty, Label("dtioTacticalOpenDialog"), false);
            radial.CreateRadialEntry(EntityStorageCommand, StorageIconSprite, RadialAtlas, string.Empty, Label("dtioTacticalOpenBackpack"), false);
            radial.CreateRadialEntry(EntityRenameCommand, RenameIconSprite, RadialAtlas, string.Empty, Label("dtioRadialRename"), false);
            // The auto-loot entry is added only when it is unlocked, so the radial has five or six
            // entries.
            if (DTIOArtificialIntelligenceRuntime.IsAutoLootUnlocked(player))
            {
                radial.CreateRadialEntry(EntityAutoLootCommand, AutoLootIconSprite, RadialAtlas, string.Empty, Label("dtioTacticalAutoLootTitle"), false);
            }

            radial.CreateRadialEntry(EntityTakeCommand, TakeIconSprite, RadialAtlas, string.Empty, Label("dtioTacticalTakeDrone"), false);
            // HandleDroneRadialCommand receives the commands, and IsDroneRadialStillValid
            // re-checks the context built from these two ids.
            radial.SetCommonData(
                radial.selectionControllerButton,
                HandleDroneRadialCommand,
                new DTIODroneRadialContext(drone.entityId, player.entityId),
                -1,
                false,
                IsDroneRadialStillValid);
            return true;
        }

        /// <summary>Runs a command of a radial that TrySetupDroneEntityData built.</summary>
        public static bool TryHandleEntityCommand(XUiC_Radial radial, int commandIndex, XUiC_Radial.RadialContextAbs context)
        {
            // Returns false for contexts it did not build, so the game's own radials keep working.
            DTIODroneRadialContext droneContext = context as DTIODroneRadialContext;
            if (droneContext == null)
            {
                return false;
            }

            EntityPlayerLocal player = ResolvePlayer(radial);
            // The drone is found again by id, because it may have died, unloaded or changed owner
            // since the radial opened.
            EntityDrone drone = FindOwnedDrone(droneContext.PlayerEntityId, droneContext.DroneEntityId);
            if (player == null || player.entityId != droneContext.PlayerEntityId || drone == null)
            {
                DTIOLog.Evidence("quick radial command skipped command=" + commandIndex
                    + " drone=" + droneContext.DroneEntityId + " reason=drone-or-owner-unavailable");
                // Returns true so a skipped command is treated as handled rather than passed on to
                // the game.
                return true;
            }

            // The rename and auto-loot windows are opened through this player's UI.
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            switch (commandIndex)
            {
                case EntityTacticalCommand:
                    DTIOOperationPanelSessionController.RequestTacticalPanelOpen(player, drone.entityId, "radial-entity");
                    break;
                case EntityTalkCommand:
                    // Refreshes the remembered drone so dialog actions from this dialog target it.
                    RememberDialogDrone(drone, player);
                    DTIOOperationPanelCommandRouter.OpenDroneDialog(player, drone);
                    break;
                case EntityStorageCommand:
                    DTIOOperationPanelCommandRouter.OpenDroneStorage(player, drone);
                    break;
                case EntityRenameCommand:
                    DTIODroneRenameRuntime.OpenRenameWindow(drone, player, ui);
                    break;
                case EntityAutoLootCommand:
                    DTIODroneAutoLootRuntime.OpenAutoLootWindow(drone, player, ui);
                    break;
                case EntityTakeCommand:
                    RequestTake(drone, player, "radial-entity");
                    break;
                default:
                    // An unknown index returns false, leaving it to other handlers.
                    return false;
            }

            return true;
        }

        /// <summary>Opens the rename or auto-loot window for the drone that the player talks to.</summary>
        public static bool TryHandleDroneDialogAction(DialogActionTrader action, EntityPlayer player)
        {
            // A null action gives a null id, which is compared against the two action ids like any
            // other value.
            string actionId = action != null ? action.ID : null;
            bool rename = actionId == DTIODroneRenameRuntime.RenameDialogActionId;
            bool autoLoot = actionId == DTIODroneAutoLootRuntime.AutoLootDialogActionId;
            if (!rename && !autoLoot)
            {
                return false;
            }

            EntityPlayerLocal localPlayer = player as EntityPlayerLocal;
            LocalPlayerUI ui = localPlayer != null ? LocalPlayerUI.GetUIForPlayer(localPlayer) : null;
            // Uses the remembered drone first, then the nearest paused drone, or null when the
            // player is not local.
            EntityDrone drone = ResolveDialogDrone(localPlayer);
            if (drone == null || ui == null)
            {
                DTIOLog.Evidence("quick radial dialog action skipped action=" + actionId
                    + " player=" + (player != null ? player.entityId : -1) + " reason=no-dialog-drone");
                // The action is still consumed when no drone is found, so nothing else acts on it.
                return true;
            }

            if (rename)
            {
                DTIODroneRenameRuntime.OpenRenameWindow(drone, localPlayer, ui);
            }
            else
            {
                DTIODroneAutoLootRuntime.OpenAutoLootWindow(drone, localPlayer, ui);
            }

            return true;
        }

        /// <summary>Takes an owned drone with an empty bag back into its owner's inventory.</summary>
        public static bool RequestTake(EntityDrone drone, EntityPlayerLocal player, string source)
        {
            // Rejects null, dead, unloading or foreign drones and logs why.
            if (drone == null || player == null || drone.IsDead() || drone.IsMarkedForUnload()
                || !drone.belongsToPlayerId(player.entityId))
            {
                DTIOLog.Evidence("take rejected source=" + (source ?? string.Empty)
                    + " player=" + (player != null ? player.entityId : -1)
                    + " drone=" + (drone != null ? drone.entityId : -1) + " reason=invalid-or-not-owned");
                return false;
            }

            // A pickup already in progress returns false quietly, with no tooltip or log.
            if (drone.isBeingPickedUp)
            {
                return false;
            }

            // A null bag counts as empty; a bag with any item blocks the take and tells the
            // player.
            if (drone.bag != null && !drone.bag.IsEmpty())
            {
                GameManager.ShowTooltip(player, DTIOLocalization.Get("dtioTacticalTakeBlockedCargo"), false, false, 0f);
                DTIOLog.Evidence("take rejected source=" + (source ?? string.Empty)
                    + " player=" + player.entityId + " drone=" + drone.entityId + " reason=bag-not-empty");
                return false;
            }

            // The taken drone leaves the world, so it must not stay the remembered dialog target.
            if (dialogDroneId == drone.entityId)
            {
                ClearDialogDrone();
            }

            // The log line reads isBeingPickedUp after pickup, recording whether the pickup
            // started.
            drone.pickup(player);
            DTIOLog.Evidence("take requested source=" + (source ?? string.Empty)
                + " player=" + player.entityId + " drone=" + drone.entityId
                + " beingPickedUp=" + drone.isBeingPickedUp);
            return true;
        }

        /// <summary>Keeps the drone identity icon at its own size after the radial scales a selection.</summary>
        public static void RestoreTacticalIconScale(XUiC_Radial radial, XUiC_RadialEntry entry, bool selected)
        {
            // Only the three tactical commands get their own scale; other entries keep the
            // radial's scaling.
            if (entry == null || !IsTacticalCommand(entry.CommandIndex))
            {
                return;
            }

            // Tracked once, so RestoreTacticalIconScales can reset the entry later.
            if (!TacticalEntries.Contains(entry))
            {
                TacticalEntries.Add(entry);
            }

            // For example, a selected tactical entry is set to 0.92 and an unselected one to 0.8.
            SetEntryScale(entry, selected ? TacticalIconSelectedScale : TacticalIconScale);
        }

        /// <summary>Puts every known tactical entry back to its unselected size after the radial resets its icons.</summary>
        public static void RestoreTacticalIconScales(XUiC_Radial radial)
        {
            // Walks backwards so RemoveAt does not skip the entry that follows a removed one.
            for (int i = TacticalEntries.Count - 1; i >= 0; i--)
            {
                XUiC_RadialEntry entry = TacticalEntries[i];
                // Null entries are dropped from the list.
                if (entry == null)
                {
                    TacticalEntries.RemoveAt(i);
                    continue;
                }

                // An entry still showing a tactical command goes back to 0.8 and stays tracked.
                if (IsTacticalCommand(entry.CommandIndex))
                {
                    SetEntryScale(entry, TacticalIconScale);
                    continue;
                }

                // The entry now shows a game command: give it back the game's size.
                SetEntryScale(entry, 1f);
                // Dropped so the list keeps only entries that show tactical commands.
                TacticalEntries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adapter matching the radial's handler signature; the bool result of
        /// TryHandleEntityCommand is discarded.
        /// </summary>
        private static void HandleDroneRadialCommand(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            TryHandleEntityCommand(_sender, _commandIndex, _context);
        }

        /// <summary>
        /// Returns false when the context is foreign, the drone is gone or no longer owned, the
        /// player changed or is dead, or the drone is out of range; for example 9 m gives 81, which
        /// is within 100, while 11 m gives 121, which is not.
        /// </summary>
        private static bool IsDroneRadialStillValid(XUiC_Radial _sender, XUiC_Radial.RadialContextAbs _context)
        {
            DTIODroneRadialContext droneContext = _context as DTIODroneRadialContext;
            if (droneContext == null)
            {
                return false;
            }

            EntityDrone drone = FindOwnedDrone(droneContext.PlayerEntityId, droneContext.DroneEntityId);
            EntityPlayerLocal player = ResolvePlayer(_sender);
            return drone != null
                && player != null
                && player.entityId == droneContext.PlayerEntityId
                && !player.IsDead()
                && (drone.position - player.position).sqrMagnitude
                    <= DroneRadialMaximumDistance * DroneRadialMaximumDistance;
        }

        /// <summary>
        /// Requests recall for each owned drone except loaded ones already near the player, and
        /// returns how many were requested.
        /// </summary>
        private static int RecallOwnedDrones(EntityPlayerLocal player, string source)
        {
            DTIODroneRecallRuntime.CollectOwnedDrones(player, RosterBuffer);
            int requested = 0;
            for (int i = 0; i < RosterBuffer.Count; i++)
            {
                DTIODroneRosterEntry entry = RosterBuffer[i];
                // Null roster entries are skipped and not counted.
                if (entry == null)
                {
                    continue;
                }

                // A loaded drone 5 m away gives 25, which is within 36, so it is skipped; unloaded
                // drones are always requested, whatever position is stored for them.
                if (entry.IsLoaded
                    && (entry.Position - player.position).sqrMagnitude <= RecallMinimumDistance * RecallMinimumDistance)
                {
                    continue;
                }

                DTIODroneRecallRuntime.RequestRecall(player, entry.EntityId, source);
                requested++;
            }

            // Logged before the buffer is cleared, so owned is the full roster count.
            DTIOLog.Evidence("quick radial recall player=" + player.entityId
                + " owned=" + RosterBuffer.Count + " requested=" + requested + " source=" + source);
            RosterBuffer.Clear();
            return requested;
        }

        /// <summary>
        /// True only for a living local player with the runtime enabled who owns at least one
        /// drone.
        /// </summary>
        private static bool CanOfferDroneEntries(EntityPlayerLocal player)
        {
            if (player == null || player.IsDead() || !DTIOEnvironment.RuntimeEnabled)
            {
                return false;
            }

            // Only the returned count is used, so the buffer is emptied right away.
            int owned = DTIODroneRecallRuntime.CollectOwnedDrones(player, RosterBuffer);
            RosterBuffer.Clear();
            return owned > 0;
        }

        private static void RefreshCommonData(XUiC_Radial radial)
        {
            radial.SetCommonData(
                radial.selectionControllerButton,
                radial.commandHandler,
                radial.context,
                -1,
                radial.hasSpecialActionPriorToRadialVisibility,
                radial.validCheckDelegate);
        }

        /// <summary>
        /// Finds the drone the player is talking to: the remembered drone if it belongs to this
        /// player and is still valid, otherwise the nearest paused owned drone within range.
        /// </summary>
        private static EntityDrone ResolveDialogDrone(EntityPlayerLocal player)
        {
            if (player == null)
            {
                return null;
            }

            // The remembered id only counts for the player who was remembered with it.
            if (dialogPlayerEntityId == player.entityId)
            {
                EntityDrone remembered = FindOwnedDrone(player.entityId, dialogDroneId);
                if (remembered != null)
                {
                    return remembered;
                }
            }

            // The dialog pauses the drone it was opened on (start-dialog); take the nearest paused one.
            DTIODroneRecallRuntime.CollectOwnedDrones(player, RosterBuffer);
            EntityDrone best = null;
            // Starting at the squared radius of 64 means drones beyond 8 m are never chosen; with
            // <=, a later candidate at an equal distance replaces the earlier one.
            float bestDistanceSq = DialogDroneSearchRadius * DialogDroneSearchRadius;
            for (int i = 0; i < RosterBuffer.Count; i++)
            {
                EntityDrone candidate = RosterBuffer[i] != null ? RosterBuffer[i].Drone : null;
                if (candidate == null || !DTIODroneAutoLootRuntime.IsInteractionPaused(candidate))
                {
                    continue;
                }

                float distanceSq = (candidate.position - player.position).sqrMagnitude;
                if (distanceSq <= bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    best = candidate;
                }
            }

            RosterBuffer.Clear();
            return best;
        }

        /// <summary>
        /// Null arguments store -1, the same value ClearDialogDrone uses.
        /// </summary>
        private static void RememberDialogDrone(EntityDrone drone, EntityPlayerLocal player)
        {
            dialogDroneId = drone != null ? drone.entityId : -1;
            dialogPlayerEntityId = player != null ? player.entityId : -1;
        }

        private static void ClearDialogDrone()
        {
            dialogDroneId = -1;
            dialogPlayerEntityId = -1;
        }

        /// <summary>
        /// Returns the drone only if the world exists, the id is non-negative, and the entity is a
        /// living, loaded drone owned by that player; a -1 sentinel gives null without a lookup.
        /// </summary>
        private static EntityDrone FindOwnedDrone(int playerEntityId, int droneEntityId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || droneEntityId < 0)
            {
                return null;
            }

            EntityDrone drone = world.GetEntity(droneEntityId) as EntityDrone;
            return drone != null
                && !drone.IsDead()
                && !drone.IsMarkedForUnload()
                && drone.belongsToPlayerId(playerEntityId)
                ? drone
                : null;
        }

        /// <summary>
        /// Prefers the player bound to the radial's UI and falls back to the primary local player,
        /// so the result can be null when neither is available.
        /// </summary>
        private static EntityPlayerLocal ResolvePlayer(XUiC_Radial radial)
        {
            EntityPlayerLocal player = radial != null && radial.xui != null && radial.xui.playerUI != null
                ? radial.xui.playerUI.entityPlayer
                : null;
            if (player != null)
            {
                return player;
            }

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            return ui != null ? ui.entityPlayer : null;
        }

        /// <summary>
        /// All three tactical indices count, so the main menu, quick actions and entity entries
        /// share one icon size.
        /// </summary>
        private static bool IsTacticalCommand(int commandIndex)
        {
            return commandIndex == MainMenuTacticalCommand
                || commandIndex == QuickTacticalCommand
                || commandIndex == EntityTacticalCommand;
        }

        /// <summary>
        /// Entries without a view or transform are left unchanged.
        /// </summary>
        private static void SetEntryScale(XUiC_RadialEntry entry, float scale)
        {
            Transform transform = entry.ViewComponent != null ? entry.ViewComponent.UiTransform : null;
            if (transform != null)
            {
                transform.localScale = Vector3.one * scale;
            }
        }

        /// <summary>
        /// Every entry label goes through DTIOLocalization by key.
        /// </summary>
        private static string Label(string key)
        {
            return DTIOLocalization.Get(key);
        }

        /// <summary>
        /// Resets all shared state: scratch buffer, tracked entries and remembered dialog ids.
        /// </summary>
        private static void Clear()
        {
            RosterBuffer.Clear();
            TacticalEntries.Clear();
            ClearDialogDrone();
        }

        /// <summary>
        /// Both shutdown events lead to the same Clear.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { Clear(); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { Clear(); }
    }
}

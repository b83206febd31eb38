/*
 * Harmony patches that add an ammo-storage entry, and for deployed turrets a manage entry, to junk
 * turrets, limit that storage to allowed ammo, and sync turret ammo state from server to clients.
 * Held turret items get a radial entry that opens the held bag. Deployed turrets get activation
 * commands: storage goes through a server lock, where the bag is created and ownership checked,
 * and then opens locally, while manage opens the operation panel. Ammo sync keeps per-entity
 * server and client state: the server publishes snapshots through a custom net package, and
 * clients read them back through ResolveVisualSnapshot until they expire. Register must run first
 * so the package is mapped and both state maps are cleared on world or game shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using GUI_2;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(ItemActionAttack), "SetupRadial")]
    public static class Patch_DTIOTurretAmmoBackpack_SetupRadial
    {
        /// <summary>
        /// Runs after the native radial setup and only adds the entry while the held item is a junk
        /// turret; any other weapon keeps its native radial untouched.
        /// </summary>
        static void Postfix(XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
        {
            if (_xuiRadialWindow == null || _epl == null || _epl.inventory == null || !DTIOTurretRuntime.IsJunkTurretItem(_epl.inventory.holdingItemItemValue))
            {
                return;
            }

            // The radial's handler, context, controller icon, validity delegate, special-action
            // flag and selected ammo index are read before CreateRadialEntry and passed back
            // through SetCommonData, so the new entry is dispatched through the same handler as
            // the native entries.
            var commandHandler = _xuiRadialWindow.commandHandler;
            var context = _xuiRadialWindow.context;
            var controllerIcon = _xuiRadialWindow.selectionControllerButton;
            var validCheckDelegate = _xuiRadialWindow.validCheckDelegate;
            var specialAction = _xuiRadialWindow.hasSpecialActionPriorToRadialVisibility;
            var index = _epl.inventory.holdingItemItemValue.SelectedAmmoTypeIndex;
            _xuiRadialWindow.CreateRadialEntry(DTIOTurretAmmoBackpackRuntime.HeldRadialCommand, "ui_game_symbol_backpack", "UIAtlas", string.Empty, Localization.Get("dtioTurretAmmoBackpackName", false, null), false);
            _xuiRadialWindow.SetCommonData(controllerIcon, commandHandler, context, index, specialAction, validCheckDelegate);
        }
    }

    [HarmonyPatch(typeof(ItemActionAttack), "handleRadialCommand")]
    public static class Patch_DTIOTurretAmmoBackpack_HandleRadialCommand
    {
        /// <summary>
        /// Returning false skips the native handleRadialCommand; any other command index, a missing
        /// sender or player, or a held item that is not a junk turret returns true so native
        /// handling runs.
        /// </summary>
        static bool Prefix(XUiC_Radial _sender, int _commandIndex)
        {
            if (_commandIndex != DTIOTurretAmmoBackpackRuntime.HeldRadialCommand || _sender == null)
            {
                return true;
            }

            // The player comes through the sender's xui and player UI; any missing link gives null
            // and falls back to native handling.
            var player = _sender.xui != null && _sender.xui.playerUI != null ? _sender.xui.playerUI.entityPlayer : null;
            if (player == null || !DTIOTurretRuntime.IsJunkTurretItem(player.inventory.holdingItemItemValue))
            {
                return true;
            }

            DTIOTurretAmmoBackpackRuntime.OpenHeldBackpack(player);
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityTurret), "InitLocalActivationCommands")]
    public static class Patch_DTIOTurretAmmoBackpack_InitActivationCommands
    {
        /// <summary>
        /// The two command ids added here are the ones matched by the UpdateActivationCommands and
        /// OnEntityActivated patches; no commands are added for turrets that are not junk turrets.
        /// </summary>
        static void Postfix(EntityTurret __instance, Action<EntityActivationCommand> _addCallback)
        {
            if (DTIOTurretRuntime.IsJunkTurret(__instance) && _addCallback != null)
            {
                _addCallback(new EntityActivationCommand("dtio_turret_ammo_storage", "backpack", null, null));
                _addCallback(new EntityActivationCommand(DTIOOperationPanelSessionController.ManageCommand, "wrench", null, null));
            }
        }
    }

    [HarmonyPatch(typeof(Entity), "UpdateActivationCommands")]
    public static class Patch_DTIOTurretAmmoBackpack_UpdateActivationCommands
    {
        /// <summary>
        /// Both mod commands are enabled only when the focusing player's entity id equals the
        /// turret's belongsPlayerId or its Owner's entity id.
        /// </summary>
        static void Postfix(Entity __instance, EntityPlayerLocal _playerFocusing, ref bool __result)
        {
            var turret = __instance as EntityTurret;
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || _playerFocusing == null)
            {
                return;
            }

            var commands = turret.GetActivationCommands();
            for (var index = 0; index < commands.Length; index++)
            {
                if (string.Equals(commands[index].commandId, "dtio_turret_ammo_storage", StringComparison.Ordinal) || string.Equals(commands[index].commandId, DTIOOperationPanelSessionController.ManageCommand, StringComparison.Ordinal))
                {
                    // The entry is copied out, changed and written back so the array holds the new
                    // enabled flag even when the element is a value type.
                    var command = commands[index];
                    command.enabled = turret.belongsPlayerId == _playerFocusing.entityId || turret.Owner != null && turret.Owner.entityId == _playerFocusing.entityId;
                    commands[index] = command;
                }
            }
            // The native result is replaced by an OR over every command, native ones included; for
            // example a non-owner whose native commands are all disabled gets false, while an
            // owner gets true from the storage command alone.
            var enabled = false;
            for (var index = 0; index < commands.Length; index++)
            {
                enabled |= commands[index].enabled;
            }
            __result = enabled;
        }
    }

    [HarmonyPatch(typeof(EntityTurret), "OnEntityActivated")]
    public static class Patch_DTIOTurretAmmoBackpack_OnEntityActivated
    {
        /// <summary>
        /// The manage command is handled first, before the junk-turret and ownership checks, and
        /// always skips native activation. Commands other than manage and storage fall through to
        /// native code.
        /// </summary>
        static bool Prefix(EntityTurret __instance, EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            if (string.Equals(_command.commandId, DTIOOperationPanelSessionController.ManageCommand, StringComparison.Ordinal))
            {
                DTIOOperationPanelSessionController.OpenDeployedTurret(__instance, _playerFocusing);
                return false;
            }

            if (!string.Equals(_command.commandId, "dtio_turret_ammo_storage", StringComparison.Ordinal))
            {
                return true;
            }

            // Because && binds tighter than ||, the storage request is dropped when the turret is
            // not a junk turret, there is no player, or the player matches neither belongsPlayerId
            // nor a non-null Owner; returning false then swallows the command without native
            // handling.
            if (!DTIOTurretRuntime.IsJunkTurret(__instance) || _playerFocusing == null ||
                __instance.belongsPlayerId != _playerFocusing.entityId &&
                (__instance.Owner == null || __instance.Owner.entityId != _playerFocusing.entityId))
            {
                return false;
            }

            DTIOTurretAmmoBackpackRuntime.RequestDeployedBackpackLocal(__instance, _playerFocusing);
            return false;
        }
    }

    [HarmonyPatch(typeof(Entity), "CanLockOnServer")]
    public static class Patch_DTIOTurretAmmoBackpack_CanLockOnServer
    {
        /// <summary>
        /// Only lock requests whose context carries the storage command are taken over; all other
        /// locks use native logic. The bag is ensured before the result is set, so a granted lock
        /// has a bag to open, and the lock is granted only to the turret's owner by belongsPlayerId
        /// or Owner.
        /// </summary>
        static bool Prefix(Entity __instance, int _lockingPlayerID, ILockContext _context, ref bool __result)
        {
            var turret = __instance as EntityTurret;
            var lockContext = _context as Entity.EntityLockContext;
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || lockContext == null || !string.Equals(lockContext.Command, "dtio_turret_ammo_storage", StringComparison.Ordinal))
            {
                return true;
            }

            DTIOTurretAmmoBackpackRuntime.EnsureDeployedBag(turret);
            __result = turret.belongsPlayerId == _lockingPlayerID ||
                turret.Owner != null && turret.Owner.entityId == _lockingPlayerID;
            return false;
        }
    }

    [HarmonyPatch(typeof(Entity), "OnLockedLocal")]
    public static class Patch_DTIOTurretAmmoBackpack_OnLockedLocal
    {
        /// <summary>
        /// Handles both success and failure of a storage lock by passing _success on, and skips the
        /// native locked handler for that context only.
        /// </summary>
        static bool Prefix(Entity __instance, bool _success, ILockContext _context)
        {
            var turret = __instance as EntityTurret;
            var lockContext = _context as Entity.EntityLockContext;
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || lockContext == null || !string.Equals(lockContext.Command, "dtio_turret_ammo_storage", StringComparison.Ordinal))
            {
                return true;
            }

            DTIOTurretAmmoBackpackRuntime.OpenDeployedBackpackLocal(turret, lockContext, _success);
            return false;
        }
    }

    [HarmonyPatch(typeof(NetPackageBag), "ProcessPackage")]
    public static class Patch_DTIOTurretAmmoBackpack_NetPackageBag
    {
        /// <summary>
        /// The cast yields null when the entity is missing or not a turret, and that value is
        /// passed on as is after the native bag update has been applied.
        /// </summary>
        static void Postfix(NetPackageBag __instance, World _world)
        {
            if (_world != null)
            {
                DTIOTurretAmmoBackpackRuntime.ApplyServerBagUpdate(_world.GetEntity(__instance.entityId) as EntityTurret);
            }
        }
    }

    [HarmonyPatch(typeof(NetPackageTurretSync), "ProcessPackage")]
    public static class Patch_DTIOTurretAmmoBackpack_NetPackageTurretSync
    {
        /// <summary>
        /// Runs after native turret sync processing so the refresh sees the synced turret values;
        /// as above, a missing or non-turret entity is passed as null.
        /// </summary>
        static void Postfix(NetPackageTurretSync __instance, World _world)
        {
            if (_world != null)
            {
                DTIOTurretAmmoBackpackRuntime.RefreshProjectionAfterTurretSync(_world.GetEntity(__instance.entityId) as EntityTurret);
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemStack), "CanSwap")]
    public static class Patch_DTIOTurretAmmoBackpack_CanSwap
    {
        /// <summary>
        /// Refuses a swap only when the slot belongs to a registered ammo bag and the incoming
        /// stack is non-empty and not allowed ammo; empty stacks and allowed ammo keep native
        /// behaviour.
        /// </summary>
        static bool Prefix(XUiC_ItemStack __instance, ItemStack _stack, ref bool __result)
        {
            var container = __instance != null ? __instance.GetParentByType<XUiC_BagContainer>() : null;
            if (container == null || !DTIOTurretAmmoBackpackRuntime.IsRegisteredAmmoBag(container.Bag) || _stack == null || _stack.IsEmpty() ||
                DTIOTurretAmmoBackpackRuntime.IsAllowedAmmo(_stack.itemValue))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), "AddItem")]
    public static class Patch_DTIOTurretAmmoBackpack_BagContainerAddItem
    {
        /// <summary>
        /// Same rule as CanSwap for direct adds: a non-empty, disallowed stack added to a
        /// registered ammo bag returns false without calling native AddItem.
        /// </summary>
        static bool Prefix(XUiC_BagContainer __instance, ItemStack _itemStack, ref bool __result)
        {
            if (__instance == null || !DTIOTurretAmmoBackpackRuntime.IsRegisteredAmmoBag(__instance.Bag) || _itemStack == null ||
                _itemStack.IsEmpty() || DTIOTurretAmmoBackpackRuntime.IsAllowedAmmo(_itemStack.itemValue))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiM_LootContainer), "StashItems")]
    public static class Patch_DTIOTurretAmmoBackpack_StashItems
    {
        // Temporarily mark disallowed stacks as SwapOnly only while native
        // stashing reads them. Finalizer restores their original lock type.
        static void Prefix(XUiC_ItemStackGrid _srcGrid, IInventory _dstInventory, out List<LockedController> __state)
        {
            // A null state means nothing was changed, which is the case for non-bag destinations,
            // bags that are not registered, or grids with only allowed stacks.
            __state = null;
            var bag = _dstInventory as Bag;
            if (_srcGrid == null || !DTIOTurretAmmoBackpackRuntime.IsRegisteredAmmoBag(bag)) return;
            foreach (var controller in _srcGrid.GetItemStackControllers())
            {
                if (controller != null && controller.ItemStack != null && !controller.ItemStack.IsEmpty() && !DTIOTurretAmmoBackpackRuntime.IsAllowedAmmo(controller.ItemStack.itemValue))
                {
                    if (__state == null) __state = new List<LockedController>();
                    __state.Add(new LockedController(controller, controller.stackLockType));
                    controller.stackLockType = XUiC_ItemStack.StackLockTypes.SwapOnly;
                }
            }
        }

        /// <summary>
        /// A Harmony finalizer runs even when StashItems throws, so the lock types are restored in
        /// every case; returning the caught exception unchanged lets it propagate as before.
        /// </summary>
        static Exception Finalizer(Exception __exception, List<LockedController> __state)
        {
            if (__state != null)
            {
                for (var index = 0; index < __state.Count; index++)
                {
                    if (__state[index].Controller != null)
                    {
                        __state[index].Controller.stackLockType = __state[index].OriginalType;
                    }
                }
            }
            return __exception;
        }

        /// <summary>
        /// Pairs a grid slot with the lock type it had before the prefix changed it.
        /// </summary>
        public sealed class LockedController
        {
            public readonly XUiC_ItemStack Controller;
            public readonly XUiC_ItemStack.StackLockTypes OriginalType;

            public LockedController(XUiC_ItemStack controller, XUiC_ItemStack.StackLockTypes originalType)
            {
                Controller = controller;
                OriginalType = originalType;
            }
        }
    }

    // Server is the only authority; receivers are resolved by range.
    public static class DTIOTurretAmmoSyncRuntime
    {
        /// <summary>
        /// First choice of slot in TryManualAddPackageMapping, used only when it lies inside the
        /// mapping table and that slot is empty.
        /// </summary>
        public const int PreferredPackageId = 32064;
        public const string EvidenceSession = "DTIO-TURRET-AMMO-SYNC-1.1.12-20260716";
        /// <summary>
        /// Key used for the known-package-type table; it matches the package class name.
        /// </summary>
        private const string PackageTypeName = "NetPackageDTIOTurretAmmoSnapshot";
        /// <summary>
        /// Timing constants are in seconds on the same clock as the now argument and Time.time: a
        /// reloading turret is re-sent every 0.5, an idle unchanged one every 1.5, and client
        /// copies older than 3.5 are discarded.
        /// </summary>
        private const float ReloadCorrectionInterval = 0.5f;
        private const float HeartbeatInterval = 1.5f;
        private const float ClientSnapshotTimeout = 3.5f;
        /// <summary>
        /// Passed to SendPackage together with the turret entity id as the range of the broadcast.
        /// </summary>
        private const int SyncRange = 192;
        /// <summary>
        /// Server side: last snapshot sent per turret entity id, used to detect changes and time
        /// resends.
        /// </summary>
        private static readonly Dictionary<int, ServerState> ServerStates = new Dictionary<int, ServerState>();
        /// <summary>
        /// Client side: last snapshot received per turret entity id, with its arrival time for
        /// expiry and progress extrapolation.
        /// </summary>
        private static readonly Dictionary<int, ClientState> ClientStates = new Dictionary<int, ClientState>();
        private static bool registered;
        /// <summary>
        /// Caches a successful package mapping so later checks return at once; it stays false while
        /// the mapping tables are not ready, so registration is retried on later calls.
        /// </summary>
        private static bool registeredNetPackage;

        /// <summary>
        /// Values of the last send plus its time; LastDiagnosticAt is the only mutable field and
        /// throttles logging.
        /// </summary>
        private struct ServerState
        {
            public readonly int Ammo, Capacity, StoredAmmo;
            public readonly bool Reloading;
            public readonly float ReloadProgress, ReloadDuration, LastSentAt;
            public float LastDiagnosticAt;
            public ServerState(int ammo, int capacity, int storedAmmo, bool reloading, float reloadProgress, float reloadDuration, float lastSentAt, float lastDiagnosticAt)
            {
                Ammo = ammo; Capacity = capacity; StoredAmmo = storedAmmo; Reloading = reloading;
                ReloadProgress = reloadProgress; ReloadDuration = reloadDuration; LastSentAt = lastSentAt; LastDiagnosticAt = lastDiagnosticAt;
            }
        }

        /// <summary>
        /// Client copy of a received snapshot; ReceivedAt drives both expiry and reload progress
        /// extrapolation.
        /// </summary>
        private struct ClientState
        {
            public readonly int Ammo, Capacity, StoredAmmo;
            public readonly bool Reloading;
            public readonly float ReloadProgress, ReloadDuration, ReceivedAt;
            public float LastDiagnosticAt;
            public ClientState(int ammo, int capacity, int storedAmmo, bool reloading, float reloadProgress, float reloadDuration, float receivedAt, float lastDiagnosticAt)
            {
                Ammo = ammo; Capacity = capacity; StoredAmmo = storedAmmo; Reloading = reloading;
                ReloadProgress = reloadProgress; ReloadDuration = reloadDuration; ReceivedAt = receivedAt; LastDiagnosticAt = lastDiagnosticAt;
            }
        }

        /// <summary>
        /// Idempotent: the flag ensures the shutdown handlers are registered once however often
        /// this is called.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }
            EnsureNetPackageRegistered();
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
        }

        /// <summary>
        /// A null turret yields a default snapshot. On a client with a fresh snapshot the values
        /// come from the network and reload progress is extrapolated by elapsed time: progress 0.4,
        /// duration 2 and age 0.5 give 0.4 + 0.5 / 2 = 0.65, clamped to 1. A snapshot older than
        /// 3.5 is removed and logged, and the local turret values are used instead.
        /// </summary>
        public static DTIOTurretAmmoSnapshot ResolveVisualSnapshot(EntityTurret turret)
        {
            var snapshot = default(DTIOTurretAmmoSnapshot);
            if (turret == null)
            {
                return snapshot;
            }

            var connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            ClientState clientState;
            if (connectionManager != null && !connectionManager.IsServer && ClientStates.TryGetValue(turret.entityId, out clientState))
            {
                var age = Time.time - clientState.ReceivedAt;
                if (age <= ClientSnapshotTimeout)
                {
                    snapshot.Ammo = clientState.Ammo;
                    snapshot.Capacity = clientState.Capacity;
                    snapshot.StoredAmmo = clientState.StoredAmmo;
                    snapshot.Reloading = clientState.Reloading;
                    snapshot.ReloadDuration = clientState.ReloadDuration;
                    snapshot.ReloadProgress = clientState.Reloading && clientState.ReloadDuration > 0f
                        ? Mathf.Clamp01(clientState.ReloadProgress + age / clientState.ReloadDuration)
                        : 0f;
                    snapshot.NetworkAuthoritative = true;
                    return snapshot;
                }
                ClientStates.Remove(turret.entityId);
                DTIOLog.TurretSync("client-expired", "entity=" + turret.entityId.ToString(CultureInfo.InvariantCulture) + " age=" + age.ToString("0.###", CultureInfo.InvariantCulture));
            }

            snapshot.Ammo = Mathf.Max(0, turret.AmmoCount);
            snapshot.Capacity = DTIOTurretRuntime.GetMagazineSize(turret);
            snapshot.StoredAmmo = DTIOTurretAmmoBackpackRuntime.GetStoredAmmoCount(turret);
            snapshot.Reloading = DTIOTurretAmmoBackpackRuntime.TryGetReloadSnapshot(turret, out snapshot.ReloadProgress, out snapshot.ReloadDuration);
            // Local values count as authoritative only on the server or with no connection
            // manager; a client without a fresh snapshot gets false.
            snapshot.NetworkAuthoritative = connectionManager == null || connectionManager.IsServer;
            return snapshot;
        }

        /// <summary>
        /// Works only on the server once the package is mapped. A send happens on the first call
        /// for a turret, when ammo, capacity, stored ammo or reloading changes, every 0.5 while
        /// reloading, or as a 1.5 heartbeat. Progress and duration alone never trigger a send: for
        /// a reloading turret last sent at 9.6, a call at 10.0 sends nothing and a call at 10.1
        /// sends a correction.
        /// </summary>
        public static void PublishServerSnapshot(EntityTurret turret, float now)
        {
            var connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (turret == null || connectionManager == null || !connectionManager.IsServer || !EnsureNetPackageRegistered())
            {
                return;
            }

            float progress, duration;
            var reloading = DTIOTurretAmmoBackpackRuntime.TryGetReloadSnapshot(turret, out progress, out duration);
            var ammo = Mathf.Max(0, turret.AmmoCount);
            var capacity = DTIOTurretRuntime.GetMagazineSize(turret);
            var storedAmmo = DTIOTurretAmmoBackpackRuntime.GetStoredAmmoCount(turret);
            ServerState state;
            var hasState = ServerStates.TryGetValue(turret.entityId, out state);
            var valueChanged = !hasState || state.Ammo != ammo || state.Capacity != capacity || state.StoredAmmo != storedAmmo || state.Reloading != reloading;
            var durationCorrection = reloading && hasState && now - state.LastSentAt >= ReloadCorrectionInterval;
            var heartbeat = hasState && now - state.LastSentAt >= HeartbeatInterval;
            if (!valueChanged && !durationCorrection && !heartbeat)
            {
                return;
            }

            // The reason is picked in priority order, with initial, then a reload flip, then other
            // value changes, then correction, then heartbeat, and is only used in the log.
            var reason = !hasState ? "initial" : state.Reloading != reloading ? (reloading ? "reload-start" : "reload-stop") : valueChanged ? "value-change" : durationCorrection ? "reload-correction" : "heartbeat";
            var package = NetPackageManager.GetPackage<NetPackageDTIOTurretAmmoSnapshot>().Setup(turret.entityId, ammo, capacity, storedAmmo, reloading, progress, duration);
            connectionManager.SendPackage(package, false, -1, -1, turret.entityId, null, SyncRange, false);
            // The send time is recorded even when no log follows, while the previous
            // LastDiagnosticAt is carried over so the throttle survives the rebuild.
            ServerStates[turret.entityId] = new ServerState(ammo, capacity, storedAmmo, reloading, progress, duration, now, hasState ? state.LastDiagnosticAt : 0f);
            var refreshedState = ServerStates[turret.entityId];
            // Logs on the first send, on a reload flip, or at most every 5 seconds; the struct is
            // re-read, changed and stored back because the dictionary holds copies.
            if (!hasState || state.Reloading != reloading || now - refreshedState.LastDiagnosticAt >= 5f)
            {
                refreshedState.LastDiagnosticAt = now;
                ServerStates[turret.entityId] = refreshedState;
                DTIOLog.TurretSync("server-send", "entity=" + turret.entityId.ToString(CultureInfo.InvariantCulture) + " reason=" + reason + " ammo=" + ammo.ToString(CultureInfo.InvariantCulture) + " stored=" + storedAmmo.ToString(CultureInfo.InvariantCulture) + " reloading=" + reloading.ToString() + " progress=" + progress.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Drops both server and client state so a later entity with the same id starts fresh.
        /// </summary>
        public static void RemoveEntity(int entityId)
        {
            ServerStates.Remove(entityId);
            ClientStates.Remove(entityId);
        }

        /// <summary>
        /// Ignored on the server, including a host that is also a player. Received values are
        /// clamped, with counts and duration floored at 0 and progress limited to 0..1, and stamped
        /// with the local Time.time that ResolveVisualSnapshot measures age from.
        /// </summary>
        internal static void ApplyClientSnapshot(int entityId, int ammo, int capacity, int storedAmmo, bool reloading, float reloadProgress, float reloadDuration)
        {
            var connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer)
            {
                return;
            }
            ClientState oldState;
            var hadState = ClientStates.TryGetValue(entityId, out oldState);
            var now = Time.time;
            var state = new ClientState(Mathf.Max(0, ammo), Mathf.Max(0, capacity), Mathf.Max(0, storedAmmo), reloading, Mathf.Clamp01(reloadProgress), Mathf.Max(0f, reloadDuration), now, hadState ? oldState.LastDiagnosticAt : 0f);
            ClientStates[entityId] = state;
            // Same 5-second log throttle as the server side, with the previous LastDiagnosticAt
            // carried over.
            if (!hadState || oldState.Reloading != reloading || now - state.LastDiagnosticAt >= 5f)
            {
                state.LastDiagnosticAt = now;
                ClientStates[entityId] = state;
                DTIOLog.TurretSync("client-receive", "entity=" + entityId.ToString(CultureInfo.InvariantCulture) + " ammo=" + state.Ammo.ToString(CultureInfo.InvariantCulture) + " stored=" + state.StoredAmmo.ToString(CultureInfo.InvariantCulture) + " reloading=" + state.Reloading.ToString() + " progress=" + state.ReloadProgress.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The known-type entry is added on every call before the cached flag is checked. With the
        /// mapping tables not ready it returns false without caching. An existing id is cached as
        /// success; a KeyNotFoundException or any other logged exception falls through to manual
        /// mapping.
        /// </summary>
        public static bool EnsureNetPackageRegistered()
        {
            var packageType = typeof(NetPackageDTIOTurretAmmoSnapshot);
            EnsureKnownPackageType(packageType);
            if (registeredNetPackage)
            {
                return true;
            }
            try
            {
                if (NetPackageManager.PackageMappings == null || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }
                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    registeredNetPackage = true;
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
                // A missing package falls through to be registered.
            }
            catch (Exception ex)
            {
                DTIOLog.Error("turret ammo snapshot package id check failed error=" + ex.Message);
            }
            return TryManualAddPackageMapping(packageType);
        }

        /// <summary>
        /// Adds the type under its name only when no entry exists; failures are logged and not
        /// rethrown, so the id check still runs.
        /// </summary>
        private static void EnsureKnownPackageType(Type packageType)
        {
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(PackageTypeName))
                {
                    NetPackageManager.knownPackageTypes.Add(PackageTypeName, packageType);
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Error("turret ammo snapshot known package registration failed error=" + ex.Message);
            }
        }

        /// <summary>
        /// Uses the preferred id when it fits and is free, otherwise scans down from the end of the
        /// table for the highest empty slot; with a 200-entry table the preferred id is out of
        /// range and the scan starts at 199. No empty slot, or missing tables, returns false.
        /// </summary>
        private static bool TryManualAddPackageMapping(Type packageType)
        {
            try
            {
                var mappings = NetPackageManager.PackageMappings;
                if (mappings == null || mappings.Length == 0 || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }
                var packageId = PreferredPackageId < mappings.Length && mappings[PreferredPackageId] == null ? PreferredPackageId : -1;
                if (packageId < 0)
                {
                    for (var candidate = mappings.Length - 1; candidate >= 0; candidate--)
                    {
                        if (mappings[candidate] == null)
                        {
                            packageId = candidate;
                            break;
                        }
                    }
                }
                if (packageId < 0)
                {
                    return false;
                }
                NetPackageManager.AddPackageMapping(packageId, packageType);
                // Success is confirmed by looking the type up again after AddPackageMapping.
                registeredNetPackage = NetPackageManager.GetPackageId(packageType) >= 0;
                DTIOLog.TurretSync("package-registered", "id=" + packageId.ToString(CultureInfo.InvariantCulture) + " registered=" + registeredNetPackage.ToString());
                return registeredNetPackage;
            }
            catch (Exception ex)
            {
                DTIOLog.Error("turret ammo snapshot package mapping failed error=" + ex);
                return false;
            }
        }

        /// <summary>
        /// Both shutdown events clear the per-entity state so entries keyed by entity id do not
        /// carry into the next world.
        /// </summary>
        static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        private static void Clear()
        {
            ServerStates.Clear();
            ClientStates.Clear();
        }

    }

    /// <summary>
    /// Server-to-client snapshot of one turret's ammo state, carrying the same fields as
    /// ClientState.
    /// </summary>
    public class NetPackageDTIOTurretAmmoSnapshot : NetPackage
    {
        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToClient; } }

        private int entityId;
        private int ammo;
        private int capacity;
        private int storedAmmo;
        private bool reloading;
        private float reloadProgress;
        private float reloadDuration;

        /// <summary>
        /// Returns itself so it can be chained onto NetPackageManager.GetPackage when sending.
        /// </summary>
        public NetPackageDTIOTurretAmmoSnapshot Setup(int entityId, int ammo, int capacity, int storedAmmo, bool reloading, float reloadProgress, float reloadDuration)
        {
            this.entityId = entityId;
            this.ammo = ammo;
            this.capacity = capacity;
            this.storedAmmo = storedAmmo;
            this.reloading = reloading;
            this.reloadProgress = reloadProgress;
            this.reloadDuration = reloadDuration;
            return this;
        }

        /// <summary>
        /// Fields must be read in the order write uses: four ints, one bool, then two floats.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            entityId = reader.ReadInt32();
            ammo = reader.ReadInt32();
            capacity = reader.ReadInt32();
            storedAmmo = reader.ReadInt32();
            reloading = reader.ReadBoolean();
            reloadProgress = reader.ReadSingle();
            reloadDuration = reader.ReadSingle();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(entityId);
            writer.ReadWrite(ammo);
            writer.ReadWrite(capacity);
            writer.ReadWrite(storedAmmo);
            writer.ReadWrite(reloading);
            writer.ReadWrite(reloadProgress);
            writer.ReadWrite(reloadDuration);
        }

        /// <summary>
        /// Hands the values to ApplyClientSnapshot, which discards them when running on the server.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            DTIOTurretAmmoSyncRuntime.ApplyClientSnapshot(entityId, ammo, capacity, storedAmmo, reloading, reloadProgress, reloadDuration);
        }

        public override int GetLength()
        {
            return 27;
        }
    }
}

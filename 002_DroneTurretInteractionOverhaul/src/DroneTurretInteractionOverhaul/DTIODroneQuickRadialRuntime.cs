/*
 * Adds two features to the game's UI and drone entities. The first is a set of Harmony patches on
 * the radial menu and on trader dialog actions, which hand control to DTIODroneQuickRadialRuntime.
 * The second is a drone identity of custom name, avatar, avatar colour, name colour and revision,
 * stored as metadata on the drone's OriginalItemValue. A rename window collects a new name. The
 * identity is then applied directly on the host, or sent to the server in a net package and
 * broadcast back, with revisions used to drop stale updates. The remaining patches restore the
 * name when a drone enters the world, write the identity back when the game builds the drone's
 * item value, and show the custom name in item stacks and the item info window.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LogLibrary;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Postfix runs after the stock quick-actions setup and passes the radial and the local player
    /// to AddQuickActionsEntry.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.SetupQuickActionsMenu))]
    public static class Patch_DTIODroneQuickRadial_SetupQuickActionsMenu
    {
        private static void Postfix(XUiC_Radial __instance, EntityPlayerLocal _epl)
        {
            DTIODroneQuickRadialRuntime.AddQuickActionsEntry(__instance, _epl);
        }
    }

    /// <summary>
    /// For every Prefix in this group, returning false makes Harmony skip the original method. So a
    /// Try* call that reports true replaces the stock handling, and false lets the game's own
    /// handler run.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.HandleQuickActionsCommand))]
    public static class Patch_DTIODroneQuickRadial_HandleQuickActionsCommand
    {
        private static bool Prefix(XUiC_Radial __instance, int _commandIndex)
        {
            // The negation turns "handled by the runtime" into "skip the original".
            return !DTIODroneQuickRadialRuntime.TryHandleQuickCommand(__instance, _commandIndex);
        }
    }

    /// <summary>
    /// Postfix, so AddMainMenuEntry sees the menu data the game has already built.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.SetupMenuData))]
    public static class Patch_DTIODroneQuickRadial_SetupMenuData
    {
        private static void Postfix(XUiC_Radial __instance)
        {
            DTIODroneQuickRadialRuntime.AddMainMenuEntry(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.handleMenuCommand))]
    public static class Patch_DTIODroneQuickRadial_HandleMenuCommand
    {
        private static bool Prefix(XUiC_Radial __instance, int _commandIndex)
        {
            return !DTIODroneQuickRadialRuntime.TryHandleMainMenuCommand(__instance, _commandIndex);
        }
    }

    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.SetCurrentEntityData))]
    public static class Patch_DTIODroneQuickRadial_SetCurrentEntityData
    {
        /// <summary>
        /// When TrySetupDroneEntityData returns true, the game's own entity setup for this radial
        /// does not run at all.
        /// </summary>
        private static bool Prefix(XUiC_Radial __instance, Entity _entity, EntityAlive _entityFocusing)
        {
            return !DTIODroneQuickRadialRuntime.TrySetupDroneEntityData(__instance, _entity, _entityFocusing);
        }
    }

    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.handleEntityCommand))]
    public static class Patch_DTIODroneQuickRadial_HandleEntityCommand
    {
        /// <summary>
        /// The context passed here is the one the game stored for the entity radial. It reaches the
        /// runtime unchanged.
        /// </summary>
        private static bool Prefix(XUiC_Radial __instance, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            return !DTIODroneQuickRadialRuntime.TryHandleEntityCommand(__instance, _commandIndex, _context);
        }
    }

    /// <summary>
    /// Runs after the game has applied its own selection scaling to the entry, so
    /// RestoreTacticalIconScale gets the last word on that entry's scale.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.SelectionEffect))]
    public static class Patch_DTIODroneQuickRadial_SelectionEffect
    {
        private static void Postfix(XUiC_Radial __instance, XUiC_RadialEntry _entry, bool _selected)
        {
            DTIODroneQuickRadialRuntime.RestoreTacticalIconScale(__instance, _entry, _selected);
        }
    }

    /// <summary>
    /// Runs after the game's reset of all icon scales, giving RestoreTacticalIconScales the last
    /// word.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), nameof(XUiC_Radial.ResetIconsScale))]
    public static class Patch_DTIODroneQuickRadial_ResetIconsScale
    {
        private static void Postfix(XUiC_Radial __instance)
        {
            DTIODroneQuickRadialRuntime.RestoreTacticalIconScales(__instance);
        }
    }

    [HarmonyPatch(typeof(DialogActionTrader), nameof(DialogActionTrader.PerformAction))]
    public static class Patch_DTIODroneDialogActionTrader_PerformAction
    {
        /// <summary>
        /// A true result from TryHandleDroneDialogAction stops the trader action from running for
        /// this dialog step.
        /// </summary>
        private static bool Prefix(DialogActionTrader __instance, EntityPlayer player)
        {
            return !DTIODroneQuickRadialRuntime.TryHandleDroneDialogAction(__instance, player);
        }
    }

    /// <summary>
    /// Immutable value object for a drone identity. The constructor only turns a null name into
    /// empty and clamps a negative revision to 0. Range checks on avatar and colours happen in
    /// NormalizeIdentity before construction.
    /// </summary>
    public sealed class DTIODroneIdentityProfile
    {
        public readonly string CustomName;
        public readonly int AvatarId;
        public readonly int AvatarColorRgb;
        public readonly int NameColorRgb;
        /// <summary>
        /// Raised by one on every server-side apply. Broadcasts carrying a lower revision than the
        /// stored one are ignored.
        /// </summary>
        public readonly int Revision;

        public DTIODroneIdentityProfile(string customName, int avatarId, int avatarColorRgb, int nameColorRgb, int revision)
        {
            CustomName = customName ?? string.Empty;
            AvatarId = avatarId;
            AvatarColorRgb = avatarColorRgb;
            NameColorRgb = nameColorRgb;
            Revision = Math.Max(0, revision);
        }
    }

    /// <summary>
    /// Stores each drone's identity as metadata on its OriginalItemValue under the five keys below.
    /// Name, avatar and colours therefore live with the item data, which the patches at the end
    /// read in OnAddedToWorld and write back in GetUpdatedItemValue.
    /// </summary>
    public static class DTIODroneRenameRuntime
    {
        public const string MetadataKey = "DTIODroneCustomName";
        public const string AvatarMetadataKey = "DTIODroneAvatarId";
        public const string AvatarColorMetadataKey = "DTIODroneAvatarColorRgb";
        public const string NameColorMetadataKey = "DTIODroneNameColorRgb";
        public const string IdentityRevisionMetadataKey = "DTIODroneIdentityRevision";
        public const string RenameDialogActionId = "dtio_drone_rename";
        public const string WindowGroupId = "dtio_drone_rename";
        /// <summary>
        /// Slot tried first in NetPackageManager.PackageMappings when the package is mapped by
        /// hand. It is used only if the index is inside the array and the slot is empty.
        /// </summary>
        public const int PreferredPackageId = 32062;
        public const int DefaultAvatarId = 0;
        /// <summary>
        /// Equals the last index of AvatarFiles, which has six entries (0 to 5). NormalizeAvatarId
        /// relies on this to index the array safely, so adding a file means raising this constant.
        /// </summary>
        public const int MaxAvatarId = 5;
        /// <summary>
        /// Colours are packed 0xRRGGBB integers. NormalizeRgb accepts 0 to 0xFFFFFF and falls back
        /// to these defaults outside that range.
        /// </summary>
        public const int DefaultAvatarColorRgb = 0xD9F7FF;
        public const int DefaultNameColorRgb = 0xE6F7FF;
        public static bool DebugLogEnabled = false;

        /// <summary>
        /// Applied after whitespace is collapsed, and the result is trimmed again after cutting.
        /// </summary>
        private const int MaxNameLength = 32;
        private static readonly string[] AvatarFiles =
        {
            "dtio_tactical_drone_identity.png",
            "dtio_avatar_raptor.png",
            "dtio_avatar_bastion.png",
            "dtio_avatar_orbit.png",
            "dtio_avatar_forge.png",
            "dtio_avatar_specter.png"
        };
        /// <summary>
        /// A single static pair shared by the whole process, so only one rename can be pending at a
        /// time. The value -1 means none.
        /// </summary>
        private static int pendingDroneId = -1;
        private static int pendingPlayerEntityId = -1;
        private const string PackageTypeName = "NetPackageDTIODroneRename";

        /// <summary>
        /// Only ever set to true. A failed registration is retried on the next call.
        /// </summary>
        private static bool registeredNetPackage;

        public static void Register()
        {
            EnsureNetPackageRegistered();
            DebugLog("registered packageRegistered=" + registeredNetPackage);
        }

        /// <summary>
        /// Adds the type to knownPackageTypes on every call, then returns early if already mapped.
        /// While the mapping tables are not built yet it returns false without trying, so a later
        /// call can retry. A KeyNotFoundException from the id lookup is treated as "not mapped yet"
        /// and falls through to the manual mapping.
        /// </summary>
        public static bool EnsureNetPackageRegistered()
        {
            var packageType = typeof(NetPackageDTIODroneRename);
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
            }
            catch (Exception error)
            {
                DebugLog("package id check failed error=" + error.Message);
            }
            return TryManualAddPackageMapping(packageType);
        }

        /// <summary>
        /// Checks ownership and records the drone and player as pending. It then closes the
        /// "dialog" window and opens the rename window group. The pending ids must be set before
        /// Open, because the window's OnOpen reads them back through GetPendingDrone.
        /// </summary>
        public static void OpenRenameWindow(EntityDrone drone, EntityPlayerLocal player, LocalPlayerUI ui)
        {
            if (drone == null || player == null || ui == null || ui.windowManager == null)
            {
                DebugLog("rename open skipped reason=missing-context");
                return;
            }
            if (!drone.belongsToPlayerId(player.entityId))
            {
                DebugLog("rename open skipped player=" + player.entityId + " drone=" + drone.entityId + " reason=not-owned");
                return;
            }
            pendingDroneId = drone.entityId;
            pendingPlayerEntityId = player.entityId;
            ui.windowManager.Close("dialog");
            ui.windowManager.Open(WindowGroupId, true);
            DebugLog("rename window opened player=" + player.entityId + " drone=" + drone.entityId + " current=" + GetDisplayName(drone));
        }

        /// <summary>
        /// Looks the drone up again by id instead of keeping a reference. A drone that has died, is
        /// marked for unload or changed owner since the window opened therefore yields null.
        /// </summary>
        public static EntityDrone GetPendingDrone(EntityPlayerLocal player)
        {
            if (player == null || pendingDroneId < 0 || pendingPlayerEntityId != player.entityId)
            {
                return null;
            }
            return FindOwnedDroneById(player, pendingDroneId);
        }

        /// <summary>
        /// A null player clears the pending pair unconditionally. Otherwise it is cleared only when
        /// the pending rename belongs to that player.
        /// </summary>
        public static void ClearPending(EntityPlayerLocal player)
        {
            if (player == null || pendingPlayerEntityId == player.entityId)
            {
                pendingDroneId = -1;
                pendingPlayerEntityId = -1;
            }
        }

        /// <summary>
        /// Uses the custom name when one exists. Otherwise it uses the localized drone name, and a
        /// lookup that comes back empty or equal to its own key is treated as missing and gives
        /// "Drone".
        /// </summary>
        public static string GetDisplayName(EntityDrone drone)
        {
            string customName;
            if (TryGetCustomName(drone, out customName))
            {
                return customName;
            }
            var defaultName = Localization.Get("entityJunkDrone");
            return string.IsNullOrEmpty(defaultName) || defaultName == "entityJunkDrone" ? "Drone" : defaultName;
        }

        /// <summary>
        /// The fallback is the game's own text, so non-drone items and unnamed drones keep their
        /// normal label.
        /// </summary>
        public static string GetItemDisplayName(ItemValue itemValue, string fallback)
        {
            string customName;
            return TryGetCustomName(itemValue, out customName) ? customName : fallback;
        }

        public static DTIODroneIdentityProfile GetIdentity(EntityDrone drone)
        {
            return GetIdentity(drone != null ? drone.OriginalItemValue : null);
        }

        /// <summary>
        /// Reads each field separately with its default, then normalizes. Out-of-range stored
        /// values come back as defaults: a stored avatar 9 reads as 0, and a stored colour of -5
        /// reads as the default colour.
        /// </summary>
        public static DTIODroneIdentityProfile GetIdentity(ItemValue itemValue)
        {
            string customName;
            if (!TryGetCustomName(itemValue, out customName))
            {
                customName = string.Empty;
            }
            var avatarId = ReadIntMetadata(itemValue, AvatarMetadataKey, DefaultAvatarId);
            var avatarColorRgb = ReadIntMetadata(itemValue, AvatarColorMetadataKey, DefaultAvatarColorRgb);
            var nameColorRgb = ReadIntMetadata(itemValue, NameColorMetadataKey, DefaultNameColorRgb);
            var revision = ReadIntMetadata(itemValue, IdentityRevisionMetadataKey, 0);
            return NormalizeIdentity(customName, avatarId, avatarColorRgb, nameColorRgb, revision);
        }

        public static string GetAvatarFileName(int avatarId)
        {
            var safeId = NormalizeAvatarId(avatarId);
            return AvatarFiles[safeId];
        }

        /// <summary>
        /// Drops a trailing ".png" in any case, so "dtio_avatar_orbit.png" gives
        /// "dtio_avatar_orbit".
        /// </summary>
        public static string GetAvatarSpriteName(int avatarId)
        {
            var fileName = GetAvatarFileName(avatarId);
            return fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - 4)
                : fileName;
        }

        public static bool TryGetCustomName(EntityDrone drone, out string customName)
        {
            customName = string.Empty;
            return drone != null && TryGetCustomName(drone.OriginalItemValue, out customName);
        }

        /// <summary>
        /// The stored name is sanitized on read. A stored value that reduces to empty, such as only
        /// spaces, counts as no custom name and returns false.
        /// </summary>
        public static bool TryGetCustomName(ItemValue itemValue, out string customName)
        {
            customName = string.Empty;
            if (!IsDroneItem(itemValue))
            {
                return false;
            }
            string storedName;
            if (itemValue.TryGetMetadata(MetadataKey, out storedName))
            {
                customName = SanitizeName(storedName);
                return !string.IsNullOrEmpty(customName);
            }
            return false;
        }

        /// <summary>
        /// Changes only the name and carries the drone's current avatar and colours into
        /// RequestIdentity.
        /// </summary>
        public static void RequestRename(EntityDrone drone, EntityPlayerLocal player, string rawName)
        {
            if (drone == null || player == null)
            {
                return;
            }
            var current = GetIdentity(drone);
            RequestIdentity(drone, player, rawName, current.AvatarId, current.AvatarColorRgb, current.NameColorRgb);
        }

        /// <summary>
        /// Keeps the current revision, because only the server bumps it. When there is no
        /// connection manager or this process is the server, the identity is applied directly with
        /// source "local". A client sends a request package and then predicts the result locally at
        /// the old revision. The server's broadcast at revision plus one still passes the stale
        /// check in ApplyIdentityBroadcast.
        /// </summary>
        public static void RequestIdentity(EntityDrone drone, EntityPlayerLocal player, string rawName, int avatarId, int avatarColorRgb, int nameColorRgb)
        {
            if (drone == null || player == null)
            {
                return;
            }
            var current = GetIdentity(drone);
            var structuredIdentity = NormalizeIdentity(rawName, avatarId, avatarColorRgb, nameColorRgb, current.Revision);
            var manager = ConnectionManager.Instance;
            if (manager == null || manager.IsServer)
            {
                ApplyIdentityOnServer(
                    drone.entityId,
                    player.entityId,
                    structuredIdentity.CustomName,
                    structuredIdentity.AvatarId,
                    structuredIdentity.AvatarColorRgb,
                    structuredIdentity.NameColorRgb,
                    "local");
                return;
            }
            // Registration is attempted right before the package is fetched. Its result is not
            // checked here.
            EnsureNetPackageRegistered();
            var package = NetPackageManager.GetPackage<NetPackageDTIODroneRename>().SetupRequest(
                player.entityId,
                drone.entityId,
                structuredIdentity.CustomName,
                structuredIdentity.AvatarId,
                structuredIdentity.AvatarColorRgb,
                structuredIdentity.NameColorRgb,
                structuredIdentity.Revision);
            manager.SendToServer(package);
            // The prediction is non-authoritative and writes the same metadata the broadcast will
            // overwrite.
            ApplyIdentityLocal(drone, structuredIdentity, "client-predict", false);
            DebugLog("identity requested player=" + player.entityId + " drone=" + drone.entityId + " name=" + structuredIdentity.CustomName + " avatar=" + structuredIdentity.AvatarId + " avatarColor=" + structuredIdentity.AvatarColorRgb + " nameColor=" + structuredIdentity.NameColorRgb);
        }

        /// <summary>
        /// Sets the entity name only when a non-empty custom name is stored. Otherwise the entity
        /// keeps whatever name it already has.
        /// </summary>
        public static void ApplyNameFromItemValue(EntityDrone drone, string source)
        {
            if (drone == null)
            {
                return;
            }
            string customName;
            if (TryGetCustomName(drone.OriginalItemValue, out customName))
            {
                drone.SetEntityName(customName);
                DebugLog("rename restored source=" + source + " drone=" + drone.entityId + " name=" + customName);
            }
        }

        /// <summary>
        /// Reads the identity from the item value and writes it straight back in normalized form.
        /// Missing keys are filled with defaults, out-of-range values are replaced, and an empty
        /// name removes the name key.
        /// </summary>
        public static void PersistEntityNameToItemValue(EntityDrone drone, string source)
        {
            if (drone == null || !IsDroneItem(drone.OriginalItemValue))
            {
                return;
            }
            var identity = GetIdentity(drone);
            SetItemIdentity(drone.OriginalItemValue, identity);
            DebugLog("identity persisted source=" + source + " drone=" + drone.entityId + " revision=" + identity.Revision);
        }

        /// <summary>
        /// Name-only server path that keeps the stored avatar and colours. Ownership is checked
        /// here and again inside ApplyIdentityOnServer.
        /// </summary>
        internal static void ApplyRenameOnServer(int droneEntityId, int playerEntityId, string rawName, string source)
        {
            var drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null)
            {
                DebugLog("rename server skipped source=" + source + " player=" + playerEntityId + " drone=" + droneEntityId + " reason=missing-or-not-owned");
                return;
            }
            var current = GetIdentity(drone);
            ApplyIdentityOnServer(
                droneEntityId,
                playerEntityId,
                rawName,
                current.AvatarId,
                current.AvatarColorRgb,
                current.NameColorRgb,
                source);
        }

        /// <summary>
        /// Server-side apply. It checks that playerEntityId owns the drone, bumps the revision (4
        /// becomes 5), writes metadata and the entity name, flags stats as changed and sends entity
        /// sync data. The rename package is broadcast only when a connection manager exists and
        /// reports server, so the local path without a manager just applies.
        /// </summary>
        internal static void ApplyIdentityOnServer(
            int droneEntityId,
            int playerEntityId,
            string rawName,
            int avatarId,
            int avatarColorRgb,
            int nameColorRgb,
            string source)
        {
            var drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null)
            {
                DebugLog("identity server skipped source=" + source + " player=" + playerEntityId + " drone=" + droneEntityId + " reason=missing-or-not-owned");
                return;
            }
            var current = GetIdentity(drone);
            // Restarts at 1 instead of letting +1 overflow to a negative number, which would then
            // be clamped to 0.
            var nextRevision = current.Revision >= int.MaxValue ? 1 : current.Revision + 1;
            var identity = NormalizeIdentity(rawName, avatarId, avatarColorRgb, nameColorRgb, nextRevision);
            ApplyIdentityLocal(drone, identity, source, true);
            drone.bPlayerStatsChanged = true;
            drone.SendSyncData(128);

            var manager = ConnectionManager.Instance;
            if (manager != null && manager.IsServer)
            {
                var package = NetPackageManager.GetPackage<NetPackageDTIODroneRename>().SetupBroadcast(
                    playerEntityId,
                    droneEntityId,
                    identity.CustomName,
                    identity.AvatarId,
                    identity.AvatarColorRgb,
                    identity.NameColorRgb,
                    identity.Revision);
                manager.SendPackage(package);
            }
        }

        /// <summary>
        /// Name-only broadcast that reuses the current revision. Since incoming equals current, the
        /// stale check never rejects it.
        /// </summary>
        internal static void ApplyRenameBroadcast(int droneEntityId, int playerEntityId, string rawName)
        {
            var drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null)
            {
                DebugLog("rename broadcast skipped player=" + playerEntityId + " drone=" + droneEntityId + " reason=missing-or-not-owned");
                return;
            }
            var current = GetIdentity(drone);
            ApplyIdentityBroadcast(
                droneEntityId,
                playerEntityId,
                rawName,
                current.AvatarId,
                current.AvatarColorRgb,
                current.NameColorRgb,
                current.Revision);
        }

        /// <summary>
        /// Keeps avatar, colours and revision and replaces only the name, as a non-authoritative
        /// apply.
        /// </summary>
        private static void ApplyRenameLocal(EntityDrone drone, string cleanName, string source)
        {
            var current = GetIdentity(drone);
            ApplyIdentityLocal(drone, NormalizeIdentity(cleanName, current.AvatarId, current.AvatarColorRgb, current.NameColorRgb, current.Revision), source, false);
        }

        /// <summary>
        /// Drops an update whose revision is lower than the stored one. Equal or higher is applied,
        /// so with stored revision 5 an incoming 4 is skipped while 5 or 6 is applied.
        /// </summary>
        internal static void ApplyIdentityBroadcast(
            int droneEntityId,
            int playerEntityId,
            string rawName,
            int avatarId,
            int avatarColorRgb,
            int nameColorRgb,
            int revision)
        {
            var drone = FindOwnedDroneById(playerEntityId, droneEntityId);
            if (drone == null)
            {
                DebugLog("identity broadcast skipped player=" + playerEntityId + " drone=" + droneEntityId + " reason=missing-or-not-owned");
                return;
            }
            var incoming = NormalizeIdentity(rawName, avatarId, avatarColorRgb, nameColorRgb, revision);
            var current = GetIdentity(drone);
            if (incoming.Revision < current.Revision)
            {
                DebugLog("identity broadcast skipped player=" + playerEntityId + " drone=" + droneEntityId + " reason=stale incoming=" + incoming.Revision + " current=" + current.Revision);
                return;
            }
            ApplyIdentityLocal(drone, incoming, "broadcast", true);
        }

        /// <summary>
        /// Acts only on drone items. The old display name is taken before the metadata is
        /// overwritten so the log can show both. An empty custom name sets the entity name to the
        /// "entityJunkDrone" key. The authoritative flag is only logged.
        /// </summary>
        private static void ApplyIdentityLocal(EntityDrone drone, DTIODroneIdentityProfile identity, string source, bool authoritative)
        {
            if (drone == null || identity == null || !IsDroneItem(drone.OriginalItemValue))
            {
                return;
            }
            var oldName = GetDisplayName(drone);
            SetItemIdentity(drone.OriginalItemValue, identity);
            drone.SetEntityName(string.IsNullOrEmpty(identity.CustomName) ? "entityJunkDrone" : identity.CustomName);
            DebugLog("identity applied source=" + source + " drone=" + drone.entityId + " old=" + oldName + " new=" + GetDisplayName(drone) + " avatar=" + identity.AvatarId + " avatarColor=" + identity.AvatarColorRgb + " nameColor=" + identity.NameColorRgb + " revision=" + identity.Revision + " authoritative=" + authoritative);
        }

        /// <summary>
        /// An empty name removes the key rather than storing an empty string, so TryGetCustomName
        /// then reports no name.
        /// </summary>
        private static void SetItemCustomName(ItemValue itemValue, string cleanName)
        {
            if (itemValue == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(cleanName))
            {
                itemValue.RemoveMetaData(MetadataKey);
                return;
            }
            itemValue.SetMetadata(MetadataKey, cleanName);
        }

        private static void SetItemIdentity(ItemValue itemValue, DTIODroneIdentityProfile identity)
        {
            if (itemValue == null || identity == null)
            {
                return;
            }
            SetItemCustomName(itemValue, identity.CustomName);
            itemValue.SetMetadata(AvatarMetadataKey, identity.AvatarId);
            itemValue.SetMetadata(AvatarColorMetadataKey, identity.AvatarColorRgb);
            itemValue.SetMetadata(NameColorMetadataKey, identity.NameColorRgb);
            itemValue.SetMetadata(IdentityRevisionMetadataKey, identity.Revision);
        }

        /// <summary>
        /// Every identity written or compared passes through here, so all stored values stay inside
        /// the ranges checked below.
        /// </summary>
        private static DTIODroneIdentityProfile NormalizeIdentity(string rawName, int avatarId, int avatarColorRgb, int nameColorRgb, int revision)
        {
            return new DTIODroneIdentityProfile(
                SanitizeName(rawName),
                NormalizeAvatarId(avatarId),
                NormalizeRgb(avatarColorRgb, DefaultAvatarColorRgb),
                NormalizeRgb(nameColorRgb, DefaultNameColorRgb),
                Math.Max(0, revision));
        }

        private static int NormalizeAvatarId(int avatarId)
        {
            return avatarId < 0 || avatarId > MaxAvatarId ? DefaultAvatarId : avatarId;
        }

        /// <summary>
        /// Example: -1 and 0x1000000 both give the fallback, while 0xFF8800 is kept.
        /// </summary>
        private static int NormalizeRgb(int rgb, int fallback)
        {
            return rgb < 0 || rgb > 0xFFFFFF ? fallback : rgb;
        }

        /// <summary>
        /// Non-drone items and missing keys both return the fallback, so callers never need to tell
        /// the two apart.
        /// </summary>
        private static int ReadIntMetadata(ItemValue itemValue, string key, int fallback)
        {
            int value;
            if (!IsDroneItem(itemValue) || !itemValue.TryGetMetadata(key, out value))
            {
                return fallback;
            }
            return value;
        }

        private static EntityDrone FindOwnedDroneById(EntityPlayerLocal player, int entityId)
        {
            return player == null ? null : FindOwnedDroneById(player.entityId, entityId);
        }

        /// <summary>
        /// Returns null when there is no world, the entity is not a drone, is dead, is marked for
        /// unload, or belongs to another player. Every apply path goes through this ownership gate.
        /// </summary>
        private static EntityDrone FindOwnedDroneById(int playerEntityId, int entityId)
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null)
            {
                return null;
            }
            var drone = GameManager.Instance.World.GetEntity(entityId) as EntityDrone;
            return drone != null &&
                   !drone.IsDead() &&
                   !drone.IsMarkedForUnload() &&
                   drone.belongsToPlayerId(playerEntityId)
                ? drone
                : null;
        }

        /// <summary>
        /// Example: "  Sky\r\nHawk   One " has CR and LF turned into spaces, is trimmed, and has
        /// its runs of spaces collapsed to "Sky Hawk One". The loop is needed because one Replace
        /// pass turns three spaces into two. After cutting to 32 characters it trims again, so a
        /// cut just after a space leaves no trailing blank.
        /// </summary>
        private static string SanitizeName(string rawName)
        {
            var value = (rawName ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }
            if (value.Length > MaxNameLength)
            {
                value = value.Substring(0, MaxNameLength).Trim();
            }
            return value;
        }

        /// <summary>
        /// Only items of class "gunBotT3JunkDrone" count. All identity reads and writes are gated
        /// on this check.
        /// </summary>
        private static bool IsDroneItem(ItemValue itemValue)
        {
            return itemValue != null && itemValue.ItemClass != null && itemValue.ItemClass.Name == "gunBotT3JunkDrone";
        }

        /// <summary>
        /// Keyed by the fixed PackageTypeName string. ContainsKey makes repeated calls add nothing,
        /// and errors are only logged.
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
            catch (Exception error)
            {
                DebugLog("known package registration failed error=" + error.Message);
            }
        }

        /// <summary>
        /// Takes PreferredPackageId if it is inside the array and empty. Otherwise it scans from
        /// the top for the highest empty slot and gives up if none exists. Success is confirmed by
        /// asking GetPackageId again rather than trusting AddPackageMapping.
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
                    for (var i = mappings.Length - 1; i >= 0; i--)
                    {
                        if (mappings[i] == null)
                        {
                            packageId = i;
                            break;
                        }
                    }
                }
                if (packageId < 0)
                {
                    return false;
                }
                NetPackageManager.AddPackageMapping(packageId, packageType);
                registeredNetPackage = NetPackageManager.GetPackageId(packageType) >= 0;
                DebugLog("package mapping added id=" + packageId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " registered=" + registeredNetPackage);
                return registeredNetPackage;
            }
            catch (Exception error)
            {
                DebugLog("package mapping failed error=" + error);
                return false;
            }
        }

        /// <summary>
        /// Off by default. Messages reach DTIOLog only while DebugLogEnabled is true.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Out("[DTIO.DroneRename] " + (message ?? string.Empty));
            }
        }
    }

    /// <summary>
    /// Controller for the rename window. It finds its input and buttons by child id and subscribes
    /// only to those that exist. On open it loads the pending drone and closes itself if there is
    /// none. Submit and Cancel both end in CloseWindow, whose OnClose releases the drone and clears
    /// the pending rename.
    /// </summary>
    public class XUiC_DTIODroneRenameWindow : XUiController
    {
        private XUiC_TextInput nameInput;
        private XUiC_SimpleButton okButton;
        private XUiC_SimpleButton cancelButton;

        public override void Init()
        {
            base.Init();
            nameInput = GetChildById("txtDroneName") as XUiC_TextInput;
            if (nameInput != null)
            {
                nameInput.OnSubmitHandler += NameInput_OnSubmitHandler;
            }
            okButton = GetChildById("btnOk") as XUiC_SimpleButton;
            if (okButton != null)
            {
                okButton.OnPressed += OkButton_OnPressed;
            }
            cancelButton = GetChildById("btnCancel") as XUiC_SimpleButton;
            if (cancelButton != null)
            {
                cancelButton.OnPressed += CancelButton_OnPressed;
            }
        }

        public override void OnOpen()
        {
            base.OnOpen();
            var player = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
            var drone = DTIODroneRenameRuntime.GetPendingDrone(player);
            if (drone == null)
            {
                CloseWindow();
                return;
            }
            // The same call is made with false from OnClose, so each open is paired with a
            // release.
            DTIODroneAutoLootRuntime.RequestInteractionState(drone, player, true, "rename-window-open");
            string current;
            // An unnamed drone opens with an empty field rather than the default name, so
            // submitting it unchanged keeps the drone unnamed.
            nameInput.Text = DTIODroneRenameRuntime.TryGetCustomName(drone, out current) ? current : string.Empty;
            nameInput.TriggerOnChangeHandler(true);
        }

        /// <summary>
        /// The drone is fetched before ClearPending, because clearing first would leave nothing to
        /// release.
        /// </summary>
        public override void OnClose()
        {
            var player = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
            var drone = DTIODroneRenameRuntime.GetPendingDrone(player);
            if (drone != null && player != null)
            {
                DTIODroneAutoLootRuntime.RequestInteractionState(drone, player, false, "rename-window-close");
            }
            DTIODroneRenameRuntime.ClearPending(player);
            base.OnClose();
        }

        private void NameInput_OnSubmitHandler(XUiController sender, string text)
        {
            Submit();
        }

        private void OkButton_OnPressed(XUiController sender, int mouseButton)
        {
            Submit();
        }

        private void CancelButton_OnPressed(XUiController sender, int mouseButton)
        {
            CloseWindow();
        }

        /// <summary>
        /// The drone is looked up again at submit time. If it has gone, the window just closes
        /// without a request. The close always happens, and OnClose then clears the pending rename.
        /// </summary>
        private void Submit()
        {
            var player = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
            var drone = DTIODroneRenameRuntime.GetPendingDrone(player);
            if (drone != null)
            {
                var value = nameInput != null ? nameInput.Text : string.Empty;
                DTIODroneRenameRuntime.RequestRename(drone, player, value);
            }
            CloseWindow();
        }

        private void CloseWindow()
        {
            if (xui != null && xui.playerUI != null && xui.playerUI.windowManager != null)
            {
                // WindowGroup is the group this controller belongs to, the one opened through
                // WindowGroupId.
                xui.playerUI.windowManager.Close(WindowGroup, false);
            }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OnAddedToWorld))]
    public static class Patch_DTIODroneRename_EntityDrone_OnAddedToWorld
    {
        /// <summary>
        /// Restores a stored custom name onto the entity whenever a drone is added to the world.
        /// </summary>
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneRenameRuntime.ApplyNameFromItemValue(__instance, "OnAddedToWorld");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.GetUpdatedItemValue))]
    public static class Patch_DTIODroneRename_EntityDrone_GetUpdatedItemValue
    {
        /// <summary>
        /// Runs after the game builds the drone's updated item value and writes the identity keys
        /// back into OriginalItemValue.
        /// </summary>
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneRenameRuntime.PersistEntityNameToItemValue(__instance, "GetUpdatedItemValue");
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemStack), "ItemNameText", MethodType.Getter)]
    public static class Patch_DTIODroneRename_XUiC_ItemStack_ItemNameText
    {
        /// <summary>
        /// Replaces the stack label with the custom name. Empty stacks are left alone, and the
        /// game's text serves as the fallback.
        /// </summary>
        private static void Postfix(XUiC_ItemStack __instance, ref string __result)
        {
            if (__instance != null && __instance.ItemStack != null && !__instance.ItemStack.IsEmpty())
            {
                __result = DTIODroneRenameRuntime.GetItemDisplayName(__instance.ItemStack.itemValue, __result);
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemInfoWindow), nameof(XUiC_ItemInfoWindow.GetBindingValueInternal))]
    public static class Patch_DTIODroneRename_XUiC_ItemInfoWindow_GetBindingValueInternal
    {
        private static void Postfix(XUiC_ItemInfoWindow __instance, ref string value, string bindingName, ref bool __result)
        {
            // Only overrides when the original produced a value and the binding is "itemname", so
            // every other binding passes through unchanged.
            if (__result &&
                bindingName == "itemname" &&
                __instance != null &&
                __instance.itemStack != null &&
                !__instance.itemStack.IsEmpty())
            {
                value = DTIODroneRenameRuntime.GetItemDisplayName(__instance.itemStack.itemValue, value);
            }
        }
    }
}

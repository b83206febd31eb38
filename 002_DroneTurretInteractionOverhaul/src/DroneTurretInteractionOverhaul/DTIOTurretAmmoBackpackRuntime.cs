/*
 * Keeps a nine-slot ammo bag for each junk turret, both while the turret is held and while it is
 * deployed. The bag's contents live as a text payload in the turret item's metadata, and every
 * change is re-encoded into it. A scan every 0.1 seconds gives each deployed turret a bag instance
 * and drops state for turrets no longer present. On the server, the same scan reloads an empty
 * turret from its bag after a timed delay. Bindings remember the payload each bag instance last
 * reflected, so a bag is refilled from metadata only when the metadata has changed underneath it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOTurretAmmoBackpackRuntime
    {
        /// <summary>
        /// Bag size. Encoded payloads must have exactly this many tokens, and ValidateBag rejects
        /// bags of any other size.
        /// </summary>
        public const int SlotCount = 9;
        public const int HeldRadialCommand = 9109;
        /// <summary>
        /// Command name placed in the lock context when a deployed bag is requested for opening.
        /// </summary>
        public const string StorageCommand = "dtio_turret_ammo_storage";
        public const string LootListName = "dtioJunkTurretAmmoStorage";
        public const string MetadataKey = "DTIO_TurretAmmoBackpack";
        /// <summary>
        /// Versioned header of every payload. DecodeMetadata discards any payload that does not
        /// start with this text followed by a pipe.
        /// </summary>
        public const string MetadataPrefix = "DTIO_TURRET_AMMO_V1";
        public const string RegularAmmoName = "ammoJunkTurretRegular";
        public const string ShellAmmoName = "ammoJunkTurretShell";
        public const string ArmorPiercingAmmoName = "ammoJunkTurretAP";

        /// <summary>
        /// Minimum seconds between two scans in OnGameUpdate.
        /// </summary>
        private const float ScanInterval = 0.1f;
        /// <summary>
        /// Reload time used when the ranged action reports no positive reloading time.
        /// </summary>
        private const float FallbackReloadSeconds = 5f;

        /// <summary>
        /// Maps each live bag instance, compared by reference, to where it came from and the
        /// payload it last matched.
        /// </summary>
        private static readonly Dictionary<Bag, BagBinding> Bindings = new Dictionary<Bag, BagBinding>(BagReferenceComparer.Instance);
        /// <summary>
        /// Entity id to the bag instance registered for that deployed turret. CleanupUnseenEntities
        /// uses it to find turrets that have gone.
        /// </summary>
        private static readonly Dictionary<int, Bag> EntityBags = new Dictionary<int, Bag>();
        /// <summary>
        /// Pending reload timers per turret entity id. Only filled by UpdateReload, which runs on
        /// the server.
        /// </summary>
        private static readonly Dictionary<int, ReloadState> ReloadStates = new Dictionary<int, ReloadState>();
        /// <summary>
        /// Entity ids found in the current scan. Cleared at the start of each scan.
        /// </summary>
        private static readonly HashSet<int> SeenEntities = new HashSet<int>();
        /// <summary>
        /// Scratch list so EntityBags entries are not removed while that dictionary is being
        /// enumerated.
        /// </summary>
        private static readonly List<int> RemoveEntityIds = new List<int>();

        private static bool registered;
        /// <summary>
        /// Zero means the next update scans at once; Clear resets it to zero.
        /// </summary>
        private static float lastScanTime;

        /// <summary>
        /// Safe to call more than once, because the flag stops the handlers being registered twice.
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
            DTIOLog.Turret("ammo-backpack", "registered slots=" + SlotCount.ToString(CultureInfo.InvariantCulture));
        }

        public static bool IsAllowedAmmo(ItemValue itemValue)
        {
            return itemValue != null && !itemValue.IsEmpty() && itemValue.ItemClass != null && IsAllowedAmmoName(itemValue.ItemClass.Name);
        }

        public static bool IsAllowedAmmoName(string itemName)
        {
            return string.Equals(itemName, RegularAmmoName, StringComparison.Ordinal) ||
                   string.Equals(itemName, ShellAmmoName, StringComparison.Ordinal) ||
                   string.Equals(itemName, ArmorPiercingAmmoName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the turret's live bag when it has the right size, otherwise decodes a throwaway bag
        /// from metadata. Malformed metadata decodes to an empty bag, so the count is 0.
        /// </summary>
        public static int GetStoredAmmoCount(EntityTurret turret)
        {
            if (!DTIOTurretRuntime.IsJunkTurret(turret))
            {
                return 0;
            }

            Bag bag = turret.bag;
            if (bag == null || bag.SlotCount != SlotCount)
            {
                Bag projection;
                string unused;
                DecodeMetadata(turret.OriginalItemValue, out projection, out unused);
                bag = projection;
            }

            return CountAllAmmo(bag);
        }

        public static bool TryGetReloadProgress(EntityTurret turret, out float progress)
        {
            float unused;
            return TryGetReloadSnapshot(turret, out progress, out unused);
        }

        /// <summary>
        /// Example: a reload started at 10s and finishing at 15s, read at 12s, gives duration 5 and
        /// progress 0.4. Returns false when no reload is pending, which is always the case on a
        /// peer that does not run UpdateReload.
        /// </summary>
        public static bool TryGetReloadSnapshot(EntityTurret turret, out float progress, out float duration)
        {
            progress = 0f;
            duration = 0f;
            ReloadState state;
            if (turret == null || !ReloadStates.TryGetValue(turret.entityId, out state))
            {
                return false;
            }

            duration = state.FinishAt - state.StartedAt;
            if (duration <= 0f)
            {
                duration = 0f;
                return false;
            }

            progress = Mathf.Clamp01((Time.time - state.StartedAt) / duration);
            return true;
        }

        public static bool IsRegisteredAmmoBag(Bag bag)
        {
            return bag != null && Bindings.ContainsKey(bag);
        }

        /// <summary>
        /// Fast path: the registered bag is still the turret's bag, so it is only refreshed if the
        /// metadata has changed since it was last bound. Otherwise the bag is rebuilt from metadata
        /// and rebound. If the canonical re-encoding differs from what is stored, the canonical
        /// form is written back. That covers missing, malformed or rejected payloads, which are
        /// replaced by the empty-bag encoding.
        /// </summary>
        public static Bag EnsureDeployedBag(EntityTurret turret)
        {
            if (!DTIOTurretRuntime.IsJunkTurret(turret))
            {
                return null;
            }

            Bag existing;
            if (EntityBags.TryGetValue(turret.entityId, out existing) && existing == turret.bag && existing != null && existing.SlotCount == SlotCount)
            {
                RefreshProjectionFromMetadata(turret, existing);
                return existing;
            }

            // The old instance is no longer the turret's bag, so its binding must go before a new
            // one is registered.
            if (existing != null)
            {
                Bindings.Remove(existing);
            }

            string existingPayload = ReadPayload(turret.OriginalItemValue);
            Bag metadataBag;
            string canonicalPayload;
            DecodeMetadata(turret.OriginalItemValue, out metadataBag, out canonicalPayload);
            if (turret.bag == null || turret.bag.SlotCount != SlotCount)
            {
                turret.bag = metadataBag;
            }
            else
            {
                // A correctly sized bag is refilled in place rather than replaced, so anything
                // that still holds this instance sees the new contents.
                turret.bag.SetSlots(ItemStack.Clone(metadataBag.GetSlots()));
            }

            RegisterDeployedBag(turret, turret.bag, canonicalPayload);
            if (!string.Equals(existingPayload, canonicalPayload, StringComparison.Ordinal))
            {
                turret.OriginalItemValue.SetMetadata(MetadataKey, canonicalPayload);
                turret.bPlayerStatsChanged = true;
                if (IsServer())
                {
                    SyncTurret(turret);
                }
            }

            return turret.bag;
        }

        /// <summary>
        /// Decodes a fresh bag from the held item's metadata. It is bound with entity id -1 to the
        /// player and to the hotbar slot held at the time of opening. The window writes changes
        /// back through OnHeldBagModified, removes the binding on close, and stays usable only
        /// while IsHeldContextValid holds for that same slot.
        /// </summary>
        public static void OpenHeldBackpack(EntityPlayerLocal player)
        {
            if (player == null || player.inventory == null)
            {
                return;
            }

            int slot = player.inventory.holdingItemIdx;
            ItemStack stack = player.inventory.GetItem(slot);
            if (stack == null || stack.IsEmpty() || !DTIOTurretRuntime.IsJunkTurretItem(stack.itemValue))
            {
                return;
            }

            LootContainer lootContainer = LootContainer.GetLootContainer(LootListName, true);
            if (lootContainer == null)
            {
                DTIOLog.Error("Turret ammo backpack loot container is missing: " + LootListName);
                GameManager.ShowTooltip(player, Localization.Get("ttNoInteractItem"), string.Empty, "ui_denied");
                return;
            }

            Bag bag;
            string payload;
            DecodeMetadata(stack.itemValue, out bag, out payload);
            Bindings[bag] = new BagBinding(-1, player.entityId, slot, payload);
            XUiC_BagStorageWindowGroup.Open(
                player.PlayerUI.xui,
                player,
                bag,
                lootContainer,
                Localization.Get("dtioTurretAmmoBackpackName"),
                () => OnHeldBagModified(player, slot, bag),
                () => Bindings.Remove(bag),
                () => IsHeldContextValid(player, slot),
                false);
        }

        /// <summary>
        /// Runs with the outcome of a lock request; any failure shows the denied tooltip. On
        /// success the turret takes a copy of the lock context's bag, whose encoding becomes the
        /// new metadata and binding payload before the window opens. The window's close callback
        /// releases the lock. Its validity check requires the viewer to still own the turret and be
        /// within interact distance, compared as squared distances.
        /// </summary>
        public static void OpenDeployedBackpackLocal(EntityTurret turret, Entity.EntityLockContext context, bool success)
        {
            LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (!success || turret == null || context == null || context.Bag == null || playerUI == null)
            {
                if (playerUI != null)
                {
                    GameManager.ShowTooltip(playerUI.entityPlayer, Localization.Get("ttNoInteractItem"), string.Empty, "ui_denied");
                }
                return;
            }

            LootContainer lootContainer = LootContainer.GetLootContainer(LootListName, true);
            if (lootContainer == null)
            {
                DTIOLog.Error("Turret ammo backpack loot container is missing: " + LootListName);
                // The lock was already granted at this point, so it has to be released when no
                // window can be shown.
                LockManager.Instance.UnlockRequestLocal();
                return;
            }

            turret.bag = context.Bag.Clone();
            string payload = EncodeBag(turret.bag);
            turret.OriginalItemValue.SetMetadata(MetadataKey, payload);
            turret.bPlayerStatsChanged = true;
            RegisterDeployedBag(turret, turret.bag, payload);
            XUiC_BagStorageWindowGroup.Open(
                playerUI.xui,
                turret,
                turret.bag,
                lootContainer,
                Localization.Get("dtioTurretAmmoBackpackName"),
                () => OnDeployedBagModified(turret),
                () => LockManager.Instance.UnlockRequestLocal(),
                () => IsOwner(turret, playerUI.entityPlayer == null ? -1 : playerUI.entityPlayer.entityId) && turret.GetDistanceSq(playerUI.entityPlayer) <= Constants.cPlayerInteractDistance * Constants.cPlayerInteractDistance,
                context.FirstTimeTouched);
            // Marked only after Open has been given the context's first-touch flag.
            turret.bag.Touched = true;
        }

        /// <summary>
        /// Returns true once the lock request has been sent, not when it is granted. The lock
        /// method is looked up by name with its three parameter types, and the call is skipped if
        /// it cannot be found.
        /// </summary>
        public static bool RequestDeployedBackpackLocal(EntityTurret turret, EntityPlayerLocal player)
        {
            if (!DTIOTurretRuntime.IsJunkTurret(turret) || player == null || !DTIOOperationPanelTargetResolver.IsOwner(turret, player.entityId))
            {
                return false;
            }

            Bag bag = EnsureDeployedBag(turret);
            MethodInfo lockMethod = AccessTools.Method(typeof(LockManager), "LockRequestLocal", new Type[] { typeof(ILockTarget), typeof(ILockContext), typeof(ushort) });
            if (bag == null || lockMethod == null || LockManager.Instance == null)
            {
                return false;
            }

            lockMethod.Invoke(LockManager.Instance, new object[] { turret, new Entity.EntityLockContext(StorageCommand, bag), (ushort)0 });
            return true;
        }

        /// <summary>
        /// Server-side check of a bag after an update. EnsureDeployedBag leaves a still-registered
        /// bag's contents untouched unless the metadata changed. An invalid bag is overwritten with
        /// the contents decoded from metadata and the authoritative state is broadcast back. A
        /// valid bag is encoded into metadata and synced.
        /// </summary>
        public static void ApplyServerBagUpdate(EntityTurret turret)
        {
            if (!IsServer() || !DTIOTurretRuntime.IsJunkTurret(turret))
            {
                return;
            }

            Bag bag = EnsureDeployedBag(turret);
            if (!ValidateBag(bag))
            {
                Bag metadataBag;
                string unused;
                DecodeMetadata(turret.OriginalItemValue, out metadataBag, out unused);
                bag.SetSlots(ItemStack.Clone(metadataBag.GetSlots()));
                // Rebinds with the canonical payload of the restored contents, so the next refresh
                // sees bag and metadata as matching.
                RegisterDeployedBag(turret, bag, unused);
                DTIOLog.Warn("Rejected invalid turret ammo backpack update for entity " + turret.entityId.ToString(CultureInfo.InvariantCulture));
                SyncTurret(turret);
                return;
            }

            CommitDeployedBag(turret, true);
        }

        public static void RefreshProjectionAfterTurretSync(EntityTurret turret)
        {
            if (DTIOTurretRuntime.IsJunkTurret(turret))
            {
                EnsureDeployedBag(turret);
            }
        }

        /// <summary>
        /// Example: a scan at 1.00s means an update at 1.05s returns early and one at 1.10s scans
        /// again. Turrets being picked up or unloaded are left out of SeenEntities, so the cleanup
        /// at the end drops their bags, bindings, timers and sync state.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null)
            {
                return;
            }

            float now = Time.time;
            if (lastScanTime > 0f && now - lastScanTime < ScanInterval)
            {
                return;
            }
            lastScanTime = now;

            SeenEntities.Clear();
            List<EntityTurret> turrets = DTIOWorldEntityRegistry.GetTurrets(world);
            for (int i = 0; i < turrets.Count; i++)
            {
                EntityTurret turret = turrets[i];
                if (!DTIOTurretRuntime.IsJunkTurret(turret) || turret.PickedUpWaitingToDelete || turret.IsMarkedForUnload())
                {
                    continue;
                }

                SeenEntities.Add(turret.entityId);
                EnsureDeployedBag(turret);
                if (IsServer())
                {
                    UpdateReload(turret, now);
                    DTIOTurretAmmoSyncRuntime.PublishServerSnapshot(turret, now);
                }
            }

            CleanupUnseenEntities();
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        private static void Clear()
        {
            Bindings.Clear();
            EntityBags.Clear();
            ReloadStates.Clear();
            SeenEntities.Clear();
            RemoveEntityIds.Clear();
            lastScanTime = 0f;
        }

        /// <summary>
        /// Ids are collected first and removed afterwards, because EntityBags cannot change while
        /// it is being enumerated.
        /// </summary>
        private static void CleanupUnseenEntities()
        {
            RemoveEntityIds.Clear();
            foreach (KeyValuePair<int, Bag> pair in EntityBags)
            {
                if (!SeenEntities.Contains(pair.Key))
                {
                    RemoveEntityIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveEntityIds.Count; i++)
            {
                int entityId = RemoveEntityIds[i];
                Bag bag;
                if (EntityBags.TryGetValue(entityId, out bag) && bag != null)
                {
                    Bindings.Remove(bag);
                }
                EntityBags.Remove(entityId);
                ReloadStates.Remove(entityId);
                DTIOTurretAmmoSyncRuntime.RemoveEntity(entityId);
            }
            RemoveEntityIds.Clear();
        }

        /// <summary>
        /// The timer is cancelled whenever the turret still has ammo, lacks an owner or bag, or is
        /// locked, for example while someone has the bag open. A missing timer, or one for a
        /// different ammo name, starts a new one and returns, so a change of chosen ammo restarts
        /// the wait. Completion happens on the first scan at or after FinishAt.
        /// </summary>
        private static void UpdateReload(EntityTurret turret, float now)
        {
            if (turret.AmmoCount > 0 || turret.Owner == null || turret.bag == null)
            {
                ReloadStates.Remove(turret.entityId);
                return;
            }

            if (LockManager.Instance.IsLockedServer(turret, 0))
            {
                ReloadStates.Remove(turret.entityId);
                return;
            }

            ItemActionRanged ranged = DTIOTurretRuntime.GetRangedAction(turret.OriginalItemValue);
            string ammoName;
            int ammoIndex;
            if (ranged == null || !TryChooseAmmo(turret, ranged, out ammoName, out ammoIndex))
            {
                ReloadStates.Remove(turret.entityId);
                return;
            }

            ReloadState state;
            if (!ReloadStates.TryGetValue(turret.entityId, out state) || !string.Equals(state.AmmoName, ammoName, StringComparison.Ordinal))
            {
                float duration = GetReloadDuration(turret, ranged);
                ReloadStates[turret.entityId] = new ReloadState(ammoName, now, now + duration);
                DTIOLog.Turret("reload", "started entity=" + turret.entityId.ToString(CultureInfo.InvariantCulture) + " ammo=" + ammoName + " seconds=" + duration.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }

            if (now < state.FinishAt)
            {
                return;
            }

            CompleteReload(turret, ranged, state.AmmoName, ammoIndex);
            ReloadStates.Remove(turret.entityId);
        }

        /// <summary>
        /// The turret's selected ammo type is kept if the bag holds any of it. Otherwise the first
        /// slot, in slot order, holding a name that appears in the magazine list decides. In that
        /// case the selection switches to that type and is committed and synced at once, before any
        /// reload time passes.
        /// </summary>
        private static bool TryChooseAmmo(EntityTurret turret, ItemActionRanged ranged, out string ammoName, out int ammoIndex)
        {
            ammoName = null;
            ammoIndex = -1;
            string[] magazine = ranged.MagazineItemNames;
            if (magazine == null || magazine.Length == 0)
            {
                return false;
            }

            int selected = turret.OriginalItemValue.SelectedAmmoTypeIndex;
            if (selected >= 0 && selected < magazine.Length && CountAmmo(turret.bag, magazine[selected]) > 0)
            {
                ammoName = magazine[selected];
                ammoIndex = selected;
                return true;
            }

            ItemStack[] slots = turret.bag.GetSlots();
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null || slots[i].IsEmpty() || !IsAllowedAmmo(slots[i].itemValue))
                {
                    continue;
                }

                string itemName = slots[i].itemValue.ItemClass.Name;
                for (int j = 0; j < magazine.Length; j++)
                {
                    if (string.Equals(itemName, magazine[j], StringComparison.Ordinal))
                    {
                        turret.OriginalItemValue.SelectedAmmoTypeIndex = (byte)j;
                        CommitDeployedBag(turret, true);
                        ammoName = itemName;
                        ammoIndex = j;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The guards are checked again because the state may have changed during the wait.
        /// Example: magazine size 100 with 250 rounds stored loads 100 and leaves 150. With 40
        /// stored it loads 40. AmmoCount is set to what was actually removed.
        /// </summary>
        private static void CompleteReload(EntityTurret turret, ItemActionRanged ranged, string ammoName, int ammoIndex)
        {
            if (turret.AmmoCount > 0 || LockManager.Instance.IsLockedServer(turret, 0))
            {
                return;
            }

            int requested = Mathf.Min(DTIOTurretRuntime.GetMagazineSize(turret), CountAmmo(turret.bag, ammoName));
            if (requested <= 0)
            {
                return;
            }

            int removed = RemoveAmmo(turret.bag, ammoName, requested);
            if (removed <= 0)
            {
                return;
            }

            if (ammoIndex >= 0 && ranged.MagazineItemNames != null && ammoIndex < ranged.MagazineItemNames.Length)
            {
                turret.OriginalItemValue.SelectedAmmoTypeIndex = (byte)ammoIndex;
            }

            turret.AmmoCount = removed;
            turret.bag.Touched = true;
            CommitDeployedBag(turret, true);
            DTIOLog.Turret("reload", "completed entity=" + turret.entityId.ToString(CultureInfo.InvariantCulture) + " ammo=" + ammoName + " count=" + removed.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Example: a reloading time of 4s with a multiplier of 2 gives 2s. A zero, negative, NaN
        /// or infinite multiplier counts as 1, and the result never drops below 0.05s.
        /// </summary>
        private static float GetReloadDuration(EntityTurret turret, ItemActionRanged ranged)
        {
            float baseSeconds = ranged != null && ranged.reloadingTime > 0f ? ranged.reloadingTime : FallbackReloadSeconds;
            float reloadFactor = EffectManager.GetValue(PassiveEffects.ReloadSpeedMultiplier, turret.OriginalItemValue, 1f, turret.Owner);
            if (reloadFactor <= 0f || float.IsNaN(reloadFactor) || float.IsInfinity(reloadFactor))
            {
                reloadFactor = 1f;
            }
            return Mathf.Max(0.05f, baseSeconds / reloadFactor);
        }

        /// <summary>
        /// Names outside the three allowed ammo types always count as 0, and negative stack counts
        /// add nothing.
        /// </summary>
        private static int CountAmmo(Bag bag, string ammoName)
        {
            if (bag == null || !IsAllowedAmmoName(ammoName))
            {
                return 0;
            }

            int count = 0;
            ItemStack[] slots = bag.GetSlots();
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty() && slots[i].itemValue.ItemClass != null && string.Equals(slots[i].itemValue.ItemClass.Name, ammoName, StringComparison.Ordinal))
                {
                    count += Mathf.Max(0, slots[i].count);
                }
            }
            return count;
        }

        private static int CountAllAmmo(Bag bag)
        {
            // Summed as long so three large totals cannot overflow int; the result is capped at
            // int.MaxValue.
            long total = (long)CountAmmo(bag, RegularAmmoName) + CountAmmo(bag, ShellAmmoName) + CountAmmo(bag, ArmorPiercingAmmoName);
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        /// <summary>
        /// Takes from the first matching slots first and clears stacks that reach zero. Example:
        /// slots of 30 and 50 with 60 requested empty the first slot and leave 20 in the second,
        /// returning 60. The return value is lower than requested when stock runs out.
        /// </summary>
        private static int RemoveAmmo(Bag bag, string ammoName, int count)
        {
            int remaining = count;
            ItemStack[] slots = bag.GetSlots();
            for (int i = 0; i < slots.Length && remaining > 0; i++)
            {
                ItemStack stack = slots[i];
                if (stack == null || stack.IsEmpty() || stack.itemValue.ItemClass == null || !string.Equals(stack.itemValue.ItemClass.Name, ammoName, StringComparison.Ordinal))
                {
                    continue;
                }

                int removed = Mathf.Min(remaining, stack.count);
                stack.count -= removed;
                remaining -= removed;
                if (stack.count <= 0)
                {
                    stack.Clear();
                }
            }
            bag.SetSlots(slots);
            return count - remaining;
        }

        /// <summary>
        /// An invalid bag or changed hotbar context leaves the held item's metadata untouched.
        /// Otherwise a clone of the stack gets the new payload and is set back into the slot, so
        /// the inventory registers a changed item.
        /// </summary>
        private static void OnHeldBagModified(EntityPlayerLocal player, int slot, Bag bag)
        {
            if (!IsHeldContextValid(player, slot) || !ValidateBag(bag))
            {
                return;
            }

            ItemStack stack = player.inventory.GetItem(slot).Clone();
            string payload = EncodeBag(bag);
            stack.itemValue.SetMetadata(MetadataKey, payload);
            player.inventory.SetItem(slot, stack);
            player.inventory.CallOnToolbeltChangedInternal();
            player.bPlayerStatsChanged = true;
            UpdateBindingPayload(bag, payload);
        }

        /// <summary>
        /// Writes metadata locally without the generic sync. A server broadcasts the turret itself,
        /// while a client sends the bag contents to the server in a bag package.
        /// </summary>
        private static void OnDeployedBagModified(EntityTurret turret)
        {
            if (turret == null || !ValidateBag(turret.bag))
            {
                return;
            }

            CommitDeployedBag(turret, false);
            if (IsServer())
            {
                SyncTurret(turret);
            }
            else
            {
                NetPackageBag package = NetPackageManager.GetPackage<NetPackageBag>().Setup(turret.entityId, turret.bag);
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(package, false);
            }
        }

        /// <summary>
        /// An invalid bag is never encoded, so metadata keeps its last valid contents.
        /// Re-registering makes the binding payload match the metadata just written, which stops
        /// the next scan from refilling the bag.
        /// </summary>
        private static void CommitDeployedBag(EntityTurret turret, bool sync)
        {
            if (turret == null || turret.OriginalItemValue == null || turret.bag == null || !ValidateBag(turret.bag))
            {
                return;
            }

            string payload = EncodeBag(turret.bag);
            turret.OriginalItemValue.SetMetadata(MetadataKey, payload);
            turret.bPlayerStatsChanged = true;
            RegisterDeployedBag(turret, turret.bag, payload);
            if (sync)
            {
                SyncTurret(turret);
            }
        }

        /// <summary>
        /// Sends only from the server. The item value sent carries the bag metadata, so receivers
        /// can rebuild their projection from it.
        /// </summary>
        private static void SyncTurret(EntityTurret turret)
        {
            if (!IsServer() || turret == null)
            {
                return;
            }

            NetPackageTurretSync package = NetPackageManager.GetPackage<NetPackageTurretSync>().Setup(
                turret.entityId,
                turret.TargetEntityId,
                turret.IsOn,
                turret.OriginalItemValue);
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(package, true, -1, -1, -1, null, 192, false);
        }

        /// <summary>
        /// Does nothing while the metadata still equals the payload this bag last reflected. A
        /// client that holds the lock on this turret keeps its bag, so incoming syncs do not
        /// overwrite edits in progress. The bag is refilled in place, keeping the same instance
        /// bound.
        /// </summary>
        private static void RefreshProjectionFromMetadata(EntityTurret turret, Bag bag)
        {
            BagBinding binding;
            if (!Bindings.TryGetValue(bag, out binding))
            {
                return;
            }

            if (string.Equals(ReadPayload(turret.OriginalItemValue), binding.Payload, StringComparison.Ordinal))
            {
                return;
            }

            if (!IsServer() && LockManager.Instance.IsLockedByLocalPlayer(turret, 0))
            {
                return;
            }

            Bag metadataBag;
            string canonicalPayload;
            DecodeMetadata(turret.OriginalItemValue, out metadataBag, out canonicalPayload);
            bag.SetSlots(ItemStack.Clone(metadataBag.GetSlots()));
            binding.Payload = canonicalPayload;
        }

        /// <summary>
        /// A different bag previously registered for this entity loses its binding, so only one
        /// instance per turret is tracked. Player and slot are -1 for deployed bindings.
        /// </summary>
        private static void RegisterDeployedBag(EntityTurret turret, Bag bag, string payload)
        {
            Bag existing;
            if (EntityBags.TryGetValue(turret.entityId, out existing) && existing != null && existing != bag)
            {
                Bindings.Remove(existing);
            }
            EntityBags[turret.entityId] = bag;
            Bindings[bag] = new BagBinding(turret.entityId, -1, -1, payload);
        }

        private static void UpdateBindingPayload(Bag bag, string payload)
        {
            BagBinding binding;
            if (bag != null && Bindings.TryGetValue(bag, out binding))
            {
                binding.Payload = payload;
            }
        }

        /// <summary>
        /// True only while the player still holds the same hotbar slot and it still contains a junk
        /// turret item.
        /// </summary>
        private static bool IsHeldContextValid(EntityPlayerLocal player, int slot)
        {
            if (player == null || player.inventory == null || player.inventory.holdingItemIdx != slot)
            {
                return false;
            }

            ItemStack stack = player.inventory.GetItem(slot);
            return stack != null && !stack.IsEmpty() && DTIOTurretRuntime.IsJunkTurretItem(stack.itemValue);
        }

        /// <summary>
        /// Either the turret's recorded player id or its owner entity matching counts as ownership;
        /// negative ids never match.
        /// </summary>
        private static bool IsOwner(EntityTurret turret, int playerEntityId)
        {
            return turret != null && playerEntityId >= 0 && (turret.belongsPlayerId == playerEntityId || (turret.Owner != null && turret.Owner.entityId == playerEntityId));
        }

        private static bool IsServer()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        /// <summary>
        /// Empty slots are allowed. Every other stack must be one of the three ammo types with a
        /// count from 1 up to the item's MaxCount.
        /// </summary>
        private static bool ValidateBag(Bag bag)
        {
            if (bag == null || bag.SlotCount != SlotCount)
            {
                return false;
            }

            foreach (ItemStack stack in bag.GetSlots())
            {
                if (stack == null || stack.IsEmpty())
                {
                    continue;
                }

                if (stack.count <= 0 || !IsAllowedAmmo(stack.itemValue) || stack.count > stack.itemValue.ItemClass.MaxCount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: regular ammo 50 in the first slot and the rest empty encodes as the prefix, a
        /// pipe, then R:50 followed by eight - tokens, all joined by semicolons. An item outside
        /// the three types gets an empty code, and DecodeMetadata rejects such a token.
        /// </summary>
        private static string EncodeBag(Bag bag)
        {
            string[] encoded = new string[SlotCount];
            ItemStack[] slots = bag.GetSlots();
            for (int i = 0; i < SlotCount; i++)
            {
                ItemStack stack = slots[i];
                encoded[i] = stack == null || stack.IsEmpty()
                    ? "-"
                    : AmmoCode(stack.itemValue.ItemClass.Name) + ":" + stack.count.ToString(CultureInfo.InvariantCulture);
            }
            return MetadataPrefix + "|" + string.Join(";", encoded);
        }

        /// <summary>
        /// Always produces a new nine-slot bag. Empty metadata yields an empty bag and true. A
        /// wrong prefix, wrong token count, unparsable or non-positive count, or unknown or
        /// oversized item discards the whole payload. In that case the bag is empty and the result
        /// is false. The canonical payload is the re-encoding of whatever bag results.
        /// </summary>
        private static bool DecodeMetadata(ItemValue itemValue, out Bag bag, out string canonicalPayload)
        {
            bag = new Bag(SlotCount);
            string payload = ReadPayload(itemValue);
            if (string.IsNullOrEmpty(payload))
            {
                canonicalPayload = EncodeBag(bag);
                return true;
            }

            string prefix = MetadataPrefix + "|";
            if (!payload.StartsWith(prefix, StringComparison.Ordinal))
            {
                canonicalPayload = EncodeBag(bag);
                DTIOLog.Warn("Ignored unsupported turret ammo backpack metadata.");
                return false;
            }

            string[] tokens = payload.Substring(prefix.Length).Split(new char[] { ';' });
            if (tokens.Length != SlotCount)
            {
                canonicalPayload = EncodeBag(bag);
                DTIOLog.Warn("Ignored malformed turret ammo backpack metadata slot count.");
                return false;
            }

            ItemStack[] slots = bag.GetSlots();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i] == "-")
                {
                    continue;
                }

                // A colon at index 0 or no colon at all means the token has no ammo code.
                int split = tokens[i].IndexOf(':');
                int count;
                if (split <= 0 || !int.TryParse(tokens[i].Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0)
                {
                    bag = new Bag(SlotCount);
                    canonicalPayload = EncodeBag(bag);
                    DTIOLog.Warn("Ignored malformed turret ammo backpack metadata entry.");
                    return false;
                }

                string itemName = AmmoName(tokens[i].Substring(0, split));
                ItemClass itemClass = ItemClass.GetItemClass(itemName, false);
                if (itemClass == null || !IsAllowedAmmoName(itemName) || count > itemClass.MaxCount)
                {
                    bag = new Bag(SlotCount);
                    canonicalPayload = EncodeBag(bag);
                    DTIOLog.Warn("Ignored unknown turret ammo backpack metadata item.");
                    return false;
                }

                // A new item value is built from the class id alone, so only the type and count
                // survive the round trip.
                slots[i] = new ItemStack(new ItemValue(itemClass.Id, false), count);
            }

            bag.SetSlots(slots);
            canonicalPayload = EncodeBag(bag);
            return true;
        }

        /// <summary>
        /// Missing metadata or a null item value both read as the empty string, which
        /// EnsureDeployedBag treats as differing from any canonical payload.
        /// </summary>
        private static string ReadPayload(ItemValue itemValue)
        {
            string payload;
            return itemValue != null && itemValue.TryGetMetadata(MetadataKey, out payload) ? payload : string.Empty;
        }

        private static string AmmoCode(string itemName)
        {
            if (string.Equals(itemName, RegularAmmoName, StringComparison.Ordinal)) return "R";
            if (string.Equals(itemName, ShellAmmoName, StringComparison.Ordinal)) return "S";
            if (string.Equals(itemName, ArmorPiercingAmmoName, StringComparison.Ordinal)) return "A";
            return string.Empty;
        }

        private static string AmmoName(string code)
        {
            if (code == "R") return RegularAmmoName;
            if (code == "S") return ShellAmmoName;
            if (code == "A") return ArmorPiercingAmmoName;
            return string.Empty;
        }

        /// <summary>
        /// Holds EntityId -1 for a held bag, and PlayerId and Slot -1 for a deployed bag. Payload
        /// is mutable so refreshes can update it without rebinding.
        /// </summary>
        private sealed class BagBinding
        {
            public readonly int EntityId;
            public readonly int PlayerId;
            public readonly int Slot;
            public string Payload;

            public BagBinding(int entityId, int playerId, int slot, string payload)
            {
                EntityId = entityId;
                PlayerId = playerId;
                Slot = slot;
                Payload = payload ?? string.Empty;
            }
        }

        /// <summary>
        /// StartedAt and FinishAt are Time.time values taken when the timer started.
        /// </summary>
        private sealed class ReloadState
        {
            public readonly string AmmoName;
            public readonly float StartedAt;
            public readonly float FinishAt;

            public ReloadState(string ammoName, float startedAt, float finishAt)
            {
                AmmoName = ammoName;
                StartedAt = startedAt;
                FinishAt = finishAt;
            }
        }

        /// <summary>
        /// Uses reference identity, so a bag is found only by the exact instance that was bound,
        /// whatever Bag's own equality does.
        /// </summary>
        private sealed class BagReferenceComparer : IEqualityComparer<Bag>
        {
            public static readonly BagReferenceComparer Instance = new BagReferenceComparer();

            public bool Equals(Bag x, Bag y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Bag obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}

/*
 * Keeps a per-drone store of three battery power-core slots, stacked ammo entries and per-weapon
 * ammo preferences. Each store is cached in memory by entity id and saved as a checksummed Base64
 * payload in two metadata entries on the drone's OriginalItemValue. Every public method goes
 * through TryGetState, which reuses the cache, reloads it from newer metadata, decodes a stored
 * payload, or builds an empty state and, on the server, migrates batteries and ammo out of the
 * drone's bag. Direct mutators bump a revision and mark the state dirty, and a half-second
 * server-side game-update timer persists dirty states. Multi-step edits run on a cloned working
 * state, through VirtualStoreTransaction or the ammo prepare/commit pair, and commit only if the
 * cached revision still equals the one captured at the start. World and game shutdown flush every
 * dirty state and then clear all static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneVirtualStoreRuntime
    {
        /// <summary>
        /// Written into both the schema metadata entry and the payload header. A stored schema
        /// value that differs makes TryGetState treat the drone as having no payload, and TryDecode
        /// rejects a header carrying another value.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Fixed length of StoreState.PowerCores. It is encoded as a single byte and checked on
        /// decode, so changing it makes existing payloads fail to decode.
        /// </summary>
        public const int PowerCoreSlotCount = 3;
        public const string SchemaMetadataKey = "DTIOVirtualStoreSchema";
        public const string DataMetadataKey = "DTIOVirtualStoreData";
        /// <summary>
        /// Leading int of every encoded body; TryDecode rejects a body whose first int differs.
        /// </summary>
        private const int PayloadMagic = 827545156;
        /// <summary>
        /// Seconds between server-side background persists in OnGameUpdate.
        /// </summary>
        private const float FlushIntervalSeconds = 0.5f;
        /// <summary>
        /// Tolerance for float energy comparisons. Requests at or below it are no-ops, and cores
        /// whose capacity, remaining or used charge is at most this value are skipped.
        /// </summary>
        private const float EmptyEpsilon = 0.01f;

        /// <summary>
        /// Guards Register so the event handlers are attached only once.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Counts down by frame delta; when it reaches zero, dirty states are persisted and it is
        /// reset to FlushIntervalSeconds.
        /// </summary>
        private static float flushTimer;

        /// <summary>
        /// Cache keyed by drone entityId. An entry is reused only while its OwnerItemValue is the
        /// same object as the drone's OriginalItemValue.
        /// </summary>
        private static readonly Dictionary<int, StoreState> States = new Dictionary<int, StoreState>();
        /// <summary>
        /// Reusable buffer holding a snapshot of the States keys, so OnGameUpdate and FlushAll
        /// persist from a key list instead of enumerating the dictionary directly.
        /// </summary>
        private static readonly List<int> StateKeys = new List<int>();
        /// <summary>
        /// Shared scratch list refilled by every ReadAllowedAmmo call. Its contents are valid only
        /// until the next call, including the one inside ComputeCapacity.
        /// </summary>
        private static readonly List<string> AllowedAmmo = new List<string>();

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
            DTIOLog.OperationPanel("virtual-store", "registered schema=" + CurrentSchemaVersion.ToString() + " powerCoreSlots=" + PowerCoreSlotCount.ToString());
        }

        /// <summary>
        /// Forces the state into the cache, which on the server may migrate the legacy bag. Returns
        /// false when the drone has no item value or its payload cannot be decoded or migrated.
        /// </summary>
        public static bool EnsureLoaded(EntityDrone drone)
        {
            StoreState state;
            return TryGetState(drone, true, out state);
        }

        public static bool TryGetSnapshot(EntityDrone drone, out DTIOVirtualStoreSnapshot snapshot)
        {
            snapshot = null;
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return false;
            }

            // RefreshCapacity can change AmmoCapacity. On the server a change bumps the revision,
            // so a transaction or ammo preparation started before this call will then get
            // RevisionConflict on commit.
            RefreshCapacity(drone, state);
            List<DTIOVirtualPowerCoreSnapshot> cores = new List<DTIOVirtualPowerCoreSnapshot>();
            for (int i = 0; i < PowerCoreSlotCount; i++)
            {
                ItemValue core = state.PowerCores[i];
                // UseTimes counts energy spent, so remaining is MaxUseTimes minus UseTimes,
                // clamped between zero and the maximum. A slot counts as empty when it is null,
                // empty or has no item class, and then every numeric field is zero.
                bool empty = core == null || core.IsEmpty() || core.ItemClass == null;
                float maximum = empty ? 0f : Mathf.Max(0f, core.MaxUseTimes);
                float remaining = empty ? 0f : Mathf.Clamp(maximum - core.UseTimes, 0f, maximum);
                string itemName = empty ? string.Empty : core.ItemClass.GetItemName();
                string displayName = empty ? string.Empty : DTIODroneAutoLootRuntime.GetItemDisplayName(itemName);
                int quality = empty ? 0 : core.Quality;
                cores.Add(new DTIOVirtualPowerCoreSnapshot(i, empty, itemName, displayName, quality, remaining, maximum, empty ? 0 : core.type, empty ? (ushort)0 : core.Seed));
            }

            List<DTIOVirtualAmmoEntrySnapshot> ammo = new List<DTIOVirtualAmmoEntrySnapshot>();
            for (int i = 0; i < state.Ammo.Count; i++)
            {
                AmmoEntry entry = state.Ammo[i];
                // Entries with a zero count or no item class are left out. The list keeps store
                // order and is not filtered by the current weapon's allowed ammo.
                if (entry != null && entry.Count > 0 && entry.ItemValue != null && !entry.ItemValue.IsEmpty() && entry.ItemValue.ItemClass != null)
                {
                    string itemName = entry.ItemValue.ItemClass.GetItemName();
                    ammo.Add(new DTIOVirtualAmmoEntrySnapshot(itemName, DTIODroneAutoLootRuntime.GetItemDisplayName(itemName), entry.Count, IsPreferredForCurrentWeapon(drone, state, itemName)));
                }
            }

            snapshot = new DTIOVirtualStoreSnapshot(state.Revision, state.MigratedFromLegacyBag, state.StartupPromptAcknowledged, state.AmmoCapacity, cores, ammo, GetPreferredAmmoForCurrentWeapon(drone, state));
            return true;
        }

        /// <summary>
        /// Aggregates only slots holding carBattery whose maximum exceeds EmptyEpsilon. Example: a
        /// 100 core with 40 used and a 200 core with 190 used give count 2, remaining 70, maximum
        /// 300 and lowest fraction 0.05.
        /// </summary>
        public static bool TryGetPowerStatus(EntityDrone drone, out DTIOVirtualPowerStatus status)
        {
            status = default(DTIOVirtualPowerStatus);
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return false;
            }

            int coreCount = 0;
            float remainingTotal = 0f;
            float maximumTotal = 0f;
            float lowestFraction = 1f;
            for (int i = 0; i < PowerCoreSlotCount; i++)
            {
                ItemValue core = state.PowerCores[i];
                if (!IsBattery(core))
                {
                    continue;
                }

                float maximum = Mathf.Max(0f, core.MaxUseTimes);
                if (maximum <= EmptyEpsilon)
                {
                    continue;
                }

                float remaining = Mathf.Clamp(maximum - core.UseTimes, 0f, maximum);
                coreCount++;
                remainingTotal += remaining;
                maximumTotal += maximum;
                lowestFraction = Mathf.Min(lowestFraction, remaining / maximum);
            }

            // With no counted core, the lowest fraction is reported as 0 rather than its starting
            // value of 1.
            status = new DTIOVirtualPowerStatus(coreCount, remainingTotal, maximumTotal, coreCount > 0 ? lowestFraction : 0f);
            return true;
        }

        /// <summary>
        /// Draws energy from the cores in slot order by raising UseTimes, so earlier slots drain
        /// first.
        /// </summary>
        public static bool TryConsumeEnergy(EntityDrone drone, float amount, bool allowPartial)
        {
            if (amount <= EmptyEpsilon)
            {
                return true;
            }

            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return false;
            }

            DTIOVirtualPowerStatus status;
            TryGetPowerStatus(drone, out status);
            // Without allowPartial the whole amount must be available, within EmptyEpsilon; with
            // it, any reported core is enough to proceed.
            if (!status.HasCore || (!allowPartial && status.Remaining + EmptyEpsilon < amount))
            {
                return false;
            }

            // Pending is capped at the total remaining, so a partial draw still ends with pending
            // near zero and allowPartial calls return true even when less than the amount was
            // taken. Example: amount 50, remaining 20, allowPartial true draws 20 and returns
            // true.
            float pending = Mathf.Min(amount, status.Remaining);
            for (int i = 0; i < PowerCoreSlotCount && pending > EmptyEpsilon; i++)
            {
                ItemValue core = state.PowerCores[i];
                if (!IsBattery(core))
                {
                    continue;
                }

                float maximum = Mathf.Max(0f, core.MaxUseTimes);
                float remaining = Mathf.Clamp(maximum - core.UseTimes, 0f, maximum);
                if (remaining <= EmptyEpsilon)
                {
                    continue;
                }

                float drawn = Mathf.Min(remaining, pending);
                core.UseTimes = Mathf.Clamp(core.UseTimes + drawn, 0f, maximum);
                pending -= drawn;
            }

            // Every path that reaches here marks the state dirty with sync, which bumps the
            // revision.
            MarkDirty(state, true);
            return pending <= EmptyEpsilon;
        }

        /// <summary>
        /// Recharges cores in slot order by lowering UseTimes, each core by at most what it has
        /// used, and returns the energy actually accepted. Example: amount 80 with cores that have
        /// used 30 and 100 restores 30, then 50, and returns 80.
        /// </summary>
        public static float AddEnergy(EntityDrone drone, float amount)
        {
            if (amount <= EmptyEpsilon)
            {
                return 0f;
            }

            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return 0f;
            }

            float pending = amount;
            float added = 0f;
            for (int i = 0; i < PowerCoreSlotCount && pending > EmptyEpsilon; i++)
            {
                ItemValue core = state.PowerCores[i];
                if (!IsBattery(core))
                {
                    continue;
                }

                float maximum = Mathf.Max(0f, core.MaxUseTimes);
                float used = Mathf.Clamp(core.UseTimes, 0f, maximum);
                if (used <= EmptyEpsilon)
                {
                    continue;
                }

                float restored = Mathf.Min(used, pending);
                core.UseTimes = Mathf.Clamp(used - restored, 0f, maximum);
                pending -= restored;
                added += restored;
            }

            // Nothing is marked dirty when every core was already full.
            if (added > EmptyEpsilon)
            {
                MarkDirty(state, true);
            }

            return added;
        }

        /// <summary>
        /// Sums only entries whose item name appears in allowedAmmo, compared case-insensitively; a
        /// null list counts nothing.
        /// </summary>
        public static int CountAmmo(EntityDrone drone, System.Collections.Generic.IList<string> allowedAmmo)
        {
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return 0;
            }

            int total = 0;
            for (int i = 0; i < state.Ammo.Count; i++)
            {
                AmmoEntry entry = state.Ammo[i];
                if (entry != null && entry.Count > 0 && IsAllowed(entry.ItemValue, allowedAmmo))
                {
                    total += entry.Count;
                }
            }

            return Math.Max(0, total);
        }

        public static int GetAmmoCapacity(EntityDrone drone)
        {
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return 0;
            }

            RefreshCapacity(drone, state);
            return Math.Max(0, state.AmmoCapacity);
        }

        public static int GetAmmoRemainingCapacity(EntityDrone drone)
        {
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return 0;
            }

            RefreshCapacity(drone, state);
            // Remaining capacity subtracts every stored entry, including ammo the current weapon
            // cannot use.
            return Math.Max(0, state.AmmoCapacity - CountAllAmmo(state));
        }

        /// <summary>
        /// Spends exactly one round through the prepare/commit pair with sync. afterCount is
        /// derived from the prepared count rather than read back from the store.
        /// </summary>
        public static bool TryConsumeCompatibleRound(EntityDrone drone, System.Collections.Generic.IList<string> allowedAmmo, out ItemValue ammoItemValue, out string realAmmoName, out int entryIndex, out int beforeCount, out int afterCount)
        {
            ammoItemValue = ItemValue.None; realAmmoName = string.Empty; entryIndex = -1; beforeCount = 0; afterCount = 0;
            DTIOCompatibleAmmoPreparation preparation;
            if (!TryPrepareCompatibleAmmo(drone, allowedAmmo, 1, out preparation))
            {
                return false;
            }

            if (!CommitCompatibleAmmo(drone, preparation, true).Committed)
            {
                return false;
            }

            ammoItemValue = preparation.PayloadItem != null ? preparation.PayloadItem.Clone() : ItemValue.None;
            realAmmoName = preparation.AmmoItemName;
            entryIndex = preparation.EntryIndex;
            beforeCount = preparation.BeforeCount;
            afterCount = Math.Max(0, preparation.BeforeCount - preparation.ExactAmmoCost);
            return true;
        }

        /// <summary>
        /// Reports the round that would be consumed without changing the store; afterCount equals
        /// the current count because nothing is taken.
        /// </summary>
        public static bool TryPeekCompatibleRound(EntityDrone drone, System.Collections.Generic.IList<string> allowedAmmo, out ItemValue ammoItemValue, out string realAmmoName, out int entryIndex, out int beforeCount, out int afterCount)
        {
            return TryResolveCompatibleRound(drone, allowedAmmo, out ammoItemValue, out realAmmoName, out entryIndex, out beforeCount, out afterCount);
        }

        /// <summary>
        /// First half of a two-phase ammo debit. It records the chosen entry, its count and the
        /// current revision so the commit can detect any change in between. It fails for a
        /// non-positive cost or when no allowed entry holds at least that many rounds.
        /// </summary>
        internal static bool TryPrepareCompatibleAmmo(EntityDrone drone, System.Collections.Generic.IList<string> allowedAmmo, int exactAmmoCost, out DTIOCompatibleAmmoPreparation preparation)
        {
            preparation = null;
            if (exactAmmoCost <= 0)
            {
                return false;
            }

            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return false;
            }

            int index = FindCompatibleEntry(drone, state, allowedAmmo, exactAmmoCost);
            if (index < 0)
            {
                return false;
            }

            AmmoEntry entry = state.Ammo[index];
            if (entry == null || entry.ItemValue == null || entry.ItemValue.ItemClass == null)
            {
                return false;
            }

            preparation = new DTIOCompatibleAmmoPreparation
            {
                BaseRevision = state.Revision,
                PayloadItem = entry.ItemValue.Clone(),
                AmmoItemName = entry.ItemValue.ItemClass.GetItemName(),
                EntryIndex = index,
                BeforeCount = entry.Count,
                ExactAmmoCost = exactAmmoCost
            };
            return true;
        }

        /// <summary>
        /// Second half of the debit. The preparation is rejected as InvalidTransaction when its
        /// fields are inconsistent, and as RevisionConflict when the store revision has moved or
        /// the entry at the recorded index now holds a different item name.
        /// </summary>
        internal static DTIOVirtualStoreCommitResult CommitCompatibleAmmo(EntityDrone drone, DTIOCompatibleAmmoPreparation preparation, bool sync)
        {
            if (preparation == null || preparation.PayloadItem == null || preparation.PayloadItem.IsEmpty() || string.IsNullOrEmpty(preparation.AmmoItemName) || preparation.EntryIndex < 0 || preparation.BeforeCount < 1 || preparation.ExactAmmoCost < 1 || preparation.BeforeCount < preparation.ExactAmmoCost)
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, preparation != null ? preparation.BaseRevision : -1L, -1L);
            }

            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, preparation.BaseRevision, -1L);
            }

            if (state.Revision != preparation.BaseRevision)
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.RevisionConflict, preparation.BaseRevision, state.Revision);
            }

            // Checked after the revision because the recorded index only has meaning for the
            // revision it was taken from.
            if (preparation.EntryIndex >= state.Ammo.Count)
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, preparation.BaseRevision, state.Revision);
            }

            AmmoEntry entry = state.Ammo[preparation.EntryIndex];
            string currentName = entry != null && entry.ItemValue != null && entry.ItemValue.ItemClass != null ? entry.ItemValue.ItemClass.GetItemName() : string.Empty;
            if (entry == null || !string.Equals(currentName, preparation.AmmoItemName, StringComparison.Ordinal))
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.RevisionConflict, preparation.BaseRevision, state.Revision);
            }

            long revision = state.Revision;
            int count = entry.Count;
            // The mutation kernel receives local copies of the revision and count by ref, so the
            // cached state is not touched here. Any status other than Committed is returned
            // unchanged.
            DTIOVirtualStoreCommitStatus status = DTIODroneVirtualStoreMutationKernel.TryApplyAmmoDebit(preparation.BaseRevision, ref revision, preparation.BeforeCount, preparation.ExactAmmoCost, ref count);
            if (status != DTIOVirtualStoreCommitStatus.Committed)
            {
                return CommitResult(status, preparation.BaseRevision, state.Revision);
            }

            // The new count goes onto a clone, and CommitWorkingState swaps it in only after
            // rechecking the revision on the server.
            StoreState working = state.Clone();
            working.Ammo[preparation.EntryIndex].Count = count;
            return CommitWorkingState(drone, working, preparation.BaseRevision, sync);
        }

        private static bool TryResolveCompatibleRound(EntityDrone drone, IList<string> allowedAmmo, out ItemValue ammoItemValue, out string realAmmoName, out int entryIndex, out int beforeCount, out int afterCount)
        {
            ammoItemValue = ItemValue.None;
            realAmmoName = string.Empty;
            entryIndex = -1;
            beforeCount = 0;
            afterCount = 0;
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return false;
            }

            int index = FindCompatibleEntry(drone, state, allowedAmmo, 1);
            if (index < 0)
            {
                return false;
            }

            AmmoEntry entry = state.Ammo[index];
            ammoItemValue = entry.ItemValue.Clone();
            realAmmoName = entry.ItemValue.ItemClass.GetItemName();
            entryIndex = index;
            beforeCount = entry.Count;
            afterCount = Math.Max(0, entry.Count);
            return true;
        }

        /// <summary>
        /// Search order is the stored preference for the installed weapon, then each allowed name
        /// in list order, then any allowed entry. With no preference, the first lookup gets an
        /// empty name, which already matches the first allowed entry with enough rounds. Example:
        /// preference B, entries A:5 and B:0, minimum 1 skips B and returns A.
        /// </summary>
        private static int FindCompatibleEntry(EntityDrone drone, StoreState state, IList<string> allowedAmmo, int minimumCount)
        {
            string preferred = GetPreferredAmmoForCurrentWeapon(drone, state);
            int index = FindAmmoEntry(state, allowedAmmo, preferred, minimumCount);
            for (int i = 0; index < 0 && allowedAmmo != null && i < allowedAmmo.Count; i++)
            {
                index = FindAmmoEntry(state, allowedAmmo, allowedAmmo[i], minimumCount);
            }

            if (index < 0)
            {
                index = FindAmmoEntry(state, allowedAmmo, string.Empty, minimumCount);
            }

            return index;
        }

        /// <summary>
        /// Returns null when the state cannot be loaded. Otherwise the transaction works on a
        /// clone, and nothing reaches the cache until Commit succeeds.
        /// </summary>
        public static VirtualStoreTransaction BeginTransaction(EntityDrone drone)
        {
            StoreState state;
            if (!TryGetState(drone, true, out state))
            {
                return null;
            }

            return new VirtualStoreTransaction(drone, state.Clone());
        }

        /// <summary>
        /// Base64 of the item's own binary form; null or empty items encode as an empty string.
        /// </summary>
        public static string EncodeItemValue(ItemValue value)
        {
            if (value == null || value.IsEmpty())
            {
                return string.Empty;
            }

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                value.Write(writer);
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static bool TryDecodeItemValue(string encoded, out ItemValue value)
        {
            value = ItemValue.None;
            if (string.IsNullOrEmpty(encoded))
            {
                return false;
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encoded)))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    ItemValue decoded = new ItemValue();
                    decoded.Read(reader);
                    // Rejects items that read as empty and any encoding with bytes left over after
                    // the item.
                    if (decoded.IsEmpty() || stream.Position != stream.Length)
                    {
                        return false;
                    }

                    value = decoded;
                    return true;
                }
            }
            catch
            {
                // Malformed Base64 or a stream that ends early lands here as a plain false.
                return false;
            }
        }

        /// <summary>
        /// Persists only a cached dirty state. A state with a pending sync request is synced even
        /// when sync is false.
        /// </summary>
        public static void Flush(EntityDrone drone, bool sync)
        {
            StoreState state;
            if (drone != null && States.TryGetValue(drone.entityId, out state) && state.Dirty)
            {
                Persist(drone, state, sync || state.NeedsSync);
            }
        }

        /// <summary>
        /// Loading here lets the server migrate a legacy bag as soon as the drone appears. The
        /// panel notification is skipped on dedicated servers.
        /// </summary>
        public static void NotifyAddedToWorld(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            EnsureLoaded(drone);
            if (!GameManager.IsDedicatedServer)
            {
                DTIOOperationPanelSessionController.NotifyDroneDeploymentState(drone);
            }
        }

        /// <summary>
        /// Persists pending changes at unload because the periodic flush skips drones marked for
        /// unload.
        /// </summary>
        public static void NotifyEntityUnload(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            Flush(drone, false);
        }

        /// <summary>
        /// Drops the cached state without persisting, so unsaved changes are lost unless Flush ran
        /// first.
        /// </summary>
        public static void Evict(EntityDrone drone)
        {
            if (drone != null)
            {
                States.Remove(drone.entityId);
            }
        }

        private static bool TryGetState(EntityDrone drone, bool allowMigration, out StoreState state)
        {
            state = null;
            if (drone == null || drone.OriginalItemValue == null || drone.OriginalItemValue.IsEmpty())
            {
                return false;
            }

            string payload;
            int schema = 0;
            // A payload counts only when the data entry is non-empty and the schema entry equals
            // CurrentSchemaVersion; any other schema value is handled as if no payload were
            // stored.
            bool hasPayload = drone.OriginalItemValue.TryGetMetadata(DataMetadataKey, out payload)
                && !string.IsNullOrEmpty(payload)
                && drone.OriginalItemValue.TryGetMetadata(SchemaMetadataKey, out schema)
                && schema == CurrentSchemaVersion;

            StoreState cached;
            if (States.TryGetValue(drone.entityId, out cached))
            {
                // A different OriginalItemValue object means the cached state belongs to another
                // item, so it is dropped and rebuilt below.
                if (ReferenceEquals(cached.OwnerItemValue, drone.OriginalItemValue))
                {
                    StoreState reloaded;
                    // A clean cache is replaced when the metadata holds a payload different from
                    // the one last written or read, so newer metadata wins. A dirty cache keeps
                    // its unsaved changes and ignores the metadata.
                    if (!cached.Dirty && hasPayload && !string.Equals(cached.LastPayload, payload, StringComparison.Ordinal) && TryDecode(payload, out reloaded))
                    {
                        reloaded.OwnerItemValue = drone.OriginalItemValue;
                        reloaded.Drone = drone;
                        reloaded.LastPayload = payload;
                        States[drone.entityId] = reloaded;
                        cached = reloaded;
                    }

                    state = cached;
                    return true;
                }

                States.Remove(drone.entityId);
            }

            if (hasPayload)
            {
                // An undecodable payload leaves nothing cached and fails, so every later call
                // tries the decode again.
                if (!TryDecode(payload, out state))
                {
                    DTIOLog.Warn("[VirtualStore] payload rejected drone=" + drone.entityId.ToString() + " schema=" + schema.ToString());
                    return false;
                }

                state.OwnerItemValue = drone.OriginalItemValue;
                state.Drone = drone;
                state.LastPayload = payload;
                States[drone.entityId] = state;
                return true;
            }

            // Without a payload, the store starts empty with capacity taken from the installed
            // weapon mod. Only the server, with migration allowed, moves bag contents in, and a
            // failed migration returns false without caching.
            state = CreateEmptyState(drone);
            if (allowMigration && IsServerAuthority())
            {
                if (!MigrateLegacyBag(drone, state))
                {
                    return false;
                }
            }
            else
            {
                // This path writes no metadata and leaves LastPayload empty, so any payload that
                // appears later differs from it and replaces this clean state.
                state.OwnerItemValue = drone.OriginalItemValue;
                state.Drone = drone;
                States[drone.entityId] = state;
            }

            return true;
        }

        private static StoreState CreateEmptyState(EntityDrone drone)
        {
            return new StoreState
            {
                OwnerItemValue = drone != null ? drone.OriginalItemValue : null,
                Drone = drone,
                AmmoCapacity = ComputeCapacity(drone)
            };
        }

        /// <summary>
        /// Moves legacy bag contents into the store on the server. It edits one clone of the bag
        /// slots and keeps a second clone for rollback.
        /// </summary>
        private static bool MigrateLegacyBag(EntityDrone drone, StoreState state)
        {
            if (drone == null || state == null)
            {
                return false;
            }

            ItemStack[] originalSlots = drone.bag != null ? ItemStack.Clone(drone.bag.GetSlots()) : null;
            ItemStack[] slots = originalSlots != null ? ItemStack.Clone(originalSlots) : null;
            int coreCount = 0;
            int movedAmmo = 0;
            ReadAllowedAmmo(drone, AllowedAmmo);
            try
            {
                for (int i = 0; slots != null && i < slots.Length; i++)
                {
                    ItemStack stack = slots[i];
                    if (stack == null || stack.IsEmpty() || stack.itemValue == null)
                    {
                        continue;
                    }

                    // Each battery stack yields one core while slots remain, and the rest of that
                    // stack stays in the bag. Example: a stack of 3 batteries fills one core and
                    // leaves 2 in the slot.
                    if (IsBattery(stack.itemValue) && coreCount < PowerCoreSlotCount)
                    {
                        state.PowerCores[coreCount++] = stack.itemValue.Clone();
                        int rest = Math.Max(0, stack.count - 1);
                        slots[i] = rest > 0 ? new ItemStack(stack.itemValue.Clone(), rest) : new ItemStack(ItemValue.None, 0);
                    }
                    else if (IsAllowed(stack.itemValue, AllowedAmmo))
                    {
                        // Ammo moves only up to the free capacity computed at creation; whatever
                        // does not fit stays in its bag slot.
                        int free = Math.Max(0, state.AmmoCapacity - CountAllAmmo(state));
                        int moved = Math.Min(Math.Max(0, stack.count), free);
                        if (moved > 0)
                        {
                            AddAmmoToState(state, stack.itemValue, moved);
                            movedAmmo += moved;
                            int rest = stack.count - moved;
                            slots[i] = rest > 0 ? new ItemStack(stack.itemValue.Clone(), rest) : new ItemStack(ItemValue.None, 0);
                        }
                    }
                }

                state.MigratedFromLegacyBag = true;
                // A migrated store starts at revision 1.
                state.Revision = 1L;
                // The payload is encoded before the bag is touched, so an encode failure throws
                // into the rollback with the bag still unchanged.
                string payload = Encode(state);
                if (string.IsNullOrEmpty(payload))
                {
                    throw new InvalidOperationException("encoded payload empty");
                }

                if (drone.bag != null && slots != null)
                {
                    drone.bag.SetSlots(ItemStack.Clone(slots));
                    drone.bag.Touched = true;
                }

                drone.OriginalItemValue.SetMetadata(SchemaMetadataKey, CurrentSchemaVersion);
                drone.OriginalItemValue.SetMetadata(DataMetadataKey, payload);
                state.LastPayload = payload;
                state.OwnerItemValue = drone.OriginalItemValue;
                state.Drone = drone;
                States[drone.entityId] = state;
                drone.bPlayerStatsChanged = true;
                if (slots != null)
                {
                    // The first sync is sent only when the bag had slots; the second is sent on
                    // every successful migration.
                    drone.SendSyncData(8);
                }

                drone.SendSyncData(128);
                DTIOLog.OperationPanel("virtual-store-migrate", "drone=" + drone.entityId.ToString() + " cores=" + coreCount.ToString() + " ammo=" + movedAmmo.ToString() + " capacity=" + state.AmmoCapacity.ToString());
                return true;
            }
            catch (Exception ex)
            {
                // Rollback restores the bag from the untouched clone, clears both metadata entries
                // and evicts any cached state.
                if (drone.bag != null && originalSlots != null)
                {
                    drone.bag.SetSlots(ItemStack.Clone(originalSlots));
                }

                drone.OriginalItemValue.SetMetadata(SchemaMetadataKey, 0);
                drone.OriginalItemValue.SetMetadata(DataMetadataKey, string.Empty);
                States.Remove(drone.entityId);
                DTIOLog.Warn("[VirtualStore] migration rollback drone=" + drone.entityId.ToString() + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs only with server authority. Every FlushIntervalSeconds it persists the dirty states
        /// of drones not marked for unload, syncing those that requested it.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            flushTimer -= Time.deltaTime;
            if (flushTimer > 0f)
            {
                return;
            }

            flushTimer = FlushIntervalSeconds;
            StateKeys.Clear();
            foreach (KeyValuePair<int, StoreState> pair in States)
            {
                StateKeys.Add(pair.Key);
            }

            for (int i = 0; i < StateKeys.Count; i++)
            {
                StoreState state;
                if (States.TryGetValue(StateKeys[i], out state) && state != null && state.Dirty && state.Drone != null && !state.Drone.IsMarkedForUnload())
                {
                    Persist(state.Drone, state, state.NeedsSync);
                }
            }
        }

        /// <summary>
        /// Persists every dirty state without sending sync, including drones marked for unload.
        /// </summary>
        private static void FlushAll()
        {
            StateKeys.Clear();
            foreach (KeyValuePair<int, StoreState> pair in States)
            {
                StateKeys.Add(pair.Key);
            }

            for (int i = 0; i < StateKeys.Count; i++)
            {
                StoreState state;
                if (States.TryGetValue(StateKeys[i], out state) && state != null && state.Dirty && state.Drone != null)
                {
                    Persist(state.Drone, state, false);
                }
            }
        }

        /// <summary>
        /// Flushes before Reset because Reset discards every cached state.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            FlushAll();
            Reset();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            FlushAll();
            Reset();
        }

        /// <summary>
        /// Clears the cache, the scratch lists and the timer so a later world starts with no
        /// leftover state. The registered flag stays set.
        /// </summary>
        private static void Reset()
        {
            States.Clear();
            StateKeys.Clear();
            AllowedAmmo.Clear();
            flushTimer = 0f;
        }

        /// <summary>
        /// Treats the absence of a ConnectionManager as server authority.
        /// </summary>
        private static bool IsServerAuthority()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager == null || connectionManager.IsServer;
        }

        /// <summary>
        /// Writes the schema and payload metadata and records the payload as LastPayload, so
        /// TryGetState will not reload it. It also clears Dirty and NeedsSync; sync data goes out
        /// only when sync is set.
        /// </summary>
        private static void Persist(EntityDrone drone, StoreState state, bool sync)
        {
            if (drone == null || drone.OriginalItemValue == null || state == null)
            {
                return;
            }

            string payload = Encode(state);
            drone.OriginalItemValue.SetMetadata(SchemaMetadataKey, CurrentSchemaVersion);
            drone.OriginalItemValue.SetMetadata(DataMetadataKey, payload);
            state.LastPayload = payload;
            state.OwnerItemValue = drone.OriginalItemValue;
            state.Drone = drone;
            state.Dirty = false;
            state.NeedsSync = false;
            drone.bPlayerStatsChanged = true;
            if (sync)
            {
                drone.SendSyncData(128);
            }
        }

        /// <summary>
        /// Every call bumps Revision, which invalidates any preparation or transaction captured
        /// before it. Sync requests accumulate until the next Persist.
        /// </summary>
        private static void MarkDirty(StoreState state, bool sync)
        {
            if (state == null)
            {
                return;
            }

            state.Revision++;
            state.Dirty = true;
            state.NeedsSync |= sync;
        }

        /// <summary>
        /// Installs a working state as the cached state and persists it at once. Only the server
        /// commits, and it reloads the current state to check that the revision has not moved since
        /// baseRevision, so two transactions from the same base cannot both commit.
        /// </summary>
        private static DTIOVirtualStoreCommitResult CommitWorkingState(EntityDrone drone, StoreState working, long baseRevision, bool sync)
        {
            if (!IsServerAuthority())
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.NotServerAuthority, baseRevision, -1L);
            }

            if (drone == null || working == null || drone.OriginalItemValue == null)
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, baseRevision, -1L);
            }

            StoreState current;
            if (!TryGetState(drone, true, out current))
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, baseRevision, -1L);
            }

            if (current.Revision != baseRevision)
            {
                return CommitResult(DTIOVirtualStoreCommitStatus.RevisionConflict, baseRevision, current.Revision);
            }

            // The new revision is always base plus one, whatever the working copy's own revision
            // became through RefreshCapacity.
            working.Revision = baseRevision + 1L;
            working.OwnerItemValue = drone.OriginalItemValue;
            working.Drone = drone;
            working.Dirty = true;
            working.NeedsSync = sync;
            States[drone.entityId] = working;
            Persist(drone, working, sync);
            return CommitResult(DTIOVirtualStoreCommitStatus.Committed, baseRevision, working.Revision);
        }

        private static DTIOVirtualStoreCommitResult CommitResult(DTIOVirtualStoreCommitStatus status, long baseRevision, long currentRevision)
        {
            return new DTIOVirtualStoreCommitResult(status, baseRevision, currentRevision);
        }

        /// <summary>
        /// Capacity is the larger of the weapon mod's tactical reference capacity and a bag
        /// equivalent: the largest allowed-ammo stack size times the bag slot count. It is 0
        /// without a weapon mod. Example: stack 300 and 8 slots give 2400, which wins over a
        /// reference of 500.
        /// </summary>
        private static int ComputeCapacity(EntityDrone drone)
        {
            ItemValue weaponMod;
            if (!DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                return 0;
            }

            ReadAllowedAmmo(drone, AllowedAmmo);
            int largestStack = 0;
            for (int i = 0; i < AllowedAmmo.Count; i++)
            {
                ItemValue ammo = ItemClass.GetItem(AllowedAmmo[i], false);
                if (ammo != null && !ammo.IsEmpty() && ammo.ItemClass != null && ammo.ItemClass.Stacknumber != null)
                {
                    // Ammo items whose Stacknumber is null are ignored, and a MaxCount below 1
                    // counts as 1.
                    largestStack = Math.Max(largestStack, Math.Max(1, ammo.ItemClass.MaxCount));
                }
            }

            int slotCount = drone != null && drone.bag != null && drone.bag.GetSlots() != null ? drone.bag.GetSlots().Length : 0;
            int bagCapacity = largestStack > 0 && slotCount > 0 ? largestStack * slotCount : 0;
            return Math.Max(DTIODroneGunRuntime.GetTacticalAmmoReferenceCapacity(weaponMod), bagCapacity);
        }

        /// <summary>
        /// Never sets capacity below the ammo already stored. Only a changed value is written, and
        /// on the server it also marks the state dirty with sync.
        /// </summary>
        private static void RefreshCapacity(EntityDrone drone, StoreState state)
        {
            int computed = ComputeCapacity(drone);
            int capacity = Math.Max(CountAllAmmo(state), computed);
            if (capacity != state.AmmoCapacity)
            {
                state.AmmoCapacity = capacity;
                if (IsServerAuthority())
                {
                    MarkDirty(state, true);
                }
            }
        }

        private static void ReadAllowedAmmo(EntityDrone drone, List<string> output)
        {
            output.Clear();
            ItemValue weaponMod;
            if (DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                DTIODroneGunRuntime.ReadAmmoItems(weaponMod, output);
            }
        }

        /// <summary>
        /// Negative counts are treated as zero.
        /// </summary>
        private static int CountAllAmmo(StoreState state)
        {
            int total = 0;
            for (int i = 0; state != null && i < state.Ammo.Count; i++)
            {
                if (state.Ammo[i] != null)
                {
                    total += Math.Max(0, state.Ammo[i].Count);
                }
            }

            return Math.Max(0, total);
        }

        /// <summary>
        /// Adds up to the free capacity and returns how many were accepted. An entry whose
        /// ItemValue Equals the incoming one is topped up; otherwise a new entry is appended.
        /// Example: capacity 100, stored 90, adding 25 accepts 10.
        /// </summary>
        private static int AddAmmoToState(StoreState state, ItemValue itemValue, int count)
        {
            if (state == null || itemValue == null || itemValue.IsEmpty() || count <= 0)
            {
                return 0;
            }

            int accepted = Math.Min(count, Math.Max(0, state.AmmoCapacity - CountAllAmmo(state)));
            if (accepted <= 0)
            {
                return 0;
            }

            for (int i = 0; i < state.Ammo.Count; i++)
            {
                AmmoEntry entry = state.Ammo[i];
                if (entry != null && entry.ItemValue != null && entry.ItemValue.Equals(itemValue))
                {
                    entry.Count += accepted;
                    return accepted;
                }
            }

            state.Ammo.Add(new AmmoEntry(itemValue.Clone(), accepted));
            return accepted;
        }

        /// <summary>
        /// Returns the first entry in store order that is allowed, holds at least minimumCount and
        /// matches desiredName case-insensitively, with an empty name matching any entry; returns
        /// -1 when none qualify.
        /// </summary>
        private static int FindAmmoEntry(StoreState state, IList<string> allowedAmmo, string desiredName, int minimumCount)
        {
            for (int i = 0; state != null && i < state.Ammo.Count; i++)
            {
                AmmoEntry entry = state.Ammo[i];
                if (entry != null && entry.Count >= minimumCount && IsAllowed(entry.ItemValue, allowedAmmo))
                {
                    string itemName = entry.ItemValue.ItemClass.GetItemName();
                    if (string.IsNullOrEmpty(desiredName) || string.Equals(itemName, desiredName, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Case-insensitive name match against the list. Null or empty items and a null list are
        /// never allowed.
        /// </summary>
        private static bool IsAllowed(ItemValue value, IList<string> allowedAmmo)
        {
            if (value == null || value.IsEmpty() || value.ItemClass == null || allowedAmmo == null)
            {
                return false;
            }

            string itemName = value.ItemClass.GetItemName();
            for (int i = 0; i < allowedAmmo.Count; i++)
            {
                if (string.Equals(itemName, allowedAmmo[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only items named carBattery count as power cores.
        /// </summary>
        private static bool IsBattery(ItemValue value)
        {
            return value != null && !value.IsEmpty() && value.ItemClass != null && string.Equals(value.ItemClass.GetItemName(), "carBattery", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetWeaponItemName(EntityDrone drone)
        {
            ItemValue weaponMod;
            if (!DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod) || weaponMod == null || weaponMod.ItemClass == null)
            {
                return string.Empty;
            }

            return weaponMod.ItemClass.GetItemName();
        }

        /// <summary>
        /// Empty when no weapon mod is installed or the store has no preference for its name; the
        /// lookup is case-insensitive.
        /// </summary>
        private static string GetPreferredAmmoForCurrentWeapon(EntityDrone drone, StoreState state)
        {
            string weaponName = GetWeaponItemName(drone);
            string preferred;
            if (string.IsNullOrEmpty(weaponName) || !state.PreferredAmmo.TryGetValue(weaponName, out preferred))
            {
                return string.Empty;
            }

            return preferred;
        }

        private static bool IsPreferredForCurrentWeapon(EntityDrone drone, StoreState state, string itemName)
        {
            return string.Equals(GetPreferredAmmoForCurrentWeapon(drone, state), itemName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Body layout, which TryDecode reads in the same order: magic, schema, revision, two
        /// flags, capacity, core slot count byte, each core item, ammo count followed by item and
        /// count pairs, then preference count followed by name pairs. The envelope holds the body
        /// length, the body and the body checksum, all Base64 encoded.
        /// </summary>
        private static string Encode(StoreState state)
        {
            byte[] body;
            using (MemoryStream bodyStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(bodyStream))
                {
                    writer.Write(PayloadMagic);
                    writer.Write(CurrentSchemaVersion);
                    writer.Write(state.Revision);
                    writer.Write(state.MigratedFromLegacyBag);
                    writer.Write(state.StartupPromptAcknowledged);
                    writer.Write(state.AmmoCapacity);
                    writer.Write((byte)PowerCoreSlotCount);
                    for (int i = 0; i < PowerCoreSlotCount; i++)
                    {
                        ItemValue.Write(state.PowerCores[i], writer);
                    }

                    writer.Write(state.Ammo.Count);
                    for (int i = 0; i < state.Ammo.Count; i++)
                    {
                        AmmoEntry entry = state.Ammo[i];
                        ItemValue.Write(entry != null ? entry.ItemValue : null, writer);
                        // Null entries are written as an empty item with count 0, and TryDecode
                        // drops them.
                        writer.Write(entry != null ? Math.Max(0, entry.Count) : 0);
                    }

                    writer.Write(state.PreferredAmmo.Count);
                    foreach (KeyValuePair<string, string> pair in state.PreferredAmmo)
                    {
                        writer.Write(pair.Key ?? string.Empty);
                        writer.Write(pair.Value ?? string.Empty);
                    }

                    writer.Flush();
                }

                body = bodyStream.ToArray();
            }

            uint checksum = ComputeChecksum(body, 0, body.Length);
            using (MemoryStream envelopeStream = new MemoryStream())
            using (BinaryWriter envelope = new BinaryWriter(envelopeStream))
            {
                envelope.Write(body.Length);
                envelope.Write(body);
                envelope.Write(checksum);
                envelope.Flush();
                return Convert.ToBase64String(envelopeStream.ToArray());
            }
        }

        private static bool TryDecode(string payload, out StoreState state)
        {
            state = null;
            try
            {
                byte[] raw = Convert.FromBase64String(payload ?? string.Empty);
                using (MemoryStream envelopeStream = new MemoryStream(raw))
                using (BinaryReader envelope = new BinaryReader(envelopeStream))
                {
                    // The envelope adds a 4-byte length and a 4-byte checksum around the body,
                    // hence the 8-byte allowance. Example: a 100-byte body gives 108 raw bytes, so
                    // any stated length over 100 is rejected.
                    int length = envelope.ReadInt32();
                    if (length <= 0 || length > raw.Length - 8)
                    {
                        return false;
                    }

                    byte[] body = envelope.ReadBytes(length);
                    uint checksum = envelope.ReadUInt32();
                    // ReadBytes can return fewer bytes than requested at the end of a stream, so
                    // the length is checked again before the checksum is compared.
                    if (body.Length != length || checksum != ComputeChecksum(body, 0, body.Length))
                    {
                        return false;
                    }

                    using (MemoryStream bodyStream = new MemoryStream(body))
                    using (BinaryReader reader = new BinaryReader(bodyStream))
                    {
                        if (reader.ReadInt32() != PayloadMagic || reader.ReadInt32() != CurrentSchemaVersion)
                        {
                            return false;
                        }

                        StoreState decoded = new StoreState();
                        // Negative revision and capacity values are raised to zero.
                        decoded.Revision = Math.Max(0L, reader.ReadInt64());
                        decoded.MigratedFromLegacyBag = reader.ReadBoolean();
                        decoded.StartupPromptAcknowledged = reader.ReadBoolean();
                        decoded.AmmoCapacity = Math.Max(0, reader.ReadInt32());
                        if (reader.ReadByte() != PowerCoreSlotCount)
                        {
                            return false;
                        }

                        for (int i = 0; i < PowerCoreSlotCount; i++)
                        {
                            ItemValue core = new ItemValue();
                            core.Read(reader);
                            decoded.PowerCores[i] = core.IsEmpty() ? null : core;
                        }

                        int ammoCount = reader.ReadInt32();
                        // Counts outside 0 to 128 reject the payload before any entry is read.
                        if (ammoCount < 0 || ammoCount > 128)
                        {
                            return false;
                        }

                        for (int i = 0; i < ammoCount; i++)
                        {
                            ItemValue ammo = new ItemValue();
                            ammo.Read(reader);
                            int count = reader.ReadInt32();
                            // Empty items and non-positive counts are dropped rather than
                            // rejecting the payload.
                            if (!ammo.IsEmpty() && count > 0)
                            {
                                decoded.Ammo.Add(new AmmoEntry(ammo, count));
                            }
                        }

                        int preferredCount = reader.ReadInt32();
                        if (preferredCount < 0 || preferredCount > 64)
                        {
                            return false;
                        }

                        for (int i = 0; i < preferredCount; i++)
                        {
                            string weaponName = reader.ReadString();
                            string ammoName = reader.ReadString();
                            if (!string.IsNullOrEmpty(weaponName) && !string.IsNullOrEmpty(ammoName))
                            {
                                decoded.PreferredAmmo[weaponName] = ammoName;
                            }
                        }

                        // Bytes left after the preferences reject the payload.
                        if (bodyStream.Position != bodyStream.Length)
                        {
                            return false;
                        }

                        state = decoded;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including bad Base64 or a stream that ends early, is logged and
                // reported as failure.
                DTIOLog.Warn("[VirtualStore] decode failed error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 32-bit FNV-1a hash over the byte range, used to detect damaged payloads.
        /// </summary>
        private static uint ComputeChecksum(byte[] bytes, int offset, int count)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < count; i++)
            {
                hash ^= bytes[offset + i];
                hash *= 16777619u;
            }

            return hash;
        }

        /// <summary>
        /// Stages edits on a cloned StoreState and applies them with one revision-checked Commit;
        /// Dispose abandons the copy. Mutators return false or 0 and change nothing when the copy
        /// is gone or the input is invalid.
        /// </summary>
        public sealed class VirtualStoreTransaction : System.IDisposable
        {
            private readonly EntityDrone drone;
            private readonly long baseRevision;
            private StoreState working;
            private bool completed;

            internal VirtualStoreTransaction(EntityDrone drone, StoreState working)
            {
                this.drone = drone;
                this.working = working;
                // The base revision is taken before RefreshCapacity, whose dirty mark changes only
                // the copy.
                baseRevision = working != null ? working.Revision : -1L;
                RefreshCapacity(drone, working);
            }

            public long BaseRevision { get { return baseRevision; } }
            public int AmmoCapacity { get { return working == null ? 0 : working.AmmoCapacity; } }
            public int AmmoCount { get { return CountAllAmmo(working); } }

            /// <summary>
            /// Puts a clone of the battery into the slot and returns a clone of any previous item.
            /// Non-battery items and out-of-range slots are refused.
            /// </summary>
            public bool InstallPowerCore(ItemValue battery, int slotIndex, out ItemValue replaced)
            {
                replaced = ItemValue.None;
                if (working == null || !IsBattery(battery) || slotIndex < 0 || slotIndex >= PowerCoreSlotCount)
                {
                    return false;
                }

                ItemValue current = working.PowerCores[slotIndex];
                if (current != null && !current.IsEmpty())
                {
                    replaced = current.Clone();
                }

                working.PowerCores[slotIndex] = battery.Clone();
                return true;
            }

            public bool RemovePowerCore(int slotIndex, out ItemValue removed)
            {
                removed = ItemValue.None;
                if (working == null || slotIndex < 0 || slotIndex >= PowerCoreSlotCount || !IsBattery(working.PowerCores[slotIndex]))
                {
                    return false;
                }

                removed = working.PowerCores[slotIndex].Clone();
                working.PowerCores[slotIndex] = null;
                return true;
            }

            /// <summary>
            /// Accepts only ammo allowed by the currently installed weapon mod, limited to the
            /// remaining capacity of the copy.
            /// </summary>
            public int AddAmmo(ItemValue ammo, int count)
            {
                ReadAllowedAmmo(drone, AllowedAmmo);
                if (!IsAllowed(ammo, AllowedAmmo))
                {
                    return 0;
                }

                return AddAmmoToState(working, ammo, count);
            }

            /// <summary>
            /// Takes up to count rounds of the named item, walking entries back to front so
            /// RemoveAt never shifts an entry still to be visited. template is a clone of the first
            /// matching entry found, and the return value may be below count.
            /// </summary>
            public int RemoveAmmo(string itemName, int count, out ItemValue template)
            {
                template = ItemValue.None;
                if (working == null || string.IsNullOrEmpty(itemName) || count <= 0)
                {
                    return 0;
                }

                int pending = count;
                int removed = 0;
                for (int i = working.Ammo.Count - 1; i >= 0 && pending > 0; i--)
                {
                    AmmoEntry entry = working.Ammo[i];
                    if (entry == null || entry.Count <= 0 || entry.ItemValue == null || entry.ItemValue.ItemClass == null || !string.Equals(entry.ItemValue.ItemClass.GetItemName(), itemName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (template == null || template.IsEmpty())
                    {
                        template = entry.ItemValue.Clone();
                    }

                    int taken = Math.Min(entry.Count, pending);
                    entry.Count -= taken;
                    pending -= taken;
                    removed += taken;
                    if (entry.Count <= 0)
                    {
                        working.Ammo.RemoveAt(i);
                    }
                }

                return removed;
            }

            /// <summary>
            /// The weapon name must match the installed weapon mod, and the ammo name must be in
            /// its allowed list; both comparisons are case-insensitive.
            /// </summary>
            public bool SetPreferredAmmo(string weaponItemName, string ammoItemName)
            {
                if (working == null || string.IsNullOrEmpty(weaponItemName) || string.IsNullOrEmpty(ammoItemName))
                {
                    return false;
                }

                ItemValue weaponMod;
                if (!DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod) || weaponMod == null || weaponMod.ItemClass == null || !string.Equals(weaponMod.ItemClass.GetItemName(), weaponItemName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                ReadAllowedAmmo(drone, AllowedAmmo);
                bool allowed = false;
                for (int i = 0; i < AllowedAmmo.Count; i++)
                {
                    if (string.Equals(AllowedAmmo[i], ammoItemName, StringComparison.OrdinalIgnoreCase))
                    {
                        allowed = true;
                        break;
                    }
                }

                if (!allowed)
                {
                    return false;
                }

                working.PreferredAmmo[weaponItemName] = ammoItemName;
                return true;
            }

            public void AcknowledgeStartupPrompt()
            {
                if (working != null)
                {
                    working.StartupPromptAcknowledged = true;
                }
            }

            /// <summary>
            /// Only a Committed result closes the transaction. After a conflict it stays open, but
            /// its base revision no longer matches the store.
            /// </summary>
            public DTIOVirtualStoreCommitResult Commit(bool sync)
            {
                if (completed || working == null)
                {
                    return DTIODroneVirtualStoreRuntime.CommitResult(DTIOVirtualStoreCommitStatus.InvalidTransaction, baseRevision, -1L);
                }

                DTIOVirtualStoreCommitResult result = CommitWorkingState(drone, working, baseRevision, sync);
                if (result.Committed)
                {
                    completed = true;
                }

                return result;
            }

            /// <summary>
            /// Marks the transaction done and drops the copy, so a later Commit returns
            /// InvalidTransaction.
            /// </summary>
            public void Dispose()
            {
                completed = true;
                working = null;
            }
        }

        /// <summary>
        /// In-memory store for one drone. Revision through PreferredAmmo are persisted;
        /// OwnerItemValue, Drone, Dirty, NeedsSync and LastPayload only track cache bookkeeping.
        /// </summary>
        internal sealed class StoreState
        {
            internal long Revision;
            internal bool MigratedFromLegacyBag;
            internal bool StartupPromptAcknowledged;
            internal int AmmoCapacity;
            internal ItemValue OwnerItemValue;
            internal EntityDrone Drone;
            internal bool Dirty;
            /// <summary>
            /// Set when a change should be sent out with the next Persist.
            /// </summary>
            internal bool NeedsSync;
            internal readonly ItemValue[] PowerCores = new ItemValue[PowerCoreSlotCount];
            internal readonly List<AmmoEntry> Ammo = new List<AmmoEntry>();
            internal readonly Dictionary<string, string> PreferredAmmo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Payload last read or written, compared with the metadata to detect newer data.
            /// </summary>
            internal string LastPayload = string.Empty;

            /// <summary>
            /// Clones cores, ammo entries and preferences, skips null ammo entries and shares the
            /// OwnerItemValue and Drone references. Dirty and NeedsSync start false in the copy.
            /// </summary>
            internal StoreState Clone()
            {
                StoreState copy = new StoreState();
                copy.Revision = Revision;
                copy.MigratedFromLegacyBag = MigratedFromLegacyBag;
                copy.StartupPromptAcknowledged = StartupPromptAcknowledged;
                copy.AmmoCapacity = AmmoCapacity;
                for (int i = 0; i < PowerCoreSlotCount; i++)
                {
                    copy.PowerCores[i] = PowerCores[i] != null ? PowerCores[i].Clone() : null;
                }

                for (int i = 0; i < Ammo.Count; i++)
                {
                    if (Ammo[i] != null)
                    {
                        copy.Ammo.Add(Ammo[i].Clone());
                    }
                }

                foreach (KeyValuePair<string, string> pair in PreferredAmmo)
                {
                    copy.PreferredAmmo[pair.Key] = pair.Value;
                }

                copy.OwnerItemValue = OwnerItemValue;
                copy.Drone = Drone;
                copy.LastPayload = LastPayload;
                return copy;
            }
        }

        /// <summary>
        /// Stored count for one distinct ammo item; the constructor clamps negative counts to zero.
        /// </summary>
        internal sealed class AmmoEntry
        {
            internal ItemValue ItemValue;
            internal int Count;

            internal AmmoEntry(ItemValue itemValue, int count)
            {
                ItemValue = itemValue;
                Count = Math.Max(0, count);
            }

            internal AmmoEntry Clone() { return new AmmoEntry(ItemValue != null ? ItemValue.Clone() : null, Count); }
        }
    }
}

/*
 * Keeps a static registry of external weapon adapters, each mapped to the drone id that was
 * current while it initialized. It issues one short-lived shot authorization per adapter on the
 * server and turns it into a single-use shot context once ammo is committed. Adapters are torn
 * down per drone, by the once-a-second maintenance prune, and at world or game shutdown. The
 * expected order per shot is TryAuthorizeExternalShot, then CreateAuthorizedExternalShotContext,
 * for the same adapter. Several methods share ExternalBuffer as scratch space. Each one clears it
 * before and after use, so none of them may call another one that also fills it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // External weapons: the adapters built for a DTIOExternalWeaponId module are
    // tracked here, every shot is authorized here against the same gates as the built-in
    // guns, and they are cancelled or shut down with the drone, the world and the game.
    public static partial class DTIODroneGunRuntime
    {
        /// <summary>
        /// Seconds an authorization stays valid: one issued at Time.time 10.0 expires at 10.5, and
        /// a context requested at 10.6 is refused.
        /// </summary>
        private const float ExternalAuthorizationLifetime = 0.5f;
        /// <summary>
        /// Cap on distinct diagnostic keys remembered by LogExternalWeaponDiagnostic; once reached,
        /// new keys are no longer deduplicated.
        /// </summary>
        private const int MaximumExternalDiagnosticKeys = 256;

        /// <summary>
        /// What is remembered between authorizing a shot and building its context; the drone and
        /// owner ids in the context come from here, not from the caller.
        /// </summary>
        private struct PendingExternalAuthorization
        {
            public int DroneId;
            public int OwnerId;
            public DTIODroneExternalShotAuthorization Authorization;
            public float ExpiresAt;
        }

        // Adapter -> drone it was installed on (-1 when built outside an install).
        private static readonly Dictionary<DTIOExternalDroneWeaponAdapter, int> TrackedExternalWeapons =
            new Dictionary<DTIOExternalDroneWeaponAdapter, int>();
        /// <summary>
        /// At most one pending authorization per adapter; authorizing again replaces the earlier
        /// one.
        /// </summary>
        private static readonly Dictionary<DTIOExternalDroneWeaponAdapter, PendingExternalAuthorization> PendingExternalAuthorizations =
            new Dictionary<DTIOExternalDroneWeaponAdapter, PendingExternalAuthorization>();
        private static readonly HashSet<string> LoggedExternalDiagnostics = new HashSet<string>();
        /// <summary>
        /// Shared scratch list: adapters are gathered here first, so Shutdown, Cancel and Remove
        /// never run while a dictionary is being enumerated, which would throw.
        /// </summary>
        private static readonly List<DTIOExternalDroneWeaponAdapter> ExternalBuffer = new List<DTIOExternalDroneWeaponAdapter>();
        /// <summary>
        /// Drone id that TrackExternalWeapon records; it is set only for the duration of
        /// TryInitialize in InstallExternalWeapon and is -1 otherwise.
        /// </summary>
        private static int installingDroneId = -1;
        /// <summary>
        /// Pre-incremented when a context is built, so the first shot id issued is 1.
        /// </summary>
        private static long nextExternalShotId;

        /// <summary>
        /// A call made during InstallExternalWeapon's initialize window records that drone's id.
        /// Any other call records -1, which PruneExternalWeapons skips. Tracking the same adapter
        /// again overwrites its drone id.
        /// </summary>
        internal static void TrackExternalWeapon(DTIOExternalDroneWeaponAdapter weapon)
        {
            if (weapon == null)
            {
                return;
            }

            TrackedExternalWeapons[weapon] = installingDroneId;
            DebugLog("external-track provider=" + weapon.ProviderId
                + " id=" + weapon.WeaponTypeId + " drone=" + installingDroneId);
        }

        /// <summary>
        /// Also drops any pending authorization, so an untracked adapter cannot later produce a
        /// shot context; the log line is written only if the adapter was actually tracked.
        /// </summary>
        internal static void UntrackExternalWeapon(DTIOExternalDroneWeaponAdapter weapon)
        {
            if (weapon == null)
            {
                return;
            }

            PendingExternalAuthorizations.Remove(weapon);
            if (TrackedExternalWeapons.Remove(weapon))
            {
                DebugLog("external-untrack provider=" + weapon.ProviderId + " id=" + weapon.WeaponTypeId);
            }
        }

        // Server-side authorization of one external shot: the adapter must be installed on
        // this drone and the shot must pass the same commit gate as a built-in gun.
        internal static bool TryAuthorizeExternalShot(
            EntityDrone drone,
            DTIOExternalDroneWeaponAdapter weapon,
            EntityAlive target,
            out DTIODroneExternalShotAuthorization authorization,
            out string rejection)
        {
            // The default rejection covers the null-argument case, which returns without setting a
            // more specific reason.
            authorization = default(DTIODroneExternalShotAuthorization);
            rejection = "invalid-context";
            if (!IsServerAuthority())
            {
                rejection = "not-server";
                return false;
            }
            if (drone == null || weapon == null || target == null)
            {
                return false;
            }
            // An adapter that is installed but no longer tracked, for example after
            // UntrackExternalWeapon, is refused here.
            if (!weapon.IsOperational || !TrackedExternalWeapons.ContainsKey(weapon))
            {
                rejection = "weapon-not-operational";
                return false;
            }

            List<DroneWeapons.Weapon> installed = drone.GetInstalledWeapons();
            if (installed == null || !installed.Contains(weapon))
            {
                rejection = "weapon-not-installed";
                return false;
            }

            string behaviorBlocker;
            // Combat must be the behavior allowed to run; the coordinator's blocker name is
            // prefixed with "behavior-" in the rejection.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.Combat, out behaviorBlocker))
            {
                rejection = "behavior-" + behaviorBlocker;
                return false;
            }

            string commitReason;
            if (!CanCommitCombatFire(drone, weapon, target, out commitReason))
            {
                rejection = commitReason;
                return false;
            }

            Vector3 aimPoint;
            // Without a current aim solution the shot is authorized at the target's chest position
            // instead.
            if (!DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(drone, target, out aimPoint))
            {
                aimPoint = target.getChestPosition();
            }

            // Direction runs from the resolved muzzle of the adapter's weapon joint to the aim
            // point.
            Vector3 muzzle = ResolveGunMuzzle(drone, weapon.WeaponJoint, target).WorldPosition;
            Vector3 direction = aimPoint - muzzle;
            // 0.0001 squared is a distance of 0.01; closer than that, the normalized direction
            // would be meaningless.
            if (direction.sqrMagnitude <= 0.0001f)
            {
                rejection = "degenerate-direction";
                return false;
            }

            // The combat policy revision is stamped into the authorization; the context step
            // rejects a caller copy whose revision differs from the stored one.
            authorization.CombatAuthorityRevision = DTIODroneCombatPolicyRuntime.GetAuthorityRevision(drone);
            authorization.TargetId = target.entityId;
            authorization.Muzzle = muzzle;
            authorization.AuthorizedAimPoint = aimPoint;
            authorization.AuthorizedDirection = direction.normalized;

            PendingExternalAuthorization pending = new PendingExternalAuthorization();
            pending.DroneId = drone.entityId;
            pending.OwnerId = drone.belongsPlayerId;
            pending.Authorization = authorization;
            // The expiry is checked both by CreateAuthorizedExternalShotContext and by
            // PruneExternalWeapons.
            pending.ExpiresAt = Time.time + ExternalAuthorizationLifetime;
            PendingExternalAuthorizations[weapon] = pending;
            // Success is signalled by an empty rejection string.
            rejection = string.Empty;
            return true;
        }

        // Builds the provider's immutable shot context from the authorization issued just
        // before and the committed ammo; each authorization is used once.
        internal static DTIOAuthorizedShotContextV1 CreateAuthorizedExternalShotContext(
            DTIOExternalDroneWeaponAdapter weapon,
            DTIODroneExternalShotAuthorization authorization,
            DTIOVirtualStoreCommitResult ammoCommit,
            ItemValue payloadItem)
        {
            // Ammo must already be committed before a context is built; an uncommitted or missing
            // commit yields null and leaves the pending authorization in place.
            if (weapon == null || ammoCommit == null || !ammoCommit.Committed || weapon.Descriptor == null)
            {
                return null;
            }

            PendingExternalAuthorization pending;
            if (!PendingExternalAuthorizations.TryGetValue(weapon, out pending))
            {
                LogExternalWeaponDiagnostic(
                    "context:" + weapon.ProviderId + ":" + weapon.WeaponTypeId + ":no-authorization",
                    "External weapon shot context refused provider=" + weapon.ProviderId
                    + " id=" + weapon.WeaponTypeId + ": no pending authorization.");
                return null;
            }

            // Removed before the checks, so a stale or mismatched authorization is also used up;
            // the caller must authorize again before retrying.
            PendingExternalAuthorizations.Remove(weapon);
            // The caller's authorization must carry the same target id and revision as the stored
            // one, and must be used within the lifetime.
            if (Time.time > pending.ExpiresAt
                || pending.Authorization.TargetId != authorization.TargetId
                || pending.Authorization.CombatAuthorityRevision != authorization.CombatAuthorityRevision)
            {
                LogExternalWeaponDiagnostic(
                    "context:" + weapon.ProviderId + ":" + weapon.WeaponTypeId + ":stale-authorization",
                    "External weapon shot context refused provider=" + weapon.ProviderId
                    + " id=" + weapon.WeaponTypeId + ": the authorization is stale or does not match.");
                return null;
            }

            // The context combines the new shot id, the authorized revision, the ammo store
            // revision from the commit, the adapter's identity and the ids from the stored pending
            // entry.
            return new DTIOAuthorizedShotContextV1(
                ++nextExternalShotId,
                authorization.CombatAuthorityRevision,
                ammoCommit.CurrentRevision,
                weapon.ProviderId,
                weapon.WeaponTypeId,
                weapon.RegistrationFingerprint,
                pending.DroneId,
                pending.OwnerId,
                authorization.TargetId,
                authorization.Muzzle,
                authorization.AuthorizedAimPoint,
                authorization.AuthorizedDirection,
                weapon.Descriptor.AuthorizationKind,
                weapon.modItem,
                payloadItem);
        }

        // Cancels what the drone's external weapons are doing (their session ends, they stay installed).
        public static void NotifyExternalWeaponLifecycle(EntityDrone drone, DTIODroneWeaponLifecycleReasonV1 reason)
        {
            // Only adapters still in the drone's installed list are cancelled; a null drone leaves
            // the buffer empty and does nothing.
            CollectExternalWeapons(drone);
            for (int i = 0; i < ExternalBuffer.Count; i++)
            {
                // The pending authorization is dropped before Cancel, so a cancelled session
                // cannot turn an earlier authorization into a shot.
                PendingExternalAuthorizations.Remove(ExternalBuffer[i]);
                ExternalBuffer[i].Cancel(reason);
            }
            ExternalBuffer.Clear();
        }

        // Shuts down and removes the drone's external weapons.
        public static void ShutdownExternalWeapons(EntityDrone drone, DTIODroneWeaponLifecycleReasonV1 reason)
        {
            if (drone == null)
            {
                return;
            }

            // The buffer starts with the installed adapters. Adapters tracked for this drone but
            // already missing from its list are added too, so they also get shut down.
            CollectExternalWeapons(drone);
            foreach (KeyValuePair<DTIOExternalDroneWeaponAdapter, int> entry in TrackedExternalWeapons)
            {
                if (entry.Value == drone.entityId && !ExternalBuffer.Contains(entry.Key))
                {
                    ExternalBuffer.Add(entry.Key);
                }
            }

            List<DroneWeapons.Weapon> installed = drone.GetInstalledWeapons();
            for (int i = 0; i < ExternalBuffer.Count; i++)
            {
                DTIOExternalDroneWeaponAdapter adapter = ExternalBuffer[i];
                if (installed != null)
                {
                    // Each adapter leaves the drone's list. If it was the active weapon, that is
                    // cleared too, so the drone holds no reference to a shut-down weapon.
                    installed.Remove(adapter);
                }
                if (drone.activeWeapon == adapter)
                {
                    drone.SetActiveWeapon(null);
                }
                adapter.Shutdown(reason);
                // Untracking after Shutdown also removes any pending authorization for that
                // adapter.
                UntrackExternalWeapon(adapter);
            }

            if (ExternalBuffer.Count > 0)
            {
                DebugLog("external-shutdown drone=" + drone.entityId + " count=" + ExternalBuffer.Count + " reason=" + reason);
            }
            ExternalBuffer.Clear();
        }

        // Vanilla LoadMods rebuilds the weapons; the adapters go first and
        // EnsureGunWeaponInstalled builds new ones for the modules that remain.
        public static void RemoveExternalWeaponsBeforeVanillaReload(EntityDrone drone)
        {
            ShutdownExternalWeapons(drone, DTIODroneWeaponLifecycleReasonV1.WeaponRemoved);
        }

        // Logs a provider problem once per key (bounded), as the weapon registry does.
        internal static void LogExternalWeaponDiagnostic(string key, string message)
        {
            // A null key is stored as the empty string, so all null keys share one slot.
            string safeKey = key ?? string.Empty;
            if (LoggedExternalDiagnostics.Contains(safeKey))
            {
                return;
            }
            // Past the cap, unseen keys are logged to the combat log on every call with a
            // "diagnostic-limit" prefix, and never reach the warning log.
            if (LoggedExternalDiagnostics.Count >= MaximumExternalDiagnosticKeys)
            {
                DTIOLog.Combat("external-weapon", "diagnostic-limit key=" + safeKey + " " + (message ?? string.Empty));
                return;
            }

            LoggedExternalDiagnostics.Add(safeKey);
            DTIOLog.Combat("external-weapon", message ?? string.Empty);
            // The warning call is wrapped so a logging failure cannot interrupt the caller.
            try { Log.Warning("[DTIO WeaponAPI v1] " + (message ?? string.Empty)); } catch { }
        }

        /// <summary>
        /// Runs only on the server, from EnsureGunWeaponInstalled, and appends at most one new
        /// adapter for the module's external id.
        /// </summary>
        private static void InstallExternalWeapon(
            EntityDrone drone,
            List<DroneWeapons.Weapon> installed,
            ItemValue weaponMod,
            string externalId)
        {
            string itemName = weaponMod.ItemClass.GetItemName();
            for (int i = 0; i < installed.Count; i++)
            {
                DTIOExternalDroneWeaponAdapter existing = installed[i] as DTIOExternalDroneWeaponAdapter;
                // An operational adapter with the same id, compared ordinally, is kept; a
                // non-operational one does not block building a new adapter.
                if (existing != null && existing.IsOperational
                    && string.Equals(existing.WeaponTypeId, externalId, System.StringComparison.Ordinal))
                {
                    return;
                }
            }

            DTIODroneWeaponRegistryEntryV1 entry;
            // Resolution uses both the external id and the module's item name; on failure, the
            // diagnostic is keyed by both, so each pair is reported once.
            if (!DTIODroneWeaponApiV1.TryResolveExternal(externalId, itemName, out entry))
            {
                LogExternalWeaponDiagnostic(
                    "resolve:" + externalId + ":" + itemName,
                    "External weapon id=" + externalId + " item=" + itemName
                    + " has no single registered provider; the drone carries no weapon for it.");
                return;
            }

            DTIOExternalDroneWeaponAdapter adapter = new DTIOExternalDroneWeaponAdapter(drone, entry);
            string diagnosticCode;
            bool initialized;
            // The window is reset in finally, so an exception in TryInitialize cannot leave later
            // tracking attributed to this drone.
            installingDroneId = drone.entityId;
            try
            {
                initialized = adapter.TryInitialize(weaponMod, out diagnosticCode);
            }
            finally
            {
                installingDroneId = -1;
            }

            if (!initialized)
            {
                // Untracked in case it registered itself during the failed initialize, so no stray
                // entry is left to prune.
                UntrackExternalWeapon(adapter);
                LogExternalWeaponDiagnostic(
                    "init:" + entry.ProviderId + ":" + externalId + ":" + diagnosticCode,
                    "External weapon provider=" + entry.ProviderId + " id=" + externalId
                    + " failed to initialize: " + diagnosticCode + ".");
                return;
            }

            // The adapter joins the drone's list only after a successful initialize.
            installed.Add(adapter);
            DebugLog("install-external drone=" + drone.entityId
                + " provider=" + entry.ProviderId
                + " id=" + externalId
                + " item=" + itemName);
        }

        /// <summary>
        /// Fills ExternalBuffer with the drone's installed adapters, each listed once; a null drone
        /// or weapon list leaves it empty.
        /// </summary>
        private static void CollectExternalWeapons(EntityDrone drone)
        {
            ExternalBuffer.Clear();
            List<DroneWeapons.Weapon> installed = drone != null ? drone.GetInstalledWeapons() : null;
            if (installed == null)
            {
                return;
            }

            for (int i = 0; i < installed.Count; i++)
            {
                DTIOExternalDroneWeaponAdapter adapter = installed[i] as DTIOExternalDroneWeaponAdapter;
                if (adapter != null && !ExternalBuffer.Contains(adapter))
                {
                    ExternalBuffer.Add(adapter);
                }
            }
        }

        // Adapters whose drone left the world are shut down; stale authorizations are dropped.
        private static void PruneExternalWeapons(World world)
        {
            ExternalBuffer.Clear();
            foreach (KeyValuePair<DTIOExternalDroneWeaponAdapter, int> entry in TrackedExternalWeapons)
            {
                // Entries recorded outside an install window have no drone to check; this prune
                // never removes them, and ShutdownAllExternalWeapons or an explicit untrack does.
                if (entry.Value < 0)
                {
                    continue;
                }
                EntityDrone drone = world.GetEntity(entry.Value) as EntityDrone;
                // A missing entity, a non-drone under that id or a drone marked for unload all
                // count as gone.
                if (drone == null || drone.IsMarkedForUnload())
                {
                    ExternalBuffer.Add(entry.Key);
                }
            }

            for (int i = 0; i < ExternalBuffer.Count; i++)
            {
                ExternalBuffer[i].Shutdown(DTIODroneWeaponLifecycleReasonV1.EntityUnloaded);
                UntrackExternalWeapon(ExternalBuffer[i]);
            }
            ExternalBuffer.Clear();

            float now = Time.time;
            // Expired entries are collected first and removed afterwards, because removing inside
            // the foreach would invalidate the enumerator.
            foreach (KeyValuePair<DTIOExternalDroneWeaponAdapter, PendingExternalAuthorization> entry in PendingExternalAuthorizations)
            {
                if (entry.Value.ExpiresAt < now)
                {
                    ExternalBuffer.Add(entry.Key);
                }
            }
            for (int i = 0; i < ExternalBuffer.Count; i++)
            {
                PendingExternalAuthorizations.Remove(ExternalBuffer[i]);
            }
            ExternalBuffer.Clear();
        }

        /// <summary>
        /// Shuts down every tracked adapter, including those with no drone, then empties both
        /// dictionaries at once instead of untracking each one; drones' weapon lists are not
        /// touched.
        /// </summary>
        private static void ShutdownAllExternalWeapons(DTIODroneWeaponLifecycleReasonV1 reason)
        {
            ExternalBuffer.Clear();
            foreach (KeyValuePair<DTIOExternalDroneWeaponAdapter, int> entry in TrackedExternalWeapons)
            {
                ExternalBuffer.Add(entry.Key);
            }

            for (int i = 0; i < ExternalBuffer.Count; i++)
            {
                ExternalBuffer[i].Shutdown(reason);
            }
            ExternalBuffer.Clear();
            TrackedExternalWeapons.Clear();
            PendingExternalAuthorizations.Clear();
        }
    }
}

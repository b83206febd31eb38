/*
 * Builds the panel's turret snapshot by re-resolving the target to live entities and then reading
 * the turret's visual ammo state. On failure, the resolver's reason is passed back out. The
 * numbers are clamped into display-safe ranges: negative counts and durations become 0, and reload
 * progress is limited to 0–1, so 1.3 becomes 1. A turret with an empty localized name is shown as
 * "Junk Turret".
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOOperationPanelStateProvider
    {
        public static bool TryBuild(DTIOOperationPanelTarget target, int revision, out DTIOOperationPanelSnapshot snapshot, out string reason)
        {
            snapshot = default(DTIOOperationPanelSnapshot);
            if (!DTIOOperationPanelTargetResolver.TryResolve(target, out _, out EntityTurret turret, out reason)) return false;

            DTIOTurretAmmoSnapshot state = DTIOTurretAmmoSyncRuntime.ResolveVisualSnapshot(turret);
            snapshot = new DTIOOperationPanelSnapshot(
                target,
                revision,
                string.IsNullOrEmpty(turret.LocalizedEntityName) ? "Junk Turret" : turret.LocalizedEntityName,
                turret.IsOn,
                Mathf.Max(0, state.Ammo),
                Mathf.Max(0, state.Capacity),
                Mathf.Max(0, state.StoredAmmo),
                state.Reloading,
                Mathf.Clamp01(state.ReloadProgress),
                Mathf.Max(0f, state.ReloadDuration),
                state.NetworkAuthoritative);
            return true;
        }
    }
}
